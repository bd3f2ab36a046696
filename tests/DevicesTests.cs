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
    /// <summary>Known devices and the technician settings (issue 9: F1–F5, G1–G3).</summary>
    [Collection("ui")]
    public class DevicesTests
    {
        private static readonly string SettingsFile = Path.Combine(Ui.Home, ".local", "share", "JaldeLia", "Fernwartung.settings");
        private readonly List<string> boxes = new List<string>();

        [Fact]
        public void F1_DeviceCardsShowGroupsOnlineOfflineTelemetrySearchAndAlarms()
        {
            File.Delete(SettingsFile);
            RemoteForm support = Sessions.StartSupport();
            string onlineId = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
            RemoteForm first = Ui.NewForm(false);
            try
            {
                Ui.Run(() =>
                {
                    Priv.Get<TextBox>(first, "relay").Text = StandIns.RelayUrl;
                    Priv.Set(first, "jaldeLiaShowOfflineDevices", true);
                    Priv.Call(first, "AddTechnicianGroup", "Kasse");
                    Known(first, onlineId, "Kasse 1", "Kasse");
                    object offline = Known(first, "CT-900-000-001", "Lager-PC", "");
                    Priv.Set(offline, "TaEnabled", true);
                    Priv.Set(offline, "TaNullToday", 9);
                    Priv.Call(first, "SaveKnownDevices");
                });
            }
            finally { Ui.Close(first); }

            RemoteForm form = Ui.NewForm(false);
            try
            {
                Ui.Await(() => Priv.CallAsync(form, "LoadAvailableTargets"));
                Assert.Contains("PC: ", CardText(form, onlineId));
                Assert.Contains(onlineId + " · JALDELIA v", CardText(form, onlineId));
                Assert.Contains("· online", CardText(form, onlineId));
                Assert.Contains("· offline", CardText(form, "CT-900-000-001"));
                Assert.Equal(new[] { "KASSE", "COMPUTER OHNE GRUPPE" }, Headers(form).Where(h => h != "SUPPORT-CLIENTS ONLINE"));
                Assert.True(Ui.WaitFor(() => Priv.Get<bool>(form, "taCardBlinkState"), 5000));
                Assert.True(Ui.WaitFor(() => !Priv.Get<bool>(form, "taCardBlinkState"), 5000));

                Control onlineCard = Card(form, "K:" + onlineId);
                Ui.Run(() => Priv.Get<TextBox>(form, "modernDeviceSearch").Text = "lager");
                Assert.Equal(new[] { "K:CT-900-000-001" }, Ui.Run(() => Priv.Get<IDictionary>(form, "modernDeviceCardBindings").Keys.Cast<string>().Where(k => k.StartsWith("K:")).ToArray()));
                // A card that the new list no longer holds is released with its window handle.
                Assert.True(Ui.Run(() => onlineCard.IsDisposed));
                Ui.Run(() => Priv.Get<TextBox>(form, "modernDeviceSearch").Text = "");
                Ui.Run(() => Click(Priv.Get<FlowLayoutPanel>(form, "modernDeviceCards"), "KASSE"));
                Assert.False(Ui.Run(() => Priv.Get<IDictionary>(form, "modernDeviceCardBindings").Contains("K:" + onlineId)));
            }
            finally { Sessions.Stop(support); Ui.Close(form); }

            RemoteForm restarted = Ui.NewForm(false);
            try
            {
                Assert.Contains("@group:Kasse", Ui.Run(() => Priv.Get<HashSet<string>>(restarted, "collapsedDeviceGroups").ToArray()));
                Assert.Equal(new[] { "Kasse 1", "Lager-PC" }, Ui.Run(() => Priv.Get<IEnumerable>(restarted, "knownDevices").Cast<object>().Select(d => Priv.Get<string>(d, "Name")).ToArray()));
            }
            finally { Ui.Close(restarted); }
        }

        [Fact]
        public void F2_DeviceSettingsSaveToJaldeLiaAndRemoveDeletesTheDevice()
        {
            File.Delete(SettingsFile);
            RemoteForm first = Sessions.StartSupport();
            RemoteForm second = Sessions.StartSupport();
            string firstId = Ui.Run(() => Priv.Get<string>(first, "supportDeviceId")), secondId = Ui.Run(() => Priv.Get<string>(second, "supportDeviceId"));
            RemoteForm form = Technician(true);
            try
            {
                Ui.Run(() => { Priv.Call(form, "AddTechnicianGroup", "Kasse"); Priv.Call(form, "AddTechnicianGroup", "Lager"); });
                Ui.Await(() => Priv.CallAsync(form, "LoadAvailableTargets"));
                Dialogs.Handle(f => f.Text == "Passwort ändern" && SetTexts(f, "Geheim-123", "Geheim-123") && Dialogs.Click(f, "Übernehmen"));
                Dialogs.Handle(f => f.Text == "Gerät entfernen" && Dialogs.Click(f, "Entfernen"));
                EditDevice(form, "S:" + firstId, "Kasse 1", "Kasse", true);
                EditDevice(form, "K:" + firstId, "Kasse 2", "Kasse", false);
                EditDevice(form, "S:" + secondId, "Lager 1", "Lager", false);
                Control secondCard = Card(form, "K:" + secondId);
                Form dialog = Open(form, "Gerät bearbeiten", () => Click(secondCard, "⚙"));
                Ui.Run(() => Click(dialog, "Gerät entfernen"));
                Assert.True(Ui.WaitFor(() => !dialog.Visible));

                Dictionary<string, object> saved = (Dictionary<string, object>)StandIn("GET", StandIns.JaldeLiaUrl + "/standin/device?id=" + firstId)["device"];
                Assert.Equal("Kasse 2", saved["device_name"]);
                Assert.Equal("Kasse", saved["group_name"]);
                Assert.True((bool)saved["has_password"]);
                Assert.True((bool)((Dictionary<string, object>)saved["alert"])["offline_alert_enabled"]);
            }
            finally { Dialogs.Clear(); Sessions.Stop(first); Sessions.Stop(second); Ui.Close(form); }

            RemoteForm restarted = Ui.NewForm(false);
            try
            {
                object[] devices = Ui.Run(() => Priv.Get<IEnumerable>(restarted, "knownDevices").Cast<object>().ToArray());
                // Other test forms in this process may have saved their own devices meanwhile: only these two count.
                string[] rows = devices.Select(d => string.Join("|", new[] { "Id", "Name", "Group", "Password" }.Select(n => Priv.Get<string>(d, n)))).ToArray();
                Assert.Contains(firstId + "|Kasse 2|Kasse|Geheim-123", rows);
                Assert.DoesNotContain(rows, row => row.StartsWith(secondId + "|"));
            }
            finally { Ui.Close(restarted); }

            // A second technician install that knows the device (without a group) gets its group from the JALDELIA catalog sync.
            RemoteForm install = Technician(true);
            try
            {
                Ui.Run(() => Known(install, firstId, firstId, ""));
                Ui.Await(() => Priv.CallAsync(install, "LoadAvailableTargets"));
                Assert.True(Ui.WaitFor(() => Priv.Get<string>(Priv.Call(install, "FindKnownDevice", firstId), "Group") == "Kasse"));
            }
            finally { Ui.Close(install); File.Delete(SettingsFile); }
        }

        [Fact]
        public void F3_DeviceDetailsSendTheTaSwitchAndTheClientUpdateToTheClient()
        {
            RemoteForm support = Sessions.StartSupport();
            string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
            RemoteForm form = Technician(true);
            try
            {
                Ui.Await(() => Priv.CallAsync(form, "LoadAvailableTargets"));
                string pin = Priv.Get<string>(typeof(RemoteForm), "TankMaintenanceActivationPin");
                Dialogs.Handle(f => f.Text == "TA-Betrieb freischalten" && SetTexts(f, pin) && Dialogs.Click(f, "Bestätigen"));
                Dialogs.Handle(f => f.Text == "Kundenclient aktualisieren" && Dialogs.Click(f, "Jetzt updaten"));
                Dialogs.Handle(f => f.Text.StartsWith("TA-Betrieb") || f.Text == "Updateauftrag übertragen" ? Dialogs.Click(f, "OK") : false);
                Form details = Open(form, "Gerätedetails", () => Click(Card(form, "S:" + id), "Details"));
                Assert.StartsWith(Environment.MachineName + " · ", Ui.Run(() => details.Controls[1].Text));
                Ui.Run(() => Click(details, "TA-Analyse aktivieren"));
                // The client sets TA and then installs the ZalmerexTankstellenService, which needs Windows (PowerShell/UAC): its own answer comes back.
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("ZalmerexTankstellenService konnte nicht installiert werden"), 60000));
                Assert.True(Ui.Run(() => Priv.Get<bool>(support, "taAnalysisEnabled")));
                // The details dialog comes back after its action; it is closed before it is opened anew.
                Ui.Run(() => { if (!details.IsDisposed) details.Close(); });

                string offer = "https://updates.support-desk.example/stand-in/offer";
                StandIn("POST", offer, "{\"product\":\"windows-support\",\"version\":\"0.32.0\"}");
                try
                {
                    Ui.Await(() => Priv.CallAsync(form, "CheckForUpdatesQuietAsync", true));
                    details = Open(form, "Gerätedetails", () => Click(Card(form, "S:" + id), "Details"));
                    Ui.Run(() => Click(details, "Update auf v0.32.0"));
                    Assert.True(Ui.WaitFor(() => Dialogs.Saw("Der Relayserver hat den Auftrag angenommen."), 20000));
                }
                finally { StandIn("POST", offer, "{\"product\":\"windows-support\",\"version\":\"" + Priv.Get<string>(typeof(RemoteForm), "JaldeLiaVersion") + "\"}"); }
                Assert.Equal("0.32.0", Ui.Run(() => Priv.Get<Dictionary<string, string>>(form, "pendingRemoteUpdateVersions")[id]));
                Assert.True(Ui.Run(() => Priv.Get<bool>(form, "supportEventPollRunning")));
            }
            finally { Dialogs.Clear(); Sessions.Stop(support); Ui.Close(form); }
        }

        [Fact]
        public void F4_GroupsAreAddedRenamedDeletedAndReorderedAndStaySaved()
        {
            RemoteForm form = Technician(true);
            try
            {
                AnswerMessageBoxes("OK");
                Form dialog = Open(form, "Einstellungen", "OpenTechnicianConnectionSettings");
                TabPage groups = Ui.Run(() => Tab(dialog, "Gerätegruppen"));
                ListBox list = Ui.Run(() => Dialogs.AllControls(groups).OfType<ListBox>().Single());
                TextBox name = Ui.Run(() => Dialogs.AllControls(groups).OfType<TextBox>().Single());
                foreach (string group in new[] { "Kasse", "Lager", "Büro" })
                    Ui.Run(() => { name.Text = group; Click(groups, "Neu anlegen"); });
                Assert.Equal(new[] { "Kasse", "Lager", "Büro" }, Ui.Run(() => list.Items.Cast<object>().Select(i => i.ToString()).ToArray()));
                Assert.Equal(new[] { "KASSE", "LAGER", "BÜRO" }, Headers(form));

                Ui.Run(() => { Select(list, "Lager"); name.Text = "  "; Click(groups, "Umbenennen"); });
                Assert.Contains("Der Gruppenname darf nicht leer sein.", boxes);
                Ui.Run(() => { Select(list, "Lager"); name.Text = "Werkstatt"; Click(groups, "Umbenennen"); });
                Ui.Run(() => { Select(list, "Büro"); Click(groups, "Löschen"); });
                Ui.Run(() => { Select(list, "Werkstatt"); Click(groups, "Hoch"); });
                Assert.Equal(new[] { "Werkstatt", "Kasse" }, Ui.Run(() => list.Items.Cast<object>().Select(i => i.ToString()).ToArray()));

                TabPage connection = Ui.Run(() => Tab(dialog, "Verbindung"));
                Ui.Run(() => { Dialogs.AllControls(connection).OfType<TextBox>().First().Text = "Techniker Test"; Click(dialog, "Speichern"); });
                Assert.True(Ui.WaitFor(() => !dialog.Visible));
                Assert.Equal(new[] { "WERKSTATT", "KASSE" }, Headers(form));
                Func<string[]> jaldeLiaGroups = () => ((IEnumerable)((Dictionary<string, object>)Priv.Call(form, "JaldeLiaPostJson", "remote-api.php", "catalog-sync", new Dictionary<string, object>()))["groups"]).Cast<string>().ToArray();
                for (int i = 0; i < 20 && (jaldeLiaGroups().Contains("Büro") || !jaldeLiaGroups().Contains("Werkstatt")); i++) Thread.Sleep(250);
                Assert.Contains("Kasse", jaldeLiaGroups());
                Assert.Contains("Werkstatt", jaldeLiaGroups());
                Assert.DoesNotContain("Lager", jaldeLiaGroups());
                Assert.DoesNotContain("Büro", jaldeLiaGroups());
            }
            finally { Dialogs.Clear(); Ui.Close(form); }

            RemoteForm restarted = Ui.NewForm(false);
            try
            {
                Assert.Equal(new[] { "Werkstatt", "Kasse" }, Ui.Run(() => Priv.Get<List<string>>(restarted, "technicianGroups").ToArray()));
            }
            finally { Ui.Close(restarted); }
        }

        [Fact]
        public void F5_UpdateAllClientsSendsTheUpdateToEveryOlderClient()
        {
            RemoteForm support = Sessions.StartSupport();
            string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
            RemoteForm form = Technician(false);
            string offer = "https://updates.support-desk.example/stand-in/offer";
            try
            {
                Ui.Await(() => Priv.CallAsync(form, "LoadAvailableTargets"));
                // The relay stand-in is shared: only this test's support client stays in the list, the others are not touched.
                Ui.Run(() =>
                {
                    ComboBox targets = Priv.Get<ComboBox>(form, "availableTargets");
                    foreach (object other in targets.Items.Cast<object>().Where(t => Priv.Get<string>(t, "Session") != id).ToList()) targets.Items.Remove(other);
                });
                Dialogs.Handle(f => f.Text == "Alle Clients aktualisieren" && Dialogs.Click(f, "Updates starten"));
                Dialogs.Handle(f => f.Text == "Updateaufträge gesendet" && Dialogs.Click(f, "OK"));
                StandIn("POST", offer, "{\"product\":\"windows-support\",\"version\":\"0.32.0\"}");
                try
                {
                    Ui.Run(() => Click(form, "Alle Clients updaten"));
                    Assert.True(Ui.WaitFor(() => Dialogs.Saw("1 Client(s) wurden nacheinander angestoßen."), 20000));
                }
                finally { StandIn("POST", offer, "{\"product\":\"windows-support\",\"version\":\"" + Priv.Get<string>(typeof(RemoteForm), "JaldeLiaVersion") + "\"}"); }
                string state = "";
                for (int i = 0; i < 20 && state == ""; i++, Thread.Sleep(500))
                {
                    Ui.Await(() => Priv.CallAsync(form, "LoadAvailableTargets"));
                    state = Ui.Run(() => Priv.Get<string>(Priv.Call(form, "FindAvailableTarget", id), "UpdateState"));
                }
                Assert.NotEqual("", state);
            }
            finally { Dialogs.Clear(); Sessions.Stop(support); Ui.Close(form); }
        }

        [Fact]
        public void G1_ConnectionSettingsTestTheRelayAndSaveNameRelayAndTailscale()
        {
            RemoteForm form = Technician(true);
            try
            {
                AnswerMessageBoxes("OK");
                Form dialog = Open(form, "Einstellungen", "OpenTechnicianConnectionSettings");
                TabPage connection = Ui.Run(() => Tab(dialog, "Verbindung"));
                Ui.Run(() =>
                {
                    TextBox[] fields = Dialogs.AllControls(connection).OfType<TextBox>().ToArray();
                    fields[0].Text = "Tina Technik";
                    fields[1].Text = StandIns.RelayUrl;
                    Dialogs.AllControls(connection).OfType<CheckBox>().Single().Checked = true;
                    fields[2].Text = "tskey-test";
                    Click(connection, "Prüfen");
                });
                Assert.True(Ui.WaitFor(() => boxes.Count > 0, 20000));
                Assert.Equal("Die Verbindung konnte erfolgreich hergestellt werden.", boxes[0]);
                Ui.Run(() => Click(dialog, "Speichern"));
                Assert.True(Ui.WaitFor(() => !dialog.Visible));
                // The status line keeps the connection kind and time of the save; nothing was registered by it.
                Assert.Matches("^Geräteverbindung \\d\\d:\\d\\d:\\d\\d · Gerät: " + System.Text.RegularExpressions.Regex.Escape(Environment.MachineName + " · " + Priv.Get<string>(form, "technicianDeviceId")) + "$", Ui.Run(() => Priv.Get<Label>(form, "status").Text));
            }
            finally { Dialogs.Clear(); Ui.Close(form); }

            RemoteForm restarted = Ui.NewForm(false);
            try
            {
                Assert.Equal("Tina Technik|" + StandIns.RelayUrl + "|True|tskey-test", Ui.Run(() => Priv.Get<string>(restarted, "technicianName") + "|" + Priv.Get<TextBox>(restarted, "relay").Text
                    + "|" + Priv.Get<bool>(restarted, "tailscaleEnabled") + "|" + Priv.Get<string>(restarted, "tailscaleEnrollmentToken")));
            }
            finally { Ui.Close(restarted); }
        }

        [Fact]
        public void G2_LicenceButtonOpensTheLicenceDialogWhichAcceptsNoMadeUpHash()
        {
            RemoteForm form = Technician(false);
            try
            {
                AnswerMessageBoxes("OK");
                Form settings = Open(form, "Einstellungen", "OpenTechnicianConnectionSettings");
                Form licence = Open(form, "Firmenlizenz", () => Click(Tab(settings, "Verbindung"), "Firmenlizenz / P-Hash"));
                Ui.Run(() =>
                {
                    TextBox[] fields = Dialogs.AllControls(licence).OfType<TextBox>().ToArray();
                    fields[0].Text = "Muster GmbH";
                    fields[1].Text = "p-1234";
                    Click(licence, "Speichern");
                });
                Assert.Contains(boxes, b => b.StartsWith("Der Firmen-Public-Hash ist ungültig."));
                Ui.Run(() => Click(licence, "Schließen"));
                Assert.Equal("", Priv.Get<string>(form, "technicianCompanyHash"));
                Ui.Run(() => settings.Close());
            }
            finally { Dialogs.Clear(); Ui.Close(form); }
        }

        [Fact]
        public void G3_SettingsUpdateCheckReadsTheManifestOfTheUpdateHost()
        {
            RemoteForm form = Technician(false);
            try
            {
                string offered = (string)((Dictionary<string, object>)StandIn("GET", "https://updates.support-desk.example/stand-in/offer")["windows-technician"])["version"];
                Form dialog = Open(form, "Einstellungen", "OpenTechnicianConnectionSettings");
                Form result = Open(form, "Updates prüfen", () => Click(Tab(dialog, "Updates"), "Updates prüfen"));
                string[] texts = Ui.Run(() => result.Controls.OfType<Label>().Select(l => l.Text).ToArray());
                Assert.Equal(offered == Priv.Get<string>(typeof(RemoteForm), "JaldeLiaVersion") ? "JALDELIA ist aktuell" : "Update nicht installiert", texts[0]);
                Assert.Contains("Serverversion: v" + offered, texts[1]);
                Ui.Run(() => { result.Close(); dialog.Close(); });
            }
            finally { Ui.Close(form); }
        }

        // The ⚙ of a device card opens "Gerät bearbeiten"; name, group, password and offline alert are set and saved.
        private void EditDevice(RemoteForm form, string card, string name, string group, bool passwordAndAlert)
        {
            Control cardPanel = Card(form, card);
            Form dialog = Open(form, "Gerät bearbeiten", () => Click(cardPanel, "⚙"));
            Ui.Run(() =>
            {
                Dialogs.AllControls(dialog).OfType<Label>().First(l => l.Text == "Anzeigename").Parent.Controls.OfType<TextBox>().First().Text = name;
                Dialogs.AllControls(dialog).OfType<ComboBox>().First().SelectedItem = group;
                if (!passwordAndAlert) return;
                Click(dialog, "Passwort setzen");
                Dialogs.AllControls(dialog).OfType<CheckBox>().First(c => c.Text.StartsWith("Alarm bei")).Checked = true;
                Dialogs.AllControls(dialog).OfType<CheckBox>().First(c => c.Text == "E-Mail senden").Checked = true;
            });
            Ui.Run(() => Click(dialog, "Speichern"));
            Assert.True(Ui.WaitFor(() => !dialog.Visible));
        }

        private static Control Card(RemoteForm form, string key)
        {
            Assert.True(Ui.WaitFor(() => Priv.Get<IDictionary>(form, "modernDeviceCardBindings").Contains(key), 10000), "Karte fehlt: " + key);
            return Ui.Run(() => (Control)Priv.Get<Panel>(Priv.Get<IDictionary>(form, "modernDeviceCardBindings")[key], "Card"));
        }

        private static bool SetTexts(Form dialog, params string[] texts)
        {
            TextBox[] boxes = Dialogs.AllControls(dialog).OfType<TextBox>().ToArray();
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            return true;
        }

        // A technician program with a fresh settings file at the relay stand-in, signed in at JALDELIA with a program key
        // that the stand-in's administrator issued (as JALDELIA's admin page does) when jaldeLia is set.
        private static RemoteForm Technician(bool jaldeLia)
        {
            File.Delete(SettingsFile);
            RemoteForm form = Ui.NewForm(false);
            Ui.Run(() => Priv.Get<TextBox>(form, "relay").Text = StandIns.RelayUrl);
            if (!jaldeLia) return form;
            string key = (string)StandIn("POST", StandIns.JaldeLiaUrl + "/standin/program-key", "{\"email\":\"techniker@jaldelia.test\",\"name\":\"Gerätetests\"}")["program_key"];
            Ui.Run(() => { Priv.Set(form, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl); Priv.Set(form, "jaldeLiaProgramKey", key); });
            Ui.Await(() => Priv.CallAsync(form, "RefreshTechnicianIdentityFromJaldeLia"));
            return form;
        }

        private static Dictionary<string, object> StandIn(string method, string url, string body = null)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string text = method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, body ?? "{}");
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            }
        }

        private static object Known(RemoteForm form, string id, string name, string group)
        {
            IList devices = Priv.Get<IList>(form, "knownDevices");
            object device = Activator.CreateInstance(devices.GetType().GetGenericArguments()[0], true);
            Priv.Set(device, "Id", id);
            Priv.Set(device, "Name", name);
            Priv.Set(device, "Group", group);
            devices.Add(device);
            return device;
        }

        private static string CardText(RemoteForm form, string id)
        {
            return Ui.Run(() => Priv.Get<Label>(Priv.Get<IDictionary>(form, "modernDeviceCardBindings")["K:" + id], "Details").Text);
        }

        private static string[] Headers(RemoteForm form)
        {
            return Ui.Run(() => Priv.Get<FlowLayoutPanel>(form, "modernDeviceCards").Controls.OfType<Button>().Select(b => b.Text.Substring(b.Text.IndexOf(' ')).Trim()).ToArray());
        }

        // Opens one of the program's modal dialogs the way its button does, and waits until it shows.
        private static Form Open(RemoteForm form, string title, string method)
        {
            return Open(form, title, () => Priv.Call(form, method));
        }

        private static Form Open(RemoteForm form, string title, Action open)
        {
            Exception error = null;
            Ui.Run(() => SynchronizationContext.Current.Post(delegate { try { open(); } catch (Exception ex) { error = ex; } }, null));
            Form dialog = null;
            Ui.WaitFor(() => error != null || (dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title)) != null, 10000);
            if (error != null) throw new InvalidOperationException(title, error);
            Assert.True(dialog != null, title + " fehlt");
            return dialog;
        }

        // Mono draws a MessageBox text itself; it is kept in the form's field msgbox_text.
        private void AnswerMessageBoxes(string button)
        {
            Dialogs.Handle(f =>
            {
                if (!f.GetType().FullName.EndsWith("MessageBoxForm")) return false;
                lock (boxes) boxes.Add(Priv.Get<string>(f, "msgbox_text"));
                return Dialogs.Click(f, button);
            });
        }

        private static TabPage Tab(Form dialog, string text)
        {
            TabControl tabs = Dialogs.AllControls(dialog).OfType<TabControl>().Single();
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == text);
            return tabs.SelectedTab;
        }

        // Clicks the program's button as a user does, also on a card of the (not shown) main window.
        private static void Click(Control root, string text)
        {
            Priv.Call(Dialogs.AllControls(root).OfType<Button>().First(b => b.Text.Contains(text)), "OnClick", EventArgs.Empty);
        }

        private static void Select(ListBox list, string item)
        {
            list.SelectedIndex = list.Items.Cast<object>().Select(i => i.ToString()).ToList().FindIndex(i => i.StartsWith(item));
        }
    }
}
