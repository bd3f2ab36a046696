/*
 * Builds the modal settings dialog for a known device and the small modal prompts it uses, and
 * carries a per-target control channel that the dialog's service pickers poll. Edits stay in the
 * dialog's controls and in a pending password until Save, when saveChanges copies them onto the
 * device, persists the list, uploads the credential and, for an online target, sends the TA switch
 * and any queued service selection. Picker dialogs queue a request through StartControlRequest,
 * which posts RunControlRequest to the UI thread. That method writes its answer into
 * lastControlPayload under a lock and then publishes a PendingAction keyed by request type in
 * controlResponses. A WinForms timer in each picker removes that entry, checks it with
 * VerifyResponse and reads the payload; helpers that may run on a pool thread first re-post
 * themselves through BeginInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Shows the four-tab editor for one known device and blocks until it closes; the device
        /// object is changed only inside saveChanges, and removal runs only after the dialog has
        /// returned.
        /// </summary>
        private void OpenKnownDeviceSettings(KnownDevice device)
        {
            using (Form dialog = ModernDialog("Bekanntes Gerät", new Size(820, 650)))
            using (TextBox name = new TextBox())
            using (ComboBox group = new ComboBox())
            using (TextBox passwordStatus = new TextBox())
            using (NumericUpDown diskWarning = new NumericUpDown())
            using (CheckBox automatic = new CheckBox())
            using (CheckBox taAnalysis = new CheckBox())
            using (CheckBox autoTicket = new CheckBox())
            using (CheckBox startScreenshot = new CheckBox())
            using (CheckBox offlineAlert = new CheckBox())
            using (NumericUpDown offlineMinutes = new NumericUpDown())
            using (TextBox offlineEmail = new TextBox())
            using (CheckBox emailAction = new CheckBox())
            using (CheckBox emergencyAction = new CheckBox())
            {
                // Password edits are held here rather than on the device, so Discard or Close
                // leaves device.Password untouched.
                string pendingPassword = device.Password;
                bool changed = false;
                bool removedFromSettings = false;
                // A non-null target means the PC is online now; several controls below are enabled
                // only in that case.
                AvailableTarget settingsTarget = FindAvailableTarget(device.Id);
                // The live target's TA flag wins over the stored one, because the client's current
                // state is what a change will be compared against.
                bool initialTaSetting = settingsTarget != null ? settingsTarget.TaEnabled : device.TaEnabled;
                // Only the admin role may edit the automatic ticket, start screenshot and offline
                // alert controls on the third tab.
                bool adminSettings = jaldeLiaRole == "admin";
                // Both are declared before any handler is attached because the picker handlers and
                // markChanged reference them; they are assigned later, and no handler can fire
                // before ShowDialog.
                Action markChanged = null;
                Button save = null;
                // Without the title-bar close box the dialog can only be left through Close, Save
                // or Remove, so unsaved edits always pass the save-or-discard prompt.
                dialog.ControlBox = false;
                dialog.Controls.Add(ModernDialogTitle(device.Id));
                TabControl tabs = new TabControl { Location = new Point(22, 58), Size = new Size(776, 508), Font = new Font("Segoe UI", 9F) };
                TabPage general = new TabPage("Allgemein") { BackColor = ModernBackground };
                TabPage remote = new TabPage("Fernwartung") { BackColor = ModernBackground };
                TabPage notifications = new TabPage("Ticket & Warnungen") { BackColor = ModernBackground };
                TabPage services = new TabPage("Dienste & Aufgaben") { BackColor = ModernBackground };
                tabs.TabPages.Add(general); tabs.TabPages.Add(remote); tabs.TabPages.Add(notifications); tabs.TabPages.Add(services);
                dialog.Controls.Add(tabs);
                general.Controls.Add(ModernDialogLabel("Aliasname", 20, 22));
                // Initial values are set before the change handlers are attached further down, so
                // filling the controls does not count as an edit.
                name.Text = device.Name; name.Location = new Point(20, 46); name.Width = 712; general.Controls.Add(name);
                general.Controls.Add(ModernDialogLabel("Gruppe", 20, 88));
                group.DropDownStyle = ComboBoxStyle.DropDownList; group.Location = new Point(20, 112); group.Width = 712;
                // Index 0 is the placeholder for "no group"; saveChanges maps it back to an empty
                // group string.
                group.Items.Add("Computer ohne Gruppe");
                foreach (string value in technicianGroups) group.Items.Add(value);
                // The search starts at 1 so the placeholder is never matched; an empty or unknown
                // group keeps index 0, and if two entries match case-insensitively the later one
                // wins.
                int selected = 0;
                for (int i = 1; i < group.Items.Count; i++)
                    if (string.Equals(Convert.ToString(group.Items[i]), device.Group, StringComparison.OrdinalIgnoreCase)) selected = i;
                group.SelectedIndex = selected;
                general.Controls.Add(group);
                general.Controls.Add(ModernDialogLabel("Gespeichertes Passwort", 20, 154));
                // Only whether a password exists is shown, never its characters or length.
                passwordStatus.Text = string.IsNullOrWhiteSpace(pendingPassword) ? "Kein Passwort gespeichert" : "••••••••••  (Passwort gespeichert)";
                passwordStatus.Location = new Point(20, 178); passwordStatus.Width = 440; passwordStatus.ReadOnly = true; passwordStatus.TabStop = false;
                general.Controls.Add(passwordStatus);
                Button changePassword = ModernSecondaryButton(string.IsNullOrWhiteSpace(pendingPassword) ? "Passwort setzen" : "Ändern", 472, 176, 122); general.Controls.Add(changePassword);
                Button clearPassword = ModernSecondaryButton("Löschen", 606, 176, 126); general.Controls.Add(clearPassword);
                general.Controls.Add(ModernDialogLabel("Speicherwarnung, wenn frei unter", 20, 232));
                // The stored percentage is clamped before assignment because NumericUpDown throws
                // on a value outside Minimum..Maximum; for example 0 becomes 1 and 150 becomes 99.
                diskWarning.Minimum = 1; diskWarning.Maximum = 99; diskWarning.Value = Math.Max(1, Math.Min(99, device.DiskWarningPercent));
                diskWarning.Location = new Point(20, 258); diskWarning.Width = 110; general.Controls.Add(diskWarning);
                general.Controls.Add(new Label { Text = "%", Location = new Point(138, 261), AutoSize = true, ForeColor = ModernDark });
                automatic.Text = "Sitzung automatisch aufzeichnen"; automatic.Checked = device.AutoRecording; automatic.Location = new Point(20, 318); automatic.AutoSize = true; general.Controls.Add(automatic);
                general.Controls.Add(new Label { Text = "Alias, Gruppe, Passwort und Aufzeichnung gelten nur für dieses bekannte Gerät.", Location = new Point(20, 358), Size = new Size(700, 34), ForeColor = ModernMuted });

                taAnalysis.Text = "TA-Analyse am Ziel-PC aktivieren";
                taAnalysis.Checked = initialTaSetting;
                // TA can only be switched on a PC that is online now; offline, the checkbox shows
                // the stored value read-only.
                taAnalysis.Enabled = settingsTarget != null;
                taAnalysis.Location = new Point(20, 26); taAnalysis.AutoSize = true; remote.Controls.Add(taAnalysis);
                remote.Controls.Add(new Label { Text = settingsTarget == null ? "Nur möglich, wenn der Ziel-PC online ist." : "Zum Aktivieren wird die TA-PIN abgefragt. Die Einstellung wird über das JALDELIA-Relay an den Support-Client übertragen.", Location = new Point(40, 54), Size = new Size(680, 42), ForeColor = ModernMuted });
                remote.Controls.Add(new Label { Text = "Der TA-Neustart arbeitet über den lokalen ZalmerexTankstellenService. Fortschritt für TMaster, TServer und EPSI wird in der Fernwartung angezeigt.", Location = new Point(20, 122), Size = new Size(700, 42), ForeColor = ModernMuted });

                autoTicket.Text = "Ticket für diesen Computer automatisch öffnen oder fortsetzen";
                // Non-admin users see the checkbox but cannot toggle it; the stored value is still
                // written back unchanged on save.
                autoTicket.Checked = device.AutoTicketEnabled; autoTicket.Location = new Point(20, 24); autoTicket.AutoSize = true; autoTicket.Enabled = adminSettings;
                notifications.Controls.Add(autoTicket);
                startScreenshot.Text = "Start-Screenshot für diesen Computer automatisch erstellen";
                startScreenshot.Checked = device.StartScreenshotEnabled; startScreenshot.Location = new Point(20, 54); startScreenshot.AutoSize = true; startScreenshot.Enabled = adminSettings;
                notifications.Controls.Add(startScreenshot);
                notifications.Controls.Add(new Label { Text = adminSettings ? "Beide Einstellungen gelten nur für dieses Gerät." : "Nur Administratoren dürfen Ticketautomatik und Start-Screenshot ändern.", Location = new Point(40, 82), Size = new Size(680, 28), ForeColor = ModernMuted });
                offlineAlert.Text = "Warnung, wenn offline länger als"; offlineAlert.Checked = device.OfflineAlertEnabled; offlineAlert.Location = new Point(20, 134); offlineAlert.AutoSize = true; offlineAlert.Enabled = adminSettings; notifications.Controls.Add(offlineAlert);
                // The upper limit of 10080 minutes equals seven days (7 × 24 × 60); the stored
                // value is clamped like the disk warning.
                offlineMinutes.Minimum = 1; offlineMinutes.Maximum = 10080; offlineMinutes.Value = Math.Max(1, Math.Min(10080, device.OfflineAfterMinutes)); offlineMinutes.Location = new Point(270, 132); offlineMinutes.Width = 90; offlineMinutes.Enabled = adminSettings; notifications.Controls.Add(offlineMinutes);
                notifications.Controls.Add(new Label { Text = "Minuten", Location = new Point(368, 136), AutoSize = true, ForeColor = ModernDark });
                notifications.Controls.Add(ModernDialogLabel("Abweichende E-Mail (leer = angemeldeter Admin)", 20, 182));
                offlineEmail.Text = device.OfflineAlertEmail; offlineEmail.Location = new Point(20, 206); offlineEmail.Width = 712; offlineEmail.Enabled = adminSettings; notifications.Controls.Add(offlineEmail);
                emailAction.Text = "E-Mail senden"; emailAction.Checked = device.OfflineAlertEmailEnabled; emailAction.Location = new Point(20, 246); emailAction.AutoSize = true; emailAction.Enabled = adminSettings; notifications.Controls.Add(emailAction);
                emergencyAction.Text = "Notruf auslösen (JALDELIA-Notfallticket)"; emergencyAction.Checked = device.OfflineAlertEmergencyEnabled; emergencyAction.Location = new Point(170, 246); emergencyAction.AutoSize = true; emergencyAction.Enabled = adminSettings; notifications.Controls.Add(emergencyAction);
                notifications.Controls.Add(new Label { Text = "Offline-Warnungen werden serverseitig einmal pro Ausfall gesendet.", Location = new Point(20, 282), Size = new Size(700, 28), ForeColor = ModernMuted });
                services.Controls.Add(new Label { Text = settingsTarget == null ? "Dienstüberwachung steht bereit, sobald der unbeaufsichtigte Client online ist." : (settingsTarget.Unattended ? "Dienste und Aufgaben werden am Ziel-PC ausgewählt. Neustarts sind doppelt zu bestätigen." : "Dienstüberwachung ist nur bei unbeaufsichtigtem Zugriff zulässig."), Location = new Point(20, 24), Size = new Size(700, 42), ForeColor = ModernMuted });
                // Service monitoring needs an online target that allows unattended access.
                Button selectServices = ModernSecondaryButton("Dienste überwachen …", 20, 92, 190); selectServices.Enabled = settingsTarget != null && settingsTarget.Unattended; services.Controls.Add(selectServices);
                // Restarting is offered only when the target already reports at least one
                // monitored service or task.
                Button selectRestart = ModernSecondaryButton("Dienst / Aufgabe neu starten …", 220, 92, 240); selectRestart.Enabled = settingsTarget != null && settingsTarget.Unattended && (!string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredServices) || !string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredTasks)); services.Controls.Add(selectRestart);
                services.Controls.Add(new Label { Text = settingsTarget == null ? "" : "Aktiv überwacht: Dienste „" + (string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredServices) ? "keine" : settingsTarget.ServiceMonitoredServices) + "“ · Aufgaben „" + (string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredTasks) ? "keine" : settingsTarget.ServiceMonitoredTasks) + "“.", Location = new Point(20, 146), Size = new Size(700, 68), ForeColor = ModernMuted });
                // Opens a multi-select list of the target's services, preselects those already
                // monitored, and on OK queues the selection for sending.
                selectServices.Click += delegate {
                    using (Form picker = ModernDialog("Dienste überwachen", new Size(560, 430)))
                    using (ListBox box = new ListBox { Location = new Point(18, 18), Size = new Size(524, 320), SelectionMode = SelectionMode.MultiExtended })
                    using (ProgressBar progress = new ProgressBar { Location = new Point(18, 350), Size = new Size(350, 26), Style = ProgressBarStyle.Marquee })
                    using (Label status = new Label { Text = "Dienste werden geladen …", Location = new Point(18, 384), Size = new Size(350, 20), ForeColor = ModernMuted })
                    {
                        picker.Controls.Add(box); picker.Controls.Add(progress); picker.Controls.Add(status);
                        // The current selection is a semicolon-separated list; empty segments are
                        // dropped so that ";;" yields no names.
                        string[] current = (settingsTarget.ServiceMonitoredServices ?? "").Split(new[]{";"}, StringSplitOptions.RemoveEmptyEntries);
                        // The request is only queued here; its answer arrives later in
                        // controlResponses and is picked up by the timer below.
                        ThreadPool.QueueUserWorkItem(delegate { StartControlRequest("list_services", settingsTarget.Session, new Dictionary<string, object>()); });
                        // Polls every 350 ms; elapsed counts ticks without an answer, so the 81st
                        // tick (about 28.35 s) ends the wait.
                        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 350 }; bool loaded = false; int elapsed = 0;
                        // Each tick either consumes a fresh answer, gives up after 80 ticks, or
                        // updates the wait text, for example tick 7 shows 7 × 350 / 1000 = 2 s.
                        timer.Tick += delegate {
                            // A tick queued just before disposal must not touch the disposed list
                            // and labels.
                            if (picker.IsDisposed) return;
                            PendingAction listAction; List<Dictionary<string,object>> decoded;
                            // TryRemove takes the entry even when VerifyResponse rejects it, as a
                            // failed or stale answer; the picker then keeps counting towards the
                            // timeout, and RunControlRequest has already shown the error through
                            // Notify.
                            if (!loaded && controlResponses.TryRemove("list_services", out listAction) && VerifyResponse(listAction)) try {
                                // The payload slot holds only the latest answer of any request
                                // type, so it is read under the read lock right after this type's
                                // entry was taken.
                                object value; controlPayloadLock.EnterReadLock(); try { value = lastControlPayload; } finally { controlPayloadLock.ExitReadLock(); }
                                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                                // An envelope carrying type list_services and a base64url message
                                // is unwrapped and decoded; otherwise the text itself is taken as
                                // the JSON row list, which is the form RunControlRequest writes.
                                Match m=Regex.Match(text,"\\\"type\\\"\\s*:\\s*\\\"list_services\\\".*?\\\"message\\\"\\s*:\\s*\\\"(.*?)\\\"\\s*\\}\\s*$"); if(m.Success) text=Encoding.UTF8.GetString(FromBase64Url(m.Groups[1].Value)); 
                                // MaxJsonLength is raised because the serializer rejects long
                                // inputs by default and a service catalog can be large.
                                decoded=new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue}.Deserialize<List<Dictionary<string,object>>>(text);
                                // BeginUpdate and EndUpdate keep the list from redrawing once per
                                // added row.
                                box.BeginUpdate(); box.Items.Clear(); foreach(Dictionary<string,object> row in decoded) box.Items.Add(Convert.ToString(Get(row,"display",""))); box.EndUpdate();
                                // Display entries may carry extra text after a tab; only the part
                                // before the first tab is compared with the stored names, so a row
                                // "A<tab>B" is preselected when "A" is monitored.
                                for(int i=0;i<decoded.Count;i++) if(Array.IndexOf(current,Convert.ToString(Get(decoded[i],"display","")).Split(new[]{"\t"},StringSplitOptions.None)[0])>=0) box.SetSelected(i,true);
                                // loaded stops all later ticks from reloading; a parse error takes
                                // the same path but leaves the message in the status label.
                                loaded = true; progress.Visible = false; status.Visible = false;
                            } catch(Exception ex){ loaded=true; progress.Visible=false; status.Text=SafeText(ex.Message,"Dienste konnten nicht ausgewertet werden."); }
                            else if (!loaded && ++elapsed > 80) { loaded=true; progress.Visible=false; status.Text="Der Client hat innerhalb von 28 Sekunden nicht geantwortet. Bitte Verbindung prüfen und erneut öffnen."; }
                            else if (!loaded) status.Text="Dienste werden vom Client geladen … " + (elapsed*350/1000) + " s";
                        };
                        Button saveSelection=ModernPrimaryButton("Auswahl speichern",378,350,156); Button closePicker=ModernSecondaryButton("Schließen",278,350,96);
                        // Saving an empty selection asks first, because an empty list turns
                        // monitoring off for this PC.
                        saveSelection.Click+=delegate{ if(box.SelectedItems.Count==0 && MessageBox.Show("Ohne Auswahl wird die Dienstüberwachung für diesen Computer entfernt. Fortfahren?","Dienstauswahl",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) return; timer.Stop(); picker.DialogResult=DialogResult.OK; picker.Close();};
                        // Stopping the timer on every close path keeps it from ticking against
                        // disposed controls after the using block ends.
                        picker.FormClosing+=delegate{ timer.Stop(); };
                        // Setting DialogResult on a modal form closes it, so no explicit Close
                        // call is needed here.
                        closePicker.Click+=delegate{ timer.Stop(); picker.DialogResult=DialogResult.Cancel; };
                        picker.Controls.Add(saveSelection); picker.Controls.Add(closePicker); picker.AcceptButton=saveSelection; picker.CancelButton=closePicker;
                        // The timer has to start before ShowDialog, which blocks until the picker
                        // closes.
                        timer.Start();
                        // Selected items are reduced to their names before the first tab and
                        // joined with semicolons, for example two rows "A<tab>x" and "B<tab>y"
                        // give "A;B". The entry stays queued until SendQueuedMonitoredServices has
                        // sent it successfully.
                        if (picker.ShowDialog(this)==DialogResult.OK) { timer.Stop(); queuedMonitoredServices[settingsTarget.Session]=string.Join(";", box.SelectedItems.Cast<object>().Select(item => Convert.ToString(item).Split(new[]{"\t"},StringSplitOptions.None)[0])); SaveKnownDevices(); if(IsDeviceOnline(settingsTarget.Session)) SendQueuedMonitoredServices(settingsTarget.Session); markChanged(); selectRestart.Enabled=settingsTarget.Unattended && (!string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredServices) || !string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredTasks));}
                    }
                };
                // Lets the user pick one monitored service or task and, after admin confirmation,
                // sends a restart request for it.
                selectRestart.Click+=delegate{
                    // Repeats the button's enable condition in case the handler is reached while
                    // the target is missing or attended.
                    if(settingsTarget==null || !settingsTarget.Unattended) return;
                    using(Form picker=ModernDialog("Dienst / Aufgabe neu starten",new Size(580,470)))
                    using(ComboBox kind=new ComboBox{Location=new Point(18,18),Width=160,DropDownStyle=ComboBoxStyle.DropDownList}) using(ComboBox item=new ComboBox{Location=new Point(18,54),Width=484,DropDownStyle=ComboBoxStyle.DropDownList}) using(ProgressBar progress=new ProgressBar{Location=new Point(18,90),Size=new Size(350,24),Style=ProgressBarStyle.Marquee}) using(Label status=new Label{Text="Überwachte Dienste und Aufgaben werden geladen …",Location=new Point(18,124),Size=new Size(350,20),ForeColor=ModernMuted}) using(Button restart=ModernSecondaryButton("Jetzt neu starten",376,88,160)) using(Button closePicker=ModernSecondaryButton("Schließen",178,150,112)){
                        // Restart stays disabled until the target list has loaded and a real entry
                        // is selected.
                        kind.Items.Add("Dienst"); kind.Items.Add("Aufgabe"); kind.SelectedIndex=0; restart.Enabled=false; picker.Controls.Add(kind); picker.Controls.Add(item);picker.Controls.Add(progress);picker.Controls.Add(status);picker.Controls.Add(restart);picker.Controls.Add(closePicker); picker.AcceptButton=restart;picker.CancelButton=closePicker;
                        // The reply to this request is an envelope with type, message and targets,
                        // parsed in the tick below.
                        ThreadPool.QueueUserWorkItem(delegate { StartControlRequest("list_service_restart_targets", settingsTarget.Session, new Dictionary<string, object>()); });
                        System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=350}; bool loaded=false; int elapsed=0;
                        // Follows the same tick pattern as the service picker: consume a verified
                        // answer, time out after 80 ticks, or show elapsed seconds.
                        timer.Tick += delegate {
                            if (picker.IsDisposed) return;
                            PendingAction pending; List<Dictionary<string,object>> rows;
                            if (!loaded && controlResponses.TryRemove("list_service_restart_targets", out pending) && VerifyResponse(pending)) try {
                                object value; controlPayloadLock.EnterReadLock(); try { value = lastControlPayload; } finally { controlPayloadLock.ExitReadLock(); }
                                // The message is unwrapped in two steps; Get turns the
                                // serializer's list into typed rows and yields an empty list when
                                // a key is missing.
                                Dictionary<string,object> message=new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue}.Deserialize<Dictionary<string,object>>(Convert.ToString(value)); message=Get(message,"message",new Dictionary<string,object>()); rows=Get(message,"targets",new List<Dictionary<string,object>>());
                                // Refills the item list for the selected kind, "service" or
                                // "task"; when none match, a placeholder named "keine" is shown
                                // and both the list and Restart are disabled.
                                Action fill=delegate{ item.Items.Clear(); string wanted=kind.SelectedIndex==0?"service":"task"; Array.ForEach(rows.Where(row=>Convert.ToString(Get(row,"kind",""))==wanted).ToArray(),row=>item.Items.Add(new DirectRestartTarget{Name=Convert.ToString(Get(row,"name","")),Kind=wanted,Display=Convert.ToString(Get(row,"name",""))})); if(item.Items.Count<=0) item.Items.Add(new DirectRestartTarget{Name="keine",Display="Keine überwacht"}); item.SelectedIndex=0; item.Enabled=restart.Enabled=Convert.ToString(((DirectRestartTarget)item.SelectedItem).Name)!="keine"; };
                                // The kind switch is subscribed only after rows exist, since fill
                                // reads them.
                                fill(); kind.SelectedIndexChanged+=delegate{ fill(); }; loaded=true; progress.Visible=false; status.Visible=false;
                            } catch(Exception ex) {loaded=true;progress.Visible=false;status.Text=SafeText(ex.Message,"Ziele konnten nicht gelesen werden.");}
                            else if(!loaded && ++elapsed>80) {loaded=true;progress.Visible=false;status.Text="Der Client hat nicht geantwortet. Bitte Verbindung prüfen und erneut öffnen.";}
                            else if(!loaded) status.Text="Überwachte Dienste/Aufgaben werden geladen … " + (elapsed*350/1000) + " s";
                        };
                        // Restart needs both the confirmation dialog and the online admin check
                        // inside ReauthenticateAdmin; either one failing leaves the picker open.
                        restart.Click+=delegate{ if(!ReauthenticateAdmin("Dienst / Aufgabe neu starten",((DirectRestartTarget)item.SelectedItem).Display+" wird geändert und neu gestartet.")) return; timer.Stop(); picker.DialogResult=DialogResult.OK; picker.Close(); }; closePicker.Click+=delegate{ timer.Stop(); picker.DialogResult=DialogResult.Cancel; };
                        // Only a failure to queue is reported here; the outcome of the restart
                        // itself is reported by RunControlRequest through Notify.
                        picker.FormClosing+=delegate{ timer.Stop(); }; timer.Start(); if(picker.ShowDialog(this)==DialogResult.OK){ timer.Stop(); DirectRestartTarget target=(DirectRestartTarget)item.SelectedItem; Dictionary<string,object> data=new Dictionary<string,object>(); data["target"]=target.Name; data["kind"]=target.Kind; if(!StartControlRequest("restart_selected_service",settingsTarget.Session,data)) Notify("Neustart konnte nicht gesendet werden.",true); }
                    }
                };
                // Set while the TA PIN prompt runs, so that unchecking the box after a failed PIN
                // does not re-enter the handler.
                bool revertingTaSetting = false;
                // Marks the dialog dirty so that Close asks whether to save; it is ignored while
                // the TA checkbox is being reverted.
                markChanged = delegate() { if (!revertingTaSetting) { changed = true; save.Text = "Speichern"; } };
                name.TextChanged += delegate { markChanged(); }; group.SelectedIndexChanged += delegate { markChanged(); }; diskWarning.ValueChanged += delegate { markChanged(); }; automatic.CheckedChanged += delegate { markChanged(); };
                taAnalysis.CheckedChanged += delegate(object sender, EventArgs e)
                {
                    if (revertingTaSetting) return;
                    // Switching TA off needs no PIN.
                    if (!taAnalysis.Checked) { markChanged(); return; }
                    // Switching TA on asks for the PIN; on failure the box is unchecked again,
                    // which re-enters this handler and returns at the guard. The edit is marked in
                    // both cases.
                    revertingTaSetting = true; try { if (!PromptTankMaintenancePin()) taAnalysis.Checked = false; } finally { revertingTaSetting = false; } markChanged();
                };
                autoTicket.CheckedChanged += delegate { markChanged(); }; startScreenshot.CheckedChanged += delegate { markChanged(); };
                offlineAlert.CheckedChanged += delegate { markChanged(); }; offlineMinutes.ValueChanged += delegate { markChanged(); }; offlineEmail.TextChanged += delegate { markChanged(); }; emailAction.CheckedChanged += delegate { markChanged(); }; emergencyAction.CheckedChanged += delegate { markChanged(); };
                // The new password is held in pendingPassword only; the device changes when
                // saveChanges runs.
                changePassword.Click += delegate { string newPassword; if (PromptStoredPasswordChange(device.Name, out newPassword)) { pendingPassword = newPassword; passwordStatus.Text = "••••••••••  (wird nach Speichern übernommen)"; changePassword.Text = "Ändern"; markChanged(); } };
                // An empty pending password means that no password is stored after saving.
                clearPassword.Click += delegate { pendingPassword = ""; passwordStatus.Text = "Nach Speichern wird kein Passwort verwendet"; changePassword.Text = "Passwort setzen"; markChanged(); };
                // Runs the whole save in a fixed order: copy fields, work out the TA change,
                // persist, upload the credential, switch TA on the client, then push pending work
                // if the PC is online.
                Func<Task> saveChanges = async delegate()
                {
                    // A null pending password is stored as an empty string.
                    device.Password = pendingPassword ?? "";
                    // The group placeholder is stored as an empty group, and the alert address is
                    // trimmed before it is stored.
                    device.Name = name.Text; string selectedGroup = Convert.ToString(group.SelectedItem); device.Group = string.Equals(selectedGroup, "Computer ohne Gruppe", StringComparison.OrdinalIgnoreCase) ? "" : selectedGroup; device.DiskWarningPercent = (int)diskWarning.Value; device.AutoRecording = automatic.Checked; device.AutoTicketEnabled = autoTicket.Checked; device.StartScreenshotEnabled = startScreenshot.Checked; device.OfflineAlertEnabled = offlineAlert.Checked; device.OfflineAfterMinutes = (int)offlineMinutes.Value; device.OfflineAlertEmail = offlineEmail.Text.Trim(); device.OfflineAlertEmailEnabled = emailAction.Checked; device.OfflineAlertEmergencyEnabled = emergencyAction.Checked;
                    // The change is measured against the live target when online, else against the
                    // stored flag, and before device.TaEnabled is overwritten; for example live
                    // true and box unchecked give a change.
                    bool newTaSetting = taAnalysis.Checked; AvailableTarget onlineForSetting = FindAvailableTarget(device.Id); bool taSettingChanged = onlineForSetting != null ? onlineForSetting.TaEnabled != newTaSetting : device.TaEnabled != newTaSetting; device.TaEnabled = newTaSetting;
                    // The device list is persisted before the network steps, so local edits are
                    // kept even if the upload below throws.
                    SaveKnownDevices(); RefreshModernDeviceCards();
                    // The credential is uploaded when a password is set or TA changed;
                    // ConfigureAwait(false) lets the rest run off the UI thread, so later UI work
                    // goes through BeginInvoke.
                    if (!string.IsNullOrWhiteSpace(pendingPassword) || taSettingChanged) await SaveJaldeLiaDeviceCredential(device.Id, device.Name, device.Password).ConfigureAwait(false);
                    // The TA switch is sent only for an online target and only while the form is
                    // alive; an enable sends the enabled flag, a disable an empty payload.
                    if (taSettingChanged && onlineForSetting != null && !Disposing && !IsDisposed && !StartControlRequest("set_ta_enabled", onlineForSetting.Session, newTaSetting ? TaEnablePayload() : new Dictionary<string, object>())) Notify("TA-Einstellung konnte nicht an den verbundenen Client gesendet werden.", true);
                    // The target is looked up again because the PC may have gone offline during
                    // the awaits.
                    AvailableTarget online = FindAvailableTarget(device.Id);
                    if (online == null) return;
                    // BeginInvoke is needed because this line may run on a pool thread after
                    // ConfigureAwait(false).
                    BeginInvoke((Action)RefreshModernDeviceCards);
                    if (IsDeviceOnline(online.Session))
                    {
                        // These helpers re-post themselves to the UI thread when called from a
                        // pool thread.
                        SendQueuedMonitoredServices(online.Session);
                        // Recording starts only when the device has automatic recording on.
                        if (device.AutoRecording) EnsureDesktopRecording(online.Session);
                        RequestRemoteClipboardContent(online.Session);
                    }
                };
                // Sets a flag and closes the dialog; the device is removed only after ShowDialog
                // returns.
                Button removeDevice; removeDevice = ModernSecondaryButton("Gerät entfernen", 22, 588, 142);
                Button close = ModernSecondaryButton("Schließen", 554, 588, 112);
                save = ModernPrimaryButton("Speichern", 676, 588, 122);
                dialog.Controls.Add(removeDevice); dialog.Controls.Add(close); dialog.Controls.Add(save);
                // Removal needs confirmation; Cancel leaves the dialog open and the flag false.
                removeDevice.Click += delegate(object sender, EventArgs e) { removedFromSettings = ConfirmModern("Gerät entfernen", "„" + device.Name + "“ wird digital treuhänderisch verwaltet. Wollen Sie den Computer aus Ihrer Liste entfernen?", "Gerät entfernen"); if (removedFromSettings) dialog.Close(); };
                // Save is disabled while saving to prevent a second concurrent save; an error
                // keeps the dialog open with its edits and shows the exception message.
                save.Click += async delegate(object sender, EventArgs e) { if (removedFromSettings) return; save.Enabled = false; try { await saveChanges(); dialog.Invoke((Action)delegate { dialog.Close(); }); } catch (Exception ex) { dialog.Invoke((Action)delegate { ShowModernMessage("Gerät konnte nicht gespeichert werden", ex.Message, true); }); } finally { dialog.Invoke((Action)delegate { save.Enabled = true; }); } };
                // Closes directly when nothing changed; otherwise asks to save (Yes), discard (No)
                // or go back (Cancel).
                close.Click += async delegate(object sender, EventArgs e)
                {
                    if (!changed) { dialog.Close(); return; }
                    DialogResult choice = PromptSaveOrDiscardChanges(dialog);
                    if (choice == DialogResult.Cancel) return;
                    if (choice == DialogResult.Yes)
                    {
                        // Both buttons are disabled so that no second save or close can start
                        // while this one runs.
                        close.Enabled = save.Enabled = false;
                        // With ConfigureAwait(false) the continuation may run on a pool thread, so
                        // closing goes through BeginInvoke.
                        try { await saveChanges().ConfigureAwait(false); dialog.BeginInvoke((Action)delegate { dialog.Close(); }); }
                        catch (Exception ex)
                        {
                            // On failure the dialog stays open and both buttons are enabled again
                            // so the user can retry or discard.
                            dialog.BeginInvoke((Action)delegate { ShowModernMessage("Änderungen konnten nicht gespeichert werden", ex.Message, true); close.Enabled = save.Enabled = true; });
                        }
                        return;
                    }
                    // Discarding closes without touching the device, since edits live only in the
                    // controls and pendingPassword.
                    dialog.Close();
                };
                // The owner comes from ModernDialogOwner, so nested prompts and this dialog share
                // one owner.
                dialog.ShowDialog(ModernDialogOwner());
                // Removal runs after the dialog has closed, so the list changes only when no
                // handler of this dialog is still running.
                if (removedFromSettings) RemoveKnownDevice(device);
            }
        }

        /// <summary>
        /// Asks twice for a new password; returns true with the typed text, untrimmed, only after
        /// both entries match.
        /// </summary>
        private bool PromptStoredPasswordChange(string deviceName, out string password)
        {
            // password is null on every path that returns false.
            password = null;
            using (Form dialog = ModernDialog("Passwort ändern", new Size(560, 315)))
            using (TextBox first = new TextBox()) using (TextBox repeat = new TextBox())
            {
                dialog.Controls.Add(ModernDialogTitle("Passwort für " + deviceName)); dialog.Controls.Add(ModernDialogLabel("Neues Passwort", 22, 76));
                first.Location=new Point(22,100); first.Width=510; first.UseSystemPasswordChar=true; dialog.Controls.Add(first);
                dialog.Controls.Add(ModernDialogLabel("Passwort wiederholen", 22, 146)); repeat.Location=new Point(22,170); repeat.Width=510; repeat.UseSystemPasswordChar=true; dialog.Controls.Add(repeat);
                dialog.Controls.Add(new Label{Text="Die Eingabe wird nur als Punkte angezeigt und erst mit „Speichern“ in den Geräteeinstellungen übernommen.",Location=new Point(22,210),Size=new Size(510,38),Font=new Font("Segoe UI",8F),ForeColor=ModernMuted});
                Button cancel=ModernSecondaryButton("Abbrechen",302,260,100), apply=ModernPrimaryButton("Übernehmen",412,260,120); cancel.DialogResult=DialogResult.Cancel; dialog.Controls.Add(cancel);dialog.Controls.Add(apply);dialog.CancelButton=cancel;
                // Apply leaves the dialog open on a blank or mismatching entry; the comparison is
                // ordinal, so case and accents must match exactly.
                apply.Click+=delegate{ if(string.IsNullOrWhiteSpace(first.Text)) { ShowModernMessage("Passwort fehlt","Bitte ein Passwort eingeben.",true); return; } if(!string.Equals(first.Text,repeat.Text,StringComparison.Ordinal)) { ShowModernMessage("Passwörter stimmen nicht überein","Bitte beide Passwörter identisch eingeben.",true); return; } dialog.DialogResult=DialogResult.OK; dialog.Close(); };dialog.AcceptButton=apply;
                // Escape or Cancel returns false without changing password.
                if(dialog.ShowDialog(this)!=DialogResult.OK) return false; password=first.Text; return true;
            }
        }

        /// <summary>
        /// Asks for a connection password with an optional remember checkbox; returns false when
        /// cancelled or when the entry is blank.
        /// </summary>
        private bool PromptModernPassword(string titleValue, string prompt, string initial, bool allowRemember, bool defaultRemember, out string password, out bool remember)
        {
            password=""; remember=false;
            using (Form dialog=ModernDialog(titleValue,new Size(500,230)))
            using (TextBox input=new TextBox())
            using (CheckBox save=new CheckBox())
            {
                dialog.Controls.Add(ModernDialogTitle(titleValue));
                dialog.Controls.Add(ModernDialogLabel(prompt,22,68));
                input.Text=initial;input.Location=new Point(22,94);input.Width=450;input.UseSystemPasswordChar=true;dialog.Controls.Add(input);
                // When remembering is not allowed, the checkbox is hidden and cannot start
                // checked, whatever defaultRemember says.
                save.Text="Passwort nach erfolgreicher Verbindung speichern";save.Location=new Point(22,135);save.AutoSize=true;save.Visible=allowRemember;save.Checked=allowRemember&&defaultRemember;dialog.Controls.Add(save);
                // The button's DialogResult closes the form at once; blank input is rejected only
                // after it has closed.
                Button connect=ModernPrimaryButton("Verbinden",352,174,120);dialog.Controls.Add(connect);dialog.AcceptButton=connect;connect.DialogResult=DialogResult.OK;
                if(dialog.ShowDialog(this)!=DialogResult.OK||string.IsNullOrWhiteSpace(input.Text)) return false;
                // Unlike PromptStoredPasswordChange, this trims the entry, so leading and trailing
                // spaces are never returned.
                password=input.Text.Trim();remember=allowRemember&&save.Checked;return true;
            }
        }

        /// <summary>
        /// Shows a modal message box with a red "!" for errors and a green check mark otherwise.
        /// </summary>
        private void ShowModernMessage(string titleValue, string textValue, bool error)
        {
            using (Form dialog=ModernDialog(titleValue,new Size(500,225)))
            {
                dialog.ShowInTaskbar=false;
                Label icon=new Label{Text=error?"!":"✓",Location=new Point(22,66),Size=new Size(42,42),TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",18F,FontStyle.Bold),BackColor=error?Color.FromArgb(255,232,233):Color.FromArgb(231,249,220),ForeColor=error?ModernRed:Color.FromArgb(46,140,44)};
                Label text=new Label{Text=textValue,Location=new Point(78,64),Size=new Size(394,90),Font=new Font("Segoe UI",9F),ForeColor=ModernDark};
                Button ok=ModernPrimaryButton("OK",372,170,100); ok.DialogResult=DialogResult.OK;
                dialog.Controls.Add(ModernDialogTitle(titleValue));dialog.Controls.Add(icon);dialog.Controls.Add(text);dialog.Controls.Add(ok);dialog.AcceptButton=ok;
                dialog.ShowDialog(ModernDialogOwner());
            }
        }

        /// <summary>
        /// Returns Yes for save, No for discard and Cancel for back; Escape maps to Cancel and
        /// Enter to Yes.
        /// </summary>
        private DialogResult PromptSaveOrDiscardChanges(IWin32Window owner)
        {
            using (Form dialog = ModernDialog("Ungespeicherte Änderungen", new Size(540, 225)))
            {
                dialog.Controls.Add(ModernDialogTitle("Änderungen übernehmen?"));
                dialog.Controls.Add(new Label { Text = "Es gibt noch nicht gespeicherte Änderungen. Möchten Sie diese jetzt speichern oder verwerfen?", Location = new Point(22, 66), Size = new Size(494, 48), ForeColor = ModernDark, Font = new Font("Segoe UI", 9F) });
                Button cancel = ModernSecondaryButton("Zurück", 190, 166, 95);
                Button discard = ModernSecondaryButton("Verwerfen", 295, 166, 105);
                Button save = ModernPrimaryButton("Speichern", 410, 166, 105);
                // Each button's DialogResult closes the modal form with that value, so no click
                // handlers are needed.
                cancel.DialogResult = DialogResult.Cancel; discard.DialogResult = DialogResult.No; save.DialogResult = DialogResult.Yes;
                dialog.Controls.Add(cancel); dialog.Controls.Add(discard); dialog.Controls.Add(save);
                dialog.CancelButton = cancel; dialog.AcceptButton = save;
                return dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Returns true only when the confirm button closes the dialog; Cancel, Escape and window
        /// closing all return false.
        /// </summary>
        private bool ConfirmModern(string titleValue, string textValue, string confirmText)
        {
            using (Form dialog=ModernDialog(titleValue,new Size(540,245)))
            {
                dialog.Controls.Add(ModernDialogTitle(titleValue));
                dialog.Controls.Add(new Label{Text=textValue,Location=new Point(22,66),Size=new Size(490,88),Font=new Font("Segoe UI",9F),ForeColor=ModernDark});
                Button cancel=ModernSecondaryButton("Abbrechen",292,184,100), confirm=ModernPrimaryButton(confirmText,402,184,110); cancel.DialogResult=DialogResult.Cancel;confirm.DialogResult=DialogResult.OK;
                dialog.Controls.Add(cancel);dialog.Controls.Add(confirm);dialog.AcceptButton=confirm;dialog.CancelButton=cancel;
                return dialog.ShowDialog(ModernDialogOwner())==DialogResult.OK;
            }
        }

        /// <summary>
        /// Treats a session as online when the availableTargets list holds an AvailableTarget whose
        /// Session matches case-insensitively.
        /// </summary>
        private bool IsDeviceOnline(string id)
        {
            foreach(object raw in availableTargets.Items)
            {
                // Items of any other type in the list are skipped by the as cast.
                AvailableTarget target=raw as AvailableTarget;
                if(target!=null && string.Equals(target.Session,id,StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Steuerkanal je Ziel-PC: Aufträge laufen über die Relay-Aufträge dieser Klasse, die Antwort liegt danach in controlResponses/lastControlPayload.
        private readonly ConcurrentDictionary<string, PendingAction> controlResponses = new ConcurrentDictionary<string, PendingAction>(StringComparer.Ordinal);
        /// <summary>
        /// Guards lastControlPayload, which is written on the UI thread and read in the picker
        /// timers.
        /// </summary>
        private readonly ReaderWriterLockSlim controlPayloadLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Holds only the most recent answer of any request type; each write replaces the previous
        /// one.
        /// </summary>
        private object lastControlPayload;
        /// <summary>
        /// Selections waiting to be sent, keyed by session case-insensitively; an entry is removed
        /// only after a successful send.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> queuedMonitoredServices = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Queues a control request on the UI thread and returns true once it is queued, not once
        /// it has completed.
        /// </summary>
        private bool StartControlRequest(string type, string sessionId, Dictionary<string, object> payload)
        {
            // BeginInvoke needs a live window handle, so the request is refused before the handle
            // exists or after disposal.
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(sessionId) || IsDisposed || !IsHandleCreated) return false;
            // The payload is copied, so later changes by the caller do not affect the queued
            // request; null becomes empty.
            Dictionary<string, object> values = payload == null ? new Dictionary<string, object>() : new Dictionary<string, object>(payload);
            try
            {
                // BeginInvoke can be called from any thread, which is why the pickers can call
                // this from the thread pool.
                BeginInvoke((Action)async delegate { await RunControlRequest(type, sessionId, values); });
                return true;
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke throws this when the handle has gone away between the check above
                // and the call.
                return false;
            }
        }

        /// <summary>
        /// Builds the answer for one request type, stores it in the payload slot and then publishes
        /// a timestamped PendingAction for the polling pickers.
        /// </summary>
        private async Task RunControlRequest(string type, string sessionId, Dictionary<string, object> payload)
        {
            PendingAction pending = new PendingAction { Type = type, Session = sessionId };
            string answer = "";
            try
            {
                AvailableTarget target = FindAvailableTarget(sessionId);
                // An offline target becomes a failed response with this message rather than an
                // unhandled exception.
                if (target == null) throw new InvalidOperationException("Der Ziel-PC " + sessionId + " ist nicht online.");
                if (type == "list_services")
                {
                    List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                    // The service list comes from the target's cached catalog rather than a round
                    // trip; each row carries only a display string.
                    foreach (string service in MonitoringNames(target.ServiceCatalog)) rows.Add(new Dictionary<string, object> { { "display", service } });
                    // An empty catalog is reported as a failure so the picker shows a retry hint
                    // instead of an empty list.
                    if (rows.Count == 0) throw new InvalidOperationException("Der Ziel-PC hat seine Dienstliste noch nicht übertragen. Bitte die Auswahl in wenigen Sekunden erneut öffnen.");
                    answer = json.Serialize(rows);
                    pending.Ok = true;
                }
                else if (type == "list_service_restart_targets")
                {
                    List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                    foreach (string service in MonitoringNames(target.ServiceMonitoredServices)) rows.Add(new Dictionary<string, object> { { "kind", "service" }, { "name", service } });
                    foreach (string task in MonitoringNames(target.ServiceMonitoredTasks)) rows.Add(new Dictionary<string, object> { { "kind", "task" }, { "name", task } });
                    // Wrapped in a type/message/targets envelope because the restart picker reads
                    // message and then targets.
                    answer = json.Serialize(new Dictionary<string, object> { { "type", type }, { "message", new Dictionary<string, object> { { "targets", rows } } } });
                    pending.Ok = true;
                }
                else if (type == "restart_selected_service")
                {
                    // Any kind other than "task" is treated as a service.
                    bool isTask = Get(payload, "kind", "") == "task";
                    string name = Get(payload, "target", "");
                    // Each restart gets a new 32-hex-digit request id (Guid format N).
                    answer = await SendServiceMonitorRelayRequest(target, isTask ? "task-restart" : "service-restart", new Dictionary<string, object> { { isTask ? "task" : "service", name }, { "requestId", Guid.NewGuid().ToString("N") } });
                    pending.Ok = true;
                    Notify(SafeText(answer, isTask ? "Die Aufgabe wurde auf dem Ziel-PC neu gestartet." : "Der Dienst wurde auf dem Ziel-PC neu gestartet."), false);
                }
                else if (type == "set_ta_enabled")
                {
                    bool enabled = BoolValue(payload, "enabled");
                    // The enabled flag is passed twice, matching ConfigureRemoteTaAnalysis's
                    // parameters.
                    pending.Ok = await ConfigureRemoteTaAnalysis(target, enabled, enabled);
                    answer = pending.Ok ? (enabled ? "TA-Betrieb wurde am Ziel-PC aktiviert." : "TA-Betrieb wurde am Ziel-PC deaktiviert.") : "TA-Betrieb wurde am Ziel-PC nicht geändert.";
                }
                else throw new InvalidOperationException("Unbekannter Auftrag an den Ziel-PC: " + type);
            }
            catch (Exception ex)
            {
                // Long or empty exception messages are shortened or replaced by SafeText before
                // they are shown.
                answer = SafeText(ex.Message, "Der Auftrag an den Ziel-PC ist fehlgeschlagen.");
                pending.Ok = false;
                Notify(answer, true);
            }
            // The payload is written before the entry is published, so a picker that removes the
            // entry always finds this answer in the slot.
            controlPayloadLock.EnterWriteLock();
            try { lastControlPayload = answer; } finally { controlPayloadLock.ExitWriteLock(); }
            // The timestamp is what VerifyResponse checks for freshness.
            pending.ReceivedUtc = DateTime.UtcNow;
            // Keyed by type alone, so a newer request of the same type replaces an answer that was
            // not yet consumed.
            controlResponses[type] = pending;
        }

        /// <summary>
        /// Accepts only successful answers stamped less than 30 seconds ago; one stamped 31 seconds
        /// ago is rejected.
        /// </summary>
        private static bool VerifyResponse(PendingAction action)
        {
            return action != null && action.Ok && DateTime.UtcNow - action.ReceivedUtc < TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Decodes base64url by mapping '-' and '_' back to '+' and '/' and restoring the padding
        /// that base64url drops.
        /// </summary>
        private static byte[] FromBase64Url(string value)
        {
            string text = (value ?? "").Trim().Replace('-', '+').Replace('_', '/');
            // A remainder of 2 needs "==" and of 3 needs "="; a length of 3 becomes 4. A remainder
            // of 1 is never valid base64, and Convert.FromBase64String throws a FormatException
            // for it.
            switch (text.Length % 4)
            {
                case 2: text += "=="; break;
                case 3: text += "="; break;
            }
            return Convert.FromBase64String(text);
        }

        /// <summary>
        /// Reads a dictionary value as T with a fallback for null input, missing keys and null
        /// values.
        /// </summary>
        private static T Get<T>(Dictionary<string, object> values, string key, T fallback)
        {
            object value;
            if (values == null || key == null || !values.TryGetValue(key, out value) || value == null) return fallback;
            // Values already of type T are returned as they are.
            if (value is T) return (T)value;
            // Any non-null value can be read as a string, for example the number 5 becomes "5"
            // with invariant formatting.
            if (typeof(T) == typeof(string)) return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            System.Collections.IEnumerable items = value as System.Collections.IEnumerable;
            // A list read from JSON is rebuilt as typed rows; elements that are not dictionaries
            // are dropped silently.
            if (items != null && typeof(T) == typeof(List<Dictionary<string, object>>))
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                foreach (object item in items)
                {
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    if (row != null) rows.Add(row);
                }
                return (T)(object)rows;
            }
            // Any other type mismatch yields the fallback instead of throwing.
            return fallback;
        }

        /// <summary>
        /// Trims text, uses the fallback for null or blank, and caps the result at 400 characters:
        /// a 500-character message becomes 399 characters plus an ellipsis.
        /// </summary>
        private static string SafeText(string text, string fallback)
        {
            string value = (text ?? "").Trim();
            if (value.Length == 0) return fallback;
            return value.Length > 400 ? value.Substring(0, 399) + "…" : value;
        }

        private bool ReauthenticateAdmin(string titleValue, string textValue)
        {
            // The && short-circuits, so the online admin check runs only after the user has
            // confirmed.
            return ConfirmModern(titleValue, textValue + Environment.NewLine + Environment.NewLine + "Die Administratorberechtigung wird dazu bei JALDELIA erneut geprüft.", "Bestätigen") && RequireOnlineAdmin();
        }

        /// <summary>
        /// Logs a message and shows it in a modal box, re-posting itself to the UI thread when
        /// called from another thread.
        /// </summary>
        private void Notify(string text, bool error)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // A disposed or handle-less form makes BeginInvoke throw; the notice is then
                // dropped.
                try { BeginInvoke((Action)delegate { Notify(text, error); }); } catch (InvalidOperationException) { }
                return;
            }
            // The message is logged before the modal box blocks.
            Log(text);
            ShowModernMessage(error ? "Hinweis" : "JALDELIA", text, error);
        }

        // Auftrag zum Einschalten des TA-Betriebs am Ziel-PC.
        private Dictionary<string, object> TaEnablePayload()
        {
            return new Dictionary<string, object> { { "enabled", true } };
        }

        // Überträgt eine vorgemerkte Dienstauswahl als Überwachungskonfiguration an den Ziel-PC.
        private async void SendQueuedMonitoredServices(string sessionId)
        {
            // Re-posts itself to the UI thread first, because callers such as saveChanges may run
            // on a pool thread.
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)delegate { SendQueuedMonitoredServices(sessionId); }); } catch (InvalidOperationException) { }
                return;
            }
            string services;
            AvailableTarget target = FindAvailableTarget(sessionId);
            // The null-coalesced key keeps the lookup from throwing on a null session; nothing
            // happens when the target is offline or no selection is queued.
            if (target == null || !queuedMonitoredServices.TryGetValue(sessionId ?? "", out services)) return;
            try
            {
                // Only the services come from the queue; tasks and both schedules are taken from
                // the target's current values.
                string tasks = target.ServiceMonitoredTasks ?? "";
                // Monitoring is switched on when either list is non-empty; an empty service
                // selection with no tasks switches it off.
                await ConfigureRemoteServiceMonitoring(target, services.Length > 0 || tasks.Length > 0, services, tasks, target.ServiceRestartSchedule ?? "", target.ServiceTaskRestartSchedule ?? "");
                string sent;
                // The queued entry is removed only after the send succeeded, so a failed send is
                // retried on the next save while online.
                queuedMonitoredServices.TryRemove(sessionId, out sent);
            }
            catch (Exception ex)
            {
                Notify("Die Dienstauswahl konnte nicht an den Ziel-PC übertragen werden: " + SafeText(ex.Message, "keine Antwort"), true);
            }
        }

        /// <summary>
        /// Starts automatic recording in the window connected to this session unless one is already
        /// recording.
        /// </summary>
        private void EnsureDesktopRecording(string sessionId)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)delegate { EnsureDesktopRecording(sessionId); }); } catch (InvalidOperationException) { }
                return;
            }
            RemoteForm window = ConnectedSessionWindow(sessionId);
            // A non-null writer means recording is already running, so the flag is not set a
            // second time.
            if (window == null || window.videoRecordingWriter != null) return;
            // The pending flag is set before StartPendingAutoRecording is called, which this call
            // relies on.
            window.pendingModernAutoRecording = true;
            window.StartPendingAutoRecording();
        }

        /// <summary>
        /// Triggers one clipboard poll in the window connected to the session; failures are only
        /// logged.
        /// </summary>
        private async void RequestRemoteClipboardContent(string sessionId)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)delegate { RequestRemoteClipboardContent(sessionId); }); } catch (InvalidOperationException) { }
                return;
            }
            RemoteForm window = ConnectedSessionWindow(sessionId);
            if (window == null) return;
            try { await window.PollClipboard(); }
            catch (Exception ex) { Log("Zwischenablage konnte nicht abgeglichen werden: " + ex.Message); }
        }

        // Technikerfenster (dieses oder eine parallele Sitzung), das gerade mit dem Ziel-PC verbunden ist.
        private RemoteForm ConnectedSessionWindow(string sessionId)
        {
            // This form is inserted first, so it wins over a parallel session window connected to
            // the same PC.
            List<RemoteForm> windows = new List<RemoteForm>(parallelTechnicianSessions);
            windows.Insert(0, this);
            foreach (RemoteForm window in windows)
            {
                // A window counts only when alive, connected, not acting as host, and its session
                // text matches after trimming, case-insensitively.
                if (window != null && !window.IsDisposed && window.connected && !window.isHost && string.Equals(window.session.Text.Trim(), (sessionId ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return window;
            }
            return null;
        }
    }
}
