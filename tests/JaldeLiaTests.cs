using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>The JALDELIA ticket system (issue 10: H1–H11) against the JALDELIA stand-in (stubs/JaldeLia.cs).</summary>
    [Collection("ui")]
    public class JaldeLiaTests
    {
        private const string Password = "Geheim-Passwort-42";
        private static readonly string SettingsFile = Path.Combine(Ui.Home, ".local", "share", "JaldeLia", "Fernwartung.settings");

        [Fact]
        public void H1_ApiSettingsLogInWithTwoFactorEnrollSaveAndLogOut()
        {
            string email = NewUser("technician");
            File.Delete(SettingsFile);
            RemoteForm form = Ui.NewForm(false);
            string loginKey;
            try
            {
                Form dialog = Open(form, "JALDELIA API", () => Priv.Call(form, "OpenJaldeLiaApiSettings"));
                TextBox[] boxes = Ui.Run(() => Dialogs.AllControls(dialog).OfType<TextBox>().ToArray());
                Ui.Run(() => { boxes[0].Text = StandIns.JaldeLiaUrl; boxes[2].Text = email; boxes[3].Text = Password; Dialogs.Click(dialog, "Sicher anmelden"); });
                WaitDialog("Zwei-Faktor-Anmeldung");
                string code = (string)Stand("/standin/2fa?email=" + email)["code"];
                Answer("Zwei-Faktor-Anmeldung", "Übernehmen", ((int.Parse(code) + 1) % 1000000).ToString("D6"));
                Assert.Contains("Der 2FA-Code ist falsch", Answer("JALDELIA Anmeldung", "OK"));
                Assert.Equal("", Priv.Get<string>(form, "jaldeLiaProgramKey"));
                Ui.Run(() => { boxes[3].Text = Password; Dialogs.Click(dialog, "Sicher anmelden"); });
                WaitDialog("Zwei-Faktor-Anmeldung");
                code = (string)Stand("/standin/2fa?email=" + email)["code"];
                Answer("Zwei-Faktor-Anmeldung", "Übernehmen", code);
                Assert.Contains("Anmeldung erfolgreich", Answer("JALDELIA", "OK"));
                loginKey = Ui.Run(() => boxes[1].Text);
                Assert.Matches("^cta_[0-9a-f]{24}\\.[0-9a-f]{64}$", loginKey);
                Ui.Run(() => Dialogs.Click(dialog, "Zugang prüfen"));
                Assert.Contains("Programmschlüssel sind gültig", Answer("JALDELIA Zugang", "OK"));
                Press(dialog, "Speichern");
                Assert.Contains("gespeichert", Answer("JALDELIA", "OK"));
                Assert.True(Ui.WaitFor(() => !dialog.Visible));
            }
            finally { CloseTechnician(form); }

            RemoteForm restarted = Ui.NewForm(false);
            try { Assert.Equal(loginKey, Priv.Get<string>(restarted, "jaldeLiaProgramKey")); }
            finally { Ui.Close(restarted); }

            // A second install enrolls with a one-time token, which is refused when used again.
            File.Delete(SettingsFile);
            RemoteForm second = Ui.NewForm(false);
            try
            {
                string token = (string)Stand("/standin/enrollment", new { email })["token"];
                Form dialog = Open(second, "JALDELIA API", () => Priv.Call(second, "OpenJaldeLiaApiSettings"));
                TextBox[] boxes = Ui.Run(() => Dialogs.AllControls(dialog).OfType<TextBox>().ToArray());
                Ui.Run(() => { boxes[0].Text = StandIns.JaldeLiaUrl; boxes[4].Text = token; Dialogs.Click(dialog, "Einrichten"); });
                Assert.Contains("nur einmalig verwendet", Answer("JALDELIA", "OK"));
                string enrolledKey = Priv.Get<string>(second, "jaldeLiaProgramKey");
                Assert.Matches("^cta_", enrolledKey);
                Assert.NotEqual(loginKey, enrolledKey);
                Ui.Run(() => { boxes[4].Text = token; Dialogs.Click(dialog, "Einrichten"); });
                Assert.Contains("bereits verwendet", Answer("JALDELIA Einrichtung", "OK"));
                Assert.Equal(enrolledKey, Priv.Get<string>(second, "jaldeLiaProgramKey"));
                Press(dialog, "Abmelden");
                Assert.Contains("abgemeldet", Answer("JALDELIA", "OK"));
                Assert.Equal("", Priv.Get<string>(second, "jaldeLiaProgramKey"));
                Press(dialog, "Abbrechen");
            }
            finally { CloseTechnician(second); }
        }

        [Fact]
        public void H2_HandshakeNamesTheTechnicianInTheWindowTitle()
        {
            string email = NewUser("admin");
            RemoteForm form = Technician(email);
            try
            {
                Form dialog = Open(form, "JALDELIA API", () => Priv.Call(form, "OpenJaldeLiaApiSettings"));
                Press(dialog, "Speichern");
                Answer("JALDELIA", "OK");
                string expected = Priv.Get<string>(form, "BaseTitle") + " - Paula Prüfer (Kassen-Fernwartung)";
                Assert.True(Ui.WaitFor(() => form.Text == expected), Ui.Run(() => form.Text));
                Assert.Equal("admin", Priv.Get<string>(form, "jaldeLiaRole"));
                // program_version is Application.ProductVersion, which the program (the entry assembly) reads from this attribute.
                Assert.Equal(Priv.Get<string>(typeof(RemoteForm), "JaldeLiaVersion"), typeof(RemoteForm).Assembly
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).Cast<System.Reflection.AssemblyInformationalVersionAttribute>().Single().InformationalVersion);
            }
            finally { CloseTechnician(form); }
        }

        [Fact]
        public void H3_LockedDeviceIsRefusedBeforeTheConnection()
        {
            string email = NewUser("technician");
            RemoteForm support = Sessions.StartSupport();
            RemoteForm main = Technician(email);
            try
            {
                string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                Stand("/standin/device-lock", new { device_id = id, locked = true });
                Ui.Run(() =>
                {
                    Priv.Get<TextBox>(main, "modernConnectId").Text = id;
                    Priv.Get<TextBox>(main, "modernQuickPassword").Text = Priv.Get<string>(support, "supportAccessPassword");
                });
                Open(main, "Verbindung wird aufgebaut", () => Priv.Call(main, "ConnectModernFromHeader"));
                Assert.Contains("ist in JALDELIA gesperrt", Answer("Fernwartung gesperrt", "OK"));
                RemoteForm child = Ui.Run(() => Priv.Get<List<RemoteForm>>(main, "parallelTechnicianSessions").Last());
                Assert.True(Ui.WaitFor(() => Application.OpenForms.Cast<Form>().All(f => f.Text != "Verbindung wird aufgebaut" || !f.Visible)));
                Assert.False(Priv.Get<bool>(child, "connected"));
            }
            finally { Sessions.Stop(support); CloseTechnician(main); }
        }

        [Fact]
        public void H4_LaunchPollerConnectsTheQueuedTicketAndTheSessionClosesIt()
        {
            string email = NewUser("technician");
            RemoteForm support = Sessions.StartSupport();
            RemoteForm main = Technician(email), second = null;
            // The JALDELIA access that this program saves while it works does not stay for the tests after it.
            using (new SupportTests.SavedSettings("Fernwartung.settings"))
            try
            {
                string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                string pin = Ui.Run(() => Priv.Get<string>(support, "supportAccessPassword"));
                Dictionary<string, object> queued = Stand("/standin/launch", new { email, pc_id = id, pc_pin = pin, pc_user = "kasse", company_name = "Tankstelle Nord", subject = "Kasse hängt" });
                Ui.Run(() => Priv.Call(main, "UpdateJaldeLiaCaption"));
                string text = Answer("JALDELIA-Ziel wartet", "Verbinden");
                Assert.Contains((string)queued["ticket_no"] + " · Tankstelle Nord", text);
                Assert.Contains(id + " · kasse", text);
                RemoteForm child = null;
                Assert.True(Ui.WaitFor(() => (child = Priv.Get<List<RemoteForm>>(main, "parallelTechnicianSessions").LastOrDefault()) != null && Priv.Get<bool>(child, "activeJaldeLiaSession"), 30000), OpenForms());
                Assert.Equal(Convert.ToInt64(queued["ticket_id"]), Priv.Get<long>(child, "activeJaldeLiaTicketId"));
                Assert.Equal("in Bearbeitung", Ticket(queued["ticket_id"])["status"]);
                Assert.True(Ui.WaitFor(() => Attachments(Convert.ToInt64(queued["ticket_id"])).Any(a => (bool)a["automatic"]), 20000), Notes(queued["ticket_id"]));

                Ui.Run(() => SynchronizationContext.Current.Post(delegate { Priv.Call(Priv.Get<Button>(child, "technicianToolbarDisconnect"), "OnClick", EventArgs.Empty); }, null));
                Assert.Contains("Ticket " + queued["ticket_no"] + " abschließen", Answer("Fernwartung beenden", "Ticket schließen", "Kasse neu gestartet"));
                Assert.True(Ui.WaitFor(() => (string)Ticket(queued["ticket_id"])["status"] == "geschlossen"));

                // A launch without a ticket carries the PC and its PIN itself; it connects as well.
                second = Sessions.StartSupport();
                string secondId = Ui.Run(() => Priv.Get<string>(second, "supportDeviceId"));
                Stand("/standin/launch", new { email, pc_id = secondId, pc_pin = Ui.Run(() => Priv.Get<string>(second, "supportAccessPassword")), without_ticket = true });
                Assert.Contains(secondId, Answer("JALDELIA-Ziel wartet", "Verbinden"));
                Assert.True(Ui.WaitFor(() => (child = Priv.Get<List<RemoteForm>>(main, "parallelTechnicianSessions").LastOrDefault()) != null && Priv.Get<string>(child, "dedicatedTechnicianTargetId") == secondId && Priv.Get<bool>(child, "connected"), 30000), OpenForms());
            }
            finally { Sessions.Stop(support); if (second != null) Sessions.Stop(second); CloseTechnician(main); }
        }

        [Fact]
        public void H5_UpdateApprovalPollerAsksForTheDeviceIdOfThisClient()
        {
            string email = NewUser("technician");
            RemoteForm main = Technician(email);
            try
            {
                Dictionary<string, object> queued = Stand("/standin/update", new { email, target_release = "0.32.0", computer_name = "KASSE-1" });
                string deviceId = (string)queued["device_identifier"];
                Ui.Run(() => Priv.Call(main, "UpdateJaldeLiaCaption"));
                Form dialog = WaitDialog("JALDELIA-Updatefreigabe");
                string text = Ui.Run(() => string.Join(" | ", Dialogs.AllControls(dialog).OfType<Label>().Select(l => l.Text)));
                Assert.Contains("Empfänger: KASSE-1", text);
                Assert.Contains("Aktuell: 0.31.10    Freigebbarer Stand: 0.32.0 · nur anzeigen", text);
                Press(dialog, "Freigabecode anzeigen");
                Assert.Contains("DEVICE-ID: " + deviceId, Answer("JALDELIA-Freigabecode", "OK"));
                Press(dialog, "Freigabecode eingeben");
                Answer("JALDELIA-Freigabecode", "Übernehmen", "DEV-0000-0000");
                Answer("Falscher Freigabecode", "OK");
                Assert.True(dialog.Visible);
                Press(dialog, "Freigabecode eingeben");
                Answer("JALDELIA-Freigabecode", "Übernehmen", deviceId.ToLowerInvariant());
                Assert.Contains("nicht geändert", Answer("Update kann hier nicht installiert werden", "OK"));
                Dictionary<string, object> request = Stand("/standin/update?id=" + queued["request_id"]);
                Assert.True((bool)request["claimed"]);
                Assert.Equal("offen", request["status"]);
            }
            finally { CloseTechnician(main); }
        }

        [Fact]
        public void H6_AlertPollerShowsTheTicketAndItsBalloonOpensItInTheWeb()
        {
            string email = NewUser("technician");
            RemoteForm main = Technician(email);
            try
            {
                Dictionary<string, object> queued = Stand("/standin/alert", new { email, pc_id = "CT-100-200-300", company_name = "Tankstelle Süd", subject = "Zapfsäule 3 meldet Fehler", body = "Bitte heute prüfen.", source = "Leitstelle", priority_label = "hoch" });
                Ui.Run(() => Priv.Call(main, "UpdateJaldeLiaCaption"));
                Ui.Run(() => Priv.CallAsync(main, "RefreshJaldeLiaAlerts"));
                string text = Answer("JALDELIA-Ticketbenachrichtigung", "Ticket öffnen");
                Assert.Contains("Von Leitstelle", text);
                Assert.Contains("Ticket " + queued["ticket_no"] + " · Priorität hoch", text);
                Assert.Contains("Zapfsäule 3 meldet Fehler", text);
                NotifyIcon icon = Priv.Get<NotifyIcon>(main, "jaldeLiaNotificationIcon");
                Assert.True(Ui.WaitFor(() => Priv.Get<long>(main, "jaldeLiaNotificationTicketId") == Convert.ToInt64(queued["ticket_id"])));
                Form balloon = null;
                Assert.True(Ui.WaitFor(() => (balloon = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "BalloonWindow")) != null, 5000), OpenForms());
                Assert.Equal("JALDELIA-Ticket " + queued["ticket_no"], Priv.Get<string>(balloon, "title"));
                Assert.Equal("Tankstelle Süd\r\nPC CT-100-200-300 · offline\r\nZapfsäule 3 meldet Fehler", Priv.Get<string>(balloon, "text"));
                Assert.Contains("alert.opened", Notes(queued["ticket_id"]));
                Ui.Run(() => Priv.CallAsync(main, "RefreshJaldeLiaAlerts"));
                Assert.False(Ui.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "JALDELIA-Ticketbenachrichtigung"), 1500));

                Ui.Run(() => SynchronizationContext.Current.Post(delegate { Priv.Call(icon, "OnBalloonTipClicked", EventArgs.Empty); }, null));
                Answer("JALDELIA Web konnte nicht geöffnet werden", "OK");
                AssertSingleSignOn(email, "index.php?action=ticket&id=" + queued["ticket_id"], (string)queued["ticket_no"]);
            }
            finally { CloseTechnician(main); }
        }

        [Fact]
        public void H10_DeviceTicketsDialogAndJaldeLiaWebWithSingleSignOn()
        {
            string email = NewUser("technician");
            RemoteForm main = Technician(email);
            try
            {
                Dictionary<string, object> first = Stand("/standin/launch", new { email, pc_id = "CT-300-200-100", subject = "Drucker offline" });
                Dictionary<string, object> second = Stand("/standin/launch", new { email, pc_id = "CT-300-200-100", subject = "Kassenabschluss fehlt" });
                Ui.Run(() => { Priv.Get<TextBox>(main, "session").Text = "ct-300-200-100"; Priv.Set(main, "activeJaldeLiaTicketId", Convert.ToInt64(first["ticket_id"])); });
                Form dialog = Open(main, "JALDELIA-Tickets für CT-300-200-100", () => Priv.Call(Priv.Get<Button>(main, "technicianToolbarJaldeLiaWeb"), "OnClick", EventArgs.Empty));
                DataGridView grid = Ui.Run(() => Dialogs.AllControls(dialog).OfType<DataGridView>().Single());
                string[] rows = Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[1].Value + " " + r.Cells[5].Value).ToArray());
                Assert.Contains(first["ticket_no"] + " offen Drucker offline", rows);
                Assert.Contains(second["ticket_no"] + " offen Kassenabschluss fehlt", rows);
                Assert.Equal(first["ticket_no"], Ui.Run(() => grid.SelectedRows[0].Cells[0].Value));
                Press(dialog, "Im Browser öffnen");
                Answer("JALDELIA Web konnte nicht geöffnet werden", "OK");
                AssertSingleSignOn(email, "index.php?action=ticket&id=" + first["ticket_id"], (string)first["ticket_no"]);
                Press(dialog, "OK");
                Assert.True(Ui.WaitFor(() => !dialog.Visible));

                Ui.Run(() => SynchronizationContext.Current.Post(delegate { Priv.Call(Dialogs.AllControls(main).OfType<Button>().First(b => b.Text.EndsWith("JALDELIA Web")), "OnClick", EventArgs.Empty); }, null));
                Answer("JALDELIA Web konnte nicht geöffnet werden", "OK");
                AssertSingleSignOn(email, "index.php?action=tickets", "Drucker offline");
            }
            finally { CloseTechnician(main); }
        }

        [Fact]
        public void H11_ServerProtocolActiveTechniciansAndBlockingATechnician()
        {
            string admin = NewUser("admin"), technician = NewUser("technician");
            string technicianKey = (string)Stand("/standin/program-key", new { email = technician, name = "Werkstatt-PC" })["program_key"];
            Api(technicianKey, "log-event", new { @event = "remote.file_transfer", message = "Dateiübertragung · Upload · kasse.log" });
            // A technician-role user sees his own entries (scope "own") whatever his local technician name is.
            RemoteForm own = Ui.NewForm(false);
            try
            {
                Ui.Run(() => { Priv.Set(own, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl); Priv.Set(own, "jaldeLiaProgramKey", technicianKey); Priv.Set(own, "technicianName", "Werkstatt"); });
                Ui.Await(() => Priv.CallAsync(own, "RefreshTechnicianIdentityFromJaldeLia"));
                Form ownLog = Open(own, "Techniker-Log", () => Priv.Call(own, "OpenTechnicianConnectionLog"));
                DataGridView ownServer = Ui.Run(() => Dialogs.AllControls(ownLog).OfType<DataGridView>().Last());
                Assert.True(Ui.WaitFor(() => ownServer.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[4].Value == "remote.file_transfer")));
                Press(ownLog, "Schließen");
            }
            finally { CloseTechnician(own); }
            RemoteForm main = Technician(admin);
            try
            {
                Ui.Run(() => Priv.Set(main, "jaldeLiaRole", "admin"));
                Form log = Open(main, "Techniker-Log", () => Priv.Call(main, "OpenTechnicianConnectionLog"));
                DataGridView server = Ui.Run(() => Dialogs.AllControls(log).OfType<DataGridView>().Last());
                Assert.True(Ui.WaitFor(() => server.Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[1].Value == "Paula Prüfer" && (string)r.Cells[4].Value == "remote.file_transfer" && ((string)r.Cells[5].Value).Contains("kasse.log"))));

                Form clients = Open(main, "Aktive Techniker", () => Dialogs.Click(log, "Aktive Techniker"));
                DataGridView list = Ui.Run(() => Dialogs.AllControls(clients).OfType<DataGridView>().Single());
                DataGridViewRow row = Ui.Run(() => list.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[2].Value == technician));
                Assert.Equal("Werkstatt-PC", Ui.Run(() => row.Cells[5].Value));
                Ui.Run(() => { list.ClearSelection(); row.Selected = true; });
                Press(clients, "Ausgewählten sperren");
                Form question = null;
                Assert.True(Ui.WaitFor(() => (question = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().FullName.EndsWith("MessageBoxForm"))) != null));
                Assert.Contains("Technikerzugang sofort sperren?", Ui.Run(() => Priv.Get<string>(question, "msgbox_text")));
                Ui.Run(() => Dialogs.Click(question, "Yes") || Dialogs.Click(question, "Ja"));
                Assert.Contains("widerrufen", Answer("Techniker gesperrt", "OK"));
                Assert.DoesNotContain(row, Ui.Run(() => list.Rows.Cast<DataGridViewRow>().ToList()));
                WebException refused = Assert.Throws<WebException>(() => Api(technicianKey, "program-handshake", new { }));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
                Press(clients, "Schließen");
                Press(log, "Schließen");
            }
            finally { CloseTechnician(main); }
        }

        [Fact]
        public void H7_SessionStartOpensATicketAndTheFinishDialogDocumentsIt()
        {
            string email = NewUser("technician");
            SaveAccess(email);
            Sessions.AnswerApproval("Zulassen");
            Sessions s = null;
            try
            {
                s = Sessions.Connect();
                {
                    Assert.True(Ui.WaitFor(() => Priv.Get<bool>(s.Technician, "activeJaldeLiaSession")), OpenForms());
                    long ticketId = Priv.Get<long>(s.Technician, "activeJaldeLiaTicketId");
                    Dictionary<string, object> ticket = Ticket(ticketId);
                    Assert.Equal("in Bearbeitung", ticket["status"]);
                    Assert.Equal(s.SupportId, ticket["pc_id"]);
                    Assert.Equal(ticket["ticket_no"], Priv.Get<string>(s.Technician, "activeJaldeLiaTicketNo"));

                    Ui.Run(() => SynchronizationContext.Current.Post(delegate { Priv.Call(Priv.Get<Button>(s.Technician, "technicianToolbarDisconnect"), "OnClick", EventArgs.Empty); }, null));
                    Press(WaitDialog("Fernwartung beenden"), "Ticket schließen");
                    Assert.Contains("Bitte einen Grund auswählen", Answer("Dokumentation fehlt", "OK"));
                    Form finish = WaitDialog("Fernwartung beenden");
                    Ui.Run(() => Dialogs.AllControls(finish).OfType<ComboBox>().Single().SelectedIndex = 5);
                    Answer("Fernwartung beenden", "Ticket offen lassen", "Treiber aktualisiert");
                    Assert.True(Ui.WaitFor(() => (string)Ticket(ticketId)["status"] == "offen"), Notes(ticketId));
                    Assert.Contains("Ticket bleibt offen.\r\nGrund: Wartung / Update\r\n\r\nTreiber aktualisiert", Notes(ticketId));
                }
            }
            finally { End(s); SaveAccess(null); }
        }

        [Fact]
        public void H8_StartAndManualScreenshotsAreAttachedToTheTicket()
        {
            string email = NewUser("technician");
            SaveAccess(email);
            Sessions.AnswerApproval("Zulassen");
            Sessions s = null;
            try
            {
                s = Sessions.Connect();
                {
                    Assert.True(Ui.WaitFor(() => Priv.Get<bool>(s.Technician, "activeJaldeLiaSession")), OpenForms());
                    long ticketId = Priv.Get<long>(s.Technician, "activeJaldeLiaTicketId");
                    Assert.True(Ui.WaitFor(() => Attachments(ticketId).Any(a => (bool)a["automatic"]), 20000), Notes(ticketId));
                    Ui.Run(() => SynchronizationContext.Current.Post(delegate { Priv.Call(Priv.Get<Button>(s.Technician, "technicianToolbarScreenshot"), "OnClick", EventArgs.Empty); }, null));
                    Assert.True(Ui.WaitFor(() => Attachments(ticketId).Any(a => !(bool)a["automatic"]), 20000), Notes(ticketId));
                    Assert.All(Attachments(ticketId), a => Assert.EndsWith(".png", (string)a["file_name"]));
                    Ui.Run(() => SynchronizationContext.Current.Post(delegate { Priv.Call(Priv.Get<Button>(s.Technician, "technicianToolbarDisconnect"), "OnClick", EventArgs.Empty); }, null));
                    Answer("Fernwartung beenden", "Ticket schließen", "Screenshots geprüft");
                    Assert.True(Ui.WaitFor(() => (string)Ticket(ticketId)["status"] == "geschlossen"));
                }
            }
            finally { End(s); SaveAccess(null); }
        }

        [Fact]
        public void H9_DevicePasswordSavedInTheDeviceSettingsComesBackOnTheNextConnect()
        {
            const string unattended = "Kasse-Unbeaufsichtigt-7";
            string email = NewUser("admin");
            SaveAccess(email);
            RemoteForm support = Sessions.StartSupport(), main = Ui.NewForm(false);
            try
            {
                string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                // unattended access with its own password, as the support settings save it (the support rejoins the relay)
                Ui.Run(() =>
                {
                    string salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    Priv.Set(support, "unattendedEnabled", true);
                    Priv.Set(support, "unattendedSalt", salt);
                    Priv.Set(support, "unattendedVerifier", Priv.Call(typeof(RemoteForm), "Hex", Priv.Call(typeof(RemoteForm), "DerivePassword", unattended, salt)));
                    Priv.Call(support, "StopSession", "Einstellungen werden übernommen …");
                });
                Assert.True(Ui.WaitFor(() => Priv.Get<bool>(support, "connected"), 20000), "support");
                Ui.Run(() => { Priv.Get<TextBox>(main, "relay").Text = StandIns.RelayUrl; Priv.Call(main, "UpdateJaldeLiaCaption"); });
                Ui.Await(() => Priv.CallAsync(main, "LoadAvailableTargets"));
                Assert.True(Ui.WaitFor(() => Priv.Get<string>(main, "jaldeLiaRole") == "admin"), "role " + Priv.Get<string>(main, "jaldeLiaRole"));
                Assert.True(Ui.WaitFor(() => Priv.Call(main, "FindAvailableTarget", id) != null), "target");
                Assert.True(Ui.Run(() => Priv.Get<bool>(Priv.Call(main, "FindAvailableTarget", id), "Unattended")), "unattended " + Ui.Run(() => Priv.Get<bool>(support, "unattendedEnabled") + " " + Priv.Get<string>(support, "unattendedVerifier")));

                object device = Activator.CreateInstance(typeof(RemoteForm).GetNestedType("KnownDevice", System.Reflection.BindingFlags.NonPublic), true);
                Priv.Set(device, "Id", id);
                Priv.Set(device, "Name", id);
                Form settings = Open(main, "Gerät bearbeiten", () => Priv.Call(main, "ShowSupportClientSettings", device));
                Ui.Run(() =>
                {
                    Dialogs.AllControls(settings).OfType<TextBox>().Last().Text = "Kasse Nord";
                    Dialogs.AllControls(settings).OfType<CheckBox>().Single(c => c.Text == "Alarm bei nicht erreichbarem Dienst senden").Checked = true;
                    CheckBox email = Dialogs.AllControls(settings).OfType<CheckBox>().Single(c => c.Text == "E-Mail senden");
                    email.Checked = true;
                    email.Parent.Controls.OfType<NumericUpDown>().Single().Value = 15;
                    email.Parent.Controls.OfType<TextBox>().Single().Text = "leitstelle@example.test";
                });
                Press(settings, "Passwort setzen");
                Form change = WaitDialog("Passwort ändern");
                Ui.Run(() => { foreach (TextBox box in Dialogs.AllControls(change).OfType<TextBox>()) box.Text = unattended; });
                Answer("Passwort ändern", "Übernehmen");
                Assert.True(Ui.WaitFor(() => Dialogs.AllControls(settings).Any(c => c.Text.EndsWith("(Änderung noch speichern)"))));
                Press(settings, "Speichern");
                Assert.True(Ui.WaitFor(() => settings.IsDisposed || !settings.Visible), OpenForms());
                Dictionary<string, object> saved = (Dictionary<string, object>)Stand("/standin/device?id=" + id)["device"];
                Assert.Equal("Kasse Nord", saved["device_name"]);
                Assert.True((bool)saved["has_password"]);
                Dictionary<string, object> alert = (Dictionary<string, object>)saved["alert"];
                Assert.True((bool)alert["offline_alert_enabled"]);
                Assert.Equal(15, Convert.ToInt32(alert["offline_after_minutes"]));
                Assert.Equal("leitstelle@example.test", alert["offline_alert_email"]);
                Assert.True(Ui.WaitFor(() => Priv.Get<bool>(main, "jaldeLiaCatalogFilterActive") && Priv.Get<HashSet<string>>(main, "jaldeLiaVisibleDeviceIds").Contains(id)));

                // The next connect (here with the local copy gone, as on another technician PC) gets the password from JALDELIA.
                Ui.Run(() =>
                {
                    Priv.Set(Priv.Call(main, "FindKnownDevice", id), "Password", "");
                    Priv.Get<TextBox>(main, "modernConnectId").Text = id;
                    Priv.Get<TextBox>(main, "modernQuickPassword").Text = "";
                    SynchronizationContext.Current.Post(delegate { Priv.CallAsync(main, "ConnectModernFromHeader"); }, null);
                });
                RemoteForm child = null;
                Assert.True(Ui.WaitFor(() => (child = Priv.Get<List<RemoteForm>>(main, "parallelTechnicianSessions").LastOrDefault()) != null && Priv.Get<bool>(child, "connected"), 30000), OpenForms());
                Assert.Equal(unattended, Ui.Run(() => Priv.Get<string>(Priv.Call(main, "FindKnownDevice", id), "Password")));
            }
            finally
            {
                Dialogs.AnswerAll("Ticket offen lassen", "OK");
                try { Sessions.Stop(support); CloseTechnician(main); }
                finally { Dialogs.Clear(); SaveAccess(null); }
            }
        }

        // ---------- helpers ----------

        /// <summary>Calls a stand-in admin endpoint of the JALDELIA stand-in (GET without body, else POST JSON).</summary>
        private static Dictionary<string, object> Stand(string path, object body = null)
        {
            StandIns.Ensure();
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string answer = body == null ? client.DownloadString(StandIns.JaldeLiaUrl + path) : client.UploadString(StandIns.JaldeLiaUrl + path, new JavaScriptSerializer().Serialize(body));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
            }
        }

        /// <summary>A technician main form (never shown) signed in at the stand-in with a fresh program key of the user.</summary>
        private static RemoteForm Technician(string email)
        {
            string key = (string)Stand("/standin/program-key", new { email, name = "Kassen-Fernwartung" })["program_key"];
            RemoteForm form = Ui.NewForm(false);
            Ui.Run(() =>
            {
                Priv.Set(form, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl);
                Priv.Set(form, "jaldeLiaProgramKey", key);
                Priv.Get<TextBox>(form, "relay").Text = StandIns.RelayUrl;
            });
            return form;
        }

        /// <summary>Closes the technician main form with its dedicated session windows; its JALDELIA timers are stopped as closing it does.</summary>
        private static void CloseTechnician(RemoteForm main)
        {
            Ui.Run(() => { Priv.Get<System.Windows.Forms.Timer>(main, "jaldeLiaLaunchTimer").Stop(); Priv.Get<System.Windows.Forms.Timer>(main, "jaldeLiaAlertTimer").Stop(); });
            List<RemoteForm> children = Ui.Run(() => main.IsDisposed ? new List<RemoteForm>() : Priv.Get<List<RemoteForm>>(main, "parallelTechnicianSessions").ToList());
            foreach (RemoteForm child in children)
            {
                Ui.Run(() => Priv.Set(child, "activeJaldeLiaSession", false));
                Sessions.Stop(child);
            }
            Sessions.Stop(main);
        }

        private static string OpenForms()
        {
            return Ui.Run(() => string.Join(" || ", Application.OpenForms.Cast<Form>().Select(f => f.Text + (f.Visible ? "(v)" : "") + (f.Modal ? "(m)" : "") + ": " + string.Join(" | ", Dialogs.AllControls(f).Where(c => c is Label || c is Button).Select(c => c.Text).Take(8)))));
        }

        /// <summary>Saves the technician program's JALDELIA access (a fresh program key of the user; null removes it), as its API settings do.</summary>
        private static void SaveAccess(string email)
        {
            string key = email == null ? "" : (string)Stand("/standin/program-key", new { email, name = "Kassen-Fernwartung" })["program_key"];
            RemoteForm settings = Ui.NewForm(false);
            Ui.Run(() =>
            {
                Priv.Set(settings, "jaldeLiaServerUrl", email == null ? "https://helpdesk.example" : StandIns.JaldeLiaUrl);
                Priv.Set(settings, "jaldeLiaProgramKey", key);
                Priv.Call(settings, "SaveSettings");
            });
            Ui.Close(settings);
        }

        private static List<Dictionary<string, object>> Attachments(long ticketId)
        {
            return ((System.Collections.ArrayList)Ticket(ticketId)["attachments"]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>Ends a test's session; a finish dialog still open after a failed step keeps the ticket open.</summary>
        private static void End(Sessions session)
        {
            Dialogs.Clear();
            Dialogs.AnswerAll("Ticket offen lassen", "OK");
            try { if (session != null) session.Dispose(); }
            finally { Dialogs.Clear(); }
        }

        /// <summary>Calls remote-api.php as another technician's program would.</summary>
        private static Dictionary<string, object> Api(string key, string action, object body)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.UploadString(StandIns.JaldeLiaUrl + "/remote-api.php?action=" + action, new JavaScriptSerializer().Serialize(body)));
            }
        }

        /// <summary>The program asked JALDELIA for a single sign-on link to the path; opening it signs the user in and shows the page.</summary>
        private static void AssertSingleSignOn(string email, string path, string pageText)
        {
            object[] links = ((System.Collections.ArrayList)Stand("/standin/sso?email=" + email)["links"]).ToArray();
            Dictionary<string, object> link = links.Cast<Dictionary<string, object>>().Last();
            Assert.Equal(path, link["return_path"]);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((string)link["login_url"]);
            request.CookieContainer = new CookieContainer();
            using (WebResponse response = request.GetResponse())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                string page = WebUtility.HtmlDecode(reader.ReadToEnd());
                Assert.Contains("Angemeldet als Paula Prüfer", page);
                Assert.Contains(pageText, page);
            }
        }

        private static string Notes(object ticketId)
        {
            return string.Join(" | ", ((System.Collections.ArrayList)Ticket(ticketId)["notes"]).Cast<Dictionary<string, object>>().Select(n => n["event"] + ": " + n["message"]));
        }

        private static Dictionary<string, object> Ticket(object id)
        {
            return (Dictionary<string, object>)Stand("/standin/ticket?id=" + id)["ticket"];
        }

        private static string NewUser(string role)
        {
            string email = "p2-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@jaldelia.test";
            Stand("/standin/users", new { email, password = Password, first_name = "Paula", last_name = "Prüfer", role });
            return email;
        }

        private static Form Open(RemoteForm form, string title, Action open)
        {
            Ui.Run(() => SynchronizationContext.Current.Post(delegate { open(); }, null));
            return WaitDialog(title);
        }

        /// <summary>Clicks the dialog's button later on the UI thread, so that a modal dialog it opens does not hold the test.</summary>
        private static void Press(Form dialog, string button)
        {
            Ui.Run(() => SynchronizationContext.Current.Post(delegate { Dialogs.Click(dialog, button); }, null));
        }

        private static Form WaitDialog(string title)
        {
            Form dialog = null;
            Assert.True(Ui.WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title)) != null, 15000), "Dialog fehlt: " + title + " · " + OpenForms());
            return dialog;
        }

        /// <summary>Waits for the modal dialog with the title, types the input (if any) into its text box, clicks the button and returns its texts.</summary>
        private static string Answer(string title, string button, string input = null)
        {
            Form dialog = WaitDialog(title);
            string text = Ui.Run(() =>
            {
                if (input != null) Dialogs.AllControls(dialog).OfType<TextBox>().First().Text = input;
                return string.Join(" | ", Dialogs.AllControls(dialog).OfType<Label>().Select(l => l.Text));
            });
            Press(dialog, button);
            Assert.True(Ui.WaitFor(() => dialog.IsDisposed || !dialog.Visible, 5000), title + " bleibt offen" + OpenForms());
            return text;
        }
    }
}
