/*
 * Draws a per-frame location HUD of up to four stacked text lines (compass and street, zone and
 * county, postals and game time, seatbelt state), plus an optional Zulu time label, a speed gauge
 * and an advisory speed sign. Process is the per-frame entry point: it refreshes the layout cache,
 * checks whether any frontend screen is active, and only then calls Draw, which reads one snapshot
 * and renders from it. The gauge cluster is created and owned here, receives the blocked flag each
 * frame and must be released through Shutdown.
 */
using System;
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal sealed class IxriLorHudSystem
    {
        private readonly PluginSettings _settings;
        private readonly StandalonePostalService _postals;
        private readonly IxriLorHudDataService _data;
        private readonly MapIntegrationService _mapIntegration;
        /// <summary>
        /// Built by the constructor from the same settings, so its lifetime is tied to this object.
        /// </summary>
        private readonly IxriLorGaugeCluster _gauge;

        public IxriLorHudSystem(
            PluginSettings settings,
            StandalonePostalService postals,
            IxriLorHudDataService data,
            MapIntegrationService mapIntegration)
        {
            _settings = settings;
            _postals = postals;
            _data = data;
            _mapIntegration = mapIntegration;

            _gauge = new IxriLorGaugeCluster(settings);
        }

        /// <summary>
        /// Every path through this method, including the early exits and both branches inside Draw,
        /// ends with the gauge either updated or hidden.
        /// </summary>
        public void Process()
        {
            // Runs first so that the NativeX, NativeY and NativeHeight conversions used later in
            // the frame see the current layout.
            HudLayoutService.RefreshCache();

            // Any one of these five checks blocks drawing; each wrapper returns false if its
            // native call throws, so a failed check never blocks the HUD on its own.
            var frontendBlocked =
                IsPauseMenuOpenSafe() ||
                IsHudHiddenSafe() ||
                IsScreenFadedOutSafe() ||
                IsScreenFadingOutSafe() ||
                IsWarningMessageActiveSafe();

            // Passed before the early returns so the gauge gets the blocked state even on frames
            // where nothing is drawn.
            _gauge.SetFrontendBlocked(frontendBlocked);

            if (!GameFeatures.LocationHud)
            {
                _gauge.Hide();
                return;
            }

            if (frontendBlocked)
            {
                _gauge.Hide();
                return;
            }

            Draw();
        }

        /// <summary>
        /// Builds a new snapshot from the data service on each call, giving it the postal service
        /// to look up postals.
        /// </summary>
        public CompleteHudSnapshot GetSnapshot()
        {
            return _data.GetSnapshot(_postals);
        }

        public void Shutdown()
        {
            _gauge.Shutdown();
        }

        private void Draw()
        {
            // Taken once so that every line drawn in this frame reads the same values.
            var value = GetSnapshot();

            if (_settings.HudVehicleOnly && !value.IsInVehicle)
            {
                _gauge.Hide();
                return;
            }

            // The county comes from the game's current county display name, mapped by the
            // integration service with the LA county naming setting applied.
            var county = _mapIntegration.GetCountyName(
                GameFeatures.GetCurrentCountyDisplayName(false),
                _settings.UseLaCountyNames);

            var x = HudLayoutService.NativeX(_settings.LocationHudX);
            var y = HudLayoutService.NativeY(_settings.LocationHudY);
            // Rows are spaced by this height below y: top line at y, zone line at y + 1 row,
            // postal line at y + 2 rows, seatbelt line at y + 3 rows. A row keeps its slot even
            // when the line above it is empty.
            var lineHeight = HudLayoutService.NativeHeight(0.025f);

            var streetText = value.Street;

            if (_settings.HudCrossStreetEnabled &&
                !string.IsNullOrWhiteSpace(value.CrossStreet))
            {
                // With a street of "Main St" and a cross street of "1st", the text becomes "Main
                // St / 1st"; a blank or whitespace cross street adds nothing.
                streetText += " / " + value.CrossStreet;
            }

            var topLine = string.Empty;

            if (GameFeatures.ShowCompass)
                topLine = "|" + value.Direction + "|";

            if (GameFeatures.ShowStreetName)
            {
                // The two-space gap is added only when the compass part is already there, so a
                // street-only line has no leading spaces; with direction "N" the full line reads
                // "|N|  Main St / 1st".
                if (topLine.Length > 0)
                    topLine += "  ";

                topLine += streetText;
            }

            var bottomLine = string.Empty;

            if (GameFeatures.ShowZoneName)
                bottomLine = value.Zone + "  |  " + county;

            var postalLine = string.Empty;

            // Postal values are concatenated as given, e.g. "NEAREST POSTALS 101 / 102".
            if (GameFeatures.ShowPostalCode)
                postalLine = "NEAREST POSTALS " + value.Postal + " / " + value.SecondPostal;

            if (_settings.HudGameTimeEnabled)
            {
                // The separator is added only if postals were written, so with postals off the
                // line holds just the game time.
                if (postalLine.Length > 0)
                    postalLine += "  |  ";

                postalLine += value.GameTime;
            }

            // Lines that ended up empty or whitespace are skipped; all location lines are
            // right-aligned, so x marks their right edge.
            if (!string.IsNullOrWhiteSpace(topLine))
            {
                DrawText(
                    topLine,
                    x,
                    y,
                    _settings.LocationHudTopScale,
                    220,
                    240,
                    255,
                    255,
                    true,
                    false);
            }

            if (!string.IsNullOrWhiteSpace(bottomLine))
            {
                DrawText(
                    bottomLine,
                    x,
                    y + lineHeight,
                    _settings.LocationHudBottomScale,
                    125,
                    195,
                    255,
                    255,
                    true,
                    false);
            }

            if (!string.IsNullOrWhiteSpace(postalLine))
            {
                DrawText(
                    postalLine,
                    x,
                    y + lineHeight * 2f,
                    _settings.LocationHudBottomScale,
                    175,
                    220,
                    255,
                    255,
                    true,
                    false);
            }

            if (ImmersionFeatures.SeatbeltEnabled &&
                ImmersionFeatures.SeatbeltIndicator &&
                value.IsInVehicle)
            {
                // Read once so the label and its color both come from the same value.
                var fastened = ImmersionFeatures.SeatbeltFastened;

                DrawText(
                    fastened ? "SEATBELT FASTENED" : "SEATBELT UNFASTENED",
                    x,
                    y + lineHeight * 3f,
                    _settings.SeatbeltHudScale,
                    fastened ? 100 : 255,
                    fastened ? 225 : 80,
                    fastened ? 255 : 80,
                    255,
                    true,
                    false);
            }

            if (_settings.HudZuluTimeEnabled)
            {
                // Uses its own position settings and a fixed scale rather than the location row
                // layout.
                DrawText(
                    "ZULU " + value.ZuluTime,
                    HudLayoutService.NativeX(_settings.HudZuluX),
                    HudLayoutService.NativeY(_settings.HudZuluY),
                    0.22f,
                    180,
                    215,
                    245,
                    230,
                    true,
                    false);
            }

            // The gauge is shown only when the speed limit setting is on and the player is in a
            // vehicle; in every other case it is hidden.
            if (_settings.HudSpeedLimitEnabled && value.IsInVehicle)
            {
                _gauge.Update(value);
            }
            else
            {
                _gauge.Hide();
            }

            // A limit of zero or below is treated as no advisory, so no sign is drawn.
            if (_settings.HudAdvisoryEnabled && value.IsInVehicle && value.AdvisoryLimit > 0)
            {
                // The sign sits left of and slightly below the gauge, offset by multiples of the
                // gauge scale in logical coordinates: with gauge X 0.9, Y 0.5 and scale 0.1, it is
                // centred at 0.818, 0.53 before conversion.
                DrawAdvisorySign(
                    value.AdvisoryLimit,
                    _settings.HudGaugeX - _settings.HudGaugeScale * 0.82f,
                    _settings.HudGaugeY + _settings.HudGaugeScale * 0.30f);
            }
        }

        private void DrawSpeedLimitSign(
            CompleteHudSnapshot value,
            float x,
            float y)
        {
            DrawRect(
                x,
                y,
                0.044f,
                0.072f,
                240,
                240,
                240,
                250);

            DrawRect(
                x,
                y,
                0.044f - HudLayoutService.NativeWidth(0.005f),
                0.072f - HudLayoutService.NativeHeight(0.005f),
                18,
                22,
                28,
                255);

            DrawText(
                "LIMIT",
                x,
                y - 0.030f,
                0.175f,
                245,
                245,
                245,
                255,
                false,
                true);

            DrawText(
                value.SpeedLimit.ToString(),
                x,
                y - 0.010f,
                0.345f,
                255,
                255,
                255,
                255,
                false,
                true);

            var overspeed =
                value.IsOverLimit &&
                _settings.HudSpeedAlertEnabled;

            DrawText(
                value.CurrentSpeed.ToString() + " " + _settings.HudSpeedUnit,
                x,
                y + 0.034f,
                0.205f,
                overspeed ? 255 : 135,
                overspeed ? 75 : 215,
                overspeed ? 75 : 255,
                255,
                false,
                true);
        }

        /// <summary>
        /// Takes logical coordinates and converts them itself, then draws an outer rectangle, a
        /// smaller inner rectangle on top, and two centred text rows above the centre.
        /// </summary>
        private static void DrawAdvisorySign(
            int advisoryLimit,
            float logicalX,
            float logicalY)
        {
            var x = HudLayoutService.NativeX(logicalX);
            var y = HudLayoutService.NativeY(logicalY);
            var width = HudLayoutService.NativeWidth(0.044f);
            var height = HudLayoutService.NativeHeight(0.061f);

            DrawRect(
                x,
                y,
                width,
                height,
                242,
                190,
                35,
                250);

            // Drawn after and smaller than the outer rectangle, so the outer one shows only as a
            // border around it.
            DrawRect(
                x,
                y,
                width - 0.005f,
                height - 0.005f,
                24,
                24,
                20,
                255);

            DrawText(
                "ADVISORY",
                x,
                y - HudLayoutService.NativeHeight(0.024f),
                0.135f,
                245,
                200,
                55,
                255,
                false,
                true);

            DrawText(
                advisoryLimit.ToString(),
                x,
                y - HudLayoutService.NativeHeight(0.003f),
                0.315f,
                255,
                215,
                75,
                255,
                false,
                true);
        }

        /// <summary>
        /// DRAW_RECT positions by the rectangle's centre, so every rectangle here is centred on x,
        /// y.
        /// </summary>
        private static void DrawRect(
            float x,
            float y,
            float width,
            float height,
            int red,
            int green,
            int blue,
            int alpha)
        {
            NativeFunction.Natives.DRAW_RECT(
                x,
                y,
                width,
                height,
                red,
                green,
                blue,
                alpha,
                false);
        }

        /// <summary>
        /// The five checks below share one pattern: any exception from the native call is swallowed
        /// and read as not active.
        /// </summary>
        private static bool IsPauseMenuOpenSafe()
        {
            try
            {
                return NativeFunction.Natives.IS_PAUSE_MENU_ACTIVE<bool>();
            }
            catch
            {
                return false;
            }
        }

        private static bool IsHudHiddenSafe()
        {
            try
            {
                return NativeFunction.Natives.IS_HUD_HIDDEN<bool>();
            }
            catch
            {
                return false;
            }
        }

        private static bool IsScreenFadedOutSafe()
        {
            try
            {
                return NativeFunction.Natives.IS_SCREEN_FADED_OUT<bool>();
            }
            catch
            {
                return false;
            }
        }

        private static bool IsScreenFadingOutSafe()
        {
            try
            {
                return NativeFunction.Natives.IS_SCREEN_FADING_OUT<bool>();
            }
            catch
            {
                return false;
            }
        }

        private static bool IsWarningMessageActiveSafe()
        {
            try
            {
                return NativeFunction.Natives.IS_WARNING_MESSAGE_ACTIVE<bool>();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call sets the full text style from scratch, so nothing carries over from the
        /// previous draw.
        /// </summary>
        private static void DrawText(
            string text,
            float x,
            float y,
            float scale,
            int red,
            int green,
            int blue,
            int alpha,
            bool rightAligned,
            bool centered)
        {
            const int font = 0;

            NativeFunction.Natives.SET_TEXT_FONT(font);
            NativeFunction.Natives.SET_TEXT_SCALE(0f, scale);
            NativeFunction.Natives.SET_TEXT_COLOUR(red, green, blue, alpha);
            NativeFunction.Natives.SET_TEXT_DROP_SHADOW();
            NativeFunction.Natives.SET_TEXT_OUTLINE();
            NativeFunction.Natives.SET_TEXT_RIGHT_JUSTIFY(rightAligned);
            NativeFunction.Natives.SET_TEXT_CENTRE(centered);
            // When right-aligned, the wrap end is set to x so the text ends at x; otherwise the
            // wrap runs to the right screen edge at 1.
            NativeFunction.Natives.SET_TEXT_WRAP(0f, rightAligned ? x : 1f);

            NativeFunction.Natives.BEGIN_TEXT_COMMAND_DISPLAY_TEXT("STRING");
            // Null or empty text becomes an empty string, and every tilde is doubled before the
            // text is passed, since the game treats tildes in text as formatting markers.
            NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME(
                string.IsNullOrEmpty(text) ? string.Empty : text.Replace("~", "~~"));
            NativeFunction.Natives.END_TEXT_COMMAND_DISPLAY_TEXT(
                x,
                y,
                0);
        }
    }
}
