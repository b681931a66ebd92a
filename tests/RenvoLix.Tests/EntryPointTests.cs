/*
 * Loads the plug-in through its entry point in a fresh session, checks the settings file, blips
 * and drawn text it produces, then unloads it and checks the log.
 */
using System.IO;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class EntryPointTests
    {
        [Fact]
        public void MainLoadsEveryPartAndFinallyUnloadsThem()
        {
            string log;
            using (GameSession game = new GameSession())
            {
                game.Load();
                Assert.True(File.Exists(game.PathOf("Plugins\\RenvoLix.ini")));
                Assert.Equal(27, StandIn.Blips.Count);
                StandIn.Frames(3);
                Assert.Contains("NEAREST POSTALS", string.Join("\n", StandIn.ScreenTexts));
                // Disposing here runs Finally while the world is still current, so the emptied
                // blip table can be checked; the using block's second Dispose sees nothing loaded
                // and skips Finally.
                game.Dispose();
                log = game.Log;
                Assert.Empty(StandIn.Blips);
            }
            Assert.Contains("Ixrilor's Helper v8.0.1 loaded. Press F10.", log);
            Assert.Contains("[RenvoLix] Unloaded.", log);
            Assert.DoesNotContain("Fatal error", log);
        }
    }
}
