using System;
using System.Drawing;
using System.Windows.Forms;

namespace JaldeLiaRemoteShared
{
    // DPI-skalierter JALDELIA-Dialog mit Kopfbereich (Titel, Untertitel) und Aktionszeile am unteren Rand.
    internal sealed class ModernMessageDialog : Form
    {
        private static readonly Color Dark = Color.FromArgb(27, 36, 31);
        private static readonly Color Muted = Color.FromArgb(100, 115, 106);
        private static readonly Color Border = Color.FromArgb(216, 225, 219);
        private static readonly Color Green = Color.FromArgb(112, 226, 45);
        private static readonly Color Red = Color.FromArgb(203, 53, 60);
        private const int HeaderHeight = 84;

        private readonly float scale;
        private readonly Label titleLabel;
        private readonly Label subtitleLabel;
        private Button closeButton;

        public ModernMessageDialog(string id, string title, string subtitle, int height, Size size)
        {
            float dpi = 96f;
            try
            {
                using (Graphics graphics = CreateGraphics())
                    dpi = graphics.DpiX;
            }
            catch { }
            scale = Math.Max(1f, dpi / 96f);

            Name = id ?? "";
            Text = title ?? "";
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(244, 247, 245);
            Font = new Font("Segoe UI", 9f);

            Size designed = new Size(ScaleValue(size.Width), ScaleValue(Math.Max(height, size.Height)));
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            int chrome = SystemInformation.CaptionHeight + SystemInformation.FixedFrameBorderSize.Height * 2;
            ClientSize = new Size(Math.Min(designed.Width, Math.Max(320, area.Width - 40)), Math.Min(designed.Height, Math.Max(240, area.Height - chrome - 40)));
            if (ClientSize.Width < designed.Width || ClientSize.Height < designed.Height)
            {
                AutoScroll = true;
                AutoScrollMinSize = new Size(ClientSize.Width < designed.Width ? designed.Width : 0, ClientSize.Height < designed.Height ? designed.Height : 0);
            }

            titleLabel = new Label
            {
                Text = title ?? "",
                Location = new Point(ScaleValue(24), ScaleValue(16)),
                Size = new Size(designed.Width - ScaleValue(96), ScaleValue(36)),
                Font = new Font("Segoe UI", ScaleFloat(15f), FontStyle.Bold),
                ForeColor = Dark,
                AutoEllipsis = true
            };
            subtitleLabel = new Label
            {
                Text = subtitle ?? "",
                Location = new Point(ScaleValue(24), ScaleValue(52)),
                Size = new Size(designed.Width - ScaleValue(96), ScaleValue(24)),
                Font = new Font("Segoe UI", ScaleFloat(9f)),
                ForeColor = Muted,
                AutoEllipsis = true
            };
            Controls.Add(titleLabel);
            Controls.Add(subtitleLabel);
        }

        // Oberkante des Inhaltsbereichs unter Titel und Untertitel.
        public int ActionTop
        {
            get { return ScaleValue(HeaderHeight); }
        }

        public int ScaleValue(int value)
        {
            return (int)Math.Round(value * scale);
        }

        public float ScaleFloat(float value)
        {
            return value * scale;
        }

        // Schließen-Schaltfläche oben rechts; wird nur einmal angelegt.
        public void AddStandardCloseButton()
        {
            if (closeButton != null && !closeButton.IsDisposed)
                return;
            int size = ScaleValue(36);
            closeButton = new Button
            {
                Text = "×",
                Size = new Size(size, size),
                Location = new Point(ClientSize.Width - size - ScaleValue(16), ScaleValue(16)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = BackColor,
                ForeColor = Dark,
                Font = new Font("Segoe UI", ScaleFloat(12f), FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false,
                DialogResult = DialogResult.Cancel,
                AccessibleName = "Schließen"
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 240, 235);
            Controls.Add(closeButton);
            if (CancelButton == null)
                CancelButton = closeButton;
        }

        public Label MakeLabel(string text, Rectangle bounds, float fontSize, bool bold)
        {
            return new Label
            {
                Text = text ?? "",
                Bounds = bounds,
                Font = new Font("Segoe UI", ScaleFloat(fontSize), bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = bold ? Dark : Muted,
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };
        }

        public Button MakePrimary(string text, Rectangle bounds)
        {
            return MakeButton(text, bounds, Green, Dark, Green, Color.FromArgb(142, 238, 81), Color.FromArgb(91, 193, 37));
        }

        public Button MakeSecondary(string text, Rectangle bounds)
        {
            return MakeButton(text, bounds, Color.White, Dark, Border, Color.FromArgb(241, 247, 242), Color.FromArgb(226, 239, 228));
        }

        public Button MakeDanger(string text, Rectangle bounds)
        {
            return MakeButton(text, bounds, Color.White, Red, Red, Color.FromArgb(255, 236, 237), Color.FromArgb(250, 218, 220));
        }

        public Button MakePageAction(string text, Rectangle bounds)
        {
            return MakeButton(text, bounds, Color.FromArgb(232, 240, 235), Dark, Color.FromArgb(232, 240, 235), Color.FromArgb(220, 239, 207), Color.FromArgb(205, 233, 186));
        }

        private Button MakeButton(string text, Rectangle bounds, Color back, Color fore, Color border, Color hover, Color down)
        {
            Button button = new Button
            {
                Text = text ?? "",
                Bounds = bounds,
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", ScaleFloat(9f), FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = hover;
            button.FlatAppearance.MouseDownBackColor = down;
            return button;
        }

        // Schaltflächen des Dialogs liegen immer über den Inhaltsflächen, die sie am unteren Rand berühren.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            foreach (Control control in Controls)
            {
                if (control is Button)
                    control.BringToFront();
            }
        }
    }
}
