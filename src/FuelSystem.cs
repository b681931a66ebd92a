/*
 * Tracks a fuel amount for each vehicle the player drives, drains it every tick from engine state,
 * RPM and speed, and lets the player pay story-mode money to fill up near a gas station. Tick does
 * nothing until Initialize has run. On each call it measures elapsed game time, looks up or seeds
 * the current vehicle's fuel, mirrors it into the game's own fuel level, forces the engine off
 * when empty, and then handles the station prompt. Fuel uses the same units as the tank capacity
 * from handling data. Shutdown clears the table and stops Tick until Initialize runs again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rage;
using Rage.Native;

namespace RenvoLix {
    internal static class FuelSystem {
        /// <summary>
        /// Keyed by vehicle pool handle; once an entry exists it overrides the game's fuel reading,
        /// and entries are only removed when Initialize or Shutdown clears the whole table.
        /// </summary>
        static readonly Dictionary<PoolHandle, float> FuelByVehicle = new Dictionary<PoolHandle, float>();

        const float StationUseDistance = 13f;
        const float MaximumRefuelSpeed = 2.5f; // About 9 km/h.
        const float PricePerFuelUnit = 4.25f;
        const int MinimumCharge = 5;

        /// <summary>
        /// Game time of the previous Tick, used to compute the frame delta.
        /// </summary>
        static uint _lastTick;
        /// <summary>
        /// Previous state of the E key, so a purchase fires only on the press edge and holding the
        /// key does not buy repeatedly.
        /// </summary>
        static bool _contextWasDown;
        /// <summary>
        /// Vehicle that already got the empty-tank notification, so it shows once until that
        /// vehicle has fuel again.
        /// </summary>
        static PoolHandle _emptyNoticeVehicle;
        static bool _initialized;

        public static void Initialize() {
            FuelByVehicle.Clear();
            _lastTick = Game.GameTime;
            _contextWasDown = false;
            _emptyNoticeVehicle = default(PoolHandle);
            _initialized = true;
            Game.LogTrivial("[RenvoLix] Fuel system initialized.");
        }

        public static void Tick() {
            if (!_initialized) {
                return;
            }

            uint now = Game.GameTime;
            // Unsigned subtraction stays correct if GameTime wraps. The cap means a long pause
            // drains at most one second's worth of fuel.
            uint deltaMs = now - _lastTick;
            _lastTick = now;
            if (deltaMs > 1000) {
                deltaMs = 1000;
            }

            Ped player = Game.LocalPlayer.Character;
            if (player == null || !player.Exists() || !player.IsInAnyVehicle(false)) {
                // Keeps edge tracking current on foot, so E held while entering a vehicle is not
                // read as a fresh press.
                _contextWasDown = Game.IsKeyDown(Keys.E);
                return;
            }

            Vehicle vehicle = player.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists()) {
                return;
            }

            PoolHandle handle = vehicle.Handle;
            float capacity = GetTankCapacity(vehicle);
            float fuel = GetOrCreateFuel(vehicle, capacity);

            bool engineOn;
            try {
                engineOn = NativeFunction.Natives.GET_IS_VEHICLE_ENGINE_RUNNING<bool>(vehicle);
            } catch {
                engineOn = vehicle.IsEngineOn;
            }

            if (engineOn && fuel > 0f && deltaMs > 0) {
                float dt = deltaMs / 1000f;
                float speed = NativeFunction.Natives.GET_ENTITY_SPEED<float>(vehicle);
                float rpm;
                try {
                    rpm = NativeFunction.Natives.GET_VEHICLE_CURRENT_RPM<float>(vehicle);
                } catch {
                    rpm = vehicle.EngineRevolutionsRatio;
                }
                rpm = Clamp01(rpm);

                // Fuel loss is tied to the engine. Idling is low; higher RPM and speed use
                // materially more fuel.
                float units = 0.0045f + (rpm * 0.0105f) + (Math.Max(0f, speed) * 0.00035f);
                // Example: rpm 0.5 at 20 speed gives 0.0045 + 0.00525 + 0.007 = 0.01675 units per
                // second, so a 65-unit tank lasts about 3880 seconds.
                fuel -= units * dt;
                if (fuel < 0f) {
                    fuel = 0f;
                }

                FuelByVehicle[handle] = fuel;
                SetNativeFuel(vehicle, fuel);
            }

            // The small threshold absorbs float residue; the engine is switched off again on every
            // tick while the tank stays empty.
            if (fuel <= 0.001f) {
                NativeFunction.Natives.SET_VEHICLE_ENGINE_ON(vehicle, false, true, true);
                if (!_emptyNoticeVehicle.Equals(handle)) {
                    _emptyNoticeVehicle = handle;
                    Game.DisplayNotification("~r~Fuel tank empty.~s~ Visit a gas station to refuel.");
                }
            } else if (_emptyNoticeVehicle.Equals(handle)) {
                _emptyNoticeVehicle = default(PoolHandle);
            }

            // Receives the fuel value after this tick's drain.
            ProcessStationInteraction(player, vehicle, fuel, capacity);
        }

        public static float GetFuelLevel(Vehicle vehicle) {
            if (vehicle == null || !vehicle.Exists()) {
                return 0f;
            }
            float capacity = GetTankCapacity(vehicle);
            return GetOrCreateFuel(vehicle, capacity);
        }

        public static float GetFuelRatio(Vehicle vehicle) {
            if (vehicle == null || !vehicle.Exists()) {
                return 0f;
            }
            float capacity = GetTankCapacity(vehicle);
            if (capacity <= 0f) {
                return 0f;
            }
            // Dividing by capacity gives a 0 to 1 fill level; the zero-capacity guard above avoids
            // division by zero.
            return Clamp01(GetOrCreateFuel(vehicle, capacity) / capacity);
        }

        public static float GetTankCapacity(Vehicle vehicle) {
            float capacity = 0f;
            try {
                capacity = NativeFunction.Natives.GET_VEHICLE_HANDLING_FLOAT<float>(vehicle, "CHandlingData", "fPetrolTankVolume");
            } catch {
                capacity = 0f;
            }

            // Readings at or below 1 or above 250, or a failed native call, fall back to 65.
            if (capacity <= 1f || capacity > 250f) {
                capacity = 65f; // Sensible default for civilian road cars.
            }
            return capacity;
        }

        public static void Shutdown() {
            FuelByVehicle.Clear();
            _initialized = false;
        }

        static float GetOrCreateFuel(Vehicle vehicle, float capacity) {
            PoolHandle handle = vehicle.Handle;
            float fuel;
            if (FuelByVehicle.TryGetValue(handle, out fuel)) {
                // A cached value is clamped to the current capacity without rewriting the stored
                // entry.
                return Math.Max(0f, Math.Min(capacity, fuel));
            }

            try {
                fuel = NativeFunction.Natives.GET_VEHICLE_FUEL_LEVEL<float>(vehicle);
            } catch {
                fuel = 0f;
            }

            // Treat empty or invalid readings as full rather than draining immediately.
            if (fuel <= 0.01f || fuel > capacity) {
                fuel = capacity;
            }

            FuelByVehicle[handle] = fuel;
            SetNativeFuel(vehicle, fuel);
            return fuel;
        }

        static void ProcessStationInteraction(Ped player, Vehicle vehicle, float fuel, float capacity) {
            Vector3 stationPosition;
            float distance;
            bool nearStation = GasStationMapService.TryGetNearestStation(player.Position, StationUseDistance, out stationPosition, out distance);
            bool contextDown = Game.IsKeyDown(Keys.E);

            if (!nearStation) {
                _contextWasDown = contextDown;
                return;
            }

            float speed = NativeFunction.Natives.GET_ENTITY_SPEED<float>(vehicle);
            float missingFuel = Math.Max(0f, capacity - fuel);
            // Example: 10.3 missing units costs ceil(43.775) = 44; 0.5 missing costs ceil(2.125) =
            // 3, raised to the minimum of 5.
            int price = Math.Max(MinimumCharge, (int)Math.Ceiling(missingFuel * PricePerFuelUnit));

            // Below 0.05 missing units the tank counts as full and no purchase is offered.
            if (missingFuel <= 0.05f) {
                ShowHelp("Fuel tank is already full.");
                _contextWasDown = contextDown;
                return;
            }

            if (speed > MaximumRefuelSpeed) {
                ShowHelp("Stop the vehicle to refuel.");
                _contextWasDown = contextDown;
                return;
            }

            ShowHelp("Press ~INPUT_CONTEXT~ to fill the tank for ~g~$" + price.ToString("N0") + "~s~.");
            // True only on the tick where E goes from up to down.
            bool contextPressed = contextDown && !_contextWasDown;
            _contextWasDown = contextDown;
            if (!contextPressed) {
                return;
            }

            int newBalance;
            string message;
            // On failure the fuel is unchanged and the reason returned by the purchase call is
            // appended to the notification.
            if (!GameFeatures.TrySpendStoryModeMoney(price, out newBalance, out message)) {
                Game.DisplayNotification("~r~Refueling failed.~s~ " + message);
                return;
            }

            // Refueling always fills to capacity regardless of how much was missing.
            FuelByVehicle[vehicle.Handle] = capacity;
            SetNativeFuel(vehicle, capacity);
            Game.DisplayNotification("~g~Tank filled.~s~ Charged $" + price.ToString("N0") + ". New balance: $" + newBalance.ToString("N0") + ".");
        }

        /// <summary>
        /// Tries the native first and the vehicle property second; if both throw, the game's fuel
        /// level is left as it was while the table keeps the new value.
        /// </summary>
        static void SetNativeFuel(Vehicle vehicle, float fuel) {
            try {
                NativeFunction.Natives.SET_VEHICLE_FUEL_LEVEL(vehicle, fuel);
            } catch {
                try {
                    vehicle.FuelLevel = fuel;
                } catch {
                }
            }
        }

        /// <summary>
        /// Shows the message through the help-text natives as a literal string component.
        /// </summary>
        static void ShowHelp(string message) {
            NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_HELP("STRING");
            NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(message);
            NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_HELP(0, false, true, -1);
        }

        static float Clamp01(float value) {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
}
