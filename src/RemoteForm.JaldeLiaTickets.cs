/*
 * Connects the remote-maintenance form to the web ticket service and handles the connect button. A
 * settings dialog obtains a program key through password login with optional second factor, a
 * one-time enrollment token or a heartbeat check, and stores it with SaveSettings. Poll methods
 * fetch launch requests, update offers and ticket alerts, and two timers are started or stopped in
 * UpdateJaldeLiaCaption. During a technician session, StartJaldeLiaSessionIntegration opens a
 * ticket and sets activeJaldeLiaSession, which releases the queued screenshots and transfer
 * events; FinishJaldeLiaSessionIntegration clears that flag and reports the outcome. The connect
 * handler resolves HTTPS access links (session, pin, key, validity window), checks them and ends
 * in ConnectWithPin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        #region JALDELIA Programmschnittstelle

        /// <summary>
        /// Builds the settings dialog as a modal window. Every button handler talks to the server
        /// inside its own try/catch and shows failures in a message, so the dialog stays open after
        /// an error. The login, enroll and test handlers change the stored key before Save is
        /// pressed, and so does disconnect; Save itself writes only what the fields show.
        /// </summary>
        private void OpenJaldeLiaApiSettings()
        {
            // The using blocks dispose the dialog and its input controls once ShowDialog returns.
            using (Form dialog = ModernDialog("JALDELIA API", new Size(660, 745)))
            using (TextBox server = new TextBox())
            using (TextBox key = new TextBox())
            using (CheckBox showOffline = new CheckBox())
            using (TextBox email = new TextBox())
            using (TextBox password = new TextBox())
            using (TextBox enrollment = new TextBox())
            {
                dialog.Controls.Add(ModernDialogTitle("Ticketsystem mit der Fernwartung verbinden"));
                dialog.Controls.Add(ModernDialogLabel("JALDELIA Web-Adresse", 22, 68));
                server.Text = jaldeLiaServerUrl;
                server.Location = new Point(22, 92);
                server.Width = 608;
                dialog.Controls.Add(server);

                dialog.Controls.Add(ModernDialogLabel("App-Zugang (wird automatisch erzeugt)", 22, 132));
                // The key field is read-only and masked. Only the responses to login, enrollment
                // and the access test fill it, and Save stores whatever it shows at that moment.
                key.Text = jaldeLiaProgramKey;
                key.Location = new Point(22, 156);
                key.Width = 608;
                key.UseSystemPasswordChar = true;
                key.ReadOnly = true;
                key.TabStop = false;
                dialog.Controls.Add(key);

                Label loginNote = new Label
                {
                    Text = "Mit Web-Benutzer und Passwort anmelden. Der 2FA-Code wird erst nach erfolgreicher Prüfung abgefragt. JALDELIA speichert nur einen widerrufbaren App-Zugang im Windows-DPAPI – niemals Ihr Web-Passwort.",
                    Location = new Point(22, 194), Size = new Size(608, 42), ForeColor = ModernMuted
                };
                dialog.Controls.Add(loginNote);

                dialog.Controls.Add(ModernDialogLabel("E-Mail / Benutzer", 22, 242));
                email.Location = new Point(22, 266);
                email.Width = 608;
                dialog.Controls.Add(email);

                dialog.Controls.Add(ModernDialogLabel("Web-Passwort", 22, 306));
                password.Location = new Point(22, 330);
                password.Width = 608;
                password.UseSystemPasswordChar = true;
                dialog.Controls.Add(password);

                Button login = ModernPrimaryButton("Sicher anmelden", 22, 372, 150);
                dialog.Controls.Add(login);

                dialog.Controls.Add(ModernDialogLabel("Oder einmaligen Einrichtungstoken einlösen", 22, 420));
                enrollment.Location = new Point(22, 444);
                enrollment.Width = 438;
                enrollment.UseSystemPasswordChar = true;
                dialog.Controls.Add(enrollment);
                Button enroll = ModernSecondaryButton("Einrichten", 472, 442, 158);
                dialog.Controls.Add(enroll);

                showOffline.Text = "Offline-Geräte anzeigen (Gruppe standardmäßig geschlossen)";
                // The checkbox starts from the stored flag. Login and enrollment only change the
                // checkbox, so their server value reaches jaldeLiaShowOfflineDevices only when
                // Save is clicked.
                showOffline.Checked = jaldeLiaShowOfflineDevices;
                showOffline.Location = new Point(22, 492);
                showOffline.AutoSize = true;
                dialog.Controls.Add(showOffline);

                Label enrollmentNote = new Label
                {
                    Text = "Der Token ist nur einmal und zehn Minuten gültig. Er ersetzt eine Kennwortanmeldung auf diesem Gerät. Ticketautomatik und Start-Screenshot legt der Administrator je Computer fest.",
                    Location = new Point(42, 520), Size = new Size(580, 34), ForeColor = ModernMuted
                };
                dialog.Controls.Add(enrollmentNote);
                Button test = ModernSecondaryButton("Zugang prüfen", 22, 574, 135);
                Button disconnect = ModernSecondaryButton("Abmelden", 169, 574, 120);
                Button save = ModernPrimaryButton("Speichern", 380, 680, 120);
                Button cancel = ModernSecondaryButton("Abbrechen", 510, 680, 120);
                dialog.Controls.Add(test); dialog.Controls.Add(disconnect); dialog.Controls.Add(save); dialog.Controls.Add(cancel);
                // Copies the dialog's controls into the same-named form fields so other members
                // can reach them. These references remain after the using block disposes the
                // controls.
                this.server = server; this.key = key; this.email = email; this.password = password; this.enrollment = enrollment; this.login = login; this.enroll = enroll; this.test = test;

                // Password login. The address is normalized and stored in jaldeLiaServerUrl before
                // the first request, and it stays stored even if a later step fails. Each post
                // runs on a worker thread through Task.Run, and the await resumes on the UI
                // thread, so the controls can be updated afterwards.
                login.Click += async delegate
                {
                    try
                    {
                        // Throws for anything that is not an absolute HTTPS address. The catch at
                        // the end shows that message and sends no request.
                        jaldeLiaServerUrl = JaldeLiaNormalizeServerUrl(server.Text);
                        var response = await Task.Run(() => JaldeLiaPostJson("program-login.php", "", new Dictionary<string, object> { { "email", email.Text.Trim() }, { "password", password.Text } }));
                        // When the server asks for a second factor, the same script is called
                        // again with the pending token and the typed code instead of the
                        // credentials.
                        if (Truthy(Obj(response, "needs_2fa")))
                        {
                            string code = PromptText("Zwei-Faktor-Anmeldung", "Geben Sie Ihren aktuellen Authenticator- oder E-Mail-Code ein. Der Code stammt aus Ihrem Web-Konto; JALDELIA speichert ihn nicht.", "");
                            // Cancelling the prompt (null) or entering only blanks ends the
                            // handler with nothing saved.
                            if (string.IsNullOrWhiteSpace(code)) return;
                            string pending = Get(response, "pending_token");
                            response = await Task.Run(() => JaldeLiaPostJson("program-login.php", "", new Dictionary<string, object> { { "pending_token", pending }, { "code", code.Trim() } }));
                        }
                        string intended = Get(response, "return_path");
                        string url = Get(response, "login_url");
                        // A server-side device check stops the flow here. The browser opens at the
                        // returned path and no program key is stored.
                        if (Truthy(Obj(response, "new_device_code_required")))
                        {
                            MessageBox.Show("Diese Anmeldung wurde separat geprüft, bevor das Programm freigegeben wird. Bitte öffnen Sie JALDELIA zunächst im Browser. Nach erfolgreicher Prüfung erscheint die normale Kennwort- und 2FA-Anmeldung.", "Weitere Bestätigung erforderlich", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            OpenJaldeLiaWebPath(intended);
                            return;
                        }
                        // If app access is not yet active but a login address came back, the
                        // browser is opened first. After 1.5 seconds a status_only post re-reads
                        // the state, and that later response supplies program_key below.
                        if (!Truthy(Obj(response, "app_access_active")) && !string.IsNullOrWhiteSpace(url))
                        {
                            OpenJaldeLiaWebPath(intended);
                            await Task.Delay(1500);
                            response = await Task.Run(() => JaldeLiaPostJson("program-login.php", "", new Dictionary<string, object> { { "status_only", "1" } }));
                        }
                        // The key comes from the last response in the chain: the first login, the
                        // second-factor reply or the status re-read.
                        jaldeLiaProgramKey = Get(response, "program_key");
                        server.Text = jaldeLiaServerUrl;
                        key.UseSystemPasswordChar = true;
                        // SaveSettings runs before the checkbox is updated, and the offline flag
                        // field is not changed here at all.
                        SaveSettings();
                        showOffline.Checked = Truthy(Obj(response, "program_show_offline"));
                        key.Text = Get(response, "program_key");
                        UpdateJaldeLiaCaption();
                        // Credentials and any token text are wiped from the fields only after
                        // success. On failure they stay in place so the user can retry.
                        email.Clear(); password.Clear(); enrollment.Clear();
                        ShowModernMessage("JALDELIA", "Anmeldung erfolgreich. Der App-Zugang ist jetzt geschützt gespeichert." + (intended.Length > 0 ? "\r\n\r\nDer Browser öffnet anschließend " + intended + "." : ""), false);
                    }
                    catch (Exception exception)
                    {
                        ShowModernMessage("JALDELIA Anmeldung", exception.Message, true);
                    }
                };
                // Enrollment with a one-time token. It sends the token, the address and the key
                // currently shown (possibly empty) to program-enroll.php, then stores the returned
                // key.
                enroll.Click += async delegate
                {
                    try
                    {
                        string serverUrl = JaldeLiaNormalizeServerUrl(server.Text);
                        string serverKey = key.Text.Trim();
                        string oneTimeToken = enrollment.Text.Trim();
                        // Without a token no request is sent. The exception is turned into the
                        // error message below.
                        if (string.IsNullOrWhiteSpace(oneTimeToken)) throw new InvalidOperationException("Bitte zuerst den einmaligen Inhalt des Einrichtungstokens einfügen.");
                        jaldeLiaServerUrl = JaldeLiaNormalizeServerUrl(serverUrl);
                        var result = await Task.Run(() => JaldeLiaPostJson("program-enroll.php", "", new Dictionary<string, object> { { "token", oneTimeToken }, { "server_url", serverUrl }, { "program_key", serverKey } }));
                        jaldeLiaProgramKey = Get(result, "program_key");
                        server.Text = jaldeLiaServerUrl;
                        key.Text = jaldeLiaProgramKey;
                        key.UseSystemPasswordChar = true;
                        showOffline.Checked = Truthy(Obj(result, "program_show_offline"));
                        enrollment.Clear();
                        SaveSettings();
                        UpdateJaldeLiaCaption();
                        ShowModernMessage("JALDELIA", "Die Fernwartung wurde mit JALDELIA verbunden. Der Einrichtungstoken wurde nur einmalig verwendet und nicht gespeichert.", false);
                    }
                    catch (Exception exception)
                    {
                        ShowModernMessage("JALDELIA Einrichtung", exception.Message, true);
                    }
                };
                // Access test. It posts an empty body to the heartbeat script and shows the
                // returned key. Unlike login and enrollment, it also writes program_show_offline
                // straight into jaldeLiaShowOfflineDevices. It then reloads the target list before
                // reporting success, but it does not call SaveSettings.
                test.Click += async delegate
                {
                    try
                    {
                        var result = await Task.Run(() => JaldeLiaPostJson("program-heartbeat.php", "", new Dictionary<string, object>()));
                        jaldeLiaShowOfflineDevices = Truthy(Obj(result, "program_show_offline"));
                        showOffline.Checked = jaldeLiaShowOfflineDevices;
                        key.Text = Get(result, "program_key");
                        await RefreshAvailableTargetsAsync();
                        ShowModernMessage("JALDELIA Zugang", "Anmeldung, verbundenes Gerät, Status und Programmschlüssel sind gültig.", false);
                    }
                    catch (Exception exception)
                    {
                        ShowModernMessage("JALDELIA Zugang", exception.Message, true);
                    }
                };
                // Logout. A failing app-logout request is swallowed on purpose, so the local key
                // and offline flag are always cleared and saved. The caption update then reacts to
                // the missing configuration.
                disconnect.Click += async delegate
                {
                    try
                    {
                        try { await Task.Run(() => JaldeLiaPostJson("remote-api.php", "app-logout", new Dictionary<string, object>())); }
                        catch { }
                        jaldeLiaProgramKey = "";
                        jaldeLiaShowOfflineDevices = false;
                        key.Clear();
                        SaveSettings();
                        UpdateJaldeLiaCaption();
                        ShowModernMessage("JALDELIA", "Dieses Programm wurde abgemeldet und der geschützte App-Zugang lokal gelöscht.", false);
                    }
                    catch (Exception exception)
                    {
                        ShowModernMessage("JALDELIA Abmeldung", exception.Message, true);
                    }
                };
                // Save takes the trimmed field values as they stand, without running
                // JaldeLiaNormalizeServerUrl. It persists them, refreshes caption and timers, and
                // closes the dialog with OK.
                save.Click += delegate
                {
                    jaldeLiaServerUrl = server.Text.Trim();
                    jaldeLiaProgramKey = key.Text.Trim();
                    jaldeLiaShowOfflineDevices = showOffline.Checked;
                    SaveSettings();
                    UpdateJaldeLiaCaption();
                    ShowModernMessage("JALDELIA", "Programmverbindung wurde gespeichert.", false);
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                // Cancel closes through its DialogResult. Enter triggers Save and Escape triggers
                // Cancel.
                cancel.DialogResult = DialogResult.Cancel;
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                // The owner is the active form if there is one, otherwise the technician session
                // window while it is still alive, otherwise this form.
                dialog.ShowDialog(Form.ActiveForm ?? (technicianSessionWindow != null && !technicianSessionWindow.IsDisposed ? technicianSessionWindow : this));
            }
        }

        /// <summary>
        /// Handles one pending launch request from the server. It does nothing in support or host
        /// mode, during an active ticket session, or without API access. Ticket fields take
        /// priority over launch fields. The PIN comes, in this order, from the ticket, the launch,
        /// the cached known device and finally a prompt. The request then either applies a plan to
        /// a known device or asks to connect to an unknown one.
        /// </summary>
        async Task PollJaldeLiaLaunch()
        {
            if (supportMode || isHost || activeJaldeLiaSession || !JaldeLiaApiConfigured()) return;
            try
            {
                var response = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "launch-poll", new Dictionary<string, object>()));
                // Convert.ToInt32(null) yields 0, so a missing count ends the poll quietly. A
                // non-numeric count throws and is shown by the catch.
                int pending = Convert.ToInt32(Obj(response, "count"), CultureInfo.InvariantCulture);
                if (pending <= 0) return;
                var launch = Obj(response, "launch") as Dictionary<string, object>;
                if (launch == null) return;
                // The indexer throws when the launch has no id. The outer catch turns that into a
                // message.
                long ticketId = Convert.ToInt64(launch["id"], CultureInfo.InvariantCulture);
                Dictionary<string, object> ticket = null;
                if (ticketId > 0)
                {
                    var ticketResponse = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "ticket", new Dictionary<string, object> { { "ticket_id", ticketId } }));
                    ticket = Obj(ticketResponse, "ticket") as Dictionary<string, object>;
                }
                // An empty dictionary here makes every ticket lookup below empty, so each value
                // falls back to the launch data.
                if (ticket == null) ticket = new Dictionary<string, object>();
                // Example: the ticket has an empty pc_id and the launch has "AB12", so pc becomes
                // "AB12". The same fallback applies to pin, user, device identifier and update
                // release.
                string pc = Get(ticket, "pc_id");
                if (pc.Length == 0) pc = Get(launch, "pc_id");
                string pin = Get(ticket, "pc_pin");
                if (pin.Length == 0) pin = Get(launch, "pc_pin");
                string user = Get(ticket, "pc_user");
                if (user.Length == 0) user = Get(launch, "pc_user");
                string serverDeviceIdentifier = Get(ticket, "pc_device_identifier");
                if (serverDeviceIdentifier.Length == 0) serverDeviceIdentifier = Get(launch, "device_identifier");
                string updateRelease = Get(ticket, "pc_update_release");
                if (updateRelease.Length == 0) updateRelease = Get(launch, "update_release");
                bool touchedTicket = false;
                // The cached device password is used only for launches that carry a ticket id.
                // With id 0 and no PIN, JaldeLiaFillTicketRemote fails below and the poll ends.
                if (ticketId > 0 && pin.Length == 0)
                {
                    string cached = JaldeLiaCachedPin(pc);
                    if (cached.Length > 0) pin = cached;
                }
                if (ticketId > 0 && pin.Length == 0)
                {
                    // Cancelling keeps the ticket id pending and stops. A typed PIN is sent with
                    // ticket-pin; the server's stored value is preferred and the typed one is the
                    // fallback.
                    string entered = await PromptJaldeLiaPinAsync(Get(ticket, "ticket_no") + " · " + pc);
                    if (entered == null) { pendingJaldeLiaTicketId = ticketId; return; }
                    var pinResponse = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "ticket-pin", new Dictionary<string, object> { { "ticket_id", ticketId }, { "pc_pin", entered } }));
                    pin = Get(Obj(pinResponse, "ticket") as Dictionary<string, object> ?? new Dictionary<string, object>(), "pc_pin");
                    if (pin.Length == 0) pin = entered;
                    // touchedTicket records that a PIN was supplied locally. Only then are
                    // launch-touch and launch-complete reported.
                    touchedTicket = true;
                }
                // Writing the resolved pc and PIN back into the ticket dictionary means planPin
                // below sees the PIN even when it came from the launch, the cache or the prompt.
                ticket["pc_id"] = pc;
                ticket["pc_pin"] = pin;
                // Fills the session and PIN fields. It returns false when either value is empty,
                // which ends the poll without connecting.
                if (!JaldeLiaFillTicketRemote(ticket)) return;
                if (ticketId > 0 && touchedTicket) await Task.Run(() => JaldeLiaPostJson("remote-api.php", "launch-touch", new Dictionary<string, object> { { "ticket_id", ticketId } }));
                pendingJaldeLiaTicketId = ticketId;
                string launchMethod = Get(launch, "method");
                if (string.IsNullOrWhiteSpace(launchMethod)) launchMethod = Get(launch, "launch_method");
                // A launch counts as automatic when its automatic flag is truthy or its method is
                // "plan". Method is read from "method" first, then "launch_method".
                bool automaticAction = Truthy(Obj(launch, "automatic")) || launchMethod == "plan";
                // Known-device path. Hardware id and update release are linked, the method
                // defaults to "plan", the device list is saved and the plan is shown. It connects
                // only for an automatic launch with a ticket id. A failed plan.evaluated note is
                // ignored there, and the connection uses the resolved PIN or else the stored
                // device password.
                KnownDevice planDevice = FindKnownDevice(pc);
                if (planDevice != null)
                {
                    LinkKnownDeviceHardware(planDevice, serverDeviceIdentifier, updateRelease);
                    planDevice.Method = launchMethod.Length > 0 ? launchMethod : "plan";
                    SaveKnownDevices();
                    ApplyRemoteLaunchPlan(planDevice);
                    if (ticketId > 0 && automaticAction)
                    {
                        pendingKnownDevice = planDevice;
                        try { await Task.Run(() => JaldeLiaPostJson("remote-api.php", "session-note", new Dictionary<string, object> { { "ticket_id", ticketId }, { "event", "plan.evaluated" }, { "message", "" } })); }
                        catch { }
                        string planPin = Get(ticket, "pc_pin");
                        bool launched = planPin.Length > 0
                            ? ConnectWithPin(planDevice.Id, planPin)
                            : ActivateKnownDevicePassword(planDevice);
                        if (!launched) return;
                    }
                    else if (!automaticAction) ShowModernMessage("Fernwartungsplan vorbereitet", "Schlüsselkennung, aktualisierter Updatestand, gerätespezifische Methode, Datei- und Blockierplan wurden übernommen.", false);
                    return;
                }
                // Unknown device: the label reads ticket number · company, then pc, plus " · user"
                // when a user is known. The device identifier is shown as an extra line.
                string label = Get(ticket, "ticket_no") + " · " + Get(ticket, "company_name") + "\r\n" + pc + (user.Length > 0 ? " · " + user : "");
                bool confirmed = ConfirmModern("JALDELIA-Ziel wartet", "JALDELIA-Ziel wartet: " + label + (serverDeviceIdentifier.Length > 0 ? "\r\nDEVICE-ID: " + serverDeviceIdentifier : ""), "Verbinden");
                if (!confirmed) return;
                // This device record lives only in pendingKnownDevice for the coming session. It
                // is not saved, and its folder lists start empty.
                pendingKnownDevice = new KnownDevice
                {
                    Id = pc,
                    Password = pin,
                    Method = launchMethod.Length > 0 ? launchMethod : "plan",
                    HardwareIdentifier = serverDeviceIdentifier,
                    InstalledUpdateRelease = updateRelease,
                    GrantedFolders = new List<string>(),
                    BlockedFolders = new List<string>()
                };
                // Unlike the known-device path, a failing plan.evaluated note reaches the outer
                // catch, and the connection is then not started.
                if (ticketId > 0) await Task.Run(() => JaldeLiaPostJson("remote-api.php", "session-note", new Dictionary<string, object> { { "ticket_id", ticketId }, { "event", "plan.evaluated" }, { "message", "" } }));
                if (!ConnectWithPin(pc, pin)) return;
                // Completion carries client version, hardware fingerprint, device identifier and
                // update release. It is sent only after ConnectWithPin reports a start and only
                // when the PIN was entered locally.
                if (touchedTicket) await Task.Run(() => JaldeLiaPostJson("remote-api.php", "launch-complete", new Dictionary<string, object> { { "ticket_id", ticketId }, { "client_version", JaldeLiaVersion }, { "hardware_fingerprint", JaldeLiaHardwareFingerprint() }, { "device_identifier", serverDeviceIdentifier }, { "update_release", updateRelease } }));
            }
            catch (Exception exception)
            {
                ShowModernMessage("Fernwartungs-Auftrag prüfen", exception.Message, true);
            }
        }

        /// <summary>
        /// Handles one pending update offer. A dialog shows the offer and accepts continuing only
        /// after the typed release code matches the device identifier. The installer is then
        /// launched, and the code waits up to 90 seconds for a named mutex. If that succeeds,
        /// acceptance is reported and the process exits.
        /// </summary>
        async Task PollJaldeLiaUpdateRequest()
        {
            if (supportMode || isHost || !JaldeLiaApiConfigured()) return;
            try
            {
                var response = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "update-poll", new Dictionary<string, object>()));
                int pending = Convert.ToInt32(Obj(response, "count"), CultureInfo.InvariantCulture);
                if (pending <= 0) return;
                var update = Obj(response, "update") as Dictionary<string, object>;
                if (update == null) return;
                long requestId = Convert.ToInt64(update["id"], CultureInfo.InvariantCulture);
                // An empty current release falls back to the local version, and an empty target
                // release falls back to the current one. The download address is read from
                // download_url or asset_url.
                string currentRelease = Get(response, "current_release");
                if (currentRelease.Length == 0) currentRelease = JaldeLiaVersion;
                string requestedRelease = Get(update, "target_release");
                if (requestedRelease.Length == 0) requestedRelease = currentRelease;
                string updateUrl = Get(update, "download_url");
                if (updateUrl.Length == 0) updateUrl = Get(update, "asset_url");
                string installerUrl = Get(update, "installer_asset_url");
                string installerSha = Get(update, "installer_sha256");
                string installerAccess = Get(update, "installer_stable_access_release");
                // Installable needs an installer address plus either a SHA-256 value or an access
                // release not starting with "0.". Example: access "0.9" with no hash gives false.
                // Access "" with no hash gives true, because "".StartsWith("0.") is false.
                bool canInstall = installerUrl.Length > 0 && (installerSha.Length > 0 || !installerAccess.StartsWith("0.", StringComparison.Ordinal));
                DialogResult choice;
                using (Form dialog = ModernDialog("JALDELIA-Updatefreigabe", new Size(650, 357)))
                {
                    dialog.Controls.Add(ModernDialogTitle("Neue JALDELIA-Fernwartung verfügbar"));
                    dialog.Controls.Add(new Label { Text = "Dieser Freigabecode wurde nur als unveränderliche Update-Vorschau bereitgestellt. Er enthält keinen festen Ziel-PC und keine Sitzungsdaten.", Location = new Point(22, 66), Size = new Size(590, 46), ForeColor = ModernDark, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
                    dialog.Controls.Add(new Label { Text = "Empfänger: " + (Get(response, "computer_name").Length == 0 ? "dieser Windows-Client" : Get(response, "computer_name")), Location = new Point(22, 111), Size = new Size(590, 22), ForeColor = ModernDark });
                    dialog.Controls.Add(new Label { Text = "Wirksam: " + (Get(update, "effective_at").Length == 0 ? "sofort" : Get(update, "effective_at")), Location = new Point(22, 133), Size = new Size(590, 22), ForeColor = ModernMuted });
                    // The suffix is "gezielte Nachinstallation" when an access release is given
                    // and "Installation" otherwise. When installation is not possible, it is "nur
                    // anzeigen".
                    string targetDisplay = requestedRelease + (canInstall ? (Get(update, "installer_stable_access_release").Length > 0 ? " · gezielte Nachinstallation" : " · Installation") : " · nur anzeigen");
                    dialog.Controls.Add(new Label { Text = "Aktuell: " + currentRelease + "    Freigebbarer Stand: " + targetDisplay, Location = new Point(22, 166), Size = new Size(590, 24), ForeColor = ModernDark, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
                    Button show = ModernSecondaryButton("Freigabecode anzeigen", 22, 215, 235);
                    Button entry = ModernSecondaryButton("Freigabecode eingeben", 275, 215, 225);
                    Button open = ModernPrimaryButton("Browser öffnen", 516, 215, 112);
                    Button later = ModernSecondaryButton("Später", 270, 272, 125);
                    dialog.Controls.Add(show); dialog.Controls.Add(entry); dialog.Controls.Add(open); dialog.Controls.Add(later);
                    show.Click += delegate { ShowModernMessage("JALDELIA-Freigabecode", "DEVICE-ID: " + Get(response, "current_device_identifier") + "\r\n\r\nBitte ausschließlich über einen manuellen Anruf bei der freigebenden Person eintragen. Dieser Code kann nicht auf einen anderen Computer oder einen späteren Windows-Client übertragen werden.", false); };
                    // The typed code is trimmed and upper-cased, then compared ordinally with the
                    // server's current_device_identifier as sent. Empty input does nothing, a
                    // mismatch shows an error, and only an exact match closes the dialog with No.
                    entry.Click += delegate
                    {
                        string typed = PromptText("JALDELIA-Freigabecode", "Bitte geben Sie den mündlich genannten adminweiten Freigabecode ein. JALDELIA prüft, ob er wirklich für diesen festen Client bestimmt ist.", "");
                        typed = (typed ?? "").Trim().ToUpperInvariant();
                        if (typed.Length > 0 && !string.Equals(typed, Get(response, "current_device_identifier"), StringComparison.Ordinal))
                        {
                            ShowModernMessage("Falscher Freigabecode", "Dieser Code stimmt nicht mit der sichtbaren DEVICE-ID dieses Clients überein. Bitte keinen Code von einem anderen PC, Mitarbeiter oder Freigabeeintrag verwenden.", true);
                            return;
                        }
                        if (string.Equals(typed, Get(response, "current_device_identifier"), StringComparison.Ordinal)) { dialog.DialogResult = DialogResult.No; dialog.Close(); }
                    };
                    // OpenJaldeLiaWebPath shows its own errors; this extra catch also covers
                    // anything thrown outside it.
                    open.Click += delegate { try { OpenJaldeLiaWebPath("index.php?action=remoteaccess-devices"); } catch { } };
                    later.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                    dialog.CancelButton = later;
                    choice = dialog.ShowDialog(Form.ActiveForm);
                }
                // Only DialogResult.No, meaning a matched code, continues. Later, Escape or
                // closing the window all leave here.
                if (choice != DialogResult.No) return;
                if (!canInstall)
                {
                    ShowModernMessage("Update kann hier nicht installiert werden", "JALDELIA signiert dieses Paket feinabgestuft. Ein Stand ohne gültigen Minimalstand benötigt zunächst ein bereits kompatibles Client-Paket; das aktuelle Programm wurde deshalb nicht geändert.", true);
                    return;
                }
                DateTime started = DateTime.UtcNow;
                // An access release that cannot be parsed becomes 99.0, which IsNewerVersion then
                // compares against the running version.
                Version accessMinimum = null;
                if (installerAccess.Length > 0)
                {
                    try { accessMinimum = new Version(installerAccess); }
                    catch { accessMinimum = new Version("99.0"); }
                }
                // The package type decides the mutex namespace: Global for a newer access minimum,
                // Local otherwise.
                bool criticalRecoveryPackage = accessMinimum != null && IsNewerVersion(accessMinimum.ToString(), JaldeLiaVersion);
                string mutexName = criticalRecoveryPackage ? "Global\\JaldeLiaSupport.Native.v2" : "Local\\JaldeLiaSupport.Native.v2";
                using (Mutex existing = new Mutex(false, mutexName))
                {
                    // A per-user environment variable holds a gate value. When it is missing, a
                    // new GUID is generated and written back, and a failed write is ignored. The
                    // value is handed to the installer as an argument.
                    string gate = Environment.GetEnvironmentVariable("BrareVioJaldeLiaSupportAcceptUpdateReleaseV2", EnvironmentVariableTarget.User);
                    if (string.IsNullOrWhiteSpace(gate)) gate = Guid.NewGuid().ToString("N");
                    try { Environment.SetEnvironmentVariable("BrareVioJaldeLiaSupportAcceptUpdateReleaseV2", gate, EnvironmentVariableTarget.User); } catch { }
                    // UseShellExecute hands the installer address to the shell, which opens it
                    // through its registered handler. The arguments quote the target release,
                    // access minimum, current version, expected hash and gate.
                    Process replacement = Process.Start(new ProcessStartInfo
                    {
                        FileName = installerUrl,
                        Arguments = "--self-update-to=\"" + requestedRelease + "\" --minimum-access-release=\"" + installerAccess + "\" --minimum-from=\"" + JaldeLiaVersion + "\" --expected-sha256=\"" + installerSha + "\" --jaldelia-update-release-gate=\"" + gate + "\"",
                        UseShellExecute = true
                    });
                    bool released;
                    // WaitOne returns true if the mutex is acquired within 90 seconds. The finally
                    // releases it, and the exception ReleaseMutex throws when this thread does not
                    // own it is swallowed.
                    try { released = existing.WaitOne(TimeSpan.FromSeconds(90)); }
                    finally { try { existing.ReleaseMutex(); } catch { } }
                    // On timeout the started process is killed if it is still running, and the
                    // program keeps running.
                    if (!released)
                    {
                        try { if (replacement != null && !replacement.HasExited) replacement.Kill(); } catch { }
                        ShowModernMessage("Update abgebrochen", "Das aktuelle Programm wurde nicht geschlossen. Bitte Support-Risiko beenden und den Auftrag erneut starten.", true);
                        return;
                    }
                }
                // Reports acceptance with the elapsed whole seconds, clamped at 0, and ignores
                // errors. The process then ends with exit code 0.
                try { if (requestId > 0) await Task.Run(() => JaldeLiaPostJson("remote-api.php", "update-complete", new Dictionary<string, object> { { "request_id", requestId }, { "status", "accepted" }, { "result_release", requestedRelease }, { "duration_seconds", Math.Max(0, (int)(DateTime.UtcNow - started).TotalSeconds) } })); } catch { }
                Environment.Exit(0);
            }
            catch (Exception exception)
            {
                ShowModernMessage("Expertenfreigabe prüfen", exception.Message, true);
            }
        }

        /// <summary>
        /// Shows at most one ticket alert per call. Confirming it marks the alert complete, loads
        /// the ticket and publishes it locally. Any failure, including a missing alert id, ends in
        /// the message from the catch.
        /// </summary>
        async Task PollJaldeLiaAlerts()
        {
            if (supportMode || isHost || !JaldeLiaApiConfigured()) return;
            try
            {
                var response = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "alert-poll", new Dictionary<string, object>()));
                var alert = Obj(response, "alert") as Dictionary<string, object>;
                if (alert == null) return;
                long alertId = Convert.ToInt64(alert["id"], CultureInfo.InvariantCulture);
                string ticketNo = Get(alert, "ticket_no");
                DialogResult approved;
                using (Form dialog = ModernDialog("JALDELIA-Ticketbenachrichtigung", new Size(620, 318)))
                {
                    dialog.Controls.Add(ModernDialogTitle("Dieses JALDELIA-Ticket ist bei Ihnen gemeint"));
                    string source = Get(alert, "source");
                    // Without a ticket number the raw ticket_id is shown after "#". The source
                    // defaults to "JALDELIA" and the priority text comes from PriorityDisplayText.
                    dialog.Controls.Add(new Label { Text = "Von " + (source.Length == 0 ? "JALDELIA" : source) + "          Ticket " + (ticketNo.Length == 0 ? "#" + alert["ticket_id"] : ticketNo) + " · " + PriorityDisplayText(Get(alert, "priority_label")), Location = new Point(22, 66), Size = new Size(560, 22), ForeColor = ModernMuted });
                    dialog.Controls.Add(new Label { Text = Get(alert, "subject"), Location = new Point(22, 94), Size = new Size(560, 30), ForeColor = ModernDark, Font = new Font("Segoe UI", 10.3f, FontStyle.Bold) });
                    dialog.Controls.Add(new Label { Text = Get(alert, "body"), Location = new Point(22, 130), Size = new Size(560, 72), ForeColor = ModernMuted });
                    Button open = ModernPrimaryButton("Ticket öffnen", 22, 236, 126);
                    Button later = ModernSecondaryButton("Später erinnern", 166, 236, 136);
                    dialog.Controls.Add(open); dialog.Controls.Add(later);
                    open.Click += delegate { dialog.DialogResult = DialogResult.Yes; dialog.Close(); };
                    later.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                    dialog.CancelButton = later;
                    approved = dialog.ShowDialog(Form.ActiveForm ?? (technicianSessionWindow != null && !technicianSessionWindow.IsDisposed ? technicianSessionWindow : this));
                }
                if (approved != DialogResult.Yes) return;
                // This conversion uses the current culture, unlike the alert id above.
                long ticketId = Convert.ToInt64(alert["ticket_id"]);
                var completed = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "alert-complete", new Dictionary<string, object> { { "alert_id", alertId }, { "ticket_id", ticketId } }));
                var ticketResponse = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "ticket", new Dictionary<string, object> { { "ticket_id", ticketId } }));
                JaldeLiaPublishAlertLocally(ticketResponse, ListedAvailableTargets(), "");
            }
            catch (Exception exception)
            {
                ShowModernMessage("Ticketbenachrichtigung prüfen", exception.Message, true);
            }
        }

        /// <summary>
        /// Opens the ticket for a just-started technician session. A ticket is wanted for unknown
        /// devices, for known devices with AutoTicketEnabled, or when a pending ticket id exists.
        /// Support mode, host mode or an already active session skip everything. The request runs
        /// synchronously on the calling thread.
        /// </summary>
        void StartJaldeLiaSessionIntegration()
        {
            KnownDevice knownDevice = pendingKnownDevice ?? FindKnownDevice(session.Text.Trim());
            bool plannedAutoTicket = knownDevice == null || knownDevice.AutoTicketEnabled;
            if (supportMode || isHost || activeJaldeLiaSession || (!plannedAutoTicket && pendingJaldeLiaTicketId <= 0)) return;
            if (!JaldeLiaApiConfigured())
            {
                // Without API access the user is warned only when a specific ticket was expected.
                // Otherwise the session simply runs without one.
                if (pendingJaldeLiaTicketId > 0) ShowModernMessage("JALDELIA-Verknüpfung fehlt", "Die Fernwartung wurde gestartet, aber das Ticket kann ohne eingerichteten API-Zugang nicht protokolliert werden.", true);
                return;
            }
            // Computer name and Windows user come from the dedicated or listed target first and
            // from the known device second; if neither exists they are empty.
            AvailableTarget activeJaldeLiaTarget = dedicatedTechnicianTarget ?? FindAvailableTarget(session.Text.Trim());
            string computerName = activeJaldeLiaTarget != null ? activeJaldeLiaTarget.ComputerName : (knownDevice == null ? "" : knownDevice.ComputerName);
            string windowsUser = activeJaldeLiaTarget != null ? activeJaldeLiaTarget.WindowsUser : (knownDevice == null ? "" : knownDevice.WindowsUser);
            // A fresh session key and start time are set before the request, and the catch resets
            // both if it fails.
            activeJaldeLiaSessionKey = Guid.NewGuid().ToString("N");
            activeJaldeLiaStartedUtc = DateTime.UtcNow;
            try
            {
                UpdateTechnicianTargetCaption();
                technicianToolbarState.Text = "● JALDELIA-Ticket wird vorbereitet …";
                var payload = new Dictionary<string, object>
                {
                    { "session_key", activeJaldeLiaSessionKey },
                    { "ticket_id", pendingJaldeLiaTicketId },
                    { "pc_id", session.Text.Trim().ToUpperInvariant() },
                    { "computer_name", computerName },
                    { "windows_user", windowsUser },
                    { "technician_name", technicianName },
                    { "client_version", JaldeLiaVersion }
                };
                var result = JaldeLiaPostJson("remote-api.php", "session-start", payload);
                // A ticket_id that does not parse leaves activeJaldeLiaTicketId at 0.
                long.TryParse(Get(result, "ticket_id"), out activeJaldeLiaTicketId);
                activeJaldeLiaTicketNo = Get(result, "ticket_no");
                // The flag must be set before flushing. Both the upload and the event logger
                // return early while no session is active, so flushing first would drop the queued
                // items.
                activeJaldeLiaSession = true;
                technicianToolbarState.Text = "● Fernwartung aktiv · Ticket " + activeJaldeLiaTicketNo;
                FlushJaldeLiaScreenshots();
                FlushJaldeLiaTransferEvents();
            }
            catch (Exception exception)
            {
                activeJaldeLiaSessionKey = "";
                activeJaldeLiaStartedUtc = DateTime.MinValue;
                ShowModernMessage("Ticket konnte nicht angelegt werden", exception.Message + "\r\n\r\nDie Fernwartungsverbindung bleibt aktiv; das lokale Verbindungsprotokoll wird weiterhin geführt.", true);
            }
        }

        /// <summary>
        /// Screenshots taken before the ticket session starts are queued and uploaded by
        /// FlushJaldeLiaScreenshots. Afterwards each one starts uploading at once. Blank paths and
        /// a missing API configuration are ignored.
        /// </summary>
        void QueueJaldeLiaScreenshot(string path, bool automatic)
        {
            if (!JaldeLiaApiConfigured() || String.IsNullOrWhiteSpace(path)) return;
            if (!activeJaldeLiaSession)
            {
                jaldeLiaPendingScreenshots.Add(new JaldeLiaPendingScreenshot { Path = path, Automatic = automatic });
                return;
            }
            StartJaldeLiaScreenshotUpload(path, automatic);
        }

        void FlushJaldeLiaScreenshots()
        {
            // Enumerates a copy, so changes to the list while uploads start cannot break the loop.
            // The list is then emptied.
            foreach (var pending in new List<JaldeLiaPendingScreenshot>(jaldeLiaPendingScreenshots)) StartJaldeLiaScreenshotUpload(pending.Path, pending.Automatic);
            jaldeLiaPendingScreenshots.Clear();
        }

        void StartJaldeLiaScreenshotUpload(string path, bool automatic)
        {
            // The upload task is not awaited. The empty continuation runs on the default scheduler
            // once the upload ends, whether it succeeded or failed.
            UploadJaldeLiaScreenshot(path, automatic).ContinueWith(delegate { }, TaskScheduler.Default);
        }

        /// <summary>
        /// Sends one screenshot as multipart form data with the program key as bearer token and
        /// 30-second timeouts. The session key is captured first, so the upload stays with the
        /// session active when it began. The response is disposed unread. An HTTP error status
        /// makes EndGetResponse throw, which faults the task.
        /// </summary>
        async Task UploadJaldeLiaScreenshot(string path, bool automatic)
        {
            if (!JaldeLiaApiConfigured() || String.IsNullOrWhiteSpace(path) || !activeJaldeLiaSession) return;
            string sessionKey = activeJaldeLiaSessionKey;
            Uri uri = JaldeLiaApiUri("remote-api.php");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            // A random boundary keeps the separator from colliding with the image bytes.
            string boundary = "----JaldeLia" + Guid.NewGuid().ToString("N");
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.Headers["Authorization"] = "Bearer " + jaldeLiaProgramKey;
            byte[] content = BuildJaldeLiaMultipart(boundary, sessionKey, path, automatic);
            request.ContentLength = content.Length;
            using (Stream stream = request.GetRequestStream()) await stream.WriteAsync(content, 0, content.Length);
            using (var response = (HttpWebResponse)await Task.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, null)) { }
        }

        /// <summary>
        /// Builds three parts in order: session_key, automatic ("1" or "0"), and the file as
        /// attachment with content type image/png. Quotes are removed from the file name, so a file
        /// named a"b.png is sent as ab.png. A missing file makes File.ReadAllBytes throw, which
        /// faults the upload.
        /// </summary>
        static byte[] BuildJaldeLiaMultipart(string boundary, string sessionKey, string path, bool automatic)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Action<string> write = value => { byte[] bytes = Encoding.UTF8.GetBytes(value); stream.Write(bytes, 0, bytes.Length); };
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"session_key\"\r\n\r\n" + sessionKey + "\r\n");
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"automatic\"\r\n\r\n" + (automatic ? "1" : "0") + "\r\n");
                write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"attachment\"; filename=\"" + Path.GetFileName(path).Replace("\"", "") + "\"\r\nContent-Type: image/png\r\n\r\n");
                byte[] image = File.ReadAllBytes(path);
                stream.Write(image, 0, image.Length);
                // The closing delimiter is the boundary followed by "--". The CRLF before it ends
                // the binary part.
                write("\r\n--" + boundary + "--\r\n");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Ends the ticket side of a session. Without an active ticket session, only the queued
        /// screenshots and transfers are dropped. Otherwise the flag is cleared first, so later
        /// events and uploads stop. Then the user chooses close or keep, and session-finish is sent
        /// synchronously. A failure is shown but the local state is still reset.
        /// </summary>
        void FinishJaldeLiaSessionIntegration()
        {
            if (!activeJaldeLiaSession)
            {
                jaldeLiaPendingScreenshots.Clear();
                jaldeLiaPendingTransfers.Clear();
                return;
            }
            activeJaldeLiaSession = false;
            bool closeTicket;
            string notes;
            // Cancelling the dialog is treated as keeping the ticket open with empty notes.
            if (!ShowJaldeLiaFinishDialog(out closeTicket, out notes)) { closeTicket = false; notes = ""; }
            // Whole seconds since the session started, clamped at 0. Example: 125.7 seconds
            // becomes 125.
            int duration = Math.Max(0, (int)(DateTime.UtcNow - activeJaldeLiaStartedUtc).TotalSeconds);
            try
            {
                JaldeLiaPostJson("remote-api.php", "session-finish", new Dictionary<string, object>
                {
                    { "session_key", activeJaldeLiaSessionKey },
                    { "duration_seconds", duration },
                    { "notes", notes },
                    { "close_ticket", closeTicket }
                });
            }
            catch (Exception exception)
            {
                ShowModernMessage("Ticketabschluss fehlgeschlagen", exception.Message + "\r\n\r\nDas Ticket bleibt im Websystem unverändert; die lokale Sitzungszeit wurde gespeichert.", true);
            }
            pendingJaldeLiaTicketId = 0;
            jaldeLiaPendingScreenshots.Clear();
            jaldeLiaPendingTransfers.Clear();
            technicianToolbarState.Text = closeTicket ? "● Ticket abgeschlossen" : "● Ticket bleibt offen";
        }

        /// <summary>
        /// Records a file transfer. Null text parts become empty strings. Before a ticket session
        /// exists the entry is queued; afterwards it is logged right away as remote.file_transfer.
        /// </summary>
        void LogJaldeLiaTransfer(string direction, string fileName, long size, string result)
        {
            if (supportMode || isHost || !JaldeLiaApiConfigured()) return;
            var pending = new JaldeLiaPendingTransfer { Direction = direction ?? "", FileName = fileName ?? "", Size = size, Result = result ?? "" };
            if (!activeJaldeLiaSession) { jaldeLiaPendingTransfers.Add(pending); return; }
            // The message reads "Dateiübertragung · direction · file · formatted size · result".
            LogJaldeLiaRemoteEvent("remote.file_transfer", "Dateiübertragung · " + pending.Direction + " · " + pending.FileName + " · " + FormatBytes(pending.Size) + " · " + pending.Result);
        }

        void FlushJaldeLiaTransferEvents()
        {
            // Logs the queued entries from a copy of the list, then clears it. This runs right
            // after the session flag is set, so the logger accepts them.
            foreach (var pending in new List<JaldeLiaPendingTransfer>(jaldeLiaPendingTransfers))
                LogJaldeLiaRemoteEvent("remote.file_transfer", "Dateiübertragung · " + pending.Direction + " · " + pending.FileName + " · " + FormatBytes(pending.Size) + " · " + pending.Result);
            jaldeLiaPendingTransfers.Clear();
        }

        /// <summary>
        /// Sends one log event on a worker thread and swallows every error. The ticket id and
        /// session key are read when the task runs, not when the event was queued.
        /// </summary>
        void LogJaldeLiaRemoteEvent(string eventName, string message)
        {
            if (!activeJaldeLiaSession || !JaldeLiaApiConfigured()) return;
            Task.Run(delegate
            {
                try
                {
                    JaldeLiaPostJson("remote-api.php", "log-event", new Dictionary<string, object>
                    {
                        { "event", eventName },
                        { "message", message ?? "" },
                        { "ticket_id", activeJaldeLiaTicketId },
                        { "session_key", activeJaldeLiaSessionKey },
                        { "client_version", JaldeLiaVersion }
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Asks how the session ends. It returns false on Abbrechen. Otherwise closeTicket is true
        /// for closing and false for keeping the ticket open. The control box is hidden, so the
        /// buttons are the way to close the window.
        /// </summary>
        bool ShowJaldeLiaFinishDialog(out bool closeTicket, out string notes)
        {
            closeTicket = false; notes = "";
            using (Form dialog = ModernDialog("Fernwartung beenden", new Size(640, 532)))
            using (ComboBox reason = new ComboBox())
            using (TextBox work = new TextBox())
            {
                dialog.ControlBox = false;
                dialog.Controls.Add(ModernDialogTitle("Ticket " + activeJaldeLiaTicketNo + " abschließen"));
                dialog.Controls.Add(new Label { Text = TechnicianTargetContext(null), Location = new Point(22, 65), Size = new Size(590, 24), ForeColor = ModernDark, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
                dialog.Controls.Add(new Label { Text = "Grund auswählen", Location = new Point(22, 92), Size = new Size(590, 22), ForeColor = ModernMuted });
                reason.DropDownStyle = ComboBoxStyle.DropDownList;
                reason.Location = new Point(22, 116);
                reason.Size = new Size(590, 30);
                // Index 0 is a placeholder. Both the validation and the notes treat it as no
                // reason.
                reason.Items.AddRange(new object[]
                {
                    "Grund auswählen …",
                    "Grund: nur Kontrolle",
                    "Grund: Fehler TA nach Anruf",
                    "Grund: Fehler TA durch Kontrolle gesehen",
                    "Grund: Fehler nach Anruf",
                    "Grund: Wartung / Update",
                    "Grund: Netzwerk- oder Verbindungsproblem",
                    "Grund: Benutzerunterstützung",
                    "Grund: Fehler konnte nicht nachvollzogen werden",
                    "Grund: Problem behoben"
                });
                reason.SelectedIndex = 0;
                dialog.Controls.Add(reason);
                dialog.Controls.Add(new Label { Text = "Was wurde geprüft oder durchgeführt?", Location = new Point(22, 161), Size = new Size(590, 22), ForeColor = ModernMuted });
                work.Location = new Point(22, 187);
                work.Size = new Size(590, 205);
                work.Multiline = true;
                work.ScrollBars = ScrollBars.Vertical;
                dialog.Controls.Add(work);
                dialog.Controls.Add(new Label { Text = "Beim Offenlassen sind Grund und Text optional. Zum Schließen ist mindestens eine Angabe erforderlich.", Location = new Point(22, 401), Size = new Size(590, 35), ForeColor = ModernMuted });
                Button cancel = ModernSecondaryButton("Abbrechen", 22, 452, 125);
                Button keep = ModernSecondaryButton("Ticket offen lassen", 250, 452, 165);
                Button finish = ModernPrimaryButton("Ticket schließen", 427, 452, 165);
                dialog.Controls.Add(cancel); dialog.Controls.Add(keep); dialog.Controls.Add(finish);
                cancel.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                keep.Click += delegate { dialog.DialogResult = DialogResult.No; dialog.Close(); };
                // Closing needs a reason or some work text; keeping the ticket open needs neither.
                finish.Click += delegate
                {
                    string selectedReason = reason.SelectedIndex > 0 ? Convert.ToString(reason.SelectedItem) : "";
                    if (String.IsNullOrWhiteSpace(selectedReason) && String.IsNullOrWhiteSpace(work.Text))
                    {
                        ShowModernMessage("Dokumentation fehlt", "Bitte einen Grund auswählen oder kurz eintragen, was geprüft oder durchgeführt wurde.", true);
                        return;
                    }
                    dialog.DialogResult = DialogResult.Yes; dialog.Close();
                };
                DialogResult result = dialog.ShowDialog(technicianSessionWindow != null && !technicianSessionWindow.IsDisposed ? technicianSessionWindow : this);
                if (result != DialogResult.Yes && result != DialogResult.No) return false;
                closeTicket = result == DialogResult.Yes;
                string selected = reason.SelectedIndex > 0 ? Convert.ToString(reason.SelectedItem) : "";
                // Reason and text are joined by a blank line, and empty parts are skipped.
                // Example: reason "Grund: Problem behoben" with empty text gives just that reason.
                notes = String.Join("\r\n\r\n", new[] { selected, work.Text.Trim() }.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray());
                return true;
            }
        }

        /// <summary>
        /// Opens the ticket page for a positive id, otherwise the ticket list. Without API access
        /// it only shows a hint.
        /// </summary>
        void OpenJaldeLiaWeb(long ticketId)
        {
            if (!JaldeLiaApiConfigured())
            {
                ShowModernMessage("JALDELIA API", "Bitte zuerst in den Einstellungen Web-Adresse und Programmschlüssel eintragen.", true);
                return;
            }
            OpenJaldeLiaWebPath(ticketId > 0 ? "index.php?action=ticket&id=" + ticketId : "index.php?action=tickets");
        }

        /// <summary>
        /// Opens a web page in the browser. Leading slashes are removed, so
        /// "/index.php?action=tickets" becomes "index.php?action=tickets". With API access,
        /// program-login.php supplies a login address carrying that return path. Otherwise the base
        /// address and the path are joined. Only absolute HTTPS addresses are started, and all
        /// errors are shown.
        /// </summary>
        void OpenJaldeLiaWebPath(string path)
        {
            string relative = (path ?? "").Trim().TrimStart('/');
            try
            {
                string url;
                if (JaldeLiaApiConfigured())
                {
                    var payload = JaldeLiaPostJson("program-login.php", "", new Dictionary<string, object> { { "return", relative } });
                    url = Get(payload, "login_url");
                }
                else
                {
                    // Without API access, the normalization throws for a stored address that is
                    // not HTTPS. The catch shows that message.
                    url = JaldeLiaNormalizeServerUrl(jaldeLiaServerUrl) + "/" + relative;
                }
                Uri parsedUrl;
                if (!Uri.TryCreate(url, UriKind.Absolute, out parsedUrl) || !String.Equals(parsedUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("JALDELIA lieferte keine sichere Anmeldeadresse.");
                // Process.Start with an address opens it through the shell's default handler.
                Process.Start(url);
            }
            catch (Exception exception)
            {
                ShowModernMessage("JALDELIA Web konnte nicht geöffnet werden", exception.Message, true);
            }
        }

        /// <summary>
        /// Lookup that tolerates a null dictionary or key. A missing entry yields null.
        /// </summary>
        static object Obj(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && key != null && values.TryGetValue(key, out value) ? value : null;
        }

        // Truthy akzeptiert wie BoolValue JSON-Booleans sowie "1", "yes" und "true".
        static bool Truthy(object value)
        {
            // Examples: null gives false; the integer 1 converts to "1" and gives true; "Yes" and
            // "TRUE" give true; "0", "no" and 2 give false.
            if (value == null) return false;
            if (value is bool) return (bool)value;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (text == "1" || String.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)) return true;
            bool parsed;
            return bool.TryParse(text, out parsed) && parsed;
        }

        static string JaldeLiaNormalizeServerUrl(string value)
        {
            // Throws unless the normalized result parses as an absolute URI with the https scheme,
            // compared case-insensitively.
            string normalized = NormalizeJaldeLiaServer(value);
            Uri uri;
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out uri) || !String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Die JALDELIA-Adresse muss eine gültige HTTPS-Adresse sein.");
            return normalized;
        }

        Uri JaldeLiaApiUri(string script)
        {
            // The Uri constructor throws if the endpoint string is not a valid absolute address.
            return new Uri(JaldeLiaEndpoint(script, ""));
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. Otherwise it returns the raw, untrimmed text,
        /// so callers trim it themselves.
        /// </summary>
        string PromptText(string title, string prompt, string initial)
        {
            using (Form dialog = ModernDialog(title, new Size(540, 250)))
            using (TextBox input = new TextBox())
            {
                dialog.Controls.Add(ModernDialogTitle(title));
                dialog.Controls.Add(new Label { Text = prompt, Location = new Point(22, 62), Size = new Size(494, 58), ForeColor = ModernMuted });
                input.Text = initial ?? "";
                input.Location = new Point(22, 128);
                input.Width = 494;
                dialog.Controls.Add(input);
                Button cancel = ModernSecondaryButton("Abbrechen", 286, 190, 110);
                Button ok = ModernPrimaryButton("Übernehmen", 406, 190, 110);
                cancel.DialogResult = DialogResult.Cancel;
                ok.DialogResult = DialogResult.OK;
                dialog.Controls.Add(cancel); dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(ModernDialogOwner()) != DialogResult.OK) return null;
                return input.Text;
            }
        }

        /// <summary>
        /// Resets the window title and starts or stops the launch and alert timers together,
        /// depending on API access. Support mode and dedicated technician sessions leave everything
        /// unchanged. The identity refresh is started without being awaited.
        /// </summary>
        void UpdateJaldeLiaCaption()
        {
            if (supportMode || dedicatedTechnicianSession) return;
            Text = BaseTitle;
            if (JaldeLiaApiConfigured())
            {
                jaldeLiaLaunchTimer.Start();
                jaldeLiaAlertTimer.Start();
                Task identity = RefreshTechnicianIdentityFromJaldeLia();
            }
            else
            {
                jaldeLiaLaunchTimer.Stop();
                jaldeLiaAlertTimer.Stop();
            }
        }

        /// <summary>
        /// Returns the trimmed password of the matching known device, or "" for a blank id, an
        /// unknown device or a blank password.
        /// </summary>
        string JaldeLiaCachedPin(string pcId)
        {
            KnownDevice device = String.IsNullOrWhiteSpace(pcId) ? null : FindKnownDevice(pcId.Trim());
            return device == null || String.IsNullOrWhiteSpace(device.Password) ? "" : device.Password.Trim();
        }

        /// <summary>
        /// The prompt is synchronous; its result is wrapped in an already completed task.
        /// Cancelling yields null, which the launch poll treats as "keep the ticket pending".
        /// </summary>
        Task<string> PromptJaldeLiaPinAsync(string label)
        {
            string entered;
            bool remember;
            if (!PromptModernPassword("JALDELIA-Ticket", "PIN für " + label, "", false, false, out entered, out remember)) return Task.FromResult<string>(null);
            return Task.FromResult(entered);
        }

        /// <summary>
        /// Copies the ticket's upper-cased pc id and trimmed PIN into the connect fields. It
        /// refuses when either is empty. A positive ticket id becomes the pending ticket for the
        /// next session.
        /// </summary>
        bool JaldeLiaFillTicketRemote(Dictionary<string, object> ticket)
        {
            if (ticket == null) return false;
            string pc = Get(ticket, "pc_id").Trim().ToUpperInvariant();
            string ticketPin = Get(ticket, "pc_pin").Trim();
            if (pc.Length == 0 || ticketPin.Length == 0) return false;
            session.Text = pc;
            pin.Text = ticketPin;
            long ticketId = LongValue(ticket, "id");
            if (ticketId > 0) pendingJaldeLiaTicketId = ticketId;
            return true;
        }

        /// <summary>
        /// Overwrites hardware identifier and update release only with non-blank values, so a blank
        /// value from the server keeps the stored one.
        /// </summary>
        void LinkKnownDeviceHardware(KnownDevice device, string deviceIdentifier, string updateRelease)
        {
            if (device == null) return;
            if (!String.IsNullOrWhiteSpace(deviceIdentifier)) device.HardwareIdentifier = deviceIdentifier.Trim();
            if (!String.IsNullOrWhiteSpace(updateRelease)) device.InstalledUpdateRelease = updateRelease.Trim();
        }

        /// <summary>
        /// Selects the device for the next connection and shows a status summary. The stored
        /// password fills the PIN field only when that field is empty. Missing folder lists count
        /// as 0, for example "· 2 freigegebene / 0 gesperrte Ordner".
        /// </summary>
        void ApplyRemoteLaunchPlan(KnownDevice device)
        {
            if (device == null) return;
            pendingKnownDevice = device;
            session.Text = device.Id;
            if (String.IsNullOrWhiteSpace(pin.Text) && !String.IsNullOrWhiteSpace(device.Password)) pin.Text = device.Password;
            int granted = device.GrantedFolders == null ? 0 : device.GrantedFolders.Count;
            int blocked = device.BlockedFolders == null ? 0 : device.BlockedFolders.Count;
            status.Text = "Fernwartungsplan für " + (String.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name)
                + " · Methode " + (String.IsNullOrWhiteSpace(device.Method) ? "plan" : device.Method)
                + (String.IsNullOrWhiteSpace(device.HardwareIdentifier) ? "" : " · Schlüsselkennung " + device.HardwareIdentifier)
                + (String.IsNullOrWhiteSpace(device.InstalledUpdateRelease) ? "" : " · Stand " + device.InstalledUpdateRelease)
                + " · " + granted + " freigegebene / " + blocked + " gesperrte Ordner";
        }

        /// <summary>
        /// Returns false in support mode, while already connected, or when the id or PIN is empty
        /// after trimming. Otherwise it fills the fields and starts the parallel technician session
        /// without awaiting it. True therefore means the start was issued, not that the connection
        /// succeeded.
        /// </summary>
        bool ConnectWithPin(string sessionId, string pinValue)
        {
            string id = (sessionId ?? "").Trim().ToUpperInvariant();
            string secret = (pinValue ?? "").Trim();
            if (supportMode || connected || id.Length == 0 || secret.Length == 0) return false;
            session.Text = id;
            pin.Text = secret;
            Task starting = LaunchParallelTechnicianSession(id, secret, FindAvailableTarget(id), false, false, pendingJaldeLiaTicketId);
            return true;
        }

        bool ActivateKnownDevicePassword(KnownDevice device)
        {
            // A device without a stored password cannot be started automatically, and false tells
            // the caller to stop.
            if (device == null || String.IsNullOrWhiteSpace(device.Password)) return false;
            return ConnectWithPin(device.Id, device.Password);
        }

        /// <summary>
        /// Hashes machine name, processor count, OS platform and the sorted, distinct MAC addresses
        /// of non-loopback adapters with SHA-256. The result is 64 lower-case hex characters. If
        /// adapter enumeration fails, the hash covers the first three values only. Sorting keeps
        /// the value stable when adapters are reported in a different order.
        /// </summary>
        static string JaldeLiaHardwareFingerprint()
        {
            var addresses = new List<string>();
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    string address = adapter.GetPhysicalAddress().ToString();
                    if (address.Length > 0 && !addresses.Contains(address)) addresses.Add(address);
                }
            }
            catch { }
            addresses.Sort(StringComparer.Ordinal);
            string source = Environment.MachineName + "|" + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture) + "|" + Environment.OSVersion.Platform + "|" + String.Join("|", addresses.ToArray());
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// An empty or blank label shows "Priorität normal". Otherwise "Priorität " is put before
        /// the trimmed label.
        /// </summary>
        static string PriorityDisplayText(string priorityLabel)
        {
            string label = (priorityLabel ?? "").Trim();
            return label.Length == 0 ? "Priorität normal" : "Priorität " + label;
        }

        /// <summary>
        /// Collects only AvailableTarget items from the list box and skips entries of any other
        /// type.
        /// </summary>
        List<AvailableTarget> ListedAvailableTargets()
        {
            var online = new List<AvailableTarget>();
            foreach (object item in availableTargets.Items)
            {
                AvailableTarget target = item as AvailableTarget;
                if (target != null) online.Add(target);
            }
            return online;
        }

        /// <summary>
        /// Shows a loaded ticket to the user. A known device whose open ticket differs is updated,
        /// saved and redrawn. A PC counts as online when its id matches a listed target's session,
        /// ignoring case. The ticket id is remembered for the notification. Without a tray icon a
        /// message box is used instead.
        /// </summary>
        void JaldeLiaPublishAlertLocally(Dictionary<string, object> ticketResponse, List<AvailableTarget> online, string note)
        {
            var ticket = Obj(ticketResponse, "ticket") as Dictionary<string, object> ?? new Dictionary<string, object>();
            long ticketId = LongValue(ticket, "id");
            string ticketNo = Get(ticket, "ticket_no");
            string pc = Get(ticket, "pc_id").Trim();
            KnownDevice device = pc.Length == 0 ? null : FindKnownDevice(pc);
            if (device != null && ticketId > 0 && device.OpenTicketId != ticketId)
            {
                device.OpenTicketId = ticketId;
                SaveKnownDevices();
                RefreshModernDeviceCards();
            }
            bool pcOnline = pc.Length > 0 && (online ?? new List<AvailableTarget>()).Any(t => String.Equals(t.Session, pc, StringComparison.OrdinalIgnoreCase));
            string company = Get(ticket, "company_name");
            string title = "JALDELIA-Ticket " + (ticketNo.Length == 0 ? "#" + ticketId : ticketNo);
            string text = (company.Length == 0 ? "" : company + "\r\n")
                + (pc.Length == 0 ? "" : "PC " + (device != null && !String.IsNullOrWhiteSpace(device.Name) ? device.Name + " · " : "") + pc + (pcOnline ? " · online" : " · offline") + "\r\n")
                + Get(ticket, "subject")
                + (String.IsNullOrWhiteSpace(note) ? "" : "\r\n" + note);
            jaldeLiaNotificationTicketId = ticketId;
            if (jaldeLiaNotificationIcon == null)
            {
                ShowModernMessage(title, text, false);
                return;
            }
            // The balloon shows for 15000 ms. When the built text is empty, a click hint replaces
            // it.
            jaldeLiaNotificationIcon.ShowBalloonTip(15000, title, text.Trim().Length == 0 ? "Zum Öffnen des Tickets hier klicken." : text, ToolTipIcon.Info);
        }

        #endregion

        /// <summary>
        /// Connect flow. Link validity is checked first, then the link is resolved into session and
        /// PIN. Host mode requires the target to be in the list, and a mismatched id leads to a
        /// restart. Manual password connections may be filled from the server. A final field check
        /// ends in ConnectWithPin.
        /// </summary>
        private async void connectButton_Click(object s, EventArgs e)
        {
            // Evaluated before ResolveRemoteAccessLinkAsync, because that call replaces the link
            // in the session field with its bare session id.
            bool remoteAccessLink = IsRemoteAccessLink(session.Text);
            string detail = RemoteAccessLinkSchedulingDetail(session.Text);
            // Both checks read the times back from the formatted detail text. Text without a
            // validity window gives an empty detail, so neither check blocks.
            if (RemoteAccessLinkScheduledBeforeDisplay(detail))
            {
                MessageBox.Show("Dieser Fernzugriff ist noch nicht freigegeben.\r\n\r\n" + detail, RemoteAccessLinkMessageTitle(detail), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (RemoteAccessLinkExpiredFromDisplay(detail))
            {
                MessageBox.Show("Dieser freigegebene Fernzugriff ist abgelaufen.\r\n\r\n" + detail, RemoteAccessLinkMessageTitle(detail), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await ResolveRemoteAccessLinkAsync();
            // Without a link and with an empty PIN, the selected list entry supplies the session
            // id.
            if (!remoteAccessLink && String.IsNullOrWhiteSpace(pin.Text) && availableTargets != null && availableTargets.SelectedItem is AvailableTarget selected)
                session.Text = selected.Session;
            // An empty PIN on a client marks a manual password connection. The device key comes
            // from the last resolved link, since the field no longer holds a link here.
            if (!isHost && pin.Text.Trim().Length == 0)
                ApplyManualPasswordConnection(DeviceIdentifierFromConnect(session.Text), pin.Text.Trim());
            bool directHost = !supportMode && isHost;
            AvailableTarget directTarget = null;
            if (directHost)
            {
                // In host mode the text must match a listed target. On failure the message is
                // shown and the click ends.
                if (!TryParseDirectTargetEndpoint(session.Text, out directTarget, "Bitte die normale Sitzungsnummer oder die PC-, IPv4- oder IPv6-Adresse des freigegebenen Zielcomputers eintragen."))
                    return;
            }
            if (supportMode || !directHost)
                EnsureAvailableTargets();
            // If the typed text matched by computer name or display name rather than by session
            // id, the program restarts with --connect set to that target's session.
            if (!supportMode && directHost && directTarget.Session != session.Text.Trim().ToUpperInvariant())
            {
                session.Text = directTarget.Session;
                MainForm.Restart(new[] { "--connect=" + directTarget.Session, "--nocache", "--silent" }, false);
                return;
            }
            // Asks the server for a ticket for this target. If one is found and its pc and PIN
            // fill the fields, the handler ends without connecting. Any error is ignored and the
            // flow continues.
            if (directHost && manualPasswordConnection && JaldeLiaApiConfigured())
            {
                try
                {
                    var context = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "client-context", new Dictionary<string, object> { { "session_id", directTarget.Session } }));
                    if (Truthy(Obj(context, "found")))
                    {
                        var ticket = Obj(context, "ticket") as Dictionary<string, object>;
                        if (JaldeLiaFillTicketRemote(ticket))
                        {
                            manualPasswordConnection = false;
                            return;
                        }
                    }
                }
                catch { }
            }
            // Shows whether a device key was detected. A known device with that session gets its
            // plan applied, which may also fill the PIN.
            if (directHost && manualPasswordConnection)
            {
                string detected = DeviceIdentifierFromConnect(session.Text);
                ShowModernMessage("Kennwortgeschützter Zugang", detected.Length > 0 ? "Schlüsselkennung " + detected + " aus Startadresse erkannt." : "Kein abweichendes oder bestätigtes Gerät erkannt.", false);
                KnownDevice manualDevice = FindKnownDevice(session.Text.Trim());
                if (manualDevice != null)
                {
                    ApplyRemoteLaunchPlan(manualDevice);
                    manualPasswordConnection = false;
                }
            }
            manualPasswordConnection = false;
            // A client collapses its settings first. Both fields are required. Clients also pass
            // TryValidateSessionCredentials before ConnectWithPin, while host mode connects
            // without that check.
            if (!supportMode || start.Visible)
            {
                if (!isHost) SetConfigCollapsed(true);
                if (String.IsNullOrWhiteSpace(session.Text) || String.IsNullOrWhiteSpace(pin.Text))
                    MessageBox.Show("Bitte eine PC-ID, IP-Adresse oder Sitzungs-ID sowie das PIN-Passwort eintragen.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (!isHost && !TryValidateSessionCredentials(session.Text, pin.Text, "Start des Fernwartungsclients"))
                    return;
                else ConnectWithPin(session.Text, pin.Text);
            }
            else
            {
                if (!supportMode)
                    MessageBox.Show("Es wartet derzeit kein freigegebener Technikercomputer.\r\n\r\nBitte warten, bis ein Technikercomputer als Für den Aufbau bereit angezeigt wird.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    await StartAsync();
            }
        }

        /// <summary>
        /// Upper-cased key from the last resolved access link. ResolveRemoteAccessLinkAsync resets
        /// it when the session text is not a link.
        /// </summary>
        private string remoteAccessDeviceIdentifier = "";
        /// <summary>
        /// Minute precision. The link window is displayed in this format and parsed back from it.
        /// </summary>
        private const string RemoteAccessLinkTimeFormat = "dd.MM.yyyy HH:mm";

        // Freigegebene Fernzugriffe kommen als HTTPS-Startadresse mit session, pin, key (Schlüsselkennung) und optional valid_from / valid_until.
        static string RemoteAccessLinkValue(string text, string name)
        {
            Uri uri;
            // Text that is not an absolute URI, or a missing parameter, yields "".
            // ParseQueryString returns URL-decoded values.
            if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out uri)) return "";
            return (System.Web.HttpUtility.ParseQueryString(uri.Query)[name] ?? "").Trim();
        }

        static bool IsRemoteAccessLink(string text)
        {
            Uri uri;
            return Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out uri)
                && String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && RemoteAccessLinkValue(text, "session").Length > 0;
        }

        /// <summary>
        /// Builds the text shown to the user from valid_from and valid_until. Both are read as UTC
        /// and converted to local time. A missing or unparsable bound is left out. When both fail
        /// the result is "", and with both present it reads "Freigegeben ab … bis … (Ortszeit)."
        /// </summary>
        static string RemoteAccessLinkSchedulingDetail(string text)
        {
            if (!IsRemoteAccessLink(text)) return "";
            DateTime from, until;
            bool hasFrom = DateTime.TryParse(RemoteAccessLinkValue(text, "valid_from"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out from);
            bool hasUntil = DateTime.TryParse(RemoteAccessLinkValue(text, "valid_until"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out until);
            if (!hasFrom && !hasUntil) return "";
            return "Freigegeben"
                + (hasFrom ? " ab " + from.ToLocalTime().ToString(RemoteAccessLinkTimeFormat, CultureInfo.InvariantCulture) : "")
                + (hasUntil ? " bis " + until.ToLocalTime().ToString(RemoteAccessLinkTimeFormat, CultureInfo.InvariantCulture) : "")
                + " (Ortszeit).";
        }

        /// <summary>
        /// Reads a time back out of the detail text. It finds " ab " or " bis " and skips the
        /// marker plus both spaces: 4 characters for "ab", 5 for "bis". Then it parses the next 16
        /// characters as local time. A missing marker, too little text or a parse failure yields
        /// DateTime.MinValue.
        /// </summary>
        static DateTime RemoteAccessLinkDisplayTime(string detail, string marker)
        {
            string text = detail ?? "";
            int index = text.IndexOf(" " + marker + " ", StringComparison.Ordinal);
            if (index < 0 || index + marker.Length + 2 + RemoteAccessLinkTimeFormat.Length > text.Length) return DateTime.MinValue;
            DateTime value;
            return DateTime.TryParseExact(text.Substring(index + marker.Length + 2, RemoteAccessLinkTimeFormat.Length), RemoteAccessLinkTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value) ? value : DateTime.MinValue;
        }

        static bool RemoteAccessLinkScheduledBeforeDisplay(string detail)
        {
            DateTime from = RemoteAccessLinkDisplayTime(detail, "ab");
            // MinValue means no start bound. Because the parsed value has minute precision, access
            // opens at the start of the shown minute.
            return from != DateTime.MinValue && DateTime.Now < from;
        }

        static bool RemoteAccessLinkExpiredFromDisplay(string detail)
        {
            DateTime until = RemoteAccessLinkDisplayTime(detail, "bis");
            // Seconds are lost when the time is formatted, so a link expires at the end of the
            // shown minute, not at the exact bound.
            return until != DateTime.MinValue && DateTime.Now > until;
        }

        /// <summary>
        /// Checks in the same order as the connect handler, so the title matches the message shown
        /// there.
        /// </summary>
        static string RemoteAccessLinkMessageTitle(string detail)
        {
            if (RemoteAccessLinkScheduledBeforeDisplay(detail)) return "Fernzugriff noch nicht freigegeben";
            if (RemoteAccessLinkExpiredFromDisplay(detail)) return "Fernzugriff abgelaufen";
            return "Freigegebener Fernzugriff";
        }

        /// <summary>
        /// Runs synchronously and returns an already finished task. For a link it replaces the
        /// session field with the upper-cased session id. It takes the PIN only when the link
        /// carries one, and remembers the upper-cased key.
        /// </summary>
        Task ResolveRemoteAccessLinkAsync()
        {
            string link = session.Text.Trim();
            if (!IsRemoteAccessLink(link))
            {
                remoteAccessDeviceIdentifier = "";
                return Task.FromResult(0);
            }
            remoteAccessDeviceIdentifier = RemoteAccessLinkValue(link, "key").ToUpperInvariant();
            session.Text = RemoteAccessLinkValue(link, "session").ToUpperInvariant();
            string linkPin = RemoteAccessLinkValue(link, "pin");
            if (linkPin.Length > 0) pin.Text = linkPin;
            return Task.FromResult(0);
        }

        /// <summary>
        /// A link in the text takes priority. Otherwise the key remembered from the last resolved
        /// link is returned, or "".
        /// </summary>
        string DeviceIdentifierFromConnect(string text)
        {
            if (IsRemoteAccessLink(text)) return RemoteAccessLinkValue(text, "key").ToUpperInvariant();
            return remoteAccessDeviceIdentifier ?? "";
        }

        /// <summary>
        /// Marks the next connect as password-based. Blank identifiers and empty PIN values leave
        /// the current ones unchanged.
        /// </summary>
        void ApplyManualPasswordConnection(string deviceIdentifier, string pinValue)
        {
            manualPasswordConnection = true;
            if (!String.IsNullOrWhiteSpace(deviceIdentifier)) remoteAccessDeviceIdentifier = deviceIdentifier.Trim().ToUpperInvariant();
            if (!String.IsNullOrEmpty(pinValue)) pin.Text = pinValue;
        }

        /// <summary>
        /// Returns the first listed target whose session equals the text, the normalized client id,
        /// the computer name or the display name, ignoring case. Empty text or no match shows the
        /// given message and returns false.
        /// </summary>
        bool TryParseDirectTargetEndpoint(string text, out AvailableTarget target, string errorMessage)
        {
            target = null;
            string value = (text ?? "").Trim();
            if (value.Length > 0)
            {
                foreach (object item in availableTargets.Items)
                {
                    AvailableTarget candidate = item as AvailableTarget;
                    if (candidate == null) continue;
                    if (String.Equals(candidate.Session, value, StringComparison.OrdinalIgnoreCase)
                        || String.Equals(candidate.Session, NormalizeClientId(value), StringComparison.OrdinalIgnoreCase)
                        || String.Equals(candidate.ComputerName, value, StringComparison.OrdinalIgnoreCase)
                        || String.Equals(candidate.Name, value, StringComparison.OrdinalIgnoreCase))
                    {
                        target = candidate;
                        return true;
                    }
                }
            }
            ShowModernMessage("Zielcomputer nicht gefunden", errorMessage, true);
            return false;
        }

        void EnsureAvailableTargets()
        {
            // Loads the target list only when it is empty and no connection exists. The load is
            // not awaited, so the list may still be empty right after this call.
            if (connected || availableTargets.Items.Count > 0) return;
            Task loading = RefreshAvailableTargetsAsync();
        }

        bool TryValidateSessionCredentials(string sessionValue, string pinValue, string context)
        {
            // Counts only the characters left after removing the "CT-" prefix and dashes. Example:
            // "CT-12-34" leaves "1234", whose 4 characters fail the minimum of 6.
            string id = NormalizeClientId(sessionValue).Replace("CT-", "").Replace("-", "");
            if (id.Length < 6)
            {
                ShowModernMessage(context, "Die PC-ID bzw. Sitzungs-ID ist unvollständig. Bitte die vollständige CT-ID eintragen.", true);
                return false;
            }
            // The PIN needs at least 4 characters after trimming. Each failure shows its own
            // message under the given context title.
            if ((pinValue ?? "").Trim().Length < 4)
            {
                ShowModernMessage(context, "Das PIN-Passwort ist zu kurz. Bitte das am Ziel-PC angezeigte Passwort eintragen.", true);
                return false;
            }
            return true;
        }

        private void copySessionButton_Click(object s, EventArgs e)
        {
            CopyValue(session.Text, "Sitzungscode");
        }

        private void copyPinButton_Click(object s, EventArgs e)
        {
            CopyValue(pin.Text, "PIN");
        }

        private void toggleConfigButton_Click(object s, EventArgs e)
        {
            // Passes the current visibility, so each click flips the argument given to
            // SetConfigCollapsed.
            SetConfigCollapsed(config.Visible);
        }

        private void availableTargets_SelectedIndexChanged(object s, EventArgs e)
        {
            // Choosing a listed target clears the manual password mode and copies the target's
            // session id into the field.
            AvailableTarget target = availableTargets.SelectedItem as AvailableTarget;
            if (target != null)
            {
                manualPasswordConnection = false;
                session.Text = target.Session;
            }
        }

        private void stopButton_Click(object s, EventArgs e)
        {
            StopSession("Sitzung wurde lokal beendet.");
        }

        private void topmost_CheckedChanged(object s, EventArgs e)
        {
            // Keeps the form above other windows while the checkbox is ticked.
            TopMost = topmost.Checked;
        }
    }
}
