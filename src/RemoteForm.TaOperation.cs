/*
 * Runs the tank-operation (TA) features of the remote form, on both the supported target PC and
 * the technician side. On the target, a timer-driven analysis takes snapshots of the TA computer
 * on a worker thread, stores them under a lock, posts emergency-ticket updates when the error
 * state flips, and sends host telemetry. Technician configuration messages switch analysis on or
 * off, store ticket credentials, and can download and run an elevated PowerShell installer for the
 * tank service. On the technician side, a restart handler walks the user through confirmations and
 * shows progress, and a relay helper starts a restart operation and polls its status.
 */
using System;
using System.Web;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Threading.Tasks;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Timer entry point. It is async void because event handlers must return void. Any
        /// exception is handled inside RefreshTaAnalysis.
        /// </summary>
        private async void TaAnalysisTimerTick(object sender, EventArgs e)
        {
            await RefreshTaAnalysis();
        }

        /// <summary>
        /// Skips work when support mode or TA analysis is off, and also while an earlier run is
        /// still awaiting. This keeps timer ticks from overlapping.
        /// </summary>
        private async Task RefreshTaAnalysis()
        {
            if (!supportMode || !taAnalysisEnabled || taAnalysisBusy)
            {
                return;
            }

            // Set before the first await and cleared in finally, so an exception or early return
            // can never leave analysis blocked.
            taAnalysisBusy = true;
            try
            {
                try
                {
                    // The analysis runs on the thread pool. The lock protects only the shared
                    // taSnapshot field, which other code may read while this method continues.
                    TaSnapshot snapshot = await Task.Run(() => AnalyzeTaComputer());
                    lock (taSnapshotLock)
                    {
                        taSnapshot = snapshot;
                    }
                    // Emergency reporting runs before telemetry, so each snapshot gets the same
                    // order: store, report a state change, then send telemetry if this instance is
                    // the connected host.
                    await ReportTaEmergencyState(snapshot);
                    if (connected && isHost)
                    {
                        await SendHostTelemetry();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                taAnalysisBusy = false;
            }
        }

        /// <summary>
        /// Answers every request with exactly one "ta-config-result" message that carries the
        /// request id. An early install failure sends ok=false and returns. Otherwise it sends
        /// ok=true, or ok=false if anything threw.
        /// </summary>
        private async Task HandleTaConfigurationAsync(Dictionary<string, object> message)
        {
            string requestId = Get(message, "requestId");
            bool desiredEnabled = BoolValue(message, "enabled");
            // The service install is considered only when TA is being enabled. Disabling never
            // installs anything.
            bool desiredInstall = desiredEnabled && BoolValue(message, "installTankService");
            string configurationError = "";

            try
            {
                // On disable, token and endpoint are cleared. ReportTaEmergencyState then returns
                // early because both are required.
                taEmergencyTicketToken = desiredEnabled ? Get(message, "taEmergencyTicketToken") : "";
                taEmergencyTicketEndpoint = desiredEnabled ? Get(message, "taEmergencyTicketEndpoint") : "";
                // Resetting the last reported state means an error that is already showing is
                // reported again as a new transition once analysis runs.
                taEmergencyErrorWasActive = false;
                // The enable flag is applied before any install attempt. So if the install fails
                // below, TA stays enabled even though the reply says ok=false.
                SetTaAnalysisEnabled(desiredEnabled, true);

                if (desiredInstall && !tankServiceInstalled)
                {
                    ShowSupportActivity("ZalmerexTankstellenService-Installation wurde vom Techniker angefordert. Die lokale Administratorfreigabe wird geprüft …");
                    if (!await InstallZalmerexTankstellenService())
                    {
                        await SendJson(new Dictionary<string, object>
                        {
                            { "type", "ta-config-result" },
                            { "requestId", requestId },
                            { "ok", false },
                            { "enabled", desiredEnabled },
                            { "message", "TA-Betrieb wurde gesetzt, aber ZalmerexTankstellenService konnte nicht installiert werden. Bitte JALDELIA Support am Ziel-PC interaktiv als Administrator starten und die UAC-Abfrage bestätigen." }
                        });
                        // Returning here skips the status refresh and the success reply. The
                        // failure reply above is the only answer for this request.
                        return;
                    }
                }

                // Refreshes tankServiceInstalled and tankServiceActive so the reply reflects the
                // real scheduled-task state. An install that just finished may still be reported
                // as not active.
                await RefreshZalmerexTankstellenServiceStatus();
                string resultMessage;
                if (!desiredEnabled)
                    resultMessage = "TA-Betrieb wurde am Ziel-PC deaktiviert.";
                else if (!tankServiceActive)
                    resultMessage = "TA-Betrieb aktiviert." + (desiredInstall ? " Der ZalmerexTankstellenService wurde nicht aktiv bestätigt." : "");
                else
                    resultMessage = "TA-Betrieb aktiviert. ZalmerexTankstellenService ist installiert und aktiv.";

                await SendJson(new Dictionary<string, object>
                {
                    { "type", "ta-config-result" },
                    { "requestId", requestId },
                    { "ok", true },
                    { "enabled", desiredEnabled },
                    { "message", resultMessage }
                });
            }
            catch (Exception ex)
            {
                // The error is only recorded here and sent after the try block. This also covers a
                // failure of the success reply itself, in which case a second, failing result is
                // sent.
                configurationError = "TA-Einstellung konnte am Ziel-PC nicht verarbeitet werden: " + ex.Message;
            }

            if (!string.IsNullOrWhiteSpace(configurationError))
            {
                await SendJson(new Dictionary<string, object>
                {
                    { "type", "ta-config-result" },
                    { "requestId", requestId },
                    { "ok", false },
                    { "enabled", desiredEnabled },
                    { "message", configurationError }
                });
            }
        }

        /// <summary>
        /// Returns true only if all three files downloaded, the script exited with code 0, and the
        /// install folder afterwards holds the expected files. Every other path returns false after
        /// showing a notice.
        /// </summary>
        private async Task<bool> InstallZalmerexTankstellenService()
        {
            // When running as the system-service agent, the method reports that admin rights are
            // needed and downloads nothing.
            if (serviceSystemAgent)
            {
                // BeginInvoke queues the notice on the form's UI thread instead of showing it from
                // this async context.
                BeginInvoke(new Action(ShowTankServiceAdminRequired));
                return false;
            }

            // A UTC timestamp down to milliseconds gives every attempt its own temp folder. The
            // finally block deletes it again.
            string setupFolder = Path.Combine(Path.GetTempPath(), "JaldeLia", "ZalmerexTankstellenService-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            try
            {
                Directory.CreateDirectory(setupFolder);
                foreach (string fileName in new[] { "app.py", "tank-actions.ps1", "Install-ZalmerexTankstellenService.ps1" })
                {
                    string address = TankMaintenanceDownloadRoot + fileName;
                    // Each download address is checked with ValidateUpdateUri before any bytes are
                    // fetched. If the check throws, the general catch reports the failure.
                    ValidateUpdateUri(address);
                    using (WebClient client = CreateUpdateWebClient())
                    {
                        await client.DownloadFileTaskAsync(new Uri(address), Path.Combine(setupFolder, fileName));
                    }
                }

                string script = Path.Combine(setupFolder, "Install-ZalmerexTankstellenService.ps1");
                // UseShellExecute must be true for the "runas" verb to take effect. Both paths are
                // passed through QuoteUpdateArgument so spaces survive on the PowerShell command
                // line.
                ProcessStartInfo start = new ProcessStartInfo("powershell.exe", "-NoLogo -NoProfile -ExecutionPolicy Bypass -File " + QuoteUpdateArgument(script) + " -InstallRoot " + QuoteUpdateArgument(TankMaintenanceInstallRoot))
                {
                    UseShellExecute = true,
                    WorkingDirectory = setupFolder
                };
                // The process is elevated through UAC only when the current process is not already
                // an administrator.
                if (!JaldeLiaServiceManagement.IsAdministrator())
                {
                    start.Verb = "runas";
                }
                // WaitForExit blocks, so the wait runs on the thread pool to keep the UI
                // responsive.
                int exitCode = await Task.Run(delegate
                {
                    using (Process process = Process.Start(start))
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                });
                if (exitCode != 0)
                {
                    throw new InvalidOperationException("Das Installationsskript wurde mit Code " + exitCode + " beendet.");
                }

                await RefreshZalmerexTankstellenServiceStatus();
                // A zero exit code alone is not enough. The files must actually exist in the
                // install root, as checked by RefreshZalmerexTankstellenServiceStatus.
                if (!tankServiceInstalled)
                {
                    throw new InvalidOperationException("Die Dateien des ZalmerexTankstellenService fehlen nach der Installation in " + TankMaintenanceInstallRoot + ".");
                }
                BeginInvoke(new Action(ShowTankServiceInstalled));
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                BeginInvoke(new Action(ShowTankServiceAdminRequired));
                return false;
            }
            catch (Exception ex)
            {
                ShowSupportActivity("ZalmerexTankstellenService konnte nicht installiert werden: " + ex.Message);
                return false;
            }
            finally
            {
                try
                {
                    // Cleanup failures are ignored so they cannot replace the method's result.
                    Directory.Delete(setupFolder, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// "Installed" requires both app.py and the install script in the install root. The
        /// scheduled-task query runs only in that case.
        /// </summary>
        private async Task RefreshZalmerexTankstellenServiceStatus()
        {
            bool installed =
                File.Exists(Path.Combine(TankMaintenanceInstallRoot, "app.py")) &&
                File.Exists(Path.Combine(TankMaintenanceInstallRoot, "Install-ZalmerexTankstellenService.ps1"));
            string taskStatus = installed ? await Task.Run(() => GetScheduledTaskStatus(@"\ZalmerexTankstellenService")) : "";
            tankServiceInstalled = installed;
            // Active only when the task status is "Running", ignoring case. Any other status, or a
            // missing install, gives false.
            tankServiceActive = installed && string.Equals(taskStatus, "Running", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts to the ticket endpoint only when snapshot.ErrorActive differs from the last state
        /// that was sent successfully. For example: last sent false, snapshot true → screenshot and
        /// post active=true; the next true snapshot returns early; a later false snapshot posts
        /// active=false with no screenshot.
        /// </summary>
        private async Task ReportTaEmergencyState(TaSnapshot snapshot)
        {
            if (!supportMode || !taAnalysisEnabled || taEmergencyAlertBusy)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(taEmergencyTicketToken) || string.IsNullOrWhiteSpace(taEmergencyTicketEndpoint))
            {
                return;
            }

            // Only transitions are reported. An error that stays on does not create repeated
            // tickets.
            bool stateChanged = snapshot.ErrorActive != taEmergencyErrorWasActive;
            if (!stateChanged)
            {
                return;
            }

            // Guards against a second report starting while this one awaits the upload.
            taEmergencyAlertBusy = true;
            try
            {
                string imageBase64 = "";
                if (snapshot.ErrorActive)
                {
                    // VirtualScreen spans all monitors, so the JPEG covers the whole desktop. A
                    // screenshot is attached only when the error becomes active.
                    Rectangle bounds = SystemInformation.VirtualScreen;
                    using (Bitmap screenshot = CaptureDesktopBitmap(bounds))
                    using (MemoryStream imageStream = new MemoryStream())
                    {
                        SaveJpeg(screenshot, imageStream, 72L);
                        imageBase64 = Convert.ToBase64String(imageStream.ToArray());
                    }
                }

                // The synchronous UploadString runs on the thread pool so the form does not freeze
                // while the request is in progress.
                string result = await Task.Run(delegate
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        client.Headers[HttpRequestHeader.Accept] = "application/json";
                        Dictionary<string, object> requestBody = new Dictionary<string, object>
                        {
                            { "device_id", supportDeviceId },
                            { "token", taEmergencyTicketToken },
                            { "active", snapshot.ErrorActive },
                            { "computer_name", Environment.MachineName },
                            { "error_text", snapshot.ErrorText ?? "TMaster-Programmfehler" },
                            { "screenshot_base64", imageBase64 }
                        };
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        return client.UploadString(taEmergencyTicketEndpoint, "POST", serializer.Serialize(requestBody));
                    }
                });

                // Updated only after a successful post. If the post throws, the old state is kept
                // and the same transition is retried on the next snapshot.
                taEmergencyErrorWasActive = snapshot.ErrorActive;
                if (snapshot.ErrorActive)
                {
                    // This is a plain substring test on the raw response. Any response without
                    // that exact text, including an empty one, shows the "already reported"
                    // message.
                    bool created = result.IndexOf("\"created\":true", StringComparison.OrdinalIgnoreCase) >= 0;
                    ShowSupportActivity(created ? "TA-Notfallticket wurde automatisch erstellt." : "TA-Fehler ist bereits als Notfallticket gemeldet.");
                }
            }
            catch (Exception ex)
            {
                ShowSupportActivity("TA-Notfallticket konnte nicht gemeldet werden: " + ex.Message);
            }
            finally
            {
                taEmergencyAlertBusy = false;
            }
        }

        /// <summary>
        /// Runs only on the technician side: not in support mode, connected, and not the host.
        /// </summary>
        private async Task HandleTechnicianRestartTaAsync()
        {
            if (supportMode || !connected || isHost)
            {
                return;
            }

            // The target is looked up by the session code as typed, trimmed and upper-cased.
            // Unknown targets, and targets without TA enabled, are rejected with a message.
            AvailableTarget target = FindAvailableTarget(session.Text.Trim().ToUpperInvariant());
            if (target == null || !target.TaEnabled)
            {
                ShowModernMessage("TA neu starten", "Diese Aktion ist nur für einen als TA-Betrieb aktivierten Ziel-PC verfügbar.", true);
                return;
            }

            if (!ConfirmModern(
                "Tankautomatenbetrieb neu starten",
                "TMaster wird kontrolliert beendet. Danach wird TServer beendet, neu gestartet und der Tankautomatenbetrieb wieder gestartet.\r\n\r\nBitte nur durchführen, wenn keine laufende Tankung oder Kassenaktion betroffen ist.",
                "Weiter"))
            {
                return;
            }

            // This becomes true only when the target reports an active error window and the
            // technician confirms it. It tells the target to dismiss that window first.
            bool programErrorConfirmed = false;
            if (target.TaErrorActive)
            {
                string errorText = string.IsNullOrWhiteSpace(target.TaErrorText) ? "TMaster-Programmfehler" : target.TaErrorText;
                string firstMessage =
                    "Am Ziel-PC ist ein TMaster-Fehlerfenster aktiv:" + "\r\n\r\n" + errorText + "\r\n\r\n" +
                    "Beim Neustart wird ausschließlich dieses Fehlerfenster zuerst mit ESC (= Fehler ignorieren) bestätigt. Danach läuft die normale TA-Neustartroutine.";
                // If fueling happened recently, the normal error confirmation is replaced by the
                // forced-restart confirmation.
                if (IsRecentTaFueling(target.TaLastFuelingAtUtc))
                {
                    firstMessage += "\r\n\r\nEs wurde gerade eine Tankung erkannt. Der Neustart wird nur nach der zusätzlichen, hellrot markierten Forcierungsbestätigung fortgesetzt.";
                    if (!ConfirmForcedTaRestart(firstMessage)) return;
                }
                else if (!ConfirmModern(
                    "TMaster-Fehler erkannt",
                    firstMessage + "\r\n\r\nSoll der Fehler bestätigt und der Tankautomatenbetrieb neu gestartet werden?",
                    "Fehler bestätigen und neu starten"))
                {
                    return;
                }
                programErrorConfirmed = true;
            }
            else if (!ConfirmModern(
                "Letzte Sicherheitsbestätigung",
                "Die Aktion beendet jetzt TMaster, startet TServer und startet anschließend TMaster mit /TANKAUTOMAT.\r\n\r\nSoll die TA-Aktion wirklich ausgeführt werden?",
                "TA neu starten"))
            {
                return;
            }

            Form progressForm = null;
            Label progressText = null;

            try
            {
                technicianToolbarTa.Enabled = false;
                technicianToolbarTa.Text = "TA startet …";
                technicianToolbarTa.UseWaitCursor = true;
                progressForm = ShowTaOperationProgress(target, out progressText);

                // The progress callback may be called from a non-UI context. BeginInvoke marshals
                // the text update, and IsDisposed is checked again inside the queued action
                // because the form may close in the meantime.
                string message = await RestartTankOperationViaRelay(target, programErrorConfirmed, delegate(string statusText)
                {
                    if (progressText == null || progressText.IsDisposed) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!progressText.IsDisposed) progressText.Text = statusText;
                    }));
                });
                // The progress form is closed before the result dialog opens, so the two are never
                // on screen together.
                if (progressForm != null && !progressForm.IsDisposed)
                {
                    progressForm.Close();
                }
                ShowTaRestartResult(message, false);
            }
            catch (Exception ex)
            {
                if (progressForm != null && !progressForm.IsDisposed)
                {
                    progressForm.Close();
                }
                ShowTaRestartResult("Der TA-Neustart konnte nicht ausgeführt werden. Die Fernwartung bleibt weiterhin bedienbar.\r\n\r\n" + ex.Message, true);
            }
            finally
            {
                // Disposed in finally on every path. RestoreTechnicianTaButton undoes the
                // disabled, wait-cursor toolbar state set above.
                if (progressForm != null && !progressForm.IsDisposed)
                {
                    progressForm.Dispose();
                }
                RestoreTechnicianTaButton();
            }
        }

        /// <summary>
        /// Starts a restart through the relay and then polls its status once a second. It returns
        /// the completion message, or throws on failure, on five not-found polls in a row, or when
        /// the poll budget runs out.
        /// </summary>
        private async Task<string> RequestTaOperationViaRelay(AvailableTarget target, bool programErrorConfirmed, Action<string> onProgress)
        {
            Uri uri = new Uri(relay.Text.Trim());
            // Only scheme, host and port are kept from the relay URL. Any path or query is
            // replaced by the fixed API path.
            UriBuilder builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, "/api/tankautomat/restart");
            Uri endpoint = builder.Uri;

            using (JaldeLiaWebClient web = new JaldeLiaWebClient())
            {
                Dictionary<string, object> requestBody = new Dictionary<string, object>();
                requestBody.Add("deviceId", supportDeviceId);
                requestBody.Add("sessionCode", target.Session);
                requestBody.Add("programErrorConfirmed", programErrorConfirmed);
                web.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                string response = await web.UploadStringTaskAsync(endpoint, "POST", json.Serialize(requestBody));
                if (onProgress != null) onProgress("TA-Neustart wurde angewiesen. Der Techniker sieht hier den aktuellen Arbeitsschritt.");
                // Without an operation id there is nothing to poll, so the request is treated as
                // failed.
                string operationId = TaSimpleJsonValue(response, "operationId");
                if (string.IsNullOrWhiteSpace(operationId))
                {
                    throw new InvalidOperationException("Der Support-Server hat keine TA-Vorgangs-ID ausgestellt. Bitte den aktuellen Fernwartungs-Exe erneut starten.");
                }

                Uri statusEndpoint = new Uri(endpoint.Scheme + "://" + endpoint.Host + ":" + endpoint.Port + "/api/tankautomat/restart/status?operationId=" + Uri.EscapeDataString(operationId));
                int noStatusCount = 0;
                // With one-second delays this allows about 150 seconds after recent fueling and
                // about 90 seconds otherwise, plus the time each request takes.
                int maxNoStatusPolls = IsRecentTaFueling(target.TaLastFuelingAtUtc) ? 150 : 90;
                for (int attempt = 0; attempt < maxNoStatusPolls; attempt++)
                {
                    await Task.Delay(1000);
                    string statusResponse = await web.DownloadStringTaskAsync(statusEndpoint);
                    TaOperationStatus status = ParseTaOperationStatus(statusResponse);
                    // Completed and failed are checked before Found, so a final event ends the
                    // loop even if Found is false.
                    if (string.Equals(status.Event, "completed", StringComparison.OrdinalIgnoreCase))
                    {
                        return string.IsNullOrWhiteSpace(status.Message) ? "TMaster wurde kontrolliert beendet. TServer wurde beendet, neu gestartet und TMaster wurde mit /TANKAUTOMAT gestartet. Tankautomatenbetrieb ist am Ziel-PC erneut aktiv." : status.Message;
                    }
                    if (string.Equals(status.Event, "failed", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(status.Message) ? "Der TA-Neustart ist am Zielrechner fehlgeschlagen." : status.Message);
                    }

                    if (status.Found)
                    {
                        // Any found status resets the counter, so only five consecutive misses
                        // abort. For example, misses on attempts 3–7 throw on attempt 7, but a hit
                        // at attempt 6 starts the count again.
                        noStatusCount = 0;
                        if (onProgress != null)
                        {
                            onProgress(string.IsNullOrWhiteSpace(status.Progress) ? "Der Ziel-PC arbeitet am TA-Neustart." : status.Progress);
                        }
                    }
                    else
                    {
                        noStatusCount++;
                        if (noStatusCount >= 5)
                        {
                            throw new InvalidOperationException("Der TA-Auftrag konnte nicht mehr zum angemeldeten JaldeLia gehören. Der TA-Neustart wurde abgebrochen.");
                        }
                    }
                }
                throw new InvalidOperationException("Die TA-Aktion ist in der vorgesehenen Zeit nicht abgeschlossen worden. Ziel-PC und JaldeLia-Verbindung bitte prüfen; die Fernwartung bleibt bedienbar.");
            }
        }

        /// <summary>
        /// Returns "" instead of throwing when the input is not a JSON object or cannot be parsed.
        /// Callers treat "" as "missing".
        /// </summary>
        private static string TaSimpleJsonValue(string json, string key)
        {
            try
            {
                Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? "");
                return values == null ? "" : Get(values, key);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each field comes from a separate parse of the same text. Found compares
        /// case-insensitively, so a boolean rendered as "True" still counts as found.
        /// </summary>
        private static TaOperationStatus ParseTaOperationStatus(string json)
        {
            TaOperationStatus status = new TaOperationStatus();
            status.Event = TaSimpleJsonValue(json, "event");
            status.Message = TaSimpleJsonValue(json, "message");
            status.Progress = TaSimpleJsonValue(json, "progress");
            status.Found = string.Equals(TaSimpleJsonValue(json, "found"), "true", StringComparison.OrdinalIgnoreCase);
            return status;
        }
    }
}
