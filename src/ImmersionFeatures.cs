/*
 * Runs per-tick seatbelt, crouch and last-vehicle behaviour for the local player, all held in
 * static state. Initialize copies settings into the public flags and must run before Tick, which
 * reads key and controller bindings from the stored settings. Each Tick first lifts release
 * suppressions, then turns key or controller presses into rising-edge toggles, then applies the
 * fastened seatbelt's exit block and the crouch clipsets, and finally tracks the last vehicle and
 * its map blip. The Toggle methods can also be called directly and return a message, while Reset
 * clears all of this state and the marker.
 */
using System.Drawing;
using System.Windows.Forms;
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal static class ImmersionFeatures
    {
        private static PluginSettings _settings;
        /// <summary>
        /// Keys.None here and -1 in the next field mean nothing is suppressed; a suppressed binding
        /// counts as up in Tick until RefreshReleaseSuppressions sees it released.
        /// </summary>
        private static Keys _suppressedKey = Keys.None;
        private static int _suppressedControllerControl = -1;
        private static bool _inputSuppressed;
        public static bool SeatbeltEnabled = true;
        public static bool SeatbeltPreventExit = true;
        public static bool SeatbeltIndicator = true;
        public static bool CrouchEnabled = true;
        public static bool LastVehicleMarkerEnabled = true;

        /// <summary>
        /// Previous-tick held state for each binding, so a toggle fires only on the tick the input
        /// goes from up to down, not on every tick it is held.
        /// </summary>
        private static bool _seatbeltWasDown;
        private static bool _crouchWasDown;
        /// <summary>
        /// Kept after the player gets out so the marker can point to it; only
        /// ClearLastVehicleMarker or entering another vehicle replaces it.
        /// </summary>
        private static Vehicle _lastVehicle;
        private static Blip _lastVehicleBlip;

        public static bool SeatbeltFastened;
        private static bool _crouched;

        public static void Initialize(PluginSettings settings)
        {
            _settings = settings;
            SeatbeltEnabled = settings.SeatbeltEnabled;
            SeatbeltPreventExit = settings.SeatbeltPreventExit;
            SeatbeltIndicator = settings.SeatbeltIndicator;
            CrouchEnabled = settings.CrouchEnabled;
            LastVehicleMarkerEnabled = settings.LastVehicleMarkerEnabled;
        }

        public static void Tick()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists()) return;

            RefreshReleaseSuppressions();

            // The non-short-circuit OR polls both the keyboard and the controller binding every
            // tick; a binding equal to the currently suppressed key or control counts as up.
            bool seatbeltDown = (_suppressedKey != _settings.SeatbeltKey && Game.IsKeyDown(_settings.SeatbeltKey))
                | (_suppressedControllerControl != _settings.SeatbeltControllerControl && ControllerBindings.IsDown(_settings.SeatbeltControllerControl));
            if (!_inputSuppressed && seatbeltDown && !_seatbeltWasDown)
            {
                string msg;
                ToggleSeatbelt(out msg);
            }
            // Held input during suppression is recorded as down, so releasing suppression while
            // still holding does not fire a toggle.
            _seatbeltWasDown = seatbeltDown;

            bool crouchDown = (_suppressedKey != _settings.CrouchKey && Game.IsKeyDown(_settings.CrouchKey))
                | (_suppressedControllerControl != _settings.CrouchControllerControl && ControllerBindings.IsDown(_settings.CrouchControllerControl));
            if (!_inputSuppressed && crouchDown && !_crouchWasDown)
            {
                string msg;
                ToggleCrouch(out msg);
            }
            _crouchWasDown = crouchDown;

            // This block runs again on every tick while the belt is fastened inside a vehicle, not
            // once at the moment it is fastened.
            if (SeatbeltEnabled && SeatbeltFastened && SeatbeltPreventExit && player.IsInAnyVehicle(false))
            {
                NativeFunction.Natives.DISABLE_CONTROL_ACTION(0, 75, true);
            }

            // While in a vehicle _crouched keeps its value, so the crouched clipsets come back on
            // the first tick after the player is on foot again.
            if (_crouched && !player.IsInAnyVehicle(false))
            {
                NativeFunction.Natives.SET_PED_MOVEMENT_CLIPSET(player, "move_ped_crouched", 0.25f);
                NativeFunction.Natives.SET_PED_STRAFE_CLIPSET(player, "move_ped_crouched_strafing");
            }

            TrackLastVehicle(player);
        }

        public static void ToggleSeatbelt(out string message)
        {
            if (!SeatbeltEnabled)
            {
                message = "Seatbelt system is disabled.";
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists() || !player.IsInAnyVehicle(false))
            {
                // A press outside a vehicle also clears any fastened state left over from before.
                SeatbeltFastened = false;
                message = "You are not inside a vehicle.";
                return;
            }

            SeatbeltFastened = !SeatbeltFastened;
            message = SeatbeltFastened ? "Seatbelt fastened." : "Seatbelt unfastened.";
        }

        public static void ToggleCrouch(out string message)
        {
            if (!CrouchEnabled)
            {
                message = "Crouch system is disabled.";
                return;
            }

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists() || player.IsInAnyVehicle(false))
            {
                message = "Crouch is only available on foot.";
                return;
            }

            _crouched = !_crouched;
            // Only standing up resets the clipsets; crouching itself is applied by Tick on the next
            // frame.
            if (!_crouched)
            {
                NativeFunction.Natives.RESET_PED_MOVEMENT_CLIPSET(player, 0.25f);
                NativeFunction.Natives.RESET_PED_STRAFE_CLIPSET(player);
            }

            message = _crouched ? "Crouch enabled." : "Crouch disabled.";
        }

        public static string GetSeatbeltStatus()
        {
            if (!SeatbeltEnabled) return "DISABLED";
            return SeatbeltFastened ? "FASTENED" : "UNFASTENED";
        }

        public static string GetCrouchStatus()
        {
            if (!CrouchEnabled) return "DISABLED";
            return _crouched ? "CROUCHED" : "STANDING";
        }

        public static string GetLastVehicleStatus()
        {
            return _lastVehicle != null && _lastVehicle.Exists() ? "PARKED" : "NONE";
        }

        /// <summary>
        /// While suppressed, edge state follows the held input but both toggles stay inert, so a
        /// binding still held when suppression is lifted does not toggle.
        /// </summary>
        public static void SetFeatureInputSuppressed(bool suppressed)
        {
            _inputSuppressed = suppressed;
        }

        public static void SuppressKeyUntilReleased(Keys key)
        {
            // Clearing both edge flags means that once the key is released, the next press is
            // treated as a new press.
            _suppressedKey = key;
            _seatbeltWasDown = false;
            _crouchWasDown = false;
        }

        public static void SuppressControllerUntilReleased(int control)
        {
            // Any negative control becomes -1, the value RefreshReleaseSuppressions treats as
            // nothing suppressed.
            _suppressedControllerControl = control < 0 ? -1 : control;
            _seatbeltWasDown = false;
            _crouchWasDown = false;
        }

        private static void RefreshReleaseSuppressions()
        {
            // A suppression ends on the first tick its key or control reads as up; after that the
            // binding toggles normally.
            if (_suppressedKey != Keys.None && !Game.IsKeyDown(_suppressedKey))
                _suppressedKey = Keys.None;
            if (_suppressedControllerControl >= 0 && !ControllerBindings.IsDown(_suppressedControllerControl))
                _suppressedControllerControl = -1;
        }

        public static void SetLastVehicleMarkerEnabled(bool enabled)
        {
            LastVehicleMarkerEnabled = enabled;
            // Disabling also forgets the last vehicle, so after re-enabling, no marker appears
            // until the player enters a vehicle and leaves it again.
            if (!enabled)
                ClearLastVehicleMarker();
        }

        public static void ClearLastVehicleMarker()
        {
            if (_lastVehicleBlip != null && _lastVehicleBlip.Exists())
                _lastVehicleBlip.Delete();
            _lastVehicleBlip = null;
            _lastVehicle = null;
        }

        private static void TrackLastVehicle(Ped player)
        {
            if (player.IsInAnyVehicle(false))
            {
                Vehicle current = player.CurrentVehicle;
                if (current != null && current.Exists())
                {
                    _lastVehicle = current;
                    if (_lastVehicleBlip != null && _lastVehicleBlip.Exists())
                    {
                        _lastVehicleBlip.Delete();
                    }
                    _lastVehicleBlip = null;
                }
                // The belt stays fastened while seated and is dropped here only if CurrentVehicle
                // is null even though IsInAnyVehicle is true.
                SeatbeltFastened = SeatbeltFastened && current != null;
                return;
            }

            // Being on foot always unfastens the belt, so it never carries over from one vehicle
            // to the next.
            SeatbeltFastened = false;
            if (!LastVehicleMarkerEnabled || _lastVehicle == null || !_lastVehicle.Exists())
                return;

            // The blip is created once after leaving the vehicle and reused on later ticks; it is
            // rebuilt only if it no longer exists.
            if (_lastVehicleBlip == null || !_lastVehicleBlip.Exists())
            {
                _lastVehicleBlip = _lastVehicle.AttachBlip();
                _lastVehicleBlip.Color = Color.White;
                _lastVehicleBlip.Scale = 0.55f;
                _lastVehicleBlip.Name = "Last Vehicle";
            }
        }

        public static void Reset()
        {
            Ped player = Game.LocalPlayer.Character;
            if (player != null && player.Exists())
            {
                NativeFunction.Natives.RESET_PED_MOVEMENT_CLIPSET(player, 0.25f);
                NativeFunction.Natives.RESET_PED_STRAFE_CLIPSET(player);
            }

            SeatbeltFastened = false;
            _crouched = false;
            _inputSuppressed = false;
            _suppressedKey = Keys.None;
            _suppressedControllerControl = -1;
            _seatbeltWasDown = false;
            _crouchWasDown = false;
            // Forgets the last vehicle as well as deleting its blip.
            ClearLastVehicleMarker();
        }
    }
}
