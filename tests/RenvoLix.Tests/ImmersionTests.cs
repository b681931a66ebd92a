/*
 * Checks the seatbelt toggle and how it holds the player in the car, the Last Vehicle blip, the
 * crouch clipset, and rebinding the seatbelt key and pad button from the menu. Tests hold keys and
 * pad controls across frames through StandIn.KeysHeld and StandIn.ControlsHeld, or press them once
 * through GameSession. They then read the screen texts, the log, the blips, the current vehicle or
 * the saved ini.
 */
using System.IO;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using Xunit;

namespace RenvoLix.Tests
{
    public class ImmersionTests
    {
        [Fact]
        public void SeatbeltKeyTogglesOnItsDownEdgeInAVehicleAndBlocksTheExit()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                game.Select(2, 1);
                // The menu row chosen on foot only logs this notice.
                Assert.Contains(Ui.Said("You are not inside a vehicle."), game.Log);
                game.Press(Keys.F10);
                game.Drive("sultan");
                // B is held for two frames but toggles only once, because the belt changes on the
                // key's down edge and not on every held frame.
                StandIn.KeysHeld.Add(Keys.B);
                StandIn.Frames(2);
                StandIn.KeysHeld.Clear();
                StandIn.Frame();
                Assert.True(Ui.Shows("SEATBELT FASTENED"));
                // With the belt fastened, pad control 75 leaves the player in the car. After
                // unfastening, the same control empties the seat.
                game.PressPad(75);
                Assert.NotNull(StandIn.Player.Character.CurrentVehicle);
                game.Press(Keys.B);
                Assert.True(Ui.Shows("SEATBELT UNFASTENED"));
                // After F10 is pressed again, B has no effect, so the belt is still unfastened for
                // the exit below.
                game.Press(Keys.F10);
                game.Press(Keys.B);
                Assert.True(Ui.Shows("SEATBELT UNFASTENED"));
                game.PressPad(75);
                Assert.Null(StandIn.Player.Character.CurrentVehicle);
            }
        }

        [Fact]
        public void LeavingTheVehicleDropsTheBeltAndMarksTheVehicleUntilReentry()
        {
            using (GameSession game = new GameSession())
            {
                // The car is entered before the plugin loads, so the first B press fastens the
                // belt without a fresh Drive.
                Vehicle car = game.Drive("sultan");
                game.Load();
                game.Press(Keys.B);
                Assert.True(Ui.Shows("SEATBELT FASTENED"));
                Assert.DoesNotContain(StandIn.Blips.Values, b => b.Name == "Last Vehicle");
                // Clearing CurrentVehicle puts the player on foot. One frame later a Last Vehicle
                // blip sits at the car's position.
                StandIn.Player.Character.CurrentVehicle = null;
                StandIn.Frame();
                Assert.Equal(car.Position, Assert.Single(StandIn.Blips.Values, b => b.Name == "Last Vehicle").Position);
                // Re-entering through the native and running two frames removes the blip. The belt
                // reads unfastened because leaving dropped it.
                NativeFunction.Natives.SET_PED_INTO_VEHICLE(StandIn.Player.Character, car, -1);
                StandIn.Frames(2);
                Assert.DoesNotContain(StandIn.Blips.Values, b => b.Name == "Last Vehicle");
                Assert.True(Ui.Shows("SEATBELT UNFASTENED"));
            }
        }

        [Fact]
        public void CrouchKeyTogglesTheClipsetOnFootOnly()
        {
            using (GameSession game = new GameSession())
            {
                game.Load();
                // The first press sets the crouched clipset with a 0.25 blend. The second resets
                // both the movement and the strafe clipsets.
                game.Press(Keys.LControlKey);
                Assert.Contains("SET_PED_MOVEMENT_CLIPSET(Ped player_zero, \"move_ped_crouched\", 0.25)", game.Log);
                Assert.Equal("CROUCHED", ImmersionFeatures.GetCrouchStatus());
                game.Press(Keys.LControlKey);
                Assert.Contains("RESET_PED_MOVEMENT_CLIPSET(Ped player_zero, 0.25)", game.Log);
                Assert.Contains("RESET_PED_STRAFE_CLIPSET(Ped player_zero)", game.Log);
                // In a vehicle the key does nothing, and the status stays STANDING.
                game.Drive("sultan");
                game.Press(Keys.LControlKey);
                Assert.Equal("STANDING", ImmersionFeatures.GetCrouchStatus());
            }
        }

        [Fact]
        public void SeatbeltKeyRebindingWaitsForReleaseSavesTheKeyAndIgnoresItUntilReleased()
        {
            using (GameSession game = new GameSession())
            {
                game.Drive("sultan");
                game.Load();
                game.Select(2);
                game.Press(Keys.Down);
                game.Press(Keys.Down);
                // Enter is held for three frames and released before G is pressed. The capture
                // waits for that release, so Enter is not saved as the key.
                StandIn.KeysHeld.Add(Keys.Enter);
                StandIn.Frames(3);
                StandIn.KeysHeld.Clear();
                StandIn.Frame();
                StandIn.KeysHeld.Add(Keys.G);
                StandIn.Frame();
                Assert.Contains("SeatbeltKey=G", File.ReadAllText(game.PathOf("Plugins\\RenvoLix.ini")));
                // G stays held from the capture through these frames and does not fasten the belt.
                // The new key acts only after a release, as the press below shows.
                StandIn.KeysHeld.Add(Keys.F10);
                StandIn.Frame();
                StandIn.KeysHeld.Remove(Keys.F10);
                StandIn.Frames(2);
                Assert.True(Ui.Shows("SEATBELT UNFASTENED"));
                StandIn.KeysHeld.Clear();
                StandIn.Frame();
                game.Press(Keys.G);
                Assert.True(Ui.Shows("SEATBELT FASTENED"));
            }
        }

        [Fact]
        public void SeatbeltPadRebindingWaitsForReleaseSavesTheButtonAndIgnoresItUntilReleased()
        {
            using (GameSession game = new GameSession())
            {
                game.Drive("sultan");
                game.Load();
                game.Select(2);
                for (int i = 0; i < 3; i++) game.Press(Keys.Down);
                StandIn.KeysHeld.Add(Keys.Enter);
                // Control 194 is already down when the capture starts and is still down after
                // Enter is released, so it is not taken. Control 193, pressed after everything is
                // let go, is saved, and the notice names it X.
                StandIn.ControlsHeld.Add(194);
                StandIn.Frame();
                StandIn.KeysHeld.Clear();
                StandIn.Frames(2);
                StandIn.ControlsHeld.Clear();
                StandIn.Frame();
                StandIn.ControlsHeld.Add(193);
                StandIn.Frame();
                Assert.Contains("SeatbeltControl=193", File.ReadAllText(game.PathOf("Plugins\\RenvoLix.ini")));
                Assert.Contains(Ui.Said("Seatbelt controller changed to X."), game.Log);
                // Control 193 is still held here, so the belt stays unfastened until that control
                // is released and pressed afresh.
                game.Press(Keys.F10);
                StandIn.Frame();
                Assert.True(Ui.Shows("SEATBELT UNFASTENED"));
                StandIn.ControlsHeld.Clear();
                StandIn.Frame();
                game.PressPad(193);
                Assert.True(Ui.Shows("SEATBELT FASTENED"));
            }
        }
    }
}
