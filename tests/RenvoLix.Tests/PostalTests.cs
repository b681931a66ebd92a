/*
 * Covers the postal lookup: loading the 946-entry JSON database, the nearest-postal HUD and menu
 * rows, waypoint routing, live and menu reloads, pause-map blips, parsing rules and code
 * normalisation. Db and Entry build synthetic databases where postal n sits at x = n * 100 +
 * shift, y = 0, so nearest results can be worked out by hand. Service writes that JSON to the data
 * path and builds an initialized StandalonePostalService without loading the whole plugin. Rewrite
 * changes a file and pushes its write time forward. A rejected database must leave the last good
 * postals in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class PostalTests
    {
        const string Data = @"Plugins\RenvoLix\Postals.json";

        /// <summary>Postal n at (n * 100 + shift, 0).</summary>
        static string Db(IEnumerable<int> codes, int shift = 0)
        {
            // Entries are joined with commas inside one JSON array; an empty sequence gives "[]".
            return "[" + string.Join(",\n", codes.Select(c => Entry(c, shift))) + "]";
        }

        static string Entry(int code, int shift = 0)
        {
            // Codes are zero-padded to three digits, so Entry(7, 50000) gives code "007" at x
            // 50700.
            return "{\"code\":\"" + code.ToString("000") + "\",\"x\":" + (code * 100 + shift) + ",\"y\":0}";
        }

        static StandalonePostalService Service(GameSession game, string json)
        {
            File.WriteAllText(game.PathOf(Data), json);
            // Settings are loaded here so the service sees any ini the test wrote before calling.
            StandalonePostalService postals = new StandalonePostalService(PluginSettings.Load());
            postals.Initialize();
            return postals;
        }

        static void Rewrite(string file, string json, int minutes)
        {
            File.WriteAllText(file, json);
            // Callers pass +1, +2 and +3 minutes, so every rewrite carries a later stamp than the
            // one before, even within the same second.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(minutes));
        }

        [Fact]
        public void ShippedPostalsFollowThePlayerOnHudAndMenuRows()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                Assert.Contains("Postal system loaded exactly 946 map postals", game.Log);
                game.Select(5, 0, 0, 9);
                Assert.True(HudKit.Drawn("NEAREST POSTALS 185 / 204  |  12:00 PM"), HudKit.Shown);
                Assert.Equal("946", HudKit.Row("Postal Count"));
                Assert.Equal("185", HudKit.Row("Closest Postal"));
                Assert.Equal("185 / 204", HudKit.Row("Nearby Postals"));
                Assert.Equal("90 M", HudKit.Row("Postal Distance"));

                // After the player moves and eight frames pass, the HUD and rows switch to postals
                // 001 / 002.
                StandIn.Player.Character.Position = new Vector3(-2600f, -3150f, 20f);
                StandIn.Frames(8);
                Assert.True(HudKit.Drawn("NEAREST POSTALS 001 / 002  |  12:00 PM"), HudKit.Shown);
                Assert.Equal("001", HudKit.Row("Closest Postal"));
                Assert.Equal("001 / 002", HudKit.Row("Nearby Postals"));
                Assert.Equal("58 M", HudKit.Row("Postal Distance"));
            }
        }

        [Fact]
        public void RouteToPostalSetsTheWaypointAndClearPostalRouteRemovesIt()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                StandIn.KeyboardAnswer = "999";
                game.Select(5, 0, 0, 14);
                Assert.Contains("Postal 999 was not found.", game.Log);
                Assert.False(StandIn.WaypointActive);

                // The surrounding spaces are trimmed and 5 is taken as postal 005.
                StandIn.KeyboardAnswer = " 5 ";
                game.Press(Keys.Enter);
                Assert.Contains("Route set to postal 5.", game.Log);
                Assert.True(StandIn.WaypointActive);
                Assert.Equal(new[] { -1707.5f, -3182.5f }, new[] { StandIn.WaypointX, StandIn.WaypointY });
                game.Press(Keys.Down);
                Assert.Equal("POSTAL 005", HudKit.Row("Route Status"));

                game.Press(Keys.Down);
                game.Press(Keys.Enter);
                Assert.Contains("Postal route cleared.", game.Log);
                Assert.False(StandIn.WaypointActive);
                game.Press(Keys.Up);
                Assert.Equal("NONE", HudKit.Row("Route Status"));
            }
        }

        [Fact]
        public void EditedPostalsFileIsReloadedLiveAndByTheMenu()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                string file = game.PathOf(Data);
                File.WriteAllText(file, Db(Enumerable.Range(1, 946)));
                // At x 1020, postal 010 at x 1000 is 20 m away and 011 at x 1100 is 80 m away,
                // which gives 010 / 011.
                StandIn.Player.Character.Position = new Vector3(1020f, 0f, 0f);
                StandIn.Frame();
                Assert.Contains("loaded exactly 946 map postals from " + file, game.Log);
                Assert.True(HudKit.Drawn("NEAREST POSTALS 010 / 011  |  12:00 PM"), HudKit.Shown);

                // With shift 50000 every postal moves to x 50100 or beyond, so 001 at 50100 and
                // 002 at 50200 become the nearest; one frame is enough for the edit to take
                // effect.
                Rewrite(file, Db(Enumerable.Range(1, 946), 50000), 1);
                StandIn.Frame();
                Assert.True(HudKit.Drawn("NEAREST POSTALS 001 / 002  |  12:00 PM"), HudKit.Shown);

                // The empty array fails the menu reload on row index 3, and the shifted postals
                // from the last good load stay in use.
                Rewrite(file, "[]", 2);
                game.Select(5, 0, 0, 3);
                Assert.Contains("Postals.json is missing or invalid.", game.Log);
                Assert.True(HudKit.Drawn("NEAREST POSTALS 001 / 002  |  12:00 PM"), HudKit.Shown);
                Rewrite(file, Db(Enumerable.Range(1, 946)), 3);
                game.Press(Keys.Enter);
                Assert.Contains("Reloaded the matching 001-946 postal database.", game.Log);
                Assert.True(HudKit.Drawn("NEAREST POSTALS 010 / 011  |  12:00 PM"), HudKit.Shown);
            }
        }

        [Fact]
        public void PauseMapNumbersAppearInBatchesAndGoWhenThePauseMenuCloses()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                StandIn.Paused = true;
                StandIn.Frames(7);
                // 27 blips remain once the pause menu closes, so they are not postal blips; the
                // first batch adds 40.
                Assert.Equal(27 + 40, StandIn.Blips.Count);
                // At 40 per batch, 946 postals need ceil(946 / 40) = 24 batches, and 24 * 7
                // further frames give them room to finish.
                StandIn.Frames(24 * 7);
                Assert.Equal(27 + 946, StandIn.Blips.Count);
                Assert.Contains(StandIn.Blips.Values, b => b.Name == "Postal 946");
                StandIn.Paused = false;
                StandIn.Frames(7);
                Assert.Equal(27, StandIn.Blips.Count);
            }
        }

        [Fact]
        public void ParsingTakesQuotedCodesOptionalZAndSkipsObjectsWithoutCoordinates()
        {
            using (GameSession game = new GameSession())
            {
                HudKit.Ini(game, "[PostalMap]\nOnlyWhenPaused=false\nBatchSize=250\n");
                List<string> entries = Enumerable.Range(1, 946).Where(c => c != 7).Select(c => Entry(c)).ToList();
                // Postal 7 comes with an unpadded code and a z value, and its blip has to keep all
                // three coordinates.
                entries.Add("{\"code\":\"7\",\"x\":700,\"y\":-5.5,\"z\":12.5}");
                // Codes 500 and 501 are already in the range, so taking either entry would fail
                // the duplicate check. The UNIFIED status shows both were skipped: one lacks
                // coordinates and the other has a numeric code.
                entries.Add("{\"code\":\"500\"}");
                entries.Add("{\"code\":501,\"x\":1,\"y\":1}");
                StandalonePostalService postals = Service(game, "[" + string.Join(",", entries) + "]");
                Assert.Equal("UNIFIED 001-946 DATABASE", postals.Status);
                Assert.Equal(946, postals.PostalCount);
                // With OnlyWhenPaused off and a batch size of 250, a single Tick at game time 200
                // places postal 007's blip.
                StandIn.GameTime = 200;
                postals.Tick();
                Vector3 at = StandIn.Blips.Values.Single(b => b.Name == "Postal 007").Position;
                Assert.Equal(new[] { 700f, -5.5f, 12.5f }, new[] { at.X, at.Y, at.Z });
                postals.Shutdown();
            }
        }

        [Fact]
        public void DatabaseWithADuplicateOrAGapIsRejectedAndThePreviousPostalsStay()
        {
            using (GameSession game = new GameSession())
            {
                StandalonePostalService postals = Service(game, Db(Enumerable.Range(1, 946)));
                string file = game.PathOf(Data);
                // The first set repeats 945, and the second starts at 002 with no 001. Both are
                // shifted by 50000, so wrongly accepting either one would change the nearest
                // postal.
                foreach (IEnumerable<int> codes in new[] { Enumerable.Range(1, 945).Concat(new[] { 945 }), Enumerable.Range(2, 945) })
                {
                    File.WriteAllText(file, Db(codes, 50000));
                    Assert.False(postals.ReloadDatabase());
                    Assert.Equal("INVALID POSTALS.JSON", postals.Status);
                    Assert.Equal(946, postals.PostalCount);
                    Assert.Equal("010", postals.FindNearestPostal(new Vector3(1000f, 0f, 0f)));
                }
                Assert.Equal(2, HudKit.Count(game.Log, "expected exactly 001-946 once each"));
            }
        }

        [Fact]
        public void NearestPostalsComeNearestFirst()
        {
            using (GameSession game = new GameSession())
            {
                StandalonePostalService postals = Service(game, Db(Enumerable.Range(1, 946)));
                // From (1020, 30), 010 is sqrt(20² + 30²) ≈ 36 m away, 011 ≈ 85 m and 009 ≈ 124 m.
                Assert.Equal(new[] { "010", "011", "009" }, postals.GetNearestPostals(new Vector3(1020f, 30f, 0f), 3));
                Assert.Empty(postals.GetNearestPostals(new Vector3(1020f, 30f, 0f), 0));
            }
        }

        [Fact]
        public void PostalCodesAreNormalisedToThreeDigitsWithin001To946()
        {
            using (new GameSession())
            {
                Assert.Equal("007", StandalonePostalService.NormalizePostalCode("7"));
                Assert.Equal("007", StandalonePostalService.NormalizePostalCode(" 07 "));
                Assert.Equal("946", StandalonePostalService.NormalizePostalCode("946"));
                // Zero, values above 946, negatives, non-digits and empty input all give an empty
                // string.
                foreach (string code in new[] { "0", "947", "-3", "12a", "" })
                    Assert.Equal("", StandalonePostalService.NormalizePostalCode(code));
            }
        }
    }
}
