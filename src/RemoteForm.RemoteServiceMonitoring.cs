/*
 * Keeps the host's service-monitoring state up to date and lets an operator act on monitored
 * services and tasks on remote targets. On the host, a health check runs off the UI thread and
 * stores its result under a lock. If the host is connected, the check then pushes telemetry.
 * Restart requests for a service or task run in the background, report their outcome back by
 * request id, and then trigger fresh telemetry. On the operator side, restarts and monitoring
 * settings are confirmed, relayed to the chosen target, and answered with a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Runtime;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Text;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private async Task RunServiceHealthCheckAsync()
        {
            // The busy flag makes a call that arrives while a check is still awaiting return at
            // once, so checks never overlap.
            if (!supportMode || !unattendedEnabled || !serviceMonitoringEnabled || serviceMonitoringBusy) return;
            serviceMonitoringBusy = true;
            try
            {
                // CheckMonitoredServices runs on the thread pool so a slow service query does not
                // freeze the form.
                ServiceMonitorSnapshot snapshot = await Task.Run<ServiceMonitorSnapshot>(
                    delegate { return CheckMonitoredServices(); });
                // All three fields change under serviceMonitorLock, so code reading them under the
                // same lock never sees a healthy flag paired with another check's failure list.
                lock (serviceMonitorLock)
                {
                    serviceMonitoringHealthy = snapshot.Healthy;
                    serviceMonitoringSummary = snapshot.Summary;
                    failedMonitoredServices = snapshot.Failed;
                }
                if (!snapshot.Healthy) ReportServiceActivity("Dienstüberwachung: " + snapshot.Failed);
                // Any exception is swallowed, and the finally block clears the busy flag so a
                // failed check does not block all later checks.
                if (connected && isHost) await SendHostTelemetry();
            }
            catch { }
            finally { serviceMonitoringBusy = false; }
        }

        private async Task SendImmediateServiceMonitoringTelemetry()
        {
            // Retries while hostTelemetryBusy is still set after a send, waiting 250 ms each time.
            // With six attempts the loop waits at most 6 × 250 = 1500 ms in total.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                await SendHostTelemetry();
                if (!hostTelemetryBusy) break;
                await Task.Delay(250);
            }
        }

        private async Task RestartManagedService(string requestId, string serviceName)
        {
            bool ok = false; string msg;
            try
            {
                // Calls the one-argument overload on the thread pool. ok becomes true only if that
                // call returns without throwing.
                await Task.Run(delegate { RestartManagedService(serviceName); });
                ok = true;
                msg = "Der Dienst „" + serviceName + "“ wurde auf dem Ziel-PC beendet und läuft wieder.";
                ReportServiceActivity(msg);
            }
            catch (Exception ex) { msg = "Dienstneustart fehlgeschlagen: " + SafeServiceText(ex.Message); ReportServiceActivity(msg); }
            // The result is sent back on success and on failure, so the requester always gets an
            // answer when a request id exists.
            await SendServiceOperationResult(requestId, ok, msg);
            if (connected && isHost) await SendImmediateServiceMonitoringTelemetry();
        }

        private async Task RestartManagedTask(string requestId, string taskName)
        {
            bool ok = false; string msg;
            try
            {
                // Same pattern as the service restart: a throw from the task overload leaves ok
                // false and turns the exception text into the reply.
                await Task.Run(delegate { RestartManagedTask(taskName); });
                ok = true;
                msg = "Die Aufgabe „" + taskName + "“ wurde auf dem Ziel-PC neu gestartet.";
                ReportServiceActivity(msg);
            }
            catch (Exception ex) { msg = "Aufgaben-Neustart fehlgeschlagen: " + SafeServiceText(ex.Message); ReportServiceActivity(msg); }
            await SendServiceOperationResult(requestId, ok, msg);
            if (connected && isHost) await SendImmediateServiceMonitoringTelemetry();
        }

        private async Task SendServiceOperationResult(string requestId, bool ok, string message)
        {
            try
            {
                // Without a request id, or when not connected as host, nothing is sent and the
                // outcome only appears in the local activity report. Send errors are swallowed.
                if (!String.IsNullOrWhiteSpace(requestId) && connected && isHost)
                {
                    await SendJson(new Dictionary<string, object> {
                        { "type","service-operation-result" }, { "requestId",requestId },
                        { "ok",ok }, { "message",SafeServiceText(message) } });
                }
            }
            catch { }
        }

        private async Task RestartRemoteMonitoredService(AvailableTarget target,string serviceName)
        {
            if(target==null||String.IsNullOrWhiteSpace(serviceName)) return;
            // Two confirmations are required, and cancelling either one stops the restart before
            // anything is relayed.
            if(!ConfirmModern("Windows-Dienst neu starten","Der Dienst „"+serviceName+"“ wird am Ziel-PC beendet und neu gestartet. Laufende Funktionen dieses Dienstes werden unterbrochen.","Weiter")) return;
            if(!ConfirmModern("Letzte Sicherheitsbestätigung","Soll der freigegebene Dienst „"+serviceName+"“ jetzt wirklich neu gestartet werden?","Dienst neu starten")) return;
            string result;
            try { result=await SendServiceMonitorRelayRequest(target,"service-restart",new Dictionary<string,object>{{"service",serviceName}}); }
            catch(Exception ex) { ShowModernMessage("Dienstneustart fehlgeschlagen",ex.Message,true); return; }
            // An empty or whitespace reply from the target falls back to a generic success text.
            ShowModernMessage("Dienstneustart",String.IsNullOrWhiteSpace(result)?"Der Dienst wurde auf dem Ziel-PC neu gestartet.":result,false);
        }

        private async Task ConfigureRemoteServiceMonitoring(AvailableTarget target,bool enabled,string services,string tasks,string schedules,string taskSchedules)
        {
            string result;
            try { result=await SendServiceMonitorRelayRequest(target,"service-monitor-config",new Dictionary<string,object>{
                {"enabled",enabled},{"services",services},{"tasks",tasks},{"schedules",schedules},{"taskSchedules",taskSchedules}}); }
            catch(Exception ex) { ShowModernMessage("Dienstüberwachung nicht übernommen",ex.Message,true); return; }
            ShowModernMessage("Dienstüberwachung",enabled?"Die Dienstüberwachung wurde an den Ziel-PC übertragen.":"Die Dienstüberwachung wurde am Ziel-PC deaktiviert.",false);
            // Waits 350 ms and then reloads the target list, so that list is fetched again after
            // the new settings have gone out.
            await Task.Delay(350);
            await LoadAvailableTargets();
        }

        private async Task ConfigureTargetServiceMonitoring(AvailableTarget target)
        {
            // Only unattended targets can be configured. A null target gets the same message.
            if(target==null||!target.Unattended)
            {
                ShowModernMessage("Dienstüberwachung","Diese Funktion steht nur für online verbundene, unbeaufsichtigte Supportclients zur Verfügung.",true);
                return;
            }
            var serviceCatalog=new List<string>();
            // The catalogs are semicolon-separated, a null catalog counts as empty, and empty
            // entries are dropped, so "A;;B" yields two entries.
            foreach(string entry in (target.ServiceCatalog??"").Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries)) serviceCatalog.Add(entry);
            var taskCatalog=new List<string>();
            foreach(string entry in (target.TaskCatalog??"").Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries)) taskCatalog.Add(entry);
            if(serviceCatalog.Count==0&&taskCatalog.Count==0)
            {
                ShowModernMessage("Dienstüberwachung","Der Ziel-PC hat seine Dienst- und Aufgabenliste noch nicht übertragen. Bitte die Liste in wenigen Sekunden erneut aktualisieren.",true);
                return;
            }
            // The callbacks start the async relay methods without awaiting them, so the dialog
            // does not wait for the target's reply.
            OpenServiceMonitoringDialog("Dienstüberwachung · "+target.Name,serviceCatalog,taskCatalog,target.ServiceMonitoringEnabled,
                target.ServiceMonitoredServices,target.ServiceMonitoredTasks,target.ServiceRestartSchedule,target.ServiceTaskRestartSchedule,
                delegate(bool enabled,string services,string tasks,string schedules,string taskSchedules) { ConfigureRemoteServiceMonitoring(target,enabled,services,tasks,schedules,taskSchedules); },
                delegate(string serviceName) { RestartRemoteMonitoredService(target,serviceName); },
                delegate(string taskName) { RestartRemoteMonitoredTask(target,taskName); });
            // This is the only await in the method. The returned task is already complete, so the
            // method finishes as soon as the dialog call returns.
            await Task.FromResult(0);
        }
    }
}
