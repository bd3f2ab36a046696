using System.Drawing;
using System.Windows.Forms;

namespace OblaVan
{
    // Bestätigungsdialog im Stil der Markenoberfläche: "Bestätigen" liefert DialogResult.Yes,
    // "Abbrechen" oder Schließen DialogResult.No.
    internal sealed class BrandConfirmForm : Form
    {
        private readonly Label titleLabel = new Label();
        private readonly Label textLabel = new Label();
        private readonly Button confirmButton = new Button();
        private readonly Button cancelButton = new Button();

        public BrandConfirmForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 220);
            BackColor = Color.FromArgb(8, 32, 56);
            Font = new Font("Segoe UI", 9f);

            titleLabel.Location = new Point(22, 18);
            titleLabel.Size = new Size(476, 32);
            titleLabel.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(253, 166, 27);

            textLabel.Location = new Point(22, 62);
            textLabel.Size = new Size(476, 90);
            textLabel.ForeColor = Color.FromArgb(238, 244, 248);

            StyleButton(cancelButton, "Abbrechen", new Point(268, 168), Color.FromArgb(16, 52, 80), Color.FromArgb(238, 244, 248));
            StyleButton(confirmButton, "Bestätigen", new Point(388, 168), Color.FromArgb(253, 166, 27), Color.FromArgb(8, 32, 56));
            cancelButton.DialogResult = DialogResult.No;
            confirmButton.DialogResult = DialogResult.Yes;
            AcceptButton = confirmButton;
            CancelButton = cancelButton;

            Controls.Add(titleLabel);
            Controls.Add(textLabel);
            Controls.Add(cancelButton);
            Controls.Add(confirmButton);
        }

        public void Prepare(string title, string text)
        {
            titleLabel.Text = title ?? "";
            textLabel.Text = text ?? "";
        }

        private static void StyleButton(Button button, string text, Point location, Color back, Color fore)
        {
            button.Text = text;
            button.Location = location;
            button.Size = new Size(110, 34);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = back;
            button.ForeColor = fore;
            button.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
        }
    }
}
