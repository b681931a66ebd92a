/*
 * Holds helpers that the test classes share, and checks the location HUD. The checks cover the
 * street and crossing text, the compass letter, the zone and county, the nearest postals, game and
 * Zulu time, the menu rows that hide or move the HUD, the presets, the speed unit switch and the
 * screen layout. HudKit reads the texts recorded on screen, writes the ini, builds an
 * IxriLorHudDataService from the saved settings, and places or removes files under game paths.
 * Tests either run a loaded session frame by frame or query the data service's snapshot directly.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    /// <summary>
    /// Every member reads the shared StandIn state or files in the session folder, so its result
    /// depends on what the running test has set.
    /// </summary>
    internal static class HudKit
    {
        /// <summary>
        /// Joins every drawn text with " | " to show in assertion messages.
        /// </summary>
        public static string Shown { get { return string.Join(" | ", StandIn.ScreenTexts); } }

        /// <summary>
        /// True only when one drawn string equals text exactly; a substring does not count.
        /// </summary>
        public static bool Drawn(string text) { return StandIn.ScreenTexts.Contains(text); }

        /// <summary>The value drawn right after the menu row's name.</summary>
        public static string Row(string name)
        {
            // Only the first time the name is drawn is used. The result is null when the name was
            // not drawn or was the last text drawn.
            int i = StandIn.ScreenTexts.IndexOf(name);
            return i < 0 || i + 1 >= StandIn.ScreenTexts.Count ? null : StandIn.ScreenTexts[i + 1];
        }

        public static void Press(GameSession game, Keys key, int times)
        {
            for (int i = 0; i < times; i++) game.Press(key);
        }

        public static void Ini(GameSession game, string text) { File.WriteAllText(game.PathOf(@"Plugins\RenvoLix.ini"), text); }

        public static IxriLorHudDataService Data()
        {
            // The service reads PluginSettings when it is built, so after HudKit.Ini a new call is
            // needed to see the changed settings.
            IxriLorHudDataService data = new IxriLorHudDataService(PluginSettings.Load());
            data.Initialize();
            return data;
        }

        /// <summary>
        /// Escaping makes the text match literally, so dots and parentheses in a message are not
        /// read as pattern syntax.
        /// </summary>
        public static int Count(string log, string text) { return Regex.Matches(log, Regex.Escape(text)).Count; }

        /// <summary>Writes the file under its Windows path both as one name and inside a folder so named.</summary>
        public static void Put(GameSession game, string windowsPath, string text = "")
        {
            // The folder is created before the second write, which would fail otherwise. The path
            // must contain a backslash, because a cut of -1 makes Substring throw.
            File.WriteAllText(game.PathOf(windowsPath), text);
            int cut = windowsPath.LastIndexOf('\\');
            Directory.CreateDirectory(game.PathOf(windowsPath.Substring(0, cut)));
            File.WriteAllText(Path.Combine(game.PathOf(windowsPath.Substring(0, cut)), windowsPath.Substring(cut + 1)), text);
        }

        public static void Drop(GameSession game, string windowsPath)
        {
            int cut = windowsPath.LastIndexOf('\\');
            // File.Delete does not throw for an absent file in an existing folder, so both copies
            // can be dropped even if one of them is already gone.
            File.Delete(game.PathOf(windowsPath));
            File.Delete(Path.Combine(game.PathOf(windowsPath.Substring(0, cut)), windowsPath.Substring(cut + 1)));
        }
    }

    public class LocationHudTests
    {
        [Fact]
        public void HudShowsStreetCompassZonePostalsTimesAndSeatbelt()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                StandIn.Frame();
                // On foot with no crossing, the street gets the Near prefix and the starting
                // heading reads N.
                Assert.True(HudKit.Drawn("|N|  Near Strawberry Ave"), HudKit.Shown);
                Assert.True(HudKit.Drawn("Downtown  |  Los Santos"), HudKit.Shown);
                Assert.True(HudKit.Drawn("NEAREST POSTALS 185 / 204  |  12:00 PM"), HudKit.Shown);
                DateTime now = DateTime.UtcNow;
                // The Zulu line is drawn before now is read, so the previous UTC minute is
                // accepted in case the minute turned over in between.
                Assert.Contains(StandIn.ScreenTexts.Single(t => t.StartsWith("ZULU ")), new[] { now, now.AddMinutes(-1) }.Select(t => "ZULU " + t.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z"));
                // The seatbelt line is drawn only in a vehicle, as the check after Drive shows.
                Assert.False(HudKit.Drawn("SEATBELT UNFASTENED"));

                game.Drive("adder");
                StandIn.Crossing = "Elgin Ave";
                StandIn.Player.Character.Heading = 180f;
                StandIn.Frame();
                // A heading of 180 reads S. A distinct crossing drops the Near prefix and shows
                // street / crossing.
                Assert.True(HudKit.Drawn("|S|  Strawberry Ave / Elgin Ave"), HudKit.Shown);
                Assert.True(HudKit.Drawn("SEATBELT UNFASTENED"));
            }
        }

        [Fact]
        public void StreetTakesNearPrefixOnlyWithoutADistinctCrossing()
        {
            using (GameSession game = new GameSession())
            {
                IxriLorHudDataService data = HudKit.Data();
                // A crossing that equals the street is not distinct, so the Near prefix stays and
                // CrossStreet is empty.
                StandIn.Crossing = "Strawberry Ave";
                CompleteHudSnapshot s = data.GetSnapshot(null);
                Assert.Equal("Near Strawberry Ave", s.Street);
                Assert.Equal("", s.CrossStreet);
                // A street that already starts with Near is not prefixed twice. A null street
                // falls back to Unknown Road, which is prefixed.
                StandIn.Street = "Near Elgin Ave";
                StandIn.Crossing = null;
                Assert.Equal("Near Elgin Ave", data.GetSnapshot(null).Street);
                StandIn.Street = null;
                Assert.Equal("Near Unknown Road", data.GetSnapshot(null).Street);
                // With ShowNearRoadPrefix=false, a fresh service drops the prefix.
                HudKit.Ini(game, "[CompleteHUD]\nShowNearRoadPrefix=false\n");
                Assert.Equal("Unknown Road", HudKit.Data().GetSnapshot(null).Street);
            }
        }

        [Fact]
        public void CompassLetterAndGameTimeFormats()
        {
            using (GameSession game = new GameSession())
            {
                IxriLorHudDataService data = HudKit.Data();
                Ped me = StandIn.Player.Character;
                // The game's heading turns counter-clockwise: 90 faces west.
                float[] headings = { 338f, 22f, 158f, 202f, -170f, 90f, 45f, 225f };
                // The letters fall into eight 45-degree sectors. Both 338 and 22 are within 22.5
                // of north, and -170 counts as 190, which reads S. Because heading grows
                // counter-clockwise, 45 reads NW and 225 reads SE.
                string[] letters = { "N", "N", "S", "S", "S", "W", "NW", "SE" };
                for (int i = 0; i < headings.Length; i++)
                {
                    me.Heading = headings[i];
                    Assert.Equal(letters[i], data.GetSnapshot(null).Direction);
                }

                int[] hours = { 0, 12, 13 };
                // Twelve-hour times pad the hour to two digits and show both midnight and noon as
                // 12.
                string[] twelve = { "12:05 AM", "12:05 PM", "01:05 PM" };
                string[] twentyFour = { "00:05", "12:05", "13:05" };
                StandIn.Minute = 5;
                for (int i = 0; i < hours.Length; i++)
                {
                    StandIn.Hour = hours[i];
                    Assert.Equal(twelve[i], data.GetSnapshot(null).GameTime);
                }
                // A new service picks up Use24HourTime=true, and hours then print as 00, 12 and
                // 13.
                HudKit.Ini(game, "[CompleteHUD]\nUse24HourTime=true\n");
                data = HudKit.Data();
                for (int i = 0; i < hours.Length; i++)
                {
                    StandIn.Hour = hours[i];
                    Assert.Equal(twentyFour[i], data.GetSnapshot(null).GameTime);
                }
            }
        }

        [Fact]
        public void MenuTogglesHideTheirRows()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                StandIn.Crossing = "Elgin Ave";
                // The try/finally turns the four flags back on even when an assertion fails
                // partway through.
                try
                {
                    // Row 16 switches the time to 24-hour form, so 12:00 has no PM. Each
                    // previousRow then moves up one row and turns its part off, in this order:
                    // Zulu time, game time, the crossing, the compass, the zone line, the postal
                    // line and last the street.
                    game.Select(5, 0, 16);
                    Assert.True(HudKit.Drawn("NEAREST POSTALS 185 / 204  |  12:00"), HudKit.Shown);
                    Action previousRow = () => { game.Press(Keys.Up); game.Press(Keys.Enter); };
                    previousRow();
                    Assert.DoesNotContain(StandIn.ScreenTexts, t => t.StartsWith("ZULU"));
                    previousRow();
                    Assert.True(HudKit.Drawn("NEAREST POSTALS 185 / 204"), HudKit.Shown);
                    previousRow();
                    Assert.True(HudKit.Drawn("|N|  Strawberry Ave"), HudKit.Shown);
                    previousRow();
                    Assert.True(HudKit.Drawn("Strawberry Ave"), HudKit.Shown);
                    previousRow();
                    Assert.False(HudKit.Drawn("Downtown  |  Los Santos"));
                    previousRow();
                    Assert.DoesNotContain(StandIn.ScreenTexts, t => t.StartsWith("NEAREST"));
                    previousRow();
                    Assert.False(HudKit.Drawn("Strawberry Ave"));
                }
                finally
                {
                    // The HUD flags are static and outlive the session.
                    GameFeatures.ShowStreetName = GameFeatures.ShowPostalCode = GameFeatures.ShowZoneName = GameFeatures.ShowCompass = true;
                }
            }
        }

        [Fact]
        public void PauseMenuLocationHudSwitchAndVehicleOnlyHideTheHud()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Drive("adder");
                // While the game is paused, neither the location HUD nor the gauge cluster is
                // drawn.
                StandIn.Paused = true;
                StandIn.Frame();
                Assert.DoesNotContain(StandIn.ScreenTexts, t => t.StartsWith("NEAREST") || t.StartsWith("LIMIT"));
                StandIn.Paused = false;
                StandIn.Frame();
                Assert.True(HudKit.Drawn("LIMIT 35"), HudKit.Shown);

                // Row 1 switches off the whole HUD, gauge included. Enter on that row switches it
                // back on, and 19 Down presses then reach Vehicle Only.
                game.Select(5, 0, 1);
                Assert.DoesNotContain(StandIn.ScreenTexts, t => t.StartsWith("NEAREST") || t.StartsWith("LIMIT"));
                game.Press(Keys.Enter);
                HudKit.Press(game, Keys.Down, 19);
                game.Press(Keys.Enter);
                Assert.Equal("ON", HudKit.Row("Vehicle Only"));
                Assert.True(HudKit.Drawn("NEAREST POSTALS 185 / 204  |  12:00 PM"), HudKit.Shown);
                // With Vehicle Only on, leaving the car hides both again.
                StandIn.Player.Character.CurrentVehicle = null;
                StandIn.Frame();
                Assert.DoesNotContain(StandIn.ScreenTexts, t => t.StartsWith("NEAREST") || t.StartsWith("LIMIT"));
            }
        }

        [Fact]
        public void MoveModeSavesWithEnterAndRestoresWithBack()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(5, 0, 3);
                // Left takes 0.003 from X and Down adds 0.003 to Y, the opposite of the gauge
                // test's Right and Up. The result, 0.962, 0.668, sits one such step from the
                // bottom-right preset's 0.965, 0.665.
                game.Press(Keys.Left);
                game.Press(Keys.Down);
                Assert.True(HudKit.Drawn("X 0.962   Y 0.668"), HudKit.Shown);
                game.Press(Keys.Enter);
                Assert.Contains("Location HUD position saved.", game.Log);
                PluginSettings saved = PluginSettings.Load();
                Assert.Equal(0.962f, saved.LocationHudX, 4);
                Assert.Equal(0.668f, saved.LocationHudY, 4);

                // Back cancels the way Escape does for the gauge, so the Right step is lost and
                // the row still reads 0.962, 0.668.
                game.Press(Keys.Enter);
                game.Press(Keys.Right);
                game.Press(Keys.Back);
                Assert.Contains("HUD movement canceled.", game.Log);
                game.Press(Keys.Down);
                Assert.Equal("0.962, 0.668", HudKit.Row("HUD Position"));
            }
        }

        [Fact]
        public void PresetsPlaceTheHudAndTheGauge()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                // Row 24 applies the classic minimap preset and the row above it the bottom-right
                // preset. Each preset sets both the location HUD and the gauge, and each is
                // already in the saved settings when they are reloaded.
                game.Select(5, 0, 24);
                PluginSettings s = PluginSettings.Load();
                Assert.Equal(new[] { 0.865f, 0.775f, 0.735f, 0.815f }, new[] { s.LocationHudX, s.LocationHudY, s.HudGaugeX, s.HudGaugeY });
                game.Press(Keys.Up);
                game.Press(Keys.Enter);
                s = PluginSettings.Load();
                Assert.Equal(new[] { 0.965f, 0.665f, 0.855f, 0.815f }, new[] { s.LocationHudX, s.LocationHudY, s.HudGaugeX, s.HudGaugeY });
                Assert.Contains("Classic minimap HUD preset applied.", game.Log);
                Assert.Contains("Bottom-right HUD preset applied.", game.Log);
            }
        }

        [Fact]
        public void KmhToggleAndInfoRows()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Drive("adder");
                StandIn.Speed = 20f;
                // Row 25 switches the unit to KMH. Then 20 m/s reads 72, the limit reads 55, and
                // the info rows are read after five Down presses.
                game.Select(5, 0, 25);
                Assert.Contains("Speed unit changed to KMH.", game.Log);
                Assert.Equal("KMH", PluginSettings.Load().HudSpeedUnit);
                HudKit.Press(game, Keys.Down, 5);
                Assert.Equal("72/55 KMH", HudKit.Row("Current Speed / Limit"));
                Assert.Equal("DOWNT", HudKit.Row("Current Grid"));
                Assert.Equal("185", HudKit.Row("Current Postal"));
                Assert.Equal("Downtown", HudKit.Row("Current Zone"));
                Assert.Equal("Los Santos", HudKit.Row("Current County"));
                Assert.True(HudKit.Drawn("LIMIT 55") && HudKit.Drawn("KMH"), HudKit.Shown);
            }
        }

        [Fact]
        public void LayoutLetterboxesWideScreensAndInsetsOnlyAPlausibleSafeZone()
        {
            using (GameSession game = new GameSession())
            {
                // A 2560 by 1080 screen is letterboxed to a 16:9 canvas that is 1080 × 16 / 9 =
                // 1920 wide and centred at (2560 − 1920) / 2 = 320.
                StandIn.Resolution = new Size(2560, 1080);
                StandIn.SafeZone = 0.9f;
                HudLayoutService.RefreshCache();
                HudLayoutService.Layout layout = HudLayoutService.Current();
                Assert.Equal(320f, layout.CanvasLeft);
                Assert.Equal(1920f, layout.CanvasWidth);
                // A 0.9 safe zone insets 5% on each side: 320 + 1920 × 0.05 = 416 on the left and
                // 1080 × 0.05 = 54 at the top.
                Assert.Equal(416f, layout.SafeLeft, 3);
                Assert.Equal(54f, layout.SafeTop, 3);

                // A 0.5 safe zone is not taken as plausible and gives no inset, so SafeLeft stays
                // at the canvas edge.
                StandIn.SafeZone = 0.5f;
                HudLayoutService.RefreshCache();
                Assert.Equal(320f, HudLayoutService.Current().SafeLeft);

                // Reset followed by RefreshCache puts the default screen back, so later tests do
                // not see this letterboxed layout.
                StandIn.Reset();
                HudLayoutService.RefreshCache();
            }
        }
}
}
