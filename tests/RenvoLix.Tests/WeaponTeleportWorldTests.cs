/*
 * Each test opens a GameSession in a using block, sets StandIn world values, calls Load and
 * Select, then checks the player, the session log or world state after each further input. StandIn
 * values are set before the step that reads them, so the order of these lines decides the outcome.
 */
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class WeaponTeleportWorldTests
    {
        [Fact]
        public void WeaponRowsGiveRefillAndRemoveWeapons()
        {
            // The using block disposes the session when the test ends, even if an assertion
            // throws.
            using (GameSession game = new GameSession())
            {
                Ped me = StandIn.Player.Character;
                // The hash is computed up front so the expected log line can embed its numeric
                // value next to the count 250.
                uint pistol = Game.GetHashKey("WEAPON_COMBATPISTOL");
                game.Load();
                game.Select(3, 1);
                // Selecting alone must log no ammo call; the ammo line is only expected after the
                // second Ui.Go.
                Assert.DoesNotContain("ADD_AMMO_TO_PED", game.Log);
                Ui.Go(game, 1);
                Assert.Contains(pistol, me.Weapons);
                Ui.Go(game, -1);
                Assert.Contains("ADD_AMMO_TO_PED(Ped player_zero, " + pistol + ", 250)", game.Log);
                Ui.Go(game, 7);
                Assert.Empty(me.Weapons);
            }
        }

        [Fact]
        public void TeleportRowsNeedAWaypointAndTakeTheVehicleAlong()
        {
            using (GameSession game = new GameSession())
            {
                Ped me = StandIn.Player.Character;
                StandIn.GroundZ = 12f;
                game.Load();
                game.Select(4, 0);
                // No waypoint is active yet, so the selection is expected to log this message and
                // leave the player where they are.
                Assert.Contains(Ui.Said("No waypoint was found."), game.Log);
                StandIn.WaypointActive = true;
                StandIn.WaypointX = 100f;
                StandIn.WaypointY = 200f;
                // Ground the game has not loaded yet: the player waits above the waypoint until it loads.
                StandIn.GroundZ = 2000f;
                game.Press(Keys.Enter);
                // With the ground reported at 2000, the player is held at height 1000 over the
                // waypoint point (100, 200).
                Assert.Equal(new Vector3(100f, 200f, 1000f), me.Position);
                StandIn.GroundZ = 12f;
                // One frame after the ground drops to 12, the player is expected to settle at z
                // 12.
                StandIn.Frame();
                Assert.Equal(new Vector3(100f, 200f, 12f), me.Position);
                Vehicle car = game.Drive("sultan");
                Ui.Go(game, 1);
                Assert.Equal(new Vector3(441.12f, -981.92f, 12f), car.Position);
                Assert.Equal(90f, car.Heading);
                // The car takes the asserted position and heading while the player stays inside
                // it.
                Assert.Same(car, me.CurrentVehicle);
            }
        }

        [Fact]
        public void WorldRowsSetTheClockWeatherAndTimeScale()
        {
            using (GameSession game = new GameSession())
            {
                // Starting at 15:30 makes the expected 8:00 show that both hour and minute were
                // set.
                StandIn.Hour = 15;
                StandIn.Minute = 30;
                game.Load();
                game.Select(5, 9);
                Assert.Equal(8, StandIn.Hour);
                Assert.Equal(0, StandIn.Minute);
                Ui.Go(game, -3);
                Assert.Equal("RAIN", StandIn.Weather);
                Ui.Go(game, -3);
                Assert.Equal(0.4f, StandIn.TimeScale);
                game.Press(Keys.Enter);
                // Pressing Enter again returns the time scale from 0.4 to 1.
                Assert.Equal(1f, StandIn.TimeScale);
            }
        }
    }
}
