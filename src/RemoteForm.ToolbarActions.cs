/*
 * Handles the technician toolbar actions: opening a local log in Notepad, screenshot requests, a
 * screen refresh, quality changes and hiding the client's wallpaper. For the wallpaper, the
 * technician sends "display-wallpaper"; the client applies it in HandleRemoteWallpaperAsync and
 * replies with "display-wallpaper-result", which HandleRemoteWallpaperResult shows on the
 * technician side. All messages go through SendJson as dictionaries keyed by "type".
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private void btnOpenTechnicianConnectionProtocol_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the update diagnostic log while the first tab is selected, and the
                // connection log for any other tab.
                string path = tabTechnicianConnections.SelectedTab == tabTechnicianConnections.TabPages[0] ? UpdateDiagnosticLogPath() : TechnicianConnectionLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Creates an empty UTF-8 file without a byte-order mark, so Notepad always opens
                // an existing file.
                if (!File.Exists(path)) File.WriteAllText(path, "", new UTF8Encoding(false));
                System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                ShowModernMessage("Protokoll konnte nicht geöffnet werden", ex.Message, true);
            }
        }

        private async void TechnicianShowClientScreenshot_Click(object sender, EventArgs e)
        {
            await CaptureAndSend();
        }

        private async void TechnicianSendClientScreenshot_Click(object sender, EventArgs e)
        {
            await CaptureAndSend();
        }

        private async void TechnicianRefreshScreen_Click(object sender, EventArgs e)
        {
            // Only a connected technician who is not the host can request a refresh.
            if (!connected || isHost) return;
            await SendJson(new Dictionary<string, object> { { "type", "refresh-screen" } });
        }

        private async Task SetTechnicianQualityMode(string mode, int preset)
        {
            adaptiveQualityMode = NormalizeQualityMode(mode);
            // When the index really changes, this method only refreshes the menu checks. Applying
            // the preset, saving the settings and sending the request happen here only when that
            // preset was already selected.
            bool changed = qualityPreset.SelectedIndex != preset;
            qualityPreset.SelectedIndex = preset;
            if (changed)
            {
                UpdateTechnicianQualityMenuChecks();
                return;
            }
            ApplyQualityPreset();
            UpdateTechnicianQualityMenuChecks();
            SaveSettings();
            if (connected && !isHost) await SendJson(CreateQualityRequest());
        }

        private async void TechnicianHideWallpaper_CheckedChanged(object sender, EventArgs e)
        {
            // Outside a technician connection the check is reset and nothing is sent.
            if (!connected || isHost)
            {
                technicianHideWallpaper.Checked = false;
                return;
            }

            technicianToolbarState.Text = technicianHideWallpaper.Checked ? "● Desktop-Hintergrund wird ausgeblendet …" : "● Desktop-Hintergrund wird wiederhergestellt …";
            technicianHideWallpaper.Text = technicianHideWallpaper.Checked ? "Client-Hintergrund anzeigen" : "Client-Hintergrund ausblenden";
            // The toolbar text set above stays until HandleRemoteWallpaperResult reports the
            // client's answer.
            await SendJson(new Dictionary<string, object> { { "type", "display-wallpaper" }, { "hidden", technicianHideWallpaper.Checked } });
        }

        private void HandleRemoteWallpaperResult(Dictionary<string, object> message)
        {
            // The reply can arrive off the UI thread, so the call is posted back to the form's
            // thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { HandleRemoteWallpaperResult(message); }));
                return;
            }
            bool ok = BoolValue(message, "ok");
            // The box ends up checked only when the client reports success and hidden.
            technicianHideWallpaper.Checked = ok && BoolValue(message, "hidden");
            technicianToolbarState.Text = ok ? "● " + Get(message, "message") : "● Hintergrund konnte nicht geändert werden";
            if (!ok) ShowModernMessage("Anzeige", Get(message, "message"), true);
        }

        private async void HandleRemoteWallpaperAsync(bool hidden)
        {
            string message;
            // Runs on the client. The reply reports hidden only when the change succeeded, and the
            // same message is shown locally as a support activity.
            bool ok = SetRemoteWallpaperHidden(hidden, out message);
            await SendJson(new Dictionary<string, object>
            {
                { "type", "display-wallpaper-result" },
                { "ok", ok },
                { "hidden", ok && hidden },
                { "message", message }
            });
            ShowSupportActivity(ok ? (hidden ? "Desktop-Hintergrund wurde für die Fernwartung ausgeblendet." : "Desktop-Hintergrund wurde wiederhergestellt.") : message);
        }
    }
}
