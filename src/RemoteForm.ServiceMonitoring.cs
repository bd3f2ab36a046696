/*
 * Watches chosen Windows services and scheduled tasks and runs their daily timed restarts. A
 * 30-second form timer calls RefreshServiceMonitoring, which runs CheckMonitoredServices on a
 * worker thread against copies of the watched lists and schedules taken under serviceMonitorLock.
 * It then stores the health flag, failure list and summary under the same lock and sends host
 * telemetry. Restarts go to a configured local HTTP maintenance API when one is usable, otherwise
 * to ServiceController or PowerShell. Helpers also pull dates and numbers out of text lines, look
 * for one error dialog among the desktop windows, and build service and task catalogs that are
 * cached for five minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualBasic.Devices;
using System.Runtime.InteropServices;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Takes the first day.month.year date and the first hour:minute[:second] time found in the
        /// line, so day comes before month. Each part that is missing or invalid keeps the
        /// fallback's value. Example: "12.03.24 14:05" gives 2024-03-12 14:05:00, and "14:05" alone
        /// gives 14:05 on the fallback's date. A date without a time ends up at midnight.
        /// </summary>
        static DateTime ExtractTaDate(string line, DateTime fallback)
        {
            Match dateMatch = Regex.Match(line, @"\b(\d{1,2})[\.\-/](\d{1,2})[\.\-/](\d{2,4})\b");
            Match timeMatch = Regex.Match(line, @"\b(\d{1,2}):(\d{2})(?::(\d{2}))?\b");
            DateTime value = fallback;
            int day, month, year;
            if (dateMatch.Success && int.TryParse(dateMatch.Groups[1].Value, out day) && int.TryParse(dateMatch.Groups[2].Value, out month) && int.TryParse(dateMatch.Groups[3].Value, out year))
            {
                // Two-digit years are placed in the 2000s, so "24" becomes 2024. Three- and
                // four-digit years are used as written.
                if (year < 100) year += 2000;
                // An impossible date such as 31.02.2024 makes the constructor throw, and the catch
                // keeps the fallback.
                try { value = new DateTime(year, month, day); } catch { }
            }
            if (timeMatch.Success)
            {
                int hour, minute; int second = 0;
                if (int.TryParse(timeMatch.Groups[1].Value, out hour) && int.TryParse(timeMatch.Groups[2].Value, out minute))
                {
                    // When the optional seconds group is empty, TryParse fails and sets second to
                    // 0.
                    int.TryParse(timeMatch.Groups[3].Value, out second);
                    // Replaces the time of day on whatever date was chosen above. If the result is
                    // out of range, the catch leaves the earlier value in place.
                    try { value = value.Date.Add(new TimeSpan(hour, minute, second)); } catch { }
                }
            }
            return value;
        }

        /// <summary>
        /// Returns capture group 1 of the first case-insensitive match, or "" when nothing matches.
        /// Null input is searched as "".
        /// </summary>
        static string MatchValue(string value, string pattern)
        {
            Match match = Regex.Match(value ?? "", pattern, RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>
        /// Accepts either a comma or a dot as the decimal mark, parses invariantly and writes two
        /// decimals in German form. Example: "12,5" becomes "12.5", which parses to 12.5 and is
        /// written as "12,50". Text that doesn't parse returns "".
        /// </summary>
        static string NormalizeTaNumber(string value)
        {
            double parsed;
            if (!double.TryParse((value ?? "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return "";
            return parsed.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));
        }

        /// <summary>
        /// Walks the top-level windows and looks for a visible one whose caption contains
        /// "Programmfehler". It collects that caption plus the texts of all its child windows and
        /// checks the combined text for both error markers. Returns true and a fixed error text
        /// only on a match. Any exception during enumeration is swallowed and yields false.
        /// </summary>
        static bool DetectTaProgramError(out string errorText)
        {
            errorText = "";
            string detected = "";
            try
            {
                EnumWindows(delegate(IntPtr window, IntPtr state)
                {
                    // Returning true tells EnumWindows to go on to the next window.
                    if (!IsWindowVisible(window)) return true;
                    string caption = ReadWindowCaption(window);
                    if (caption.IndexOf("Programmfehler", StringComparison.OrdinalIgnoreCase) < 0) return true;
                    StringBuilder text = new StringBuilder(caption);
                    EnumChildWindows(window, delegate(IntPtr child, IntPtr childState)
                    {
                        string value = ReadWindowCaption(child);
                        if (value.Length > 0) text.Append(" ").Append(value);
                        return true;
                    }, IntPtr.Zero);
                    string all = text.ToString();
                    if (all.IndexOf("Fehler 5", StringComparison.OrdinalIgnoreCase) >= 0 && all.IndexOf("ungültiger Prozeduraufruf", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        detected = "Fehler 5: Ungültiger Prozeduraufruf oder ungültiges Argument";
                        // Returning false ends the enumeration at the first matching dialog.
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            errorText = detected;
            return detected.Length > 0;
        }

        /// <summary>
        /// The buffer holds the reported length plus one for the terminator, capped at 8192. When
        /// the reported length is zero, a 1024-character buffer is used instead. The text is
        /// trimmed before it is returned.
        /// </summary>
        static string ReadWindowCaption(IntPtr window)
        {
            int length = Math.Min(8192, GetWindowTextLength(window) + 1);
            if (length <= 1) length = 1024;
            StringBuilder builder = new StringBuilder(length);
            GetWindowText(window, builder, builder.Capacity);
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Builds one status line whose parts are joined by " · ". Product, liters and amount are
        /// left out when blank, and a blank status reads "Status unbekannt". lastAt goes to
        /// FormatDeviceTimestamp with the no-refuel text as its fallback.
        /// </summary>
        static string TaSummary(bool enabled, string status, string lastAt, string product, string liters, string amount)
        {
            if (!enabled) return "TA-Analyse: deaktiviert";
            string when = FormatDeviceTimestamp(lastAt, "keine Tankung erkannt");
            return "TA: " + (string.IsNullOrWhiteSpace(status) ? "Status unbekannt" : status) + " · Letzte Tankung: " + when + (string.IsNullOrWhiteSpace(product) ? "" : " · " + product) + (string.IsNullOrWhiteSpace(liters) ? "" : " · " + liters + " l") + (string.IsNullOrWhiteSpace(amount) ? "" : " · " + amount + " €");
        }
        /// <summary>
        /// Storage keys have the form name + ScheduleKeySeparator + id. This returns the trimmed
        /// part before the first separator, or the whole trimmed key when there is no separator, so
        /// schedules can be matched to a service or task by name.
        /// </summary>
        static string ScheduleName(string storageKey)
        {
            string key = (storageKey ?? "").Trim();
            int separator = key.IndexOf(ScheduleKeySeparator);
            return separator >= 0 ? key.Substring(0, separator).Trim() : key;
        }
        // Mehrere geplante Neustarts für denselben Dienst können nacheinander eingetragen werden.
        // Der gemeinsame Namensanteil ist deshalb nur der sichtbare Dienstname; der angehängte
        // interne Schlüssel macht den zugehörigen Zeitplan eindeutig.
        static string CreateScheduleKey(string name) { return ScheduleName(name) + ScheduleKeySeparator + Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// Keys that already contain the separator are kept as they are. A bare name gets a fresh
        /// unique key, so normalizing the same bare name twice gives two different keys.
        /// </summary>
        static string NormalizeScheduleKey(string key) { string value = (key ?? "").Trim(); return value.IndexOf(ScheduleKeySeparator) >= 0 ? value : CreateScheduleKey(value); }

        /// <summary>
        /// The Tick handler awaits each refresh. A forced catalog build starts in the background,
        /// and UpdateServiceMonitoringTimer then starts or stops the timer from the current
        /// settings.
        /// </summary>
        void InitializeServiceMonitoring()
        {
            serviceMonitorTimer.Interval = 30000;
            serviceMonitorTimer.Tick += async delegate { await RefreshServiceMonitoring(); };
            RefreshServiceCatalogsIfNeeded(true);
            UpdateServiceMonitoringTimer();
        }

        void UpdateServiceMonitoringTimer()
        {
            // Relay-Nachrichten kommen außerhalb des UI-Threads an; der Formular-Timer läuft nur im UI-Thread.
            if (InvokeRequired) { BeginInvoke(new Action(UpdateServiceMonitoringTimer)); return; }
            // The timer runs only in support mode, with unattended access and monitoring enabled
            // and at least one service or task chosen. In every other case the state is reset to
            // healthy with a plain summary, so no old failures are reported.
            if (!supportMode || !unattendedEnabled || !serviceMonitoringEnabled || (monitoredServices.Count == 0 && monitoredTasks.Count == 0))
            {
                serviceMonitorTimer.Stop();
                lock (serviceMonitorLock) { serviceMonitoringHealthy = true; serviceMonitoringSummary = serviceMonitoringEnabled ? "Keine Dienste oder Aufgaben ausgewählt" : "Deaktiviert"; failedMonitoredServices = ""; }
                return;
            }
            serviceMonitorTimer.Start();
            // Checks at once instead of waiting for the first 30-second tick.
            _ = RefreshServiceMonitoring();
        }

        // Eine Prüfung (mit fälligen Neustarts) kann länger als ein Timertakt dauern; solange läuft keine zweite.
        int serviceMonitorRefreshRunning;

        /// <summary>
        /// The Interlocked flag makes a second call return at once while a check is still running.
        /// The finally block clears the flag even when the check throws, and the exception then
        /// comes out of the await to the caller.
        /// </summary>
        async Task RefreshServiceMonitoring()
        {
            if (System.Threading.Interlocked.Exchange(ref serviceMonitorRefreshRunning, 1) == 1) return;
            ServiceMonitorSnapshot snapshot;
            try { snapshot = await Task.Run(delegate { return CheckMonitoredServices(); }); }
            finally { System.Threading.Interlocked.Exchange(ref serviceMonitorRefreshRunning, 0); }
            // The form may have closed while the worker ran, so nothing is stored or sent in that
            // case.
            if (IsDisposed || !IsHandleCreated) return;
            lock (serviceMonitorLock) { serviceMonitoringHealthy = snapshot.Healthy; failedMonitoredServices = snapshot.Failed; serviceMonitoringSummary = snapshot.Summary; }
            if (connected && isHost) SendHostTelemetry();
        }

        /// <summary>
        /// Works on copies taken under the lock, so the lock is not held during slow status queries
        /// and restarts. A service counts as failed unless its status is exactly "Running". A task
        /// counts as failed only when it is "Nicht gefunden" or "Disabled". Schedules belong to an
        /// entry when ScheduleName of their key equals its name, ignoring case.
        /// </summary>
        ServiceMonitorSnapshot CheckMonitoredServices()
        {
            List<string> failures = new List<string>();
            List<string> services;
            List<string> tasks;
            Dictionary<string, string> serviceSchedule;
            Dictionary<string, string> taskSchedule;
            lock (serviceMonitorLock)
            {
                services = new List<string>(monitoredServices);
                tasks = new List<string>(monitoredTasks);
                serviceSchedule = new Dictionary<string, string>(serviceRestartSchedule, StringComparer.OrdinalIgnoreCase);
                taskSchedule = new Dictionary<string, string>(taskRestartSchedule, StringComparer.OrdinalIgnoreCase);
            }

            foreach (string serviceName in services)
            {
                string status = GetWindowsServiceStatus(serviceName);
                if (!string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase)) failures.Add(serviceName + " (" + status + ")");
                foreach (KeyValuePair<string, string> schedule in serviceSchedule.Where(row => string.Equals(ScheduleName(row.Key), serviceName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The "S:" and "T:" prefixes keep a service and a task with the same key from
                    // sharing one last-run record.
                    if (IsScheduledRestartDue("S:" + schedule.Key, schedule.Value))
                    {
                        // The restart is marked only after it succeeds, so a failed one is tried
                        // again on the next tick within the same minute. A restart error is listed
                        // only when the service isn't already listed with its status, so a stopped
                        // service gets one entry.
                        try { RestartManagedService(serviceName); MarkScheduledRestart("S:" + schedule.Key); }
                        catch (Exception exception) { if (!failures.Contains(serviceName + " (" + status + ")")) failures.Add(serviceName + " (Neustart fehlgeschlagen: " + SafeServiceText(exception.Message) + ")"); }
                    }
                }
            }
            foreach (string taskName in tasks)
            {
                string status = GetScheduledTaskStatus(taskName);
                // "Nicht gefunden" is the text GetScheduledTaskStatus returns when its query
                // fails. Ready and Running tasks count as healthy.
                if (status.Equals("Nicht gefunden", StringComparison.OrdinalIgnoreCase) || status.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) failures.Add("Aufgabe " + taskName + " (" + status + ")");
                foreach (KeyValuePair<string, string> schedule in taskSchedule.Where(row => string.Equals(ScheduleName(row.Key), taskName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (IsScheduledRestartDue("T:" + schedule.Key, schedule.Value))
                    {
                        try { RestartManagedTask(taskName); MarkScheduledRestart("T:" + schedule.Key); }
                        catch (Exception exception) { failures.Add("Aufgabe " + taskName + " (Neustart fehlgeschlagen: " + SafeServiceText(exception.Message) + ")"); }
                    }
                }
            }
            int watched = services.Count + tasks.Count;
            // Example: three services and one task, all fine, give "4 Dienst(e)/Aufgabe(n)
            // überwacht · OK". Two failures give "2 Eintrag/Einträge mit Fehler: " followed by
            // both entries joined by "; ".
            return new ServiceMonitorSnapshot { Healthy = failures.Count == 0, Failed = string.Join("; ", failures.ToArray()), Summary = failures.Count == 0 ? watched + " Dienst(e)/Aufgabe(n) überwacht · OK" : failures.Count + " Eintrag/Einträge mit Fehler: " + string.Join("; ", failures.ToArray()) };
        }

        /// <summary>
        /// A restart is due only during the exact local minute given as HH:mm, and only if this key
        /// has not run today. "07:30" matches from 07:30:00 to 07:30:59. A tick that misses that
        /// minute does not catch up later. A value such as "7:30" fails the exact format, so it is
        /// never due.
        /// </summary>
        bool IsScheduledRestartDue(string restartKey, string timeValue)
        {
            DateTime target;
            // Der Schlüssel enthält Dienstname + stabilen Zeitplan-Identifier. Dadurch lösen mehrere
            // geplante Neustarts für denselben Dienst nicht mehr gegenseitig ihren Tageszustand aus.
            if (!DateTime.TryParseExact(timeValue ?? "", "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out target)) return false;
            DateTime now = DateTime.Now;
            // With 30-second ticks the target minute usually gets two checks, and the date record
            // stops the second one from restarting again.
            if (now.Hour != target.Hour || now.Minute != target.Minute) return false;
            string today = now.ToString("yyyy-MM-dd");
            string last;
            lock (serviceMonitorLock) { if (serviceLastScheduledRun.TryGetValue(restartKey, out last) && last == today) return false; }
            return true;
        }

        /// <summary>
        /// The date is written under the lock, and SaveSettings is called after the lock has been
        /// released.
        /// </summary>
        void MarkScheduledRestart(string restartKey)
        {
            lock (serviceMonitorLock) { serviceLastScheduledRun[restartKey] = DateTime.Now.ToString("yyyy-MM-dd"); }
            SaveSettings();
        }

        /// <summary>
        /// The result is a ServiceControllerStatus name such as "Running" or "Stopped". Any
        /// exception, for example an unknown service name, maps to "Nicht gefunden".
        /// </summary>
        static string GetWindowsServiceStatus(string serviceName)
        {
            try { using (ServiceController controller = new ServiceController(serviceName)) return controller.Status.ToString(); }
            catch { return "Nicht gefunden"; }
        }

        /// <summary>
        /// The API counts as usable for an absolute http or https URL that either has a key set or
        /// points at the loopback address or localhost. CallTankMaintenanceApiJson checks the same
        /// conditions and throws instead, so the two checks must stay in step.
        /// </summary>
        bool HasTankMaintenanceApi()
        {
            Uri uri;
            if (!Uri.TryCreate((tankMaintenanceApiUrl ?? "").Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;
            return !string.IsNullOrWhiteSpace(tankMaintenanceApiKey) || uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
        }

        string CallTankMaintenanceApi(string path, string name)
        {
            // Sends a JSON body of the form {"name": name}.
            return CallTankMaintenanceApi(path, new Dictionary<string, object> { { "name", name } });
        }

        string CallTankMaintenanceApi(string path, Dictionary<string, object> values)
        {
            return FormatTankMaintenanceApiReply(CallTankMaintenanceApiJson(path, values, "POST"));
        }

        /// <summary>
        /// The path is appended to the base URL with its trailing slashes removed, so a base ending
        /// in "/" plus "/actions/x" has a single slash between them. "GET" downloads, and every
        /// other method value is sent as a POST with the values serialized as JSON. The reply must
        /// be a JSON object whose status is "ok". Otherwise the call throws with the reply's
        /// message, or with a general text when there is none.
        /// </summary>
        Dictionary<string, object> CallTankMaintenanceApiJson(string path, Dictionary<string, object> values, string method)
        {
            Uri baseUri;
            if (!Uri.TryCreate((tankMaintenanceApiUrl ?? "").Trim(), UriKind.Absolute, out baseUri) || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)) throw new InvalidOperationException("Die lokale Tankstellen-API-Adresse ist ungültig.");
            if (string.IsNullOrWhiteSpace(tankMaintenanceApiKey) && !baseUri.IsLoopback && !string.Equals(baseUri.Host, "localhost", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Für eine Tankstellen-API im Netzwerk ist ein API-Schlüssel erforderlich.");
            Uri endpoint = new Uri(baseUri.ToString().TrimEnd('/') + path);
            using (JaldeLiaWebClient client = new JaldeLiaWebClient())
            {
                client.Encoding = Encoding.UTF8;
                if (!string.IsNullOrWhiteSpace(tankMaintenanceApiKey)) client.Headers["X-API-Key"] = tankMaintenanceApiKey.Trim();
                client.Headers["Accept"] = "application/json";
                client.Headers["Content-Type"] = "application/json; charset=utf-8";
                string text;
                try
                {
                    text = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                        ? client.DownloadString(endpoint)
                        : client.UploadString(endpoint, "POST", json.Serialize(values ?? new Dictionary<string, object>()));
                }
                catch (WebException exception)
                {
                    // Reads the error body of the failed response when there is one. Read errors
                    // leave the body empty.
                    string detail = "";
                    try
                    {
                        using (Stream stream = exception.Response == null ? null : exception.Response.GetResponseStream())
                        using (StreamReader reader = stream == null ? null : new StreamReader(stream, Encoding.UTF8))
                            if (reader != null) detail = reader.ReadToEnd();
                    }
                    catch { }
                    // If the error body is JSON with a "detail" field, that text becomes the
                    // exception message. The InvalidOperationException is rethrown on purpose,
                    // while parse errors are swallowed so the code below still runs.
                    try
                    {
                        Dictionary<string, object> body = json.Deserialize<Dictionary<string, object>>(detail);
                        string message = Get(body, "detail");
                        if (!string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException("ZalmerexTankstellenService: " + message, exception);
                    }
                    catch (InvalidOperationException) { throw; }
                    catch { }
                    // As a fallback, the message carries the HTTP status code, or "Fehler" without
                    // a response, plus the raw error body.
                    HttpWebResponse response = exception.Response as HttpWebResponse;
                    throw new InvalidOperationException("ZalmerexTankstellenService antwortet mit HTTP " + (response == null ? "Fehler" : ((int)response.StatusCode).ToString()) + (string.IsNullOrWhiteSpace(detail) ? "" : ": " + detail), exception);
                }
                Dictionary<string, object> reply = json.Deserialize<Dictionary<string, object>>(text);
                if (reply == null || !string.Equals(Get(reply, "status"), "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(string.IsNullOrWhiteSpace(Get(reply, "message")) ? "Die Tankstellen-API hat keinen erfolgreichen Status geliefert." : Get(reply, "message"));
                return reply;
            }
        }

        /// <summary>
        /// Adds lines from the optional "details" object below the reply message, separated by a
        /// blank line. Lines come in a fixed order and only for fields that are present. A
        /// tankplaces line gets the "alle grün" marker when its flag is true. Without a details
        /// object, only the message is returned.
        /// </summary>
        static string FormatTankMaintenanceApiReply(Dictionary<string, object> reply)
        {
            string message = NormalizeTankServiceText(Get(reply, "message"));
            object value;
            if (reply == null || !reply.TryGetValue("details", out value)) return message;
            Dictionary<string, object> details = value as Dictionary<string, object>;
            if (details == null) return message;
            List<string> lines = new List<string>();
            string oldMaster = Get(details, "tmaster_old_pids");
            string oldServer = Get(details, "tserver_old_pids");
            string master = Get(details, "tmaster_pid");
            string server = Get(details, "tserver_pid");
            string epsi = Get(details, "epsi_status");
            string placesBefore = NormalizeTankServiceText(Get(details, "tankplaces_before_restart"));
            string placesAfter = NormalizeTankServiceText(Get(details, "tankplaces_after_start"));
            bool beforeGreen = BoolValue(details, "tankplaces_before_all_green");
            bool afterGreen = BoolValue(details, "tankplaces_after_all_green");
            if (!string.IsNullOrWhiteSpace(oldMaster)) lines.Add("TMaster vorher: PID " + oldMaster);
            if (!string.IsNullOrWhiteSpace(oldServer)) lines.Add("TServer vorher: PID " + oldServer);
            if (!string.IsNullOrWhiteSpace(master)) lines.Add("TMaster neu: PID " + master);
            if (!string.IsNullOrWhiteSpace(server)) lines.Add("TServer neu: PID " + server);
            if (!string.IsNullOrWhiteSpace(placesBefore)) lines.Add("Tankplätze vor Neustart" + (beforeGreen ? " · alle grün: " : ": ") + placesBefore);
            if (!string.IsNullOrWhiteSpace(placesAfter)) lines.Add("Tankplätze nach TA-Start" + (afterGreen ? " · alle grün: " : ": ") + placesAfter);
            if (!string.IsNullOrWhiteSpace(epsi)) lines.Add("EPSI: " + epsi);
            return lines.Count == 0 ? message : message + "\r\n\r\n" + string.Join("\r\n", lines.ToArray());
        }

        /// <summary>
        /// Uses the maintenance API when HasTankMaintenanceApi allows it, and otherwise restarts
        /// the service locally.
        /// </summary>
        void RestartManagedService(string serviceName)
        {
            if (HasTankMaintenanceApi()) CallTankMaintenanceApi("/actions/restart-service", serviceName);
            else RestartWindowsService(serviceName);
        }

        void RestartManagedTask(string taskName)
        {
            if (HasTankMaintenanceApi()) CallTankMaintenanceApi("/actions/restart-scheduled-task", taskName);
            else RestartScheduledTask(taskName);
        }

        /// <summary>
        /// Refuses a blank name and the one reserved service name. It stops the service (or waits
        /// for a pending stop) for up to 45 seconds, checks that it is Stopped, starts it, waits up
        /// to 60 seconds and checks that it is Running. WaitForStatus throws when it times out, so
        /// every failure reaches the caller as an exception.
        /// </summary>
        static void RestartWindowsService(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName) || serviceName.Equals("ZalmeRiaService", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Der JALDELIA-Systemdienst darf nicht über die Dienstüberwachung neu gestartet werden.");
            using (ServiceController controller = new ServiceController(serviceName))
            {
                ServiceControllerStatus status = controller.Status;
                // A service that is already stopping is only waited for, not stopped a second
                // time.
                if (status == ServiceControllerStatus.StopPending) controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                else if (status != ServiceControllerStatus.Stopped)
                {
                    if (!controller.CanStop) throw new InvalidOperationException("Dieser Windows-Dienst kann nicht beendet werden.");
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(45));
                }
                // Refresh reads the status again, because the controller caches it.
                controller.Refresh();
                if (controller.Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("Der Windows-Dienst konnte nicht vollständig beendet werden (Status: " + controller.Status + ").");
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                controller.Refresh();
                if (controller.Status != ServiceControllerStatus.Running) throw new InvalidOperationException("Der Windows-Dienst ist nach dem Start nicht aktiv (Status: " + controller.Status + ").");
            }
        }

        /// <summary>
        /// Returns the task state as text, such as Ready, Running or Disabled. The query has 12
        /// seconds, and any failure, including a timeout, a missing task or a nonzero exit, gives
        /// "Nicht gefunden".
        /// </summary>
        static string GetScheduledTaskStatus(string fullName)
        {
            string path, name; SplitTaskName(fullName, out path, out name);
            try { return RunPowerShell("$t=Get-ScheduledTask -TaskName '" + EscapePowerShell(name) + "' -TaskPath '" + EscapePowerShell(path) + "' -ErrorAction Stop; $t.State.ToString()", 12000).Trim(); }
            catch { return "Nicht gefunden"; }
        }

        static void RestartScheduledTask(string fullName)
        {
            // Falls die Aufgabe noch läuft, wird sie kontrolliert beendet und danach erneut gestartet.
            // Eine bereits wartende Aufgabe wird direkt gestartet.
            string path, name; SplitTaskName(fullName, out path, out name);
            string escapedName = EscapePowerShell(name), escapedPath = EscapePowerShell(path);
            // If the task is running, the script stops it and checks every 500 ms, up to 90 times
            // (about 45 seconds), and throws if it is still running. It then starts the task and
            // writes its state half a second later. -ErrorAction Stop makes any cmdlet error end
            // the script with a nonzero exit, which RunPowerShell turns into an exception.
            string script = "$taskName='" + escapedName + "'; $taskPath='" + escapedPath + "'; " +
                "$t=Get-ScheduledTask -TaskName $taskName -TaskPath $taskPath -ErrorAction Stop; " +
                "if($t.State.ToString() -eq 'Running'){Stop-ScheduledTask -TaskName $taskName -TaskPath $taskPath -ErrorAction Stop; $state='Running'; for($i=0;$i -lt 90;$i++){Start-Sleep -Milliseconds 500; $state=(Get-ScheduledTask -TaskName $taskName -TaskPath $taskPath -ErrorAction Stop).State.ToString(); if($state -ne 'Running'){break}}; if($state -eq 'Running'){throw 'Die geplante Aufgabe wurde nicht rechtzeitig beendet.'}}; " +
                "Start-ScheduledTask -TaskName $taskName -TaskPath $taskPath -ErrorAction Stop; " +
                "Start-Sleep -Milliseconds 500; $after=(Get-ScheduledTask -TaskName $taskName -TaskPath $taskPath -ErrorAction Stop).State.ToString(); Write-Output ('Aufgabenstatus nach Start: ' + $after)";
            RunPowerShell(script, 60000);
        }

        /// <summary>
        /// Splits at the last backslash, and the path keeps its trailing backslash. Example:
        /// "\Folder\Job" gives path "\Folder\" and name "Job", and "\Job" gives "\" and "Job". A
        /// name without a backslash, or one that ends in a backslash, throws.
        /// </summary>
        static void SplitTaskName(string fullName, out string path, out string name)
        {
            string value = (fullName ?? "").Trim(); int index = value.LastIndexOf('\\');
            if (index < 0 || index == value.Length - 1) throw new InvalidOperationException("Ungültiger Name der geplanten Aufgabe.");
            path = value.Substring(0, index + 1); name = value.Substring(index + 1);
        }
        /// <summary>
        /// Doubles every single-quote character, including the typographic variants that PowerShell
        /// also treats as quotes, so the value stays inside its single-quoted literal. Example:
        /// "it's" becomes "it''s".
        /// </summary>
        static string EscapePowerShell(string value) { return Regex.Replace(value ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0"); }

        /// <summary>
        /// Uses the PowerShell in the system folder when it exists, and otherwise lets the search
        /// path find powershell.exe. The script goes in as Base64 of UTF-16 text through
        /// -EncodedCommand, so no command-line quoting is needed. A timeout kills the process and
        /// throws TimeoutException. A nonzero exit throws with stderr, or with stdout when stderr
        /// is empty, flattened to one line.
        /// </summary>
        static string RunPowerShell(string script, int timeoutMilliseconds)
        {
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            if (!File.Exists(powershell)) powershell = "powershell.exe";
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            ProcessStartInfo info = new ProcessStartInfo { FileName = powershell, Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Beide Ströme gleichzeitig lesen: sonst blockiert ein voller Fehlerstrom die Ausgabe, und die Zeitgrenze greift nie.
                Task<string> outputRead = process.StandardOutput.ReadToEndAsync(); Task<string> errorsRead = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMilliseconds)) { try { process.Kill(); } catch { } throw new System.TimeoutException("PowerShell hat nicht rechtzeitig geantwortet."); }
                // After the exit, Result waits until both pipes have been read to the end.
                string output = outputRead.Result; string errors = errorsRead.Result;
                if (process.ExitCode != 0) throw new InvalidOperationException(SafeServiceText(errors.Length > 0 ? errors : output));
                return output;
            }
        }
        /// <summary>
        /// Turns line breaks into spaces so the text fits into summaries joined by "; ".
        /// </summary>
        static string SafeServiceText(string value) { return (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        /// <summary>
        /// Moves the message onto the UI thread. Exceptions from BeginInvoke, such as the handle
        /// being gone, are swallowed.
        /// </summary>
        void ReportServiceActivity(string message)
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { ShowSupportActivity(message); })); } catch { }
        }

        /// <summary>
        /// Each entry reads "ServiceName|DisplayName · Status · PID n", and the reserved service is
        /// left out. Every entry starts one sc.exe process, which is why
        /// RefreshServiceCatalogsIfNeeded builds the list on a worker thread. On an error, the
        /// entries gathered so far are returned, sorted.
        /// </summary>
        static List<string> LocalServiceNames()
        {
            List<string> services = new List<string>();
            try { foreach (ServiceController controller in ServiceController.GetServices()) using (controller) if (!controller.ServiceName.Equals("ZalmeRiaService", StringComparison.OrdinalIgnoreCase)) services.Add(controller.ServiceName + "|" + controller.DisplayName + " · " + controller.Status + " · PID " + GetWindowsServicePid(controller.ServiceName)); } catch { }
            services.Sort(StringComparer.CurrentCultureIgnoreCase); return services;
        }

        /// <summary>
        /// Runs sc queryex and reads the number after "PID :". Double quotes are removed from the
        /// name so the argument stays one quoted token. Returns 0 when nothing matches or anything
        /// fails.
        /// </summary>
        static int GetWindowsServicePid(string serviceName)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), Arguments = "queryex \"" + serviceName.Replace("\"", "") + "\"", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(4000);
                    Match match = Regex.Match(output, @"PID\s*:\s*(\d+)");
                    int pid;
                    return match.Success && int.TryParse(match.Groups[1].Value, out pid) ? pid : 0;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Lists tasks outside \Microsoft\ as "\Path\Name|State". Only lines that start with a
        /// backslash, have a '|' after the first two characters and contain no ';' are kept. The
        /// ';' rule matters because the catalog is joined with ';'. On an error, an empty or
        /// partial list is returned.
        /// </summary>
        static List<string> LocalScheduledTaskNames()
        {
            List<string> tasks = new List<string>();
            try
            {
                string output = RunPowerShell("Get-ScheduledTask | Where-Object {$_.TaskPath -notlike '\\Microsoft\\*'} | ForEach-Object {$_.TaskPath + $_.TaskName + '|' + $_.State}", 20000);
                foreach (string raw in output.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string value = raw.Trim();
                    if (value.StartsWith(@"\") && value.IndexOf('|') > 1 && value.IndexOf(';') < 0) tasks.Add(value);
                }
            }
            catch { }
            tasks.Sort(StringComparer.CurrentCultureIgnoreCase);
            return tasks;
        }


    /// <summary>
    /// Skips the refresh when one is already running, or when the cache is younger than five
    /// minutes and force is false. The flag is set under the lock, so only one build runs at a
    /// time. Both lists are built on a worker thread and stored together with the time under the
    /// lock, and the flag is cleared there. If the form is a connected host, it then sends
    /// telemetry from the UI thread.
    /// </summary>
    void RefreshServiceCatalogsIfNeeded(bool force)
    {
      lock (serviceMonitorLock)
      {
        if (serviceCatalogRefreshInProgress || (!force && DateTime.UtcNow - serviceCatalogCachedUtc < TimeSpan.FromMinutes(5))) return;
        serviceCatalogRefreshInProgress = true;
      }
      Task.Run(delegate
      {
        string services = string.Join(";", LocalServiceNames().ToArray());
        string tasks = string.Join(";", LocalScheduledTaskNames().ToArray());
        lock (serviceMonitorLock)
        {
          cachedServiceCatalog = services;
          cachedTaskCatalog = tasks;
          serviceCatalogCachedUtc = DateTime.UtcNow;
          serviceCatalogRefreshInProgress = false;
        }
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (connected && isHost) SendHostTelemetry(); })); } catch { }
      });
    }
    }
}
