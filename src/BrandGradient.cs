using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace OblaVan
{
    // Zeichnet das waagerecht kachelbare "Aurora"-Band hinter dem Produktnamen der Technikerleiste.
    internal static class BrandGradient
    {
        private static readonly Color Brand = Color.FromArgb(253, 166, 27);

        // offset verschiebt das Band (Animation); fromX/midX/toX sind die Farbpunkte des Verlaufs:
        // Markenfarbe, heller Glanz in der Mitte, Markenfarbe. startShade/midShade/endShade hellen
        // diese Farben auf (+) oder dunkeln sie ab (-),
        // glowShade färbt den unteren Rand ein; alpha ist die Deckkraft des ganzen Bildes.
        public static Image Gradient(int width, int height, int offset, int startShade, int glowShade, int fromX, int midShade, int midX, int toX, int endShade, float alpha)
        {
            int w = Math.Max(1, width), h = Math.Max(1, height);
            int alphaByte = Math.Max(0, Math.Min(255, (int)Math.Round(alpha * 255)));
            Bitmap image = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.Transparent);
                int left = Math.Min(fromX, toX), right = Math.Max(fromX, toX);
                if (right <= left) right = left + 1;
                float mid = Math.Max(0f, Math.Min(1f, (midX - left) / (float)(right - left)));
                int period = right - left;
                int start = ((offset % period) + period) % period - period;
                for (int x = start + left; x < w; x += period)
                {
                    Rectangle band = new Rectangle(x, 0, period, h);
                    using (LinearGradientBrush brush = new LinearGradientBrush(band, Color.Black, Color.Black, LinearGradientMode.Horizontal))
                    {
                        ColorBlend blend = new ColorBlend();
                        blend.Colors = new Color[] { Shade(Brand, startShade, alphaByte), Shade(Color.White, midShade, alphaByte), Shade(Brand, endShade, alphaByte) };
                        blend.Positions = new float[] { 0f, Math.Max(0.01f, Math.Min(0.99f, mid)), 1f };
                        brush.InterpolationColors = blend;
                        g.FillRectangle(brush, band);
                    }
                }
                using (LinearGradientBrush glow = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(0, Brand), Shade(Brand, glowShade, alphaByte / 2), LinearGradientMode.Vertical))
                    g.FillRectangle(glow, 0, 0, w, h);
            }
            return image;
        }

        private static Color Shade(Color color, int shade, int alpha)
        {
            return Color.FromArgb(alpha, Clamp(color.R + shade), Clamp(color.G + shade), Clamp(color.B + shade));
        }

        private static int Clamp(int value) { return Math.Max(0, Math.Min(255, value)); }
    }
}
