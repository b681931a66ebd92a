/*
 * Selects rows on the player and vehicle pages and checks their effect through game.Log, the
 * player's Ped and the Vehicle returned by game.Drive. Select's arguments are zero-based rows:
 * Select(0, 9) reaches Heal and Armor, drawn as 10 / 15 on the player page. Ui.Go then steps on
 * from the selected row.
 */
using System.Windows.Forms;
using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class PlayerAndVehicleTests
    {
        [Fact]
        public void GodModeIsAppliedWhileOnAndUndoneWhenSwitchedOff()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(0, 0);
                Assert.Contains(Ui.Said("God Mode: ON"), game.Log);
                Assert.Contains("SET_PLAYER_INVINCIBLE(Player, true)", game.Log);
                // While the toggle is still on, the undoing call must not be in the log.
                Assert.DoesNotContain("SET_PLAYER_INVINCIBLE(Player, false)", game.Log);
                game.Press(Keys.Enter);
                Assert.Contains(Ui.Said("God Mode: OFF"), game.Log);
                Assert.Contains("SET_PLAYER_INVINCIBLE(Player, false)", game.Log);
            }
        }

        [Fact]
        public void HealAndStoryModeCashRowsChangeTheWorld()
        {
            using (GameSession game = new GameSession())
            {
                Ped me = StandIn.Player.Character;
                me.Health = 50;
                uint cash = Game.GetHashKey("SP0_TOTAL_CASH");
                game.Load();
                game.Select(0, 9);
                Assert.Equal(200, me.Health);
                Assert.Equal(100, me.Armour);
                Ui.Go(game, 1);
                Assert.Equal(10000, StandIn.Stats[cash]);
                // An amount this large is refused as invalid, and the stat keeps the 10000 set by
                // the row above.
                StandIn.KeyboardAnswer = "9999999999";
                Ui.Go(game, 2);
                Assert.Contains(Ui.Said("Invalid money amount."), game.Log);
                Assert.Equal(10000, StandIn.Stats[cash]);
                StandIn.KeyboardAnswer = "2500";
                game.Press(Keys.Enter);
                Assert.Equal(2500, StandIn.Stats[cash]);
                // Go(1) from index 9 reached index 10 and Go(2) reached index 12, and the
                // selection stays there after the keyboard entry, shown as 13 / 15.
                Assert.True(Ui.Shows("13 / 15"));
            }
        }

        [Fact]
        public void VehicleRowsActOnTheCurrentVehicleOrSayThereIsNone()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(1, 6);
                Assert.Contains(Ui.Said("You are not inside a vehicle."), game.Log);
                Vehicle car = game.Drive("sultan");
                game.Press(Keys.Enter);
                Assert.False(car.IsEngineOn);
                Assert.Contains(Ui.Said("Engine: OFF"), game.Log);
                // From index 6, Go(3) lands on index 9 (left signal), then Go(2) on 11 (both
                // signals), Go(1) on 12 (signals off) and Go(1) on 13 (lock).
                Ui.Go(game, 3);
                Assert.True(car.LeftIndicator && !car.RightIndicator);
                Ui.Go(game, 2);
                Assert.True(car.LeftIndicator && car.RightIndicator);
                Ui.Go(game, 1);
                Assert.False(car.LeftIndicator || car.RightIndicator);
                Ui.Go(game, 1);
                Assert.Equal(2, car.LockStatus);
                // Index 20 deletes the car and empties the player's seat; stepping back seven rows
                // returns to the lock row, which now finds no vehicle nearby.
                Ui.Go(game, 7);
                Assert.False(car.Exists());
                Assert.Null(StandIn.Player.Character.CurrentVehicle);
                Ui.Go(game, -7);
                Assert.Contains(Ui.Said("No vehicle was found within 10 meters."), game.Log);
            }
        }

        [Fact]
        public void AutomaticTurnSignalsFollowTheSteering()
        {
            using (GameSession game = new GameSession())
            {
                Vehicle car = game.Drive("sultan");
                game.Load();
                game.Select(1, 7);
                // The left signal comes on in the first frame of a -0.8 turn; the HUD word LEFT is
                // checked one frame later.
                StandIn.Steering = -0.8f;
                StandIn.Frame();
                Assert.True(car.LeftIndicator && !car.RightIndicator);
                StandIn.Frame();
                Assert.True(Ui.Shows("LEFT"));
                // Two frames of straight steering switch the signal off and set the HUD back to
                // READY.
                StandIn.Steering = 0f;
                StandIn.Frames(2);
                Assert.False(car.LeftIndicator);
                Assert.True(Ui.Shows("READY"));
            }
        }
    }
}
