using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaVan
{
    /// <summary>
    /// Kleines Bedienfeld über dem Livebild. Es sitzt an einer der neun Positionen
    /// (Ecken, Kanten, Mitte) seines Fensters; ein festgesetztes („gesperrtes“) Bedienfeld
    /// wird nur per Tastenkürzel Alt+Umschalt+Pfeiltaste verschoben.
    /// </summary>
    public sealed class TechnicianOperatorPanel : Panel
    {
        private const int EdgeMargin = 12;
        private readonly Label caption = new Label();
        private Control observedHost;
        private bool locked;

        public TechnicianOperatorPanel(ContentAlignment placement)
        {
            Placement = placement;
            locked = true;
            Size = new Size(260, 34);
            BackColor = Color.FromArgb(32, 43, 37);
            ForeColor = Color.White;
            Padding = new Padding(8, 4, 8, 4);
            caption.Dock = DockStyle.Fill;
            caption.TextAlign = ContentAlignment.MiddleCenter;
            caption.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            Controls.Add(caption);
            UpdateCaption();
        }

        public ContentAlignment Placement { get; private set; }

        public bool Locked
        {
            get { return locked; }
            set
            {
                locked = value;
                UpdateCaption();
            }
        }

        public void MoveTo(ContentAlignment placement)
        {
            Placement = placement;
            UpdateCaption();
            ApplyPlacement();
        }

        public void ApplyPlacement()
        {
            Control host = Parent;
            if (host == null || IsDisposed) return;
            Rectangle area = host.ClientRectangle;
            int left = area.Left + EdgeMargin;
            int center = area.Left + (area.Width - Width) / 2;
            int right = area.Right - Width - EdgeMargin;
            int top = area.Top + EdgeMargin;
            int middle = area.Top + (area.Height - Height) / 2;
            int bottom = area.Bottom - Height - EdgeMargin;
            switch (Placement)
            {
                case ContentAlignment.TopLeft: Location = new Point(left, top); break;
                case ContentAlignment.TopCenter: Location = new Point(center, top); break;
                case ContentAlignment.TopRight: Location = new Point(right, top); break;
                case ContentAlignment.MiddleLeft: Location = new Point(left, middle); break;
                case ContentAlignment.MiddleCenter: Location = new Point(center, middle); break;
                case ContentAlignment.MiddleRight: Location = new Point(right, middle); break;
                case ContentAlignment.BottomLeft: Location = new Point(left, bottom); break;
                case ContentAlignment.BottomCenter: Location = new Point(center, bottom); break;
                default: Location = new Point(right, bottom); break;
            }
            BringToFront();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (observedHost != null) observedHost.Resize -= Host_Resize;
            observedHost = Parent;
            if (observedHost != null) observedHost.Resize += Host_Resize;
            ApplyPlacement();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && observedHost != null)
            {
                observedHost.Resize -= Host_Resize;
                observedHost = null;
            }
            base.Dispose(disposing);
        }

        private void Host_Resize(object sender, EventArgs e)
        {
            ApplyPlacement();
        }

        private void UpdateCaption()
        {
            caption.Text = "Bedienfeld" + (Locked ? " · fest" : "") + " · Alt+Umschalt+Pfeiltaste";
        }
    }
}
