using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>Service and task monitoring and the host telemetry (issue 12: J1–J6, M3).</summary>
    [Collection("ui")]
    public class ServiceTests
    {
        private const string Task = @"\Kasse\Tagesexport";

        [Fact]
        public void J1_LocalDialogNeedsUnattendedAccessAndSavesEntriesAndSchedules()
        {
            using (Host host = Host.Start(false))
            {
                Host.Answer("OK");
                Ui.Run(() => Priv.Call(host.Support, "OpenServiceMonitoringDialog"));
                Assert.True(Dialogs.Saw("Bitte zuerst den unbeaufsichtigten Zugriff aktivieren"));
                Dialogs.Clear();

                host.Set(s => { Priv.Set(s, "unattendedEnabled", true); Priv.Get<List<string>>(s, "monitoredServices").Add("Spooler"); });
                Form dialog = Host.Open(host.Support, "Dienstüberwachung", () => Priv.Call(host.Support, "OpenServiceMonitoringDialog"));
                Ui.Run(() =>
                {
                    ComboBox entry = Dialogs.AllControls(dialog).OfType<ComboBox>().Single();
                    Assert.Equal(new object[] { "S|Spooler" }, entry.Items.Cast<object>().ToArray());
                    Dialogs.AllControls(dialog).OfType<TextBox>().Single(t => t.Text == "HH:mm").Text = "06:30";
                    Host.Click(dialog, "Hinzufügen");
                    Host.Click(dialog, "Übernehmen");
                });
                Assert.True(Ui.WaitFor(() => !dialog.Visible));
                RemoteForm restarted = Ui.NewForm(true);
                try
                {
                    Assert.Equal(new[] { "Spooler" }, Priv.Get<List<string>>(restarted, "monitoredServices"));
                    KeyValuePair<string, string> schedule = Priv.Get<Dictionary<string, string>>(restarted, "serviceRestartSchedule").Single();
                    Assert.Equal("Spooler\u001F", schedule.Key.Substring(0, 8));
                    Assert.Equal("06:30", schedule.Value);
                    Assert.True(Priv.Get<bool>(restarted, "serviceMonitoringEnabled"));
                }
                finally { Ui.Close(restarted); }
            }
        }

        [Fact]
        public void J2_LocalRestartGoesThroughTheTankApiOrEndsAtTheWindowsCall()
        {
            using (Host host = Host.Start(true))
            {
                Host.Answer("Weiter", "Dienst neu starten", "Aufgabe neu starten");
                Ui.Run(() => Priv.Call(host.Support, "RestartLocalMonitoredService", "Spooler"));
                Assert.True(host.Says("Dienst „Spooler“ wurde neu gestartet."));

                host.Set(s => Priv.Set(s, "tankMaintenanceApiUrl", ""));
                Ui.Run(() => Priv.Call(host.Support, "RestartLocalMonitoredService", "Spooler"));
                Assert.True(host.Says("Dienstneustart fehlgeschlagen: "));
                Ui.Run(() => Priv.Call(host.Support, "RestartLocalMonitoredTask", Task));
                Assert.True(host.Says("Aufgaben-Neustart fehlgeschlagen: "));
            }
        }

        [Fact]
        public void J3_TechnicianSendsAConfigurationThatTheHostAppliesAndTheCardShows()
        {
            using (Host host = Host.Start(true))
            {
                RemoteForm main = host.Technician();
                Ui.WaitFor(() => !Priv.Get<bool>(host.Support, "serviceCatalogRefreshInProgress"));
                host.Set(s =>
                {
                    // What ServiceController and Get-ScheduledTask list on a Windows PC (Windows-only; empty here).
                    Priv.Set(s, "cachedServiceCatalog", "Spooler|Druckwarteschlange · Running · PID 812;W32Time|Windows-Zeitgeber · Stopped · PID 0");
                    Priv.Set(s, "cachedTaskCatalog", Task + "|Ready");
                    Priv.Set(s, "serviceCatalogCachedUtc", DateTime.UtcNow);
                });
                host.Telemetry();
                object target = host.Target(main, t => Priv.Get<string>(t, "ServiceCatalog").Length > 0);
                Host.Answer("OK");
                Form dialog = Host.Open(main, "Dienstüberwachung · " + Priv.Get<string>(target, "Name"), () => Priv.Call(main, "OpenRemoteServiceMonitoringDialog", target));
                Ui.Run(() =>
                {
                    CheckedListBox[] lists = Dialogs.AllControls(dialog).OfType<CheckedListBox>().ToArray();
                    lists[0].SetItemChecked(lists[0].Items.Cast<string>().ToList().FindIndex(i => i.StartsWith("Spooler")), true);
                    lists[1].SetItemChecked(0, true);
                    Dialogs.AllControls(dialog).OfType<CheckBox>().Single(c => c.Text == "Überwachung aktiv").Checked = true;
                    Host.Click(dialog, "Übernehmen");
                });
                Assert.True(host.Says("Dienstüberwachung wurde vom Techniker eingerichtet."));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Die Dienstüberwachung wurde an den Ziel-PC übertragen.")));
                Assert.True(Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(host.Support, "serviceMonitorTimer").Enabled));
                Assert.Equal(new[] { "Spooler" }, Priv.Get<List<string>>(host.Support, "monitoredServices"));
                Assert.Equal(new[] { Task }, Priv.Get<List<string>>(host.Support, "monitoredTasks"));
                host.Target(main, t => Priv.Get<string>(t, "ServiceMonitoredServices") == "Spooler" && Priv.Get<string>(t, "ServiceMonitoredTasks") == Task);
                Assert.Contains("Spooler", host.Card(main, "ServiceState"));

                Dialogs.Clear();
                Host.Answer("OK");
                host.Set(s => Priv.Set(s, "unattendedEnabled", false));
                Ui.Await(() => Priv.CallAsync(main, "ConfigureRemoteServiceMonitoring", target, true, "W32Time", "", "", ""));
                Assert.True(Dialogs.Saw("Dienstüberwachung ist nur bei aktiviertem unbeaufsichtigten Zugriff verfügbar."));
                Assert.Equal(new[] { "Spooler" }, Priv.Get<List<string>>(host.Support, "monitoredServices"));
            }
        }

        [Fact]
        public void J4_TechnicianRestartComesBackWithTheHostsResult()
        {
            using (Host host = Host.Start(true))
            {
                host.Set(s => Priv.Call(s, "SetServiceMonitoringConfiguration", true, "Spooler", Task, "", "", false));
                RemoteForm main = host.Technician();
                object target = host.Target(main, t => true);
                Host.Answer("Weiter", "Dienst neu starten", "Aufgabe neu starten", "OK");
                Ui.Await(() => Priv.CallAsync(main, "RestartRemoteMonitoredService", target, "Spooler"));
                Assert.True(Dialogs.Saw("Dienst wurde neu gestartet: Spooler"));
                Ui.Await(() => Priv.CallAsync(main, "RestartRemoteMonitoredService", target, "W32Time"));
                Assert.True(Dialogs.Saw("Der Dienst ist am Ziel-PC nicht freigegeben."));
                host.Set(s => Priv.Set(s, "tankMaintenanceApiUrl", ""));
                Ui.Await(() => Priv.CallAsync(main, "RestartRemoteMonitoredTask", target, Task));
                Assert.True(Dialogs.Saw("Aufgaben-Neustart fehlgeschlagen"));
                Assert.True(host.Says("Aufgaben-Neustart fehlgeschlagen: " + Task));
            }
        }

        [Fact]
        public void J5_HealthTimerRestartsOnScheduleAndAlertsTheTechnicianOncePerFailure()
        {
            using (Host host = Host.Start(true))
            using (HttpListener tankApi = new HttpListener())
            {
                // A tank API that takes a second for each restart and counts the restarts it is asked for.
                System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                int restarts = 0;
                tankApi.Prefixes.Add("http://127.0.0.1:" + port + "/");
                tankApi.Start();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext call = tankApi.GetContext();
                            if (call.Request.Url.AbsolutePath == "/actions/restart-service") Interlocked.Increment(ref restarts);
                            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(1000); byte[] reply = Encoding.UTF8.GetBytes("{\"status\":\"ok\",\"message\":\"Dienst neu gestartet\"}"); call.Response.ContentType = "application/json"; call.Response.OutputStream.Write(reply, 0, reply.Length); call.Response.Close(); });
                        }
                    }
                    catch (Exception) { }
                });
                host.Set(s => Priv.Set(s, "tankMaintenanceApiUrl", "http://127.0.0.1:" + port));
                if (DateTime.Now.Second > 55) Thread.Sleep(5000);
                string now = DateTime.Now.ToString("HH:mm");
                host.Set(s => Priv.Call(s, "SetServiceMonitoringConfiguration", true, "Spooler", "", "Spooler=" + now, "", false));
                Assert.True(Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(host.Support, "serviceMonitorTimer").Enabled));
                // A second check (the next timer tick) while the first one still restarts: the due restart runs once.
                Ui.Await(() => Priv.CallAsync(host.Support, "RefreshServiceMonitoring"));
                Assert.True(Ui.WaitFor(() => Priv.Get<Dictionary<string, string>>(host.Support, "serviceLastScheduledRun").Values.Contains(DateTime.Now.ToString("yyyy-MM-dd"))));
                Assert.False(Ui.WaitFor(() => restarts > 1, 3000), "Neustarts: " + restarts);
                Assert.Equal(1, restarts);
                RemoteForm main = host.Technician();
                Ui.WaitFor(() => !Priv.Get<bool>(host.Support, "hostTelemetryBusy"));
                Ui.Await(() => Priv.CallAsync(host.Support, "RefreshServiceMonitoring"));
                host.Target(main, t => Priv.Get<string>(t, "ServiceFailedServices") == "Spooler (Nicht gefunden)");
                Assert.Equal("Spooler (Nicht gefunden)", Ui.Run(() => Priv.Get<Dictionary<string, string>>(main, "shownServiceMonitorAlerts")[host.Id]));
                Assert.True(Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(main, "taCardBlinkTimer").Enabled));
            }
        }

        [Fact]
        public void J6_MonitoringFieldsGoOutWithTheTelemetryOnlyWhileUnattendedAccessIsOn()
        {
            using (Host host = Host.Start(true))
            {
                host.Set(s => Priv.Call(s, "SetServiceMonitoringConfiguration", true, "Spooler", Task, "Spooler=23:59", Task + "=05:00", false));
                RemoteForm main = host.Technician();
                object target = host.Target(main, t => Priv.Get<string>(t, "ServiceFailedServices").Length > 0);
                Assert.True(Priv.Get<bool>(target, "ServiceMonitoringEnabled"));
                Assert.EndsWith("=23:59", Priv.Get<string>(target, "ServiceRestartSchedule"));
                Assert.EndsWith("=05:00", Priv.Get<string>(target, "ServiceTaskRestartSchedule"));
                Assert.Equal("Dienstüberwachung: FEHLER · Spooler (Nicht gefunden); Aufgabe " + Task + " (Nicht gefunden)", host.Card(main, "ServiceState"));

                host.Set(s => Priv.Set(s, "unattendedEnabled", false));
                host.Telemetry();
                host.Target(main, t => !Priv.Get<bool>(t, "ServiceMonitoringEnabled"));
                Assert.Equal("", host.Card(main, "ServiceState"));
            }
        }

        [Fact]
        public void M3_HostTelemetryEveryMinuteFillsTheCardAndTheDetails()
        {
            using (Host host = Host.Start(false))
            {
                Assert.True(Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(host.Support, "hostTelemetryTimer").Enabled && Priv.Get<System.Windows.Forms.Timer>(host.Support, "hostTelemetryTimer").Interval == 60000));
                Dictionary<string, object> telemetry = Ui.Await(() => (System.Threading.Tasks.Task<Dictionary<string, object>>)Priv.Call(host.Support, "CollectHostTelemetry"));
                Assert.InRange(Convert.ToDouble(telemetry["cpuPercent"]), 0, 100);
                Assert.InRange(Convert.ToDouble(telemetry["memoryPercent"]), 0.1, 100);
                Assert.NotEmpty((IList)telemetry["disks"]);
                Assert.IsAssignableFrom<IList>(telemetry["failedServices"]);
                Assert.IsAssignableFrom<IList>(telemetry["warnings"]);

                RemoteForm main = host.Technician();
                object target = host.Target(main, t => Priv.Get<long>(t, "TotalRamBytes") > 0);
                Assert.Contains(" · Speicher frei: " + Priv.Get<int>(target, "FreeDiskPercent") + " %", host.Card(main, "Details"));
                Form details = Host.Open(main, "Gerätedetails", () => Priv.Call(main, "ShowSupportClientDetails", target));
                string[] rows = Ui.Run(() => Dialogs.AllControls(details).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "|" + r.Cells[1].Value).ToArray());
                Ui.Run(() => details.Close());
                Assert.Contains("Arbeitsspeicher|RAM", rows);
                Assert.Contains(rows, r => r.StartsWith("Festplatte|"));
            }
        }
    }

    /// <summary>A support program registered at the relay stand-in and a technician program signed in at the JALDELIA
    /// stand-in, as the monitoring and TA tests need them; the settings of both programs are saved and restored.</summary>
    internal sealed class Host : IDisposable
    {
        private static readonly string[] SettingsPaths = new[] { "Support.settings", "Fernwartung.settings" }.Select(name => Path.Combine(Ui.Home, ".local", "share", "JaldeLia", name)).ToArray();
        private readonly byte[][] saved = SettingsPaths.Select(path => File.Exists(path) ? File.ReadAllBytes(path) : null).ToArray();
        private readonly List<RemoteForm> technicians = new List<RemoteForm>();
        public RemoteForm Support;
        public string Id;

        /// <summary>Starts a fresh support program (Sessions.StartSupport drops the settings); unattended access on (service monitoring needs it) when asked.</summary>
        public static Host Start(bool unattended)
        {
            Host host = new Host();
            host.Support = Sessions.StartSupport();
            host.Id = Ui.Run(() => Priv.Get<string>(host.Support, "supportDeviceId"));
            if (unattended) host.Set(s => Priv.Set(s, "unattendedEnabled", true));
            return host;
        }

        /// <summary>The support program of a running session (its settings saved and restored as well).</summary>
        public static Host Of(Sessions session)
        {
            return new Host { Support = session.Support, Id = session.SupportId };
        }

        /// <summary>Answers the program's message and confirm dialogs with the first of these buttons they have.</summary>
        public static void Answer(params string[] buttons)
        {
            Dialogs.Handle(f => buttons.Any(b => Dialogs.Click(f, b)));
        }

        /// <summary>Changes support settings the way its "Speichern" does: fields, then the timers, then SaveSettings.</summary>
        public void Set(Action<RemoteForm> change)
        {
            Ui.Run(() =>
            {
                change(Support);
                Priv.Call(Support, "UpdateTaAnalysisTimer");
                Priv.Call(Support, "UpdateServiceMonitoringTimer");
                Priv.Call(Support, "SaveSettings");
            });
        }

        /// <summary>True once the support program's status line shows the text (its ShowSupportActivity).</summary>
        public bool Says(string text)
        {
            return Ui.WaitFor(() => Priv.Get<Label>(Support, "status").Text.Contains(text), 15000);
        }

        /// <summary>Sends the host telemetry now, as its 60-s timer does.</summary>
        public void Telemetry()
        {
            Ui.WaitFor(() => !Priv.Get<bool>(Support, "hostTelemetryBusy"));
            Ui.Await(() => Priv.CallAsync(Support, "SendHostTelemetry"));
        }

        /// <summary>A technician program (main window not shown) at the relay stand-in with a JALDELIA program key.</summary>
        public RemoteForm Technician(RemoteForm form = null)
        {
            if (form == null) technicians.Add(form = Ui.NewForm(false));
            string key = (string)JaldeLia("/standin/program-key", "{\"email\":\"techniker@jaldelia.test\",\"name\":\"Überwachung\"}")["program_key"];
            Ui.Run(() =>
            {
                Priv.Get<TextBox>(form, "relay").Text = StandIns.RelayUrl;
                Priv.Set(form, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl);
                Priv.Set(form, "jaldeLiaProgramKey", key);
            });
            return form;
        }

        /// <summary>Reloads the technician's target list (as its refresh timer does) until this host's entry satisfies the condition.</summary>
        public object Target(RemoteForm technician, Func<object, bool> condition)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            object target = null;
            while (DateTime.UtcNow < until)
            {
                Ui.Await(() => Priv.CallAsync(technician, "LoadAvailableTargets"));
                if (Ui.Run(() => (target = Priv.Call(technician, "FindAvailableTarget", Id)) != null && condition(target))) return target;
                Thread.Sleep(300);
            }
            Assert.Fail("Zielliste ohne erwarteten Stand für " + Id);
            return target;
        }

        /// <summary>Text of a label of this host's card among the technician's device cards.</summary>
        public string Card(RemoteForm technician, string label)
        {
            return Ui.Run(() =>
            {
                object binding = Priv.Get<IDictionary>(technician, "modernDeviceCardBindings").Values.Cast<object>().First(b => Priv.Get<string>(b, "DeviceId") == Id);
                return Priv.Get<Label>(binding, label).Text;
            });
        }

        public static Dictionary<string, object> JaldeLia(string path, string body)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body == null ? client.DownloadString(StandIns.JaldeLiaUrl + path) : client.UploadString(StandIns.JaldeLiaUrl + path, body));
            }
        }

        /// <summary>Opens one of the program's modal dialogs as its button does and waits until it shows.</summary>
        public static Form Open(RemoteForm form, string title, Action open)
        {
            Exception error = null;
            Ui.Run(() => SynchronizationContext.Current.Post(delegate { try { open(); } catch (Exception ex) { error = ex; } }, null));
            Form dialog = null;
            Ui.WaitFor(() => error != null || (dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title)) != null, 15000);
            if (error != null) throw new InvalidOperationException(title, error);
            Assert.True(dialog != null, title + " fehlt; offen: " + string.Join(" | ", Dialogs.Texts));
            return dialog;
        }

        public static void Click(Control root, string text)
        {
            Priv.Call(Dialogs.AllControls(root).OfType<Button>().First(b => b.Text.Contains(text)), "OnClick", EventArgs.Empty);
        }

        public void Dispose()
        {
            Dialogs.Clear();
            Ui.Close(technicians.ToArray());
            Sessions.Stop(Support);
            for (int i = 0; i < SettingsPaths.Length; i++)
            {
                if (saved[i] != null) File.WriteAllBytes(SettingsPaths[i], saved[i]); else File.Delete(SettingsPaths[i]);
            }
        }
    }
}
