/*
 * Builds and runs the compact support window that the form shows in support mode, then handles
 * folding it to a strip, hiding it in the notification area, restoring it and closing it. Shared
 * flags decide each visibility step: supportMode, supportCollapsed, modernPeerWasPresent,
 * unattendedEnabled and the service-agent flags, combined through ShouldUseSupportTray and
 * IsServiceManagementClient. ConfigureSupportMode runs first; it creates the tray icon, and its
 * Shown handler later loads the credentials for the session user. UpdateSupportModeState turns
 * each connection state into status text and button availability. HandleRemoteFormClosing either
 * turns a user close into hiding, or stops the session and releases timers, the tray icon and the
 * secure desktop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan {
    public sealed partial class RemoteForm : Form {
/// <summary>
/// Hides the normal remote-control controls, including the passed hint control, and fills the
/// borderless form with supportPanel. Sets up the buttons and their handlers, the fold strip, the
/// tray icon and the deferred startup work in Shown.
/// </summary>
private void ConfigureSupportMode(Control hint) {
    Text = "JaldeLia Support v" + JaldeLiaVersion; FormBorderStyle=FormBorderStyle.None; MaximizeBox=false; MinimizeBox=false; MinimumSize=Size.Empty; MaximumSize=Size.Empty; Size=supportExpandedSize; TopMost=false;
    bannerPanel.Visible=false; config.Visible=false; screen.Visible=false; hint.Visible=false; transferPanel.Visible=false; BackColor=Color.FromArgb(27,34,30);
    supportPanel.Dock=DockStyle.Fill; supportPanel.Padding=new Padding(12,8,8,8); supportPanel.BackColor=Color.FromArgb(242,247,243);
    Panel logoPanel=new Panel{Dock=DockStyle.Top,Height=58,BackColor=Color.White,Padding=new Padding(8,3,8,3)};
    fullLogo.Dock=DockStyle.Fill; fullLogo.SizeMode=PictureBoxSizeMode.Zoom; fullLogo.BackColor=Color.White; logoPanel.Controls.Add(fullLogo);
    supportDeviceIdBox.Text=supportDeviceId; supportDeviceIdBox.ReadOnly=true; supportDeviceIdBox.Dock=DockStyle.Fill;
    supportPasswordBox.Text=supportAccessPassword; supportPasswordBox.ReadOnly=true; supportPasswordBox.Dock=DockStyle.Fill;
    copyDeviceId.Text="Kopieren"; copySupportPassword.Text="Kopieren"; renewSupportPassword.Text="Neu erzeugen";
    copyDeviceId.Dock=DockStyle.Fill; copySupportPassword.Dock=DockStyle.Fill; renewSupportPassword.Dock=DockStyle.Fill;
    // Four columns: a 72 px label, the text box taking the rest, a 70 px copy button and an 88 px
    // renew button. Only the password row uses the fourth column.
    TableLayoutPanel idPanel=new TableLayoutPanel{Dock=DockStyle.Top,Height=62,ColumnCount=4,RowCount=2,Padding=new Padding(2,4,2,2)};
    idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,72)); idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
    idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,70)); idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,88));
    idPanel.Controls.Add(new Label{Text="PC-ID",AutoSize=true,Anchor=AnchorStyles.Left},0,0); idPanel.Controls.Add(supportDeviceIdBox,1,0); idPanel.Controls.Add(copyDeviceId,2,0);
    idPanel.Controls.Add(new Label{Text="Passwort",AutoSize=true,Anchor=AnchorStyles.Left},0,1); idPanel.Controls.Add(supportPasswordBox,1,1); idPanel.Controls.Add(copySupportPassword,2,1); idPanel.Controls.Add(renewSupportPassword,3,1);
    supportState.Text="Support wird vorbereitet …"; supportState.Dock=DockStyle.Top; supportState.Height=26; supportState.Padding=new Padding(3,6,3,2); supportState.AutoEllipsis=true;
    transferStatus.Dock=DockStyle.Top; transferStatus.Height=24; transferStatus.Padding=new Padding(3,3,3,1); transferStatus.AutoEllipsis=true;
    transferProgress.Dock=DockStyle.Top; transferProgress.Height=12; transferProgress.Margin=new Padding(3);
    // WrapContents is false, so the buttons stay on one row, and any that don't fit the panel
    // width are cut off rather than moved to a second row.
    FlowLayoutPanel supportButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=38,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Padding=new Padding(0,4,0,0)};
    ConfigureSupportButton(supportEnd,"Fernwartung beenden",126,Color.FromArgb(172,42,42),Color.White);
    ConfigureSupportButton(supportRestart,"Neu",58,Color.FromArgb(94,199,47),Color.FromArgb(20,30,22));
    ConfigureSupportButton(supportFiles,"Datei",57,Color.White,Color.FromArgb(25,33,28));
    ConfigureSupportButton(supportFolder,"Ordner",60,Color.White,Color.FromArgb(25,33,28));
    ConfigureSupportButton(supportDownloads,"Downloads",76,Color.White,Color.FromArgb(25,33,28));
    ConfigureSupportButton(supportTankReference,"Ref. Säulen",88,Color.FromArgb(237,244,255),Color.FromArgb(25,63,110));
    ConfigureSupportButton(supportSettings,"⚙",39,Color.White,Color.FromArgb(25,33,28));
    supportSettings.Font=new Font("Segoe UI Symbol",11F);
    ConfigureSupportButton(supportLogs,"Logs",54,Color.White,Color.FromArgb(25,33,28));
    supportButtons.Controls.Add(supportEnd); supportButtons.Controls.Add(supportRestart); supportButtons.Controls.Add(supportFiles); supportButtons.Controls.Add(supportFolder); supportButtons.Controls.Add(supportDownloads); supportButtons.Controls.Add(supportTankReference); supportButtons.Controls.Add(supportSettings); supportButtons.Controls.Add(supportLogs);
    // Docked controls are laid out from the last added to the first. Adding logoPanel last
    // therefore puts it at the very top, with idPanel, supportState, transferStatus and
    // transferProgress stacked below it.
    supportPanel.Controls.Add(supportButtons); supportPanel.Controls.Add(transferProgress); supportPanel.Controls.Add(transferStatus); supportPanel.Controls.Add(supportState); supportPanel.Controls.Add(idPanel); supportPanel.Controls.Add(logoPanel);
    supportFold.Dock=DockStyle.Right; supportFold.Width=20; supportFold.Text="‹"; supportFold.FlatStyle=FlatStyle.Flat; supportFold.FlatAppearance.BorderSize=0; supportFold.BackColor=Color.FromArgb(145,31,31); supportFold.ForeColor=Color.White; supportFold.TabStop=false;
    // BringToFront keeps the narrow fold strip above the panel, so it stays clickable even when
    // the panel is hidden in collapsed mode.
    Controls.Add(supportPanel); Controls.Add(supportFold); supportFold.BringToFront();
    // In unattended mode the user must confirm, and the question differs by whether a technician
    // is connected. With a peer present, only the session ends: technician access is locked, the
    // password is marked for rotation, and a recovery dialog follows. Without a peer, the whole
    // program closes.
    supportEnd.Click += delegate {
        if(unattendedEnabled) {
            string ask = modernPeerWasPresent
                ? "Soll die aktive Fernwartung wirklich beendet werden?\r\n\r\nDer unbeaufsichtigte Client bleibt danach am JALDELIA-Server erreichbar."
                : "Soll JALDELIA Support wirklich beendet werden?\r\n\r\nDieser PC ist dann bis zum nächsten Programmstart oder der nächsten Windows-Anmeldung nicht erreichbar. Der Windows-Autostart bleibt aktiviert.";
            if(!ConfirmModern("Unbeaufsichtigten Zugriff beenden",ask,"Beenden")) return;
        }
        if(modernPeerWasPresent) {
            StartSupportUserAccessLock();
            rotateSupportPasswordOnStop=true;
            StopSession("Sitzung wurde am Ziel-PC beendet. Neue Techniker-Verbindungen sind für fünf Minuten gesperrt.");
            // BeginInvoke defers the dialog until this click handler and StopSession have
            // returned.
            BeginInvoke(new Action(ShowSupportEndRecoveryDialog));
        } else {
            // Setting the flag before Close stops HandleRemoteFormClosing from turning this close
            // into hiding in the tray.
            modernProgramClosing=true;
            Close();
        }
    };
    supportRestart.Click += async delegate{await RestartSupportSession();};
    supportFiles.Click += async delegate{await SelectFilesAndSend();};
    supportFolder.Click += async delegate{await SelectFolderAndSend();};
    supportDownloads.Click += delegate{OpenTransferFolder();};
    supportTankReference.Click+=async delegate{await StartTankPlaceReferenceSetup();};
    supportSettings.Click+=delegate{OpenSupportRelaySettings();};
    supportLogs.Click += delegate{OpenSupportConnectionLog();};
    copyDeviceId.Click += delegate{CopyValue(supportDeviceId,"PC-ID");};
    copySupportPassword.Click += delegate{CopyValue(supportAccessPassword,"Support-Passwort");};
    renewSupportPassword.Click += async delegate{await RenewSupportPassword();};
    // The fold strip toggles: collapsed expands; with a peer it collapses to the blinking strip;
    // otherwise it goes to the tray when tray mode applies, else it collapses. The blink timer
    // flips the colour every 450 ms, so one full red and dark-red cycle takes 900 ms.
    supportFold.Click += delegate { if(supportCollapsed) SetSupportCollapsed(false); else if(modernPeerWasPresent) SetSupportCollapsed(true); else if(ShouldUseSupportTray()) HideSupportInTray(); else SetSupportCollapsed(true); }; supportBlink.Interval=450; supportBlink.Tick += delegate { supportBlinkState = !supportBlinkState; supportFold.BackColor = supportBlinkState ? Color.Red : Color.FromArgb(105,20,20); };
    SetupSupportTrayIcon();
    // This runs after the form is first shown. A service agent that has no session user first runs
    // credential maintenance with the saved ID and password. Exceptions end up in the status line
    // and the connection log instead of escaping the async handler.
    Shown += async delegate {
        try {
            if((serviceSystemAgent || serviceUserAgent) && string.IsNullOrWhiteSpace(serviceSessionUser)) {
                JaldeLiaSettings current = JaldeLiaSettings.Load();
                JaldeLiaServiceManagement.EnsureCredentialMaintenance(JaldeLiaServiceManagement.CurrentNames(), current.SupportDeviceId, current.SupportAccessPassword);
            }
            SetupSupportModeForSessionUser(serviceSessionUser); ApplySupportCredentialUpdate();
            // The target refresh timer runs only when the service is installed and this process is
            // not the system agent itself.
            if(JaldeLiaServiceManagement.IsInstalled() && !serviceSystemAgent) targetRefreshTimer.Enabled=true;
            UpdateSupportModeState(false,"Support-Stufe 2 empfangsbereit. Torsteuerung/Bondruck folgen nach Testfreigabe.");
            // The update notice is queued with BeginInvoke so the Shown handler finishes before
            // any dialog or balloon appears.
            string notice=JaldeLiaUpdate.StartupNotice();if(!string.IsNullOrWhiteSpace(notice))BeginInvoke(new Action(delegate{ShowModernUpdateNotice(notice);}));
        } catch(Exception ex) { UpdateSupportModeState(false,"Supportstart nicht verfügbar: "+ex.Message); WriteConnectionLog("Support-Startfehler: "+ex.Message);}
    };
    // This initial status is what shows until the Shown handler replaces it.
    UpdateSupportModeState(false,"Bereit zum Aufbau der Support-Sitzung.");
}
/// <summary>
/// Looks for a case-insensitive exact match among all arguments, including the executable path at
/// index 0.
/// </summary>
private bool HasCommandLineArgument(string value) { foreach(string argument in Environment.GetCommandLineArgs()) if(string.Equals(argument,value,StringComparison.OrdinalIgnoreCase)) return true; return false; }
/// <summary>
/// Returns the UTF-8 text of the Base64 that follows the prefix in the first matching argument. For
/// example, prefix "--x=" with argument "--x=QUJD" gives "ABC". No match or a decoding failure
/// gives "".
/// </summary>
private static string DecodeCommandLineValue(string prefix) { try { foreach(string argument in Environment.GetCommandLineArgs()) if(argument.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) return Encoding.UTF8.GetString(Convert.FromBase64String(argument.Substring(prefix.Length))); } catch { } return ""; }
private string CurrentSupportUserName() { if(!String.IsNullOrWhiteSpace(serviceSessionUser)) return serviceSessionUser; try { return Environment.UserDomainName+"\\"+Environment.UserName; } catch { return Environment.UserName; } }
/// <summary>
/// The user is restricted when running as the user agent, or inside a terminal session without
/// administrator rights.
/// </summary>
private bool IsRestrictedTerminalUser() { return serviceUserAgent || (SystemInformation.TerminalServerSession && !JaldeLiaServiceManagement.IsAdministrator()); }
/// <summary>
/// Tray mode needs support mode and the tray setting, plus one of these: an agent flag, unattended
/// access, or one of the three startup switches.
/// </summary>
private bool ShouldUseSupportTray() { return supportMode && supportTrayEnabled && (serviceSystemAgent || serviceUserAgent || unattendedEnabled || HasCommandLineArgument("--tray") || HasCommandLineArgument("--autostart") || HasCommandLineArgument("--service-agent")); }
/// <summary>
/// True for an ordinary desktop instance on a machine where the service is installed. For such an
/// instance, hiding without a peer closes the program instead of moving it to the tray.
/// </summary>
private bool IsServiceManagementClient() {
return supportMode && !serviceSystemAgent && !serviceUserAgent && !transientTechnicianShare && !SystemInformation.TerminalServerSession && JaldeLiaServiceManagement.IsInstalled();
}
/// <summary>
/// Outside the system agent, the current process's rights decide. The system agent runs under the
/// service account, so it takes the token of the user in its own session and searches that user's
/// groups for the built-in Administrators SID. Any failure returns false, and the token is closed
/// in every case.
/// </summary>
private bool TrayUserHasAdministratorMembership() {
    if(!serviceSystemAgent) return JaldeLiaServiceManagement.IsAdministrator();
    IntPtr token=IntPtr.Zero;
    try {
        uint session=(uint)Process.GetCurrentProcess().SessionId;
        if(!WTSQueryUserTokenForTray(session,out token) || token==IntPtr.Zero) return false;
        System.Security.Principal.WindowsIdentity identity=new System.Security.Principal.WindowsIdentity(token);
        try {
            System.Security.Principal.SecurityIdentifier admins=new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null);
            if(identity.Groups==null) return false;
            foreach(System.Security.Principal.IdentityReference group in identity.Groups) {
                System.Security.Principal.SecurityIdentifier sid=group as System.Security.Principal.SecurityIdentifier;
                if(sid!=null && sid.Equals(admins)) return true;
            }
        } finally { identity.Dispose(); }
    } catch { } finally { if(token!=IntPtr.Zero) CloseTrayToken(token); }
    return false;
}
/// <summary>
/// Runs at most once, since it returns when the icon already exists. In the normal service tray,
/// Settings is hidden from non-administrators. The system agent cannot exit from here. The icon
/// starts invisible, and the callers set its visibility.
/// </summary>
private void SetupSupportTrayIcon() {
    if(!supportMode || supportTrayIcon!=null) return;
    supportTrayMenu=new ContextMenuStrip();
    ToolStripMenuItem open=new ToolStripMenuItem("JALDELIA Support öffnen");
    ToolStripMenuItem settings=new ToolStripMenuItem("Einstellungen");
    ToolStripMenuItem logs=new ToolStripMenuItem("Zugriffs-Logs");
    ToolStripMenuItem exit=new ToolStripMenuItem("Beenden …");
    bool isRestrictedServiceSession=SystemInformation.TerminalServerSession || serviceUserAgent;
    bool normalServiceTray=!isRestrictedServiceSession && (serviceSystemAgent || JaldeLiaServiceManagement.IsInstalled());
    if(normalServiceTray && !TrayUserHasAdministratorMembership()) settings.Visible=false;
    if(serviceSystemAgent) {
        settings.Text="Einstellungen (Administrator)";
        exit.Enabled=false;
        exit.Text="Dienstagent wird von Windows verwaltet";
    }
    open.Click += delegate{ShowSupportFromTray();};
    settings.Click += delegate{ShowSupportFromTray(); OpenSupportRelaySettings();};
    logs.Click += delegate{ShowSupportFromTray();OpenSupportConnectionLog();};
    exit.Click += delegate{RequestSupportProgramExit();};
    supportTrayMenu.Items.Add(open); supportTrayMenu.Items.Add(settings); supportTrayMenu.Items.Add(logs); supportTrayMenu.Items.Add(new ToolStripSeparator()); supportTrayMenu.Items.Add(exit);
    supportTrayIcon=new NotifyIcon { Text="JALDELIA Support", ContextMenuStrip=supportTrayMenu, Visible=false };
    if(Icon != null) supportTrayIcon.Icon=Icon;
    supportTrayIcon.DoubleClick += delegate { ShowSupportFromTray(); };
}
/// <summary>
/// There are three outcomes. A management client with no peer closes the program, with Close
/// deferred so the current handler can finish. With a peer, the window stays visible as the
/// collapsed strip but leaves the taskbar. Otherwise the window is reset to its expanded state
/// before hiding, so restoring shows the full panel.
/// </summary>
private void HideSupportInTray() {
    if(!supportMode) return;
    if(IsServiceManagementClient() && !modernPeerWasPresent) {
        modernProgramClosing = true;
        BeginInvoke(new Action(()=>Close()));
        return;
    }
    SetupSupportTrayIcon();
    if(modernPeerWasPresent) {
        Opacity=1.0; ShowInTaskbar=false;
        if(supportTrayIcon!=null) supportTrayIcon.Visible=ShouldUseSupportTray();
        if(!Visible) Show(); Visible=true; WindowState=FormWindowState.Normal; SetSupportCollapsed(true);
        return;
    }
    supportBlink.Stop(); supportCollapsed=false; supportPanel.Visible=true; Size=supportExpandedSize; ShowInTaskbar=false; if(supportTrayIcon!=null) supportTrayIcon.Visible=true; Hide();
}
/// <summary>
/// On restore, the tray icon stays visible only when tray mode applies and this is not a management
/// client.
/// </summary>
private void ShowSupportFromTray() {
    if(!supportMode || IsDisposed) return;
    Opacity=1.0; ShowInTaskbar=true; if(supportTrayIcon!=null) supportTrayIcon.Visible=ShouldUseSupportTray() && !IsServiceManagementClient(); SetSupportCollapsed(false); Show(); Visible=true; WindowState=FormWindowState.Normal; PositionSupportWindow(); Activate(); BringToFront();
}
private void RequestSupportProgramExit() {
string ask=modernPeerWasPresent ? "Soll die aktive Fernwartung und JALDELIA Support wirklich beendet werden?" : "Soll JALDELIA Support wirklich beendet werden?";
// The unattended warning is added to either question, so a connected session in unattended mode
// shows both sentences.
if(unattendedEnabled) ask+="\r\n\r\nDieser PC ist danach nicht erreichbar. Autostart beziehungsweise der Windows-Dienst starten den Client erst bei der nächsten Anmeldung oder beim nächsten Dienststart erneut.";
if(!ConfirmModern("JALDELIA Support beenden",ask,"Beenden")) return;
modernProgramClosing=true;
Close();
}
/// <summary>
/// The icon is made invisible before disposal so it leaves the notification area at once.
/// </summary>
private void DisposeSupportTrayIcon() {
    if(supportTrayIcon!=null) { supportTrayIcon.Visible=false; supportTrayIcon.Dispose(); supportTrayIcon=null; }
    if(supportTrayMenu!=null) { supportTrayMenu.Dispose(); supportTrayMenu=null; }
}
/// <summary>
/// A user close of a management client becomes a real exit, and a user close in tray mode is
/// cancelled and hidden. Closes for other reasons always go on. The teardown then stops the timers
/// before StopSession and disposes them afterwards. A dedicated technician session skips saving
/// settings.
/// </summary>
private void HandleRemoteFormClosing(FormClosingEventArgs e) {
    if(supportMode && !modernProgramClosing && e.CloseReason==CloseReason.UserClosing && IsServiceManagementClient()) {
        modernProgramClosing=true;
    }
    else if(supportMode && !modernProgramClosing && e.CloseReason==CloseReason.UserClosing && ShouldUseSupportTray()) { e.Cancel=true; HideSupportInTray(); return; }
    if(!supportMode && !dedicatedTechnicianSession) CloseParallelTechnicianSessions();
    modernProgramClosing=true; targetRefreshTimer.Stop(); supportBlink.Stop(); interfaceClockTimer.Stop(); if(!dedicatedTechnicianSession) SaveSettings(); StopSession("Programm geschlossen.");
    interfaceClockTimer.Dispose(); DisposeSupportTrayIcon();
    if(secureDesktop!=null) { secureDesktop.Dispose(); secureDesktop=null; }
}
/// <summary>
/// Gives every support button the same 29 px height, flat style and border colour. Only the width
/// and colours vary.
/// </summary>
private static void ConfigureSupportButton(Button button,string textValue,int width,Color back,Color fore) { button.Text=textValue; button.Width=width; button.Height=29; button.Margin=new Padding(3,0,3,0); button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderColor=Color.FromArgb(198,211,201); button.BackColor=back; button.ForeColor=fore; }

/// <summary>
/// Reconnects to the target in the session box and does nothing when that box is empty. Clearing
/// supportHasConnected lets the next active state move the window again. An existing connection is
/// stopped first, with 350 ms allowed before StartSession.
/// </summary>
private async Task RestartSupportSession() {
    string target=session.Text.Trim();
    if(target.Length==0) return;
    SaveSettings();
    if(supportMode) supportHasConnected=false;
    if(connected) {
        StopSession("Verbindung wird neu aufgebaut …");
        await Task.Delay(350);
    }
    await StartSession(target);
    if(supportMode) PositionSupportWindow();
}

/// <summary>
/// Not offered to the system agent. When connected as host, the peer gets the new password in a
/// rotate-pin message before the local boxes change, and then settings are saved. Clearing
/// supportPasswordFixed marks the password as generated.
/// </summary>
private async Task RenewSupportPassword() {
    if(!supportMode || serviceSystemAgent) return;
    string newPassword=GenerateComplexPassword();
    if(connected && isHost) await SendJson(new System.Collections.Generic.Dictionary<string,object>{{"type","rotate-pin"},{"pin",newPassword}});
    supportPasswordFixed=false; supportAccessPassword=newPassword; supportPasswordBox.Text=newPassword; modernSupportPassword.Text=newPassword;
    SaveSettings();
    ShowSupportActivity("Neues Support-Passwort ist aktiv. Das bisherige Passwort ist ungültig.");
}

private void SetupSupportModeForSessionUser(string sessionUser) {
    if(!supportMode || string.IsNullOrWhiteSpace(sessionUser)) return;
    Text="JaldeLia Support v"+JaldeLiaVersion+" · "+sessionUser;
    // The tooltip is cut to 63 characters, the most that NotifyIcon.Text accepts.
    if(supportTrayIcon!=null) { string tip="JALDELIA Support · "+sessionUser; supportTrayIcon.Text=tip.Length<=63 ? tip : tip.Substring(0,63); }
    status.Text="Support für die Windows-Sitzung von "+sessionUser+" wird vorbereitet …";
}

/// <summary>
/// Service agents with a session user take the ID and password from the service store, and keep the
/// current values if reading fails. After that, all four display boxes mirror the fields.
/// </summary>
private void ApplySupportCredentialUpdate() {
    if(!supportMode) return;
    string id, password;
    if((serviceSystemAgent || serviceUserAgent) && !string.IsNullOrWhiteSpace(serviceSessionUser) && JaldeLiaServiceManagement.TryReadCredentials(JaldeLiaServiceManagement.CurrentNames(), out id, out password)) { supportDeviceId=id; supportAccessPassword=password; }
    supportDeviceIdBox.Text=supportDeviceId; supportPasswordBox.Text=supportAccessPassword; modernSupportId.Text=supportDeviceId; modernSupportPassword.Text=supportAccessPassword;
}

private void ShowModernUpdateNotice(string notice) {
    if(IsDisposed || string.IsNullOrWhiteSpace(notice)) return;
    // While hidden in the tray with a visible icon, a 10 s balloon is shown instead of a dialog.
    if(supportMode && !Visible && supportTrayIcon!=null && supportTrayIcon.Visible) { supportTrayIcon.ShowBalloonTip(10000,"JALDELIA Support",notice,ToolTipIcon.Info); return; }
    ShowModernMessage("Update installiert",notice,false);
}

/// <summary>
/// Writes one row of ten fields in the same order as the header array, with an ISO 8601 UTC
/// timestamp. The connection and technician fields stay empty and the duration is 0 for these
/// notes.
/// </summary>
private void WriteConnectionLog(string line) {
    AppendConnectionLog(SupportConnectionLogPath(), new[]{DateTime.UtcNow.ToString("o"),"HINWEIS","","","","","0",Environment.MachineName,CurrentSupportUserName(),line},
        new[]{"ZeitUtc","Ereignis","VerbindungsId","TechnikerId","TechnikerName","Firma","DauerSekunden","ComputerName","WindowsUser","Details"});
}

private void UpdateSupportModeState(bool active,string message) {
    // The connecting state is detected only by the message prefix. For example, active=false with
    // "Verbindung wird aufgebaut (2)" shows the amber connecting text and disables Restart,
    // Settings and Renew.
    if(!supportMode) return; bool connecting=!active && message.StartsWith("Verbindung wird aufgebaut",StringComparison.OrdinalIgnoreCase);
    supportState.Text=active ? "● Fernwartung aktiv · "+message : (connecting ? "● Verbindung wird aufgebaut …" : "● Keine aktive Fernwartung · "+message);
    supportState.ForeColor=active ? Color.FromArgb(41,130,27) : (connecting ? Color.FromArgb(170,103,0) : Color.FromArgb(145,31,31));
    supportEnd.Text=modernPeerWasPresent ? "Sitzung beenden" : "Fernwartung beenden";
    supportEnd.Enabled=true;
    supportRestart.Enabled=!active && !connecting;
    supportSettings.Enabled=!connecting && (!serviceSystemAgent || TrayUserHasAdministratorMembership());
    supportLogs.Enabled=true; renewSupportPassword.Enabled=!connecting && !serviceSystemAgent;
    // File and folder sending are enabled only during an active session with no transfer running,
    // that is, when transferCancel is null.
    UpdateSupportTransferButtons(active && transferCancel==null);
    if(!active && supportCollapsed) { supportBlink.Stop(); supportFold.BackColor=Color.FromArgb(145,31,31); }
    // The window is repositioned only on the first activation after a start or restart.
    if(active && !supportHasConnected) { supportHasConnected=true; PositionSupportWindow(); }
}

private void UpdateSupportTransferButtons(bool enabled) {
    if(!supportMode) return;
    // Downloads stays enabled at all times, because it only opens the local transfer folder.
    supportFiles.Enabled=enabled; supportFolder.Enabled=enabled; supportDownloads.Enabled=true;
}

/// <summary>
/// A collapse request in tray mode with no peer goes to the tray instead. Collapsed, only the
/// 20×132 fold strip shows, and it blinks only while a peer is present.
/// </summary>
private void SetSupportCollapsed(bool collapse) {
    if(collapse && ShouldUseSupportTray() && !modernPeerWasPresent) { HideSupportInTray(); return; }
    if(!supportMode) return; supportCollapsed=collapse;
    if(collapse) {
        supportPanel.Visible=false; supportFold.Text="›"; Size=new Size(20,132); PositionSupportWindow(); if(modernPeerWasPresent) supportBlink.Start(); else supportFold.BackColor=Color.FromArgb(145,31,31);
    } else {
        supportBlink.Stop(); supportFold.BackColor=Color.FromArgb(145,31,31); supportFold.Text="‹"; Size=supportExpandedSize; supportPanel.Visible=true; PositionSupportWindow();
    }
}

/// <summary>
/// Anchors the window to the bottom-right of the primary working area, 10 px in when expanded and
/// flush when collapsed. For example, a 1920×1040 area at 0,0 with the 20×132 strip gives (1900,
/// 908).
/// </summary>
private void PositionSupportWindow() {
    if(!supportMode) return; Rectangle area=Screen.PrimaryScreen.WorkingArea; int margin=supportCollapsed ? 0 : 10;
    Location=new Point(area.Right-Width-margin,area.Bottom-Height-margin);
}

/// <summary>
/// Centres the window in the primary working area. For example, a 1920×1040 area and a 400×300
/// window give (760, 370).
/// </summary>
private void CenterSupportWindow() {
    if(!supportMode) return; Rectangle area=Screen.PrimaryScreen.WorkingArea;
    Location=new Point(area.Left+(area.Width-Width)/2,area.Top+(area.Height-Height)/2);
}
}
}
