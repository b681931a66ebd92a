// Stand-in for RAGE Plugin Hook's Rage.dll (and the game behind it): Rage.Graphics, which draws in
// pixels on the stand-in's frame bitmap during RawFrameRender (System.Drawing, DejaVu fonts).
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

namespace Rage
{
    public sealed class Graphics
    {
        static readonly HashSet<string> Installed = new HashSet<string>();
        static readonly Dictionary<string, Font> Cache = new Dictionary<string, Font>();
        static readonly System.Drawing.Graphics Measurer = System.Drawing.Graphics.FromImage(new Bitmap(1, 1));
        readonly System.Drawing.Graphics _g;

        static Graphics()
        {
            foreach (FontFamily f in new InstalledFontCollection().Families) Installed.Add(f.Name);
        }

        internal Graphics(System.Drawing.Graphics g) { _g = g; }

        public void DrawRectangle(RectangleF rectangle, Color color)
        {
            using (SolidBrush b = new SolidBrush(color)) _g.FillRectangle(b, rectangle);
        }

        public void DrawFilledCircle(Vector2 center, float radius, Color color)
        {
            using (SolidBrush b = new SolidBrush(color)) _g.FillEllipse(b, center.X - radius, center.Y - radius, radius * 2, radius * 2);
        }

        public void DrawCircle(Vector2 center, float radius, Color color)
        {
            using (Pen p = new Pen(color)) _g.DrawEllipse(p, center.X - radius, center.Y - radius, radius * 2, radius * 2);
        }

        public void DrawLine(Vector2 start, Vector2 end, Color color)
        {
            using (Pen p = new Pen(color)) _g.DrawLine(p, start.X, start.Y, end.X, end.Y);
        }

        public void DrawText(string text, string fontName, float fontSize, PointF position, Color color)
        {
            StandIn.ScreenTexts.Add(text);
            using (SolidBrush b = new SolidBrush(color)) _g.DrawString(text ?? "", GetFont(fontName, fontSize), b, position, StringFormat.GenericTypographic);
        }

        public static SizeF MeasureText(string text, string fontName, float fontSize)
        {
            lock (Measurer) return Measurer.MeasureString(text ?? "", GetFont(fontName, fontSize), PointF.Empty, StringFormat.GenericTypographic);
        }

        /// <summary>The named font in pixels, or DejaVu Sans (bold for a "Black"/"Bold" name) when it is missing.</summary>
        internal static Font GetFont(string name, float size)
        {
            name = name ?? "";
            size = size < 1f ? 1f : size;
            string key = name + "|" + size;
            lock (Cache)
            {
                Font font;
                if (Cache.TryGetValue(key, out font)) return font;
                FontStyle style = name.Contains("Black") || name.Contains("Bold") ? FontStyle.Bold : FontStyle.Regular;
                font = Installed.Contains(name) ? new Font(name, size, GraphicsUnit.Pixel) : new Font("DejaVu Sans", size, style, GraphicsUnit.Pixel);
                return Cache[key] = font;
            }
        }
    }
}
