/*
 * Holds the trainer's requested states as public static flags that callers set and Tick reads once
 * per frame. Tick pushes each enabled effect to the game through natives, and the Applies latch
 * makes it undo an effect exactly once after its flag goes off. Turn signals have two layers. The
 * manual flags are set by SetSignals or read from a newly entered vehicle's lamps. The automatic
 * layer follows steering and gives way whenever a manual flag is on. The one-shot actions act on
 * the vehicle from GetPlayerVehicle and return false or do nothing when there is none. Spawning,
 * keyboard input and the waypoint teleport yield while they wait, so they have to run on a
 * GameFiber.
 */
using System;
using Rage;
using Rage.Native;

namespace RenvoLix
{
    /// <summary>
    /// Trainer toggles and one-shot actions for the player, vehicle, weapons, teleport and world
    /// pages, plus the location lookups the HUD uses. Toggles are applied by Tick every frame and
    /// undone once on the tick after they are switched off.
    /// </summary>
    internal static class GameFeatures
    {
        /// <summary>
        /// Requested states. Ten of these are paired with an _...Applied latch below.
        /// UnlimitedStamina and SuperJump are reapplied every frame, VehicleGodMode is tracked
        /// through _godModeVehicle, and AutoTurnSignals is read by UpdateAutomaticSignals.
        /// </summary>
        public static bool GodMode;
        public static bool NeverWanted;
        public static bool Invisible;
        public static bool NoRagdoll;
        public static bool FastRun;
        public static bool PoliceIgnore;
        public static bool FreezePlayer;
        public static bool UnlimitedStamina;
        public static bool SuperJump;
        public static bool VehicleGodMode;
        public static bool InfiniteAmmo;
        public static bool Blackout;
        public static bool SlowMotion;
        public static bool AutoTurnSignals;

        /// <summary>
        /// HUD switches, all on by default.
        /// </summary>
        public static bool LocationHud = true;
        public static bool ShowCompass = true;
        public static bool ShowStreetName = true;
        public static bool ShowZoneName = true;
        public static bool ShowPostalCode = true;

        /// <summary>
        /// Manual signal state for _signalVehicle. SetSignals, FollowSignalVehicle and Reset each
        /// write all three together, and at most one of them comes out true.
        /// </summary>
        public static bool LeftSignal;
        public static bool RightSignal;
        public static bool HazardSignals;

        // Steering past the first value lights that side; coming back inside the second turns it
        // off, so a held curve does not flicker the signal.
        private const float SignalSteeringThreshold = 0.45f;
        private const float SignalCancelThreshold = 0.10f;

        /// <summary>
        /// One shared instance for RandomizeVehicleColor, so calls made close together do not get
        /// generators seeded from the same clock value.
        /// </summary>
        private static readonly Random Random = new Random();
        /// <summary>
        /// Each index is passed in turn to SET_VEHICLE_TYRE_FIXED by FixVehicleTires.
        /// </summary>
        private static readonly int[] TyreIndices = { 0, 1, 2, 3, 4, 5, 45, 47 };
        // Michael, Franklin and Trevor, whose cash lives in the stats SP0, SP1 and SP2.
        private static readonly string[] StoryCharacterModels = { "player_zero", "player_one", "player_two" };
        /// <summary>
        /// Zone codes that GetCurrentCountyDisplayName maps to Blaine County. Array.IndexOf matches
        /// them exactly and case-sensitively.
        /// </summary>
        private static readonly string[] BlaineCountyZones =
        {
            "ALAMO", "ARMYB", "BRADP", "BRADT", "CALAFB", "CANNY", "CCREAK", "CMSW", "DESRT", "ELGORL", "GALFISH", "GRAPES", "HARMO",
            "HUMLAB", "JAIL", "LAGO", "MTCHIL", "MTGORDO", "MTJOSE", "NCHU", "PALCOV", "PALETO", "PALFOR", "PROCOB", "RTRAK",
            "SANCHIA", "SANDY", "SLAB", "ZANCUDO", "ZQ_UAR"
        };
        /// <summary>
        /// Checked before the Blaine County list, so a code found here always reads as Los Santos.
        /// </summary>
        private static readonly string[] CityZones =
        {
            "AIRP", "ALTA", "BANNING", "BEACH", "BURTON", "CHAMH", "CYPRE", "DAVIS", "DELBE", "DELPE", "DELSOL", "DOWNT", "DTVINE",
            "EAST_V", "EBURO", "ELYSIAN", "GOLF", "HAWICK", "HORS", "KOREAT", "LEGSQU", "LMESA", "LOSPUER", "MIRR", "MORN", "MOVIE",
            "MURRI", "PBOX", "RANCHO", "RICHM", "ROCKF", "SKID", "STAD", "STRAW", "TERMINA", "TEXTI", "VCANA", "VESP", "VINE",
            "WVINE", "ZP_ORT"
        };

        /// <summary>
        /// Whether each effect was on at the last Tick. Applies reads and rewrites these, so
        /// switching a toggle off costs exactly one restoring call.
        /// </summary>
        private static bool _godModeApplied;
        private static bool _neverWantedApplied;
        private static bool _invisibleApplied;
        private static bool _noRagdollApplied;
        private static bool _fastRunApplied;
        private static bool _policeIgnoreApplied;
        private static bool _freezeApplied;
        private static bool _infiniteAmmoApplied;
        private static bool _blackoutApplied;
        private static bool _slowMotionApplied;
        /// <summary>
        /// The vehicle made invincible on the last Tick. It is kept so it can be made vulnerable
        /// again once it stops being the protected one.
        /// </summary>
        private static Vehicle _godModeVehicle;
        // -1 while the automatic left signal is lit, 1 for right, 0 when none is.
        private static int _automaticSignal;
        /// <summary>
        /// The vehicle whose lamps the automatic signal lit. It is null whenever _automaticSignal
        /// is 0.
        /// </summary>
        private static Vehicle _automaticSignalVehicle;
        // The vehicle the manual signal flags describe.
        private static Vehicle _signalVehicle;

        public static void Tick()
        {
            Ped player = Game.LocalPlayer.Character;
            // With no player the latches are left untouched, so a toggle switched off meanwhile is
            // still undone on the first tick after the player exists again.
            if (player == null || !player.Exists()) return;
            Vehicle vehicle = GetPlayerVehicle();

            // When a toggle goes off, the same native runs once more with the flag now false,
            // which restores the default. For example, GodMode going from on to off gives a single
            // SET_PLAYER_INVINCIBLE(false) call.
            if (Applies(GodMode, ref _godModeApplied))
                NativeFunction.Natives.SET_PLAYER_INVINCIBLE(Game.LocalPlayer, GodMode);
            if (Applies(NeverWanted, ref _neverWantedApplied))
            {
                // Switching off sets the maximum back to 5. The current wanted level is cleared
                // only while the toggle is on.
                NativeFunction.Natives.SET_MAX_WANTED_LEVEL(NeverWanted ? 0 : 5);
                if (NeverWanted) NativeFunction.Natives.CLEAR_PLAYER_WANTED_LEVEL(Game.LocalPlayer);
            }
            if (Applies(Invisible, ref _invisibleApplied))
                NativeFunction.Natives.SET_ENTITY_VISIBLE(player, !Invisible, false);
            if (Applies(NoRagdoll, ref _noRagdollApplied))
                NativeFunction.Natives.SET_PED_CAN_RAGDOLL(player, !NoRagdoll);
            // A multiplier of 1.0 is the normal sprint speed, which is what the single undo call
            // sets.
            if (Applies(FastRun, ref _fastRunApplied))
                NativeFunction.Natives.SET_RUN_SPRINT_MULTIPLIER_FOR_PLAYER(Game.LocalPlayer, FastRun ? 1.49f : 1.0f);
            if (Applies(PoliceIgnore, ref _policeIgnoreApplied))
                NativeFunction.Natives.SET_POLICE_IGNORE_PLAYER(Game.LocalPlayer, PoliceIgnore);
            if (Applies(FreezePlayer, ref _freezeApplied))
                NativeFunction.Natives.FREEZE_ENTITY_POSITION(player, FreezePlayer);
            if (Applies(InfiniteAmmo, ref _infiniteAmmoApplied))
                NativeFunction.Natives.SET_PED_INFINITE_AMMO_CLIP(player, InfiniteAmmo);
            if (Applies(Blackout, ref _blackoutApplied))
                NativeFunction.Natives.SET_ARTIFICIAL_LIGHTS_STATE(Blackout);
            // Scale 1.0 is normal game speed; 0.4 runs the world at 40 percent.
            if (Applies(SlowMotion, ref _slowMotionApplied))
                NativeFunction.Natives.SET_TIME_SCALE(SlowMotion ? 0.4f : 1.0f);
            // Stamina and super jump last one frame in the game, so they have nothing to undo.
            if (UnlimitedStamina)
                NativeFunction.Natives.RESTORE_PLAYER_STAMINA(Game.LocalPlayer, 1.0f);
            if (SuperJump)
                NativeFunction.Natives.SET_SUPER_JUMP_THIS_FRAME(Game.LocalPlayer);

            // A vehicle the player left, or the switch turned off, loses its protection.
            Vehicle protectedVehicle = VehicleGodMode ? vehicle : null;
            // Moving from car A to car B with the switch on makes A vulnerable and B invincible in
            // the same tick. The Exists check skips a vehicle that has been deleted.
            if (_godModeVehicle != null && _godModeVehicle != protectedVehicle && _godModeVehicle.Exists())
                NativeFunction.Natives.SET_ENTITY_INVINCIBLE(_godModeVehicle, false);
            if (protectedVehicle != null)
                NativeFunction.Natives.SET_ENTITY_INVINCIBLE(protectedVehicle, true);
            _godModeVehicle = protectedVehicle;

            // The manual flags must follow a newly entered vehicle before UpdateAutomaticSignals
            // decides whether a manual signal overrides the automatic one.
            FollowSignalVehicle(vehicle);
            UpdateAutomaticSignals(vehicle);
        }

        /// <summary>
        /// Turns every toggle and signal off and runs one tick so each applied effect is undone.
        /// </summary>
        public static void Reset()
        {
            // Clearing every flag makes Tick's latches see each effect as switched off.
            GodMode = NeverWanted = Invisible = NoRagdoll = FastRun = PoliceIgnore = FreezePlayer = false;
            UnlimitedStamina = SuperJump = VehicleGodMode = InfiniteAmmo = Blackout = SlowMotion = AutoTurnSignals = false;
            // This turns the lamps off only in a vehicle. Off foot SetSignals leaves the flags
            // alone, so the next line clears them in both cases.
            TurnSignalsOff();
            LeftSignal = RightSignal = HazardSignals = false;
            // Every latch still set gets its undo call, and with AutoTurnSignals false any
            // automatic lamp goes dark. With no player the tick returns early and the undo waits
            // for a later Tick.
            Tick();
        }

        /// <summary>
        /// True while the toggle is on, and once more on the first call after it went off.
        /// </summary>
        private static bool Applies(bool enabled, ref bool applied)
        {
            // If on, this returns true and latches. If just switched off, it returns true once and
            // unlatches. If off and already undone, it returns false.
            bool run = enabled || applied;
            applied = enabled;
            return run;
        }

        private static void UpdateAutomaticSignals(Vehicle vehicle)
        {
            bool manual = LeftSignal || RightSignal || HazardSignals;
            // Starting from the current state gives hysteresis. Steering between 0.10 and 0.45 on
            // either side keeps whatever is lit. For example, 0.5 lights right, 0.3 keeps it, and
            // 0.05 turns it off.
            int wanted = _automaticSignal;
            // Disabled, on foot, or with any manual signal on, the automatic signal asks for no
            // lamps.
            if (!AutoTurnSignals || vehicle == null || manual)
            {
                wanted = 0;
            }
            else
            {
                // Negative values are treated as left and positive values as right by the
                // comparisons below.
                float steering = NativeFunction.Natives.GET_CONTROL_NORMAL<float>(0, 59);
                if (steering <= -SignalSteeringThreshold) wanted = -1;
                else if (steering >= SignalSteeringThreshold) wanted = 1;
                else if (Math.Abs(steering) < SignalCancelThreshold) wanted = 0;
            }
            // In another vehicle a lit automatic signal moves to it.
            if (wanted == _automaticSignal && (wanted == 0 || vehicle == _automaticSignalVehicle)) return;

            // A manual signal that took over in the same vehicle keeps its lights.
            if (_automaticSignalVehicle != null && _automaticSignalVehicle.Exists() && (!manual || _automaticSignalVehicle != vehicle))
                SetIndicators(_automaticSignalVehicle, false, false);
            // Old lamps are cleared before the new state is stored. For example, leaving car A
            // with left lit and steering left in car B turns A's lamps off and lights B's.
            _automaticSignal = wanted;
            _automaticSignalVehicle = wanted == 0 ? null : vehicle;
            // A nonzero wanted value implies a vehicle, because wanted is forced to 0 when vehicle
            // is null.
            if (wanted != 0)
                SetIndicators(vehicle, wanted < 0, wanted > 0);
        }

        /// <summary>
        /// In another vehicle the manual signals start from that vehicle's lamps.
        /// </summary>
        private static void FollowSignalVehicle(Vehicle vehicle)
        {
            // On foot, or back in the same vehicle, the manual flags keep their last values and
            // the lamps are not read again.
            if (vehicle == null || vehicle == _signalVehicle) return;
            _signalVehicle = vehicle;
            // Indicator bits: Left = 2, Right = 1, Hazards = 3.
            int lights = NativeFunction.Natives.GET_VEHICLE_INDICATOR_LIGHTS<int>(vehicle);
            // Any other value, such as no lamps lit, clears all three flags.
            LeftSignal = lights == 2;
            RightSignal = lights == 1;
            HazardSignals = lights == 3;
        }

        public static string GetAutomaticSignalStatus()
        {
            // Manual flags win over the automatic state. With the feature on, left manual signal
            // on, and steering hard right, this reports MANUAL.
            if (!AutoTurnSignals) return "OFF";
            if (LeftSignal || RightSignal || HazardSignals) return "MANUAL";
            if (_automaticSignal < 0) return "LEFT";
            return _automaticSignal > 0 ? "RIGHT" : "READY";
        }

        public static bool ToggleLeftSignal()
        {
            // Each toggle clears the other two, so pressing left while the hazards are on leaves
            // only left lit.
            return SetSignals(!LeftSignal, false, false);
        }

        public static bool ToggleRightSignal()
        {
            return SetSignals(false, !RightSignal, false);
        }

        public static bool ToggleHazardSignals()
        {
            return SetSignals(false, false, !HazardSignals);
        }

        public static bool TurnSignalsOff()
        {
            return SetSignals(false, false, false);
        }

        private static bool SetSignals(bool left, bool right, bool hazards)
        {
            Vehicle vehicle = GetPlayerVehicle();
            // With no vehicle the flags are left unchanged and the call reports failure.
            if (vehicle == null) return false;
            LeftSignal = left;
            RightSignal = right;
            HazardSignals = hazards;
            // Hazards light both sides on top of whichever single side was asked for.
            SetIndicators(vehicle, left || hazards, right || hazards);
            return true;
        }

        private static void SetIndicators(Vehicle vehicle, bool left, bool right)
        {
            // The native numbers the right indicator 0 and the left indicator 1.
            NativeFunction.Natives.SET_VEHICLE_INDICATOR_LIGHTS(vehicle, 1, left);
            NativeFunction.Natives.SET_VEHICLE_INDICATOR_LIGHTS(vehicle, 0, right);
        }

        public static void Heal()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;
            // The model's own maximum health is used instead of a fixed number, and armour is set
            // to 100.
            NativeFunction.Natives.SET_ENTITY_HEALTH(player, NativeFunction.Natives.GET_ENTITY_MAX_HEALTH<int>(player));
            NativeFunction.Natives.SET_PED_ARMOUR(player, 100);
        }

        public static void ClearBlood()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;
            NativeFunction.Natives.CLEAR_PED_BLOOD_DAMAGE(player);
            NativeFunction.Natives.RESET_PED_VISIBLE_DAMAGE(player);
        }

        public static void ClearWanted()
        {
            NativeFunction.Natives.CLEAR_PLAYER_WANTED_LEVEL(Game.LocalPlayer);
        }

        public static bool AddStoryModeMoney(int amount, out string message)
        {
            uint stat;
            if (!TryGetCashStat(out stat, out message)) return false;
            // Summed as a long so a large balance stops at Int32.MaxValue instead of wrapping.
            int balance = (int)Math.Min(int.MaxValue, (long)GetCash(stat) + amount);
            NativeFunction.Natives.STAT_SET_INT(stat, balance, true);
            // "N0" adds the current culture's group separators, so 1500 prints as 1,500 in English
            // cultures.
            message = "Added $" + amount.ToString("N0") + ". New balance: $" + balance.ToString("N0") + ".";
            return true;
        }

        public static bool SetStoryModeMoney(int amount, out string message)
        {
            uint stat;
            if (!TryGetCashStat(out stat, out message)) return false;
            // The amount is written as given, with no clamp.
            NativeFunction.Natives.STAT_SET_INT(stat, amount, true);
            message = "Story-mode cash set to $" + amount.ToString("N0") + ".";
            return true;
        }

        /// <summary>
        /// Takes the money only when the balance covers the whole amount.
        /// </summary>
        public static bool TrySpendStoryModeMoney(int amount, out int newBalance, out string message)
        {
            // newBalance stays 0 when no cash stat applies.
            newBalance = 0;
            uint stat;
            if (!TryGetCashStat(out stat, out message)) return false;
            int balance = GetCash(stat);
            // Example: with a balance of 300 and an amount of 500, nothing is written, newBalance
            // is 300, and the call returns false.
            if (balance < amount)
            {
                newBalance = balance;
                message = "Not enough cash: $" + amount.ToString("N0") + " needed, $" + balance.ToString("N0") + " available.";
                return false;
            }
            newBalance = balance - amount;
            NativeFunction.Natives.STAT_SET_INT(stat, newBalance, true);
            message = "Paid $" + amount.ToString("N0") + ".";
            return true;
        }

        private static bool TryGetCashStat(out uint stat, out string message)
        {
            stat = 0;
            message = string.Empty;
            Ped player = Game.LocalPlayer.Character;
            uint model = player != null && player.Exists() ? NativeFunction.Natives.GET_ENTITY_MODEL<uint>(player) : 0u;
            for (int character = 0; character < StoryCharacterModels.Length; character++)
            {
                if (model != Game.GetHashKey(StoryCharacterModels[character])) continue;
                // The model's index in StoryCharacterModels becomes the stat prefix. For example,
                // player_one at index 1 gives the hash of "SP1_TOTAL_CASH".
                stat = Game.GetHashKey("SP" + character.ToString() + "_TOTAL_CASH");
                return true;
            }
            message = "Story-mode cash is only available as Michael, Franklin, or Trevor.";
            return false;
        }

        private static int GetCash(uint stat)
        {
            int value;
            NativeFunction.Natives.STAT_GET_INT(stat, out value, -1);
            return value;
        }

        /// <summary>
        /// Shows the game's on-screen keyboard and yields until it closes. Returns the typed text,
        /// or null when the player cancels.
        /// </summary>
        public static string GetKeyboardInput(string defaultText, int maxLength)
        {
            // A null default text is shown as an empty field.
            NativeFunction.Natives.DISPLAY_ONSCREEN_KEYBOARD(0, "FMMC_KEY_TIP8", string.Empty, defaultText ?? string.Empty, string.Empty, string.Empty, string.Empty, maxLength);
            int status;
            // 0 means still editing; 1 is done, 2 cancelled and 3 not shown.
            while ((status = NativeFunction.Natives.UPDATE_ONSCREEN_KEYBOARD<int>()) == 0)
                GameFiber.Yield();
            // Status 2 and status 3 both return null, so callers cannot tell a cancel from a
            // keyboard that never showed.
            return status == 1 ? (string)NativeFunction.Natives.GET_ONSCREEN_KEYBOARD_RESULT<string>() : null;
        }

        private static Vehicle GetPlayerVehicle()
        {
            Ped player = Game.LocalPlayer.Character;
            // Null comes back with no player, on foot, or when the vehicle handle no longer
            // exists, so callers need only a null check.
            if (player == null || !player.Exists() || !player.IsInAnyVehicle(false)) return null;
            Vehicle vehicle = player.CurrentVehicle;
            return vehicle != null && vehicle.Exists() ? vehicle : null;
        }

        public static void RepairVehicle()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return;
            NativeFunction.Natives.SET_VEHICLE_FIXED(vehicle);
            NativeFunction.Natives.SET_VEHICLE_DEFORMATION_FIXED(vehicle);
            NativeFunction.Natives.SET_VEHICLE_ENGINE_HEALTH(vehicle, 1000f);
        }

        public static bool FixVehicleTires()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return false;
            foreach (int tyre in TyreIndices)
                NativeFunction.Natives.SET_VEHICLE_TYRE_FIXED(vehicle, tyre);
            return true;
        }

        public static bool CloseVehicleDoors()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return false;
            NativeFunction.Natives.SET_VEHICLE_DOORS_SHUT(vehicle, false);
            return true;
        }

        public static bool SetVehiclePlate(string plate)
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return false;
            NativeFunction.Natives.SET_VEHICLE_NUMBER_PLATE_TEXT(vehicle, plate);
            return true;
        }

        public static bool ToggleVehicleEngine(out bool engineOn)
        {
            engineOn = false;
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return false;
            engineOn = !NativeFunction.Natives.GET_IS_VEHICLE_ENGINE_RUNNING<bool>(vehicle);
            NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(vehicle, engineOn, true, true);
            return true;
        }

        /// <summary>
        /// Fits the last, highest option of every mod slot the vehicle offers, plus the turbo.
        /// </summary>
        public static bool MaxUpgradeVehicle()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return false;
            // Mod kit 0 has to be set before SET_VEHICLE_MOD calls take effect.
            NativeFunction.Natives.SET_VEHICLE_MOD_KIT(vehicle, 0);
            // Slot types with no options report a count of 0 and are skipped. For the others,
            // count - 1 is the last option; with 4 options that is index 3.
            for (int modType = 0; modType < 50; modType++)
            {
                int count = NativeFunction.Natives.GET_NUM_VEHICLE_MODS<int>(vehicle, modType);
                if (count > 0) NativeFunction.Natives.SET_VEHICLE_MOD(vehicle, modType, count - 1, false);
            }
            NativeFunction.Natives.TOGGLE_VEHICLE_MOD(vehicle, 18, true);
            return true;
        }

        public static bool RandomizeVehicleColor()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle == null) return false;
            // Next's upper bound is exclusive, so the primary and secondary colours each fall in 0
            // to 159.
            NativeFunction.Natives.SET_VEHICLE_COLOURS(vehicle, Random.Next(0, 160), Random.Next(0, 160));
            return true;
        }

        public static void FlipVehicle()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle != null) NativeFunction.Natives.SET_VEHICLE_ON_GROUND_PROPERLY(vehicle, 5.0f);
        }

        public static void CleanVehicle()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle != null) NativeFunction.Natives.SET_VEHICLE_DIRT_LEVEL(vehicle, 0.0f);
        }

        public static void BoostVehicle()
        {
            Vehicle vehicle = GetPlayerVehicle();
            // This adds 20 m/s to the current speed, so 15 m/s becomes 35 m/s along the vehicle's
            // facing.
            if (vehicle != null) NativeFunction.Natives.SET_VEHICLE_FORWARD_SPEED(vehicle, NativeFunction.Natives.GET_ENTITY_SPEED<float>(vehicle) + 20.0f);
        }

        public static void DeleteVehicle()
        {
            Vehicle vehicle = GetPlayerVehicle();
            if (vehicle != null) vehicle.Delete();
        }

        /// <summary>
        /// Targets the player's vehicle, or on foot the nearest vehicle within 10 metres.
        /// </summary>
        public static bool SetVehicleLocked(bool locked)
        {
            Vehicle vehicle = GetPlayerVehicle();
            Ped player = Game.LocalPlayer.Character;
            // The nearby search runs only on foot. The Exists check below also rejects an empty
            // result.
            if (vehicle == null && player != null && player.Exists())
            {
                Vector3 position = player.Position;
                vehicle = NativeFunction.Natives.GET_CLOSEST_VEHICLE<Vehicle>(position.X, position.Y, position.Z, 10.0f, 0, 70);
            }
            if (vehicle == null || !vehicle.Exists()) return false;
            // Lock state 2 locks every door; 1 unlocks.
            NativeFunction.Natives.SET_VEHICLE_DOORS_LOCKED(vehicle, locked ? 2 : 1);
            return true;
        }

        /// <summary>
        /// Creates the model four metres ahead of the player and seats the player as driver.
        /// </summary>
        public static bool TrySpawnVehicle(string model, out string message)
        {
            Ped player = Game.LocalPlayer.Character;
            // A null model is treated as an empty name, and the name is validated before the
            // player is checked.
            string name = (model ?? string.Empty).Trim();
            uint hash = Game.GetHashKey(name);
            if (name.Length == 0 || !NativeFunction.Natives.IS_MODEL_IN_CDIMAGE<bool>(hash) || !NativeFunction.Natives.IS_MODEL_A_VEHICLE<bool>(hash))
            {
                message = "\"" + name + "\" is not a vehicle model in the game files.";
                return false;
            }
            if (player == null || !player.Exists())
            {
                message = "The player is not available.";
                return false;
            }

            NativeFunction.Natives.REQUEST_MODEL(hash);
            // Loading is given five seconds of game time before the spawn is abandoned.
            uint deadline = Game.GameTime + 5000;
            while (!NativeFunction.Natives.HAS_MODEL_LOADED<bool>(hash))
            {
                if (Game.GameTime > deadline)
                {
                    message = "The model " + name + " did not load.";
                    return false;
                }
                GameFiber.Yield();
            }

            // Heading 0 faces north (+Y) and grows counter-clockwise.
            double radians = player.Heading * Math.PI / 180.0;
            Vector3 position = player.Position;
            Vehicle vehicle = NativeFunction.Natives.CREATE_VEHICLE<Vehicle>(hash, position.X - (float)Math.Sin(radians) * 4.0f, position.Y + (float)Math.Cos(radians) * 4.0f, position.Z, player.Heading, false, false);
            // The model is released right after the create call, whether or not the vehicle was
            // created.
            NativeFunction.Natives.SET_MODEL_AS_NO_LONGER_NEEDED(hash);
            if (vehicle == null || !vehicle.Exists())
            {
                message = "The vehicle " + name + " could not be created.";
                return false;
            }
            NativeFunction.Natives.SET_PED_INTO_VEHICLE(player, vehicle, -1);
            message = name + " spawned.";
            return true;
        }

        public static void GiveWeapon(string weaponName, int ammo)
        {
            NativeFunction.Natives.GIVE_WEAPON_TO_PED(Game.LocalPlayer.Character, Game.GetHashKey(weaponName), ammo, false, true);
        }

        public static void RefillWeapon()
        {
            Ped player = Game.LocalPlayer.Character;
            uint weapon;
            // Ammo is added only when the native reports a current weapon for the player.
            if (NativeFunction.Natives.GET_CURRENT_PED_WEAPON<bool>(player, out weapon, true))
                NativeFunction.Natives.ADD_AMMO_TO_PED(player, weapon, 250);
        }

        public static void RemoveAllWeapons()
        {
            NativeFunction.Natives.REMOVE_ALL_PED_WEAPONS(Game.LocalPlayer.Character, true);
        }

        public static bool TeleportToWaypoint()
        {
            if (!NativeFunction.Natives.IS_WAYPOINT_ACTIVE<bool>()) return false;
            // Only X and Y of the blip's coordinate are used.
            Vector3 waypoint = NativeFunction.Natives.GET_BLIP_INFO_ID_COORD<Vector3>(NativeFunction.Natives.GET_FIRST_BLIP_INFO_ID<int>(8));
            // The waypoint has no height, so the ground is searched from high above it. The game
            // loads the ground only near the player: the player waits above the waypoint, asking
            // for its collision, for up to three seconds before TeleportSafely's fallbacks.
            Vector3 above = new Vector3(waypoint.X, waypoint.Y, 1000.0f);
            float heading = Game.LocalPlayer.Character.Heading;
            float groundZ;
            uint deadline = Game.GameTime + 3000;
            // Each pass probes downward from 1050 m, puts the player back at 1000 m and asks for
            // collision there. The loop ends when ground is found or the three seconds run out.
            while (!NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD<bool>(above.X, above.Y, above.Z + 50.0f, out groundZ, false) && Game.GameTime < deadline)
            {
                TeleportExact(above, heading);
                NativeFunction.Natives.REQUEST_COLLISION_AT_COORD(above.X, above.Y, above.Z);
                GameFiber.Yield();
            }
            // This runs even after a timeout, so TeleportSafely's own fallbacks decide where the
            // player lands.
            TeleportSafely(above, heading);
            return true;
        }

        /// <summary>
        /// Lands on the ground below the position, else on a safe spot for a ped near it, else at
        /// the position itself.
        /// </summary>
        public static void TeleportSafely(Vector3 position, float heading)
        {
            float groundZ;
            Vector3 safe;
            // The probe starts 50 m above the given height, so only ground below that point is
            // found. For a waypoint that means below 1050 m.
            if (NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD<bool>(position.X, position.Y, position.Z + 50.0f, out groundZ, false))
                position = new Vector3(position.X, position.Y, groundZ);
            else if (NativeFunction.Natives.GET_SAFE_COORD_FOR_PED<bool>(position.X, position.Y, position.Z, true, out safe, 16))
                position = safe;
            // If both lookups fail, the player is placed at the exact position. For a waypoint
            // that is 1000 m up.
            TeleportExact(position, heading);
        }

        /// <summary>
        /// Moves the player's vehicle when there is one, so it travels with the player.
        /// </summary>
        public static void TeleportExact(Vector3 position, float heading)
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;
            Entity entity = GetPlayerVehicle() ?? (Entity)player;
            // A player inside a vehicle moves with it because the vehicle is the entity being
            // moved.
            NativeFunction.Natives.SET_ENTITY_COORDS(entity, position.X, position.Y, position.Z, false, false, false, false);
            NativeFunction.Natives.SET_ENTITY_HEADING(entity, heading);
        }

        public static void ClearArea()
        {
            Vector3 position = Game.LocalPlayer.Character.Position;
            // Clears a 100 m radius around the player's current position.
            NativeFunction.Natives.CLEAR_AREA(position.X, position.Y, position.Z, 100.0f, true, false, false, false);
        }

        public static void SetWeather(string weather)
        {
            NativeFunction.Natives.SET_WEATHER_TYPE_NOW_PERSIST(weather);
        }

        public static void SetTime(int hour)
        {
            // Minutes and seconds are always set to zero.
            NativeFunction.Natives.SET_CLOCK_TIME(hour, 0, 0);
        }

        public static string GetCurrentZoneCode()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return string.Empty;
            Vector3 position = player.Position;
            return NativeFunction.Natives.GET_NAME_OF_ZONE<string>(position.X, position.Y, position.Z);
        }

        /// <summary>
        /// A zone without label text shows its code.
        /// </summary>
        public static string GetCurrentZoneDisplayName()
        {
            string code = GetCurrentZoneCode();
            string label = NativeFunction.Natives.GET_LABEL_TEXT<string>(code);
            // The native's "NULL" answer and blank text both fall back to the code. With no player
            // the code is empty, and so is the result.
            return string.IsNullOrWhiteSpace(label) || label == "NULL" ? code : label;
        }

        public static string GetCurrentGridZone()
        {
            // Returns the same zone code as GetCurrentZoneCode.
            return GetCurrentZoneCode();
        }

        /// <summary>
        /// City zones belong to Los Santos and the listed rural zones to Blaine County; every
        /// other zone lies in Los Santos County.
        /// </summary>
        public static string GetCurrentCountyDisplayName(bool includeState)
        {
            string zone = GetCurrentZoneCode();
            // Example: "SANDY" gives Blaine County, while any code in neither list, including an
            // empty one, gives Los Santos County.
            string county = Array.IndexOf(CityZones, zone) >= 0 ? "Los Santos"
                : Array.IndexOf(BlaineCountyZones, zone) >= 0 ? "Blaine County"
                : "Los Santos County";
            return includeState ? county + ", San Andreas" : county;
        }

        public static string GetCurrentPostalCode()
        {
            StandalonePostalService postals = StandalonePostalService.Current;
            Ped player = Game.LocalPlayer.Character;
            // With no postal service, no player, or a blank match, the placeholder "---" is shown.
            string code = postals != null && player != null && player.Exists() ? postals.FindNearestPostal(player.Position) : string.Empty;
            return string.IsNullOrWhiteSpace(code) ? "---" : code;
        }

        public static void RemovePostalMapBlips()
        {
            // Does nothing while no postal service is loaded.
            if (StandalonePostalService.Current != null)
                StandalonePostalService.Current.ResetMapLayer();
        }
    }
}
