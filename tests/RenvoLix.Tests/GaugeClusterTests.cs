/*
 * Runs the plugin in a GameSession to check the vehicle gauge cluster: the texts it draws, the
 * indicator lamp pixels, the move mode that saves its position, and the odometer and trip
 * distances that IxriLorHudDataService keeps. Each test sets StandIn values such as Speed,
 * GameTime or the car's lamps and engine. It then runs frames or asks the data service for
 * snapshots. Last, it checks HudKit's record of drawn texts, screen pixels, the log, saved
 * settings or the odometer file.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class GaugeClusterTests
    {
        [Fact]
        public void ClusterShowsSpeedUnitRpmFuelGearAndOdometer()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Drive("adder");
                // Speed is in metres per second, which the KMH test's 72 for the same 20 confirms:
                // 20 m/s is 44.7 mph, drawn rounded as 45.
                StandIn.Speed = 20f;
                StandIn.Frames(2);
                // Each expected text must equal one whole drawn string, so the spacing inside
                // these lines matters.
                foreach (string text in new[] { "MPH", "45", "LIMIT 35", "4.3", "GEAR D1   ENGINE ON", "FUEL 100%   RANGE 310 MI", "ODO 000000.0   TRIP 0000.0" })
                    Assert.True(HudKit.Drawn(text), text + " missing from " + HudKit.Shown);
            }
        }

        [Fact]
        public void GearReadsParkNeutralAndReverse()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                Vehicle car = game.Drive("adder");
                // With the engine off the gear reads P. Turning it on while stopped gives N, a
                // negative speed gives R, and the first test's 20 m/s gives D1.
                car.IsEngineOn = false;
                StandIn.Frame();
                Assert.True(HudKit.Drawn("GEAR P   ENGINE OFF"), HudKit.Shown);
                car.IsEngineOn = true;
                StandIn.Frame();
                Assert.True(HudKit.Drawn("GEAR N   ENGINE ON"), HudKit.Shown);
                StandIn.Speed = -3f;
                StandIn.Frame();
                Assert.True(HudKit.Drawn("GEAR R   ENGINE ON"), HudKit.Shown);
            }
        }

        /// <summary>
        /// Reports whether any pixel in the 25 by 25 box around (x, y) is strongly green: green
        /// above 150 and more than 80 over red and 60 over blue. The coordinates are cut to int
        /// before the offsets are added.
        /// </summary>
        static bool Lit(float x, float y)
        {
            for (int dx = -12; dx <= 12; dx++)
                for (int dy = -12; dy <= 12; dy++)
                {
                    Color c = StandIn.Screen.GetPixel((int)x + dx, (int)y + dy);
                    if (c.G > 150 && c.G > c.R + 80 && c.G > c.B + 60) return true;
                }
            return false;
        }

        [Fact]
        public void IndicatorLampsFollowTheVehicle()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                Vehicle car = game.Drive("adder");
                // The two lamps are sampled at the same height, 0.32 r to either side of x. The
                // first frame, with neither indicator on, must leave both dark.
                float r = StandIn.Width * 0.235f * 1.1f * 0.225f, x = 0.855f * StandIn.Width, y = 0.815f * StandIn.Height - r * 0.94f;
                StandIn.Frame();
                Assert.False(Lit(x - r * 0.32f, y) || Lit(x + r * 0.32f, y));
                car.LeftIndicator = true;
                StandIn.Frame();
                Assert.True(Lit(x - r * 0.32f, y) && !Lit(x + r * 0.32f, y));
                // The left indicator goes off before the right one comes on, which shows that only
                // the right lamp lights and not both.
                car.LeftIndicator = false;
                car.RightIndicator = true;
                StandIn.Frame();
                Assert.True(!Lit(x - r * 0.32f, y) && Lit(x + r * 0.32f, y));
            }
        }

        [Fact]
        public void GaugeMoveModeSavesWithEnterAndRestoresWithEscape()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(5, 0, 6);
                Assert.True(HudKit.Drawn("MOVE TWO-GAUGE CLUSTER"), HudKit.Shown);
                // From 0.855, 0.815, where the indicator test also draws, Right adds 0.003 to X
                // and Up takes 0.003 from Y.
                game.Press(Keys.Right);
                game.Press(Keys.Up);
                Assert.True(HudKit.Drawn("X 0.858   Y 0.812"), HudKit.Shown);
                game.Press(Keys.Enter);
                Assert.Contains("Gauge cluster position saved.", game.Log);
                PluginSettings saved = PluginSettings.Load();
                Assert.Equal(0.858f, saved.HudGaugeX, 4);
                Assert.Equal(0.812f, saved.HudGaugeY, 4);

                // Enter starts move mode again. Escape throws away the Left step, so the position
                // row still shows the saved 0.858, 0.812.
                game.Press(Keys.Enter);
                game.Press(Keys.Left);
                game.Press(Keys.Escape);
                Assert.Contains("Gauge movement canceled.", game.Log);
                game.Press(Keys.Down);
                Assert.Equal("0.858, 0.812", HudKit.Row("Gauge Position"));
            }
        }

        [Fact]
        public void OdometerAccumulatesAndIsSavedAfterFiveSeconds()
        {
            using (GameSession game = new GameSession())
            {
                // The file holds metres, and 16093.44 m is exactly 10 miles, so the odometer
                // starts from 000010.0 in MPH.
                string file = game.PathOf(@"Plugins\RenvoLix\Odometer.dat");
                File.WriteAllText(file, "16093.440");
                game.Load();
                game.Drive("adder");
                StandIn.Speed = 100f;
                StandIn.Frames(60);
                // The 60 frames add about 0.1 mile, but the file keeps its old text until game
                // time has moved on 5 seconds.
                Assert.True(HudKit.Drawn("ODO 000010.1   TRIP 0000.1"), HudKit.Shown);
                Assert.Equal("16093.440", File.ReadAllText(file));
                StandIn.GameTime += 5000;
                StandIn.Frame();
                // After the 5000 ms jump the file is rewritten holding about 87 to 102 m more than
                // it started with.
                Assert.InRange(double.Parse(File.ReadAllText(file), CultureInfo.InvariantCulture), 16180.0, 16195.0);
            }
        }

        [Fact]
        public void OdometerLoadIgnoresBadOrNegativeContent()
        {
            using (GameSession game = new GameSession())
            {
                HudKit.Ini(game, "[CompleteHUD]\nSpeedUnit=KMH\n");
                // Under KMH, 2500 m loads as 2.5. A negative value and text that does not parse
                // both load as zero, and each pass builds a new service that reads the file
                // afresh.
                string[] contents = { "2500", "-5", "abc" };
                float[] shown = { 2.5f, 0f, 0f };
                for (int i = 0; i < contents.Length; i++)
                {
                    File.WriteAllText(game.PathOf(@"Plugins\RenvoLix\Odometer.dat"), contents[i]);
                    Assert.Equal(shown[i], HudKit.Data().GetSnapshot(null).OdometerDistance, 3);
                }
            }
        }

        [Fact]
        public void TripCountsFrameTimeSkipsSpikesAndRestartsInANewVehicle()
        {
            using (GameSession game = new GameSession())
            {
                HudKit.Ini(game, "[CompleteHUD]\nSpeedUnit=KMH\n");
                IxriLorHudDataService data = HudKit.Data();
                game.Drive("adder");
                StandIn.Speed = 10f;
                // At 10 m/s only the 1000 ms and 500 ms gaps count: 10 m + 5 m = 15 m = 0.015 km.
                // The 3000 ms gap from 2000 to 5000 is dropped as a spike, and the extra call at
                // 5500 adds nothing.
                foreach (uint time in new uint[] { 1000, 2000, 5000, 5500 })
                {
                    StandIn.GameTime = time;
                    data.GetSnapshot(null);
                }
                Assert.Equal(0.015f, data.GetSnapshot(null).TripDistance, 4);
                // Entering a vehicle again resets the trip to zero, while the odometer keeps the
                // 15 m.
                game.Drive("adder");
                StandIn.GameTime = 6000;
                CompleteHudSnapshot s = data.GetSnapshot(null);
                Assert.Equal(0f, s.TripDistance);
                Assert.Equal(0.015f, s.OdometerDistance, 4);
            }
        }
    }
}
