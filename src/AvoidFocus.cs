using System.Windows.Forms;

namespace OblaVan
{
    // Menüeintrag der Technikerleiste: bleibt ein normaler ToolStripButton, meldet aber
    // Tasten als KeyDown, damit Eingabe und Leertaste den Eintrag auslösen, ohne dass
    // ein eigenes Steuerelement den Fokus übernimmt.
    internal sealed class AvoidFocus : ToolStripButton
    {
        public event KeyEventHandler KeyDown;

        protected override bool ProcessDialogKey(Keys keyData)
        {
            KeyEventHandler handler = KeyDown;
            if (handler != null && Enabled)
            {
                KeyEventArgs e = new KeyEventArgs(keyData);
                handler(this, e);
                if (e.Handled) return true;
            }
            return base.ProcessDialogKey(keyData);
        }
    }
}
