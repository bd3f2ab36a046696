/*
 * Builds and runs the technician-side screen of the remote support form: a sidebar for navigation,
 * a header with a connect box and a server-status dot, and two pages (sharing this PC, and the
 * known-devices list) that share one content area. The header's connect button first looks for a
 * known device with the typed ID. Otherwise it checks the ID format and connects with a temporary
 * device record. Session callbacks (established, peer ready, last technician left, stopped) switch
 * the shell's visibility and the status indicator. In support mode they also reconnect, rotate the
 * password and keep a five-minute access lock, stored as a UTC deadline. Sharing this PC opens a
 * second, hidden RemoteForm that uses the technician's own ID and password.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Replaces the older panels with the modern shell, then shows the devices page with a red
        /// "checking" server state. Must run before any session callback, because those callbacks
        /// show, hide and bring the shell to the front.
        /// </summary>
        private void InitializeModernTechnicianUi()
        {
            // Loads known devices first, so they are in place when BuildModernDevicesPage
            // refreshes the device cards further down.
            LoadKnownDevices();
            // Hides the older panels so that only the modern shell is visible on top of the form.
            bannerPanel.Visible = false;
            config.Visible = false;
            screen.Visible = false;
            transferPanel.Visible = false;

            modernTechnicianShell.Dock = DockStyle.Fill;
            modernTechnicianShell.BackColor = ModernBackground;
            Panel sidebar = new Panel{ Dock = DockStyle.Left, Width = 220, BackColor = ModernSidebar, Padding = new Padding(14,18,14,14) };
            Panel logoPanel = new Panel{ Dock = DockStyle.Top, Height = 82, BackColor = ModernSidebar };
            PictureBox logo = new PictureBox{ Dock = DockStyle.Top, Height = 58, SizeMode = PictureBoxSizeMode.Zoom, BackColor = ModernSidebar, Image = fullLogo.Image };
            modernTechnicianBrandInfo.Dock = DockStyle.Bottom;
            modernTechnicianBrandInfo.Height = 18;
            modernTechnicianBrandInfo.TextAlign = ContentAlignment.MiddleCenter;
            modernTechnicianBrandInfo.Font = new Font("Segoe UI", 7.5f);
            modernTechnicianBrandInfo.ForeColor = Color.FromArgb(188, 201, 193);
            modernTechnicianBrandInfo.BackColor = ModernSidebar;
            logoPanel.Controls.Add(modernTechnicianBrandInfo); logoPanel.Controls.Add(logo);
            // Nav buttons are placed at absolute Top values, 48 pixels apart starting at 104, so
            // adding a button means moving every button below it.
            Button connectNav = ModernNavButton("Verbinden", "\uE8A7"); connectNav.Top = 104;
            Button devicesNav = ModernNavButton("Bekannte Geräte", "\uE8B7"); devicesNav.Top = 152;
            Button screenshotsNav = ModernNavButton("Screenshots", "\uE722"); screenshotsNav.Top = 200;
            Button videosNav = ModernNavButton("Videos", "\uE714"); videosNav.Top = 248;
            Button startScreenshotsNav = ModernNavButton("Start-Screenshots", "\uE91B"); startScreenshotsNav.Top = 296;
            Button connectionLogNav = ModernNavButton("Techniker-Log", "\uE9D9"); connectionLogNav.Top = 344;
            Button webNav = ModernNavButton("JALDELIA Web", ""); webNav.Top = 392;
            // Leading spaces in the text keep the label clear of the image, which is drawn at the
            // left.
            webNav.Image = supportLogo.Image; webNav.ImageAlign = ContentAlignment.MiddleLeft; webNav.Text = "      JALDELIA Web";
            // Settings is docked to the bottom edge, while the other nav buttons use fixed
            // positions.
            Button settingsNav = ModernNavButton("Einstellungen", "\uE713"); settingsNav.Dock = DockStyle.Bottom;
            technicianUpdateIndicator.Text = "⟳  Update prüfen";
            technicianUpdateIndicator.Dock = DockStyle.Bottom;
            technicianUpdateIndicator.Height = 40;
            technicianUpdateIndicator.FlatStyle = FlatStyle.Flat;
            technicianUpdateIndicator.FlatAppearance.BorderSize = 0;
            technicianUpdateIndicator.BackColor = Color.FromArgb(43,58,50);
            technicianUpdateIndicator.ForeColor = Color.White;
            technicianUpdateIndicator.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            technicianUpdateIndicator.TextAlign = ContentAlignment.MiddleLeft;
            technicianUpdateIndicator.Padding = new Padding(12,0,0,0);
            technicianUpdateIndicator.Cursor = Cursors.Hand;
            connectNav.Click += delegate { ShowModernTechnicianPage(true); };
            devicesNav.Click += delegate { ShowModernTechnicianPage(false); };
            screenshotsNav.Click += delegate { OpenTechnicianMediaFolder(Environment.SpecialFolder.MyPictures, false); };
            videosNav.Click += delegate { OpenTechnicianMediaFolder(Environment.SpecialFolder.MyVideos, false); };
            startScreenshotsNav.Click += delegate { OpenTechnicianMediaFolder(Environment.SpecialFolder.MyPictures, true); };
            connectionLogNav.Click += delegate { OpenTechnicianConnectionLog(); };
            webNav.Click += delegate { OpenJaldeLiaWeb(0); };
            settingsNav.Click += delegate { OpenTechnicianConnectionSettings(); };
            // The handler is async so the manual update check can run without blocking the UI
            // thread.
            technicianUpdateIndicator.Click += async delegate { await CheckForUpdatesManuallyAsync(false); };
            sidebar.Controls.Add(technicianUpdateIndicator);
            // Order matters for docked controls, because later-added controls claim their edge
            // first. The logo panel is added last, so it gets the top edge; the bottom-docked
            // update indicator and settings button share the bottom edge.
            sidebar.Controls.Add(settingsNav); sidebar.Controls.Add(webNav); sidebar.Controls.Add(connectionLogNav); sidebar.Controls.Add(startScreenshotsNav); sidebar.Controls.Add(videosNav); sidebar.Controls.Add(screenshotsNav); sidebar.Controls.Add(devicesNav); sidebar.Controls.Add(connectNav); sidebar.Controls.Add(logoPanel);

            modernContent.Dock = DockStyle.Fill;
            modernContent.Padding = new Padding(34,26,34,26);
            modernContent.BackColor = ModernBackground;

            Panel header = new Panel{ Dock=DockStyle.Top, Height=52, BackColor=ModernBackground };
            // The title label starts empty and 18 pixels wide. It carries a Name, so it can be
            // found by name.
            Label title = new Label{ Name="ModernPageTitle", Text="", Dock=DockStyle.Left, Width=18, Font=new Font("Segoe UI", 18, FontStyle.Bold), ForeColor=ModernDark };
            FlowLayoutPanel status = new FlowLayoutPanel{ Dock=DockStyle.Right, Width=175, FlowDirection=FlowDirection.LeftToRight, WrapContents=false, Padding=new Padding(0,7,0,0), BackColor=ModernBackground };
            modernTechnicianServerDot.Text="●"; modernTechnicianServerDot.AutoSize=true; modernTechnicianServerDot.Font=new Font("Segoe UI",12); modernTechnicianServerDot.ForeColor=ModernRed; modernTechnicianServerDot.Margin=new Padding(0,0,5,0);
            modernTechnicianServerText.Text="JALDELIA Server"; modernTechnicianServerText.AutoSize=true; modernTechnicianServerText.Font=new Font("Segoe UI",9,FontStyle.Bold); modernTechnicianServerText.ForeColor=ModernDark; modernTechnicianServerText.Margin=new Padding(0,3,0,0);
            FlowLayoutPanel connectBox = new FlowLayoutPanel{ Dock=DockStyle.Fill, FlowDirection=FlowDirection.LeftToRight, WrapContents=false, Padding=new Padding(8,2,0,0), BackColor=ModernBackground };
            // The ID box starts with the "CT-" prefix and forces upper case. Each edit goes
            // through FormatModernClientId, which may rewrite the text.
            modernConnectId.Width=135; modernConnectId.Font=new Font("Segoe UI",10); modernConnectId.Text="CT-"; modernConnectId.CharacterCasing=CharacterCasing.Upper;
            modernConnectId.TextChanged += delegate { FormatModernClientId(modernConnectId); };
            modernQuickPassword.Width=100; modernQuickPassword.Font=new Font("Segoe UI",10); modernQuickPassword.UseSystemPasswordChar=true;
            // The header button connects to whatever is typed in the ID and password boxes.
            Button go = ModernPrimaryButton("Verbinden", 0,0,85); go.Click += async delegate { await ConnectModernFromHeader(); };
            StyleExistingButton(technicianUpdateAll, "Alle Clients updaten", 145, Color.White, ModernDark);
            technicianUpdateAll.Click += async delegate { await UpdateAllTechnicianDevicesAsync(); };
            connectBox.Controls.Add(modernConnectId); connectBox.Controls.Add(modernQuickPassword); connectBox.Controls.Add(go); connectBox.Controls.Add(technicianUpdateAll);
            status.Controls.Add(modernTechnicianServerDot); status.Controls.Add(modernTechnicianServerText);
            header.Controls.Add(connectBox); header.Controls.Add(status); header.Controls.Add(title);
            BuildModernConnectPage(); BuildModernDevicesPage();
            // The two Fill pages are added before the header, so the header keeps the top strip
            // and the pages take the rest. Both pages overlap in the same area, and
            // ShowModernTechnicianPage(true) or (false) chooses between connect and devices, as
            // the nav handlers show.
            modernContent.Controls.Add(modernDevicesPage); modernContent.Controls.Add(modernConnectPage); modernContent.Controls.Add(header);

            modernTechnicianShell.Controls.Add(modernContent); modernTechnicianShell.Controls.Add(sidebar); Controls.Add(modernTechnicianShell);
            // Brings the shell in front of the hidden older controls, then starts on the devices
            // page.
            modernTechnicianShell.BringToFront();
            ShowModernTechnicianPage(false);
            SetModernServerState(false, "Serverstatus wird geprüft …");
            RefreshLocalUpdateIndicators();
        }
        /// <summary>
        /// Fills the connect page with one card showing this PC's own ID and password, plus the
        /// share toggle.
        /// </summary>
        private void BuildModernConnectPage()
        {
            modernConnectPage.Dock=DockStyle.Fill; modernConnectPage.Padding=new Padding(0,22,0,0); modernConnectPage.BackColor=ModernBackground;
            Panel access = ModernCard(); access.Dock=DockStyle.Top; access.Height=220; access.Padding=new Padding(26);
            Label title = new Label{ Text="Zugriff auf diesen Techniker-PC", Dock=DockStyle.Top, Height=31, Font=new Font("Segoe UI",12,FontStyle.Bold), ForeColor=ModernDark };
            Label note = new Label{ Text="Nur verwenden, wenn ein anderer Techniker auf diesen PC zugreifen soll.", Dock=DockStyle.Top, Height=46, Font=new Font("Segoe UI",9), ForeColor=ModernMuted };
            // The ID and password labels copy their values once, at build time, so later changes
            // to these fields do not show here.
            Label id = new Label{ Text=technicianDeviceId, Location=new Point(130,104), Size=new Size(290,24), Font=new Font("Segoe UI",11), ForeColor=ModernDark };
            Label pw = new Label{ Text=technicianAccessPassword, Location=new Point(130,140), Size=new Size(290,24), Font=new Font("Segoe UI",11), ForeColor=ModernDark };
            // Kept in a field so SetTechnicianShareButton can restyle it; that method does nothing
            // while the field is still null.
            modernShareButton = ModernPrimaryButton("PC freigeben", 455, 130, 140);
            modernShareButton.Click += delegate { ToggleTechnicianShare(); };
            access.Controls.Add(new Label{ Text="Eigene ID", Location=new Point(26,106), Size=new Size(92,22), ForeColor=ModernMuted });
            access.Controls.Add(new Label{ Text="Passwort", Location=new Point(26,142), Size=new Size(92,22), ForeColor=ModernMuted });
            access.Controls.Add(modernShareButton); access.Controls.Add(id); access.Controls.Add(pw); access.Controls.Add(note); access.Controls.Add(title);
            modernConnectPage.Controls.Add(access);
        }
        /// <summary>
        /// Toggles sharing. If a share host exists, it is closed, any exception from Close is
        /// ignored, and the button is reset. Otherwise a new RemoteForm is created, handed this
        /// form's relay address and own credentials, and tracked in technicianShareHost.
        /// </summary>
        private void ToggleTechnicianShare()
        {
            if (technicianShareHost != null) {
                try { technicianShareHost.Close(); } catch {}
                technicianShareHost = null;
                SetTechnicianShareButton(false);
                return;
            }
            RemoteForm host = new RemoteForm(true, true);
            host.relay.Text = relay.Text.Trim();
            host.ConfigureTransientTechnicianShare(technicianDeviceId, technicianAccessPassword);
            // When the host closes on its own, this handler clears the field and marshals the
            // button reset back to this form with BeginInvoke. The reset is skipped once this form
            // is disposed.
            host.FormClosed += delegate { technicianShareHost = null; if (!IsDisposed) BeginInvoke(new Action(() => SetTechnicianShareButton(false))); };
            technicianShareHost = host;
            // Show(this) makes the host owned by this form and creates its window; Hide keeps it
            // out of sight right away.
            host.Show(this);
            host.Hide();
            SetTechnicianShareButton(true);
        }
        /// <summary>
        /// Runs on the hidden share instance. It turns that instance into a support host that uses
        /// the given ID and password with the unattended and tailscale flags off. It is made nearly
        /// invisible (opacity 0.01, no taskbar entry), and SaveSettings is then called on it.
        /// </summary>
        private void ConfigureTransientTechnicianShare(string id, string password)
        {
            supportDeviceId = id; supportAccessPassword = password; unattendedEnabled = false; tailscaleEnabled = false; supportDeviceIdBox.Text = id; supportPasswordBox.Text = password;
            modernSupportId.Text = id; modernSupportPassword.Text = password; ShowInTaskbar=false; Opacity=0.01; SaveSettings();
        }
        /// <summary>
        /// Shows the share state: red "end sharing" while active, green "share PC" otherwise.
        /// </summary>
        private void SetTechnicianShareButton(bool active)
        {
            if (modernShareButton == null) return;
            modernShareButton.Text = active ? "Freigabe beenden" : "PC freigeben";
            modernShareButton.BackColor = active ? ModernRed : ModernGreen;
            modernShareButton.ForeColor = active ? Color.White : ModernDark;
        }
        /// <summary>
        /// Sets up a top-down, non-wrapping, scrolling list of device cards with a search box above
        /// it. Resizing recomputes row widths, and each search keystroke rebuilds the cards.
        /// </summary>
        private void BuildModernDevicesPage()
        {
            modernDevicesPage.Dock=DockStyle.Fill; modernDevicesPage.Padding=new Padding(0,22,0,0); modernDevicesPage.BackColor=ModernBackground;
            modernDeviceCards.Dock=DockStyle.Fill; modernDeviceCards.FlowDirection=FlowDirection.TopDown; modernDeviceCards.WrapContents=false; modernDeviceCards.AutoScroll=true; modernDeviceCards.BackColor=ModernBackground;
            modernDeviceCards.SizeChanged += delegate { ResizeModernDeviceRows(); };
            modernDeviceSearch.Dock=DockStyle.Top; modernDeviceSearch.Height=30; modernDeviceSearch.Font=new Font("Segoe UI",10); modernDeviceSearch.TextChanged += delegate { RefreshModernDeviceCards(); };
            // The cards are added before the search box, so the top-docked search box keeps its
            // strip and the list fills the rest.
            modernDevicesPage.Controls.Add(modernDeviceCards); modernDevicesPage.Controls.Add(modernDeviceSearch); RefreshModernDeviceCards();
        }
        /// <summary>
        /// Compares the trimmed, upper-cased ID with known device IDs, ignoring case, and uses the
        /// first match with its stored data. A known match skips ValidateTechnicianId and ignores
        /// the typed password.
        /// </summary>
        private async Task ConnectModernFromHeader()
        {
            string id = Clean(modernConnectId.Text).ToUpperInvariant();
            List<KnownDevice> matching = knownDevices.Where(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matching.Count > 0) { await ConnectKnownDevice(matching[0]); return; }
            await ConnectModernById();
        }
        /// <summary>
        /// Connects to an ID that is not in the known list. An empty ID warns and focuses the box.
        /// An invalid ID returns early, because ValidateTechnicianId has already warned. The quick
        /// password is trimmed and passed on with a placeholder computer name.
        /// </summary>
        private async Task ConnectModernById()
        {
            string id = Clean(modernConnectId.Text).ToUpperInvariant();
            if (id.Length == 0) { WarnModern("Fehlende Eingabe", "Bitte geben Sie zuerst die ID des Clients ein.", modernConnectId); return; }
            if (!ValidateTechnicianId(id)) return;
            await ConnectKnownDevice(new KnownDevice{ Id=id, ComputerName="Manuell eingegebener Client", Password=Clean(modernQuickPassword.Text) });
        }
        /// <summary>
        /// Turns null into an empty string, so callers can use Length and ToUpperInvariant without
        /// null checks.
        /// </summary>
        private static string Clean(string value)
        {
            return (value ?? "").Trim();
        }
        private void WarnModern(string title, string text, Control focus = null)
        {
            ShowModernMessage(title, text, true);
            if (focus != null && !focus.IsDisposed) focus.Focus();
        }
        /// <summary>
        /// The pattern is case-sensitive, and both callers upper-case the ID first. Example:
        /// "CT-12A-B34" and "CT-123-456-789" pass, while "CT-123-45" or a bare "CT-" fails with a
        /// warning and returns false.
        /// </summary>
        private bool ValidateTechnicianId(string id)
        {
            // Client-IDs haben die Form CT-XXX-XXX oder CT-XXX-XXX-XXX (siehe NormalizeClientId).
            if (System.Text.RegularExpressions.Regex.IsMatch(id ?? "", "^CT-[A-Z0-9]{3}-[A-Z0-9]{3}(-[A-Z0-9]{3})?$")) return true;
            WarnModern("Ungültige ID", "Die ID „" + id + "“ ist unvollständig. Bitte die ID des Clients vollständig eingeben, z. B. CT-123-456-789.", modernConnectId);
            return false;
        }
        /// <summary>
        /// Looks up the normalized ID among the known devices and falls back to pendingKnownDevice
        /// when there is no match. Returns false when neither exists.
        /// </summary>
        private bool IsAutoRecordingTarget(string id)
        {
            KnownDevice device = FindKnownDevice(Clean(id).ToUpperInvariant()) ?? pendingKnownDevice;
            return device != null && device.AutoRecording;
        }
        /// <summary>
        /// Contains no await, so it runs synchronously. It shows the shell again, sets a red
        /// status, re-enables and focuses the session box, and warns with a default text when
        /// message is null.
        /// </summary>
        private async Task HandleModernConnectionFailure(string message)
        {
            SetModernTechnicianSessionState(false); SetModernServerState(false, "Verbindung nicht möglich"); session.Enabled=true; session.Focus();
            WarnModern("Verbindung nicht möglich", message ?? "Der Client konnte nicht erreicht werden.");
        }
        /// <summary>
        /// The auto-recording flag is read from the session ID before the shell is hidden, and only
        /// on the technician side. Settings are saved before the relay hook is awaited. A priority
        /// frame is queued only while the capture timer is running.
        /// </summary>
        private async Task OnModernConnectionEstablished()
        {
            pendingModernAutoRecording = !isHost && IsAutoRecordingTarget(session.Text);
            SetModernTechnicianSessionState(true);
            SetUi(true, status.Text);
            SaveSettings();
            await OnModernRelayConnected();
            if (!isHost) UpdateTechnicianTargetCaption();
            if (captureTimer.Enabled) QueuePriorityFrame();
        }
        /// <summary>
        /// Marks that a peer was present. The technician side starts its log, session clock and
        /// integration. The host side starts capture once.
        /// </summary>
        private void OnModernPeerReady()
        {
            modernPeerWasPresent=true;
            if (!isHost) { StartTechnicianConnectionLog(); StartTechnicianSessionClock(); StartJaldeLiaSessionIntegration(); }
            if (isHost && !captureTimer.Enabled) captureTimer.Start();
            if (supportMode) {
                // In support mode the window comes back from the tray for the first peer, or
                // whenever the tray is not used. After that the flag stops later peers from
                // reopening it while the tray is used.
                if (!supportPeerWindowShown || !ShouldUseSupportTray()) ShowSupportFromTray();
                supportPeerWindowShown = true;
                modernSupportSessionState.Text="● Fernwartung aktiv"; modernSupportSessionState.ForeColor=Color.FromArgb(45,145,49); supportEnd.Text="Sitzung beenden";
            }
        }
        /// <summary>
        /// Drops host status, stops capture and resets the UI to "no connection". In support mode
        /// it retries StartSession every five seconds until connected or the form is disposed, and
        /// checks connected again after each delay so it does not start twice. It then reports the
        /// server as connected.
        /// </summary>
        private async Task HandleLastTechnicianLeft()
        {
            isHost=false; captureTimer.Stop(); SetUi(false, "Keine Verbindung"); SetModernTechnicianSessionState(false); SetModernServerState(false, "JALDELIA Server getrennt"); StopSession("Keine Verbindung"); status.Text="Keine Verbindung";
            if (supportMode) {
                modernPeerWasPresent=false; supportEnd.Text="Fernwartung beenden"; modernSupportSessionState.Text="Serververbindung wird neu aufgebaut …"; modernSupportSessionState.ForeColor=ModernMuted; HideSupportInTray();
                while(!IsDisposed && !connected) { await Task.Delay(5000); if (!connected) await StartSession(); }
                SetModernServerState(true, "JALDELIA Server verbunden"); modernSupportSessionState.Text="Fernwartung ist bereit. Die ID und das Passwort entsprechen Ihren AnyDesk-Einstellungen."; modernSupportSessionState.ForeColor=ModernGreen;
            }
        }
        /// <summary>
        /// Handles the end of a session. On the technician side it clears pending auto-recording,
        /// start-screenshot and share flags and shows the shell again. In support mode it may
        /// rotate the password and then schedules one reconnect.
        /// </summary>
        private void OnModernSessionStopped(string message)
        {
            SetModernServerState(false, "JALDELIA Server getrennt");
            if (isHost) hostTelemetryTimer.Stop();
            if (!supportMode) {
                pendingModernAutoRecording=false; automaticStartScreenshotPending=false; automaticStartScreenshotSaving=false; technicianShareMode=false;
                modernTechnicianShell.Visible=true; modernTechnicianShell.BringToFront();
                return;
            }
            // Rotation is one-shot: the flag is cleared first, and a fixed password is never
            // replaced.
            if (rotateSupportPasswordOnStop) {
                rotateSupportPasswordOnStop=false;
                if (!supportPasswordFixed) {
                    supportAccessPassword = GenerateComplexPassword(); supportPasswordBox.Text = supportAccessPassword; modernSupportPassword.Text = supportAccessPassword; SaveSettings();
                }
            }
            modernPeerWasPresent=false; supportEnd.Text="Fernwartung beenden";
            // The status text depends on the lock. While the five-minute lock is active it says
            // new sessions are blocked; otherwise it says the server connection is being rebuilt.
            modernSupportSessionState.Text = IsSupportUserAccessLocked() ? "Neue Fernwartungen sind für 5 Minuten gesperrt." : "Serververbindung wird neu aufgebaut …";
            modernSupportSessionState.ForeColor=ModernMuted;
            // supportReconnectScheduled is set before BeginInvoke, so repeated stop events queue
            // only one RestartSupportSessionAfterDelay. Nothing is queued while the program is
            // closing or a failure is being handled.
            if (!modernProgramClosing && !supportReconnectScheduled && !supportFailureHandling) {
                if (ShouldUseSupportTray()) HideSupportInTray();
                supportReconnectScheduled = true;
                BeginInvoke(new Action(RestartSupportSessionAfterDelay));
            }
        }
        /// <summary>
        /// Sets the lock deadline five minutes ahead in UTC. The lock is sent to the peer only
        /// while connected as host.
        /// </summary>
        private void StartSupportUserAccessLock()
        {
            supportUserEndedAccessLockUntilUtc = DateTime.UtcNow.AddMinutes(5);
            ShowSupportActivity("Fernwartung wurde beendet. Neue Techniker-Verbindungen sind für fünf Minuten gesperrt.");
            if (connected && isHost) SendRemoteAccessLock();
        }
        private void ClearSupportUserAccessLock()
        {
            // DateTime.MinValue clears the lock, because the current UTC time is always later.
            supportUserEndedAccessLockUntilUtc = DateTime.MinValue;
            if (connected && isHost) SendRemoteAccessLock();
        }
        private bool IsSupportUserAccessLocked()
        {
            return supportUserEndedAccessLockUntilUtc > DateTime.UtcNow;
        }
        /// <summary>
        /// Returns the deadline in round-trip "o" format, or an empty string when the lock has
        /// expired or is not set.
        /// </summary>
        private string SupportUserAccessLockUntilUtc()
        {
            if (!IsSupportUserAccessLocked()) return "";
            return supportUserEndedAccessLockUntilUtc.ToString("o");
        }
        /// <summary>
        /// Offered after the user ends a session. "Allow again" clears the lock. "Keep locked"
        /// leaves the existing lock unchanged, as does closing the dialog with Esc through
        /// CancelButton.
        /// </summary>
        private void ShowSupportEndRecoveryDialog()
        {
            if (!supportMode || IsDisposed) return;
            using (Form dialog = ModernDialog("Fernwartung beendet", new Size(540, 244))) {
                dialog.Controls.Add(ModernDialogTitle("Fernwartung wurde beendet"));
                dialog.Controls.Add(new Label{ Text="Falls das Beenden versehentlich war, können Sie den Techniker sofort wieder zulassen. Andernfalls bleibt der Zugriff zum Schutz dieses PCs fünf Minuten gesperrt und wird danach automatisch wieder freigegeben.", Location=new Point(22,66), Size=new Size(496,68), ForeColor=ModernMuted });
                Button allow = ModernPrimaryButton("Techniker wieder zulassen", 22, 174, 212);
                Button keepLocked = ModernSecondaryButton("5 Minuten gesperrt lassen", 246, 174, 272);
                allow.Click += delegate { ClearSupportUserAccessLock(); dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                keepLocked.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                dialog.Controls.Add(allow); dialog.Controls.Add(keepLocked);
                dialog.AcceptButton = allow; dialog.CancelButton = keepLocked;
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Nothing is shown and no reply is sent outside support mode, for a blank connection ID,
        /// or after disposal.
        /// </summary>
        private void ShowSupportConnectionRequest(string connectionId, string technicianId, string technicianName, string companyName)
        {
            if (!supportMode || string.IsNullOrWhiteSpace(connectionId) || IsDisposed) return;
            // The display name uses the technician name, then the technician ID, then a generic
            // phrase.
            string displayName = string.IsNullOrWhiteSpace(technicianName) ? (string.IsNullOrWhiteSpace(technicianId) ? "Ein Techniker" : technicianId) : technicianName;
            using (Form dialog = ModernDialog("Techniker zulassen", new Size(540, 280))) {
                dialog.Controls.Add(ModernDialogTitle("Fernwartung zulassen?"));
                dialog.Controls.Add(new Label{ Text=displayName + (string.IsNullOrWhiteSpace(companyName) ? "" : " · " + companyName) + " möchte sich mit diesem Computer verbinden.", Location=new Point(22,66), Size=new Size(496,46), Font=new Font("Segoe UI",10,FontStyle.Bold), ForeColor=ModernDark });
                dialog.Controls.Add(new Label{ Text="Erst nach Ihrer Zustimmung werden Bild und Steuerung freigegeben. Sie können die Sitzung jederzeit wieder beenden.", Location=new Point(22,116), Size=new Size(496,42), ForeColor=ModernMuted });
                Button allow = ModernPrimaryButton("Zulassen", 22, 204, 142);
                Button reject = ModernSecondaryButton("Ablehnen · 5 Min. sperren", 176, 204, 214);
                Button close = ModernSecondaryButton("Schließen", 402, 204, 116);
                bool accepted = false, rejected = false;
                allow.Click += delegate { accepted = true; dialog.DialogResult = DialogResult.OK; dialog.Close(); };
                reject.Click += delegate { rejected = true; dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                close.Click += delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); };
                dialog.Controls.Add(allow); dialog.Controls.Add(reject); dialog.Controls.Add(close);
                dialog.AcceptButton = allow; dialog.CancelButton = close;
                dialog.ShowDialog(this);
                // ShowDialog blocks until a choice is made. Allow clears the lock, Reject starts
                // the five-minute lock, and Close or Esc does neither.
                if (accepted) ClearSupportUserAccessLock(); else if (rejected) StartSupportUserAccessLock();
                // An approval message is sent for every outcome, so Close sends accepted=false
                // without locking.
                SendJson(new Dictionary<string, object>{ { "type", "connection-approval" }, { "connectionId", connectionId }, { "accepted", accepted } });
            }
        }
        /// <summary>
        /// Support mode has no technician shell. When live, the shell is hidden so the session view
        /// shows; when not live, the shell is shown and brought to the front.
        /// </summary>
        private void SetModernTechnicianSessionState(bool live)
        {
            if (supportMode) return;
            modernTechnicianShell.Visible = !live;
            if (!live) modernTechnicianShell.BringToFront();
        }
        /// <summary>
        /// Picks the dot and label for the current mode. The label only shows connected or
        /// disconnected. textValue goes to the shared status field, and a blank value leaves it
        /// unchanged. Example: (false, "") turns the dot red but keeps the current status text.
        /// </summary>
        private void SetModernServerState(bool online, string textValue)
        {
            Label dot = supportMode ? modernSupportServerDot : modernTechnicianServerDot;
            Label label = supportMode ? modernSupportServerText : modernTechnicianServerText;
            dot.ForeColor = online ? Color.FromArgb(48,181,68) : ModernRed;
            label.Text = "JALDELIA Server · " + (online ? "verbunden" : "getrennt");
            if (!string.IsNullOrWhiteSpace(textValue)) status.Text = textValue;
        }
    }
}
