/*
 * Collects TA state for a remote-support session and handles the related messages and dialogs.
 * AnalyzeTaComputer scans log files chosen by SelectTaFiles and read through ReadFileTail, and
 * builds a TaSnapshot from them. AppendTaTelemetry copies the current snapshot, read under
 * taSnapshotLock, into an outgoing telemetry dictionary. ProcessTaMessage routes incoming "ta-*"
 * messages: the host in support mode handles configuration and restart requests, and the non-host
 * side shows the restart result. The remaining methods build the PIN, forced-restart, progress and
 * result dialogs, and help with the technician toolbar button, pointer locking and repairing
 * mis-encoded service text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.ServiceProcess;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Reads taSnapshot once under taSnapshotLock so every field below comes from the same
        /// snapshot, even if another thread replaces it meanwhile. When TA is disabled, each key is
        /// still written, with "" or 0 and the status "Deaktiviert", so receivers always get the
        /// full set of keys.
        /// </summary>
        void AppendTaTelemetry(Dictionary<string, object> telemetry)
        {
            TaSnapshot snapshot;
            lock (taSnapshotLock) snapshot = taSnapshot;
            telemetry["taEnabled"] = taAnalysisEnabled;
            telemetry["taStatus"] = taAnalysisEnabled ? snapshot.Status : "Deaktiviert";
            telemetry["taErrorActive"] = taAnalysisEnabled && snapshot.ErrorActive;
            telemetry["taErrorText"] = taAnalysisEnabled ? snapshot.ErrorText : "";
            telemetry["taErrorDetectedAt"] = taAnalysisEnabled ? snapshot.ErrorDetectedAtUtc : "";
            telemetry["taLastFuelingAt"] = taAnalysisEnabled ? snapshot.LastFuelingAtUtc : "";
            telemetry["taProduct"] = taAnalysisEnabled ? snapshot.Product : "";
            telemetry["taLiters"] = taAnalysisEnabled ? snapshot.Liters : "";
            telemetry["taAmount"] = taAnalysisEnabled ? snapshot.Amount : "";
            telemetry["taNullToday"] = taAnalysisEnabled ? snapshot.NullToday : 0;
            telemetry["taNullYesterday"] = taAnalysisEnabled ? snapshot.NullYesterday : 0;
            telemetry["taNullByPump"] = taAnalysisEnabled ? snapshot.NullByPump : "";
            telemetry["taStatusAt"] = taAnalysisEnabled ? snapshot.StatusAtUtc : "";
        }

        void AppendTankServiceTelemetry(Dictionary<string, object> telemetry)
        {
            // Checked again on every telemetry call. The service counts as installed only when
            // both files exist under TankMaintenanceInstallRoot.
            tankServiceInstalled =
                File.Exists(Path.Combine(TankMaintenanceInstallRoot, "app.py")) &&
                File.Exists(Path.Combine(TankMaintenanceInstallRoot, "Install-ZalmerexTankstellenService.ps1"));
            telemetry["tankServiceInstalled"] = tankServiceInstalled;
            // Active is reported only together with installed, so a leftover true
            // tankServiceActive is hidden once the files are gone.
            telemetry["tankServiceActive"] = tankServiceInstalled && tankServiceActive;
        }

        /// <summary>
        /// Returns true when the message type is handled here, even if the message is then ignored,
        /// and false so other handlers can try it.
        /// </summary>
        bool ProcessTaMessage(string type, Dictionary<string, object> message)
        {
            if (type == "ta-config" && supportMode && isHost)
            {
                // BeginInvoke queues the configuration handling onto the form's UI thread and
                // returns at once without waiting for it.
                BeginInvoke(new Action(delegate { HandleTaConfigurationAsync(message); }));
                return true;
            }
            if (type == "ta-operation" && supportMode && isHost)
            {
                if (!taAnalysisEnabled)
                {
                    // The rejection reply carries the same requestId so the requester can match it
                    // to its request.
                    ShowSupportActivity("TA-Aktion wurde abgelehnt: TA-Betrieb ist am Ziel-PC nicht aktiviert.");
                    SendJson(new Dictionary<string, object>
                    {
                        { "type", "ta-operation-result" },
                        { "requestId", Get(message, "requestId") },
                        { "ok", false },
                        { "message", "TA-Betrieb ist am Ziel-PC nicht aktiviert." }
                    });
                    return true;
                }
                // Any action other than "restart-tank-operation" is consumed silently: it returns
                // true and sends no reply.
                if (!String.Equals(Get(message, "action"), "restart-tank-operation", StringComparison.Ordinal)) { return true; }
                ExecuteTaRestartRequest(Get(message, "requestId"), BoolValue(message, "programErrorConfirmed"));
                return true;
            }
            if (type == "ta-operation-result" && !isHost)
            {
                // Only the non-host shows the result; an "ok" of false is passed on as error =
                // true.
                BeginInvoke(new Action(() =>
                {
                    ShowTaRestartResult(
                        Get(message, "message"),
                        !BoolValue(message, "ok"));
                }));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The flag is stored first. When locking, left and right button-up events are sent so that
        /// no mouse button stays held down on the target.
        /// </summary>
        void SetTaRemotePointerLock(bool locked)
        {
            taRemotePointerLocked = locked;
            if (!locked) { return; }
            Action releaseMouse = () =>
            {
                mouse_event(LEFTUP, 0, 0, 0, UIntPtr.Zero);
                mouse_event(RIGHTUP, 0, 0, 0, UIntPtr.Zero);
            };
            try
            {
                // For the service system agent with a secure desktop, the release runs through
                // secureDesktop.Invoke instead of directly. Any failure is swallowed so locking
                // never throws.
                if (serviceSystemAgent && secureDesktop != null) { secureDesktop.Invoke(releaseMouse); }
                else { releaseMouse(); }
            }
            catch { }
        }

        /// <summary>
        /// Strings without an offset are taken as UTC. For example, a fueling 2 minutes old returns
        /// true and one 3.5 minutes old returns false. An unparseable or null value returns false.
        /// A timestamp in the future gives a negative difference and also counts as recent.
        /// </summary>
        static bool IsRecentTaFueling(string utcValue)
        {
            DateTime fuelingUtc;
            if (!DateTime.TryParse(
                    utcValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out fuelingUtc))
            {
                return false;
            }
            return (DateTime.UtcNow - fuelingUtc.ToUniversalTime()).TotalMinutes <= 3;
        }

        /// <summary>
        /// Modal dialog that returns true only when "Neustart forcieren" is clicked. The cancel
        /// button, Escape or closing the window all give a result other than OK and return false.
        /// </summary>
        bool ConfirmForcedTaRestart(string text)
        {
            using (Form dialog = ModernDialog("TMaster-Fehler · Tankung erkannt", new Size(610, 270)))
            {
                dialog.Controls.Add(ModernDialogTitle("TMaster-Fehler bei erkannter Tankung"));
                dialog.Controls.Add(new Label
                {
                    Text = text,
                    Location = new Point(22, 66),
                    Size = new Size(560, 106),
                    Font = new Font("Segoe UI", 9F),
                    ForeColor = ModernDark
                });
                Button cancel = ModernSecondaryButton("Abbrechen", 250, 200, 115);
                Button confirm = ModernPrimaryButton("Neustart forcieren", 375, 200, 205);
                confirm.BackColor = Color.FromArgb(255, 220, 220);
                confirm.ForeColor = Color.FromArgb(138, 38, 38);
                confirm.FlatAppearance.BorderColor = Color.FromArgb(216, 106, 106);
                cancel.DialogResult = DialogResult.Cancel;
                confirm.DialogResult = DialogResult.OK;
                dialog.Controls.Add(cancel);
                dialog.Controls.Add(confirm);
                dialog.CancelButton = cancel;
                return dialog.ShowDialog(ModernDialogOwner()) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Shows the dialog modelessly with Show, not ShowDialog, and returns it still open. The
        /// caller updates the progressText label it receives through the out parameter and must
        /// close the form itself.
        /// </summary>
        Form ShowTaOperationProgress(AvailableTarget target, out Label progressText)
        {
            Form dialog = ModernDialog("TA-Neustart läuft", new Size(620, 220));
            dialog.ControlBox = false;
            dialog.ShowInTaskbar = false;
            // The title falls back to target.Name when the computer name is blank.
            dialog.Controls.Add(ModernDialogTitle(
                "TA-Neustart · " +
                (String.IsNullOrWhiteSpace(target.ComputerName) ? target.Name : target.ComputerName)));
            dialog.Controls.Add(new Label
            {
                Text = "Die Fernwartung bleibt während der Aktion bedienbar.",
                Location = new Point(22, 66),
                Size = new Size(570, 24),
                ForeColor = ModernMuted
            });
            progressText = new Label
            {
                Text = "Auftrag wird an den Ziel-PC übertragen …",
                Location = new Point(22, 105),
                Size = new Size(570, 44),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = ModernDark
            };
            dialog.Controls.Add(progressText);
            dialog.Controls.Add(new Label
            {
                Text = "Bitte dieses Fenster geöffnet lassen. Der aktuelle Schritt wird automatisch angezeigt.",
                Location = new Point(22, 162),
                Size = new Size(570, 24),
                ForeColor = ModernMuted
            });
            IWin32Window owner = ModernDialogOwner();
            dialog.Show(owner);
            Form ownerForm = owner as Form;
            // Centers the dialog over a live owner Form. Math.Max clamps the offset at 0: for an
            // owner 500 wide and this 620-wide dialog, (500-620)/2 = -60 becomes 0, so the dialog
            // aligns with the owner's left edge.
            if (ownerForm != null && !ownerForm.IsDisposed)
            {
                dialog.Location = new Point(
                    ownerForm.Left + Math.Max(0, (ownerForm.Width - dialog.Width) / 2),
                    ownerForm.Top + Math.Max(0, (ownerForm.Height - dialog.Height) / 2));
            }
            dialog.BringToFront();
            return dialog;
        }

        /// <summary>
        /// Resets the toolbar button after a restart action. A matching available target decides
        /// visibility first; otherwise a known device decides; if neither is found, the button is
        /// hidden and disabled. Exceptions are swallowed, including when the controls are gone.
        /// </summary>
        void RestoreTechnicianTaButton()
        {
            try
            {
                if (technicianToolbarTa.IsDisposed) { return; }
                technicianToolbarTa.UseWaitCursor = false;
                technicianToolbarTa.Text = "TA neu starten";
                string normalizedSession = session.Text.Trim().ToUpperInvariant();
                AvailableTarget target = FindAvailableTarget(normalizedSession);
                KnownDevice knownDevice = FindKnownDevice(normalizedSession);
                // A found target wins even if its TaEnabled is false; the known device is
                // consulted only when no target matches.
                bool ta = target != null ? target.TaEnabled : knownDevice != null && knownDevice.TaEnabled;
                technicianToolbarTa.Visible = ta;
                technicianToolbarTa.Enabled = ta;
                technicianToolbarTa.BackColor = Color.FromArgb(48, 59, 52);
                technicianToolbarTa.ForeColor = Color.White;
                technicianToolbarTa.Invalidate();
            }
            catch { }
        }

        void ShowTaRestartResult(string result, bool error)
        {
            string title = error ? "TA-Neustart fehlgeschlagen" : "TA-Neustart erfolgreich";
            // On success, the fixed restart sentence is put before the result text; on error, the
            // result text is shown alone.
            string text = error
                ? result
                : "TMaster und TServer wurden neu gestartet.\r\n\r\n" + result;
            using (Form dialog = ModernDialog(title, new Size(680, 360)))
            {
                dialog.ShowInTaskbar = false;
                Label badge = new Label
                {
                    Text = error ? "!" : "✓",
                    Location = new Point(22, 64), Size = new Size(42, 42),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                    BackColor = error ? Color.FromArgb(255, 232, 233) : Color.FromArgb(231, 249, 220),
                    ForeColor = error ? ModernRed : Color.FromArgb(46, 140, 44)
                };
                TextBox details = new TextBox
                {
                    Text = text,
                    Location = new Point(76, 62), Size = new Size(576, 214),
                    Multiline = true, ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White, ForeColor = ModernDark,
                    Font = new Font("Segoe UI", 9F)
                };
                Button close = ModernPrimaryButton("Schließen", 552, 298, 100);
                close.DialogResult = DialogResult.OK;
                dialog.Controls.Add(ModernDialogTitle(title));
                dialog.Controls.Add(badge);
                dialog.Controls.Add(details);
                dialog.Controls.Add(close);
                dialog.AcceptButton = close;
                dialog.ShowDialog(ModernDialogOwner());
            }
        }

        /// <summary>
        /// The confirm button has no DialogResult of its own, so its Click handler decides. A wrong
        /// PIN leaves the dialog open. Pressing Enter runs the same handler through AcceptButton.
        /// </summary>
        bool PromptTankMaintenancePin()
        {
            using (Form dialog = ModernDialog("TA-Betrieb freischalten", new Size(470, 255)))
            using (TextBox pin = new TextBox())
            {
                dialog.Controls.Add(ModernDialogTitle("TA-Betrieb freischalten"));
                dialog.Controls.Add(new Label
                {
                    Text = "Zum Aktivieren oder Deaktivieren des Tankautomatenbetriebs bitte die TA-PIN eingeben.",
                    Location = new Point(22, 66), Size = new Size(426, 38),
                    ForeColor = ModernMuted
                });
                dialog.Controls.Add(ModernDialogLabel("TA-PIN", 22, 116));
                pin.Location = new Point(22, 140);
                pin.Width = 426;
                pin.UseSystemPasswordChar = true;
                pin.MaxLength = 12;
                dialog.Controls.Add(pin);
                Button cancel = ModernSecondaryButton("Abbrechen", 216, 198, 110);
                cancel.DialogResult = DialogResult.Cancel;
                Button confirm = ModernPrimaryButton("Bestätigen", 336, 198, 112);
                dialog.Controls.Add(cancel);
                dialog.Controls.Add(confirm);
                dialog.AcceptButton = confirm;
                dialog.CancelButton = cancel;
                confirm.Click += delegate
                {
                    // The entry is trimmed and compared ordinally, so case and inner characters
                    // must match exactly. On a mismatch the text is selected and focused again so
                    // the user can retype it.
                    if (!String.Equals(pin.Text.Trim(), TankMaintenanceActivationPin, StringComparison.Ordinal))
                    {
                        ShowModernMessage(
                            "TA-PIN nicht korrekt",
                            "Der TA-Betrieb wurde nicht aktiviert.",
                            true);
                        pin.SelectAll();
                        pin.Focus();
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                return dialog.ShowDialog(ModernDialogOwner()) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Null becomes "", and whitespace-only input is returned unchanged.
        /// </summary>
        static string NormalizeTankServiceText(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) { return value ?? ""; }
            // Replaces a fixed set of known mis-encoded fragments with their correct German
            // spellings.
            string text = value
                .Replace("Tankplтze", "Tankplätze")
                .Replace("Sчule", "Säule")
                .Replace("grьn", "grün")
                .Replace("geprьft", "geprüft")
                .Replace("zulдssig", "zulässig");
            // 'Ã' is the usual sign of UTF-8 bytes decoded as code page 1252. Only then is the
            // text encoded back to 1252 bytes and decoded as UTF-8. Any exception returns the text
            // as it stood after the replacements.
            if (text.IndexOf('Ã') < 0) { return text; }
            try
            {
                return Encoding.UTF8.GetString(Encoding.GetEncoding(1252).GetBytes(text));
            }
            catch { return text; }
        }

        /// <summary>
        /// Returns false on any exception as well as when there is no user SID.
        /// </summary>
        static bool IsCurrentProcessLocalSystem()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return identity != null && identity.User != null &&
                           identity.User.IsWellKnown(WellKnownSidType.LocalSystemSid);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a fresh snapshot from the current error check and the KASSE001 logs of today and
        /// yesterday. It counts zero-fueling events per column and keeps the latest fueling's pump,
        /// liters and amount.
        /// </summary>
        static TaSnapshot AnalyzeTaComputer()
        {
            TaSnapshot snapshot = new TaSnapshot { Enabled = true, StatusAtUtc = DateTime.UtcNow.ToString("o") };
            string errorText;
            snapshot.ErrorActive = DetectTaProgramError(out errorText);
            snapshot.ErrorText = errorText;
            // The detection time is the moment of analysis, not a time read from the logs.
            if (snapshot.ErrorActive) { snapshot.ErrorDetectedAtUtc = DateTime.UtcNow.ToString("o"); }
            DateTime today = DateTime.Today;
            DateTime yesterday = today.AddDays(-1);
            DateTime lastFueling = DateTime.MinValue;
            Dictionary<string, int> nullToday = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> nullYesterday = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenNullRecords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool logsFound = false;
            foreach (string root in TaLogDirectories)
            {
                if (!Directory.Exists(root)) { continue; }
                // Set as soon as any directory exists, even if no usable file is found in it.
                logsFound = true;
                int scanned = 0;
                foreach (string file in SelectTaFiles(root))
                {
                    // At most 40 of the selected files per root are looked at. The counter rises
                    // before the name filter, so skipped non-KASSE001 files also count toward the
                    // 40.
                    if (scanned++ >= 40) { break; }
                    // Only files whose names start with "KASSE001-" are parsed. TA1-, TSS- and
                    // EPSI7 files selected by SelectTaFiles are skipped here.
                    bool tmaster = Path.GetFileName(file).StartsWith("KASSE001-", StringComparison.OrdinalIgnoreCase);
                    if (!tmaster) { continue; }
                    string text;
                    // Reads at most the last 8,388,608 bytes (8 MiB) of each file. A file that
                    // cannot be opened is skipped.
                    try { text = ReadFileTail(file, 8388608); }
                    catch { continue; }
                    foreach (string rawLine in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0) { continue; }
                        DateTime lineTime = ExtractTaDate(line, File.GetLastWriteTime(file));
                        // Lines dated outside yesterday and today are ignored.
                        if (lineTime.Date < yesterday || lineTime.Date > today) { continue; }
                        // For example, "Tankende P:3 V=40,5 B=70,12" captures pump "3", volume
                        // "40,5" and amount "70,12".
                        string pump = MatchValue(line, @"\bP\s*[:=]\s*(\d{1,3})\b");
                        string dispensedVolume = MatchValue(
                            line,
                            @"(?:\bVolumen\b|\bLiter\b|\bMenge\b|\bV|\bL)\s*[:=]\s*(\d+(?:[\.,]\d+)?)");
                        string dispensedAmount = MatchValue(
                            line,
                            @"(?:\bBetrag\b|\bEUR\b|\bEuro\b|\bB)\s*[:=]\s*(\d+(?:[\.,]\d+)?)");
                        // A line counts as a fueling only if it contains "Tankende" and has a pump
                        // number.
                        bool isFueling = line.IndexOf("Tankende", StringComparison.OrdinalIgnoreCase) >= 0 && pump.Length > 0;
                        // The comparison is strictly greater, so among fuelings with equal
                        // timestamps the first one seen is kept.
                        if (isFueling && lineTime > lastFueling)
                        {
                            lastFueling = lineTime;
                            snapshot.Product = String.IsNullOrWhiteSpace(pump) ? "" : "P:" + pump;
                            snapshot.Liters = NormalizeTaNumber(dispensedVolume);
                            snapshot.Amount = NormalizeTaNumber(dispensedAmount);
                        }
                        bool isNullEvent = line.IndexOf("Nulltank", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("Null-Tank", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!isNullEvent) { continue; }
                        // The key joins the second-resolution time with the trimmed line, so the
                        // same entry found again in another file or root is counted only once.
                        string duplicateKey = lineTime.ToString("yyyyMMddHHmmss") + "|" + line;
                        if (!seenNullRecords.Add(duplicateKey)) { continue; }

                        // The column is found through a fallback chain: first "TAn: c" in the
                        // line, then a Säule/Zapfsäule/Automat number, then a number in the file
                        // name, and finally "?".
                        string column = MatchValue(line, @"\bTA\d+\s*:\s*(\d{1,2})\b");
                        if (column.Length == 0) { column = MatchValue(line, @"(?:Säule|Saeule|Zapfsäule|Zapfsaeule|Automat)\s*[:#-]?\s*(\d{1,2})\b"); }
                        if (column.Length == 0) { column = MatchValue(Path.GetFileName(file), @"(?:TA|Automat)[-_ ]?(\d{1,2})"); }
                        if (column.Length == 0) { column = "?"; }
                        // Earlier filtering leaves only today or yesterday, so anything not dated
                        // today belongs to yesterday.
                        Dictionary<string, int> target = lineTime.Date == today ? nullToday : nullYesterday;
                        target[column] = target.ContainsKey(column) ? target[column] + 1 : 1;
                    }
                }
            }
            // The latest fueling is read as local time and converted to UTC in round-trip "o"
            // format. It stays unset when no fueling was found.
            if (lastFueling != DateTime.MinValue) { snapshot.LastFuelingAtUtc = lastFueling.ToUniversalTime().ToString("o"); }
            foreach (int count in nullToday.Values) { snapshot.NullToday += count; }
            foreach (int count in nullYesterday.Values) { snapshot.NullYesterday += count; }
            // Columns are sorted as strings, so "10" comes before "2".
            SortedSet<string> columns = new SortedSet<string>(nullToday.Keys, StringComparer.OrdinalIgnoreCase);
            columns.UnionWith(nullYesterday.Keys);
            List<string> columnSummary = new List<string>();
            foreach (string column in columns)
            {
                columnSummary.Add(column + "|" + (nullToday.ContainsKey(column) ? nullToday[column] : 0) + "|" + (nullYesterday.ContainsKey(column) ? nullYesterday[column] : 0));
            }
            // Produces entries of the form column|today|yesterday joined by ';', for example
            // "1|2|0;3|0|1".
            snapshot.NullByPump = String.Join(";", columnSummary.ToArray());
            // A detected program error takes precedence over the missing-logs status.
            snapshot.Status = snapshot.ErrorActive ? "FEHLER 5 erkannt" : (logsFound ? "OK" : "Logverzeichnisse nicht gefunden");
            return snapshot;
        }

        /// <summary>
        /// Chooses files by the last path segment of the root and returns them newest first.
        /// Directory errors leave whatever was collected so far.
        /// </summary>
        static IEnumerable<string> SelectTaFiles(string root)
        {
            List<string> files = new List<string>();
            string rootName = root.Substring(root.LastIndexOf('\\') + 1);
            try
            {
                if (rootName.Equals("TA-Log", StringComparison.OrdinalIgnoreCase))
                {
                    // Log names are monthly (yy-MM), so today and yesterday usually give the same
                    // name and the Contains check stops duplicates. Across a month boundary, both
                    // months' files are taken.
                    DateTime[] days = { DateTime.Today, DateTime.Today.AddDays(-1) };
                    foreach (DateTime day in days)
                    {
                        foreach (string prefix in new[] { "KASSE001-", "TA1-" })
                        {
                            string wanted = prefix + day.ToString("yy-MM") + ".log";
                            foreach (string path in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                            {
                                if (Path.GetFileName(path).Equals(wanted, StringComparison.OrdinalIgnoreCase) && !files.Contains(path)) { files.Add(path); }
                            }
                        }
                    }
                }
                else if (rootName.Equals("TServer-Log", StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps only the single TSS-*.log with the newest last write time.
                    string current = null;
                    DateTime currentTime = DateTime.MinValue;
                    foreach (string path in Directory.GetFiles(root, "TSS-*.log", SearchOption.TopDirectoryOnly))
                    {
                        DateTime time = File.GetLastWriteTime(path);
                        if (time > currentTime) { current = path; currentTime = time; }
                    }
                    if (current != null) { files.Add(current); }
                }
                else
                {
                    // For any other root, only the two fixed DAT names are taken, when they exist.
                    foreach (string name in new[] { "EPSI7-001-0.DAT", "EPSI7-001-1.DAT" })
                    {
                        string path = Path.Combine(root, name);
                        if (File.Exists(path)) { files.Add(path); }
                    }
                }
            }
            catch { }
            // Sorts newest first by last write time. If reading a time fails, the pair is treated
            // as equal.
            files.Sort(delegate(string left, string right)
            {
                try { return File.GetLastWriteTime(right).CompareTo(File.GetLastWriteTime(left)); }
                catch { return 0; }
            });
            return files;
        }

        /// <summary>
        /// FileShare.ReadWrite | Delete lets the log be read while another process still writes to
        /// it or renames it.
        /// </summary>
        static string ReadFileTail(string path, int maxBytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // For example, a 20,000,000-byte file with maxBytes 8,388,608 is read from offset
                // 11,611,392. The tail may begin mid-line or mid-character, so its first line can
                // be partial.
                long start = Math.Max(0, stream.Length - maxBytes);
                stream.Position = start;
                // The buffer size is fixed from the length at open time; bytes appended later are
                // not read.
                byte[] bytes = new byte[stream.Length - start];
                int offset = 0;
                int read;
                // Loops because Read may return fewer bytes than requested. It stops early at end
                // of stream, and only offset bytes are decoded.
                while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) { offset += read; }
                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core.
                return Encoding.Default.GetString(bytes, 0, offset);
            }
        }

    }
}
