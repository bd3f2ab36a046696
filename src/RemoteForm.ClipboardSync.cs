/*
 * Keeps clipboard text and copied file lists in sync between the two ends of a remote session,
 * forwards viewer keystrokes, and starts file transfers from drag-and-drop and the file and folder
 * dialogs. A timer tick calls PollClipboard, which sends the current text and, on the host, a
 * changed file-drop list. The fields lastClipboardText and lastClipboardFiles hold what was last
 * sent, so unchanged content is not sent again. On the viewer, Ctrl+V either starts a file
 * transfer or pushes the text first, and suppressClipboardPasteKeyUp links the KeyDown and KeyUp
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// clipboardBusy is set before the first await and cleared in finally, so a tick that fires
        /// while a send is pending returns at once, and an exception cannot leave polling blocked.
        /// </summary>
        private async Task PollClipboard() { if (clipboardBusy || !connected || !syncClipboard.Checked || (isHost && !allowControl.Checked)) return; clipboardBusy = true; try { await SendClipboardNow(false); await SendClipboardFilesIfChanged(); } finally { clipboardBusy = false; } }
        private async void remoteClipboardTimer_Tick(object sender, EventArgs e) { await PollClipboard(); }
        private async Task SendClipboardNow(bool force)
        {
            if (!connected || !syncClipboard.Checked || (isHost && !allowControl.Checked)) { return; }
            string text = "";
            try
            {
                // Clipboard access can throw while another process holds it; any failure just
                // skips this round, and the next tick tries again.
                if (!Clipboard.ContainsText()) { return; }
                text = Clipboard.GetText();
            }
            catch { return; }
            // The limit counts UTF-8 bytes, not characters, so text with many multi-byte
            // characters hits it sooner.
            int bytes = Encoding.UTF8.GetByteCount(text);
            if (bytes > MaxClipboardBytes)
            {
                transferStatus.Text = "Zwischenablage nicht übertragen: mehr als 1 MB Text.";
                return;
            }
            // Ctrl+V passes force so the text is resent even when unchanged. lastClipboardText is
            // only set after the size check, so oversized text is reported again on every poll.
            if (!force && text == lastClipboardText) { return; }
            lastClipboardText = text;
            await SendJson(new Dictionary<string, object> { { "type", "clipboard-text" }, { "text", text } });
            transferStatus.Text = "Text-Zwischenablage synchronisiert · " + FormatBytes(bytes);
        }

        private async Task Form_KeyDown(object sender, KeyEventArgs e)
        {
            if (isHost || !connected) return;
            // Vor dem ersten await setzen: danach hat der Aufrufer das Ereignis schon lokal weiterverarbeitet.
            e.Handled = true; e.SuppressKeyPress = true;
            // With files on the clipboard, Ctrl+V becomes a file transfer and no key-down is sent;
            // the flag makes KeyUp swallow the matching V release so the other side never gets an
            // unpaired key-up.
            if (e.Control && e.KeyCode == Keys.V && ClipboardContainsFiles())
            {
                suppressClipboardPasteKeyUp = true;
                await SendClipboardFilesForPaste();
                return;
            }
            if (e.Control && e.KeyCode == Keys.V)
            {
                // The text goes out before the key-down so the paste on the other side uses
                // current content.
                await SendClipboardNow(true);
            }
            await SendKey("key-down", e.KeyValue);
        }

        private async Task Form_KeyUp(object sender, KeyEventArgs e)
        {
            if (!isHost && connected)
            {
                // The flag is cleared here, so only the first V release after a file paste is
                // swallowed.
                if (suppressClipboardPasteKeyUp && e.KeyCode == Keys.V)
                {
                    suppressClipboardPasteKeyUp = false;
                    e.Handled = true; e.SuppressKeyPress = true;
                    return;
                }
                e.Handled = true; e.SuppressKeyPress = true;
                await SendKey("key-up", e.KeyValue);
            }
        }

        private async void Form_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data != null)
            {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) await PrepareAndSend(paths, false, false);
            }
        }

        private async Task SendClipboardFilesIfChanged()
        {
            if (!isHost) { return; }
            StringCollection files;
            try
            {
                if (!System.Windows.Forms.Clipboard.ContainsFileDropList()) { return; }
                files = System.Windows.Forms.Clipboard.GetFileDropList();
            }
            catch { return; }
            string key = ClipboardFileKey(files);
            // lastClipboardFiles is updated before sending, so the same list is not retried even
            // if the transfer fails.
            if (string.IsNullOrWhiteSpace(key) || key == lastClipboardFiles) { return; }
            lastClipboardFiles = key;
            List<string> paths = new List<string>();
            foreach (string item in files) paths.Add(item);
            if (paths.Count == 0) { return; }
            transferStatus.Text = "Dateien aus Strg+C werden in die Gegenstellen-Zwischenablage übertragen …";
            // Unlike the drop and dialog paths, this call passes true as the last argument.
            await PrepareAndSend(paths.ToArray(), false, true);
        }

        private async void PasteReceivedFilesOnTarget()
        {
            try
            {
                // The four keys are sent in press-and-release order to reproduce Ctrl+V on the
                // other side. Being async void, the method must catch its own errors, which end up
                // in the status text.
                await SendKey("key-down", (int)Keys.ControlKey);
                await SendKey("key-down", (int)Keys.V);
                await SendKey("key-up", (int)Keys.V);
                await SendKey("key-up", (int)Keys.ControlKey);
                transferStatus.Text = "Dateien wurden am Ziel-PC eingefügt.";
            }
            catch (Exception ex)
            {
                transferStatus.Text = "Dateien übertragen, Einfügen fehlgeschlagen: " + ex.Message;
            }
        }

        private async Task sendFileButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Title = "Dateien bis insgesamt 20 GB übertragen" })
            {
                // A cancelled dialog sends nothing; a chosen folder is passed as a single path.
                if (dialog.ShowDialog(this) == DialogResult.OK) await PrepareAndSend(dialog.FileNames, false, false);
            }
        }

        private async Task sendFolderButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Ordner bis insgesamt 20 GB übertragen", ShowNewFolderButton = false })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) await PrepareAndSend(new[] { dialog.SelectedPath }, false, false);
            }
        }
    }
}
