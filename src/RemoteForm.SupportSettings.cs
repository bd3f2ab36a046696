/*
 * Builds and runs the modal support settings dialog with three tabs: connection and access, tank
 * analysis and maintenance, and Windows service and updates. It also holds the small helpers the
 * dialog relies on. Passwords typed in the dialog are kept in local pending variables and only
 * applied when the user presses Save or the service install button. At that point the unattended
 * password is stored as a new random salt plus a hex verifier from DerivePassword. Saving
 * validates the input, stops an active session, writes the fields, updates autostart and timers,
 * calls SaveSettings, and then restarts either the Windows service or the session. The service and
 * tank buttons take effect immediately rather than waiting for Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Opens the settings dialog and, only when it closes with OK, validates and applies every
        /// value to the form's fields. The controls, the pending passwords and the TA flags are
        /// locals captured by the event delegates below, so they live only as long as this call.
        /// </summary>
        private void OpenSupportRelaySettings()
        {
            using (Form dialog = new Form())
            {
                // Computed once; it fixes the dialog's texts and decides whether the password
                // button edits the personal session password or the unattended one, and whether
                // the service buttons refuse to act.
                bool restrictedTerminalUser = IsRestrictedTerminalUser();
                dialog.Text = "JaldeLia Support-Einstellungen";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(820, 650);
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.TopMost = false;
                dialog.Font = new Font("Segoe UI", 9F);
                TabControl tabs = new TabControl { Location = new Point(14, 14), Size = new Size(792, 548), Font = new Font("Segoe UI", 9F) };
                TabPage connectionTab = new TabPage("Verbindung & Zugriff") { BackColor = Color.White };
                TabPage tankTab = new TabPage("TA & Wartung") { BackColor = Color.White };
                TabPage systemTab = new TabPage("System & Updates") { BackColor = Color.White };
                tabs.TabPages.Add(connectionTab);
                tabs.TabPages.Add(tankTab);
                tabs.TabPages.Add(systemTab);

                Label relayLabel = new Label { Text = "Relay-Adresse", AutoSize = true, Location = new Point(14, 17) };
                // Starts from the current relay text; the form's relay control only changes after
                // a successful Save.
                TextBox relayValue = new TextBox { Text = relay.Text, Location = new Point(14, 39), Width = 480 };
                Button relayTest = new Button { Text = "Prüfen", Location = new Point(502, 37), Size = new Size(122, 28), FlatStyle = FlatStyle.Flat };
                // The check runs against whatever is typed now, not the saved value, and does not
                // store anything.
                relayTest.Click += async delegate { await TestRelayAddress(relayValue.Text, false, relayTest); };

                // For restricted terminal users the box is disabled and shown unchecked even if
                // unattended access was enabled before, so Save stores unattended access as off
                // for them.
                CheckBox unattended = new CheckBox { Text = restrictedTerminalUser ? "Unbeaufsichtigter Zugriff ist auf dem Terminalserver nur für Administratoren verfügbar" : "Unbeaufsichtigten Zugriff aktivieren · startet automatisch mit Windows", Checked = !restrictedTerminalUser && unattendedEnabled, Enabled = !restrictedTerminalUser, AutoSize = true, Location = new Point(14, 78) };
                Label passwordLabel = new Label { Text = restrictedTerminalUser ? "Persönliches Passwort für diese Windows-/JALDELIA-Sitzung" : "Passwort für unbeaufsichtigten Zugriff", AutoSize = true, Location = new Point(14, 110) };
                // Read-only display: it never shows the password itself, only whether one exists,
                // using supportPasswordFixed for restricted users and the presence of
                // unattendedVerifier otherwise.
                TextBox passwordStatus = new TextBox { Location = new Point(14, 132), Width = 480, ReadOnly = true, TabStop = false, Text = restrictedTerminalUser ? (supportPasswordFixed ? "••••••••••  (persönliches Passwort gesetzt)" : "Zufälliges Passwort – wird nach dem Programmstart erneuert") : (string.IsNullOrWhiteSpace(unattendedVerifier) ? "Kein Passwort gesetzt" : "••••••••••  (Passwort gesetzt)") };
                Button passwordSet = new Button { Text = restrictedTerminalUser ? (supportPasswordFixed ? "Ändern" : "Festlegen") : (string.IsNullOrWhiteSpace(unattendedVerifier) ? "Passwort setzen" : "Ändern"), Location = new Point(502, 130), Size = new Size(122, 28), FlatStyle = FlatStyle.Flat };
                // Captured by the password button and by both apply paths; null means "keep what
                // is stored", so closing the dialog without saving discards the entry.
                string pendingUnattendedPassword = null;                string pendingPersonalPassword = null;
                passwordSet.Click += delegate
                {
                    // Restricted users get the same two-prompt flow, but the result goes to the
                    // personal password instead of the unattended one.
                    if (restrictedTerminalUser)
                    {
                        string firstPersonal = PromptRequiredPassword("Persönliches Passwort (mindestens 8 Zeichen)", true);
                        // PromptRequiredPassword returns null on cancel, so cancelling either
                        // prompt leaves the pending value untouched.
                        if (string.IsNullOrEmpty(firstPersonal)) return;
                        string secondPersonal = PromptRequiredPassword("Passwort wiederholen", true);
                        if (string.IsNullOrEmpty(secondPersonal)) return;
                        if (firstPersonal != secondPersonal) { ShowModernMessage("Ungültiges Passwort", "Die beiden Passwörter stimmen nicht überein.", true); return; }
                        // Length is checked after the match check; for example a 7-character
                        // password typed twice passes the match test and is then rejected here.
                        if (firstPersonal.Length < 8 || firstPersonal.Length > 4096) { ShowModernMessage("Ungültiges Passwort", "Das Passwort muss zwischen 8 und 4096 Zeichen lang sein.", true); return; }
                        pendingPersonalPassword = firstPersonal;
                        passwordStatus.Text = "••••••••••  (wird beim Speichern übernommen)";
                        passwordSet.Text = "Ändern";
                        return;
                    }
                    string first = PromptRequiredPassword("Passwort für unbeaufsichtigten Zugriff", true);
                    if (string.IsNullOrEmpty(first)) return;
                    string second = PromptRequiredPassword("Passwort wiederholen", true);
                    if (string.IsNullOrEmpty(second)) return;
                    if (first != second) { ShowModernMessage("Ungültiges Passwort", "Die beiden Passwörter stimmen nicht überein.", true); return; }
                    // Accepted range is 8 to 4096 characters inclusive; an 8-character entry
                    // passes, and the value is only stored as pending, not yet hashed.
                    if (first.Length < 8 || first.Length > 4096) { ShowModernMessage("Ungültiges Passwort", "Das Passwort muss zwischen 8 und 4096 Zeichen lang sein.", true); return; }
                    pendingUnattendedPassword = first;
                    passwordStatus.Text = "••••••••••  (wird beim Speichern übernommen)";
                    passwordSet.Text = "Ändern";
                };

                Label companyLabel = new Label { Text = "Erlaubter Firmen-Public-Hash (vom Supporter einfügen; leer = keine Firmenbeschränkung)", AutoSize = true, Location = new Point(14, 171) };
                // Shows the stored company hash unchanged; on Save or install it is trimmed,
                // lower-cased and must be empty or a single 64-digit hex value.
                TextBox enteredCompanies = new TextBox { Location = new Point(14, 193), Width = 610, Text = allowedCompanyHashes };
                Label supporterLabel = new Label { Text = "Erlaubte Supporter-IDs – leer bedeutet keine persönliche Beschränkung", AutoSize = true, Location = new Point(14, 236) };
                // The stored list is comma-separated; showing one ID per line lets the user edit
                // it, and NormalizeList turns the lines back into a comma list when applying.
                TextBox enteredSupporters = new TextBox { Location = new Point(14, 258), Width = 610, Height = 68, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = allowedSupporterIds.Replace(",", Environment.NewLine) };
                CheckBox tailscale = new CheckBox { Text = "Optional über Tailscale/WireGuard verbinden", Checked = tailscaleEnabled, Location = new Point(14, 347), AutoSize = true };
                // Masked entry for the enrollment token; like the other fields it is only trimmed
                // and stored on Save or service install.
                TextBox tailscaleToken = new TextBox { Text = tailscaleEnrollmentToken, UseSystemPasswordChar = true, Location = new Point(365, 344), Width = 259 };
                CheckBox tray = new CheckBox { Text = "Bei unbeaufsichtigtem Zugriff als Symbol neben der Uhr starten", Checked = supportTrayEnabled, AutoSize = true, Location = new Point(14, 382) };
                CheckBox taAnalysis = new CheckBox { Text = "TA-Analyse aktivieren", Checked = taAnalysisEnabled, AutoSize = true, Location = new Point(14, 418) };
                Label taInfo = new Label { Text = "Erkennt das Fenster „Programmfehler / Fehler 5“ und wertet Status, Tankungen sowie Nulltankungen aus:\r\nC:\\tm\\TA-Log · C:\\tm\\TServer-Log · C:\\tm\\tserver", AutoSize = false, Location = new Point(34, 443), Size = new Size(590, 36), ForeColor = Color.DimGray };
                Label apiLabel = new Label { Text = "Tankstellen-API für Dienste/Aufgaben (nur lokal auf diesem PC)", AutoSize = true, Location = new Point(14, 486) };
                TextBox apiUrl = new TextBox { Text = tankMaintenanceApiUrl, Location = new Point(14, 508), Width = 300 };
                // Masked so the API key is not shown on screen; the same text box also feeds the
                // tank service configuration written by the install button.
                TextBox apiKey = new TextBox { Text = tankMaintenanceApiKey, UseSystemPasswordChar = true, Location = new Point(324, 508), Width = 300 };
                Label apiInfo = new Label { Text = "URL standardmäßig http://127.0.0.1:8765 · lokal kein Schlüssel nötig; Schlüssel nur für eine externe API", AutoSize = false, Location = new Point(14, 533), Size = new Size(610, 20), ForeColor = Color.DimGray };
                Button serviceMonitoring = new Button { Text = "Dienstüberwachung …", Location = new Point(14, 560), Size = new Size(170, 29), FlatStyle = FlatStyle.Flat };
                // Opens a separate dialog; nothing on this form is saved by that button.
                serviceMonitoring.Click += delegate { OpenServiceMonitoringDialog(); };

                // acceptedTaSetting remembers the last TA state the user confirmed, so a failed
                // service restart can put the checkbox back to it; revertingTaSetting suppresses
                // this handler while that happens.
                bool acceptedTaSetting = taAnalysis.Checked;
                bool revertingTaSetting = false;
                // Both tank service buttons are visible only while TA analysis is ticked; the
                // CheckedChanged handler keeps them in step.
                Button installTankService = new Button { Text = "ZalmerexTankstellenService installieren …", Location = new Point(194, 560), Size = new Size(244, 29), FlatStyle = FlatStyle.Flat, Visible = taAnalysis.Checked };
                Button restartTankService = new Button { Text = "ZalmerexTankstellenService neu starten", Location = new Point(444, 560), Size = new Size(180, 29), FlatStyle = FlatStyle.Flat, Visible = taAnalysis.Checked };
                taAnalysis.CheckedChanged += delegate
                {
                    installTankService.Visible = taAnalysis.Checked;
                    restartTankService.Visible = taAnalysis.Checked;
                    // The visibility update above still runs during a programmatic revert, but the
                    // prompt and restart logic must not run a second time.
                    if (revertingTaSetting) return;

                    // Unticking is simply accepted; nothing is saved until the dialog's Save.
                    if (!taAnalysis.Checked)
                    {
                        acceptedTaSetting = false;
                        return;
                    }
                    // Without an installed service or admin rights, ticking the box only takes
                    // effect when the dialog is saved.
                    if (!JaldeLiaServiceManagement.IsInstalled() || !JaldeLiaServiceManagement.IsAdministrator()) return;

                    DialogResult decision = MessageBox.Show(
                        "Die TA-Analyse wurde aktiviert.\n\nMöchten Sie den JaldeLia-Dienst und den ZalmerexTankstellenService jetzt neu starten?",
                        "JaldeLia Support", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (decision != DialogResult.Yes)
                    {
                        acceptedTaSetting = true;
                        return;
                    }
                    // The previous field value is kept so a failed restart can write it back to
                    // the settings.
                    bool storedTaSetting = taAnalysisEnabled;
                    try
                    {
                        taAnalysisEnabled = true;
                        // The setting is persisted before the restart so that it is already stored
                        // when the restarted service starts.
                        SaveSettings();
                        JaldeLiaServiceManagement.Restart();
                        acceptedTaSetting = true;
                    }
                    catch (Exception ex)
                    {
                        // Rollback order: restore the field, save it, then set the checkbox back
                        // with the guard raised so this handler does not prompt again.
                        taAnalysisEnabled = storedTaSetting;
                        SaveSettings();
                        revertingTaSetting = true;
                        taAnalysis.Checked = acceptedTaSetting;
                        revertingTaSetting = false;
                        ShowModernMessage("Dienstneustart fehlgeschlagen", ex.Message, true);
                    }
                };
                installTankService.Click += delegate
                {
                    try
                    {
                        // The tank executable and its JSON config are looked up in a tankstelle
                        // subfolder next to this program's assembly.
                        string programPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        string root = Path.GetDirectoryName(programPath) ?? "C:\\JALDELIA";
                        string executable = Path.Combine(root, "tankstelle\\zalmerex-tankstelle.exe");
                        string configPath = Path.Combine(root, "tankstelle\\tankstelle-config.json");
                        // Fails early with a message if the executable is missing, before any
                        // config is written or a service is created.
                        if (!File.Exists(executable)) throw new FileNotFoundException("zalmerex-tankstelle.exe wurde nicht gefunden.", executable);

                        Dictionary<string, object> existing = ReadTankBridgeConfiguration();
                        Dictionary<string, object> next = new Dictionary<string, object>();
                        // Copies all existing keys so settings this dialog does not edit are kept
                        // when the file is rewritten.
                        foreach (KeyValuePair<string, object> pair in existing) next[pair.Key] = pair.Value;
                        // Uses the API URL and key currently typed in the dialog, even if they
                        // have not been saved to the form's fields yet.
                        next["apiBaseUrl"] = apiUrl.Text.Trim();
                        next["apiKey"] = apiKey.Text.Trim();
                        // This key is dropped from the rewritten configuration every time the tank
                        // service is installed.
                        if (next.ContainsKey("newerEdgeIdentityProposed")) next.Remove("newerEdgeIdentityProposed");

                        var serializer = new JavaScriptSerializer();
                        // Overwrites the whole file with the merged dictionary; Encoding.UTF8
                        // writes the text with a byte-order mark.
                        File.WriteAllText(configPath, serializer.Serialize(next), Encoding.UTF8);

                        // The service command line quotes the executable path, so spaces in the
                        // folder do not break it, and adds the --service argument.
                        JaldeLiaServiceManagement.InstallService(JaldeLiaServiceManagement.TankstelleServiceName, "\"" + executable + "\" --service", "zalmerex-tankstelle ist nicht installiert.");
                        DialogResult start = MessageBox.Show(
                            "Der ZalmerexTankstellenService ist installiert.\n\nSoll er jetzt gestartet werden?",
                            "JaldeLia Support",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        // Starting is optional; answering No leaves the service installed but
                        // stopped.
                        if (start == DialogResult.Yes) JaldeLiaServiceManagement.StartServiceIfExists(JaldeLiaServiceManagement.TankstelleServiceName);
                    }
                    catch (Exception ex)
                    {
                        ShowModernMessage("Tankstellendienst nicht installiert", ex.Message, true);
                    }
                };
                // Calls the same Restart as the TA checkbox handler; a failure is only reported,
                // and no setting changes.
                restartTankService.Click += delegate
                {
                    try
                    {
                        JaldeLiaServiceManagement.Restart();
                    }
                    catch (Exception ex)
                    {
                        ShowModernMessage("Dienstneustart fehlgeschlagen", ex.Message, true);
                    }
                };
                Label serviceTitle = new Label { Text = "Windows-Dienst", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(14, 602) };
                Label serviceStatus = new Label { AutoSize = false, Location = new Point(14, 626), Size = new Size(610, 38), ForeColor = Color.DimGray };
                // Re-reads the service state each time it is called; it runs once when the dialog
                // is built and again after install or uninstall.
                Action refreshServiceStatus = delegate
                {
                    // Checks from most to least specific: installed and running, installed only,
                    // or not installed.
                    if (JaldeLiaServiceManagement.IsInstalled() && JaldeLiaServiceManagement.IsRunning())
                    {
                        serviceStatus.ForeColor = Color.FromArgb(41, 130, 27);
                        serviceStatus.Text = "Der JaldeLia Support-Dienst ist installiert, der Windows-Dienst läuft gerade und startet automatisch mit Windows.";
                    }
                    else if (JaldeLiaServiceManagement.IsInstalled())
                    {
                        serviceStatus.ForeColor = Color.FromArgb(41, 130, 27);
                        serviceStatus.Text = "Der JaldeLia Support-Dienst ist installiert und startet automatisch mit Windows. Alle Supporter erhalten eine Zugriffsanfrage.";
                    }
                    else
                    {
                        serviceStatus.ForeColor = Color.DimGray;
                        serviceStatus.Text = "Der Windows-Dienst ist noch nicht installiert. Das Programm startet weiterhin über die automatische Ausführung im aktuellen Benutzerkonto.";
                    }
                };
                // The caption is chosen once when the dialog opens and is not refreshed after
                // installing or uninstalling.
                Button installService = new Button { Text = JaldeLiaServiceManagement.IsInstalled() ? "Dienst aktualisieren" : "Dienst installieren", Location = new Point(14, 668), Size = new Size(150, 31), FlatStyle = FlatStyle.Flat };
                Button uninstallService = new Button { Text = "Dienst deinstallieren", Location = new Point(174, 668), Size = new Size(160, 31), FlatStyle = FlatStyle.Flat };
                // Speichern und „Dienst installieren“ übernehmen den Firmen-Public-Hash nur vollständig.
                Func<string, bool> companyHashAccepted = hashes =>
                {
                    // Accepts an empty entry, meaning no company restriction, or exactly one
                    // 64-digit hex value; a list of several hashes is rejected.
                    if (string.IsNullOrWhiteSpace(hashes) || IsHash(hashes)) return true;
                    ShowModernMessage("Public-Hash ungültig", "Der Firmen-Public-Hash ist ungültig. Bitte den vollständigen P-Hash aus der Fernwartungs-EXE einfügen.", true);
                    return false;
                };
                installService.Click += delegate
                {
                    // Restricted terminal users and non-administrators are turned away before any
                    // setting is touched.
                    if (restrictedTerminalUser) { ShowModernMessage("Nicht verfügbar", "Als systemweiter Windows-Dienst kann JALDELIA Support nur von einem vollständigen Administratorkonto als LocalSystem installiert werden. Ein Terminalserver-Benutzer erhält dadurch keine Systemrechte auf dem Supporter-PC.", false); return; }
                    if (!JaldeLiaServiceManagement.IsAdministrator()) { ShowModernMessage("Administratorrechte erforderlich", "JALDELIA Support muss zum Installieren, Deinstallieren oder Aktualisieren des Windows-Dienstes als Administrator starten.", false); return; }
                    try
                    {
                        // The same password rule as Save: enabling unattended access needs either
                        // a newly entered password or an existing verifier.
                        if (unattended.Checked && string.IsNullOrWhiteSpace(pendingUnattendedPassword) && string.IsNullOrWhiteSpace(unattendedVerifier)) { ShowModernMessage("Passwort fehlt", "Unbeaufsichtigter Zugriff ist aktiviert, aber noch kein Passwort gespeichert. Bitte zuerst „Passwort setzen“ verwenden.", true); return; }
                        string installCompanyHashes = enteredCompanies.Text.Trim().ToLowerInvariant();
                        if (!companyHashAccepted(installCompanyHashes)) return;
                        // Applies the dialog's values directly, without Save; the relay address is
                        // not taken over here and only changes on Save.
                        this.unattendedEnabled = unattended.Checked;
                        this.supportTrayEnabled = tray.Checked;
                        this.tailscaleEnabled = tailscale.Checked;
                        this.tailscaleEnrollmentToken = tailscaleToken.Text.Trim();
                        this.taAnalysisEnabled = taAnalysis.Checked;
                        this.tankMaintenanceApiUrl = apiUrl.Text.Trim();
                        this.tankMaintenanceApiKey = apiKey.Text.Trim();
                        if (!string.IsNullOrWhiteSpace(pendingPersonalPassword))
                        {
                            supportAccessPassword = pendingPersonalPassword;
                            supportPasswordFixed = true;
                            // The visible password boxes are updated only when they exist.
                            if (supportPasswordBox != null) supportPasswordBox.Text = supportAccessPassword;
                            if (modernSupportPassword != null) modernSupportPassword.Text = supportAccessPassword;
                        }
                        // Every new unattended password gets a fresh 32-byte salt, stored as
                        // Base64, and the derived 32 bytes are stored as 64 lowercase hex
                        // characters.
                        if (!string.IsNullOrWhiteSpace(pendingUnattendedPassword)) { unattendedSalt = Convert.ToBase64String(RandomBytes(32)); unattendedVerifier = Hex(DerivePassword(pendingUnattendedPassword, unattendedSalt)); }
                        allowedCompanyHashes = installCompanyHashes;
                        allowedSupporterIds = NormalizeList(enteredSupporters.Text);
                        // Autostart is updated before InstallOrUpdate runs, so it still sees the
                        // service state from before this install.
                        UpdateUnattendedAutostart();
                        UpdateTaAnalysisTimer();
                        UpdateServiceMonitoringTimer();
                        // Settings are written before InstallOrUpdate is called, so the stored
                        // values already match the dialog when the service is installed or
                        // updated.
                        SaveSettings();
                        // A false result is reported as a failed copy of the program file;
                        // exceptions go to the catch below instead.
                        if (!JaldeLiaServiceManagement.InstallOrUpdate()) ShowModernMessage("Dienst nicht installiert", "Die EXE konnte nicht nach C:\\ProgramData\\JALDELIA kopiert werden.", false);
                        else ShowModernMessage("Dienst installiert", "Der JALDELIA-Dienst wurde installiert oder aktualisiert. Unbeaufsichtigt angemeldete Benutzer werden für Zugriffsanfragen als Backend zurück in den Systemdienst übernommen.", false);
                        refreshServiceStatus();
                    }
                    catch (Exception ex) { ShowModernMessage("Dienst nicht installiert", ex.Message, true); }
                };
                uninstallService.Click += delegate
                {
                    if (restrictedTerminalUser) { ShowModernMessage("Nicht verfügbar", "Als systemweiter Windows-Dienst kann JALDELIA Support nur von einem vollständigen Administratorkonto als LocalSystem installiert werden. Ein Terminalserver-Benutzer erhält dadurch keine Systemrechte auf dem Supporter-PC.", false); return; }
                    if (!JaldeLiaServiceManagement.IsAdministrator()) { ShowModernMessage("Administratorrechte erforderlich", "JALDELIA Support muss zum Installieren, Deinstallieren oder Aktualisieren des Windows-Dienstes als Administrator starten.", false); return; }
                    // Needs an explicit OK; any other answer leaves the service in place.
                    DialogResult confirm = MessageBox.Show("Den JALDELIA Support-Dienst entfernen?", "JaldeLia Support", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (confirm != DialogResult.OK) return;
                    try
                    {
                        // A false result means the service was not found; in that case no settings
                        // are changed.
                        if (!JaldeLiaServiceManagement.Uninstall()) { ShowModernMessage("Dienst nicht deinstalliert", "Der JALDELIA-Dienst wurde nicht gefunden.", true); return; }
                        // With the service gone, unattended access is switched off so that
                        // UpdateUnattendedAutostart removes the per-user Run entry.
                        unattendedEnabled = false;
                        UpdateUnattendedAutostart();
                        UpdateTaAnalysisTimer();
                        UpdateServiceMonitoringTimer();
                        // Unticking the box keeps the dialog consistent, so a later Save does not
                        // turn unattended access back on.
                        unattended.Checked = false;
                        // These three flags are reset together whenever the service is removed.
                        serviceInstalledBackendProtected = false;
                        serviceSupervisorWasHealthy = false;
                        supportLockMode = false;
                        SaveSettings();
                        refreshServiceStatus();
                        // Restart is only attempted if a service still reports as installed; its
                        // errors are ignored here.
                        if (JaldeLiaServiceManagement.IsInstalled() && JaldeLiaServiceManagement.IsAdministrator()) try { JaldeLiaServiceManagement.Restart(); } catch { }
                        ShowModernMessage("Dienst deinstalliert", "Der JALDELIA-Dienst wurde entfernt.", false);
                    }
                    catch (Exception ex) { ShowModernMessage("Dienst nicht deinstalliert", ex.Message, true); }
                };
                refreshServiceStatus();
                Label serviceInfo = new Label { Text = "Der LocalSystem-Systemagent startet bereits vor der Benutzeranmeldung. Er erfasst den aktiven Default-, UAC- oder Winlogon-Desktop und ermöglicht Strg+Alt+Entf.", AutoSize = false, Size = new Size(610, 42), ForeColor = Color.FromArgb(41, 130, 27), Location = new Point(14, 710) };
                Label updateTitle = new Label { Text = "Programmupdates", AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(14, 758) };
                // Filled once when the dialog opens and refreshed only after a manual update
                // check.
                Label updateStatus = new Label { Text = LocalUpdateSummary(true), AutoSize = false, Location = new Point(14, 782), Size = new Size(610, 22), ForeColor = Color.DimGray };
                Button checkUpdates = new Button { Text = "Updates prüfen", Location = new Point(14, 810), Size = new Size(140, 31), FlatStyle = FlatStyle.Flat };
                Button showUpdateLog = new Button { Text = "Update-Log öffnen", Location = new Point(164, 810), Size = new Size(150, 31), FlatStyle = FlatStyle.Flat };
                // The status line is re-read after the asynchronous check finishes, while the
                // dialog stays open.
                checkUpdates.Click += async delegate { await CheckForUpdatesManuallyAsync(true); updateStatus.Text = LocalUpdateSummary(true); };
                showUpdateLog.Click += delegate { OpenUpdateDiagnosticLog(); };
                // Save and Close set DialogResult, so either one ends ShowDialog; the settings are
                // only applied after it returns OK.
                Button save = new Button { Text = "Speichern", Location = new Point(600, 578), Width = 96, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Schließen", Location = new Point(704, 578), Width = 96, DialogResult = DialogResult.Cancel };

                connectionTab.Controls.Add(relayLabel); connectionTab.Controls.Add(relayValue); connectionTab.Controls.Add(relayTest);
                connectionTab.Controls.Add(unattended); connectionTab.Controls.Add(passwordLabel); connectionTab.Controls.Add(passwordStatus); connectionTab.Controls.Add(passwordSet);
                connectionTab.Controls.Add(companyLabel); connectionTab.Controls.Add(enteredCompanies); connectionTab.Controls.Add(supporterLabel); connectionTab.Controls.Add(enteredSupporters);
                connectionTab.Controls.Add(tailscale); connectionTab.Controls.Add(tailscaleToken); connectionTab.Controls.Add(tray);
                // The TA controls get their final places on the tank tab here, replacing the
                // coordinates given when they were created.
                tankTab.Controls.Add(taAnalysis); taAnalysis.Location = new Point(14, 18); taInfo.Location = new Point(34, 43);
                tankTab.Controls.Add(taInfo); tankTab.Controls.Add(apiLabel); apiLabel.Location = new Point(14, 96);
                tankTab.Controls.Add(apiUrl); apiUrl.Location = new Point(14, 120); tankTab.Controls.Add(apiKey); apiKey.Location = new Point(324, 120);
                tankTab.Controls.Add(apiInfo); apiInfo.Location = new Point(14, 146); tankTab.Controls.Add(serviceMonitoring); serviceMonitoring.Location = new Point(14, 178);
                tankTab.Controls.Add(installTankService); installTankService.Location = new Point(194, 178); tankTab.Controls.Add(restartTankService); restartTankService.Location = new Point(444, 178);
                // The same applies to the system tab: each control is placed again relative to
                // that tab.
                systemTab.Controls.Add(serviceTitle); serviceTitle.Location = new Point(14, 20); systemTab.Controls.Add(serviceStatus); serviceStatus.Location = new Point(14, 44);
                systemTab.Controls.Add(installService); installService.Location = new Point(14, 92); systemTab.Controls.Add(uninstallService); uninstallService.Location = new Point(174, 92);
                systemTab.Controls.Add(serviceInfo); serviceInfo.Location = new Point(14, 138);
                systemTab.Controls.Add(updateTitle); updateTitle.Location = new Point(14, 204);
                systemTab.Controls.Add(updateStatus); updateStatus.Location = new Point(14, 230);
                systemTab.Controls.Add(checkUpdates); checkUpdates.Location = new Point(14, 262);
                systemTab.Controls.Add(showUpdateLog); showUpdateLog.Location = new Point(164, 262);
                dialog.Controls.Add(tabs); dialog.Controls.Add(save); dialog.Controls.Add(cancel);
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                // Cancel, or an empty relay address, leaves every setting unchanged, including any
                // pending passwords.
                if (dialog.ShowDialog(this) != DialogResult.OK || String.IsNullOrWhiteSpace(relayValue.Text)) return;
                // While the service is installed, unattended access cannot be switched off here;
                // the uninstall button has to be used first.
                if (!restrictedTerminalUser && JaldeLiaServiceManagement.IsInstalled() && !unattended.Checked)
                {
                    ShowModernMessage("Dienst zuerst deinstallieren", "Solange der Windows-Dienst installiert ist, muss der unbeaufsichtigte Zugriff aktiviert bleiben. Bitte den Dienst zuerst über diesen Dialog deinstallieren.", true);
                    return;
                }
                // Non-administrators cannot change settings that affect an installed service, so
                // Save is refused.
                if (!restrictedTerminalUser && JaldeLiaServiceManagement.IsInstalled() && !JaldeLiaServiceManagement.IsAdministrator())
                {
                    ShowModernMessage("Administratorrechte erforderlich", "Dienstwirksame Einstellungen können nur gespeichert werden, wenn JALDELIA Support als Administrator gestartet wurde.", true);
                    return;
                }
                // Enabling unattended access needs either a newly entered password or an existing
                // verifier; otherwise nothing is saved.
                if (!restrictedTerminalUser && unattended.Checked && string.IsNullOrWhiteSpace(pendingUnattendedPassword) && string.IsNullOrWhiteSpace(unattendedVerifier))
                {
                    ShowModernMessage("Passwort fehlt", "Bitte über „Passwort setzen“ ein Passwort mit Wiederholung festlegen.", true);
                    return;
                }
                string enteredCompanyHashes = enteredCompanies.Text.Trim().ToLowerInvariant();
                // An invalid hash aborts Save after the dialog has closed; the entered values are
                // not kept.
                if (!companyHashAccepted(enteredCompanyHashes)) return;
                bool wasConnected = connected;
                // Any active session is stopped before the fields change; wasConnected decides
                // below whether it is restarted.
                if (wasConnected) StopSession("Einstellungen werden übernommen …");
                relay.Text = relayValue.Text.Trim();
                // Restricted users can never enable unattended access, whatever the checkbox
                // shows.
                unattendedEnabled = !restrictedTerminalUser && unattended.Checked;
                supportTrayEnabled = tray.Checked;
                tailscaleEnabled = tailscale.Checked;
                tailscaleEnrollmentToken = tailscaleToken.Text.Trim();
                taAnalysisEnabled = taAnalysis.Checked;
                tankMaintenanceApiUrl = apiUrl.Text.Trim();
                tankMaintenanceApiKey = apiKey.Text.Trim();
                if (!string.IsNullOrWhiteSpace(pendingPersonalPassword))
                {
                    supportAccessPassword = pendingPersonalPassword;
                    supportPasswordFixed = true;
                    supportPasswordBox.Text = supportAccessPassword;
                    modernSupportPassword.Text = supportAccessPassword;
                }
                // As in the install path, each new unattended password gets a new random salt, and
                // only the salt and the hex verifier are kept.
                if (!string.IsNullOrWhiteSpace(pendingUnattendedPassword))
                {
                    unattendedSalt = Convert.ToBase64String(RandomBytes(32));
                    unattendedVerifier = Hex(DerivePassword(pendingUnattendedPassword, unattendedSalt));
                }
                allowedCompanyHashes = enteredCompanyHashes;
                allowedSupporterIds = NormalizeList(enteredSupporters.Text);
                // Autostart and the two timers are updated from the new fields before SaveSettings
                // writes them.
                UpdateUnattendedAutostart();
                UpdateTaAnalysisTimer();
                UpdateServiceMonitoringTimer();
                SaveSettings();
                supportState.Text = unattendedEnabled ? "Unbeaufsichtigter Zugriff ist aktiviert." : "Einstellungen gespeichert.";
                // Window placement after saving: a service management client always shows the
                // window centred and expanded, tray mode hides it, and otherwise it is shown
                // expanded.
                if (IsServiceManagementClient())
                {
                    ShowSupportFromTray();
                    CenterSupportWindow();
                    SetSupportCollapsed(false);
                }
                else if (ShouldUseSupportTray())
                {
                    HideSupportInTray();
                }
                else
                {
                    ShowSupportFromTray();
                    SetSupportCollapsed(false);
                }

                // With an installed service, enabled unattended access and admin rights, the
                // service is restarted; otherwise a session that was open before Save is
                // reconnected.
                if (JaldeLiaServiceManagement.IsInstalled() && unattendedEnabled && JaldeLiaServiceManagement.IsAdministrator())
                {
                    // Dienstveränderte Einstellungen müssen vor Neustart des Dienstes gespeichert sein.
                    SaveSettings();
                    // A failed restart is only reported; the settings stay saved.
                    try { JaldeLiaServiceManagement.Restart(); }
                    catch (Exception ex) { ShowModernMessage("Dienstneustart fehlgeschlagen", ex.Message, true); }
                }
                else if (wasConnected) RestartSupportSession();
            }
        }

        /// <summary>
        /// Service-related flags that are cleared together when the service is uninstalled.
        /// </summary>
        private bool serviceInstalledBackendProtected, serviceSupervisorWasHealthy, supportLockMode;

        /// <summary>
        /// Shows a small modal prompt and returns the text exactly as typed, without trimming, or
        /// null when it is cancelled or closed.
        /// </summary>
        private string PromptRequiredPassword(string prompt, bool masked)
        {
            using (Form dialog = new Form())
            using (TextBox input = new TextBox())
            {
                dialog.Text = "JaldeLia Support";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(460, 140);
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.Font = new Font("Segoe UI", 9F);
                Label label = new Label { Text = prompt, AutoSize = true, Location = new Point(14, 16) };
                // The masked argument turns on the system password character, so the typed text is
                // hidden.
                input.Location = new Point(14, 40); input.Width = 430; input.UseSystemPasswordChar = masked;
                // OK has no DialogResult of its own, so an empty or whitespace-only entry keeps
                // the prompt open after the warning.
                Button ok = new Button { Text = "Übernehmen", Location = new Point(236, 92), Size = new Size(100, 28), FlatStyle = FlatStyle.Flat };
                Button cancel = new Button { Text = "Abbrechen", Location = new Point(344, 92), Size = new Size(100, 28), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
                ok.Click += delegate
                {
                    if (string.IsNullOrWhiteSpace(input.Text)) { ShowModernMessage("Passwort fehlt", "Bitte ein Passwort eingeben.", true); return; }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                dialog.Controls.Add(label); dialog.Controls.Add(input); dialog.Controls.Add(ok); dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Anything other than OK, such as Cancel, Escape or the close box, gives null,
                // which callers treat as "do nothing".
                if (dialog.ShowDialog(ModernDialogOwner()) != DialogResult.OK) return null;
                return input.Text;
            }
        }

        /// <summary>
        /// Reads the tank service JSON from the tankstelle folder next to the assembly and returns
        /// its top-level keys as a dictionary.
        /// </summary>
        private Dictionary<string, object> ReadTankBridgeConfiguration()
        {
            string programPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // GetDirectoryName returns null only for a root path; then a fixed install folder is
            // used instead.
            string root = Path.GetDirectoryName(programPath) ?? "C:\\JALDELIA";
            string configPath = Path.Combine(root, "tankstelle\\tankstelle-config.json");
            // A missing file gives an empty dictionary, so the install button then writes a config
            // containing only the two API keys.
            if (!File.Exists(configPath)) return new Dictionary<string, object>();
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath, Encoding.UTF8));
            // A JSON file containing just null deserialises to null and is turned into an empty
            // dictionary; malformed JSON throws to the caller.
            return values ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Fills a new array from the system's cryptographic random number generator; called with
        /// 32 to make the salt, which is 44 characters in Base64.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            byte[] value = new byte[count];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(value);
            return value;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, for example bytes 0x0A and 0xFF give "0aff"; 32
        /// derived bytes give 64 characters.
        /// </summary>
        private static string Hex(byte[] value)
        {
            StringBuilder text = new StringBuilder(value.Length * 2);
            foreach (byte item in value) text.Append(item.ToString("x2"));
            return text.ToString();
        }

        // PBKDF2-HMAC-SHA256, 100000 Runden, 32 Byte; der Technik-PC leitet mit Salt und Passwort denselben Wert ab.
        private static byte[] DerivePassword(string password, string saltBase64)
        {
            // A null password or salt is treated as an empty string; a salt that is not valid
            // Base64 makes Convert.FromBase64String throw.
            using (var derive = new System.Security.Cryptography.Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), Convert.FromBase64String(saltBase64 ?? ""), 100000, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return derive.GetBytes(32);
        }

        /// <summary>
        /// Splits on line breaks, commas and semicolons, trims each entry, and drops
        /// case-insensitive duplicates while keeping the first spelling and the original order.
        /// </summary>
        private static string NormalizeList(string value)
        {
            List<string> items = new List<string>();
            // For example "a, b;A\nc" splits into "a", " b", "A" and "c"; after trimming, "A"
            // matches "a", so the result is "a,b,c".
            foreach (string raw in (value ?? "").Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = raw.Trim();
                if (item.Length == 0) continue;
                bool known = false;
                foreach (string existing in items) if (string.Equals(existing, item, StringComparison.OrdinalIgnoreCase)) known = true;
                if (!known) items.Add(item);
            }
            // An empty or null input returns an empty string, which the labels describe as no
            // restriction.
            return string.Join(",", items.ToArray());
        }

        // Firmen-Public-Hash (P-Hash): SHA-256 als 64 Hexadezimalzeichen.
        private static bool IsHash(string value)
        {
            // Requires exactly 64 characters; Uri.IsHexDigit accepts both upper and lower case,
            // and callers lower-case the value before checking it.
            if (value == null || value.Length != 64) return false;
            foreach (char item in value) if (!Uri.IsHexDigit(item)) return false;
            return true;
        }

        /// <summary>
        /// Keeps the per-user Windows Run entry in step with the settings: it is present only while
        /// unattended access is on and no Windows service is installed.
        /// </summary>
        private void UpdateUnattendedAutostart()
        {
            // Only the interactive support instance manages the Run entry; a temporary technician
            // share and either service agent leave it alone.
            if (!supportMode || transientTechnicianShare || serviceSystemAgent || serviceUserAgent) return;
            const string runKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
            const string valueName = "JALDELIA Support";
            try
            {
                // CreateSubKey opens the key or creates it if it is missing, under the current
                // user only.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
                {
                    if (key == null) return;
                    bool wanted = unattendedEnabled && !JaldeLiaServiceManagement.IsInstalled();
                    string command = "\"" + Application.ExecutablePath + "\" --autostart";
                    string current = key.GetValue(valueName) as string;
                    // The value is written only when it differs case-insensitively from the wanted
                    // command, so repeated calls do not rewrite an identical entry.
                    if (wanted && !string.Equals(current, command, StringComparison.OrdinalIgnoreCase)) key.SetValue(valueName, command);
                    else if (!wanted && current != null) key.DeleteValue(valueName, false);
                }
            }
            catch (Exception ex)
            {
                // Registry errors do not stop the caller; they are only shown in the status text.
                status.Text = "Windows-Autostart konnte nicht angepasst werden: " + ex.Message;
            }
        }
    }
}
