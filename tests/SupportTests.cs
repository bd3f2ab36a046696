using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>The support program (issue 11: I1–I4) and its start as the Windows service's agent (issue 15: A4), with the relay stand-in.</summary>
    [Collection("ui")]
    public class SupportTests
    {
        [Fact]
        public void I1_PanelCopiesRenewsRestartsFoldsGoesToTheTrayAndEnds()
        {
            using (new SavedSettings("Support.settings"))
            {
                RemoteForm form = Ui.NewForm(true);
                string renewed;
                try
                {
                    Ui.Run(() => { Priv.Get<TextBox>(form, "relay").Text = "ws://127.0.0.1:9/ws"; form.Show(); });
                    string id = Box(form, "supportDeviceIdBox"), password = Box(form, "supportPasswordBox");
                    Click(form, "copyDeviceId");
                    Assert.Equal(id, Ui.Run(() => Clipboard.GetText()));
                    Click(form, "copySupportPassword");
                    Assert.Equal(password, Ui.Run(() => Clipboard.GetText()));
                    Click(form, "renewSupportPassword");
                    Assert.True(Ui.WaitFor(() => Box(form, "supportPasswordBox") != password), "Neues Passwort");
                    renewed = Box(form, "supportPasswordBox");
                    Assert.Equal(renewed, Priv.Get<string>(form, "supportAccessPassword"));

                    // The relay was not reachable: "Neu" builds the session again once the address is right.
                    Assert.True(Ui.WaitFor(() => Priv.Get<Button>(form, "supportRestart").Enabled && !Priv.Get<bool>(form, "connected") && !Priv.Get<bool>(form, "connectionAttemptInProgress")), "Relay nicht erreichbar");
                    Ui.Run(() => Priv.Get<TextBox>(form, "relay").Text = StandIns.RelayUrl);
                    Click(form, "supportRestart");
                    Assert.True(Ui.WaitFor(() => Priv.Get<bool>(form, "connected"), 3000), "Neu verbindet");

                    Click(form, "supportFold");
                    Assert.True(Ui.Run(() => Priv.Get<bool>(form, "supportCollapsed") && form.Width == 20 && !Priv.Get<Panel>(form, "supportPanel").Visible), "Eingeklappt");
                    Click(form, "supportFold");
                    Assert.True(Ui.Run(() => !Priv.Get<bool>(form, "supportCollapsed") && Priv.Get<Panel>(form, "supportPanel").Visible), "Ausgeklappt");

                    Ui.Run(() => { Priv.Set(form, "unattendedEnabled", true); Priv.Set(form, "supportTrayEnabled", true); });
                    Click(form, "supportFold");
                    Assert.True(Ui.Run(() => !form.Visible && Priv.Get<NotifyIcon>(form, "supportTrayIcon").Visible), "Im Infobereich");
                    Ui.Run(() => Priv.Get<ContextMenuStrip>(form, "supportTrayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "JALDELIA Support öffnen").PerformClick());
                    Assert.True(Ui.Run(() => form.Visible && !Priv.Get<bool>(form, "supportCollapsed")), "Aus dem Infobereich geöffnet");

                    Later(() => Priv.Get<Button>(form, "supportEnd").PerformClick());
                    Form confirm = WaitFor("Unbeaufsichtigten Zugriff beenden");
                    Later(() => Priv.Find<Button>(confirm, "Beenden").PerformClick());
                    Assert.True(Ui.WaitFor(() => form.IsDisposed), "Beendet");
                }
                finally { Ui.Close(form); }
                // At the next start the renewed password is back; renewed while registered, the relay takes the new one at once.
                RemoteForm next = Ui.NewForm(true);
                Dialogs.Clear();
                Dialogs.AnswerAll("Abbrechen");
                try
                {
                    Assert.Equal(renewed, Box(next, "supportPasswordBox"));
                    Ui.Run(() => { Priv.Get<TextBox>(next, "relay").Text = StandIns.RelayUrl; next.Show(); });
                    Assert.True(Ui.WaitFor(() => Priv.Get<bool>(next, "connected")), "Wieder angemeldet");
                    Click(next, "renewSupportPassword");
                    Assert.True(Ui.WaitFor(() => Box(next, "supportPasswordBox") != renewed), "Noch einmal erneuert");
                    Thread.Sleep(500); // the technician reads the new password off the screen; the relay has it by then
                    using (Sessions s = Sessions.Connect(next, null)) Assert.Equal(Box(next, "supportPasswordBox"), s.Password);
                }
                finally { Dialogs.Clear(); Sessions.Stop(next); }
            }
        }

        [Fact]
        public void A4_ServiceUserAgentStartEndsWithTheProgramsOwnMessage()
        {
            string home = Path.Combine(Ui.Home, "service-user-agent");
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(RemoteForm).Assembly.Location + "\" --service-user-agent") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            string log = Path.Combine(home, "data", "JaldeLia", "Support-Verbindungen.tsv");
            using (var agent = System.Diagnostics.Process.Start(start))
            {
                try
                {
                    Assert.True(Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Support-Startfehler: Die systemweiten Einstellungen fehlen"), 30000));
                    Thread.Sleep(1000);
                    Assert.False(agent.HasExited);
                }
                finally { if (!agent.HasExited) agent.Kill(); }
            }
        }

        [Fact]
        public void I2_SupportSendsFilesAndAFolderAndOpensDownloadsAndTankReference()
        {
            string source = Path.Combine(Ui.Home, "i2-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(source, "Belege"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "Datei A");
            File.WriteAllText(Path.Combine(source, "b.txt"), "Datei B");
            File.WriteAllText(Path.Combine(source, "Belege", "c.txt"), "Beleg C");
            string root = Ui.Run(() => (string)Priv.Call(typeof(RemoteForm), "TransferBaseRoot"));
            Directory.CreateDirectory(root);
            string[] before = Directory.GetDirectories(root);
            Func<string, string> received = name => Directory.GetDirectories(root).Except(before).SelectMany(d => Directory.GetFiles(d, name, SearchOption.AllDirectories)).FirstOrDefault();
            try
            {
                using (Sessions s = Sessions.Connect())
                {
                    Later(() => Priv.Get<Button>(s.Support, "supportFiles").PerformClick());
                    Form files = WaitFor("Dateien zur Gegenstelle senden");
                    foreach (string name in new[] { source, "\"a.txt\" \"b.txt\"" })
                    {
                        Ui.Run(() => Dialogs.AllControls(files).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = name);
                        Later(() => Priv.Find<Button>(files, "Open").PerformClick());
                        Thread.Sleep(500);
                    }
                    Assert.True(Ui.WaitFor(() => received("a.txt") != null && received("b.txt") != null), "Dateien angekommen");
                    Assert.Equal("Datei B", File.ReadAllText(received("b.txt")));
                    Assert.True(Ui.WaitFor(() => Priv.Get<Button>(s.Support, "supportFolder").Enabled), "Ordner-Schaltfläche frei");
                    Later(() => Priv.Get<Button>(s.Support, "supportFolder").PerformClick());
                    Form folder = WaitFor("Browse For Folder");
                    Ui.Run(() => Priv.Set(Priv.Get<object>(folder, "owner"), "SelectedPath", Path.Combine(source, "Belege")));
                    Later(() => Priv.Find<Button>(folder, "OK").PerformClick());
                    Assert.True(Ui.WaitFor(() => received("c.txt") != null), "Ordner angekommen");
                    Assert.Equal("Beleg C", File.ReadAllText(received("c.txt")));
                    Assert.True(Ui.WaitFor(() => Priv.Get<Label>(s.Support, "transferStatus").Text.StartsWith("Dateiübertragung abgeschlossen")));

                    Click(s.Support, "supportDownloads");
                    Assert.StartsWith("Downloadordner konnte nicht geöffnet werden: ", Ui.Run(() => Priv.Get<Label>(s.Support, "transferStatus").Text));
                    Later(() => Priv.Get<Button>(s.Support, "supportTankReference").PerformClick());
                    Form reference = WaitFor("Tankplatz-Referenz");
                    Assert.True(Ui.Run(() => Priv.Get<bool>(s.Support, "supportCollapsed")));
                    Ui.Run(() => reference.Close());
                    Assert.True(Ui.WaitFor(() => !Priv.Get<bool>(s.Support, "supportCollapsed")), "Wieder ausgeklappt");
                }
            }
            finally { foreach (string batch in Directory.GetDirectories(root).Except(before)) Directory.Delete(batch, true); }
        }

        [Fact]
        public void I3_UnattendedAccessForOneCompanyOnly()
        {
            const string company = "5f0c6a1b2d3e4f5061728394a5b6c7d8e9fa0b1c2d3e4f5061728394a5b6c7d8";
            using (new SavedSettings("Support.settings")) using (new SavedSettings("Fernwartung.settings")) using (new SavedSettings("Support-Verbindungen.tsv", true))
            {
                RemoteForm support = Sessions.StartSupport(), other = null, allowed = null;
                Dialogs.Clear();
                try
                {
                    Form dialog = OpenSettings(support);
                    Ui.Run(() => Priv.Find<CheckBox>(dialog, "Unbeaufsichtigten Zugriff aktivieren").Checked = true);
                    Later(() => Priv.Find<Button>(dialog, "Speichern").PerformClick());
                    Dismiss("Passwort fehlt", "Bitte über „Passwort setzen“ ein Passwort mit Wiederholung festlegen.");
                    Assert.False(Priv.Get<bool>(support, "unattendedEnabled"));

                    // The Windows service is Windows-only: installing it here ends with the program's own message.
                    dialog = OpenSettings(support);
                    TabControl tabs = Ui.Run(() => Dialogs.AllControls(dialog).OfType<TabControl>().First());
                    Ui.Run(() => tabs.SelectedIndex = 2);
                    Later(() => Priv.Find<Button>(dialog, "Dienst installieren").PerformClick());
                    Dismiss("Dienst nicht installiert", "ZalmeRiaService.exe wurde neben JALDELIA Support nicht gefunden.");
                    Ui.Run(() => { tabs.SelectedIndex = 0; Priv.Find<CheckBox>(dialog, "Unbeaufsichtigten Zugriff aktivieren").Checked = true; });
                    Later(() => Priv.Find<Button>(dialog, "Passwort setzen").PerformClick());
                    Form prompt = WaitFor("JaldeLia Support", "Passwort für unbeaufsichtigten Zugriff");
                    Later(() => Priv.Find<Button>(prompt, "Übernehmen").PerformClick());
                    Dismiss("Passwort fehlt", "Bitte ein Passwort eingeben.");
                    Answer(prompt, "Kasse-2024!");
                    Answer(WaitFor("JaldeLia Support", "Passwort wiederholen"), "Kasse-2024!");
                    Ui.Run(() => Next<TextBox>(dialog, "Erlaubter Firmen-Public-Hash").Text = company.ToUpperInvariant());
                    Later(() => Priv.Find<Button>(dialog, "Speichern").PerformClick());
                    Assert.True(Ui.WaitFor(() => Priv.Get<bool>(support, "unattendedEnabled") && Priv.Get<bool>(support, "connected")));
                    Assert.Equal(company, Priv.Get<string>(support, "allowedCompanyHashes"));
                    Assert.False(Ui.Run(() => support.Visible));

                    string id = Priv.Get<string>(support, "supportDeviceId");
                    other = Technician(id, "Kasse-2024!", new string('e', 64), "Fremd Techniker");
                    Dismiss("Verbindung nicht möglich", "supporter not allowed");
                    allowed = Technician(id, "Kasse-2024!", company, "Anna Technik");
                    RemoteForm session = Sessions.LastSession(allowed);
                    Assert.True(Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(session, "screen").Image != null));
                    Assert.False(Dialogs.Saw("Fernwartung zulassen?"));
                    Assert.Contains("Anna Technik", Ui.Run(() => Priv.Get<Label>(support, "modernSupportTechnicians").Text));
                    Assert.DoesNotContain("Fremd", Ui.Run(() => Priv.Get<Label>(support, "modernSupportTechnicians").Text));
                    string[] access = Assert.Single(AccessLog(support, ""));
                    Assert.Equal(new[] { "Anna Technik", "Aktiv" }, new[] { access[3], access[8] });
                }
                finally
                {
                    Dialogs.Clear();
                    foreach (RemoteForm main in new[] { allowed, other }) if (main != null) Sessions.Stop(Sessions.LastSession(main));
                    Sessions.Stop(support); Sessions.Stop(allowed); Sessions.Stop(other);
                }
            }
        }

        [Fact]
        public void I3_SettingsRefuseMismatchedOrShortPasswordsAndAnInvalidCompanyHash()
        {
            using (new SavedSettings("Support.settings"))
            {
                RemoteForm form = Ui.NewForm(true);
                try
                {
                    Later(() => Priv.Call(form, "OpenSupportRelaySettings"));
                    Form dialog = WaitFor("JaldeLia Support-Einstellungen");
                    foreach (string[] pair in new[] { new[] { "Kasse-2024!", "Kasse-2025!", "Die beiden Passwörter stimmen nicht überein." }, new[] { "kurz", "kurz", "Das Passwort muss zwischen 8 und 4096 Zeichen lang sein." } })
                    {
                        Later(() => Priv.Find<Button>(dialog, "Passwort setzen").PerformClick());
                        Answer(WaitFor("JaldeLia Support", "Passwort für unbeaufsichtigten Zugriff"), pair[0]);
                        Answer(WaitFor("JaldeLia Support", "Passwort wiederholen"), pair[1]);
                        Dismiss("Ungültiges Passwort", pair[2]);
                    }
                    Assert.Equal("Kein Passwort gesetzt", Ui.Run(() => Next<TextBox>(dialog, "Passwort für unbeaufsichtigten Zugriff").Text));
                    Ui.Run(() => Next<TextBox>(dialog, "Erlaubter Firmen-Public-Hash").Text = "5f0c6a1b");
                    Later(() => Priv.Find<Button>(dialog, "Speichern").PerformClick());
                    Dismiss("Public-Hash ungültig", "Der Firmen-Public-Hash ist ungültig. Bitte den vollständigen P-Hash aus der Fernwartungs-EXE einfügen.");
                    Assert.Equal("", Priv.Get<string>(form, "allowedCompanyHashes"));
                    Assert.Equal("", Priv.Get<string>(form, "unattendedVerifier"));

                    // "Dienst installieren" also saves the settings: it refuses the incomplete hash as well.
                    Later(() => Priv.Call(form, "OpenSupportRelaySettings"));
                    dialog = WaitFor("JaldeLia Support-Einstellungen");
                    Ui.Run(() => { Next<TextBox>(dialog, "Erlaubter Firmen-Public-Hash").Text = "5f0c6a1b"; Dialogs.AllControls(dialog).OfType<TabControl>().First().SelectedIndex = 2; });
                    Later(() => Priv.Find<Button>(dialog, "Dienst installieren").PerformClick());
                    Dismiss("Public-Hash ungültig", "Der Firmen-Public-Hash ist ungültig. Bitte den vollständigen P-Hash aus der Fernwartungs-EXE einfügen.");
                    Ui.Run(() => Priv.Find<Button>(dialog, "Schließen").PerformClick());
                    Assert.Equal("", Priv.Get<string>(form, "allowedCompanyHashes"));
                }
                finally { Ui.Close(form); }
            }
        }

        [Fact]
        public void I4_ConnectedTechniciansLineAndAccessLog()
        {
            using (new SavedSettings("Support.settings")) using (new SavedSettings("Fernwartung.settings")) using (new SavedSettings("Support-Verbindungen.tsv", true))
            {
                RemoteForm support = Sessions.StartSupport(), main = null;
                try
                {
                    main = Technician(Priv.Get<string>(support, "supportDeviceId"), Priv.Get<string>(support, "supportAccessPassword"), "", "Anna Technik", false);
                    RemoteForm session = Sessions.LastSession(main);
                    Assert.True(Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(session, "screen").Image != null));
                    string supporter = Priv.Get<string>(session, "technicianSupporterId");
                    Assert.StartsWith("Verbundene Techniker (1): Anna Technik", Ui.Run(() => Priv.Get<Label>(support, "modernSupportTechnicians").Text));
                    string[] row = Assert.Single(AccessLog(support, ""));
                    Assert.Equal(new[] { "–", "Anna Technik", supporter, "Aktiv" }, new[] { row[1], row[3], row[4], row[8] });
                    Sessions.Stop(session);
                    Assert.True(Ui.WaitFor(() => Priv.Get<Label>(support, "modernSupportTechnicians").Text == "Verbundene Techniker: keine"));
                    row = Assert.Single(AccessLog(support, ""));
                    Assert.Equal(new[] { "Anna Technik", "Beendet" }, new[] { row[3], row[8] });
                    Assert.NotEqual("–", row[1]);
                }
                finally { Sessions.Stop(support); Sessions.Stop(main); }
            }
        }

        /// <summary>
        /// A technician PC of the given company (with loadTargets: after loading its targets) presses "Verbinden" for the support
        /// PC's CT-ID; an unattended listed target has a device card whose password prompt is answered, others get the typed password.
        /// </summary>
        internal static RemoteForm Technician(string id, string password, string companyHash, string name, bool loadTargets = true)
        {
            File.Delete(Path.Combine(Ui.Home, ".local", "share", "JaldeLia", "Fernwartung.settings"));
            RemoteForm main = Ui.NewForm(false);
            Ui.Run(() =>
            {
                Priv.Get<TextBox>(main, "relay").Text = StandIns.RelayUrl;
                Priv.Set(main, "technicianCompanyHash", companyHash);
                Priv.Set(main, "technicianName", name);
                Priv.Call(main, "SaveSettings");
            });
            if (loadTargets) Ui.Await(() => Priv.CallAsync(main, "LoadAvailableTargets"));
            bool listed = Ui.Run(() => Priv.Call(main, "FindAvailableTarget", id) != null);
            Ui.Run(() => { Priv.Get<TextBox>(main, "modernConnectId").Text = id; Priv.Get<TextBox>(main, "modernQuickPassword").Text = password; });
            Later(() => Priv.CallAsync(main, "ConnectModernFromHeader"));
            if (listed)
            {
                Form prompt = WaitFor("Mit " + Environment.MachineName + " verbinden");
                Ui.Run(() => Dialogs.AllControls(prompt).OfType<TextBox>().First().Text = password);
                Later(() => Priv.Find<Button>(prompt, "Verbinden").PerformClick());
            }
            Assert.True(Ui.WaitFor(() => Sessions.LastSession(main) != null && !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Verbindung wird aufgebaut")));
            return main;
        }

        /// <summary>Opens "Zugriffs-Logs" with the support panel's "Logs" button, searches and returns the rows it lists.</summary>
        internal static string[][] AccessLog(RemoteForm support, string search)
        {
            Later(() => Priv.Get<Button>(support, "supportLogs").PerformClick());
            Form dialog = WaitFor("Zugriffs-Logs");
            try
            {
                return Ui.Run(() =>
                {
                    Dialogs.AllControls(dialog).OfType<TextBox>().First().Text = search;
                    return Dialogs.AllControls(dialog).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>()
                        .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToArray();
                });
            }
            finally { Later(() => Priv.Find<Button>(dialog, "Schließen").PerformClick()); Assert.True(Ui.WaitFor(() => dialog.IsDisposed)); }
        }

        private static Form OpenSettings(RemoteForm form)
        {
            Later(() => Priv.Get<Button>(form, "supportSettings").PerformClick());
            return WaitFor("JaldeLia Support-Einstellungen");
        }

        /// <summary>Runs the action on the UI thread after the current call, so that a modal dialog it opens does not block the test.</summary>
        private static void Later(Action action) { Ui.Run(() => SynchronizationContext.Current.Post(delegate { action(); }, null)); }

        internal static Form WaitFor(string title, string label = null)
        {
            Form found = null;
            Assert.True(Ui.WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !f.IsDisposed && f.Text == title
                && (label == null || Dialogs.AllControls(f).OfType<Label>().Any(l => l.Text.Contains(label))))) != null, 10000), title + " " + label);
            return found;
        }

        /// <summary>Waits for the program's message with this title and text and confirms it with its OK button.</summary>
        private static void Dismiss(string title, string text)
        {
            Form message = WaitFor(title, text);
            Later(() => Priv.Find<Button>(message, "OK").PerformClick());
            Assert.True(Ui.WaitFor(() => message.IsDisposed || !message.Visible), title);
        }

        private static void Answer(Form prompt, string password)
        {
            Ui.Run(() => Dialogs.AllControls(prompt).OfType<TextBox>().First().Text = password);
            Later(() => Priv.Find<Button>(prompt, "Übernehmen").PerformClick());
            Assert.True(Ui.WaitFor(() => prompt.IsDisposed || !prompt.Visible));
        }

        private static T Next<T>(Control root, string label) where T : Control
        {
            Label found = Priv.Find<Label>(root, label);
            return found.Parent.Controls.Cast<Control>().SkipWhile(c => c != found).OfType<T>().First();
        }

        private static string Box(RemoteForm form, string name) { return Ui.Run(() => Priv.Get<TextBox>(form, name).Text); }

        private static void Click(RemoteForm form, string name) { Ui.Run(() => Priv.Get<Button>(form, name).PerformClick()); }

        /// <summary>Keeps a settings or log file of the test run as it was (fresh: starts without it), so that what a test sets never reaches other tests.</summary>
        internal sealed class SavedSettings : IDisposable
        {
            private readonly string path;
            private readonly byte[] saved;
            public SavedSettings(string name, bool fresh = false)
            {
                path = Path.Combine(Ui.Home, ".local", "share", "JaldeLia", name);
                saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (fresh) File.Delete(path);
            }
            public void Dispose() { if (saved != null) File.WriteAllBytes(path, saved); else File.Delete(path); }
        }
    }
}
