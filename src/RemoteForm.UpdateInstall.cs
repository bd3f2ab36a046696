/*
 * Downloads, verifies and hands off a program update to a separate updater process, then exits the
 * running program. A manual check loads a manifest and calls DownloadAndStartUpdate when
 * ShowManualUpdateResult returns true. That method fetches each offered package through
 * DownloadVerifiedFile into one timestamped folder, builds the updater's command line and starts
 * it. The updateInProgress field blocks overlapping runs and is cleared only on failure, because
 * success ends in Application.Exit. For remote requests, stage changes are forwarded through
 * ReportUpdateStage; local runs skip that reporting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Entry point for installing a manifest's update, used by both manual and remote requests;
        /// any exception is rethrown to the caller after the in-progress flag is reset.
        /// </summary>
        async Task DownloadAndStartUpdate(UpdateManifest manifest, bool remoteRequest)
        {
            // A second call while one is running returns at once instead of downloading again.
            if (updateInProgress) { return; }
            updateInProgress = true;
            try
            {
                bool serviceInstalled = supportMode && JaldeLiaServiceManagement.IsInstalled();
                // A remote request on a machine with the service installed must run with
                // administrator rights, otherwise it fails here before anything is downloaded.
                if (remoteRequest && serviceInstalled && !JaldeLiaServiceManagement.IsAdministrator())
                {
                    throw new UnauthorizedAccessException("Der Updateauftrag muss vom LocalSystem-Systemagent des installierten Dienstes verarbeitet werden.");
                }
                // System-agent updates store packages under the machine-wide application data
                // folder; all others use the per-user local folder.
                bool systemAgentUpdate = serviceInstalled || serviceSystemAgent;
                string root = systemAgentUpdate ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(root, "galvilia", "JaldeLia", "Updates");
                Directory.CreateDirectory(dir);
                // UTC time down to milliseconds, shared by every file of this run so packages from
                // different runs do not overwrite each other.
                string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                string packagePath = Path.Combine(dir, "program-" + stamp + ".exe");
                // An empty path means the manifest offers no service package; later steps test for
                // this with IsNullOrWhiteSpace.
                string servicePackagePath = string.IsNullOrWhiteSpace(manifest.serviceUrl) ? "" : Path.Combine(dir, "service-" + stamp + ".exe");
                // Tank-maintenance files are updated only in support mode with TA analysis enabled
                // and an existing app.py in the install root.
                bool updateTankMaintenance = supportMode && taAnalysisEnabled && File.Exists(Path.Combine(TankMaintenanceInstallRoot, "app.py"));
                // If either of the two tank-maintenance URLs is missing, that part is logged and
                // dropped while the program update goes on.
                if (updateTankMaintenance && (String.IsNullOrWhiteSpace(manifest.tankServiceAppUrl) || String.IsNullOrWhiteSpace(manifest.tankServiceActionsUrl)))
                {
                    WriteUpdateDiagnostic("TA_SERVICE_UPDATE_NOT_OFFERED", "TA-Betrieb ist aktiv, das Supportupdate enthält jedoch kein ZalmerexTankstellenService-Paket.");
                    updateTankMaintenance = false;
                }
                string tankServiceAppPackagePath = updateTankMaintenance ? Path.Combine(dir, "zalmerex-tankstellen-app-" + stamp + ".py") : "";
                string tankServiceActionsPackagePath = updateTankMaintenance ? Path.Combine(dir, "zalmerex-tankstellen-actions-" + stamp + ".ps1") : "";
                string updaterPath = string.IsNullOrWhiteSpace(manifest.updaterUrl) ? "" : Path.Combine(dir, "updater-" + stamp + ".exe");
                // Resets the remote progress marker before the first stage report.
                lastRemoteUpdateProgress = -10;
                WriteUpdateDiagnostic("UPDATE_START", "Installiert=v" + JaldeLiaVersion + " · Ziel=v" + manifest.version + " · Fernauftrag=" + remoteRequest);
                await ReportUpdateStage("downloading", "Programmupdate v" + manifest.version + " wird geladen …", 0, remoteRequest);
                await DownloadVerifiedFile(manifest.url, manifest.sha256, manifest.signerThumbprint, packagePath, "Programm", remoteRequest);
                if (!String.IsNullOrWhiteSpace(servicePackagePath))
                {
                    await ReportUpdateStage("downloading", "Dienstupdate wird geladen …", 0, remoteRequest);
                    await DownloadVerifiedFile(manifest.serviceUrl, manifest.serviceSha256, manifest.signerThumbprint, servicePackagePath, "Dienst", remoteRequest);
                }
                if (updateTankMaintenance)
                {
                    await ReportUpdateStage("downloading", "ZalmerexTankstellenService wird geladen …", 0, remoteRequest);
                    // An empty thumbprint makes DownloadVerifiedFile skip the signer check, so
                    // these two script files are checked by SHA-256 alone.
                    await DownloadVerifiedFile(manifest.tankServiceAppUrl, manifest.tankServiceAppSha256, "", tankServiceAppPackagePath, "ZalmerexTankstellenService app.py", remoteRequest);
                    await DownloadVerifiedFile(manifest.tankServiceActionsUrl, manifest.tankServiceActionsSha256, "", tankServiceActionsPackagePath, "ZalmerexTankstellenService tank-actions.ps1", remoteRequest);
                }
                if (!String.IsNullOrWhiteSpace(updaterPath))
                {
                    await ReportUpdateStage("downloading", "Updateprogramm wird geladen …", 0, remoteRequest);
                    await DownloadVerifiedFile(manifest.updaterUrl, manifest.updaterSha256, manifest.signerThumbprint, updaterPath, "Updater", remoteRequest);
                }
                string currentExe = Application.ExecutablePath;
                string currentUpdater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaldeLiaUpdater.exe");
                // A downloaded updater is preferred; without one, the updater next to the running
                // executable must exist.
                string updater = String.IsNullOrWhiteSpace(updaterPath) ? currentUpdater : updaterPath;
                if (!File.Exists(updater)) { throw new FileNotFoundException("JaldeLiaUpdater.exe fehlt neben der Anwendung und wurde nicht im Manifest angeboten.", updater); }
                var arguments = new StringBuilder();
                // The updater receives this process's id so it can wait for the program to exit
                // before replacing files.
                arguments.Append("--wait-pid ").Append(Process.GetCurrentProcess().Id);
                arguments.Append(" --target ").Append(QuoteUpdateArgument(currentExe));
                arguments.Append(" --package ").Append(QuoteUpdateArgument(packagePath));
                arguments.Append(" --restart-args ").Append(QuoteUpdateArgument(CurrentRestartArguments()));
                arguments.Append(" --log ").Append(QuoteUpdateArgument(Path.Combine(dir, "update.log")));
                // When a new updater was downloaded, the updater is also told to replace the
                // installed one.
                if (!String.IsNullOrWhiteSpace(updaterPath)) { arguments.Append(" --updater-target ").Append(QuoteUpdateArgument(currentUpdater)); arguments.Append(" --updater-package ").Append(QuoteUpdateArgument(updaterPath)); }
                if (serviceInstalled)
                {
                    arguments.Append(" --service ").Append(QuoteUpdateArgument("ZalmeRiaService"));
                    if (!String.IsNullOrWhiteSpace(servicePackagePath))
                    {
                        arguments.Append(" --service-target ").Append(QuoteUpdateArgument(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalmeRiaService.exe")));
                        arguments.Append(" --service-package ").Append(QuoteUpdateArgument(servicePackagePath));
                    }
                }
                if (updateTankMaintenance)
                {
                    arguments.Append(" --tank-service-task ").Append(QuoteUpdateArgument("ZalmerexTankstellenService"));
                    arguments.Append(" --tank-service-app-target ").Append(QuoteUpdateArgument(Path.Combine(TankMaintenanceInstallRoot, "app.py")));
                    arguments.Append(" --tank-service-app-package ").Append(QuoteUpdateArgument(tankServiceAppPackagePath));
                    arguments.Append(" --tank-service-actions-target ").Append(QuoteUpdateArgument(Path.Combine(TankMaintenanceInstallRoot, "tank-actions.ps1")));
                    arguments.Append(" --tank-service-actions-package ").Append(QuoteUpdateArgument(tankServiceActionsPackagePath));
                }
                // Remote installs pass --silent; local installs show a message instead.
                if (remoteRequest) { arguments.Append(" --silent"); }
                var start = new ProcessStartInfo(updater, arguments.ToString()) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(updater) };
                // Elevation is requested only when the service or tank-maintenance files are
                // involved and the process is not already an administrator.
                if ((serviceInstalled || updateTankMaintenance) && !JaldeLiaServiceManagement.IsAdministrator()) { start.Verb = "runas"; }
                await ReportUpdateStage("installing", "Download geprüft · Installation und Neustart beginnen …", 100, remoteRequest);
                WriteUpdateDiagnostic("UPDATER_START", updater + " " + arguments.ToString());
                // The target version is recorded before the updater starts, since the program
                // exits right after.
                WritePendingUpdateCompletion(manifest.version);
                Process.Start(start);
                if (!remoteRequest) { ShowModernMessage("Update wird installiert", "JALDELIA wird jetzt beendet, aktualisiert und anschließend neu gestartet.", false); }
                modernProgramClosing = true;
                Application.Exit();
            }
            catch { updateInProgress = false; throw; }
        }

        /// <summary>
        /// Downloads one package into memory, writes it to target, and accepts it only if its
        /// SHA-256 matches and, when a thumbprint is given, VerifySigner succeeds.
        /// </summary>
        async Task DownloadVerifiedFile(string address, string expectedHash, string signerThumbprint, string target, string label, bool remoteRequest)
        {
            ValidateUpdateUri(address);
            byte[] bytes;
            using (var client = CreateUpdateWebClient())
            {
                // Download progress for this file is forwarded under its label.
                client.DownloadProgressChanged += (sender, e) => ReportDownloadProgress(label, e.ProgressPercentage, remoteRequest);
                bytes = await client.DownloadDataTaskAsync(new Uri(address));
            }
            // Anything under 1024 bytes is rejected before it is written to disk.
            if (bytes == null || bytes.Length < 1024) { throw new InvalidDataException("Die heruntergeladene Updatedatei ist unvollständig."); }
            File.WriteAllBytes(target, bytes);
            string actual;
            // BitConverter yields text such as "AB-0F-…"; removing dashes and lowering it gives
            // "ab0f…" to compare with the normalized expected hash.
            using (var sha = SHA256.Create()) { actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
            if (!String.Equals(actual, NormalizeHash(expectedHash), StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is ignored so the checksum error is what reaches the caller.
                try { File.Delete(target); } catch { }
                throw new CryptographicException("Die SHA-256-Prüfsumme des Updates stimmt nicht.");
            }
            if (!String.IsNullOrWhiteSpace(signerThumbprint)) { VerifySigner(target, signerThumbprint); }
            WriteUpdateDiagnostic("DOWNLOAD_VERIFIED", label + " · " + bytes.Length + " Bytes · " + target);
        }

        /// <summary>
        /// Background check of the support manifest, skipped in support mode and throttled to once
        /// per ten minutes unless forced; failures are only logged.
        /// </summary>
        async Task CheckForUpdatesQuietAsync(bool force)
        {
            if (supportMode) { return; }
            // Example: checked four minutes ago and not forced, so it returns without loading.
            if (!force && DateTime.UtcNow - supportManifestCheckedUtc < TimeSpan.FromMinutes(10)) { return; }
            // The timestamp is set before loading, so a failed check also counts toward the
            // ten-minute wait.
            supportManifestCheckedUtc = DateTime.UtcNow;
            try { RememberManifest(true, await LoadUpdateManifest(true)); }
            catch (Exception exception) { WriteUpdateDiagnostic("SUPPORT_MANIFEST_CHECK_FAILED", exception.Message); }
        }

        /// <summary>
        /// User-started check that reports errors in a dialog, then installs when
        /// ShowManualUpdateResult returns true.
        /// </summary>
        async Task CheckForUpdatesManuallyAsync(bool support)
        {
            // While an update runs, the current local message is shown and no new check starts.
            if (updateInProgress) { ShowModernMessage("Update läuft", localUpdateMessage, false); return; }
            SetLocalUpdateState("checking", "Serverversion wird geprüft …");
            UpdateManifest manifest;
            try
            {
                manifest = await LoadUpdateManifest(support);
                RememberManifest(support, manifest);
            }
            catch (Exception exception)
            {
                SetLocalUpdateState("error", "Updateprüfung nicht möglich: " + exception.Message);
                WriteUpdateDiagnostic("MANUAL_CHECK_FAILED", exception.ToString());
                ShowModernMessage("Updateprüfung fehlgeschlagen", "Installiert: v" + JaldeLiaVersion + "\r\nServerversion: nicht abrufbar\r\n\r\n" + exception.Message + "\r\n\r\nDiagnoseprotokoll:\r\n" + UpdateDiagnosticLogPath(), true);
                return;
            }
            // An update counts as available only for a non-null manifest whose version
            // IsNewerVersion reports as newer than the installed one.
            bool available = manifest != null && IsNewerVersion(manifest.version, JaldeLiaVersion);
            SetLocalUpdateState(available ? "available" : "current", available ? "Update erforderlich · v" + manifest.version + " verfügbar" : "Aktuell · installiert v" + JaldeLiaVersion + " · Server v" + manifest.version);
            WriteUpdateDiagnostic("MANUAL_CHECK_RESULT", "Server=v" + manifest.version + " · installiert=v" + JaldeLiaVersion + " · " + (available ? "Update verfügbar" : "Aktuell"));
            if (!ShowManualUpdateResult(manifest, available)) { return; }
            // Failures from the install path arrive here after DownloadAndStartUpdate has cleared
            // its in-progress flag.
            try { await DownloadAndStartUpdate(manifest, false); }
            catch (Exception exception)
            {
                SetLocalUpdateState("failed", "Update fehlgeschlagen: " + exception.Message);
                WriteUpdateDiagnostic("MANUAL_UPDATE_FAILED", exception.ToString());
                ShowModernMessage("Update fehlgeschlagen", exception.Message + "\r\n\r\nDiagnoseprotokoll:\r\n" + UpdateDiagnosticLogPath(), true);
            }
        }

        /// <summary>
        /// Forwards a stage to SetLocalUpdateStateAsync only for remote requests; local calls
        /// return without effect.
        /// </summary>
        async Task ReportUpdateStage(string stateValue, string message, int progress, bool remoteRequest)
        {
            if (!remoteRequest) { return; }
            // Negative progress leaves the marker unchanged; 100 is stored as -1 and values such
            // as 0 or 40 are stored as given.
            if (progress >= 0) { lastRemoteUpdateProgress = progress == 100 ? -1 : progress; }
            var body = new System.Collections.Generic.Dictionary<string, object>();
            body["state"] = stateValue;
            body["message"] = message;
            body["progress"] = progress;
            // The values are put in a dictionary and read back through Get and IntValue before
            // being passed on.
            await SetLocalUpdateStateAsync(Get(body, "state"), Get(body, "message"), IntValue(body, "progress"), remoteRequest);
        }
    }
}
