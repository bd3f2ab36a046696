/*
 * Reads the two tab-separated connection logs, tracks local and per-target update state, and
 * builds the update dialogs and indicators for the remote form. SetLocalUpdateState stores the
 * current stage, switches to the UI thread and passes it to RefreshLocalUpdateIndicators.
 * RememberManifest stores the latest server versions, and TargetUpdateText, TargetUpdateColor and
 * RefreshTargetUpdateButton compare each target's ClientVersion against them. Diagnostic events go
 * to a log file whose folder depends on the agent and service mode. A pending-completion marker
 * kept beside that log is checked by CompletePendingUpdateLog at the start of InitializeUpdates,
 * which records success once the running version has reached the marker's target.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
namespace OblaVan {
    public sealed partial class RemoteForm : Form {
/// <summary>
/// Builds one entry per connection id by merging its START and ENDE rows. Fields are timestamp,
/// event, id, technician id, technician name, company and seconds, plus an optional computer and
/// Windows user. Rows naming another machine or user are dropped. Rows that leave those fields
/// empty are kept and filled with the current values. Entries keep the order in which each id first
/// appears. Any exception ends reading, and the entries collected so far are still returned.
/// </summary>
private List<SupportConnectionEntry> ReadSupportConnectionLog() {
            List<SupportConnectionEntry> entries = new List<SupportConnectionEntry>();
            Dictionary<string, SupportConnectionEntry> byId = new Dictionary<string, SupportConnectionEntry>(StringComparer.OrdinalIgnoreCase);
            try {
                string path = SupportConnectionLogPath();
                if (!File.Exists(path)) return entries;
                // The share flags let the log be read while another handle still has it open for
                // writing or deletion, and the reader detects a byte-order mark before falling
                // back to UTF-8.
                using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8, true)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        string[] parts = line.Split(new[] { '\t' });
                        DateTime timestamp;
                        // RoundtripKind keeps a trailing "Z" or offset, so UTC stamps stay UTC.
                        // Lines with fewer than seven fields or an unparsable time are skipped.
                        if (parts.Length < 7 || !DateTime.TryParse(parts[0], null, DateTimeStyles.RoundtripKind, out timestamp)) continue;
                        string connectionId = parts[2];
                        if (string.IsNullOrWhiteSpace(connectionId)) continue;
                        string computer = parts.Length > 7 ? parts[7] : "";
                        string windowsUser = parts.Length > 8 ? parts[8] : "";
                        if (!string.IsNullOrWhiteSpace(computer) && !string.Equals(computer, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.IsNullOrWhiteSpace(windowsUser) && !string.Equals(windowsUser, CurrentSupportUserName(), StringComparison.OrdinalIgnoreCase)) continue;
                        SupportConnectionEntry entry;
                        // The dictionary ignores case, so ids that differ only in letter case
                        // merge into one entry.
                        if (!byId.TryGetValue(connectionId, out entry)) {
                            entry = new SupportConnectionEntry { ConnectionId = connectionId, TechnicianId = parts[3], TechnicianName = parts[4], CompanyName = parts[5], ComputerName = string.IsNullOrWhiteSpace(computer) ? Environment.MachineName : computer, WindowsUser = string.IsNullOrWhiteSpace(windowsUser) ? CurrentSupportUserName() : windowsUser };
                            byId[connectionId] = entry;
                            entries.Add(entry);
                        }
                        // Rows whose event is neither START nor ENDE still create the entry, but
                        // they change no times.
                        if (string.Equals(parts[1], "START", StringComparison.OrdinalIgnoreCase)) {
                            entry.StartedUtc = timestamp;
                            entry.Active = true;
                        } else if (string.Equals(parts[1], "ENDE", StringComparison.OrdinalIgnoreCase)) {
                            entry.EndedUtc = timestamp;
                            int seconds;
                            // Unparsable seconds leave the duration at 0.
                            int.TryParse(parts[6], out seconds);
                            entry.DurationSeconds = seconds;
                            entry.Active = false;
                            // For an ENDE row without an earlier START, the start is derived from
                            // the end: an end at 10:05:00 with 300 seconds gives a start of
                            // 10:00:00. A START row read later overwrites this and marks the entry
                            // active again.
                            if (entry.StartedUtc == DateTime.MinValue) entry.StartedUtc = timestamp.AddSeconds(-seconds);
                        }
                    }
                }
            } catch { }
            return entries;
        }
        /// <summary>
        /// Reads the technician log, where each line is one complete session. Nothing is merged, so
        /// every valid line becomes one entry. Any exception returns whatever was added before it,
        /// or an empty list.
        /// </summary>
        private static List<TechnicianConnectionEntry> ReadTechnicianConnectionLog() {
            List<TechnicianConnectionEntry> entries = new List<TechnicianConnectionEntry>();
            try {
                string path = TechnicianConnectionLogPath();
                if (!File.Exists(path)) return entries;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                    string[] parts = line.Split(new[] { '\t' });
                    DateTime start;
                    DateTime end;
                    // Lines need at least 14 fields, and both the start and end timestamps must
                    // parse.
                    if (parts.Length < 14 || !DateTime.TryParse(parts[0], null, DateTimeStyles.RoundtripKind, out start) || !DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out end)) continue;
                    int duration;
                    int shots;
                    // Unparsable duration or screenshot counts become 0.
                    int.TryParse(parts[2], out duration);
                    int.TryParse(parts[10], out shots);
                    // The three flags are true only for the exact text "1".
                    entries.Add(new TechnicianConnectionEntry { StartedUtc = start, EndedUtc = end, DurationSeconds = duration, ClientId = parts[3], Alias = parts[4], ComputerName = parts[5], WindowsUser = parts[6], TechnicianId = parts[7], TechnicianName = parts[8], CompanyName = parts[9], ScreenshotCount = shots, Video = parts[11] == "1", StartScreenshot = parts[12] == "1", EndReason = parts[13] });
                }
            } catch { }
            return entries;
        }

        /// <summary>
        /// The completion check runs in every mode before the early return, so agents and dedicated
        /// or transient sessions still log a finished update. Only other modes attach the Load
        /// handler.
        /// </summary>
        private void InitializeUpdates() {
            CompletePendingUpdateLog();
            if (dedicatedTechnicianSession || transientTechnicianShare || serviceSystemAgent || serviceUserAgent) return;
            Load += RemoteForm_Load;
        }
        /// <summary>
        /// Returns false only for other message types. An update request is always reported as
        /// handled, but it is acted on only by a support-mode host, and it is queued onto the UI
        /// thread.
        /// </summary>
        private bool ProcessUpdateMessage(string type, Dictionary<string, object> message) {
            if (type != "update-request") return false;
            if (!supportMode || !isHost) return true;
            BeginInvoke(new Action(delegate { HandleRemoteUpdateRequest(message); }));
            return true;
        }
        /// <summary>
        /// Shows a non-modal progress window and returns it together with its status label and
        /// list, which the caller fills in and must close. Centering happens after Show, and
        /// Math.Max keeps a dialog larger than its owner aligned with the owner's top-left corner
        /// instead of moving off it.
        /// </summary>
        private Form ShowBulkUpdateProgress(int count, string version, out Label progressText, out ListBox progressList) {
            Form form = ModernDialog("Clients werden aktualisiert", new Size(670, 410));
            form.ControlBox = false;
            form.ShowInTaskbar = false;
            form.Controls.Add(ModernDialogTitle("Update v" + version + " wird verteilt"));
            progressText = new Label { Text = count + " Client(s) werden vorbereitet …", Location = new Point(22, 62), Size = new Size(620, 28), Font = new Font("Segoe UI", 9.0f, FontStyle.Bold), ForeColor = ModernDark };
            form.Controls.Add(progressText);
            progressList = new ListBox { Location = new Point(22, 100), Size = new Size(620, 235), Font = new Font("Segoe UI", 8.5f), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            form.Controls.Add(progressList);
            form.Controls.Add(new Label { Text = "Die Gerätekarten bleiben bis zum Abschluss ruhig. Der tatsächliche Download und Neustart läuft anschließend auf den Ziel-PCs weiter.", Location = new Point(22, 348), Size = new Size(620, 38), ForeColor = ModernMuted });
            IWin32Window owner = ModernDialogOwner();
            form.Show(owner);
            Form ownerForm = owner as Form;
            if (ownerForm != null && !ownerForm.IsDisposed) form.Location = new Point(ownerForm.Left + Math.Max(0, (ownerForm.Width - form.Width) / 2), ownerForm.Top + Math.Max(0, (ownerForm.Height - form.Height) / 2));
            form.BringToFront();
            return form;
        }
        /// <summary>
        /// A null target or null state counts as idle. "failed" is not busy, so a failed target can
        /// be updated again.
        /// </summary>
        private bool TargetUpdateBusy(AvailableTarget target) {
            string state = target == null ? "" : (target.UpdateState ?? "").Trim().ToLowerInvariant();
            return state == "requested" || state == "received" || state == "checking" || state == "downloading" || state == "installing";
        }
        /// <summary>
        /// Both the server version and the client's reported version must be known before an update
        /// is offered.
        /// </summary>
        private bool TargetUpdateAvailable(AvailableTarget target) {
            return target != null && !string.IsNullOrWhiteSpace(latestSupportUpdateVersion) && !string.IsNullOrWhiteSpace(target.ClientVersion) && IsNewerVersion(latestSupportUpdateVersion, target.ClientVersion);
        }
        /// <summary>
        /// The button is hidden when no newer version exists. While busy it stays visible but
        /// disabled and turns amber.
        /// </summary>
        private void RefreshTargetUpdateButton(Button button, AvailableTarget target) {
            if (button == null || button.IsDisposed) return;
            bool available = TargetUpdateAvailable(target);
            bool busy = TargetUpdateBusy(target);
            button.Visible = available;
            button.Enabled = available && !busy;
            button.Text = busy ? "Update läuft …" : "Update ausführen";
            button.BackColor = busy ? Color.FromArgb(255, 196, 66) : ModernGreen;
            button.ForeColor = ModernDark;
        }
        /// <summary>
        /// A pending target counts as complete once its expected version is no longer newer than
        /// its reported version: expected 2.4.0 with client 2.4.0 completes, while client 2.3.9
        /// stays pending. Targets not currently in the list stay pending. Removal waits until the
        /// scan has finished.
        /// </summary>
        private void TrackCompletedRemoteUpdates() {
            if (pendingRemoteUpdateVersions.Count == 0) return;
            List<string> completed = new List<string>();
            foreach (object item in availableTargets.Items) {
                AvailableTarget target = item as AvailableTarget;
                string expected;
                if (target != null && pendingRemoteUpdateVersions.TryGetValue(target.Session, out expected) && !string.IsNullOrWhiteSpace(target.ClientVersion) && !IsNewerVersion(expected, target.ClientVersion)) {
                    WriteUpdateDiagnostic("CLIENT_UPDATE_SUCCESS", "Ziel=" + target.Session + " · Name=" + target.Name + " · installiert=v" + target.ClientVersion);
                    completed.Add(target.Session);
                }
            }
            foreach (string key in completed) pendingRemoteUpdateVersions.Remove(key);
        }
        /// <summary>
        /// Returns true only when the primary button is clicked. Escape or "later" both give false.
        /// </summary>
        private bool ConfirmUpdateInstall(UpdateManifest manifest) {
            using (Form form = ModernDialog("JALDELIA-Update verfügbar", new Size(620, 320))) {
                form.Controls.Add(new Label { Text = "Version " + manifest.version + " ist verfügbar", Location = new Point(24, 20), Size = new Size(570, 32), Font = new Font("Segoe UI", 15.0f, FontStyle.Bold), ForeColor = ModernDark });
                form.Controls.Add(new Label { Text = "Installiert: " + JaldeLiaVersion + "\r\n\r\n" + (string.IsNullOrWhiteSpace(manifest.notes) ? "Das Update kann jetzt sicher über updates.vendor.example geladen werden." : manifest.notes), Location = new Point(24, 66), Size = new Size(570, 150), Font = new Font("Segoe UI", 9.0f), ForeColor = ModernMuted });
                Button later = ModernSecondaryButton("Später", 354, 250, 110); later.DialogResult = DialogResult.Cancel;
                Button update = ModernPrimaryButton("Jetzt aktualisieren", 474, 250, 120); update.DialogResult = DialogResult.OK;
                form.Controls.Add(later); form.Controls.Add(update); form.AcceptButton = update; form.CancelButton = later;
                return form.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// The support branch also records when the check ran. Clearing the fingerprint forces the
        /// device cards to rebuild, so their update badges reflect the new version.
        /// </summary>
        private void RememberManifest(bool support, UpdateManifest manifest) {
            if (manifest == null) return;
            if (support) { latestSupportUpdateVersion = manifest.version; supportManifestCheckedUtc = DateTime.UtcNow; }
            else { latestTechnicianUpdateVersion = manifest.version; }
            RefreshLocalUpdateIndicators();
            if (!supportMode && !modernDeviceCards.IsDisposed) { modernDeviceListFingerprint = ""; RefreshModernDeviceCards(); }
        }

        /// <summary>
        /// The update button appears only when the server is newer. The close button then moves
        /// left to make room, and returning true means the user chose to install.
        /// </summary>
        private bool ShowManualUpdateResult(UpdateManifest manifest, bool newer) {
            using (Form form = ModernDialog("Updates prüfen", new Size(620, 330))) {
                form.Controls.Add(new Label { Text = newer ? "Update erforderlich" : "JALDELIA ist aktuell", Location = new Point(24, 20), Size = new Size(570, 32), Font = new Font("Segoe UI", 15.0f, FontStyle.Bold), ForeColor = newer ? ModernRed : Color.FromArgb(41, 130, 27) });
                string details = "Eigene Version: v" + JaldeLiaVersion + "\r\nServerversion: v" + manifest.version + "\r\nStatus: " + (newer ? "Update verfügbar" + (manifest.mandatory ? " · Pflichtupdate" : "") : "Aktuell") + "\r\n\r\n" + (string.IsNullOrWhiteSpace(manifest.notes) ? "Das Update wird sicher über updates.vendor.example bereitgestellt." : manifest.notes);
                form.Controls.Add(new Label { Text = details, Location = new Point(24, 64), Size = new Size(570, 180), Font = new Font("Segoe UI", 9.0f), ForeColor = ModernMuted });
                Button close = ModernSecondaryButton("Schließen", newer ? 354 : 474, 270, 120); close.DialogResult = DialogResult.Cancel;
                form.Controls.Add(close); form.CancelButton = close;
                if (newer) { Button update = ModernPrimaryButton("Jetzt aktualisieren", 484, 270, 112); update.DialogResult = DialogResult.OK; form.Controls.Add(update); form.AcceptButton = update; }
                else form.AcceptButton = close;
                return form.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// Progress is clamped to 0–100. Remote stages are sent only in steps of at least 10
        /// points: after 20, a value of 25 is skipped and 30 is sent. The local state is updated on
        /// every call.
        /// </summary>
        private void ReportDownloadProgress(string label, int progress, bool remoteRequest) {
            progress = Math.Max(0, Math.Min(100, progress));
            SetLocalUpdateState("downloading", label + " wird geladen · " + progress + " %");
            if (!remoteRequest || progress < lastRemoteUpdateProgress + 10) return;
            lastRemoteUpdateProgress = progress;
            ReportUpdateStage("downloading", label + " wird geladen · " + progress + " %", progress, true);
        }
        /// <summary>
        /// Both fields are stored before the thread check, so the values can be read at once from
        /// any thread. The UI work then runs again on the UI thread. Posting failures, for example
        /// while the handle is being destroyed, are ignored.
        /// </summary>
        private void SetLocalUpdateState(string stateValue, string message) {
            localUpdateState = stateValue ?? "";
            localUpdateMessage = message ?? "";
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) {
                try { BeginInvoke(new Action(delegate { SetLocalUpdateState(stateValue, message); })); } catch { }
                return;
            }
            if (supportMode) {
                if (!modernSupportSessionState.IsDisposed && (stateValue == "downloading" || stateValue == "installing" || stateValue == "failed")) { modernSupportSessionState.Text = message; modernSupportSessionState.ForeColor = stateValue == "failed" ? ModernRed : ModernDark; }
                if (!supportState.IsDisposed && (stateValue == "downloading" || stateValue == "installing" || stateValue == "failed")) supportState.Text = "● " + message;
                // NotifyIcon.Text throws for text longer than 63 characters, so the tooltip is cut
                // to that length.
                if (supportTrayIcon != null && (stateValue == "received" || stateValue == "checking" || stateValue == "downloading" || stateValue == "installing" || stateValue == "failed")) {
                    string tip = "JALDELIA · " + message;
                    supportTrayIcon.Text = tip.Length <= 63 ? tip : tip.Substring(0, 63);
                }
            }
            RefreshLocalUpdateIndicators();
        }
        /// <summary>
        /// The version it compares against depends on the mode. The support badge text follows this
        /// priority: downloading, then installing, then failed, then newer, then current. The
        /// technician line also treats an "error" state as a failed check.
        /// </summary>
        private void RefreshLocalUpdateIndicators() {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) {
                try { BeginInvoke(new Action(RefreshLocalUpdateIndicators)); } catch { }
                return;
            }
            string remote = supportMode ? latestSupportUpdateVersion : latestTechnicianUpdateVersion;
            bool newer = !string.IsNullOrWhiteSpace(remote) && IsNewerVersion(remote, JaldeLiaVersion);
            bool working = localUpdateState == "checking" || localUpdateState == "downloading" || localUpdateState == "installing";
            if (!supportUpdateIndicator.IsDisposed) {
                supportUpdateIndicator.Visible = supportMode && (newer || working || localUpdateState == "failed");
                supportUpdateIndicator.Text = localUpdateState == "downloading" ? "Update lädt" : localUpdateState == "installing" ? "Installation" : localUpdateState == "failed" ? "Updatefehler" : newer ? "Update!" : "Aktuell";
                supportUpdateIndicator.BackColor = localUpdateState == "failed" ? ModernRed : working ? Color.FromArgb(255, 196, 66) : ModernGreen;
            }
            if (!technicianUpdateIndicator.IsDisposed) {
                // While checking, downloading or installing, the technician line shows the
                // checking text even during a download.
                technicianUpdateIndicator.Text = working ? "⟳  Update wird geprüft" : localUpdateState == "failed" || localUpdateState == "error" ? "!  Updateprüfung fehlgeschlagen" : newer ? "●  Update erforderlich" : string.IsNullOrWhiteSpace(remote) ? "⟳  Update prüfen" : "✓  Aktuell · v" + JaldeLiaVersion;
                technicianUpdateIndicator.ForeColor = newer || localUpdateState == "failed" || localUpdateState == "error" ? Color.FromArgb(255, 126, 126) : Color.White;
            }
        }
        /// <summary>
        /// Builds a one-line summary of the installed version against the known server version,
        /// with a fallback when no server check has run yet.
        /// </summary>
        private string LocalUpdateSummary(bool support) {
            string remote = support ? latestSupportUpdateVersion : latestTechnicianUpdateVersion;
            if (string.IsNullOrWhiteSpace(remote)) return "Installiert: v" + JaldeLiaVersion + " · Serverversion noch nicht geprüft";
            return "Installiert: v" + JaldeLiaVersion + " · Server: v" + remote + " · " + (IsNewerVersion(remote, JaldeLiaVersion) ? "Update erforderlich" : "Aktuell");
        }
        /// <summary>
        /// The up-to-date test comes first, so a stale "failed" or "requested" state is hidden once
        /// the client reports the server version. After that, the transfer stages are shown before
        /// any version comparison.
        /// </summary>
        private string TargetUpdateText(AvailableTarget target) {
            if (target == null) return "Update: Status unbekannt";
            if (!string.IsNullOrWhiteSpace(latestSupportUpdateVersion) && !string.IsNullOrWhiteSpace(target.ClientVersion) && !IsNewerVersion(latestSupportUpdateVersion, target.ClientVersion)) return "Aktuell · v" + target.ClientVersion;
            string state = (target.UpdateState ?? "").Trim().ToLowerInvariant();
            if (state == "requested") return "Updateauftrag übertragen · wartet auf Client";
            if (state == "received") return "Updatebefehl am Client angekommen";
            // A custom message from the client replaces the generic stage label when one is
            // present.
            if (state == "checking" || state == "downloading" || state == "installing" || state == "failed") return string.IsNullOrWhiteSpace(target.UpdateMessage) ? "Update: " + state : target.UpdateMessage;
            if (string.IsNullOrWhiteSpace(latestSupportUpdateVersion)) return "Update: Serverversion wird geprüft …";
            if (string.IsNullOrWhiteSpace(target.ClientVersion)) return "Update: Clientversion unbekannt";
            if (!IsNewerVersion(latestSupportUpdateVersion, target.ClientVersion)) return "Aktuell · v" + target.ClientVersion;
            return "Update erforderlich · v" + latestSupportUpdateVersion + " verfügbar";
        }
        /// <summary>
        /// The colour follows the same order as TargetUpdateText: green when current, red when
        /// failed, amber for any active stage, and red again when the server is newer.
        /// </summary>
        private Color TargetUpdateColor(AvailableTarget target) {
            if (target != null && !string.IsNullOrWhiteSpace(latestSupportUpdateVersion) && !string.IsNullOrWhiteSpace(target.ClientVersion) && !IsNewerVersion(latestSupportUpdateVersion, target.ClientVersion)) return Color.FromArgb(41, 130, 27);
            string state = target == null ? "" : (target.UpdateState ?? "").Trim().ToLowerInvariant();
            if (state == "failed") return ModernRed;
            if (state == "requested" || state == "received" || state == "checking" || state == "downloading" || state == "installing") return Color.FromArgb(184, 118, 0);
            if (target != null && !string.IsNullOrWhiteSpace(latestSupportUpdateVersion) && IsNewerVersion(latestSupportUpdateVersion, target.ClientVersion)) return ModernRed;
            return Color.FromArgb(41, 130, 27);
        }
        private string UpdateDiagnosticLogPath() {
            // A machine-wide folder is used for the system agent, or for support mode with the
            // service installed, but never for the user agent. Every other case logs to the
            // per-user folder.
            bool permanentLog = serviceSystemAgent || (supportMode && !serviceUserAgent && JaldeLiaServiceManagement.IsInstalled());
            string basePath = permanentLog ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(basePath, "galvilia", "JaldeLia", "Updates", "update-events.log");
        }
        /// <summary>
        /// Line breaks in the message are flattened, so each event occupies one log line. Local
        /// write errors are ignored.
        /// </summary>
        private void WriteUpdateDiagnostic(string eventName, string message) {
            try {
                string path = UpdateDiagnosticLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " · " + eventName + " · " + (message ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, new UTF8Encoding(false));
            } catch { }
            // Outside support mode, the event is also posted in the background. The name is
            // lowercased and its spaces become underscores, so "CLIENT_UPDATE_SUCCESS" is sent as
            // "update.client_update_success".
            if (!supportMode && JaldeLiaApiConfigured()) Task.Run(delegate {
                try { JaldeLiaPostJson("remote-api.php", "log-event", new Dictionary<string, object> { { "event", "update." + (eventName ?? "event").ToLowerInvariant().Replace(' ', '_') }, { "message", message ?? "" }, { "client_version", JaldeLiaVersion } }); } catch { }
            });
        }
        /// <summary>
        /// The marker sits beside the diagnostic log, so it follows the same machine-wide or
        /// per-user choice.
        /// </summary>
        private string PendingUpdateCompletionPath() {
            return Path.Combine(Path.GetDirectoryName(UpdateDiagnosticLogPath()), "update-completion.pending");
        }
        /// <summary>
        /// Overwrites any earlier marker with the current version, the target version and a
        /// round-trip UTC timestamp, separated by tabs. A write failure is only logged.
        /// </summary>
        private void WritePendingUpdateCompletion(string targetVersion) {
            try {
                string path = PendingUpdateCompletionPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JaldeLiaVersion + "\t" + targetVersion + "\t" + DateTime.UtcNow.ToString("o"), new UTF8Encoding(false));
            } catch (Exception ex) { WriteUpdateDiagnostic("UPDATE_MARKER_FAILED", ex.Message); }
        }
        /// <summary>
        /// Keeps the marker while the running version is still older than the target, so the check
        /// repeats on later starts. For "2.3.0\t2.4.0" running 2.4.0, success is logged once and
        /// the marker is deleted. An empty target leaves the marker in place.
        /// </summary>
        private void CompletePendingUpdateLog() {
            try {
                string path = PendingUpdateCompletionPath();
                if (!File.Exists(path)) return;
                string[] parts = File.ReadAllText(path, Encoding.UTF8).Split(new[] { '\t' });
                string previous = parts.Length > 0 ? parts[0] : "";
                string target = parts.Length > 1 ? parts[1] : "";
                if (string.IsNullOrWhiteSpace(target) || IsNewerVersion(target, JaldeLiaVersion)) return;
                WriteUpdateDiagnostic("UPDATE_SUCCESS", "Vorher=v" + previous + " · installiert=v" + JaldeLiaVersion + " · Ziel=v" + target);
                File.Delete(path);
            } catch (Exception ex) { WriteUpdateDiagnostic("UPDATE_COMPLETION_CHECK_FAILED", ex.Message); }
        }
        /// <summary>
        /// An empty log file is created first, so the editor opens an existing file. Failures are
        /// shown to the user in a message dialog.
        /// </summary>
        private void OpenUpdateDiagnosticLog() {
            try {
                string path = UpdateDiagnosticLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!File.Exists(path)) File.WriteAllText(path, "", new UTF8Encoding(false));
                Process.Start("notepad.exe", "\"" + path + "\"");
            } catch (Exception ex) { ShowModernMessage("Update-Log konnte nicht geöffnet werden", ex.Message, true); }
        }
    }
}
