using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>The filling-station (TA) features against the ZalmerexTankstellenService stand-in (issue 13: K1–K5).</summary>
    [Collection("ui")]
    public class TaTests
    {
        // The program reads C:\tm\TA-Log and C:\\ZalmerexTankstellenService; under Mono these are folders of that name
        // in the working directory.
        private const string TaLog = @"C:\tm\TA-Log", TankServiceRoot = @"C:\\ZalmerexTankstellenService";

        [Fact]
        public void K1_TaLogsRaiseTheAlarmThatShowsOnTheTechniciansCard()
        {
            Directory.CreateDirectory(TaLog);
            string day = DateTime.Today.ToString("dd.MM.yyyy");
            File.WriteAllLines(Path.Combine(TaLog, "KASSE001-" + DateTime.Today.ToString("yy-MM") + ".log"),
                Enumerable.Range(10, 9).Select(i => day + " 06:" + i + ":00 TA1: 2 Nulltankung erkannt")
                    .Concat(new[] { day + " 07:15:30 Tankende P:3 V=20,50 B=35,10", day + " 07:20:00 TA1: 4 Null-Tankung" }));
            try
            {
                using (Host host = Host.Start(false))
                {
                    host.Set(s => Priv.Set(s, "taAnalysisEnabled", true));
                    RemoteForm main = host.Technician();
                    host.Target(main, t => Priv.Get<int>(t, "TaNullToday") == 10);
                    Assert.Equal("2|9|0;4|1|0", Ui.Run(() => Priv.Get<string>(Priv.Get<object>(host.Support, "taSnapshot"), "NullByPump")));
                    Assert.Equal("Nulltankungen: heute 10 · Vortag 0", host.Card(main, "TaNull"));
                    Assert.StartsWith("TA: OK · Letzte Tankung: ", host.Card(main, "TaState"));
                    Assert.EndsWith(" · P:3 · 20,50 l · 35,10 €", host.Card(main, "TaState"));
                    Assert.True(Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(main, "taCardBlinkTimer").Enabled));
                }
            }
            finally { Directory.Delete(TaLog, true); }
        }

        [Fact]
        public void K2_TechnicianSwitchesTheAnalysisAndOrdersARestartThatReachesTheTankService()
        {
            Sessions session = Sessions.Connect();
            using (Host host = Host.Of(session))
            using (session)
            using (TankConfig tank = new TankConfig(1, "grün", 2, "grau", 3, "grün"))
            {
                host.Set(s => Priv.Set(s, "taAnalysisEnabled", true));
                host.Technician(session.Main);
                object target = host.Target(session.Main, t => Priv.Get<bool>(t, "TaEnabled"));
                AnswerPin();
                Host.Answer("OK");
                Assert.True(Ui.Await(() => (System.Threading.Tasks.Task<bool>)Priv.Call(session.Main, "ConfigureRemoteTaAnalysis", target, false, false)));
                Assert.True(Dialogs.Saw("TA-Betrieb wurde am Ziel-PC deaktiviert."));
                Assert.False(Priv.Get<bool>(host.Support, "taAnalysisEnabled"));

                Directory.CreateDirectory(TankServiceRoot);
                File.WriteAllText(Path.Combine(TankServiceRoot, "app.py"), "");
                File.WriteAllText(Path.Combine(TankServiceRoot, "Install-ZalmerexTankstellenService.ps1"), "");
                host.Telemetry();
                try { Assert.True(Ui.Await(() => (System.Threading.Tasks.Task<bool>)Priv.Call(session.Main, "ConfigureRemoteTaAnalysis", target, true, false))); }
                finally { Directory.Delete(TankServiceRoot, true); }
                Assert.True(Dialogs.Saw("TA-Betrieb aktiviert."));
                Assert.True(Priv.Get<bool>(host.Support, "taAnalysisEnabled"));

                Dialogs.Clear();
                Host.Answer("Weiter", "TA neu starten", "Schließen");
                host.Target(session.Technician, t => Priv.Get<bool>(t, "TaEnabled"));
                Ui.Await(() => Priv.CallAsync(session.Technician, "HandleTechnicianRestartTaAsync"), 60000);
                Assert.True(Dialogs.Saw("TA-Neustart erfolgreich"), string.Join(" | ", Dialogs.Texts));
                Assert.True(Dialogs.Saw("Tankautomatenbetrieb wurde neu gestartet."));
                Assert.True(Dialogs.Saw("Tankplätze nach TA-Start · alle grün: Säule 1 grün"));
            }
        }

        [Fact]
        public void K3_TankApiRefusesAWrongKeyAndTheServiceInstallEndsAtItsWindowsCall()
        {
            using (Host host = Host.Start(false))
            using (TankConfig tank = new TankConfig())
            {
                Host.Answer("Weiter", "Dienst neu starten");
                host.Set(s => Priv.Set(s, "tankMaintenanceApiKey", "falscher-schluessel"));
                Ui.Run(() => Priv.Call(host.Support, "RestartLocalMonitoredService", "Spooler"));
                Assert.True(host.Says("Dienstneustart fehlgeschlagen: ZalmerexTankstellenService: API-Schlüssel ist ungültig."));
                host.Set(s => Priv.Set(s, "tankMaintenanceApiKey", tank.Key));
                Ui.Run(() => Priv.Call(host.Support, "RestartLocalMonitoredService", "Spooler"));
                Assert.True(host.Says("Dienst „Spooler“ wurde neu gestartet."));

                RemoteForm main = host.Technician();
                object target = host.Target(main, t => true);
                Dialogs.Clear();
                AnswerPin();
                Host.Answer("OK");
                Assert.False(Ui.Await(() => (System.Threading.Tasks.Task<bool>)Priv.Call(main, "ConfigureRemoteTaAnalysis", target, true, false)));
                Assert.True(Dialogs.Saw("TA-Betrieb wurde gesetzt, aber ZalmerexTankstellenService konnte nicht installiert werden."));
                Assert.True(host.Says("ZalmerexTankstellenService konnte nicht installiert werden: "));
            }
        }

        [Fact]
        public void K4_TankPlaceReferenceDetectsThePumpsAndSavesTheChosenOnes()
        {
            using (Host host = Host.Start(false))
            using (TankConfig tank = new TankConfig(1, "grün", 2, "rot", 3, "gesperrt"))
            {
                Form dialog = Host.Open(host.Support, "Tankplatz-Referenz", () => Priv.CallAsync(host.Support, "StartTankPlaceReferenceSetup"));
                Ui.Run(() => Host.Click(dialog, "Tankplätze erkennen"));
                Assert.True(Ui.WaitFor(() => Dialogs.AllControls(dialog).OfType<CheckBox>().Count() == 3));
                Ui.Run(() =>
                {
                    CheckBox[] pumps = Dialogs.AllControls(dialog).OfType<CheckBox>().ToArray();
                    Assert.Equal("Säule 2 - erkannt: rot", pumps[1].Text);
                    pumps[1].Checked = false;
                    Host.Click(dialog, "Referenz speichern");
                });
                Assert.True(host.Says("Tankplatz-Referenz gespeichert: Säule 1, 3."));
                Assert.True(Ui.WaitFor(() => dialog.IsDisposed || !dialog.Visible));

                dialog = Host.Open(host.Support, "Tankplatz-Referenz", () => Priv.CallAsync(host.Support, "StartTankPlaceReferenceSetup"));
                Assert.True(Ui.WaitFor(() => Dialogs.AllControls(dialog).OfType<Label>().Any(l => l.Text == "Gespeichert und geprüft: Säule 1, 3.")));
                Ui.Run(() => dialog.Close());
            }
        }

        [Fact]
        public void K5_TaErrorOpensOneEmergencyTicketAtJaldeLiaAndReportsItsEnd()
        {
            using (Host host = Host.Start(false))
            {
                host.Set(s => Priv.Set(s, "taAnalysisEnabled", true));
                RemoteForm main = host.Technician();
                object target = host.Target(main, t => true);
                AnswerPin();
                Host.Answer("OK");
                Ui.Await(() => Priv.CallAsync(main, "ConfigureRemoteTaAnalysis", target, true, false));
                Assert.StartsWith(StandIns.JaldeLiaUrl + "/", Priv.Get<string>(host.Support, "taEmergencyTicketEndpoint"));

                // What DetectTaProgramError (user32, Windows-only) finds while TMaster shows "Programmfehler · Fehler 5".
                object snapshot = Activator.CreateInstance(typeof(RemoteForm).GetNestedType("TaSnapshot", System.Reflection.BindingFlags.NonPublic), true);
                Priv.Set(snapshot, "ErrorActive", true);
                Priv.Set(snapshot, "ErrorText", "Fehler 5: Ungültiger Prozeduraufruf oder ungültiges Argument");
                Ui.Await(() => Priv.CallAsync(host.Support, "ReportTaEmergencyState", snapshot));
                Assert.True(host.Says("TA-Notfallticket wurde automatisch erstellt."));
                Ui.Await(() => Priv.CallAsync(host.Support, "ReportTaEmergencyState", snapshot));
                Priv.Set(snapshot, "ErrorActive", false);
                Ui.Await(() => Priv.CallAsync(host.Support, "ReportTaEmergencyState", snapshot));

                Dictionary<string, object> ticket = (Dictionary<string, object>)((System.Collections.ArrayList)Host.JaldeLia("/standin/tickets?device_id=" + host.Id, null)["tickets"]).Cast<object>().Single();
                Assert.Equal("TA-Notfall: Fehler 5: Ungültiger Prozeduraufruf oder ungültiges Argument", ticket["subject"]);
                Assert.Equal("Notfall", ticket["priority"]);
                Assert.Equal("ta-notfall.jpg", ((Dictionary<string, object>)((System.Collections.ArrayList)ticket["attachments"])[0])["file_name"]);
                Assert.Equal(new[] { "ta.error_cleared" }, ((System.Collections.ArrayList)ticket["notes"]).Cast<Dictionary<string, object>>().Select(n => (string)n["event"]).Where(e => e.StartsWith("ta.")));
            }
        }

        // The TA-PIN prompt before ta-config: the user types the program's TA activation PIN.
        private static void AnswerPin()
        {
            string pin = Priv.Get<string>(typeof(RemoteForm), "TankMaintenanceActivationPin");
            Dialogs.Handle(f => f.Text == "TA-Betrieb freischalten" && (Dialogs.AllControls(f).OfType<TextBox>().Single().Text = pin) != null && Dialogs.Click(f, "Bestätigen"));
        }

        /// <summary>The tank places the ZalmerexTankstellenService stand-in detects (its config file, see stubs/TankService.cs);
        /// restores the file afterwards. Key = the API key the service expects.</summary>
        private sealed class TankConfig : IDisposable
        {
            private static readonly string Path = Environment.GetEnvironmentVariable("ZALMEREX_TANKSERVICE_CONFIG") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZalmerexTankstellenService", "config.json");
            private readonly string saved = File.ReadAllText(Path);
            public readonly string Key;

            public TankConfig(params object[] pumps)
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, object> config = json.Deserialize<Dictionary<string, object>>(saved);
                Key = (string)config["api_key"];
                config["pumps"] = Enumerable.Range(0, pumps.Length / 2).Select(i => new Dictionary<string, object> { { "number", pumps[2 * i] }, { "state", pumps[2 * i + 1] } }).ToArray();
                File.WriteAllText(Path + ".neu", json.Serialize(config));
                File.Copy(Path + ".neu", Path, true);
            }

            public void Dispose() { File.WriteAllText(Path, saved); }
        }
    }
}
