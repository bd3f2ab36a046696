/*
 * Handles the receiving end of file transfers and prepares the window for its two modes. Open
 * files and batches live in the shared incomingFiles and incomingBatches dictionaries, keyed by
 * GUID. A file-end message finalises one file and records its path in its batch. A transfer-end
 * message removes the batch and then either puts the finished files on the clipboard or reports
 * the save folder, while a cancel message aborts every open file of that batch. Helper methods
 * keep received files inside a per-batch folder under the user's Downloads folder, avoid
 * overwriting existing names and append each finished file to a tab-separated log. Mode setup
 * creates missing identities, applies the embedded icon and logos, rearranges the form for support
 * or technician mode, attaches timer handlers with += (so a second call would attach them twice)
 * and builds the telemetry message.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Reflection;
using System.Timers;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private void ReceiveFileEnd(Dictionary<string, object> message)
        {
            Guid fileId;
            // An id that isn't a GUID ends the handler silently: no reply is sent and no state
            // changes.
            if (!Guid.TryParse(Get(message, "fileId"), out fileId))
            {
                return;
            }

            IncomingFile incoming;
            bool known = incomingFiles.TryGetValue(fileId, out incoming);
            // The entry is removed before the completeness check, so a fileId is finalised at most
            // once; a repeated end message finds nothing and gets file-rejected.
            incomingFiles.Remove(fileId);
            // complete needs both a known entry and a true result from IncomingFile.Complete; an
            // unknown id always counts as incomplete.
            bool complete = known && incoming.Complete();
            // Der Absender meldet die Datei erst nach dieser Antwort als übertragen.
            SendJson(new Dictionary<string, object> { { "type", complete ? "file-ready" : "file-rejected" }, { "fileId", fileId.ToString("N") } });
            // The reply above goes out even for unknown ids; only after it does an unknown id
            // stop, since there is nothing to log or show.
            if (!known)
            {
                return;
            }

            IncomingBatch batch;
            // Only complete files enter CompletedPaths, which ReceiveTransferEnd later hands to
            // the clipboard; if the batch is already gone, the file stays on disk but is not
            // listed.
            if (complete && incomingBatches.TryGetValue(incoming.BatchId, out batch))
            {
                batch.CompletedPaths.Add(incoming.FinalPath);
            }

            // The fourth argument records whether the size is within TicketAttachmentLimit, and
            // that flag picks the eligibility text written into the log line.
            WriteTransferLog("Empfangen", incoming.RelativePath, incoming.Size, incoming.Size <= TicketAttachmentLimit, complete ? "Erfolgreich" : "Unvollständig");

            // transferStatus is changed only through BeginInvoke, which queues the update on the
            // form's UI thread instead of setting it from the calling thread.
            BeginInvoke(new Action(delegate
            {
                transferStatus.Text = complete
                    ? "Empfangen: " + incoming.RelativePath + (incoming.Size <= TicketAttachmentLimit ? " · ticketfähig" : " · nur im Ticket protokollieren")
                    : "Unvollständige Datei verworfen: " + incoming.RelativePath;
            }));
        }

        private void ReceiveTransferEnd(Dictionary<string, object> message)
        {
            Guid id;
            if (!Guid.TryParse(Get(message, "id"), out id))
            {
                return;
            }

            IncomingBatch batch;
            // Unknown or already finished batch ids are ignored without a reply.
            if (!incomingBatches.TryGetValue(id, out batch))
            {
                return;
            }

            // Removing the batch first means a second transfer-end for the same id finds nothing
            // and returns.
            incomingBatches.Remove(id);

            // The clipboard path is taken only when at least one file finished, which also keeps
            // SetFileDropList from receiving an empty list, which it rejects; a clipboard batch
            // with no complete file falls through to the plain completion message.
            if ((batch.ClipboardPaste || batch.ClipboardFiles) && batch.CompletedPaths.Count > 0)
            {
                try
                {
                    // The clipboard is set inside this delegate because the Clipboard class needs
                    // an STA thread, and BeginInvoke runs the delegate on the form's UI thread.
                    Action applyClipboard = new Action(delegate
                    {
                        try
                        {
                            StringCollection files = new StringCollection();
                            foreach (string path in batch.CompletedPaths)
                            {
                                files.Add(path);
                            }
                            Clipboard.SetFileDropList(files);
                            // This is assigned only after SetFileDropList succeeds; when that call
                            // throws, the catch below leaves lastClipboardFiles unchanged.
                            lastClipboardFiles = ClipboardFileKey(files);
                            transferStatus.Text = batch.ClipboardPaste
                                ? "Dateien in die lokale Zwischenablage übernommen · Einfügen folgt im Ziel-Fokus."
                                : "Dateien sind in der lokalen Zwischenablage · mit Strg+V am gewünschten Ort einfügen.";
                            // Only paste batches answer with transfer-paste-ready carrying the
                            // batch id; a ClipboardFiles batch leaves pasting to the user and
                            // sends nothing.
                            if (batch.ClipboardPaste)
                            {
                                SendJson(new Dictionary<string, object>
                                {
                                    {"type", "transfer-paste-ready"},
                                    {"id", id.ToString("N")}
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            transferStatus.Text = "Dateien gespeichert, Zwischenablage konnte nicht gesetzt werden: " + ex.Message;
                        }
                    });
                    // Control.BeginInvoke throws when the form has no window handle, for example
                    // after it has closed; the empty catch then drops the clipboard step, and the
                    // return below still skips the completion message.
                    BeginInvoke(applyClipboard);
                }
                catch
                {
                }
                return;
            }

            BeginInvoke(new Action(delegate
            {
                // Only the non-clipboard path sets the bar to 1000 and names batch.Root; the
                // clipboard path leaves the progress value as it was.
                transferProgress.Value = 1000;
                transferStatus.Text = "Übertragung abgeschlossen · gespeichert unter " + batch.Root;
            }));
        }

        private void ReceiveTransferCancel(Dictionary<string, object> message)
        {
            Guid id;
            if (!Guid.TryParse(Get(message, "id"), out id))
            {
                return;
            }

            // Keys are collected first and removed in a second loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            List<Guid> remove = new List<Guid>();
            foreach (KeyValuePair<Guid, IncomingFile> pair in incomingFiles)
            {
                if (pair.Value.BatchId == id)
                {
                    // Each still-open file of the cancelled batch is aborted; what happens to its
                    // partial data is up to IncomingFile.Abort.
                    pair.Value.Abort();
                    remove.Add(pair.Key);
                }
            }
            foreach (Guid key in remove)
            {
                incomingFiles.Remove(key);
            }
            // The batch is dropped as well, so a late file-end or transfer-end for it finds
            // nothing; no reply goes back to the peer.
            incomingBatches.Remove(id);

            BeginInvoke(new Action(delegate
            {
                transferStatus.Text = "Gegenstelle hat die Dateiübertragung abgebrochen.";
            }));
        }

        private static long LongValue(Dictionary<string, object> message, string key)
        {
            long value;
            // Returns 0 when the key is missing or its value doesn't parse as a whole number;
            // Convert.ToString turns a null value into an empty string, which also gives 0.
            // Example: the int 1048576 and the string "1048576" both give 1048576, while 12.5
            // gives 0.
            return message.ContainsKey(key) && long.TryParse(Convert.ToString(message[key]), out value) ? value : 0;
        }

        private string CreateBatchRoot(string name, Guid id)
        {
            // The folder name is the local time to the second, then the given name, then the first
            // six hex digits of the id. The suffix separates two batches with the same name
            // started in the same second, unless their ids share those six digits.
            string root = Path.Combine(TransferBaseRoot(), DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + name + "_" + id.ToString("N").Substring(0, 6));
            // CreateDirectory does nothing when the folder already exists, so the same root can be
            // requested twice.
            Directory.CreateDirectory(root);
            return root;
        }

        private static string SafeDestination(string root, string relative)
        {
            // A null relative path becomes a default file name; forward slashes become the
            // platform separator and leading separators are stripped, so the path cannot start at
            // a root.
            string safeRelative = (relative ?? "Datei").Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            // Any "..", "." or empty segment rejects the whole path, so a//b.txt and a
            // trailing-separator path like docs/ throw just as ../x does.
            foreach (string part in safeRelative.Split(Path.DirectorySeparatorChar))
            {
                if (part == ".." || part == "." || part.Length == 0)
                {
                    throw new InvalidOperationException("Ungültiger Dateipfad.");
                }
            }
            // rootFull ends with exactly one separator, so the prefix test below does not accept a
            // sibling folder whose name merely starts with the root's name.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string destination = Path.GetFullPath(Path.Combine(rootFull, safeRelative));
            // This test also catches segments the loop lets through, such as a drive-qualified
            // path: for D:\x the parts are D: and x, Path.Combine returns the rooted D:\x, and it
            // fails the prefix test. The comparison ignores case, as Windows paths do.
            if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Dateipfad verlässt den Downloadordner.");
            }
            return destination;
        }

        private static string UniquePath(string path)
        {
            // A name counts as taken if the file itself or the same name with .caropart appended
            // exists, so a partial file under that name also blocks it.
            if (!File.Exists(path) && !File.Exists(path + ".caropart"))
            {
                return path;
            }
            string directory = Path.GetDirectoryName(path);
            string file = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            // Example: with report.pdf present, the candidates are report (2).pdf, report (3).pdf
            // and so on up to report (9999).pdf; only when all of them are taken does it throw.
            for (int index = 2; index < 10000; index++)
            {
                string candidate = Path.Combine(directory, file + " (" + index + ")" + extension);
                if (!File.Exists(candidate) && !File.Exists(candidate + ".caropart"))
                {
                    return candidate;
                }
            }
            throw new IOException("Kein freier Dateiname gefunden.");
        }

        private static string SafeName(string name)
        {
            // Null, empty or blank names become a fixed default.
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Übertragung";
            }
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            // Each invalid file-name character becomes an underscore, so a:b?c becomes a_b_c, and
            // the result is cut to 60 characters.
            return name.Length > 60 ? name.Substring(0, 60) : name;
        }

        private static string TransferBaseRoot()
        {
            // The path is built from the user profile path plus a fixed Downloads folder name,
            // then a fixed application subfolder; the shell is not asked where Downloads lives.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Path.Combine(downloads, "JaldeLia Remote");
        }

        private void OpenTransferFolder()
        {
            try
            {
                string root = TransferBaseRoot();
                // The folder is created first, so Process.Start, which opens a directory path in
                // the shell, has something to open even before the first transfer.
                Directory.CreateDirectory(root);
                Process.Start(root);
            }
            catch (Exception ex)
            {
                // A failure only changes the status label; nothing is rethrown.
                transferStatus.Text = "Downloadordner konnte nicht geöffnet werden: " + ex.Message;
            }
        }

        private void WriteTransferLog(string direction, string relativePath, long size, bool ticketEligible, string result)
        {
            // Every error is swallowed, so a log that can't be written never affects the transfer
            // that called this method.
            try
            {
                string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeLia");
                Directory.CreateDirectory(logDirectory);
                string transferDirection = TransferDirection(direction);
                // One tab-separated line holds the local timestamp and the device id: the support
                // device id when hosting, otherwise the typed session id, trimmed and upper-cased.
                // It then holds the direction, the path with its tabs turned into spaces so the
                // columns stay aligned, the size in bytes, the eligibility text and the result.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (isHost ? supportDeviceId : session.Text).Trim().ToUpperInvariant() + "\t" + transferDirection + "\t" + relativePath.Replace('\t', ' ') + "\t" + size + "\t" + (ticketEligible ? "Ticket-Anhang möglich" : "Nur Ticket-Protokoll (>10 MB)") + "\t" + result + Environment.NewLine;
                // transferLogLock serialises the appends, so lines from concurrent transfers don't
                // interleave in the file.
                lock (transferLogLock)
                {
                    File.AppendAllText(Path.Combine(logDirectory, "RemoteTransfers.log"), line, Encoding.UTF8);
                }
                // The second log call runs only outside support mode, and only after the local
                // append succeeded, because an exception there skips it.
                if (!supportMode)
                {
                    LogJaldeLiaTransfer(transferDirection, relativePath, size, result);
                }
            }
            catch
            {
            }
        }

        private string TransferDirection(string localDirection)
        {
            // Any value other than Gesendet, compared case-insensitively, counts as received.
            bool sent = string.Equals(localDirection, "Gesendet", StringComparison.OrdinalIgnoreCase);
            // This turns the local view into roles. On the host side, sending means client to
            // technician; on the other side the same flag maps the opposite way, so both ends log
            // the same arrow for one transfer.
            if (isHost)
            {
                return sent ? "Client → Techniker" : "Techniker → Client";
            }
            return sent ? "Techniker → Client" : "Client → Techniker";
        }

        private static string FormatBytes(long bytes)
        {
            // The thresholds use steps of 1024, and the output uses the current culture's decimal
            // separator. Examples: 1023 gives 1023 B, 1536 gives 1.5 KB, 5242880 gives 5.0 MB, and
            // GB values keep two decimals.
            if (bytes >= 1024L * 1024L * 1024L)
            {
                return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB";
            }
            if (bytes >= 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
            }
            if (bytes >= 1024)
            {
                return (bytes / 1024.0).ToString("0.0") + " KB";
            }
            return bytes + " B";
        }

        private void InitializeModeFeatures(Control hint)
        {
            // Identity comes first, so the ids and passwords exist before any UI that displays
            // them is built.
            EnsureModeIdentity();
            // Branding runs before the mode setup: technician mode docks fullLogo into the banner,
            // and the support UI later reads fullLogo.Parent.
            ApplyEmbeddedBranding();
            if (supportMode)
            {
                ConfigureSupportMode(hint);
            }
            else
            {
                ConfigureTechnicianMode(hint);
            }
            // The modern UI is built after the mode layout, since it places its rows relative to
            // controls that the mode setup has already arranged.
            InitializeModernRemoteUi();
            interfaceClockTimer.Interval = 1000;
            interfaceClockTimer.Tick += delegate
            {
                UpdateInterfaceClock();
            };
            // This is called once directly, so the clock shows a value before the first one-second
            // tick.
            UpdateInterfaceClock();
            interfaceClockTimer.Start();
            UpdateUnattendedAutostart();
            // The telemetry timer gets a 60-second interval and a handler here, but this method
            // does not start it.
            hostTelemetryTimer.Interval = 60000;
            hostTelemetryTimer.Tick += async delegate
            {
                await SendHostTelemetry();
            };
            InitializeTaAnalysis();
            InitializeServiceMonitoring();
            InitializeUpdates();
            InitializeJaldeLiaIntegration();
        }

        // Eigene Kennung dieses PCs anlegen und sofort speichern: PC-ID und Passwort im Support-Modus,
        // eigene ID, Passwort (für "PC freigeben") und Supporter-ID im Technikermodus.
        private void EnsureModeIdentity()
        {
            // changed becomes true when any value is generated, so SaveSettings runs at most once
            // and not at all when every value was already loaded. Only the current mode's values
            // are checked; the other mode's values stay as they are.
            bool changed = false;
            if (supportMode)
            {
                if (string.IsNullOrWhiteSpace(supportDeviceId))
                {
                    // A number from 100000000 to 999999999 (nine digits) is turned into a string
                    // and passed through NormalizeClientId.
                    supportDeviceId = NormalizeClientId(CreateSecurePinNumber(100000000, 999999999).ToString());
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(supportAccessPassword))
                {
                    supportAccessPassword = GenerateComplexPassword();
                    changed = true;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(technicianDeviceId))
                {
                    technicianDeviceId = NormalizeClientId(CreateSecurePinNumber(100000000, 999999999).ToString());
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(technicianAccessPassword))
                {
                    technicianAccessPassword = GenerateComplexPassword();
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(technicianSupporterId))
                {
                    // The supporter id is SUP- followed by RandomCode's result from its fourth
                    // character on.
                    technicianSupporterId = "SUP-" + RandomCode().Substring(3);
                    changed = true;
                }
            }
            if (changed)
            {
                SaveSettings();
            }
        }

        private void InitializeModernRemoteUi()
        {
            if (supportMode)
            {
                InitializeModernSupportUi();
            }
            else
            {
                InitializeModernTechnicianUi();
            }
        }

        // Gegenstück zu InitializeModernTechnicianUi für den Support-Client: Serverstatus, Sitzungsstatus,
        // verbundene Techniker, Programmversion und Update-Hinweis im Support-Fenster.
        private void InitializeModernSupportUi()
        {
            modernSupportServerDot.Text = "●";
            modernSupportServerDot.AutoSize = true;
            modernSupportServerDot.Font = new Font("Segoe UI", 10);
            modernSupportServerDot.Margin = new Padding(0, 0, 3, 0);
            modernSupportServerText.AutoSize = true;
            modernSupportServerText.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            modernSupportServerText.ForeColor = ModernDark;
            modernSupportServerText.Margin = new Padding(0, 3, 12, 0);
            modernSupportSessionState.AutoSize = true;
            modernSupportSessionState.Font = new Font("Segoe UI", 8.5f);
            modernSupportSessionState.ForeColor = ModernMuted;
            modernSupportSessionState.Margin = new Padding(0, 3, 0, 0);
            // Server dot, server text and session state share one non-wrapping row 24 pixels high.
            FlowLayoutPanel serverRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 24, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(3, 2, 3, 0) };
            serverRow.Controls.Add(modernSupportServerDot);
            serverRow.Controls.Add(modernSupportServerText);
            serverRow.Controls.Add(modernSupportSessionState);

            modernSupportTechnicians.AutoSize = true;
            modernSupportTechnicians.Font = new Font("Segoe UI", 8.5f);
            modernSupportTechnicians.ForeColor = ModernDark;
            modernSupportTechnicians.Margin = new Padding(0, 5, 12, 0);
            supportUpdateIndicator.AutoSize = true;
            supportUpdateIndicator.FlatStyle = FlatStyle.Flat;
            supportUpdateIndicator.FlatAppearance.BorderSize = 0;
            supportUpdateIndicator.ForeColor = ModernDark;
            supportUpdateIndicator.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            supportUpdateIndicator.Cursor = Cursors.Hand;
            supportUpdateIndicator.Margin = new Padding(0);
            // Clicking the update indicator starts a manual update check, passing true.
            supportUpdateIndicator.Click += async delegate { await CheckForUpdatesManuallyAsync(true); };
            FlowLayoutPanel technicianRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 28, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(3, 0, 3, 0) };
            technicianRow.Controls.Add(modernSupportTechnicians);
            technicianRow.Controls.Add(supportUpdateIndicator);

            // Direkt unter der Statuszeile einordnen (angedockte Steuerelemente werden in umgekehrter Reihenfolge angeordnet).
            int stateIndex = supportPanel.Controls.GetChildIndex(supportState);
            supportPanel.Controls.Add(technicianRow);
            supportPanel.Controls.Add(serverRow);
            // serverRow is set first and technicianRow second, so technicianRow ends at stateIndex
            // and serverRow one index above it; swapping the two calls would swap the rows.
            supportPanel.Controls.SetChildIndex(serverRow, stateIndex);
            supportPanel.Controls.SetChildIndex(technicianRow, stateIndex);

            modernSupportBrandInfo.Dock = DockStyle.Bottom;
            modernSupportBrandInfo.Height = 14;
            modernSupportBrandInfo.TextAlign = ContentAlignment.MiddleRight;
            modernSupportBrandInfo.Font = new Font("Segoe UI", 7f);
            modernSupportBrandInfo.ForeColor = ModernMuted;
            modernSupportBrandInfo.BackColor = Color.White;
            // The brand line is added next to the full logo only when the logo already has a
            // parent; otherwise it is configured but never placed.
            if (fullLogo.Parent != null)
            {
                fullLogo.Parent.Controls.Add(modernSupportBrandInfo);
            }

            // The initial state shows the server as not connected with empty text; the technician
            // and update displays are then filled from current values.
            SetModernServerState(false, "");
            UpdateSupportTechnicianDisplay();
            RefreshLocalUpdateIndicators();
        }

        private string TechnicianIdentityText()
        {
            // The name and its separator are left out when no name is set, so the text then starts
            // directly with Supporter-ID:.
            return (string.IsNullOrWhiteSpace(technicianName) ? "" : technicianName + " · ")
                + "Supporter-ID: " + technicianSupporterId
                + " · Firma: " + technicianCompanyName;
        }

        private async Task<Dictionary<string, object>> CollectHostTelemetry()
        {
            ComputerInfo info = new ComputerInfo();
            // The sum available + total − available is simply the total physical memory, raised to
            // at least 1 so the percentage below never divides by zero.
            double total = Math.Max(1, (double)info.AvailablePhysicalMemory + info.TotalPhysicalMemory - info.AvailablePhysicalMemory);
            double usedMemory = Math.Max(0, info.TotalPhysicalMemory - info.AvailablePhysicalMemory);
            // Example: 16 GiB total with 4 GiB available gives 12 GiB used and 75 % memory.
            double memoryPercent = 100.0 * usedMemory / total;
            // Mono/Linux: kein Windows-Systemverzeichnis (leer, GetPathRoot("") wirft), dann das Laufwerk des Temp-Ordners.
            string systemRoot = Path.GetPathRoot(string.IsNullOrEmpty(Environment.SystemDirectory) ? Path.GetTempPath() : Environment.SystemDirectory);
            DriveInfo drive = new DriveInfo(systemRoot);
            // The drive holding the system directory (or the temp folder) sets diskPercent and
            // freeDiskPercent; a zero TotalSize gives 0 % instead of dividing.
            double diskPercent = drive.TotalSize > 0 ? 100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize : 0;
            double cpuPercent = await JaldeLiaApp.CatalogClient.GetCpuPercent();
            // -1 marks that no battery was found; the battery fields are then left out of the
            // message entirely.
            double batteryPercent = -1;
            bool batteryCharging = false;
            try
            {
                PowerStatus powerStatus = SystemInformation.PowerStatus;
                if (powerStatus.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery && powerStatus.BatteryLifePercent >= 0)
                {
                    // BatteryLifePercent is a fraction, so 0.83 becomes 83, and the result is
                    // clamped to 0–100. Charging also counts as true whenever the device runs on
                    // mains power.
                    batteryPercent = Math.Max(0, Math.Min(100, powerStatus.BatteryLifePercent * 100.0));
                    batteryCharging = powerStatus.BatteryChargeStatus == BatteryChargeStatus.Charging || powerStatus.PowerLineStatus == PowerLineStatus.Online;
                }
            }
            catch (NotImplementedException)
            {
                // Mono liefert den Akkustand nur unter Windows; die übrige Telemetrie geht trotzdem hinaus.
            }

            List<Dictionary<string, object>> disks = new List<Dictionary<string, object>>();
            foreach (DriveInfo candidate in DriveInfo.GetDrives())
            {
                // Drives that aren't ready are skipped before their sizes are read, since reading
                // the size of a not-ready drive throws. Zero-size drives are skipped so that
                // usedPercent cannot divide by zero.
                if (!candidate.IsReady || candidate.TotalSize <= 0)
                {
                    continue;
                }
                // drive drops the trailing backslash (C:\ becomes C:), while systemDrive compares
                // the untrimmed Name with systemRoot, so both sides keep their backslash.
                disks.Add(new Dictionary<string, object>
                {
                    {"drive", candidate.Name.TrimEnd('\\')},
                    {"label", candidate.VolumeLabel},
                    {"format", candidate.DriveFormat},
                    {"totalBytes", candidate.TotalSize},
                    {"freeBytes", candidate.AvailableFreeSpace},
                    {"usedBytes", candidate.TotalSize - candidate.AvailableFreeSpace},
                    {"usedPercent", (100.0 * (candidate.TotalSize - candidate.AvailableFreeSpace) / candidate.TotalSize)},
                    {"systemDrive", string.Equals(candidate.Name, systemRoot, StringComparison.OrdinalIgnoreCase)}
                });
            }

            List<string> warnings = new List<string>();
            // The warning thresholds are 100 for CPU and 90 % or more for memory and the system
            // drive; 92.4 % memory, for example, adds a warning showing 92 %.
            if (cpuPercent >= 100)
            {
                warnings.Add("CPU-Last aktuell 100 %");
            }
            if (memoryPercent >= 90)
            {
                warnings.Add("Arbeitsspeicher zu " + memoryPercent.ToString("0") + " % belegt");
            }
            if (diskPercent >= 90)
            {
                warnings.Add("Systemlaufwerk zu " + diskPercent.ToString("0") + " % belegt");
            }

            List<Dictionary<string, object>> failedServices = new List<Dictionary<string, object>>();
            IEnumerable<Dictionary<string, object>> services;
            try
            {
                services = serviceSnapshot;
            }
            catch (MissingMethodException)
            {
                // Mono kennt ServiceController.StartType nicht; die übrige Telemetrie geht trotzdem hinaus.
                services = new List<Dictionary<string, object>>();
            }
            foreach (Dictionary<string, object> service in services)
            {
                string currentState = Convert.ToString(service["Status"]);
                string startupType = Convert.ToString(service["StartType"]);
                // A service counts as failed only when its start type is Automatic and it is
                // neither running nor starting: Automatic with Stopped fails, Manual with Stopped
                // does not.
                bool failed = startupType == "Automatic" && currentState != "Running" && currentState != "StartPending";
                if (!failed)
                {
                    continue;
                }

                // State and start type are turned into German labels for display; the English
                // names are used only for the test above.
                failedServices.Add(new Dictionary<string, object>
                {
                    {"name", Convert.ToString(service["Name"])},
                    {"displayName", Convert.ToString(service["DisplayName"])},
                    {"status", StatusText(currentState)},
                    {"startup", StartupText(startupType)}
                });
            }
            if (failedServices.Count > 0)
            {
                // One summary warning counts the failed services; three stopped automatic services
                // add a warning beginning with 3.
                warnings.Add(failedServices.Count + " automatische Dienste nicht aktiv");
            }

            Dictionary<string, object> message = new Dictionary<string, object>();
            message["type"] = "host-telemetry";
            message["cpuPercent"] = cpuPercent;
            message["memoryPercent"] = memoryPercent;
            message["diskPercent"] = diskPercent;
            if (batteryPercent >= 0)
            {
                message["batteryPercent"] = batteryPercent;
                message["batteryCharging"] = batteryCharging;
            }
            message["disks"] = disks;
            message["failedServices"] = failedServices;
            message["warnings"] = warnings;

            // Felder, aus denen der Techniker seine Ziel-Karte (AvailableTarget) und die Gerätedetails füllt.
            List<string> driveList = new List<string>();
            foreach (Dictionary<string, object> disk in disks)
            {
                // Each drive becomes drive|totalBytes|freeBytes, and the entries are joined with
                // semicolons below, e.g. C:|512000000000|128000000000;D:|….
                driveList.Add(disk["drive"] + "|" + disk["totalBytes"] + "|" + disk["freeBytes"]);
            }
            message["clientVersion"] = JaldeLiaVersion;
            message["windowsVersion"] = info.OSFullName;
            message["computerName"] = Environment.MachineName;
            message["windowsUser"] = CurrentSupportUserName();
            // This is the whole-number percent of free space on the system drive, computed in long
            // arithmetic and truncated: 50 GB free of 200 GB gives 25.
            message["freeDiskPercent"] = drive.TotalSize > 0 ? (int)(100L * drive.AvailableFreeSpace / drive.TotalSize) : 0;
            message["drives"] = string.Join(";", driveList.ToArray());
            message["totalRamBytes"] = (long)info.TotalPhysicalMemory;
            message["freeRamBytes"] = (long)info.AvailablePhysicalMemory;
            // Registry.GetValue returns the default "" when the value is missing and null when the
            // key is missing; Convert.ToString turns null into "", so Trim never sees null.
            message["processor"] = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "")).Trim();
            // The "o" format writes a round-trip ISO 8601 timestamp in UTC.
            message["lastStatusUtc"] = DateTime.UtcNow.ToString("o");
            // The three Append calls add further fields to the same dictionary after the base
            // fields, so any key they reuse replaces the value set above.
            AppendServiceMonitoringTelemetry(message);
            AppendTaTelemetry(message);
            AppendTankServiceTelemetry(message);
            return message;
        }

        // Windows-Dienste dieses PCs mit Name, Anzeigename, Status und Starttyp (für die Telemetrie).
        private IEnumerable<Dictionary<string, object>> serviceSnapshot
        {
            get
            {
                // Each access enumerates the services again; nothing is cached between telemetry
                // runs.
                List<Dictionary<string, object>> services = new List<Dictionary<string, object>>();
                try
                {
                    foreach (ServiceController controller in ServiceController.GetServices())
                    {
                        using (controller)
                        {
                            // A service whose properties can't be read raises
                            // InvalidOperationException and is left out. Any other failure ends
                            // the whole loop in the outer catch, which returns what was gathered
                            // so far.
                            try
                            {
                                services.Add(new Dictionary<string, object>
                                {
                                    {"Name", controller.ServiceName},
                                    {"DisplayName", controller.DisplayName},
                                    {"Status", controller.Status.ToString()},
                                    {"StartType", controller.StartType.ToString()}
                                });
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
                return services;
            }
        }

        private static string StatusText(string status)
        {
            // ServiceControllerStatus names map to German labels; unknown values pass through
            // unchanged and null becomes an empty string.
            switch (status)
            {
                case "Running": return "Läuft";
                case "Stopped": return "Beendet";
                case "StartPending": return "Wird gestartet";
                case "StopPending": return "Wird beendet";
                case "Paused": return "Angehalten";
                case "PausePending": return "Wird angehalten";
                case "ContinuePending": return "Wird fortgesetzt";
                default: return status ?? "";
            }
        }

        private static string StartupText(string startType)
        {
            // Start-mode names map the same way; unknown values pass through and null becomes an
            // empty string.
            switch (startType)
            {
                case "Automatic": return "Automatisch";
                case "Manual": return "Manuell";
                case "Disabled": return "Deaktiviert";
                case "Boot": return "Beim Systemstart (Treiber)";
                case "System": return "Systemtreiber";
                default: return startType ?? "";
            }
        }

        private void ApplyEmbeddedBranding()
        {
            // Any failure is swallowed, so branding can stop partway with some images set and
            // others not.
            try
            {
                // The form icon comes from the executable's own icon; when none is returned, the
                // current icon stays.
                Icon embeddedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (embeddedIcon != null)
                {
                    Icon = embeddedIcon;
                }
                // A missing resource gives a null stream and leaves the picture unchanged.
                using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JaldeLiaLogo.png"))
                {
                    if (logoStream != null)
                    {
                        using (Image logoImage = Image.FromStream(logoStream))
                        {
                            // The image is copied into a new Bitmap because GDI+ needs the source
                            // stream to stay open for an image loaded from it; the copy lets both
                            // the stream and the source image be disposed here.
                            supportLogo.Image = new Bitmap(logoImage);
                        }
                    }
                }
                using (Stream fullLogoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JaldeLiaFullLogo.png"))
                {
                    if (fullLogoStream != null)
                    {
                        using (Image fullLogoImage = Image.FromStream(fullLogoStream))
                        {
                            fullLogo.Image = new Bitmap(fullLogoImage);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void ConfigureTechnicianMode(Control hint)
        {
            Text = "JaldeLia Fernwartung v" + JaldeLiaVersion;
            TopMost = false;
            topmost.Checked = false;
            hint.Visible = false;
            techKey.Text = "";

            bannerPanel.Height = 78;
            // The full logo is docked left in the banner; calling BringToFront on the logo and
            // then on toggleSettings sets their order in the banner's docking.
            fullLogo.Dock = DockStyle.Left;
            fullLogo.Width = 330;
            fullLogo.SizeMode = PictureBoxSizeMode.Zoom;
            fullLogo.BackColor = Color.White;
            bannerPanel.Controls.Add(fullLogo);
            fullLogo.BringToFront();
            toggleSettings.BringToFront();
            // Role is set to index 1 before it is hidden and removed, so that value stays selected
            // although the user can't change it.
            role.SelectedIndex = 1;
            role.Visible = false;
            sessionLabel.Visible = false;
            sessionField.Visible = false;
            pinLabel.Visible = false;
            pinField.Visible = false;
            techKeyLabel.Visible = false;
            techKey.Visible = false;
            deviceNameLabel.Visible = false;
            deviceName.Visible = false;
            // The session, PIN, key, device-name, role and control-permission controls are taken
            // out of the config table; their properties can still be set afterwards.
            config.Controls.Remove(sessionLabel);
            config.Controls.Remove(sessionField);
            config.Controls.Remove(pinLabel);
            config.Controls.Remove(pinField);
            config.Controls.Remove(techKeyLabel);
            config.Controls.Remove(techKey);
            config.Controls.Remove(deviceNameLabel);
            config.Controls.Remove(deviceName);
            config.Controls.Remove(role);
            config.Controls.Remove(allowControl);
            config.Height = 145;
            Label targetLabel = new Label { Text = "Verfügbare Ziele", AutoSize = true, Anchor = AnchorStyles.Left };
            // Row 0 becomes the label in column 2, the target list across columns 3–5, reload in
            // column 6 and connect in column 7.
            Add(config, targetLabel, 2, 0);
            config.SetColumnSpan(targetLabel, 1);
            config.SetCellPosition(availableTargets, new TableLayoutPanelCellPosition(3, 0));
            config.SetColumnSpan(availableTargets, 3);
            config.SetCellPosition(refreshTargets, new TableLayoutPanelCellPosition(6, 0));
            config.SetCellPosition(start, new TableLayoutPanelCellPosition(7, 0));
            // Whatever control sits in column 0, row 2 moves up to row 1 beside the quality
            // preset; if that cell is empty, nothing moves.
            Control presetLabel = config.GetControlFromPosition(0, 2);
            if (presetLabel != null)
            {
                config.SetCellPosition(presetLabel, new TableLayoutPanelCellPosition(0, 1));
            }
            config.SetCellPosition(qualityPreset, new TableLayoutPanelCellPosition(1, 1));
            config.SetCellPosition(topmost, new TableLayoutPanelCellPosition(4, 1));
            config.SetColumnSpan(topmost, 2);
            config.SetCellPosition(stop, new TableLayoutPanelCellPosition(6, 1));
            manualConnect.Text = "PC-ID / Passwort";
            Add(config, manualConnect, 7, 1);
            config.SetCellPosition(status, new TableLayoutPanelCellPosition(0, 2));
            // Status spans all eight columns of row 2; row 3 then holds the identity row across
            // seven columns plus the settings button.
            config.SetColumnSpan(status, 8);
            technicianIdentity.Text = TechnicianIdentityText();
            technicianIdentity.AutoSize = true;
            technicianIdentity.Margin = new Padding(0, 7, 8, 0);
            copyTechnicianSupporterId.Text = "Kopieren";
            copyTechnicianSupporterId.AutoSize = true;
            copyTechnicianSupporterId.Height = 27;
            copyTechnicianSupporterId.Margin = new Padding(0, 2, 0, 0);
            technicianIdentityRow.Dock = DockStyle.Fill;
            technicianIdentityRow.FlowDirection = FlowDirection.LeftToRight;
            technicianIdentityRow.WrapContents = false;
            technicianIdentityRow.Controls.Add(technicianIdentity);
            technicianIdentityRow.Controls.Add(copyTechnicianSupporterId);
            Add(config, technicianIdentityRow, 0, 3);
            config.SetColumnSpan(technicianIdentityRow, 7);
            technicianSettings.Text = "Technikerzugang";
            technicianSettings.Dock = DockStyle.Fill;
            Add(config, technicianSettings, 7, 3);
            refreshTargets.Text = "Ziele neu laden";
            start.Text = "Ziel verbinden";
            technicianSettings.Click += delegate
            {
                OpenJaldeLiaApiSettings();
            };
            technicianSettingsHint.SetToolTip(technicianSettings, "JALDELIA-Anmeldung oder einmaligen Einrichtungscode verwalten.");
            copyTechnicianSupporterId.Click += delegate
            {
                CopyValue(technicianSupporterId, "Supporter-ID");
            };
            InitializeTechnicianToolbar();
            MinimumSize = new Size(900, 600);
            // Size.Empty removes any maximum size; the window starts at the compact size with the
            // screen area hidden and the expanded flag cleared.
            MaximumSize = Size.Empty;
            Size = technicianCompactSize;
            screen.Visible = false;
            technicianWindowExpanded = false;

            manualConnect.Click += async delegate
            {
                // When the status mentions Verbunden and a session id exists, the button only
                // copies that id, trimmed and upper-cased, to the clipboard. Otherwise it clears
                // the session, shows the entry fields, loads the targets and starts the periodic
                // refresh.
                if (status.Text.IndexOf("Verbunden", StringComparison.OrdinalIgnoreCase) >= 0 && !string.IsNullOrWhiteSpace(session.Text))
                {
                    Clipboard.SetText(session.Text.Trim().ToUpperInvariant());
                    status.Text = "PC-ID bereits in die Zwischenablage kopiert.";
                    return;
                }
                session.Text = "";
                sessionField.Visible = true;
                sessionLabel.Visible = true;
                pinField.Visible = true;
                pinLabel.Visible = true;
                deviceNameLabel.Visible = false;
                deviceName.Visible = false;
                await LoadAvailableTargets();
                targetRefreshTimer.Start();
            };
            availableTargets.DoubleClick += async delegate
            {
                // A double click with no selection does nothing. An item that isn't an
                // AvailableTarget clears the session, and StartAsync runs only when a session id
                // was taken from the item.
                if (availableTargets.SelectedIndex < 0)
                {
                    return;
                }
                session.Text = availableTargets.SelectedItem is AvailableTarget ? ((AvailableTarget)availableTargets.SelectedItem).Session : "";
                pinField.Select();
                if (!string.IsNullOrWhiteSpace(session.Text))
                {
                    await StartAsync();
                }
            };
            // Targets reload every 15 seconds once the manual-connect button has started this
            // timer.
            targetRefreshTimer.Interval = 15000;
            targetRefreshTimer.Tick += async delegate
            {
                await LoadAvailableTargets();
            };
            // The blink timer gets a 650 ms interval and its tick handler here; it is not started
            // in this method.
            taCardBlinkTimer.Interval = 650;
            taCardBlinkTimer.Tick += TaCardBlinkTimerTick;
            Shown += RemoteForm_Shown;
        }
    }
}
