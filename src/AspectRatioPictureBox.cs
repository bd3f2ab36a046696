using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OblaVan
{
    /// <summary>
    /// Livebild der Fernwartung: zeichnet das aktuelle Bild so groß wie möglich in die
    /// Fläche ein, ohne das Seitenverhältnis zu verändern. Mauskoordinaten werden über
    /// <see cref="GetFittedImageRectangle"/> auf das Bild umgerechnet.
    /// </summary>
    public class AspectRatioPictureBox : PictureBox
    {
        private bool fastRendering;

        public AspectRatioPictureBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>Schnelle, einfache Skalierung (Modus „Geschwindigkeit“) statt hochwertiger Glättung.</summary>
        public bool FastRendering
        {
            get { return fastRendering; }
            set
            {
                if (fastRendering == value) return;
                fastRendering = value;
                Invalidate();
            }
        }

        /// <summary>Die Fläche, die das Bild mit erhaltenem Seitenverhältnis einnimmt (leer ohne Bild).</summary>
        public Rectangle GetFittedImageRectangle()
        {
            Image image = Image;
            Rectangle area = ClientRectangle;
            if (image == null || area.Width <= 0 || area.Height <= 0) return Rectangle.Empty;
            int imageWidth = image.Width;
            int imageHeight = image.Height;
            if (imageWidth <= 0 || imageHeight <= 0) return Rectangle.Empty;
            double scale = Math.Min(area.Width / (double)imageWidth, area.Height / (double)imageHeight);
            int width = Math.Max(1, (int)Math.Round(imageWidth * scale));
            int height = Math.Max(1, (int)Math.Round(imageHeight * scale));
            return new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Image image = Image;
            Rectangle target = GetFittedImageRectangle();
            if (image == null || target.IsEmpty) return;
            Graphics graphics = pe.Graphics;
            graphics.CompositingMode = CompositingMode.SourceCopy;
            if (fastRendering)
            {
                graphics.InterpolationMode = InterpolationMode.Low;
                graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                graphics.CompositingQuality = CompositingQuality.HighSpeed;
            }
            else
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
            }
            graphics.DrawImage(image, target);
        }
    }
}
