/*
 * Draws a two-dial instrument cluster over the game frame through Rage's raw frame render event: a
 * tachometer on the left, a speedometer on the right, and a fuel and gear bridge between them.
 * Update copies a CompleteHudSnapshot into clamped volatile fields and caches the pixel layout
 * from PluginSettings. The render callback, which the constructor subscribes and Shutdown removes,
 * only reads those fields. It draws nothing unless the latest Update made the cluster visible and
 * the frontend is not blocked. Each drawn frame eases smoothed display values toward the latest
 * readings, and a short startup sweep may replace the needle positions. Every shape is built from
 * lines and circles through a few geometry helpers that work in degrees on screen pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rage;

namespace RenvoLix
{
    /// <summary>
    /// The instance stays subscribed to Game.RawFrameRender from construction until Shutdown, so
    /// Shutdown must be called before an instance is dropped.
    /// </summary>
    internal sealed class IxriLorGaugeCluster
    {
        private readonly PluginSettings _settings;

        /// <summary>
        /// Written by Update and read by the render callback; volatile makes each write visible to
        /// the callback.
        /// </summary>
        private volatile bool _visible;
        private volatile int _speed;
        private volatile int _speedLimit;
        private volatile bool _speedAlert;
        private volatile float _rpmRatio;
        private volatile float _fuelRatio;
        private volatile float _engineHealthRatio;
        private volatile bool _engineOn;
        private volatile int _currentGear;
        private volatile bool _leftIndicator;
        private volatile bool _rightIndicator;
        private volatile bool _highBeams;
        private volatile float _odometerDistance;
        private volatile float _tripDistance;

        /// <summary>
        /// Smoothed values advanced only inside DrawCluster, once per drawn frame. They keep their
        /// value while the cluster is hidden, so the needles resume easing from where they last
        /// stood.
        /// </summary>
        private float _displaySpeed;
        private float _displayRpmRatio;
        private float _displayFuelRatio;
        private float _displayEngineHealthRatio;
        /// <summary>
        /// State from the previous Update, used to detect the cluster appearing or the engine
        /// starting. Either edge restarts the sweep.
        /// </summary>
        private bool _wasVisible;
        private bool _wasEngineOn;
        /// <summary>
        /// Game time at which the current sweep began, or 0 when no sweep is running.
        /// </summary>
        private volatile uint _startupSweepStart;

        /// <summary>
        /// Pixel layout is computed in Update so the render callback never reads settings.
        /// _cachedGameTime is the clock the sweep is measured against, so the sweep advances only
        /// as often as Update runs.
        /// </summary>
        private volatile float _cachedGaugeWidth;
        private volatile float _cachedCenterX;
        private volatile float _cachedCenterY;
        private volatile uint _cachedGameTime;
        private volatile bool _frontendBlocked;
        /// <summary>
        /// Only "KMH", in any letter case, switches the scale and range to kilometres. Any other
        /// text keeps the mile scale but is still printed as the unit label.
        /// </summary>
        private string _speedUnit = "MPH";

        /// <summary>
        /// Subscribes at once, so the handler can run before the first Update; it draws nothing
        /// until _visible is set.
        /// </summary>
        public IxriLorGaugeCluster(PluginSettings settings)
        {
            _settings = settings;
            Game.RawFrameRender += OnRawFrameRender;
        }

        public void Update(CompleteHudSnapshot value)
        {
            // A null snapshot, being out of a vehicle, or the feature being off hides the cluster
            // and clears _wasVisible, so the next shown frame starts with a sweep.
            if (value == null || !value.IsInVehicle || !_settings.HudSpeedLimitEnabled)
            {
                _visible = false;
                _wasVisible = false;
                return;
            }

            // The time is stored before the sweep start below; GetStartupSweep relies on this
            // order so it never sees a start later than the time.
            _cachedGameTime = Game.GameTime;
            // Negative speeds and limits clamp to 0 and ratios to 0..1, so the dial math never
            // sees values outside its range; a speed of -3 shows as 0.
            _speed = Math.Max(0, value.CurrentSpeed);
            _speedLimit = Math.Max(0, value.SpeedLimit);
            _speedAlert = value.IsOverLimit && _settings.HudSpeedAlertEnabled;
            _rpmRatio = Clamp01(value.RpmRatio);
            _fuelRatio = Clamp01(value.FuelRatio);
            _engineHealthRatio = Clamp01(value.EngineHealthRatio);
            _engineOn = value.EngineOn;
            _currentGear = value.CurrentGear;
            _leftIndicator = value.LeftIndicator;
            _rightIndicator = value.RightIndicator;
            _highBeams = value.HighBeams;
            _odometerDistance = Math.Max(0.0f, value.OdometerDistance);
            _tripDistance = Math.Max(0.0f, value.TripDistance);
            _speedUnit = string.IsNullOrWhiteSpace(_settings.HudSpeedUnit) ? "MPH" : _settings.HudSpeedUnit;
            // Layout is re-read on every Update, so changed scale or position settings take effect
            // on the next snapshot without recreating the cluster.
            _cachedGaugeWidth = HudLayoutService.GaugeWidthPixels(_settings.HudGaugeScale);
            _cachedCenterX = HudLayoutService.PixelX(_settings.HudGaugeX);
            _cachedCenterY = HudLayoutService.PixelY(_settings.HudGaugeY);

            // Example: if the engine is off when the cluster appears, a sweep starts at once; when
            // the engine later turns on, the false-to-true edge starts a second sweep.
            if (!_wasVisible || (!_wasEngineOn && _engineOn))
                _startupSweepStart = _cachedGameTime;

            _wasVisible = true;
            _wasEngineOn = _engineOn;
            // Set last, after every other field for this snapshot has been written.
            _visible = true;
        }

        /// <summary>
        /// Also clears _wasVisible, so the next Update that shows the cluster restarts the sweep.
        /// </summary>
        public void Hide()
        {
            _visible = false;
            _wasVisible = false;
        }

        /// <summary>
        /// Blocking hides at once. Unblocking shows nothing by itself; the next qualifying Update
        /// sets _visible again.
        /// </summary>
        public void SetFrontendBlocked(bool isBlocked)
        {
            _frontendBlocked = isBlocked;
            if (isBlocked)
                Hide();
        }

        /// <summary>
        /// Unsubscribes the handler the constructor added. An Update after this still sets the
        /// fields, but nothing draws them.
        /// </summary>
        public void Shutdown()
        {
            _visible = false;

            Game.RawFrameRender -= OnRawFrameRender;
        }

        private void OnRawFrameRender(object sender, GraphicsEventArgs args)
        {
            // The frontend flag is tested here as well, because Update does not check it and may
            // set _visible again while blocked.
            if (!_visible || _frontendBlocked || args == null || args.Graphics == null)
                return;

            try
            {
                DrawCluster(args.Graphics);
            }
            catch
            {
                // Never let rendering break the game.
            }
        }

        private void DrawCluster(Rage.Graphics graphics)
        {
            // Eases toward the latest reading once per drawn frame. With a target speed of 100 and
            // a display of 0, the display reads 18, then 32.76, then about 44.9. Fuel and engine
            // health use 0.07, so they settle over more frames. The rate is per frame, not per
            // unit of time.
            _displaySpeed = Lerp(_displaySpeed, _speed, 0.18f);
            _displayRpmRatio = Lerp(_displayRpmRatio, _rpmRatio, 0.16f);
            _displayFuelRatio = Lerp(_displayFuelRatio, _fuelRatio, 0.07f);
            _displayEngineHealthRatio = Lerp(_displayEngineHealthRatio, _engineHealthRatio, 0.07f);

            // Example: a cached width of 400 gives a width of 440 and a radius of 99, which puts
            // the dial centres 91.08 pixels left and right of the centre point. A width of zero or
            // less draws nothing.
            float width = _cachedGaugeWidth * 1.1f;
            if (width <= 0.0f)
                return;

            float radius = width * 0.225f;
            float centerX = _cachedCenterX;
            float centerY = _cachedCenterY;
            float left = centerX - radius * 0.92f;
            float right = centerX + radius * 0.92f;

            // Drawn in painter's order: backdrop, dial bodies, scales and needles, then bridge and
            // indicators, each over what came before.
            DrawClusterBackdrop(graphics, centerX, centerY, radius);
            DrawGaugeBody(graphics, new Vector2(left, centerY), radius);
            DrawGaugeBody(graphics, new Vector2(right, centerY), radius);

            // One sweep value drives both needles so they rise and fall together. A negative value
            // means the needles show live data.
            float sweep = GetStartupSweep();
            DrawTachometer(graphics, new Vector2(left, centerY), radius, sweep);
            DrawSpeedometer(graphics, new Vector2(right, centerY), radius, sweep);
            DrawCenterBridge(graphics, centerX, centerY, radius);
            DrawIndicatorRow(graphics, centerX, centerY - radius * 0.94f, radius);
        }

        private static void DrawClusterBackdrop(Rage.Graphics graphics, float centerX, float centerY, float radius)
        {
            // Three stacked rectangles: a translucent shadow, the dark frame, and a lighter panel
            // inset by 3% of the radius on each side. With a radius of 99, the outer box is about
            // 406 by 233 pixels.
            RectangleF outer = new RectangleF(centerX - radius * 2.05f, centerY - radius * 1.10f, radius * 4.10f, radius * 2.35f);
            graphics.DrawRectangle(outer, Color.FromArgb(120, 0, 0, 0));
            RectangleF frame = new RectangleF(centerX - radius * 2.0f, centerY - radius * 1.13f, radius * 4.0f, radius * 2.28f);
            graphics.DrawRectangle(frame, Color.FromArgb(235, 15, 18, 24));
            RectangleF inner = new RectangleF(frame.X + radius * 0.03f, frame.Y + radius * 0.03f, frame.Width - radius * 0.06f, frame.Height - radius * 0.06f);
            graphics.DrawRectangle(inner, Color.FromArgb(255, 48, 54, 64));
        }

        /// <summary>
        /// Builds a dial face from filled circles drawn largest first, so each smaller circle
        /// covers the middle of the last and leaves a ring. The shadow circle is shifted down and
        /// right by a few percent of the radius.
        /// </summary>
        private static void DrawGaugeBody(Rage.Graphics graphics, Vector2 center, float radius)
        {
            // Shadow
            graphics.DrawFilledCircle(new Vector2(center.X + radius * 0.035f, center.Y + radius * 0.05f), radius * 1.065f, Color.FromArgb(155, 0, 0, 0));

            // Metal bezel layers
            graphics.DrawFilledCircle(center, radius * 1.055f, Color.FromArgb(255, 14, 17, 22));
            graphics.DrawFilledCircle(center, radius * 1.018f, Color.FromArgb(255, 190, 198, 208));
            graphics.DrawFilledCircle(center, radius * 0.985f, Color.FromArgb(255, 52, 59, 68));
            graphics.DrawFilledCircle(center, radius * 0.958f, Color.FromArgb(255, 7, 10, 15));
            // The outline rings come after the fills so they stay visible over the black face.
            graphics.DrawCircle(center, radius * 0.925f, Color.FromArgb(240, 230, 236, 242));
            graphics.DrawCircle(center, radius * 0.895f, Color.FromArgb(170, 82, 94, 110));

            DrawGlassHighlight(graphics, center, radius);
        }

        /// <summary>
        /// Five parallel diagonal lines across the upper face, each 5.5% of the radius lower than
        /// the last and fainter, with alpha 26, 22, 18, 14 and 10.
        /// </summary>
        private static void DrawGlassHighlight(Rage.Graphics graphics, Vector2 center, float radius)
        {
            for (int index = 0; index < 5; index += 1)
            {
                float highlightY = center.Y - radius * (0.68f - index * 0.055f);
                graphics.DrawLine(new Vector2(center.X - radius * 0.42f, highlightY), new Vector2(center.X + radius * 0.30f, highlightY + radius * 0.10f), Color.FromArgb(26 - index * 4, 255, 255, 255));
            }
        }

        private void DrawTachometer(Rage.Graphics graphics, Vector2 center, float radius, float sweep)
        {
            // Angles are in degrees, so 140 to 400 is a 260-degree scale passing over the top.
            // Green ends at ratio (310-140)/260, about 0.65, and yellow at (347-140)/260, about
            // 0.80.
            DrawThickArc(graphics, center, radius * 0.70f, 140.0f, 310.0f, Color.FromArgb(255, 50, 205, 80), 4);
            DrawThickArc(graphics, center, radius * 0.70f, 310.0f, 347.0f, Color.FromArgb(255, 245, 205, 45), 4);
            DrawThickArc(graphics, center, radius * 0.70f, 347.0f, 400.0f, Color.FromArgb(255, 255, 65, 45), 4);

            // 40 ticks with every fifth one major gives nine labelled marks, 0 to 8; index 5 sits
            // at ratio 0.125 and is labelled 1.
            DrawTicks(graphics, center, radius, 140.0f, 400.0f, 40, 5, 8);
            DrawCenteredText(graphics, "RPM x1000", "Arial", radius * 0.105f, center.X, center.Y + radius * 0.25f, Color.FromArgb(255, 225, 232, 240));

            RectangleF rpmPanel = new RectangleF(center.X - radius * 0.50f, center.Y + radius * 0.39f, radius * 1.00f, radius * 0.31f);
            // The readout uses the raw ratio, not the smoothed one, so it jumps while the needle
            // eases; a ratio of 0.45 prints 3.6.
            DrawDigitalPanel(graphics, rpmPanel, "RPM", (_rpmRatio * 8.0f).ToString("0.0"), Color.FromArgb(255, 90, 205, 255), radius, false);

            // The needle follows the sweep while one runs and the smoothed ratio otherwise. A
            // ratio of 0.5 gives 270 degrees, straight up.
            float activeRatio = sweep >= 0.0f ? sweep : _displayRpmRatio;
            DrawNeedle(graphics, center, radius * 0.63f, 140.0f + 260.0f * activeRatio, Color.FromArgb(255, 250, 48, 34), radius);
        }

        private void DrawSpeedometer(Rage.Graphics graphics, Vector2 center, float radius, float sweep)
        {
            // Both scales keep 20 units per major mark: 220 over 11 marks for KMH, and 140 over 7
            // for any other unit.
            bool kph = string.Equals(_speedUnit, "KMH", StringComparison.OrdinalIgnoreCase);
            float maximum = kph ? 220.0f : 140.0f;
            int majorCount = kph ? 11 : 7;

            // Band edges at 306.4 and 348 degrees are ratios 0.64 and 0.80, which is about 90 and
            // 112 on the mile scale, or 141 and 176 on the kilometre scale.
            DrawThickArc(graphics, center, radius * 0.70f, 140.0f, 306.4f, Color.FromArgb(255, 55, 165, 255), 4);
            DrawThickArc(graphics, center, radius * 0.70f, 306.4f, 348.0f, Color.FromArgb(255, 245, 195, 35), 4);
            DrawThickArc(graphics, center, radius * 0.70f, 348.0f, 400.0f, Color.FromArgb(255, 250, 58, 42), 4);

            DrawSpeedTicks(graphics, center, radius, 140.0f, 400.0f, maximum, majorCount);
            DrawCenteredText(graphics, _speedUnit, "Arial Black", radius * 0.135f, center.X, center.Y - radius * 0.63f, Color.FromArgb(255, 236, 242, 248));
            // Turns red only when the snapshot is over the limit and speed alerts are enabled, the
            // two conditions Update combined into _speedAlert.
            DrawCenteredText(graphics, "LIMIT " + _speedLimit, "Arial", radius * 0.090f, center.X, center.Y - radius * 0.42f, _speedAlert ? Color.FromArgb(255, 255, 90, 75) : Color.FromArgb(255, 160, 210, 255));

            RectangleF speedDisplay = new RectangleF(center.X - radius * 0.54f, center.Y + radius * 0.375f, radius * 1.08f, radius * 0.345f);
            // The digits show the raw speed while the needle uses the smoothed one, so the number
            // leads the needle.
            DrawDigitalPanel(
                graphics,
                speedDisplay,
                _speedUnit,
                _speed.ToString(),
                _speedAlert ? Color.FromArgb(255, 255, 85, 70) : Color.FromArgb(255, 220, 242, 255),
                radius,
                true);

            // Placed from the speed panel's given rectangle, not from the larger size
            // DrawDigitalPanel may draw it at.
            DrawOdometerPanel(graphics, speedDisplay, radius);

            // Speeds past the scale maximum pin the needle at the end: 180 on the mile scale
            // clamps to ratio 1, which is 400 degrees.
            float speedRatio = Clamp01(_displaySpeed / maximum);
            float needleRatio = sweep >= 0.0f ? sweep : speedRatio;
            DrawNeedle(graphics, center, radius * 0.65f, 140.0f + 260.0f * needleRatio, _speedAlert ? Color.FromArgb(255, 255, 38, 28) : Color.FromArgb(255, 245, 50, 36), radius);
        }

        private void DrawOdometerPanel(Rage.Graphics graphics, RectangleF speedDisplay, float radius)
        {
            // The gap is at least 6 pixels, so small layouts keep the odometer apart from the
            // speed panel.
            float gap = Math.Max(6.0f, radius * 0.055f);
            RectangleF odometer = new RectangleF(speedDisplay.X, speedDisplay.Bottom + gap, speedDisplay.Width, radius * 0.20f);
            graphics.DrawRectangle(new RectangleF(odometer.X - 2.0f, odometer.Y - 2.0f, odometer.Width + 4.0f, odometer.Height + 4.0f), Color.FromArgb(245, 55, 62, 72));
            graphics.DrawRectangle(odometer, Color.FromArgb(250, 4, 7, 11));
            // Fixed-width formats keep the text from shifting: 1234.56 prints as 001234.6, and a
            // trip of 7.26 prints as 0007.3.
            string text = "ODO " + _odometerDistance.ToString("000000.0") + "   TRIP " + _tripDistance.ToString("0000.0");
            DrawCenteredText(graphics, text, "Arial", radius * 0.075f, odometer.X + odometer.Width * 0.5f, odometer.Y + odometer.Height * 0.27f, Color.FromArgb(255, 170, 215, 248));
        }

        private void DrawCenterBridge(Rage.Graphics graphics, float centerX, float centerY, float radius)
        {
            // The bridge starts 0.55 of the radius below the centre line. Its border rectangle is
            // drawn 3 pixels larger first, so the dark panel on top leaves a frame.
            float bridgeY = centerY + radius * 0.55f;
            RectangleF bridge = new RectangleF(centerX - radius * 0.49f, bridgeY, radius * 0.98f, radius * 0.58f);
            graphics.DrawRectangle(new RectangleF(bridge.X - 3.0f, bridge.Y - 3.0f, bridge.Width + 6.0f, bridge.Height + 6.0f), Color.FromArgb(245, 58, 65, 75));
            graphics.DrawRectangle(bridge, Color.FromArgb(250, 5, 8, 13));

            DrawFuelGauge(graphics, centerX, bridge.Y + radius * 0.15f, radius);

            string gearText;
            // Precedence: engine off always shows P. Otherwise a negative gear shows R, and a
            // positive gear shows D plus its number, so 3 gives D3. Gear 0 shows D1 above a speed
            // of 1, else N.
            if (!_engineOn)
                gearText = "P";
            else if (_currentGear < 0)
                gearText = "R";
            else if (_currentGear > 0)
                gearText = "D" + _currentGear;
            else if (_speed > 1)
                gearText = "D1";
            else
                gearText = "N";

            // Range is the raw fuel ratio times a fixed full-tank figure; half a tank shows 155 MI
            // or 250 KM.
            float rangeMaximum = string.Equals(_speedUnit, "KMH", StringComparison.OrdinalIgnoreCase) ? 500.0f : 310.0f;
            int range = (int)Math.Round(_fuelRatio * rangeMaximum);
            // Grey with the engine off, red when smoothed engine health is below 0.35, green
            // otherwise.
            Color gearColor = !_engineOn ? Color.FromArgb(255, 125, 132, 142) : (_displayEngineHealthRatio < 0.35f ? Color.FromArgb(255, 255, 70, 55) : Color.FromArgb(255, 80, 225, 105));
            DrawCenteredText(graphics, "GEAR " + gearText + "   " + (_engineOn ? "ENGINE ON" : "ENGINE OFF"), "Arial Black", radius * 0.082f, centerX, bridge.Y + radius * 0.31f, gearColor);
            // The percentage uses the raw ratio while the fuel needle uses the smoothed one; 0.456
            // prints 46%.
            DrawCenteredText(graphics, "FUEL " + ((int)Math.Round(_fuelRatio * 100.0f)) + "%   RANGE " + range + " " + (string.Equals(_speedUnit, "KMH", StringComparison.OrdinalIgnoreCase) ? "KM" : "MI"), "Arial", radius * 0.072f, centerX, bridge.Y + radius * 0.43f, Color.FromArgb(255, 185, 220, 245));
            DrawCenteredText(graphics, "IXRILOR", "Arial Black", radius * 0.112f, centerX, bridge.Bottom + radius * 0.03f, Color.FromArgb(255, 235, 240, 247));
        }

        /// <summary>
        /// A half dial opening upward: 180 degrees points left at E, and 360 points right at F,
        /// passing over the top. Five ticks mark the quarters.
        /// </summary>
        private void DrawFuelGauge(Rage.Graphics graphics, float centerX, float centerY, float radius)
        {
            DrawThickArc(graphics, new Vector2(centerX, centerY), radius * 0.27f, 180.0f, 360.0f, Color.FromArgb(255, 105, 118, 132), 3);
            for (int index = 0; index <= 4; index += 1)
            {
                float ratio = index / 4.0f;
                float angle = 180.0f + 180.0f * ratio;
                graphics.DrawLine(PointOnCircle(new Vector2(centerX, centerY), radius * 0.22f, angle), PointOnCircle(new Vector2(centerX, centerY), radius * 0.30f, angle), Color.FromArgb(255, 225, 232, 240));
            }

            DrawCenteredText(graphics, "E", "Arial Black", radius * 0.065f, centerX - radius * 0.34f, centerY - radius * 0.03f, Color.White);
            DrawCenteredText(graphics, "F", "Arial Black", radius * 0.065f, centerX + radius * 0.34f, centerY - radius * 0.03f, Color.White);

            // Driven by the smoothed ratio. The needle turns red below 10% and LOW FUEL appears
            // below 15%, so between those two the needle is yellow with the warning shown.
            float fuelAngle = 180.0f + 180.0f * _displayFuelRatio;
            Color fuelColor = _displayFuelRatio < 0.10f ? Color.FromArgb(255, 255, 55, 40) : Color.FromArgb(255, 245, 210, 55);
            DrawNeedle(graphics, new Vector2(centerX, centerY), radius * 0.23f, fuelAngle, fuelColor, radius * 0.45f);

            if (_displayFuelRatio < 0.15f)
                DrawCenteredText(graphics, "LOW FUEL", "Arial Black", radius * 0.070f, centerX, centerY + radius * 0.07f, Color.FromArgb(255, 255, 75, 55));
        }

        /// <summary>
        /// Left arrow, high beam and right arrow sit in a row above the dials, 0.32 of the radius
        /// apart.
        /// </summary>
        private void DrawIndicatorRow(Rage.Graphics graphics, float centerX, float y, float radius)
        {
            float spacing = radius * 0.32f;

            DrawIndicator(graphics, centerX - spacing, y, "◄", _leftIndicator, Color.FromArgb(255, 80, 235, 95), radius);
            DrawIndicator(graphics, centerX, y, "HB", _highBeams, Color.FromArgb(255, 80, 155, 255), radius);
            DrawIndicator(graphics, centerX + spacing, y, "►", _rightIndicator, Color.FromArgb(255, 80, 235, 95), radius);
        }

        /// <summary>
        /// An inactive lamp is drawn in a fixed dim grey rather than left out, so the row keeps its
        /// shape.
        /// </summary>
        private static void DrawIndicator(Rage.Graphics graphics, float x, float y, string label, bool active, Color activeColor, float radius)
        {
            Color color = active ? activeColor : Color.FromArgb(255, 62, 68, 77);
            graphics.DrawFilledCircle(new Vector2(x, y), radius * 0.085f, Color.FromArgb(245, 6, 9, 13));
            graphics.DrawCircle(new Vector2(x, y), radius * 0.085f, color);
            DrawCenteredText(graphics, label, "Arial Black", radius * 0.060f, x, y - radius * 0.038f, color);
        }

        private float GetStartupSweep()
        {
            // The start is read once and before the time. Update writes the time first, so the
            // time read after a start is never earlier than that start.
            uint start = _startupSweepStart;
            // A start of 0 means no sweep, so a sweep begun while the game time reads 0 never
            // runs.
            if (start == 0)
                return -1.0f;

            // Unsigned difference, and never negative because of the write order described above.
            // Once 1500 ms have passed, the start is cleared so later calls return at once.
            uint elapsed = _cachedGameTime - start;
            if (elapsed >= 1500)
            {
                _startupSweepStart = 0;
                return -1.0f;
            }

            // The first 45% (675 ms) raises the needles from 0 to 1 with an eased curve, and the
            // next 35% (525 ms) brings them back to 0. For example, 300 ms gives a time of 0.2, an
            // input of 0.444 and a value of about 0.42. From 1200 ms to the 1500 ms cutoff, live
            // values show while the start is still kept.
            float time = elapsed / 1500.0f;
            if (time < 0.45f)
                return SmoothStep(time / 0.45f);

            if (time < 0.80f)
                return 1.0f - SmoothStep((time - 0.45f) / 0.35f);

            return -1.0f;
        }

        /// <summary>
        /// Draws tickCount+1 marks so both ends of the scale get one. Major marks are longer and
        /// thicker, and carry the label ratio times maximumLabel, rounded.
        /// </summary>
        private static void DrawTicks(Rage.Graphics graphics, Vector2 center, float radius, float startAngle, float endAngle, int tickCount, int minorPerMajor, int maximumLabel)
        {
            for (int index = 0; index <= tickCount; index += 1)
            {
                bool major = index % minorPerMajor == 0;
                float ratio = (float)index / tickCount;
                float angle = startAngle + (endAngle - startAngle) * ratio;
                float innerRadius = radius * (major ? 0.72f : 0.79f);
                float outerRadius = radius * 0.88f;
                DrawThickLine(graphics, PointOnCircle(center, innerRadius, angle), PointOnCircle(center, outerRadius, angle), major ? Color.White : Color.FromArgb(215, 198, 205, 216), major ? 3 : 1);

                if (major)
                {
                    int value = (int)Math.Round(ratio * maximumLabel);
                    Vector2 label = PointOnCircle(center, radius * 0.58f, angle);
                    DrawCenteredText(graphics, value.ToString(), "Arial Black", radius * 0.118f, label.X, label.Y - radius * 0.055f, Color.FromArgb(255, 238, 242, 247));
                }
            }
        }

        /// <summary>
        /// Same layout as DrawTicks, but the tick count comes from the number of majors, with five
        /// steps each; 7 majors give 35 steps and labels 0, 20 and so on up to 140.
        /// </summary>
        private static void DrawSpeedTicks(Rage.Graphics graphics, Vector2 center, float radius, float startAngle, float endAngle, float maximum, int majorCount)
        {
            int minorPerMajor = 5;
            int tickCount = majorCount * minorPerMajor;
            for (int index = 0; index <= tickCount; index += 1)
            {
                bool major = index % minorPerMajor == 0;
                float ratio = (float)index / tickCount;
                float angle = startAngle + (endAngle - startAngle) * ratio;
                float innerRadius = radius * (major ? 0.72f : 0.79f);
                float outerRadius = radius * 0.88f;
                DrawThickLine(graphics, PointOnCircle(center, innerRadius, angle), PointOnCircle(center, outerRadius, angle), major ? Color.White : Color.FromArgb(215, 198, 205, 216), major ? 3 : 1);

                if (major)
                {
                    int value = (int)Math.Round(ratio * maximum);
                    Vector2 label = PointOnCircle(center, radius * 0.58f, angle);
                    DrawCenteredText(graphics, value.ToString(), "Arial Black", radius * 0.106f, label.X, label.Y - radius * 0.050f, Color.FromArgb(255, 238, 242, 247));
                }
            }
        }

        /// <summary>
        /// Picks a font size from the value's length, then grows the panel around its centre to fit
        /// the measured text plus padding, so the given rectangle acts as a minimum size.
        /// </summary>
        private static void DrawDigitalPanel(Rage.Graphics graphics, RectangleF rectangle, string label, string value, Color valueColor, float radius, bool prominent)
        {
            float valueFontSize;
            if (prominent)
            {
                // Prominent panels shrink longer numbers: two characters at 0.315 of the radius,
                // three at 0.275, and more at 0.235.
                if (value.Length <= 2)
                    valueFontSize = radius * 0.315f;
                else if (value.Length == 3)
                    valueFontSize = radius * 0.275f;
                else
                    valueFontSize = radius * 0.235f;
            }
            else
            {
                valueFontSize = value.Length <= 3 ? radius * 0.255f : radius * 0.225f;
            }

            SizeF valueSize = Rage.Graphics.MeasureText(value, "Arial Black", valueFontSize);
            float panelPadding = radius * 0.20f;
            float labelGap = radius * 0.10f;
            float panelWidth = Math.Max(rectangle.Width, valueSize.Width + panelPadding);
            // The height fits the value, the label gap and 0.11 of the radius for the label line.
            float panelHeight = Math.Max(rectangle.Height, valueSize.Height + labelGap + radius * 0.11f);
            float centerX = rectangle.X + rectangle.Width * 0.5f;
            float centerY = rectangle.Y + rectangle.Height * 0.5f;
            RectangleF display = new RectangleF(centerX - panelWidth * 0.5f, centerY - panelHeight * 0.5f, panelWidth, panelHeight);

            graphics.DrawRectangle(new RectangleF(display.X - 3.0f, display.Y - 3.0f, display.Width + 6.0f, display.Height + 6.0f), Color.FromArgb(245, 58, 66, 77));
            graphics.DrawRectangle(display, Color.FromArgb(250, 3, 7, 11));
            DrawCenteredText(graphics, label, "Arial", radius * 0.070f, display.X + display.Width * 0.5f, display.Y + radius * 0.02f, Color.FromArgb(255, 135, 175, 205));

            float valueCenterX = display.X + display.Width * 0.5f;
            float valueY = display.Y + radius * 0.095f;

            // Prominent values get a faint copy, 4% larger at alpha 95, under the real text as a
            // glow.
            if (prominent)
                DrawCenteredText(graphics, value, "Arial Black", valueFontSize * 1.04f, valueCenterX, valueY, Color.FromArgb(95, valueColor.R, valueColor.G, valueColor.B));

            DrawCenteredText(graphics, value, "Arial Black", valueFontSize, valueCenterX, valueY, valueColor);
        }

        /// <summary>
        /// Runs from a short tail on the opposite side (18% of the length) to the tip. It draws an
        /// offset dark shadow, then a light 7-pixel underlay, then the 5-pixel coloured line, which
        /// leaves a light edge on each side. The hub radius is at least 7 pixels.
        /// </summary>
        private static void DrawNeedle(Rage.Graphics graphics, Vector2 center, float length, float angle, Color color, float referenceRadius)
        {
            Vector2 tip = PointOnCircle(center, length, angle);
            Vector2 tail = PointOnCircle(center, length * 0.18f, angle + 180.0f);
            DrawThickLine(graphics, new Vector2(tail.X + 2.0f, tail.Y + 3.0f), new Vector2(tip.X + 2.0f, tip.Y + 3.0f), Color.FromArgb(190, 0, 0, 0), 7);
            DrawThickLine(graphics, tail, tip, Color.FromArgb(255, 255, 220, 210), 7);
            DrawThickLine(graphics, tail, tip, color, 5);

            float hubRadius = Math.Max(7.0f, referenceRadius * 0.07f);
            graphics.DrawFilledCircle(center, hubRadius, Color.FromArgb(255, 28, 33, 40));
            graphics.DrawFilledCircle(center, hubRadius * 0.58f, Color.FromArgb(255, 155, 166, 180));
            graphics.DrawCircle(center, hubRadius, Color.FromArgb(255, 225, 230, 236));
        }

        /// <summary>
        /// Builds the thick arc from concentric one-pixel arcs; thickness 4 at radius 70 draws
        /// radii 68, 69, 70 and 71.
        /// </summary>
        private static void DrawThickArc(Rage.Graphics graphics, Vector2 center, float radius, float startAngle, float endAngle, Color color, int thickness)
        {
            for (int offset = 0; offset < thickness; offset += 1)
            {
                float adjustedRadius = radius + offset - thickness / 2.0f;
                DrawArc(graphics, center, adjustedRadius, startAngle, endAngle, color);
            }
        }

        private static void DrawArc(Rage.Graphics graphics, Vector2 center, float radius, float startAngle, float endAngle, Color color)
        {
            // About one segment per 2 degrees, with at least 16; a 170-degree arc gets 85 segments
            // and a 37-degree arc gets 18.
            int steps = Math.Max(16, (int)(Math.Abs(endAngle - startAngle) / 2.0f));
            Vector2 previous = PointOnCircle(center, radius, startAngle);
            for (int index = 1; index <= steps; index += 1)
            {
                float ratio = (float)index / steps;
                Vector2 next = PointOnCircle(center, radius, startAngle + (endAngle - startAngle) * ratio);
                graphics.DrawLine(previous, next, color);
                previous = next;
            }
        }

        /// <summary>
        /// Draws parallel one-pixel lines offset along the unit normal; thickness 5 gives offsets
        /// -2 to 2. A zero-length line returns before the normal would divide by zero.
        /// </summary>
        private static void DrawThickLine(Rage.Graphics graphics, Vector2 start, Vector2 end, Color color, int thickness)
        {
            float dx = end.X - start.X;
            float dy = end.Y - start.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.001f)
                return;

            float normalX = -dy / length;
            float normalY = dx / length;
            float half = (thickness - 1) * 0.5f;
            for (int offset = 0; offset < thickness; offset += 1)
            {
                float distance = offset - half;
                graphics.DrawLine(new Vector2(start.X + normalX * distance, start.Y + normalY * distance), new Vector2(end.X + normalX * distance, end.Y + normalY * distance), color);
            }
        }

        /// <summary>
        /// Centres only horizontally. y is the text's top edge, so callers shift y upward a little
        /// to centre labels by eye.
        /// </summary>
        private static void DrawCenteredText(Rage.Graphics graphics, string text, string font, float fontSize, float centerX, float y, Color color)
        {
            SizeF size = Rage.Graphics.MeasureText(text, font, fontSize);
            graphics.DrawText(text, font, fontSize, new PointF(centerX - size.Width * 0.5f, y), color);
        }

        /// <summary>
        /// Degrees are measured from the positive X axis; with screen Y growing downward, angles
        /// increase clockwise and 270 degrees points straight up.
        /// </summary>
        private static Vector2 PointOnCircle(Vector2 center, float radius, float degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            return new Vector2(center.X + (float)Math.Cos(radians) * radius, center.Y + (float)Math.Sin(radians) * radius);
        }

        /// <summary>
        /// Cubic ease 3v²−2v³ on a clamped input: 0.5 maps to 0.5, and 0.25 to about 0.16.
        /// </summary>
        private static float SmoothStep(float value)
        {
            value = Clamp01(value);
            return value * value * (3.0f - 2.0f * value);
        }

        private static float Lerp(float current, float target, float amount)
        {
            return current + (target - current) * Clamp01(amount);
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0.0f)
                return 0.0f;
            if (value > 1.0f)
                return 1.0f;
            return value;
        }
    }
}
