using System.Linq;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class FuelTests
    {
        static readonly Vector3 Station = new Vector3(265.65f, -1261.31f, 29.29f);
        static readonly uint Cash = Game.GetHashKey("SP0_TOTAL_CASH");

        [Fact]
        public void FuelIsUsedOnlyWhileTheEngineRuns()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                Vehicle car = game.Drive("adder");
                StandIn.Speed = 20f;
                // Thirty frames of 16 ms is under half a second, so a full 65 tank at 20 m/s drops
                // below 65 but stays above 64.
                StandIn.Frames(30);
                float level = car.FuelLevel;
                Assert.InRange(level, 64f, 64.999f);
                car.IsEngineOn = false;
                StandIn.Frames(30);
                Assert.Equal(level, car.FuelLevel);
            }
        }

        [Fact]
        public void FuelUseGrowsWithSpeedAndAStallCountsAsOneSecond()
        {
            using (GameSession game = new GameSession())
            {
                FuelSystem.Initialize();
                Vehicle car = game.Drive("adder");
                StandIn.Speed = 20f;
                // From a full 65, one second at 20 m/s uses 0.0115, and the five-second gap from
                // 1000 to 6000 also uses only 0.0115, as the test name says.
                uint[] times = { 1000, 6000 };
                float[] levels = { 64.9885f, 64.977f };
                for (int i = 0; i < times.Length; i++)
                {
                    StandIn.GameTime = times[i];
                    FuelSystem.Tick();
                    Assert.Equal(levels[i], car.FuelLevel, 4);
                }
                // Idling for one second at 0 m/s uses 0.0045, less than the 0.0115 at 20 m/s.
                StandIn.Speed = 0f;
                StandIn.GameTime = 7000;
                FuelSystem.Tick();
                Assert.Equal(64.9725f, car.FuelLevel, 4);
                FuelSystem.Shutdown();
            }
        }

        [Fact]
        public void EmptyTankStopsTheEngineAndWarnsOnce()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                Vehicle car = game.Drive("adder");
                // Each frame advances about a second, so 0.015 lasts past the first second's
                // 0.0115 and runs out in the second.
                car.FuelLevel = 0.015f;
                StandIn.Speed = 20f;
                for (int i = 0; i < 3; i++)
                {
                    StandIn.GameTime += 1000;
                    StandIn.Frame();
                }
                Assert.False(car.IsEngineOn);
                Assert.Equal(0f, car.FuelLevel);
                // Switching the engine back on with the tank still empty gets it stopped again,
                // while the warning is logged only once.
                car.IsEngineOn = true;
                StandIn.Frames(3);
                Assert.False(car.IsEngineOn);
                Assert.Equal(1, HudKit.Count(game.Log, "Fuel tank empty."));
            }
        }

        [Fact]
        public void RefuelAtAStationTakesStoryCashOnlyWhenStoppedAndAffordable()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                // The car is placed 8 m east of the station, and the tank is short 20 units, which
                // costs $85.
                StandIn.Player.Character.Position = new Vector3(Station.X + 8f, Station.Y, Station.Z);
                Vehicle car = game.Drive("adder");
                car.IsEngineOn = false;
                car.FuelLevel = 45f;
                StandIn.Stats[Cash] = 50;
                StandIn.Frame();
                Assert.Equal("Press ~INPUT_CONTEXT~ to fill the tank for ~g~$85~s~.", StandIn.LastHelp);
                StandIn.KeysHeld.Add(Keys.E);
                // E is held for two frames and then released, yet the failure is logged once, so
                // one hold makes one attempt; cash and fuel stay unchanged.
                StandIn.Frames(2);
                StandIn.KeysHeld.Clear();
                StandIn.Frame();
                Assert.Equal(1, HudKit.Count(game.Log, "Refueling failed.~s~ Not enough cash: $85 needed, $50 available."));
                Assert.Equal(50, StandIn.Stats[Cash]);
                Assert.Equal(45f, car.FuelLevel);

                StandIn.Stats[Cash] = 1000;
                StandIn.Speed = 3f;
                // A moving vehicle only gets the stop hint and nothing is charged; once stopped,
                // the same key fills the tank to 65 and leaves $915.
                game.Press(Keys.E);
                Assert.Equal("Stop the vehicle to refuel.", StandIn.LastHelp);
                Assert.Equal(1000, StandIn.Stats[Cash]);

                StandIn.Speed = 0f;
                game.Press(Keys.E);
                Assert.Contains("Tank filled.~s~ Charged $85. New balance: $915.", game.Log);
                Assert.Equal(915, StandIn.Stats[Cash]);
                Assert.Equal(65f, car.FuelLevel);
            }
        }

        [Fact]
        public void RefuelPriceRoundsUpWithAFiveDollarMinimumAndNoneForAFullTank()
        {
            using (GameSession game = new GameSession())
            {
                FuelSystem.Initialize();
                StandIn.Player.Character.Position = Station;
                // Shortfalls of 0, 0.5 and 10.2 units: a full tank gets no price, 0.5 is raised to
                // the $5 minimum, and 10.2 rounds up to $44.
                float[] levels = { 65f, 64.5f, 54.8f };
                string[] help = { "Fuel tank is already full.", "$5~s~", "$44~s~" };
                for (int i = 0; i < levels.Length; i++)
                {
                    Vehicle car = game.Drive("adder");
                    car.IsEngineOn = false;
                    car.FuelLevel = levels[i];
                    FuelSystem.Tick();
                    Assert.Contains(help[i], StandIn.LastHelp);
                }
                FuelSystem.Shutdown();
            }
        }

        [Fact]
        public void GasStationBlipsAreMarkedOnceAndNearestStationAnswersWithinTheDistance()
        {
            using (GameSession game = new GameSession())
            {
                GasStationMapService.Initialize();
                // A second Initialize adds no blips, so the count stays at 27.
                GasStationMapService.Initialize();
                Assert.Equal(27, StandIn.Blips.Count);
                Assert.All(StandIn.Blips.Values, b => Assert.True(b.Name == "Gas Station" && b.Sprite == BlipSprite.JerryCan));
                Vector3 at;
                float distance;
                Assert.True(GasStationMapService.TryGetNearestStation(new Vector3(Station.X, Station.Y + 10f, Station.Z), 13f, out at, out distance));
                Assert.Equal(Station, at);
                Assert.Equal(10f, distance, 2);
                // Twenty metres exceeds the 13 m limit, so the call returns false but still
                // reports the distance to the nearest station.
                Assert.False(GasStationMapService.TryGetNearestStation(new Vector3(Station.X, Station.Y + 20f, Station.Z), 13f, out at, out distance));
                Assert.Equal(20f, distance, 2);
                GasStationMapService.Shutdown();
                Assert.Empty(StandIn.Blips);
            }
        }
    }
}
