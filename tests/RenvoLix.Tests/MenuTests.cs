/*
 * Drives the plugin's menu with GameSession key presses and StandIn frames, then checks what
 * reaches the screen. Ui holds helpers the other test classes share: Said builds the exact
 * notification line looked for in game.Log, Shows checks StandIn.ScreenTexts, and Go moves the
 * selection and picks a row. The tests cover opening and closing the menu by key and by a held pad
 * combination, wrapping, scrolling and moving between pages.
 */
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    internal static class Ui
    {
        public static string Said(string message) { return "NOTIFY Ixrilor's Helper: " + message; }

        public static bool Shows(string text) { return StandIn.ScreenTexts.Contains(text); }

        /// <summary>Moves the selection by rows (negative: up) and selects that row.</summary>
        public static void Go(GameSession game, int rows)
        {
            // One Up or Down per row and then Enter, so Go(game, -7) is seven Ups and Go(game, 0)
            // only selects the current row.
            for (int i = 0; i < System.Math.Abs(rows); i++) game.Press(rows < 0 ? Keys.Up : Keys.Down);
            game.Press(Keys.Enter);
        }
    }

    public class MenuTests
    {
        [Fact]
        public void F10AndLbWithDpadRightOpenAndCloseTheMenu()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Press(Keys.F10);
                Assert.True(Ui.Shows("IXRILOR'S HELPER"));
                game.Press(Keys.F10);
                Assert.False(Ui.Shows("IXRILOR'S HELPER"));
                // Control 175 on its own must leave the menu shut; below it only works with 205
                // already held.
                game.PressPad(175);
                Assert.False(Ui.Shows("IXRILOR'S HELPER"));
                StandIn.ControlsHeld.Add(205);
                StandIn.Frame();
                StandIn.ControlsHeld.Add(175);
                StandIn.Frames(3);
                Assert.True(Ui.Shows("IXRILOR'S HELPER"));
                // Releasing 175 for a frame and adding it back makes a new press while 205 is
                // still held, and that closes the menu.
                StandIn.ControlsHeld.Remove(175);
                StandIn.Frame();
                StandIn.ControlsHeld.Add(175);
                StandIn.Frame();
                Assert.False(Ui.Shows("IXRILOR'S HELPER"));
            }
        }

        [Fact]
        public void SelectionWrapsScrollsPastNineRowsAndBackLeavesPagesThenCloses()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Press(Keys.F10);
                Assert.True(Ui.Shows("1 / 8"));
                game.Press(Keys.Up);
                Assert.True(Ui.Shows("8 / 8"));
                // From 8 / 8 the first Down wraps to row 1 and the second lands on row 2, the
                // vehicle page.
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                game.Press(Keys.Enter);
                Assert.True(Ui.Shows("VEHICLE TOOLS"));
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                game.Press(Keys.Back);
                Assert.True(Ui.Shows("MAIN MENU") && Ui.Shows("1 / 8"));

                game.Press(Keys.Enter);
                // Nine rows show at once: at 1 / 15 rows 1-9 are visible, so row 10, Heal and
                // Armor, is below the window and only the down arrow is drawn.
                Assert.True(Ui.Shows("1 / 15") && Ui.Shows("Super Jump") && Ui.Shows("▼"));
                Assert.False(Ui.Shows("Heal and Armor") || Ui.Shows("▲"));
                for (int i = 0; i < 9; i++) game.Press(Keys.Down);
                // At 10 / 15 the window has scrolled one row to rows 2-10, which drops God Mode
                // off the top.
                Assert.True(Ui.Shows("10 / 15") && Ui.Shows("Heal and Armor") && Ui.Shows("Never Wanted"));
                Assert.False(Ui.Shows("God Mode"));
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                Assert.True(Ui.Shows("15 / 15") && Ui.Shows("Clear Wanted Level") && Ui.Shows("Freeze Player") && Ui.Shows("▲"));
                Assert.False(Ui.Shows("Fast Run") || Ui.Shows("▼"));
                game.Press(Keys.Down);
                Assert.True(Ui.Shows("1 / 15") && Ui.Shows("God Mode"));

                // Closing and reopening starts on the first main-menu row, not on the player page
                // that was left open.
                game.Press(Keys.F10);
                game.Press(Keys.F10);
                Assert.True(Ui.Shows("MAIN MENU") && Ui.Shows("1 / 8"));
                game.Press(Keys.Back);
                Assert.False(Ui.Shows("IXRILOR'S HELPER"));
            }
        }
    }
}
