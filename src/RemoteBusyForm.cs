using System.Drawing;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        // Nicht-modaler Hinweis "bitte warten", solange eine Anfrage an den Ziel-PC läuft
        // (gleiche Gestaltung wie CreateConnectionProgressDialog).
        private sealed class RemoteBusyForm : Form
        {
            public RemoteBusyForm(string titleValue, string message)
            {
                Text = titleValue;
                ClientSize = new Size(520, 190);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                ControlBox = false;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                BackColor = ModernBackground;
                Font = new Font("Segoe UI", 9f);
                Controls.Add(ModernDialogTitle(titleValue));
                Controls.Add(new Label
                {
                    Text = message,
                    Location = new Point(22, 70),
                    Size = new Size(476, 50),
                    Font = new Font("Segoe UI", 10f),
                    ForeColor = ModernDark
                });
                Controls.Add(new ProgressBar
                {
                    Location = new Point(22, 138),
                    Size = new Size(476, 18),
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 28
                });
            }
        }
    }
}
