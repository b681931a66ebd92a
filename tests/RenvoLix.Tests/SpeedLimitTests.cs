/*
 * Checks the HUD's speed-limit logic: overrides from SpeedLimits.csv, fallback rules by road name
 * and zone, km/h conversion, the over-limit alert and the steering-based advisory. Limit sets
 * StandIn.Street and StandIn.Zone, then reads a fresh GetSnapshot, so each call sees only the road
 * it was given. StandIn.Speed is in metres per second, as the 2.2369363 mph factor shows.
 */
using System;
using System.IO;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class SpeedLimitTests
    {
        const string Csv = @"Plugins\RenvoLix\SpeedLimits.csv";

        static int Limit(IxriLorHudDataService data, string street, string zone = "DOWNT")
        {
            StandIn.Street = street;
            StandIn.Zone = zone;
            return data.GetSnapshot(null).SpeedLimit;
        }

        [Fact]
        public void OverridesFileSetsTheLimitAndIsReloadedWhenEdited()
        {
            using (GameSession game = new GameSession())
            {
                string csv = game.PathOf(Csv);
                // The header line is not counted, so one override is loaded.
                File.WriteAllText(csv, "Pattern,Limit\nStrawberry,25\n");
                game.Load();
                game.Drive("adder");
                StandIn.Steering = 0.5f;
                StandIn.Speed = 20f;
                StandIn.Frame();
                Assert.Contains("Loaded 1 speed-limit overrides.", game.Log);
                // Steering 0.5 at 20 m/s is enough for the advisory to be drawn beside the limit.
                Assert.True(HudKit.Drawn("LIMIT 25") && HudKit.Drawn("ADVISORY"), HudKit.Shown);
                File.WriteAllText(csv, "Strawberry,15\n");
                // The write time is pushed forward and game time advanced by 5000 before the next
                // frame, after which the edited limit shows.
                File.SetLastWriteTimeUtc(csv, DateTime.UtcNow.AddMinutes(1));
                StandIn.GameTime += 5000;
                StandIn.Frame();
                Assert.True(HudKit.Drawn("LIMIT 15"), HudKit.Shown);
            }
        }

        [Fact]
        public void OverrideLinesSkipCommentsAndBadRowsSplitOnTheLastCommaAndFirstMatchWins()
        {
            using (GameSession game = new GameSession())
            {
                // Comment, blank, comma-less and non-numeric lines are dropped, leaving Vinewood,
                // Vinewood Boulevard and Route 68, West. The last comma splits the pattern from
                // the limit.
                File.WriteAllText(game.PathOf(Csv), "Pattern,Limit\n# Vinewood,10\n; Vinewood,10\n\nVinewood,25\nVinewood Boulevard,50\nRoute 68, West,60\nno comma\nFreeway,fast\n");
                IxriLorHudDataService data = HudKit.Data();
                Assert.Contains("Loaded 3 speed-limit overrides.", game.Log);
                // Vinewood comes first in the file and also matches Vinewood Boulevard, so 25 wins
                // over 50.
                Assert.Equal(25, Limit(data, "Vinewood Boulevard"));
                Assert.Equal(60, Limit(data, "Route 68, West"));
                // The Freeway line was rejected, so the freeway fallback of 65 applies.
                Assert.Equal(65, Limit(data, "Del Perro Freeway"));
            }
        }

        [Fact]
        public void FallbackRulesByRoadZoneAndCounty()
        {
            using (GameSession game = new GameSession())
            {
                IxriLorHudDataService data = HudKit.Data();
                Assert.Equal(65, Limit(data, "Del Perro Freeway"));
                Assert.Equal(55, Limit(data, "Great Ocean Highway"));
                // The zone changes the result: this road gets 25 in AIRP, and in SANDY a boulevard
                // gets 40 and a drive 45.
                Assert.Equal(25, Limit(data, "New Empire Way", "AIRP"));
                Assert.Equal(40, Limit(data, "Vinewood Boulevard", "SANDY"));
                Assert.Equal(45, Limit(data, "Marina Drive", "SANDY"));
                Assert.Equal(35, Limit(data, "Strawberry Ave"));
                Assert.Equal(30, Limit(data, "Elgin Street"));
            }
        }

        [Fact]
        public void KmhConvertsSpeedAndRoundsLimitsToTheNearestFive()
        {
            using (GameSession game = new GameSession())
            {
                HudKit.Ini(game, "[CompleteHUD]\nSpeedUnit=KMH\n");
                IxriLorHudDataService data = HudKit.Data();
                game.Drive("adder");
                StandIn.Speed = 20f;
                // Strawberry Ave is 35 mph, and 35 × 1.609 ≈ 56.3 km/h rounds to the nearest five
                // as 55. The speed of 20 m/s reads as 72 km/h.
                Assert.Equal(55, Limit(data, "Strawberry Ave"));
                Assert.Equal(65, Limit(data, "Vinewood Boulevard"));
                Assert.Equal(72, data.GetSnapshot(null).CurrentSpeed);
            }
        }

        [Fact]
        public void AlertStartsAtTheLimitPlusTheMargin()
        {
            using (GameSession game = new GameSession())
            {
                HudKit.Ini(game, "[CompleteHUD]\nSpeedAlertOverLimit=5\n");
                IxriLorHudDataService data = HudKit.Data();
                game.Drive("adder");
                // 40 / 2.2369363 m/s reads as exactly 40 mph, which raises the alert with a margin
                // of 5, while 39 mph does not.
                StandIn.Speed = 40f / 2.2369363f;
                CompleteHudSnapshot s = data.GetSnapshot(null);
                Assert.Equal(40, s.CurrentSpeed);
                Assert.True(s.IsOverLimit);
                StandIn.Speed = 39f / 2.2369363f;
                Assert.False(data.GetSnapshot(null).IsOverLimit);
            }
        }

        [Fact]
        public void AdvisoryCapsBySteeringWithinTheLimit()
        {
            using (GameSession game = new GameSession())
            {
                IxriLorHudDataService data = HudKit.Data();
                game.Drive("adder");
                StandIn.Speed = 20f;
                // Below 0.30 there is no advisory; larger turns, left or right, lower it from 35
                // to 25 to 20.
                float[] steering = { 0.29f, 0.30f, -0.48f, 0.68f };
                int[] advisory = { 0, 35, 25, 20 };
                for (int i = 0; i < steering.Length; i++)
                {
                    StandIn.Steering = steering[i];
                    Assert.Equal(advisory[i], data.GetSnapshot(null).AdvisoryLimit);
                }
                StandIn.Steering = 0.30f;
                StandIn.Street = "Elgin Street";
                // On Elgin Street the advisory of 35 is capped by the street's limit of 30.
                Assert.Equal(30, data.GetSnapshot(null).AdvisoryLimit);
                StandIn.Steering = 0.7f;
                StandIn.Speed = 4.9f;
                // At 4.9 m/s there is no advisory even at steering 0.7.
                Assert.Equal(0, data.GetSnapshot(null).AdvisoryLimit);
            }
        }
    }
}
