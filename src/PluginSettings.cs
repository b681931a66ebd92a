/*
 * Holds every plugin option from the ini file and writes single changes back to it. Load is the
 * only way to get an instance. It builds the InitializationFile, calls Create and then Read, which
 * fills each property from the file or from a default. Along the way Read clamps numbers into
 * their allowed ranges and normalizes key names and the speed unit. Setters change the in-memory
 * property first and then write the same, already normalized value to the matching section and
 * key. This keeps the object and the file in step without a reload; the position setters skip the
 * write when save is false.
 */
using System;
using System.Windows.Forms;
using Rage;

namespace RenvoLix
{
    internal sealed class PluginSettings
    {
        private const string IniPath = "Plugins\\RenvoLix.ini";
        /// <summary>
        /// Assigned only in Load, and used by Read, Write and every persisting setter, so an
        /// instance never exists without it.
        /// </summary>
        private InitializationFile _ini;

        public Keys MenuKey { get; private set; }
        public Keys UpKey { get; private set; }
        public Keys DownKey { get; private set; }
        public Keys SelectKey { get; private set; }
        public Keys BackKey { get; private set; }
        public bool ShowNotifications { get; private set; }
        public bool ControllerMenuEnabled { get; private set; }
        /// <summary>
        /// Controller codes use -1 for unassigned; ControllerBindings.GetName shows any negative
        /// value as NONE, and IsDown reports it as never pressed.
        /// </summary>
        public int SeatbeltControllerControl { get; private set; }
        public int CrouchControllerControl { get; private set; }

        public bool HudCrossStreetEnabled { get; private set; }
        public bool HudGameTimeEnabled { get; private set; }
        public bool HudZuluTimeEnabled { get; private set; }
        public bool HudSpeedLimitEnabled { get; private set; }
        public bool HudAdvisoryEnabled { get; private set; }
        public bool HudSpeedAlertEnabled { get; private set; }
        public bool HudVehicleOnly { get; private set; }
        public bool HudNearRoadPrefix { get; private set; }
        public bool HudHideVanillaLocation { get; private set; }
        public bool HudUse24HourTime { get; private set; }
        /// <summary>
        /// After Read or SetHudSpeedUnit this is always exactly KMH or MPH.
        /// </summary>
        public string HudSpeedUnit { get; private set; }
        public int HudSpeedAlertOverLimit { get; private set; }
        /// <summary>
        /// Both HUD positions are kept in the 0 to 1 range by Clamp01, when read and when set.
        /// </summary>
        public float HudZuluX { get; private set; }
        public float HudZuluY { get; private set; }
        public float HudGaugeX { get; private set; }
        public float HudGaugeY { get; private set; }
        public float HudGaugeScale { get; private set; }
        public string SpeedLimitsFile { get; private set; }
        public bool PostalSystemEnabled { get; private set; }
        public bool PostalMapNumbersEnabled { get; private set; }
        public bool PostalMapOnlyWhenPaused { get; private set; }
        public bool PostalMapFullDetail { get; private set; }
        public bool PostalWatchNearbyEnabled { get; private set; }
        public string PostalDataFile { get; private set; }
        public float PostalMapBlipScale { get; private set; }
        public int PostalMapBatchSize { get; private set; }

        public bool UseLaCountyNames { get; private set; }
        public float LocationHudX { get; private set; }
        public float LocationHudY { get; private set; }
        public float LocationHudTopScale { get; private set; }
        public float LocationHudBottomScale { get; private set; }
        public float SeatbeltHudScale { get; private set; }
        public Keys SeatbeltKey { get; private set; }
        public bool SeatbeltEnabled { get; private set; }
        public bool SeatbeltPreventExit { get; private set; }
        public bool SeatbeltIndicator { get; private set; }
        public Keys CrouchKey { get; private set; }
        public bool CrouchEnabled { get; private set; }
        public bool LastVehicleMarkerEnabled { get; private set; }

        /// <summary>
        /// Private so that callers must go through Load, which guarantees _ini is set before any
        /// property is read or written.
        /// </summary>
        private PluginSettings()
        {
        }

        /// <summary>
        /// The steps run in a fixed order: the file object is built, Create is called on it, and
        /// only then does Read pull values. As a result every property is populated before the
        /// instance is returned.
        /// </summary>
        public static PluginSettings Load()
        {
            PluginSettings settings = new PluginSettings();
            settings._ini = new InitializationFile(IniPath);
            settings._ini.Create();
            settings.Read();
            return settings;
        }

        private void Read()
        {
            // Keys go through ReadKey, so a misspelled key name in the file falls back to the
            // default given here instead of throwing.
            MenuKey = ReadKey("Keys", "MenuKey", Keys.F10);
            UpKey = ReadKey("Keys", "UpKey", Keys.Up);
            DownKey = ReadKey("Keys", "DownKey", Keys.Down);
            SelectKey = ReadKey("Keys", "SelectKey", Keys.Enter);
            BackKey = ReadKey("Keys", "BackKey", Keys.Back);
            ShowNotifications = _ini.ReadBoolean("Display", "ShowNotifications", true);
            ControllerMenuEnabled = _ini.ReadBoolean("Controller", "MenuEnabled", true);
            // These are read as stored with no normalizing, so a value such as -5 stays -5 until
            // one of the controller setters rewrites it as -1.
            SeatbeltControllerControl = _ini.ReadInt32("Controller", "SeatbeltControl", -1);
            CrouchControllerControl = _ini.ReadInt32("Controller", "CrouchControl", -1);
            HudCrossStreetEnabled = _ini.ReadBoolean("CompleteHUD", "CrossStreetEnabled", true);
            HudGameTimeEnabled = _ini.ReadBoolean("CompleteHUD", "GameTimeEnabled", true);
            HudZuluTimeEnabled = _ini.ReadBoolean("CompleteHUD", "ZuluTimeEnabled", true);
            HudSpeedLimitEnabled = _ini.ReadBoolean("CompleteHUD", "SpeedLimitEnabled", true);
            HudAdvisoryEnabled = _ini.ReadBoolean("CompleteHUD", "AdvisoryEnabled", true);
            HudSpeedAlertEnabled = _ini.ReadBoolean("CompleteHUD", "SpeedAlertEnabled", true);
            HudVehicleOnly = _ini.ReadBoolean("CompleteHUD", "ShowOnlyInVehicle", false);
            HudNearRoadPrefix = _ini.ReadBoolean("CompleteHUD", "ShowNearRoadPrefix", true);
            HudHideVanillaLocation = _ini.ReadBoolean("CompleteHUD", "HideVanillaLocation", true);
            HudUse24HourTime = _ini.ReadBoolean("CompleteHUD", "Use24HourTime", false);
            // Any text other than KMH, in any letter case, becomes MPH; kph, for example, reads as
            // MPH.
            HudSpeedUnit = NormalizeSpeedUnit(_ini.ReadString("CompleteHUD", "SpeedUnit", "MPH"));
            // Negative thresholds are raised to 0, so -5 in the file becomes 0.
            HudSpeedAlertOverLimit = Math.Max(0, _ini.ReadInt32("CompleteHUD", "SpeedAlertOverLimit", 10));
            HudZuluX = Clamp01(_ini.ReadSingle("CompleteHUD", "ZuluX", 0.985f));
            HudZuluY = Clamp01(_ini.ReadSingle("CompleteHUD", "ZuluY", 0.015f));
            HudGaugeX = Clamp01(_ini.ReadSingle("GaugeHUD", "X", 0.855f));
            HudGaugeY = Clamp01(_ini.ReadSingle("GaugeHUD", "Y", 0.815f));
            // The gauge scale is held between 0.08 and 0.50, so 0.6 reads as 0.50 and 0.05 reads
            // as 0.08.
            HudGaugeScale = Math.Max(0.08f, Math.Min(0.50f, _ini.ReadSingle("GaugeHUD", "Scale", 0.235f)));
            SpeedLimitsFile = _ini.ReadString("GaugeHUD", "SpeedLimitsFile", "Plugins\\RenvoLix\\SpeedLimits.csv");
            PostalSystemEnabled = _ini.ReadBoolean("PostalMap", "Enabled", true);
            PostalMapNumbersEnabled = _ini.ReadBoolean("PostalMap", "ShowMapNumbers", true);
            PostalMapOnlyWhenPaused = _ini.ReadBoolean("PostalMap", "OnlyWhenPaused", true);
            PostalMapFullDetail = _ini.ReadBoolean("PostalMap", "FullDetail", true);
            PostalWatchNearbyEnabled = _ini.ReadBoolean("PostalMap", "WatchNearbyPostals", false);
            PostalDataFile = _ini.ReadString("PostalMap", "DataFile", "Plugins\\RenvoLix\\Postals.json");
            // Blip scale is kept within 0.1 to 1.5 and batch size within 1 to 250, so a batch size
            // of 0 becomes 1 and 300 becomes 250.
            PostalMapBlipScale = Math.Max(0.1f, Math.Min(1.5f, _ini.ReadSingle("PostalMap", "BlipScale", 0.52f)));
            PostalMapBatchSize = Math.Max(1, Math.Min(250, _ini.ReadInt32("PostalMap", "BatchSize", 40)));
            UseLaCountyNames = _ini.ReadBoolean("MapAddOns", "UseLaCountyNames", false);
            LocationHudX = Clamp01(_ini.ReadSingle("LocationHUD", "X", 0.965f));
            LocationHudY = Clamp01(_ini.ReadSingle("LocationHUD", "Y", 0.665f));
            // These three scales have a floor of 0.1 but no upper limit.
            LocationHudTopScale = Math.Max(0.1f, _ini.ReadSingle("LocationHUD", "TopScale", 0.295f));
            LocationHudBottomScale = Math.Max(0.1f, _ini.ReadSingle("LocationHUD", "BottomScale", 0.255f));
            SeatbeltHudScale = Math.Max(0.1f, _ini.ReadSingle("LocationHUD", "SeatbeltScale", 0.245f));
            SeatbeltKey = ReadKey("Immersion", "SeatbeltKey", Keys.B);
            SeatbeltEnabled = _ini.ReadBoolean("Immersion", "SeatbeltEnabled", true);
            SeatbeltPreventExit = _ini.ReadBoolean("Immersion", "SeatbeltPreventExit", true);
            SeatbeltIndicator = _ini.ReadBoolean("Immersion", "SeatbeltIndicator", true);
            CrouchKey = ReadKey("Immersion", "CrouchKey", Keys.LControlKey);
            CrouchEnabled = _ini.ReadBoolean("Immersion", "CrouchEnabled", true);
            LastVehicleMarkerEnabled = _ini.ReadBoolean("Immersion", "LastVehicleMarker", true);
        }

        /// <summary>
        /// The stored text is parsed case-insensitively, so f10 matches Keys.F10. When the entry is
        /// absent, the fallback's own name is read back and parsed. Text that does not parse
        /// returns the fallback rather than throwing.
        /// </summary>
        private Keys ReadKey(string section, string key, Keys fallback)
        {
            Keys value;
            return Enum.TryParse(_ini.ReadString(section, key, fallback.ToString()), true, out value) ? value : fallback;
        }

        /// <summary>
        /// Single write point for all persisted changes, always going through the file object that
        /// Load created.
        /// </summary>
        private void Write(string section, string key, object value)
        {
            _ini.Write(section, key, value);
        }

        /// <summary>
        /// With save false only memory changes, so a caller can move the gauge many times and
        /// commit once through SaveGaugeHudPosition. Out-of-range input such as 1.2 is stored as 1.
        /// </summary>
        public void SetGaugeHudPosition(float x, float y, bool save)
        {
            HudGaugeX = Clamp01(x);
            HudGaugeY = Clamp01(y);
            if (save) SaveGaugeHudPosition();
        }

        /// <summary>
        /// Writes whatever is currently in memory, so it also persists positions that were set
        /// earlier with save false.
        /// </summary>
        public void SaveGaugeHudPosition()
        {
            Write("GaugeHUD", "X", HudGaugeX);
            Write("GaugeHUD", "Y", HudGaugeY);
        }

        /// <summary>
        /// These coordinates match the defaults in Read, and a reset is always saved right away.
        /// </summary>
        public void ResetGaugeHudPosition()
        {
            HudGaugeX = 0.855f;
            HudGaugeY = 0.815f;
            SaveGaugeHudPosition();
        }

        /// <summary>
        /// Works like SetGaugeHudPosition but for the location HUD, with the same clamping and the
        /// same optional save.
        /// </summary>
        public void SetLocationHudPosition(float x, float y, bool save)
        {
            LocationHudX = Clamp01(x);
            LocationHudY = Clamp01(y);
            if (save) SaveLocationHudPosition();
        }

        public void SaveLocationHudPosition()
        {
            Write("LocationHUD", "X", LocationHudX);
            Write("LocationHUD", "Y", LocationHudY);
        }

        public void ResetLocationHudPosition()
        {
            LocationHudX = 0.965f;
            LocationHudY = 0.665f;
            SaveLocationHudPosition();
        }

        /// <summary>
        /// The location HUD is set first and then the gauge, and each call saves at once, so the
        /// file holds both new positions when this returns.
        /// </summary>
        public void ApplyBottomRightHudPreset()
        {
            SetLocationHudPosition(0.965f, 0.665f, true);
            SetGaugeHudPosition(0.855f, 0.815f, true);
        }

        /// <summary>
        /// Uses the same flow as the bottom-right preset with different fixed coordinates; Clamp01
        /// leaves them unchanged because all four lie inside 0 to 1.
        /// </summary>
        public void ApplyClassicMinimapHudPreset()
        {
            SetLocationHudPosition(0.865f, 0.775f, true);
            SetGaugeHudPosition(0.735f, 0.815f, true);
        }

        /// <summary>
        /// The key is stored without validation, and the enum value is passed to Write as is.
        /// </summary>
        public void SetSeatbeltKey(Keys value)
        {
            SeatbeltKey = value;
            Write("Immersion", "SeatbeltKey", value);
        }

        public void SetCrouchKey(Keys value)
        {
            CrouchKey = value;
            Write("Immersion", "CrouchKey", value);
        }

        /// <summary>
        /// Any negative input, for example -7, is stored and saved as -1, the unassigned value;
        /// zero and positive codes pass through unchanged.
        /// </summary>
        public void SetSeatbeltControllerControl(int value)
        {
            SeatbeltControllerControl = NormalizeControllerControl(value);
            Write("Controller", "SeatbeltControl", SeatbeltControllerControl);
        }

        public void SetCrouchControllerControl(int value)
        {
            CrouchControllerControl = NormalizeControllerControl(value);
            Write("Controller", "CrouchControl", CrouchControllerControl);
        }

        public void SetUseLaCountyNames(bool value)
        {
            UseLaCountyNames = value;
            Write("MapAddOns", "UseLaCountyNames", value);
        }

        public void SetHudCrossStreetEnabled(bool value)
        {
            HudCrossStreetEnabled = value;
            Write("CompleteHUD", "CrossStreetEnabled", value);
        }

        public void SetHudGameTimeEnabled(bool value)
        {
            HudGameTimeEnabled = value;
            Write("CompleteHUD", "GameTimeEnabled", value);
        }

        public void SetHudZuluTimeEnabled(bool value)
        {
            HudZuluTimeEnabled = value;
            Write("CompleteHUD", "ZuluTimeEnabled", value);
        }

        public void SetHudSpeedLimitEnabled(bool value)
        {
            HudSpeedLimitEnabled = value;
            Write("CompleteHUD", "SpeedLimitEnabled", value);
        }

        public void SetHudAdvisoryEnabled(bool value)
        {
            HudAdvisoryEnabled = value;
            Write("CompleteHUD", "AdvisoryEnabled", value);
        }

        public void SetHudSpeedAlertEnabled(bool value)
        {
            HudSpeedAlertEnabled = value;
            Write("CompleteHUD", "SpeedAlertEnabled", value);
        }

        public void SetHudVehicleOnly(bool value)
        {
            HudVehicleOnly = value;
            Write("CompleteHUD", "ShowOnlyInVehicle", value);
        }

        public void SetHudNearRoadPrefix(bool value)
        {
            HudNearRoadPrefix = value;
            Write("CompleteHUD", "ShowNearRoadPrefix", value);
        }

        public void SetHudHideVanillaLocation(bool value)
        {
            HudHideVanillaLocation = value;
            Write("CompleteHUD", "HideVanillaLocation", value);
        }

        public void SetHudUse24HourTime(bool value)
        {
            HudUse24HourTime = value;
            Write("CompleteHUD", "Use24HourTime", value);
        }

        /// <summary>
        /// The normalized unit is what gets written, so kmh is saved as KMH and unknown text is
        /// saved as MPH.
        /// </summary>
        public void SetHudSpeedUnit(string value)
        {
            HudSpeedUnit = NormalizeSpeedUnit(value);
            Write("CompleteHUD", "SpeedUnit", HudSpeedUnit);
        }

        /// <summary>
        /// This setter and the other boolean setters that follow change only their own flag and
        /// their own key; no other setting is touched or re-read.
        /// </summary>
        public void SetPostalSystemEnabled(bool value)
        {
            PostalSystemEnabled = value;
            Write("PostalMap", "Enabled", value);
        }

        public void SetPostalMapNumbersEnabled(bool value)
        {
            PostalMapNumbersEnabled = value;
            Write("PostalMap", "ShowMapNumbers", value);
        }

        public void SetPostalMapOnlyWhenPaused(bool value)
        {
            PostalMapOnlyWhenPaused = value;
            Write("PostalMap", "OnlyWhenPaused", value);
        }

        public void SetPostalMapFullDetail(bool value)
        {
            PostalMapFullDetail = value;
            Write("PostalMap", "FullDetail", value);
        }

        public void SetPostalWatchNearbyEnabled(bool value)
        {
            PostalWatchNearbyEnabled = value;
            Write("PostalMap", "WatchNearbyPostals", value);
        }

        /// <summary>
        /// Collapses every negative code to the single sentinel -1; for example, -3 becomes -1 and
        /// 172 stays 172.
        /// </summary>
        private static int NormalizeControllerControl(int value)
        {
            return value >= 0 ? value : -1;
        }

        private static string NormalizeSpeedUnit(string value)
        {
            // The static string.Equals returns false for a null argument, so null also yields MPH.
            return string.Equals(value, "KMH", System.StringComparison.OrdinalIgnoreCase) ? "KMH" : "MPH";
        }

        /// <summary>
        /// Values inside the range, including exactly 0 and 1, pass through unchanged. NaN fails
        /// both comparisons and is returned as it is.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
}
