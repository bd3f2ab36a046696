using System.Drawing;
using System.Windows.Forms;

namespace OblaVan
{
    // Textfeld mit grauem Hinweistext, solange es leer ist und keinen Fokus hat
    // (TextBox.PlaceholderText gibt es unter .NET Framework 4.8 nicht).
    internal sealed class PlaceholderTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string placeholderText = "";

        public string PlaceholderText
        {
            get { return placeholderText; }
            set { placeholderText = value ?? ""; Invalidate(); }
        }

        protected override void OnTextChanged(System.EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnGotFocus(System.EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(System.EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_PAINT || TextLength > 0 || Focused || placeholderText.Length == 0 || !IsHandleCreated) return;
            using (Graphics g = CreateGraphics())
                TextRenderer.DrawText(g, placeholderText, Font, new Rectangle(1, 1, ClientSize.Width - 2, ClientSize.Height - 2), SystemColors.GrayText, BackColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
