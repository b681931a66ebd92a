using Rage;
using Xunit;

namespace RenvoLix.Tests
{
    public class GameFeaturesTests
    {
        [Fact]
        public void VehicleActionsRefuseWithoutAVehicleAndSpawnRefusesUnknownModels()
        {
            using (GameSession game = new GameSession())
            {
                bool on;
                string message;
                Assert.False(GameFeatures.ToggleVehicleEngine(out on));
                Assert.False(GameFeatures.ToggleLeftSignal());
                Assert.False(GameFeatures.LeftSignal);
                Assert.False(GameFeatures.SetVehicleLocked(true));
                // This car is 20.1 m north of the player's start and is not locked; the one made
                // next, 5 m away, is.
                Vehicle far = new Vehicle("adder", new Vector3(425.1f, -959.4f, 30.7f), 0f);
                Assert.False(GameFeatures.SetVehicleLocked(true));
                Vehicle near = new Vehicle("adder", new Vector3(425.1f, -974.5f, 30.7f), 0f);
                Assert.True(GameFeatures.SetVehicleLocked(true));
                Assert.Equal(2, near.LockStatus);
                Assert.Equal(1, far.LockStatus);
                // An unknown model is refused with a message; the two cars built above are still
                // the only vehicles, and the player stays on foot.
                Assert.False(GameFeatures.TrySpawnVehicle("nosuchcar", out message));
                Assert.Equal("\"nosuchcar\" is not a vehicle model in the game files.", message);
                Assert.Equal(2, StandIn.Vehicles.Count);
                Assert.Null(StandIn.Player.Character.CurrentVehicle);
            }
        }

        [Fact]
        public void StoryModeCashIsPerCharacterClampedAndNeverOverspent()
        {
            using (GameSession game = new GameSession())
            {
                // Stats are keyed by the hash of each character's cash stat name; the player
                // starts as player_zero, which is Michael.
                uint michael = Game.GetHashKey("SP0_TOTAL_CASH"), franklin = Game.GetHashKey("SP1_TOTAL_CASH");
                int balance;
                string message;
                StandIn.Stats[michael] = 500;
                // Spending more than the balance fails, reports the current balance and leaves the
                // stat as it was; spending exactly 500 succeeds and leaves 0.
                Assert.False(GameFeatures.TrySpendStoryModeMoney(1000, out balance, out message));
                Assert.Equal(500, balance);
                Assert.Equal(500, StandIn.Stats[michael]);
                Assert.Equal("Not enough cash: $1,000 needed, $500 available.", message);
                Assert.True(GameFeatures.TrySpendStoryModeMoney(500, out balance, out message));
                Assert.Equal(0, StandIn.Stats[michael]);

                StandIn.Player.Character.Model = "player_one";
                // Adding 100 to int.MaxValue - 5 is clamped at int.MaxValue.
                StandIn.Stats[franklin] = int.MaxValue - 5;
                Assert.True(GameFeatures.AddStoryModeMoney(100, out message));
                Assert.Equal(int.MaxValue, StandIn.Stats[franklin]);

                StandIn.Player.Character.Model = "mp_m_freemode_01";
                Assert.False(GameFeatures.AddStoryModeMoney(100, out message));
                Assert.False(GameFeatures.SetStoryModeMoney(100, out message));
                Assert.False(GameFeatures.TrySpendStoryModeMoney(1, out balance, out message));
                Assert.Equal("Story-mode cash is only available as Michael, Franklin, or Trevor.", message);
                // The refused calls as a freemode model write no stat, so only Michael's and
                // Franklin's entries exist.
                Assert.Equal(2, StandIn.Stats.Count);
            }
        }

        [Fact]
        public void AutomaticSignalsHoldThroughACurveYieldToManualSignalsAndFollowTheVehicle()
        {
            using (GameSession game = new GameSession())
            {
                Vehicle car = game.Drive("sultan");
                GameFeatures.AutoTurnSignals = true;
                StandIn.Steering = -0.8f;
                GameFeatures.Tick();
                // Easing from -0.8 to -0.3 keeps the left signal on, so it holds through the rest
                // of the curve.
                StandIn.Steering = -0.3f;
                GameFeatures.Tick();
                Assert.True(car.LeftIndicator);
                Assert.Equal("LEFT", GameFeatures.GetAutomaticSignalStatus());
                // Steering hard the other way switches straight to the right signal and turns the
                // left one off.
                StandIn.Steering = 0.8f;
                GameFeatures.Tick();
                Assert.True(car.RightIndicator && !car.LeftIndicator);
                Assert.Equal("RIGHT", GameFeatures.GetAutomaticSignalStatus());
                // After a manual left signal, steering right no longer changes the lamps, and the
                // status reads MANUAL.
                GameFeatures.ToggleLeftSignal();
                StandIn.Steering = 0f;
                GameFeatures.Tick();
                StandIn.Steering = 0.8f;
                GameFeatures.Tick();
                Assert.True(car.LeftIndicator && !car.RightIndicator);
                Assert.Equal("MANUAL", GameFeatures.GetAutomaticSignalStatus());
                // In another vehicle the rows start from its dark lamps and the automatic signal moves to it.
                Vehicle buffalo = game.Drive("buffalo");
                GameFeatures.Tick();
                Assert.Equal("RIGHT", GameFeatures.GetAutomaticSignalStatus());
                // The first car keeps its manual left lamp, while the new vehicle gets the right
                // signal from the steering of 0.8 still set.
                Assert.True(buffalo.RightIndicator && car.LeftIndicator);
                Assert.True(GameFeatures.ToggleLeftSignal() && GameFeatures.LeftSignal && buffalo.LeftIndicator);
                GameFeatures.Tick();
                // After the signals are turned off by hand, the next tick brings the automatic
                // right signal back.
                GameFeatures.TurnSignalsOff();
                GameFeatures.Tick();
                Assert.Equal("RIGHT", GameFeatures.GetAutomaticSignalStatus());
                // Changing vehicles moves the automatic signal to the new one and turns it off in
                // the buffalo.
                Vehicle police = game.Drive("police");
                GameFeatures.Tick();
                Assert.True(police.RightIndicator && !buffalo.RightIndicator);
                // Switching automatic signals off turns the lamp it set off and reports OFF.
                GameFeatures.AutoTurnSignals = false;
                GameFeatures.Tick();
                Assert.False(police.RightIndicator);
                Assert.Equal("OFF", GameFeatures.GetAutomaticSignalStatus());
            }
        }

        [Fact]
        public void LeavingTheVehicleAndResetUndoOnlyTheAppliedToggles()
        {
            using (GameSession game = new GameSession())
            {
                Vehicle car = game.Drive("sultan");
                // Slow motion shows as a time scale of 0.4, and vehicle god mode is logged as a
                // native call on the car.
                GameFeatures.GodMode = GameFeatures.Invisible = GameFeatures.Blackout = GameFeatures.SlowMotion = GameFeatures.VehicleGodMode = true;
                GameFeatures.Tick();
                Assert.Equal(0.4f, StandIn.TimeScale);
                Assert.Contains("SET_ENTITY_INVINCIBLE(" + car + ", true)", game.Log);
                // Leaving the vehicle undoes its invincibility on the next tick.
                StandIn.Player.Character.CurrentVehicle = null;
                GameFeatures.Tick();
                Assert.Contains("SET_ENTITY_INVINCIBLE(" + car + ", false)", game.Log);
                GameFeatures.Reset();
                Assert.Equal(1f, StandIn.TimeScale);
                Assert.Contains("SET_PLAYER_INVINCIBLE(Player, false)", game.Log);
                Assert.Contains("SET_ENTITY_VISIBLE(Ped player_zero, true, false)", game.Log);
                Assert.Contains("SET_ARTIFICIAL_LIGHTS_STATE(false)", game.Log);
                // These natives never appear in the log: Reset only undoes toggles that were
                // applied.
                Assert.DoesNotContain("FREEZE_ENTITY_POSITION", game.Log);
                Assert.DoesNotContain("SET_MAX_WANTED_LEVEL", game.Log);
            }
        }
    }
}
