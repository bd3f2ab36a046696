/*
 * Manages the form's monitoring of Windows services and scheduled tasks: it validates new
 * settings, stores them and reports them as telemetry. Settings arrive as semicolon-joined
 * strings, either from the local dialog or from a remote change. They are filtered and then
 * written into shared lists and restart-schedule dictionaries guarded by serviceMonitorLock, after
 * which the timer is updated, settings are saved and telemetry may be pushed. The telemetry
 * builder and the two serializers read that same state under the lock and flatten it back into
 * "name=HH:mm;..." strings. The dialog receives settings in that format, and its save callback
 * sends them back through the same parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {

        /// <summary>
        /// Copies the monitoring state into telemetry keys. It takes a consistent snapshot under
        /// the lock and does the dictionary writes and the catalog refresh outside it.
        /// </summary>
        private void AppendServiceMonitoringTelemetry(Dictionary<string, object> telemetry)
        {
            bool healthy;
            string summary;
            string failed;
            string serviceList;
            string taskList;
            string schedules;
            string taskSchedules;
            string serviceCatalog;
            string taskCatalog;
            lock (serviceMonitorLock)
            {
                healthy = serviceMonitoringHealthy;
                summary = serviceMonitoringSummary;
                failed = failedMonitoredServices;
                serviceList = string.Join(";", monitoredServices.ToArray());
                taskList = string.Join(";", monitoredTasks.ToArray());
                var scheduleParts = new List<string>();
                // Flattens the dictionary into key=value pairs, so {"SvcA":"07:30","SvcB":"03:00"}
                // becomes "SvcA=07:30;SvcB=03:00". An empty schedule gives "".
                foreach (var item in serviceRestartSchedule)
                    scheduleParts.Add(item.Key + "=" + item.Value);
                schedules = string.Join(";", scheduleParts.ToArray());
                var taskScheduleParts = new List<string>();
                foreach (var item in taskRestartSchedule)
                    taskScheduleParts.Add(item.Key + "=" + item.Value);
                taskSchedules = string.Join(";", taskScheduleParts.ToArray());
                serviceCatalog = cachedServiceCatalog;
                taskCatalog = cachedTaskCatalog;
            }
            // The catalog strings written below are the ones captured inside the lock above,
            // before this call runs.
            if (supportMode && unattendedEnabled)
                RefreshServiceCatalogsIfNeeded(false);
            // Monitoring is reported as enabled only when support mode, unattended access and the
            // stored flag are all on, and at least one service or task is configured.
            telemetry["serviceMonitoringEnabled"] =
                supportMode && unattendedEnabled && serviceMonitoringEnabled &&
                (monitoredServices.Count > 0 || monitoredTasks.Count > 0);
            telemetry["serviceMonitoringHealthy"] = healthy;
            telemetry["serviceMonitoringSummary"] = summary;
            telemetry["serviceFailedServices"] = failed;
            telemetry["serviceMonitoredServices"] = serviceList;
            telemetry["serviceMonitoredTasks"] = taskList;
            telemetry["serviceRestartSchedule"] = schedules;
            telemetry["serviceTaskRestartSchedule"] = taskSchedules;
            // Outside unattended support mode both catalogs are sent as empty strings rather than
            // the cached values.
            telemetry["serviceCatalog"] = supportMode && unattendedEnabled ? serviceCatalog : "";
            telemetry["taskCatalog"] = supportMode && unattendedEnabled ? taskCatalog : "";
        }

        /// <summary>
        /// Parses the four semicolon-separated inputs, drops invalid or duplicate entries, then
        /// replaces all monitoring state at once. A null input is treated as empty.
        /// </summary>
        private void SetServiceMonitoringConfiguration(
            bool enabled,
            string servicesValue,
            string tasksValue,
            string schedulesValue,
            string taskSchedulesValue,
            bool remotelyChanged)
        {
            // This check runs before any parsing or state change, so a rejected call leaves the
            // existing configuration untouched.
            if (!supportMode || !unattendedEnabled)
                throw new InvalidOperationException(
                    "Dienstüberwachung ist nur bei aktiviertem unbeaufsichtigten Zugriff verfügbar.");
            var cleaned = new List<string>();
            foreach (string raw in (servicesValue ?? "").Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                // Split drops empty segments and Trim drops whitespace-only ones. For " SvcA
                // ;svca;;" only "SvcA" is kept, with the casing of its first occurrence. Names
                // longer than 160 characters, and that one excluded name, are skipped.
                if (name.Length == 0 || name.Length > 160 ||
                    name.Equals("ZalmeRiaService", StringComparison.OrdinalIgnoreCase) ||
                    cleaned.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;
                cleaned.Add(name);
            }
            var cleanedTasks = new List<string>();
            foreach (string raw in (tasksValue ?? "").Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                // Task names must start with a backslash and be at most 300 characters long:
                // "\Backup\Nightly" is kept and "Backup" is skipped. Duplicates are compared
                // without regard to case.
                if (name.Length == 0 || name.Length > 300 ||
                    !name.StartsWith(@"\") ||
                    cleanedTasks.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;
                
                cleanedTasks.Add(name);
            }
            var cleanedSchedules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (schedulesValue ?? "").Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                // The pair is split at the first '='. A separator index below 1 rejects entries
                // with no '=' (-1) and entries with an empty name (0).
                int separator = raw.IndexOf('=');
                if (separator < 1) continue;
                string serviceName = raw.Substring(0, separator).Trim();
                string value = raw.Substring(separator + 1).Trim();
                // A schedule survives only if its name, after ScheduleName, matches a service kept
                // in the cleaned list. Schedules for dropped or unlisted services are discarded.
                if (!cleaned.Contains(ScheduleName(serviceName), StringComparer.OrdinalIgnoreCase)) continue;
                DateTime ignored;
                // Only an exact two-field HH:mm time in invariant culture passes. "07:30" is
                // accepted and "25:00" is rejected. The parsed value itself is not used; the
                // original text is stored.
                if (!DateTime.TryParseExact(value, "HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out ignored))
                    continue;
                // Assignment through the indexer means that when two entries map to the same key,
                // the later one wins.
                cleanedSchedules[NormalizeScheduleKey(serviceName)] = value;
            }
            var cleanedTaskSchedules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (taskSchedulesValue ?? "").Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = raw.IndexOf('=');
                if (separator < 1) continue;
                string taskName = raw.Substring(0, separator).Trim();
                string value = raw.Substring(separator + 1).Trim();
                // Same rule as for services: a task schedule needs a matching task in
                // cleanedTasks.
                if (!cleanedTasks.Contains(ScheduleName(taskName), StringComparer.OrdinalIgnoreCase)) continue;
                DateTime ignored;
                if (!DateTime.TryParseExact(value, "HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out ignored))
                    continue;
                cleanedTaskSchedules[NormalizeScheduleKey(taskName)] = value;
            }
            // The four collections and the flag are replaced together under the lock, so the
            // locked readers in this class see either the whole old set or the whole new set.
            lock (serviceMonitorLock)
            {
                monitoredServices.Clear();
                monitoredServices.AddRange(cleaned);
                monitoredTasks.Clear();
                monitoredTasks.AddRange(cleanedTasks);
                serviceRestartSchedule.Clear();
                foreach (var item in cleanedSchedules)
                    serviceRestartSchedule[item.Key] = item.Value;
                taskRestartSchedule.Clear();
                foreach (var item in cleanedTaskSchedules)
                    taskRestartSchedule[item.Key] = item.Value;
                // Asking for monitoring with no valid services or tasks stores it as disabled.
                serviceMonitoringEnabled = enabled && (cleaned.Count > 0 || cleanedTasks.Count > 0);
            }
            UpdateServiceMonitoringTimer();
            SaveSettings();
            // Only remote changes write an activity message; the local dialog passes false.
            if (remotelyChanged)
                ReportServiceActivity(serviceMonitoringEnabled
                    ? "Dienstüberwachung wurde vom Techniker eingerichtet."
                    : "Dienstüberwachung wurde vom Techniker deaktiviert.");
            // Telemetry is pushed immediately only while connected as host. Otherwise the new
            // state goes out with the next regular telemetry.
            if (connected && isHost)
                SendImmediateServiceMonitoringTelemetry();
        }

        /// <summary>
        /// Checks only unattendedEnabled. The save callback goes through
        /// SetServiceMonitoringConfiguration, which also requires supportMode and throws without
        /// it.
        /// </summary>
        private void OpenServiceMonitoringDialog()
        {
            if (!unattendedEnabled)
            {
                ShowModernMessage("Dienstüberwachung",
                    "Bitte zuerst den unbeaufsichtigten Zugriff aktivieren. Nur dann ist die Überwachung dauerhaft und geschützt verfügbar.",
                    true);
                return;
            }
            // Passes the current state in the same semicolon formats the setter parses, together
            // with the local service and task names and the restart actions as method groups.
            OpenServiceMonitoringDialog(
                "Dienstüberwachung",
                LocalServiceNames(),
                LocalScheduledTaskNames(),
                serviceMonitoringEnabled,
                string.Join(";", monitoredServices.ToArray()),
                string.Join(";", monitoredTasks.ToArray()),
                SerializeServiceSchedules(),
                SerializeTaskSchedules(),
                (enabled, services, tasks, schedules, taskSchedules) =>
                    SetServiceMonitoringConfiguration(enabled, services, tasks, schedules, taskSchedules, false),
                RestartLocalMonitoredService,
                RestartLocalMonitoredTask);
        }

        /// <summary>
        /// Builds "name=HH:mm;..." under the lock in dictionary enumeration order; it returns ""
        /// when no schedules exist.
        /// </summary>
        private string SerializeServiceSchedules()
        {
            var result = new List<string>();
            lock (serviceMonitorLock)
            {
                foreach (var item in serviceRestartSchedule)
                    result.Add(item.Key + "=" + item.Value);
            }
            return string.Join(";", result.ToArray());
        }

        /// <summary>
        /// Task-schedule counterpart of SerializeServiceSchedules, with the same format and
        /// locking.
        /// </summary>
        private string SerializeTaskSchedules()
        {
            var result = new List<string>();
            lock (serviceMonitorLock)
            {
                foreach (var item in taskRestartSchedule)
                    result.Add(item.Key + "=" + item.Value);
            }
            return string.Join(";", result.ToArray());
        }
    }
}
