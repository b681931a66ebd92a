// Stand-in for RAGE Plugin Hook's Rage.dll (and the game behind it): vectors, handles and the
// entities (peds, vehicles, blips) of the stand-in's small world, with the members RenvoLix uses.
using System;
using System.Drawing;

namespace Rage
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public override string ToString() { return StandIn.F(X) + ", " + StandIn.F(Y); }
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float DistanceTo(Vector3 o) { float dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz); }
        public override string ToString() { return StandIn.F(X) + ", " + StandIn.F(Y) + ", " + StandIn.F(Z); }
    }

    public struct PoolHandle : IEquatable<PoolHandle>
    {
        public readonly uint Value;
        public PoolHandle(uint value) { Value = value; }
        public bool Equals(PoolHandle other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is PoolHandle && Equals((PoolHandle)obj); }
        public override int GetHashCode() { return (int)Value; }
        public static bool operator ==(PoolHandle a, PoolHandle b) { return a.Value == b.Value; }
        public static bool operator !=(PoolHandle a, PoolHandle b) { return a.Value != b.Value; }
        public override string ToString() { return Value.ToString(); }
    }

    public class Entity
    {
        internal bool Alive = true;
        Vector3 _position;
        float _heading;
        /// <summary>Model name, e.g. "adder" or "player_zero".</summary>
        public string Model;
        public int Health, MaxHealth;

        internal Entity(string model, Vector3 position, float heading, int health)
        {
            Model = model; _position = position; _heading = heading; Health = MaxHealth = health;
            Handle = new PoolHandle((uint)++StandIn.LastHandle);
        }

        public PoolHandle Handle { get; private set; }
        public bool Exists() { return Alive; }
        public virtual void Delete() { Alive = false; }

        Vehicle Carrier { get { Ped p = this as Ped; return p != null ? p.CurrentVehicle : null; } }

        /// <summary>A ped inside a vehicle is where the vehicle is; moving it moves the vehicle.</summary>
        public Vector3 Position
        {
            get { return Carrier != null ? Carrier.Position : _position; }
            set { if (Carrier != null) Carrier.Position = value; else _position = value; }
        }

        public float Heading
        {
            get { return Carrier != null ? Carrier.Heading : _heading; }
            set { if (Carrier != null) Carrier.Heading = value; else _heading = value; }
        }
    }

    public class Ped : Entity
    {
        public int Armour;
        public Vehicle CurrentVehicle;
        public System.Collections.Generic.HashSet<uint> Weapons = new System.Collections.Generic.HashSet<uint>();
        public uint CurrentWeapon = Game.GetHashKey("WEAPON_UNARMED");

        public Ped(string model, Vector3 position, float heading) : base(model, position, heading, 200) { }

        /// <summary>
        /// atGetIn is ignored here, so only a ped already put in a live vehicle counts. In the
        /// game, true also counts a ped that is still getting in.
        /// </summary>
        public bool IsInAnyVehicle(bool atGetIn) { return CurrentVehicle != null && CurrentVehicle.Exists(); }
        public override string ToString() { return "Ped " + Model; }
    }

    public class Vehicle : Entity
    {
        public bool IsEngineOn;
        public float FuelLevel = 65f;
        public float EngineHealth = 1000f;
        public bool LeftIndicator, RightIndicator;
        public int LockStatus = 1;

        /// <summary>Creates a vehicle in the world, engine off (for tests and the host).</summary>
        public Vehicle(string model, Vector3 position, float heading) : base(model, position, heading, 1000)
        {
            StandIn.Vehicles.Add(this);
        }

        public float EngineRevolutionsRatio
        {
            // Here the ratio follows speed alone: 0.2 at rest with the engine on, plus speed/60,
            // capped at 1 (speed 30 gives 0.7). The game reports the engine's actual revs, which
            // also depend on gear.
            get { return IsEngineOn ? Math.Min(1f, 0.2f + StandIn.SpeedOf(this) / 60f) : 0f; }
        }

        public override void Delete()
        {
            base.Delete();
            StandIn.Vehicles.Remove(this);
            Ped p = StandIn.Player.Character;
            if (p.CurrentVehicle == this) { Vector3 at = Position; p.CurrentVehicle = null; p.Position = at; }
        }

        public Blip AttachBlip() { Blip b = new Blip(Position); b.Target = this; StandIn.Print(b + " attached to " + this); return b; }
        public override string ToString() { return "Vehicle#" + Handle + " " + Model; }
    }

    public enum BlipSprite { Standard = 1, JerryCan = 361 }

    public class Blip
    {
        public readonly int Id;
        internal Entity Target;
        Vector3 _position;
        public Color Color = Color.White;
        public float Scale = 1f;
        public string Name = "";
        public BlipSprite Sprite = BlipSprite.Standard;

        public Blip(Vector3 position)
        {
            _position = position;
            Id = ++StandIn.LastBlip;
            StandIn.Blips[Id] = this;
        }

        public Vector3 Position { get { return Target != null ? Target.Position : _position; } set { _position = value; } }
        public bool Exists() { return StandIn.Blips.ContainsKey(Id); }
        public void Delete()
        {
            if (Target != null && Exists()) StandIn.Print(this + (Name.Length > 0 ? " \"" + Name + "\"" : "") + " on " + Target + " deleted");
            StandIn.Blips.Remove(Id);
        }
        public override string ToString() { return "Blip#" + Id; }
    }

    public class Player
    {
        public Ped Character { get; internal set; }
        public override string ToString() { return "Player"; }
    }
}
