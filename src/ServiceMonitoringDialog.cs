using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        // Überwachungsdialog für einen Ziel-PC: zeigt den vom Ziel-PC gemeldeten Stand
        // ("service-monitor-status", dieselben Felder wie AppendServiceMonitoringTelemetry) im
        // Dialog OpenServiceMonitoringDialog und meldet Übernahme und Neustarts als Ereignisse.
        private sealed class ServiceMonitoringDialog : Component
        {
            private readonly string label;
            private readonly Dictionary<string, object> config;
            private readonly RemoteForm owner;

            public ServiceMonitoringDialog(string label, Dictionary<string, object> config, RemoteForm owner)
            {
                this.label = label ?? "";
                this.config = config ?? new Dictionary<string, object>();
                this.owner = owner;
            }

            public Form Owner { get; set; }

            public event EventHandler<ServiceMonitoringApplyEventArgs> ApplyRequested;
            public event EventHandler<ServiceMonitoringEntryEventArgs> RestartRequested;
            public event EventHandler<ServiceMonitoringEntryEventArgs> TaskRestartRequested;

            public static Dictionary<string, object> ParseStatus(string response)
            {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response ?? "") ?? new Dictionary<string, object>();
            }

            public void ShowDialog(IWin32Window window)
            {
                RemoteForm form = owner ?? Owner as RemoteForm ?? window as RemoteForm;
                form.OpenServiceMonitoringDialog(
                    "Dienstüberwachung · " + label,
                    Entries(Get(config, "serviceCatalog")),
                    Entries(Get(config, "taskCatalog")),
                    BoolValue(config, "serviceMonitoringEnabled"),
                    Get(config, "serviceMonitoredServices"),
                    Get(config, "serviceMonitoredTasks"),
                    Get(config, "serviceRestartSchedule"),
                    Get(config, "serviceTaskRestartSchedule"),
                    delegate(bool enabled, string services, string tasks, string schedules, string taskSchedules)
                    {
                        EventHandler<ServiceMonitoringApplyEventArgs> handler = ApplyRequested;
                        if (handler != null) handler(this, new ServiceMonitoringApplyEventArgs(enabled, services, tasks, schedules, taskSchedules));
                    },
                    delegate(string serviceName)
                    {
                        EventHandler<ServiceMonitoringEntryEventArgs> handler = RestartRequested;
                        if (handler != null) handler(this, new ServiceMonitoringEntryEventArgs(serviceName));
                    },
                    delegate(string taskName)
                    {
                        EventHandler<ServiceMonitoringEntryEventArgs> handler = TaskRestartRequested;
                        if (handler != null) handler(this, new ServiceMonitoringEntryEventArgs(taskName));
                    });
            }

            private static List<string> Entries(string catalog)
            {
                return new List<string>((catalog ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        private sealed class ServiceMonitoringApplyEventArgs : EventArgs
        {
            public readonly bool Enabled;
            public readonly string Services;
            public readonly string Tasks;
            public readonly string Schedules;
            public readonly string TaskSchedules;

            public ServiceMonitoringApplyEventArgs(bool enabled, string services, string tasks, string schedules, string taskSchedules)
            {
                Enabled = enabled;
                Services = services;
                Tasks = tasks;
                Schedules = schedules;
                TaskSchedules = taskSchedules;
            }
        }

        private sealed class ServiceMonitoringEntryEventArgs : EventArgs
        {
            public readonly string Name;

            public ServiceMonitoringEntryEventArgs(string name)
            {
                Name = name;
            }
        }
    }
}
