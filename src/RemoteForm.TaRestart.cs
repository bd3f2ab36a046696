/*
 * Carries out a remote restart of tank operation ("TA") in one of two ways.
 * RestartTankOperationViaRelay posts a restart request to an HTTP endpoint derived from the relay
 * address, then polls that request until the relay reports completion. ExecuteTaRestartRequest
 * collapses the support window and locks the remote pointer. It then starts a restart job on the
 * local tank maintenance API and polls it, forwarding each new progress text through
 * ReportTaOperationProgress. Once everything is undone, it always sends a final result message
 * over SendJson.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Returns the relay's normalized final message. It throws when the address is invalid, the
        /// response lacks "ok", no request id comes back, "result_ok" is false, or polling runs
        /// out.
        /// </summary>
        private async Task<string> RestartTankOperationViaRelay(AvailableTarget target, bool programErrorConfirmed, Action<string> onProgress)
        {
            Uri relayUri;
            if (!Uri.TryCreate(relay.Text.Trim(), UriKind.Absolute, out relayUri))
            {
                throw new InvalidOperationException("Die Relay-Adresse ist ungültig.");
            }

            UriBuilder builder = new UriBuilder(relayUri);
            // A "wss" relay becomes "https"; any other scheme becomes "http".
            builder.Scheme = (string.Equals(relayUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase) ? "https" : "http");
            // -1 tells UriBuilder to use the default port of the new scheme, so an implicit relay
            // port is not carried over as an explicit one.
            builder.Port = (relayUri.IsDefaultPort ? (-1) : relayUri.Port);
            builder.Query = "";
            builder.Path = (relayUri.AbsolutePath.StartsWith("/relay/", StringComparison.OrdinalIgnoreCase) ? "/relay/api/ta-operation" : "/api/ta-operation");
            Uri operationUri = builder.Uri;

            using (JaldeLiaWebClient client = new JaldeLiaWebClient())
            {
                Dictionary<string, object> request = new Dictionary<string, object>
                {
                    { "session", target.Session },
                    { "action", "restart-tank-operation" },
                    { "programErrorConfirmed", programErrorConfirmed },
                    { "apiToken", jaldeLiaProgramKey },
                    { "companyHash", technicianCompanyHash },
                    { "supporterId", technicianSupporterId },
                    { "technicianName", technicianName }
                };
                client.Encoding = Encoding.UTF8;
                // The program key travels twice: as a bearer header here and as "apiToken" in the
                // JSON body.
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + jaldeLiaProgramKey.Trim();
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                client.Headers[HttpRequestHeader.UserAgent] = "JALDELIA-Fernwartung/" + JaldeLiaVersion;

                // The reply must deserialize to a JSON object, because every later lookup reads
                // from this dictionary.
                Dictionary<string, object> response = json.Deserialize<Dictionary<string, object>>(await client.UploadStringTaskAsync(operationUri, "POST", json.Serialize(request)));
                if (!BoolValue(response, "ok"))
                {
                    throw new InvalidOperationException(NormalizeTankServiceText(Get(response, "message")));
                }

                string requestId = Get(response, "request_id");
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    throw new InvalidOperationException("Der Relay lieferte keine TA-Auftragskennung.");
                }

                // 300 polls with an 800 ms delay each give about 240 s, plus request time, which
                // matches the four-minute text in the timeout below.
                for (int attempt = 0; attempt < 300; attempt++)
                {
                    await Task.Delay(800);
                    // The status URL is the operation URL plus the escaped request id, for example
                    // ".../api/ta-operation/abc%2F1".
                    Dictionary<string, object> status = json.Deserialize<Dictionary<string, object>>(await client.DownloadStringTaskAsync(new Uri(operationUri.ToString().TrimEnd('/') + "/" + Uri.EscapeDataString(requestId))));
                    string progress = NormalizeTankServiceText(Get(status, "message"));
                    // Unlike the local loop, every non-blank message is passed on, including
                    // repeats of the same text.
                    if (onProgress != null && !string.IsNullOrWhiteSpace(progress))
                    {
                        onProgress(progress);
                    }

                    if (BoolValue(status, "completed"))
                    {
                        // A finished request with "result_ok" false surfaces the relay's message
                        // as the error.
                        if (!BoolValue(status, "result_ok"))
                        {
                            throw new InvalidOperationException(NormalizeTankServiceText(Get(status, "message")));
                        }

                        return NormalizeTankServiceText(Get(status, "message"));
                    }
                }

                throw new TimeoutException("Der TA-Auftrag wurde nicht innerhalb von vier Minuten abgeschlossen. Bitte den ZalmerexTankstellenService und dessen actions.log prüfen.");
            }
        }

        /// <summary>
        /// Errors never escape the restart itself; they only set succeeded and message, which go
        /// out in the final result.
        /// </summary>
        private async Task ExecuteTaRestartRequest(string requestId, bool programErrorConfirmed)
        {
            bool succeeded = false;
            string message = "";
            // These two flags record what the finally block has to undo, so only steps that
            // actually happened are reversed.
            bool restoreSupportWindow = false;
            bool pointerLocked = false;

            try
            {
                try
                {
                    if (!HasTankMaintenanceApi())
                    {
                        throw new InvalidOperationException("Der lokale ZalmerexTankstellenService ist nicht eingerichtet. Bitte in JALDELIA Support unter Einstellungen → TA neu starten die API-Adresse speichern.");
                    }

                    // restoreSupportWindow is set only if this call really collapsed the window,
                    // so a window that was already collapsed stays collapsed afterwards.
                    Action collapseSupportWindow = () =>
                    {
                        if (supportMode && !supportCollapsed)
                        {
                            restoreSupportWindow = true;
                            SetSupportCollapsed(true);
                            ShowSupportActivity("TA-Neustart: Support-Client wurde für die Säulenprüfung eingeklappt.");
                        }
                    };
                    if (InvokeRequired)
                    {
                        // Invoke is synchronous, so the collapse and the flag are in place before
                        // the pointer gets locked.
                        Invoke(collapseSupportWindow);
                    }
                    else
                    {
                        collapseSupportWindow();
                    }

                    SetTaRemotePointerLock(locked: true);
                    // Set only after the lock call returns, so the finally block never unlocks a
                    // lock that was not taken.
                    pointerLocked = true;
                    BeginInvoke(new Action(ShowTaRestartInputLocked));

                    // The API call runs on the thread pool, keeping the UI thread free while the
                    // service responds.
                    Dictionary<string, object> started = await Task.Run(() => CallTankMaintenanceApiJson("/actions/restart-tank-system/start", new Dictionary<string, object>
                    {
                        { "confirmation", "NEUSTART AUSFUEHREN" },
                        { "confirm_program_error", programErrorConfirmed }
                    }, "POST"));
                    string jobId = Get(started, "job_id");
                    if (string.IsNullOrWhiteSpace(jobId))
                    {
                        throw new InvalidOperationException("ZalmerexTankstellenService lieferte keine Auftragskennung.");
                    }

                    string lastProgress = "";
                    // 250 polls with 900 ms waits come to about 225 s plus call time, roughly the
                    // four minutes named in the timeout text.
                    for (int attempt = 0; attempt < 250; attempt++)
                    {
                        Dictionary<string, object> status = await Task.Run(() => CallTankMaintenanceApiJson("/actions/restart-tank-system/jobs/" + Uri.EscapeDataString(jobId), null, "GET"));
                        string progress = NormalizeTankServiceText(Get(status, "message"));
                        // Only changed, non-blank progress is forwarded, so the remote side and
                        // the activity log do not fill with repeats.
                        if (!string.IsNullOrWhiteSpace(progress) && !string.Equals(progress, lastProgress, StringComparison.Ordinal))
                        {
                            lastProgress = progress;
                            await ReportTaOperationProgress(requestId, progress);
                            BeginInvoke(new Action(() => ShowSupportActivity("TA-Neustart: " + progress)));
                        }

                        string state = Get(status, "state");
                        if (string.Equals(state, "completed", StringComparison.OrdinalIgnoreCase))
                        {
                            // If the formatted reply is empty, the loop still breaks, but the
                            // empty message then triggers the TimeoutException below.
                            message = NormalizeTankServiceText(FormatTankMaintenanceApiReply(status));
                            break;
                        }

                        if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase))
                        {
                            // A failure with no message text gets a generic abort text instead.
                            throw new InvalidOperationException(string.IsNullOrWhiteSpace(progress) ? "Der TA-Neustart wurde vom ZalmerexTankstellenService abgebrochen." : progress);
                        }

                        await Task.Delay(900);
                    }

                    if (string.IsNullOrWhiteSpace(message))
                    {
                        throw new TimeoutException("Der ZalmerexTankstellenService hat innerhalb von vier Minuten keinen Abschluss gemeldet.");
                    }

                    succeeded = true;
                    BeginInvoke(new Action(() => ShowSupportActivity("Tankautomatenbetrieb wurde vom Techniker sicher neu gestartet. " + message)));
                }
                catch (Exception ex)
                {
                    // succeeded stays false, and the exception text becomes the result message.
                    message = ex.Message;
                    BeginInvoke(new Action(() => ShowSupportActivity("TA-Neustart fehlgeschlagen: " + ex.Message)));
                }
            }
            finally
            {
                if (pointerLocked)
                {
                    SetTaRemotePointerLock(locked: false);
                    // BeginInvoke can throw once the form's handle is gone; that exception is
                    // ignored so the rest of the cleanup still runs.
                    try
                    {
                        BeginInvoke(new Action(ShowTaRestartInputReleased));
                    }
                    catch
                    {
                    }
                }

                // The IsDisposed check avoids marshalling a restore onto a form that has already
                // closed.
                if (restoreSupportWindow && !IsDisposed)
                {
                    Action restore = ExpandSupportIfCollapsed;
                    if (InvokeRequired)
                    {
                        BeginInvoke(restore);
                    }
                    else
                    {
                        restore();
                    }
                }
            }

            // The result is sent only after the pointer is unlocked and the window restored; a
            // failed send is ignored.
            try
            {
                await SendJson(new Dictionary<string, object>
                {
                    { "type", "ta-operation-result" },
                    { "requestId", requestId ?? "" },
                    { "ok", succeeded },
                    { "message", message }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Progress is best effort: blank input is skipped and send errors are swallowed, so
        /// reporting can never abort the polling loop that awaits it.
        /// </summary>
        private async Task ReportTaOperationProgress(string requestId, string message)
        {
            if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                await SendJson(new Dictionary<string, object>
                {
                    { "type", "ta-operation-progress" },
                    { "requestId", requestId },
                    { "message", message }
                });
            }
            catch
            {
            }
        }
    }
}
