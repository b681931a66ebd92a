/*
 * Builds the per-frame HUD snapshot for the local player: street and cross street, compass
 * direction, zone, county, postals, game and UTC time, speed against a posted and an advisory
 * limit, and vehicle gauges. Speed limits come from a user-editable CSV of pattern/limit
 * overrides, which Tick reloads when the file's write time changes, and from name-based fallbacks
 * otherwise. GetSnapshot also adds distance travelled into an odometer and a trip counter, and
 * Tick writes the odometer to disk at most every five seconds. Initialize has to run before the
 * first Tick or GetSnapshot so the CSV and the stored odometer are loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal sealed class IxriLorHudDataService
    {
        private readonly PluginSettings _settings;

        /// <summary>
        /// Ordered as in the file; GetSpeedLimit returns the first pattern found in the street
        /// name. LoadSpeedLimitOverrides rebuilds it completely.
        /// </summary>
        private readonly List<SpeedLimitOverride> _overrides = new List<SpeedLimitOverride>();
        /// <summary>
        /// Write time recorded at the end of the last complete load; Tick reloads only when the
        /// file's current write time differs.
        /// </summary>
        private DateTime _lastSpeedFileWriteUtc;
        /// <summary>
        /// Game time of the last file check, used to run the reload and save work once per 5000 ms
        /// instead of every frame.
        /// </summary>
        private uint _lastFileCheckTick;
        /// <summary>
        /// Zero means there is no time baseline yet, so the next UpdateDistance call only records
        /// the time.
        /// </summary>
        private uint _lastDistanceTick;
        private uint _lastOdometerSaveTick;
        /// <summary>
        /// When the vehicle handle changes, the trip counter starts again from zero.
        /// </summary>
        private PoolHandle _lastVehicleHandle;
        /// <summary>
        /// Total distance in meters across runs, loaded from and saved to OdometerPath; it is
        /// converted to km or miles only for display.
        /// </summary>
        private double _odometerMeters;
        private double _tripMeters;
        /// <summary>
        /// Set when distance is added and cleared only after a successful write, so a failed save
        /// is tried again on a later check.
        /// </summary>
        private bool _odometerDirty;

        /// <summary>
        /// A relative path, so it is resolved against the process's current directory.
        /// </summary>
        private const string OdometerPath = "Plugins\\RenvoLix\\Odometer.dat";

        public IxriLorHudDataService(PluginSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// The file has to exist before it is loaded, so a missing CSV is first copied from the
        /// default and then read in the same start-up.
        /// </summary>
        public void Initialize()
        {
            EnsureSpeedLimitFile();
            LoadSpeedLimitOverrides();
            LoadOdometer();
        }

        public void Tick()
        {
            // Compatibility-only vanilla HUD hiding. Keep this cheap and bounded.
            if (_settings.HudHideVanillaLocation)
            {
                // A "this frame" hide only lasts for one frame, so Tick has to run every frame to
                // keep these components hidden.
                NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(7);
                NativeFunction.Natives.HIDE_HUD_COMPONENT_THIS_FRAME(9);
            }

            uint now = Game.GameTime;
            // Unsigned subtraction still gives the right interval if GameTime wraps around.
            // Because the field starts at 0, the first check runs once GameTime reaches 5000.
            if (now - _lastFileCheckTick < 5000)
                return;

            _lastFileCheckTick = now;
            // SaveOdometerIfNeeded has its own 5000 ms and dirty checks, so it writes at most
            // about once per check and only after the distance has changed.
            SaveOdometerIfNeeded(now);

            try
            {
                // If the file is deleted, the overrides already loaded stay in use.
                if (!File.Exists(_settings.SpeedLimitsFile))
                    return;

                DateTime writeUtc = File.GetLastWriteTimeUtc(_settings.SpeedLimitsFile);
                if (writeUtc == _lastSpeedFileWriteUtc)
                    return;

                LoadSpeedLimitOverrides();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[RenvoLix] Speed-limit reload error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a default snapshot when the player ped is missing. Otherwise every field is
        /// filled from live game state; vehicle gauges are filled only while the player is in an
        /// existing vehicle.
        /// </summary>
        public CompleteHudSnapshot GetSnapshot(StandalonePostalService postals)
        {
            CompleteHudSnapshot s = new CompleteHudSnapshot();

            Ped ped = Game.LocalPlayer.Character;
            if (ped == null || !ped.Exists())
                return s;

            Vehicle vehicle = null;
            if (ped.IsInAnyVehicle(false))
                vehicle = ped.CurrentVehicle;

            s.IsInVehicle = vehicle != null && vehicle.Exists();

            uint streetHash = 0;
            uint crossingHash = 0;
            Vector3 pos = ped.Position;
            NativeFunction.Natives.GET_STREET_NAME_AT_COORD(pos.X, pos.Y, pos.Z, out streetHash, out crossingHash);

            s.Street = ResolveStreet(streetHash, "Unknown Road");
            s.CrossStreet = ResolveStreet(crossingHash, string.Empty);

            // Avoid duplicate intersection text.
            if (string.Equals(s.Street, s.CrossStreet, StringComparison.OrdinalIgnoreCase))
                s.CrossStreet = string.Empty;

            // With no cross street the location is shown as "Near <street>". The StartsWith check
            // stops the prefix from being added twice, and GetSpeedLimit removes it again before
            // matching.
            if (_settings.HudNearRoadPrefix && string.IsNullOrWhiteSpace(s.CrossStreet) && !s.Street.StartsWith("Near ", StringComparison.OrdinalIgnoreCase))
                s.Street = "Near " + s.Street;

            // C# % keeps the sign of the dividend, so -90 % 360 is -90, and adding 360 gives 270.
            float heading = ped.Heading % 360f;
            if (heading < 0f)
                heading += 360f;
            // The game's heading turns counter-clockwise (90 is west); a compass bearing turns clockwise.
            s.Direction = GetDirection((360f - heading) % 360f);

            s.Zone = GameFeatures.GetCurrentZoneDisplayName();
            s.County = GameFeatures.GetCurrentCountyDisplayName(false);

            // At most two postals are asked for; a missing entry is shown as "---".
            string[] nearestPostals = postals == null ? new string[0] : postals.GetNearestPostals(pos, 2);
            s.Postal = nearestPostals.Length > 0 ? nearestPostals[0] : "---";
            s.SecondPostal = nearestPostals.Length > 1 ? nearestPostals[1] : "---";

            int gameHour = NativeFunction.Natives.GET_CLOCK_HOURS<int>();
            int gameMinute = NativeFunction.Natives.GET_CLOCK_MINUTES<int>();
            s.GameTime = FormatGameTime(gameHour, gameMinute, _settings.HudUse24HourTime);
            s.ZuluTime = DateTime.UtcNow.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";

            Entity speedEntity = s.IsInVehicle ? (Entity)vehicle : ped;
            float metersPerSecond = NativeFunction.Natives.GET_ENTITY_SPEED<float>(speedEntity);
            // Converts m/s to the display unit. Any value other than "KMH" is treated as mph, so
            // 20 m/s shows as 72 km/h or 45 mph.
            float speedFactor = string.Equals(_settings.HudSpeedUnit, "KMH", StringComparison.OrdinalIgnoreCase) ? 3.6f : 2.2369363f;

            // Gets the raw m/s speed, so distance is always stored in meters whatever the display
            // unit is.
            UpdateDistance(s.IsInVehicle, vehicle, metersPerSecond);

            double distanceMetersPerUnit = string.Equals(_settings.HudSpeedUnit, "KMH", StringComparison.OrdinalIgnoreCase)
                ? 1000.0
                : 1609.344;

            // Example: 16093.44 stored meters shows as 10.0 in mph mode or 16.09 in KMH mode.
            s.OdometerDistance = (float)(_odometerMeters / distanceMetersPerUnit);
            s.TripDistance = (float)(_tripMeters / distanceMetersPerUnit);

            s.CurrentSpeed = (int)Math.Round(metersPerSecond * speedFactor);
            // GetSpeedLimit returns mph. In KMH mode the value is converted and rounded to the
            // nearest 5: 35 mph is 56.33 km/h, 56.33 / 5 = 11.27, which rounds to 11, giving 55.
            // 65 mph gives 104.6, then 20.92, then 21, giving 105.
            s.SpeedLimit = GetSpeedLimit(s.Street, GameFeatures.GetCurrentZoneCode(), s.County);
            if (string.Equals(_settings.HudSpeedUnit, "KMH", StringComparison.OrdinalIgnoreCase))
                s.SpeedLimit = (int)(Math.Round((s.SpeedLimit * 1.609344) / 5.0) * 5.0);

            s.AdvisoryLimit = GetAdvisoryLimit(s.IsInVehicle, s.SpeedLimit, s.CurrentSpeed);
            // Current speed and limit are in the same unit here. Example: limit 35 and an alert
            // margin of 5 flag the player at 40 or more.
            s.IsOverLimit = s.IsInVehicle && s.CurrentSpeed >= s.SpeedLimit + _settings.HudSpeedAlertOverLimit;

            bool lightsOn = false;
            if (s.IsInVehicle)
            {
                try
                {
                    float rpmRatio = NativeFunction.Natives.GET_VEHICLE_CURRENT_RPM<float>(vehicle);
                    // If the native reports no RPM while the engine is on, RAGE's revolutions
                    // ratio is used instead.
                    if (rpmRatio <= 0f && vehicle.IsEngineOn)
                        rpmRatio = vehicle.EngineRevolutionsRatio;
                    s.RpmRatio = Clamp01(rpmRatio);
                    s.FuelRatio = FuelSystem.GetFuelRatio(vehicle);
                    float engineHealth = NativeFunction.Natives.GET_VEHICLE_ENGINE_HEALTH<float>(vehicle);
                    // Engine health is scaled by 1000 and clamped, so negative (wrecked) values
                    // show as 0 and values above 1000 show as 1.
                    s.EngineHealthRatio = Clamp01(engineHealth / 1000f);
                    s.EngineOn = NativeFunction.Natives.GET_IS_VEHICLE_ENGINE_RUNNING<bool>(vehicle);

                    // Gear detection: reverse while rolling backwards, reported gear (at least 1st) while moving, otherwise 0.
                    try
                    {
                        int reportedGear = NativeFunction.Natives.GET_VEHICLE_CURRENT_GEAR<int>(vehicle);
                        // The true argument returns the velocity in the vehicle's own frame, so a
                        // negative Y means it is moving backwards, whichever way it faces in the
                        // world.
                        Vector3 velocity = NativeFunction.Natives.GET_ENTITY_SPEED_VECTOR<Vector3>(vehicle, true);
                        float speed = NativeFunction.Natives.GET_ENTITY_SPEED<float>(vehicle);

                        if (velocity.Y < -0.2f)
                            s.CurrentGear = -1;
                        else if (speed > 0.5f)
                            s.CurrentGear = reportedGear > 0 ? reportedGear : 1;
                        else
                            s.CurrentGear = 0;
                    }
                    catch
                    {
                        // Still prefer 1st while moving forward instead of always showing Neutral.
                        float speed = 0f;
                        try { speed = NativeFunction.Natives.GET_ENTITY_SPEED<float>(vehicle); }
                        catch { }
                        s.CurrentGear = speed > 0.5f ? 1 : 0;
                    }

                    // Indicator bits: Left = 2, Right = 1, Hazards = 3.
                    try
                    {
                        int indicators = NativeFunction.Natives.GET_VEHICLE_INDICATOR_LIGHTS<int>(vehicle);
                        s.RightIndicator = (indicators & 1) != 0;
                        s.LeftIndicator = (indicators & 2) != 0;
                    }
                    catch
                    {
                        s.LeftIndicator = false;
                        s.RightIndicator = false;
                    }

                    // The out arguments write the high-beam state straight into the snapshot
                    // field.
                    try { NativeFunction.Natives.GET_VEHICLE_LIGHTS_STATE(vehicle, out lightsOn, out s.HighBeams); }
                    catch { s.HighBeams = false; }
                }
                catch
                {
                    // If any native call above throws, the gauges are filled from RAGE's managed
                    // vehicle properties instead, and zeroed if those also fail.
                    try
                    {
                        s.RpmRatio = Clamp01(vehicle.EngineRevolutionsRatio);
                        s.FuelRatio = FuelSystem.GetFuelRatio(vehicle);
                        s.EngineHealthRatio = Clamp01(vehicle.EngineHealth / 1000f);
                        s.EngineOn = vehicle.IsEngineOn;
                    }
                    catch
                    {
                        s.RpmRatio = 0f;
                        s.FuelRatio = 0f;
                        s.EngineHealthRatio = 0f;
                        s.EngineOn = false;
                    }
                }
            }

            return s;
        }

        /// <summary>
        /// Adds speed × elapsed time to the odometer and trip counters. Example: 20 m/s over a 50
        /// ms frame adds 1 meter.
        /// </summary>
        private void UpdateDistance(bool isInVehicle, Vehicle vehicle, float metersPerSecond)
        {
            uint now = Game.GameTime;

            if (!isInVehicle || vehicle == null || !vehicle.Exists())
            {
                // Leaving the vehicle clears the stored handle, so entering any vehicle
                // afterwards, even the same one, counts as a change and resets the trip.
                _lastDistanceTick = 0;
                _lastVehicleHandle = default(PoolHandle);
                return;
            }

            PoolHandle handle = vehicle.Handle;
            if (!_lastVehicleHandle.Equals(handle))
            {
                // Run-level trip counter. Plugin reload intentionally resets it.
                _tripMeters = 0.0;
                // The first frame in a new vehicle only sets the baseline, so no distance is
                // counted across the switch.
                _lastDistanceTick = now;
                _lastVehicleHandle = handle;
                return;
            }

            if (_lastDistanceTick == 0)
            {
                _lastDistanceTick = now;
                return;
            }

            // If GameTime went backwards, the unsigned result wraps to a huge value, and the next
            // check rejects it like a long pause.
            uint deltaMs = now - _lastDistanceTick;
            _lastDistanceTick = now;

            // Ignore pause/hitch spikes and negative/zero frame deltas.
            if (deltaMs == 0 || deltaMs > 1500)
                return;

            double seconds = deltaMs / 1000.0;
            // Negative speeds are clamped to zero, so the counters can only grow.
            double meters = Math.Max(0.0, metersPerSecond) * seconds;
            if (meters <= 0.0)
                return;

            _odometerMeters += meters;
            _tripMeters += meters;
            _odometerDirty = true;
        }

        private void LoadOdometer()
        {
            try
            {
                if (!File.Exists(OdometerPath))
                    return;

                string text = File.ReadAllText(OdometerPath).Trim();
                double value;
                // Unparsable or negative contents are ignored, and the odometer then starts from
                // zero.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0.0)
                    _odometerMeters = value;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[RenvoLix] Odometer load error: " + ex.Message);
            }
        }

        private void SaveOdometerIfNeeded(uint now)
        {
            if (!_odometerDirty || now - _lastOdometerSaveTick < 5000)
                return;

            _lastOdometerSaveTick = now;

            try
            {
                string dir = Path.GetDirectoryName(OdometerPath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // Written with invariant culture and three decimals, which is the format
                // LoadOdometer parses.
                File.WriteAllText(OdometerPath, _odometerMeters.ToString("0.000", CultureInfo.InvariantCulture));
                _odometerDirty = false;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[RenvoLix] Odometer save error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a limit in mph. Overrides are checked first, then fallbacks based on the name.
        /// The order of the checks matters: "Senora Fwy" matches " FWY" (65) before "SENORA WAY"
        /// (55) is tested, and the county check comes before the avenue/drive check.
        /// </summary>
        private int GetSpeedLimit(string street, string zone, string county)
        {
            string s = street ?? string.Empty;
            // Removes the display-only "Near " prefix so patterns match the real street name.
            string cleanStreet = s.StartsWith("Near ", StringComparison.OrdinalIgnoreCase) ? s.Substring(5) : s;

            for (int i = 0; i < _overrides.Count; i++)
            {
                SpeedLimitOverride o = _overrides[i];
                if (cleanStreet.IndexOf(o.Pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                    return o.Limit;
            }

            // Conservative rural/highway fallback. Areas such as Blaine are lower than Vespucci/Strawberry/etc.
            // True per-street data still belongs in SpeedLimits.csv.
            string upper = cleanStreet.ToUpperInvariant();
            if (upper.Contains("FREEWAY") || upper.Contains(" FWY") || upper.Contains("INTERSTATE"))
                return 65;

            if (upper.Contains("HIGHWAY") || upper.Contains(" HWY") || upper.Contains("ROUTE ") || upper.Contains("SENORA WAY") || upper.Contains("PALOMINO"))
                return 55;

            if (upper.Contains("AIRPORT") || upper.Contains("RUNWAY") || zone == "AIRP" || zone == "TERMINA" || zone == "ZP_ORT")
                return 25;

            if (upper.Contains("BOULEVARD") || upper.Contains(" BLVD") || upper.Contains("PARKWAY") || upper.Contains(" PKWY"))
                return 40;

            if (county.IndexOf("Blaine", StringComparison.OrdinalIgnoreCase) >= 0 || county.IndexOf("Ventura", StringComparison.OrdinalIgnoreCase) >= 0)
                return 45;

            // Keep unknown city/neighborhood roads closer to the local posted-speed baseline than arcade road speeds.
            if (upper.Contains("AVENUE") || upper.Contains(" AVE") || upper.Contains("DRIVE") || upper.Contains(" DR"))
                return 35;

            return 30;
        }

        private static int GetAdvisoryLimit(bool isInVehicle, int postedLimit, int currentSpeed)
        {
            // Below 12 in the display unit, or on foot, no advisory is shown.
            if (!isInVehicle || currentSpeed < 12)
                return 0;

            // The stronger the absolute control reading, the lower the cap. Example: 0.5 with a
            // posted 45 gives min(45, 25) = 25. The advisory never exceeds the posted limit.
            float steeringSeverity = Math.Abs(NativeFunction.Natives.GET_CONTROL_NORMAL<float>(0, 59));
            if (steeringSeverity >= 0.68f)
                return Math.Min(postedLimit, 20);
            if (steeringSeverity >= 0.48f)
                return Math.Min(postedLimit, 25);
            if (steeringSeverity >= 0.30f)
                return Math.Min(postedLimit, 35);
            return 0;
        }

        private void EnsureSpeedLimitFile()
        {
            try
            {
                // Creates the target directory even if the file already exists, then copies the
                // default CSV from Plugins\RenvoLix under the application base directory only when
                // the target is missing.
                string dir = Path.GetDirectoryName(_settings.SpeedLimitsFile);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(_settings.SpeedLimitsFile))
                    return;

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string source = Path.Combine(baseDir, "Plugins", "RenvoLix", "SpeedLimits.csv");
                if (File.Exists(source))
                    File.Copy(source, _settings.SpeedLimitsFile, true);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[RenvoLix] Speed-limit file error: " + ex.Message);
            }
        }

        private void LoadSpeedLimitOverrides()
        {
            // The list is cleared before reading, so a read error leaves the overrides empty or
            // partly filled, and the timestamp is not updated, so the next changed-file check
            // tries again.
            _overrides.Clear();

            try
            {
                if (!File.Exists(_settings.SpeedLimitsFile))
                    return;

                string[] lines = File.ReadAllLines(_settings.SpeedLimitsFile);

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    // Blank lines, lines starting with # or ;, and a header line starting with
                    // "Pattern," are skipped.
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("Pattern,", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Splitting at the last comma lets patterns contain commas: "Route 68,
                    // East,50" gives the pattern "Route 68, East" and the limit 50. A line with no
                    // comma, or only a leading one, is skipped.
                    int comma = line.LastIndexOf(',');
                    if (comma <= 0)
                        continue;

                    string pattern = line.Substring(0, comma).Trim();
                    string limitText = line.Substring(comma + 1).Trim();
                    int limit;
                    // Rows with an empty pattern or a non-integer limit are dropped one at a time;
                    // the rest of the file still loads.
                    if (pattern.Length > 0 && int.TryParse(limitText, NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
                        _overrides.Add(new SpeedLimitOverride(pattern, limit));
                }

                _lastSpeedFileWriteUtc = File.GetLastWriteTimeUtc(_settings.SpeedLimitsFile);
                Game.LogTrivial("[RenvoLix] Loaded " + _overrides.Count.ToString() + " speed-limit overrides.");
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[RenvoLix] Speed-limit database error: " + ex.Message);
            }
        }

        private static float Clamp01(float value)
        {
            if (value < 0.0f)
                return 0.0f;
            if (value > 1.0f)
                return 1.0f;
            return value;
        }

        /// <summary>
        /// A zero hash means no street, so the fallback is used: "Unknown Road" for the main street
        /// and empty for the cross street.
        /// </summary>
        private static string ResolveStreet(uint hash, string fallback)
        {
            if (hash == 0)
                return fallback;

            string name = NativeFunction.Natives.GET_STREET_NAME_FROM_HASH_KEY<string>(hash);
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }

        private static string FormatGameTime(int hour, int minute, bool use24Hour)
        {
            if (use24Hour)
                return hour.ToString("00") + ":" + minute.ToString("00");

            string suffix = hour >= 12 ? "PM" : "AM";
            // Example: hour 0 gives "12:xx AM", hour 12 gives "12:xx PM", and hour 13 gives "01:xx
            // PM".
            int displayHour = hour % 12;
            if (displayHour == 0)
                displayHour = 12;
            return displayHour.ToString("00") + ":" + minute.ToString("00") + " " + suffix;
        }

        /// <summary>
        /// Splits the compass into eight 45-degree sectors centred on each point; N covers both
        /// 337.5 to 360 and 0 to 22.5.
        /// </summary>
        private static string GetDirection(float heading)
        {
            if (heading >= 337.5f || heading < 22.5f)
                return "N";
            if (heading < 67.5f)
                return "NE";
            if (heading < 112.5f)
                return "E";
            if (heading < 157.5f)
                return "SE";
            if (heading < 202.5f)
                return "S";
            if (heading < 247.5f)
                return "SW";
            if (heading < 292.5f)
                return "W";
            return "NW";
        }
    }
}
