using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>
    /// Updates (issue 14) against the update-host stand-in (stubs/UpdateHost.cs): the manifest check, the SHA-256 and
    /// signer checks of the download, the update diagnostics log and its viewer.
    /// </summary>
    [Collection("ui")]
    public class UpdateTests
    {
        /// <summary>Sets what the update-host stand-in offers (its admin endpoint); no arguments = back to the defaults.</summary>
        private static void Offer(string product = null, string version = null, bool tamper = false)
        {
            StandIns.Ensure();
            using (WebClient client = new WebClient())
            {
                const string address = "https://updates.support-desk.example/stand-in/offer";
                if (product == null) client.UploadString(address, "DELETE", "");
                else client.UploadString(address, "POST", "{\"product\":\"" + product + "\",\"version\":\"" + version + "\",\"tamper\":" + (tamper ? "true" : "false") + "}");
            }
        }

        /// <summary>Posts to an admin endpoint of the JALDELIA stand-in and gives its JSON answer.</summary>
        private static Dictionary<string, object> JaldeLia(string method, string path, string body)
        {
            StandIns.Ensure();
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string address = StandIns.JaldeLiaUrl + path;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(method == "GET" ? client.DownloadString(address) : client.UploadString(address, method, body));
            }
        }

        private static string[] DiagnosticEvents(RemoteForm form)
        {
            string path = Ui.Run(() => (string)Priv.Call(form, "UpdateDiagnosticLogPath"));
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split(new[] { " · " }, 3, StringSplitOptions.None)[1]).ToArray() : new string[0];
        }

        private static void Click(Control button)
        {
            Ui.Run(() => Priv.Call(button, "OnClick", EventArgs.Empty));
        }

        [Fact]
        public void L1_TechnicianUpdateCheckReportsCurrentThenOffersNewerAndStopsAtTheSignerCheck()
        {
            RemoteForm form = Ui.NewForm(false);
            Button check = Priv.Get<Button>(form, "technicianUpdateIndicator");
            try
            {
                Offer();
                Dialogs.AnswerAll("Jetzt aktualisieren", "OK", "Schließen");
                Click(check);
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("JALDELIA ist aktuell")));
                Assert.True(Ui.WaitFor(() => check.Text == "✓  Aktuell · v0.31.10"));
                Offer("windows-technician", "0.31.11");
                Click(check);
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Update fehlgeschlagen")));
                Assert.True(Dialogs.Saw("Serverversion: v0.31.11"));
                Assert.True(Dialogs.Saw("Die Windows-Codesignatur des Updates konnte nicht geprüft werden."), string.Join("\n", Dialogs.Texts));
                Assert.False(Priv.Get<bool>(form, "updateInProgress"));
                string[] events = DiagnosticEvents(form);
                Assert.Contains("MANUAL_CHECK_RESULT", events);
                Assert.Equal("MANUAL_UPDATE_FAILED", events.Last());
                Assert.Contains("UPDATE_START", events);
            }
            finally { Offer(); Dialogs.Clear(); Ui.Close(form); }
        }

        [Fact]
        public void L1_PackageWhoseHashDoesNotMatchIsRefused()
        {
            RemoteForm form = Ui.NewForm(false);
            try
            {
                string updates = Path.GetDirectoryName(Ui.Run(() => (string)Priv.Call(form, "UpdateDiagnosticLogPath")));
                string[] before = Directory.Exists(updates) ? Directory.GetFiles(updates) : new string[0];
                Offer("windows-technician", "0.32.0", true);
                Dialogs.AnswerAll("Jetzt aktualisieren", "OK", "Schließen");
                Click(Priv.Get<Button>(form, "technicianUpdateIndicator"));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Update fehlgeschlagen")));
                Assert.True(Dialogs.Saw("Die SHA-256-Prüfsumme des Updates stimmt nicht."));
                Assert.Equal("MANUAL_UPDATE_FAILED", DiagnosticEvents(form).Last());
                Assert.DoesNotContain(Directory.GetFiles(updates, "program-*.exe"), f => !before.Contains(f));
            }
            finally { Offer(); Dialogs.Clear(); Ui.Close(form); }
        }

        [Fact]
        public void L2_TechnicianUpdateOrderReachesTheSupportPcAndItsProgressComesBackToTheCard()
        {
            RemoteForm support = Sessions.StartSupport();
            RemoteForm form = Ui.NewForm(false);
            try
            {
                string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                Ui.Run(() => Priv.Get<TextBox>(form, "relay").Text = StandIns.RelayUrl);
                Ui.Await(() => Priv.CallAsync(form, "LoadAvailableTargets"));
                object target = Ui.Run(() => Priv.Get<ComboBox>(form, "availableTargets").Items.Cast<object>().First(t => Priv.Get<string>(t, "Session") == id));
                Offer("windows-support", "0.31.11");
                Dialogs.AnswerAll("OK");
                Ui.Run(() => Priv.Call(form, "SendSupportAction", "update-client-latest", target, id));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Updateauftrag übertragen")));
                Func<string> card = () => Priv.Get<Label>(Priv.Get<System.Collections.IDictionary>(form, "modernDeviceCardBindings")["S:" + id], "UpdateState").Text;
                Assert.True(Ui.WaitFor(() =>
                {
                    Priv.CallAsync(form, "LoadAvailableTargets");
                    return card().StartsWith("Update fehlgeschlagen");
                }), Ui.Run(card));
                Assert.Contains("Die Windows-Codesignatur des Updates konnte nicht geprüft werden.", Ui.Run(card));
                string[] events = DiagnosticEvents(support);
                Assert.Contains("CLIENT_UPDATE_ACCEPTED", events);
                Assert.Contains("REMOTE_COMMAND_RECEIVED", events);
                Assert.Contains("DOWNLOADING", events);
                Assert.Equal("FAILED", events.Last());
            }
            finally { Offer(); Dialogs.Clear(); Sessions.Stop(support); Ui.Close(form); }
        }

        [Fact]
        public void L3_UpdateDiagnosticsShowInTheTechnikerLog()
        {
            RemoteForm form = Ui.NewForm(false);
            try
            {
                Offer();
                Dialogs.AnswerAll("Schließen", "OK");
                Click(Priv.Get<Button>(form, "technicianUpdateIndicator"));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("JALDELIA ist aktuell")));
                Dialogs.Clear();
                string[] first = null;
                Dialogs.Handle(dialog =>
                {
                    if (dialog.Text != "Techniker-Log") return false;
                    TabPage updates = Dialogs.AllControls(dialog).OfType<TabPage>().First(t => t.Text == "Updates");
                    DataGridViewRow row = updates.Controls.OfType<DataGridView>().Single().Rows[0];
                    first = row.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray();
                    dialog.Close();
                    return true;
                });
                Click(Ui.Run(() => Priv.Find<Button>(form, "Techniker-Log")));
                Assert.True(Ui.WaitFor(() => first != null));
                Assert.Equal("MANUAL_CHECK_RESULT", first[1]);
                Assert.Equal("Server=v0.31.10 · installiert=v0.31.10 · Aktuell", first[2]);
                Assert.True(DateTime.Now - DateTime.ParseExact(first[0], "yyyy-MM-dd HH:mm:ss.fff", null) < TimeSpan.FromMinutes(1));
            }
            finally { Dialogs.Clear(); Ui.Close(form); }
        }

        [Fact]
        public void G3_SettingsUpdateCheckRefusesAPackageWhoseHashDoesNotMatch()
        {
            RemoteForm form = Ui.NewForm(false);
            try
            {
                Offer("windows-technician", "0.31.12", true);
                Form settings = null;
                Dialogs.Handle(dialog =>
                {
                    if (dialog.Text != "Einstellungen") return false;
                    settings = dialog;
                    Click(Dialogs.AllControls(dialog).OfType<Button>().First(b => b.Text == "Updates prüfen"));
                    return true;
                });
                Dialogs.Handle(dialog =>
                {
                    if (dialog.Text != "Updates prüfen") return false;
                    Dialogs.Click(dialog, "Schließen");
                    settings.Close();
                    return true;
                });
                Dialogs.AnswerAll("OK", "Schließen");
                Ui.Run(() => Priv.Call(form, "OpenTechnicianConnectionSettings"));
                Assert.True(Dialogs.Saw("Update nicht installiert"));
                Assert.True(Dialogs.Saw("Serverversion: v0.31.12"));
                Assert.True(Dialogs.Saw("Die SHA-256-Prüfsumme des Updates stimmt nicht."));
                Assert.Contains("UPDATE_VERIFY_FAILED", DiagnosticEvents(form));
            }
            finally { Offer(); Dialogs.Clear(); Ui.Close(form); }
        }

        [Fact]
        public void H5_UpdateApprovalPollerShowsTheReleaseAndAcceptsOnlyThisClientsCode()
        {
            string email = "h5-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@jaldelia.test";
            JaldeLia("POST", "/standin/users", "{\"email\":\"" + email + "\",\"password\":\"Update-Freigabe-5\",\"first_name\":\"Hanna\",\"last_name\":\"Fünf\",\"role\":\"technician\"}");
            string key = (string)JaldeLia("POST", "/standin/program-key", "{\"email\":\"" + email + "\"}")["program_key"];
            object request = JaldeLia("POST", "/standin/update", "{\"email\":\"" + email + "\",\"target_release\":\"0.32.0\",\"computer_name\":\"KASSE-5\",\"device_identifier\":\"DEV-5A-5B\"}")["request_id"];
            RemoteForm form = Ui.NewForm(false);
            try
            {
                Ui.Run(() => { Priv.Set(form, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl); Priv.Set(form, "jaldeLiaProgramKey", key); });
                Queue<string> codes = new Queue<string>(new[] { "DEV-11-22", "dev-5a-5b" });
                Dialogs.Handle(dialog =>
                {
                    if (dialog.Text != "JALDELIA-Updatefreigabe") return false;
                    dialog.BeginInvoke(new Action(() => { Dialogs.Click(dialog, "Freigabecode eingeben"); Dialogs.Click(dialog, "Freigabecode eingeben"); }));
                    return true;
                });
                Dialogs.Handle(dialog =>
                {
                    if (dialog.Text != "JALDELIA-Freigabecode" || !Dialogs.AllControls(dialog).OfType<TextBox>().Any()) return false;
                    Dialogs.AllControls(dialog).OfType<TextBox>().Single().Text = codes.Dequeue();
                    return Dialogs.Click(dialog, "Übernehmen");
                });
                Dialogs.AnswerAll("OK");
                Ui.Await(() => Priv.CallAsync(form, "RunJaldeLiaLaunchCheck"));
                Assert.True(Dialogs.Saw("Empfänger: KASSE-5"));
                Assert.True(Dialogs.Saw("Aktuell: 0.31.10    Freigebbarer Stand: 0.32.0 · nur anzeigen"));
                Assert.True(Dialogs.Saw("Falscher Freigabecode"));
                Assert.True(Dialogs.Saw("Update kann hier nicht installiert werden"));
                Dictionary<string, object> stored = JaldeLia("GET", "/standin/update?id=" + request, null);
                Assert.True((bool)stored["claimed"]);
                Assert.Equal("offen", stored["status"]);
            }
            finally { Dialogs.Clear(); Ui.Close(form); }
        }
    }
}
