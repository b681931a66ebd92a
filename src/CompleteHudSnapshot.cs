/*
 * A plain data holder with only public fields and no behaviour, so whatever fills it sets each
 * value and readers take them as given; it groups location text, clock strings, speed and limit
 * figures, vehicle gauge ratios, light flags and distance totals.
 */
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal sealed class CompleteHudSnapshot
    {
        public bool IsInVehicle;
        public string Direction;
        public string Street;
        public string CrossStreet;
        public string Zone;
        public string County;
        public string Postal;
        public string SecondPostal;
        public string GameTime;
        public string ZuluTime;
        public int CurrentSpeed;
        public int SpeedLimit;
        public int AdvisoryLimit;
        public bool IsOverLimit;
        public float RpmRatio;
        public float FuelRatio;
        public float EngineHealthRatio;
        public bool EngineOn;
        public int CurrentGear;
        public bool LeftIndicator;
        public bool RightIndicator;
        public bool HighBeams;
        public float OdometerDistance;
        public float TripDistance;
    }
}
