/*
 * Shows a modal settings dialog for one known device and applies the edits only when the user
 * saves. The alias, group, stored password, disk and offline warnings, recording and automation
 * flags, and the remote TA-analysis switch are held in the dialog's controls and in a captured
 * pendingPassword until then. Saving first runs RequireOnlineAdmin, which performs a server
 * handshake and checks the role. It then writes every field into the KnownDevice under deviceLock,
 * persists the list, and only after that pushes a changed TA flag to the online target through
 * SendTechnicianControl. Removal uses RemoveKnownDevice, which shares the same lock and
 * persistence, and LogSettingAudit records a successful save on the server or in the local log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
#pragma warning disable CS0414
#pragma warning disable CA1416
namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Builds the dialog from the device's current values and blocks until it closes, either
        /// through Save or Remove (both set DialogResult) or through the window being closed
        /// without changes.
        /// </summary>
        private void OpenKnownDeviceSettingsLegacy(KnownDevice device)
        {
            using (Form dialog = ModernDialog("Bekanntes Gerät", new Size(640, 895)))
            {
                // The handlers below capture this local, so password changes stay in memory and
                // reach device.Password only in the Save handler; cancelling the main dialog
                // discards them.
                string pendingPassword = device.Password;
                // A null result means the device is not currently available. Several controls
                // below use that to disable themselves and to choose their hint text.
                AvailableTarget settingsTarget = FindAvailableTarget(device.Id);
                // The live target's TA value takes precedence over the stored one, so the checkbox
                // shows what the target reports whenever it is online.
                bool initialTaSetting = settingsTarget != null ? settingsTarget.TaEnabled : device.TaEnabled;
                dialog.ClientSize = new Size(640, 895);
                dialog.Controls.Add(ModernDialogTitle(device.Id));
                dialog.Controls.Add(ModernDialogLabel("Aliasname", 22, 66));
                TextBox name = new TextBox { Text = device.Name, Location = new Point(22, 90), Width = 590 };
                dialog.Controls.Add(name);

                dialog.Controls.Add(ModernDialogLabel("Gruppe", 22, 132));
                ComboBox group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(22, 156), Width = 590 };
                // Index 0 is the placeholder for "no group". Selecting it saves its display text
                // as the group, because Save stores SelectedItem as-is.
                group.Items.Add("Computer ohne Gruppe");
                foreach (string groupName in technicianGroups) group.Items.Add(groupName);
                int selectedGroupIndex = 0;
                // The search starts at 1 so the placeholder is never matched; an unmatched group
                // stays at 0, and if names repeat case-insensitively, the last match wins.
                // Example: groups "Lager" and "Büro" with device.Group "büro" select index 2.
                for (int i = 1; i < group.Items.Count; i++)
                {
                    if (string.Equals(Convert.ToString(group.Items[i]), device.Group, StringComparison.OrdinalIgnoreCase))
                        selectedGroupIndex = i;
                }
                group.SelectedIndex = selectedGroupIndex;
                dialog.Controls.Add(group);

                dialog.Controls.Add(ModernDialogLabel("Gespeichertes Passwort", 22, 200));
                // The read-only field shows only a masked status, never the password itself. The
                // wording distinguishes a stored password from one changed in this dialog.
                TextBox passwordStatus = new TextBox
                {
                    Text = string.IsNullOrWhiteSpace(pendingPassword) ? "Kein Passwort gespeichert" : "••••••••••  (Passwort gespeichert)",
                    Location = new Point(22, 224),
                    Width = 328,
                    ReadOnly = true,
                    TabStop = false
                };
                dialog.Controls.Add(passwordStatus);
                Button changePassword = ModernSecondaryButton(string.IsNullOrWhiteSpace(pendingPassword) ? "Passwort setzen" : "Ändern", 360, 222, 120);
                // Opens a second modal prompt that is pre-filled with the pending password. Only
                // OK copies the input back into pendingPassword and updates the status and button
                // text; Cancel leaves everything as it was.
                changePassword.Click += delegate
                {
                    using (Form promptDialog = ModernDialog("Gespeichertes Passwort", new Size(640, 300)))
                    {
                        promptDialog.Controls.Add(ModernDialogTitle("Gespeichertes Passwort"));
                        promptDialog.Controls.Add(ModernDialogLabel("An diesem Task-PC", 22, 66));
                        TextBox passwordInput = new TextBox
                        {
                            Text = pendingPassword,
                            Location = new Point(22, 90),
                            Width = 590,
                            UseSystemPasswordChar = true
                        };
                        promptDialog.Controls.Add(passwordInput);
                        promptDialog.Controls.Add(new Label { Text = "Dieses Passwort wird erst bei „Speichern“ gesetzt.", Location = new Point(22, 124), Size = new Size(590, 22), ForeColor = ModernMuted });
                        Button passwordSave = ModernPrimaryButton("Passwort übernehmen", 318, 210, 150);
                        Button passwordCancel = ModernSecondaryButton("Abbrechen", 482, 210, 130);
                        promptDialog.Controls.Add(passwordSave);
                        promptDialog.Controls.Add(passwordCancel);
                        passwordSave.Click += delegate { promptDialog.DialogResult = DialogResult.OK; };
                        passwordCancel.Click += delegate { promptDialog.DialogResult = DialogResult.Cancel; };
                        promptDialog.AcceptButton = passwordSave;
                        promptDialog.CancelButton = passwordCancel;
                        if (promptDialog.ShowDialog(this) == DialogResult.OK)
                        {
                            // An empty or whitespace entry confirmed with OK acts like deleting
                            // the password, and the status text reflects that.
                            pendingPassword = passwordInput.Text;
                            passwordStatus.Text = string.IsNullOrWhiteSpace(pendingPassword) ? "Kein Passwort gespeichert" : "••••••••••  (noch nicht gespeichert)";
                            changePassword.Text = "Ändern";
                        }
                    }
                };
                dialog.Controls.Add(changePassword);
                Button deletePassword = ModernSecondaryButton("Löschen", 492, 222, 120);
                deletePassword.Click += delegate
                {
                    // Nothing changes unless the user answers Yes. The clear is still only pending
                    // until Save.
                    if (MessageBox.Show("Soll das gespeicherte Passwort für " + device.Id + " wirklich gelöscht werden? Die Änderung wird erst mit „Speichern“ wirksam.", "Passwort löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    pendingPassword = "";
                    passwordStatus.Text = "Kein Passwort gespeichert";
                    changePassword.Text = "Passwort setzen";
                };
                dialog.Controls.Add(deletePassword);



                dialog.Controls.Add(ModernDialogLabel("Speicherwarnung, wenn frei unter", 22, 268));
                // NumericUpDown rejects a Value outside Minimum–Maximum with an exception, so the
                // stored percentage is clamped first. For example, 0 becomes 1 and 150 becomes 99.
                NumericUpDown diskWarning = new NumericUpDown { Minimum = 1, Maximum = 99, Value = Math.Max(1, Math.Min(99, device.DiskWarningPercent)), Location = new Point(22, 294), Width = 110 };
                dialog.Controls.Add(diskWarning);
                dialog.Controls.Add(new Label { Text = "%", Location = new Point(140, 297), AutoSize = true, ForeColor = ModernDark });

                CheckBox automatic = new CheckBox { Text = "Sitzung automatisch aufzeichnen", Checked = device.AutoRecording, Location = new Point(22, 346), AutoSize = true };
                dialog.Controls.Add(automatic);
                // The box stays disabled while the target is offline. At save time its state is
                // sent only if a target is found and the value differs from what the target
                // reports.
                CheckBox taAnalysis = new CheckBox { Text = "TA-Analyse am Ziel-PC aktivieren", Checked = initialTaSetting, Enabled = settingsTarget != null, Location = new Point(22, 382), AutoSize = true };
                dialog.Controls.Add(taAnalysis);
                dialog.Controls.Add(new Label
                {
                    Text = settingsTarget == null ? "Nur möglich, wenn der Ziel-PC online ist."
                        : "Die Einstellung wird verschlüsselt über das JALDELIA-Relay an den Supportclient übertragen.",
                    Location = new Point(42, 407), Size = new Size(550, 34), ForeColor = ModernMuted
                });
                // This is evaluated once, when the dialog opens, with an exact comparison. It
                // disables the admin-only controls below and also masks their values on save.
                bool adminSettings = jaldeLiaRole == "admin";
                CheckBox autoTicket = new CheckBox { Text = "Ticket für diesen Computer automatisch öffnen oder fortsetzen", Checked = device.AutoTicketEnabled, Location = new Point(22, 448), AutoSize = true, Enabled = adminSettings };
                dialog.Controls.Add(autoTicket);
                CheckBox startScreenshot = new CheckBox { Text = "Start-Screenshot für diesen Computer automatisch erstellen", Checked = device.StartScreenshotEnabled, Location = new Point(22, 478), AutoSize = true, Enabled = adminSettings };
                dialog.Controls.Add(startScreenshot);
                dialog.Controls.Add(new Label
                {
                    Text = adminSettings ? "Beide Einstellungen gelten nur für dieses Gerät."
                        : "Nur Administratoren dürfen Ticketautomatik und Start-Screenshot ändern.",
                    Location = new Point(42, 508), Size = new Size(550, 30), ForeColor = ModernMuted
                });

                CheckBox offlineAlert = new CheckBox { Text = "Warnung, wenn offline länger als", Checked = device.OfflineAlertEnabled, Location = new Point(22, 548), AutoSize = true, Enabled = adminSettings };
                dialog.Controls.Add(offlineAlert);
                // The stored minutes are clamped to 1–10080, which is seven days in minutes, for
                // the same NumericUpDown range reason as the disk warning.
                NumericUpDown offlineMinutes = new NumericUpDown { Minimum = 1, Maximum = 10080, Value = Math.Max(1, Math.Min(10080, device.OfflineAfterMinutes)), Location = new Point(265, 546), Width = 90, Enabled = adminSettings };
                dialog.Controls.Add(offlineMinutes);
                dialog.Controls.Add(new Label { Text = "Minuten", Location = new Point(364, 550), AutoSize = true, ForeColor = ModernDark });
                dialog.Controls.Add(ModernDialogLabel("Abweichende E-Mail (leer = angemeldeter Admin)", 22, 584));
                TextBox offlineEmail = new TextBox { Text = device.OfflineAlertEmail, Location = new Point(22, 608), Width = 590, Enabled = adminSettings };
                dialog.Controls.Add(offlineEmail);
                CheckBox emailAction = new CheckBox { Text = "E-Mail senden", Checked = device.OfflineAlertEmailEnabled, Location = new Point(22, 646), AutoSize = true, Enabled = adminSettings };
                dialog.Controls.Add(emailAction);
                CheckBox emergencyAction = new CheckBox { Text = "Notruf auslösen (JALDELIA-Notfallticket)", Checked = device.OfflineAlertEmergencyEnabled, Location = new Point(170, 646), AutoSize = true, Enabled = adminSettings };
                dialog.Controls.Add(emergencyAction);
                dialog.Controls.Add(new Label
                {
                    Text = adminSettings ? "Offline-Warnungen werden serverseitig einmal pro Ausfall gesendet."
                        : "Nur Administratoren dürfen Offline-Warnungen ändern.",
                    Location = new Point(22, 676), Size = new Size(590, 32), ForeColor = ModernMuted
                });
                Button serviceSettings = ModernSecondaryButton("Dienste überwachen …", 22, 722, 170);
                // Service monitoring is offered only for an online target that runs unattended.
                serviceSettings.Enabled = settingsTarget != null && settingsTarget.Unattended;
                dialog.Controls.Add(serviceSettings);
                Button serviceRestart = ModernSecondaryButton("Dienst / Aufgabe neu starten …", 202, 722, 210);
                // Restart additionally requires the target to list at least one monitored service
                // or task.
                serviceRestart.Enabled = settingsTarget != null && settingsTarget.Unattended
                    && (!string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredServices) || !string.IsNullOrWhiteSpace(settingsTarget.ServiceMonitoredTasks));
                dialog.Controls.Add(serviceRestart);
                dialog.Controls.Add(new Label
                {
                    Text = settingsTarget == null ? "Dienstüberwachung steht bereit, sobald der unbeaufsichtigte Client online ist."
                        : settingsTarget.Unattended ? "Dienste und Aufgaben werden am Ziel-PC ausgewählt; Neustarts sind doppelt zu bestätigen."
                        : "Dienstüberwachung ist nur bei unbeaufsichtigtem Zugriff zulässig.",
                    Location = new Point(22, 760), Size = new Size(590, 32), ForeColor = ModernMuted
                });
                // Both service buttons only show informational messages; neither sends anything to
                // the target.
                serviceSettings.Click += delegate { MessageBox.Show(dialog, "Dienste und Aufgaben werden am Ziel-PC ausgewählt; Neustarts sind doppelt zu bestätigen.", "Dienstüberwachung", MessageBoxButtons.OK, MessageBoxIcon.Information); };
                serviceRestart.Click += delegate { MessageBox.Show(dialog, "Der serverseitige Monitor installiert automatisch die letzte JALDELIA-Version und prüft danach die gewählten Dienste.", "Dienstüberwachung", MessageBoxButtons.OK, MessageBoxIcon.Information); };

                Button remove = ModernSecondaryButton("Gerät entfernen", 22, 820, 130);
                Button save = ModernPrimaryButton("Speichern", 492, 818, 120);
                dialog.Controls.Add(remove);
                dialog.Controls.Add(save);
                // The confirmation defaults to No (Button2). On Yes the device is removed and
                // persisted immediately, without the online-admin check that Save performs, and
                // the dialog closes with OK.
                remove.Click += (sender, e) => {
                    DialogResult answer = MessageBox.Show(this, "Löscht JALDELIA wirklich das Gerät " + device.Id + " aus BEKANNTE GERÄTE? Diese Aktion kann nicht rückgängig gemacht werden.", "Gerät entfernen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (answer != DialogResult.Yes) return;
                    RemoveKnownDevice(device);
                    dialog.DialogResult = DialogResult.OK;
                };
                // This is an async handler, so the dialog stays responsive while the TA change is
                // awaited, and it closes only when the whole sequence succeeds.
                save.Click += async delegate
                {
                    // This runs a synchronous server handshake and stops unless the user is an
                    // online administrator. The handler has already shown a message when it
                    // returns false.
                    if (!RequireOnlineAdmin()) return;
                    // Non-admins keep the stored minutes. Because the control's minimum is 1, the
                    // check below can only trigger when that stored value is below 1 and any alert
                    // box is checked.
                    int offlineAfterMinutes = adminSettings ? (int)offlineMinutes.Value : device.OfflineAfterMinutes;
                    if ((offlineAlert.Checked || emailAction.Checked || emergencyAction.Checked) && offlineAfterMinutes < 1)
                    {
                        MessageBox.Show("Der Alarmzeitraum muss mindestens eine Minute betragen.", "Offline-Warnung", MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                    }
                    lock (deviceLock)
                    {
                        // Admin-only flags are ANDed with adminSettings as captured at open time,
                        // so they are forced off if the dialog was opened without admin rights.
                        // The alert e-mail and the group text are trimmed.
                        device.Name = name.Text.Trim(); device.Group = (group.SelectedItem as string ?? "").Trim(); device.OfflineAlertEnabled = adminSettings && offlineAlert.Checked; device.OfflineAfterMinutes = Math.Max(1, offlineAfterMinutes); device.OfflineAlertEmailEnabled = adminSettings && emailAction.Checked; device.OfflineAlertEmergencyEnabled = adminSettings && emergencyAction.Checked; device.OfflineAlertEmail = offlineEmail.Text.Trim(); device.DiskWarningPercent = (int)diskWarning.Value; device.AutoRecording = automatic.Checked; device.AutoTicketEnabled = adminSettings && autoTicket.Checked; device.StartScreenshotEnabled = adminSettings && startScreenshot.Checked;
                        device.Password = pendingPassword;
                        // Every save resets the service-monitor profile to "OFF" and clears both
                        // lists, whatever they held before.
                        device.ServiceMonitorProfile = "OFF";
                        device.ServiceMonitoredServices = ""; device.ServiceMonitoredTasks = "";
                    }
                    // Everything except the TA flag is persisted before the remote call, so these
                    // edits remain saved even if the TA push fails.
                    SaveKnownDevices();
                    // The target is looked up again because its availability may have changed
                    // while the dialog was open.
                    AvailableTarget target = FindAvailableTarget(device.Id);
                    if (target != null && taAnalysis.Checked != target.TaEnabled)
                    {
                        if (await SendTechnicianControl(target, "setTaEnabled", "taEnabled", taAnalysis.Checked))
                        {
                            lock (deviceLock)
                            {
                                // Every known entry with the same Id, compared case-insensitively,
                                // receives the new TA value, not only the edited instance.
                                foreach (KnownDevice known in knownDevices)
                                    if (string.Equals(known.Id, device.Id, StringComparison.OrdinalIgnoreCase)) known.TaEnabled = taAnalysis.Checked;
                            }
                            SaveKnownDevices();
                        }
                        else
                        {
                            // On failure the handler returns without closing the dialog or writing
                            // the audit entry, so the user can retry or cancel.
                            MessageBox.Show(dialog, "Die TA-Analyse konnte nicht gesetzt werden. In diesem Moment konnten keine Werte gespeichert werden.", "JALDELIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    // The audit entry has an empty detail, so only the action and the device Id
                    // are logged.
                    LogSettingAudit("Gerät konfiguriert", "" , device.Id);
                    RefreshModernDeviceCards(); Log("Bekanntes Gerät gespeichert: " + device.Id); dialog.DialogResult = DialogResult.OK;
                };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Guards knownDevices and the KnownDevice fields written in this class. Both the save path
        /// and the remove path take it before mutating.
        /// </summary>
        private readonly object deviceLock = new object();

        /// <summary>
        /// Does nothing for null. Otherwise it removes the entry under the lock, then persists and
        /// redraws the device cards outside the lock.
        /// </summary>
        private void RemoveKnownDevice(KnownDevice device)
        {
            if (device == null) return;
            lock (deviceLock)
            {
                knownDevices.Remove(device);
            }
            SaveKnownDevices();
            RefreshModernDeviceCards();
        }

        /// <summary>
        /// Passes three gates in order, and each failure shows its own message and returns false: a
        /// configured server API, a successful handshake, and the admin role that the handshake
        /// yields.
        /// </summary>
        private bool RequireOnlineAdmin()
        {
            if (!JaldeLiaApiConfigured())
            {
                ShowModernMessage("JALDELIA-Anmeldung erforderlich", "Geräteeinstellungen können nur mit einer aktiven JALDELIA-Anmeldung gespeichert werden.", true);
                return false;
            }
            try
            {
                // The handshake reports the program version with the technician role, and its
                // reply is applied before the role check below reads jaldeLiaRole.
                ApplyJaldeLiaIdentity(JaldeLiaPostJson("remote-api.php", "program-handshake", new Dictionary<string, object>
                {
                    { "program_version", Application.ProductVersion },
                    { "role", "technician" }
                }));
            }
            catch (Exception ex)
            {
                // A network or server error is turned into a user-facing message instead of
                // propagating to the Save click handler.
                ShowModernMessage("JALDELIA nicht erreichbar", FriendlyJaldeLiaError(ex), true);
                return false;
            }
            // Unlike the open-time check in the dialog, this comparison ignores case.
            if (!string.Equals(jaldeLiaRole, "admin", StringComparison.OrdinalIgnoreCase))
            {
                ShowModernMessage("Administratorrechte erforderlich", "Nur JALDELIA-Administratoren dürfen die Einstellungen bekannter Geräte ändern.", true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the pair "setTaEnabled"/"taEnabled" is handled, and it is delegated to
        /// ConfigureRemoteTaAnalysis. A null target or any other pair returns false, and an unknown
        /// pair is also logged.
        /// </summary>
        private async Task<bool> SendTechnicianControl(AvailableTarget target, string action, string key, bool value)
        {
            if (target == null) return false;
            if (action == "setTaEnabled" && key == "taEnabled")
                return await ConfigureRemoteTaAnalysis(target, value, false);
            Log("Techniker-Steuerbefehl wird nicht unterstützt: " + action + " (" + key + ")");
            return false;
        }

        private void LogSettingAudit(string action, string detail, string deviceId)
        {
            // Builds "action · deviceId" and appends " · detail" only when detail has content. For
            // example, "Gerät konfiguriert" with "PC-01" and an empty detail gives "Gerät
            // konfiguriert · PC-01".
            string message = action + " · " + deviceId + (string.IsNullOrWhiteSpace(detail) ? "" : " · " + detail);
            // Without a configured server API, the entry goes only to the local log.
            if (!JaldeLiaApiConfigured())
            {
                Log("Einstellungsprotokoll: " + message);
                return;
            }
            // The post runs on a thread-pool task without being awaited, and every exception is
            // swallowed, so a failed audit upload never blocks or fails the save.
            Task.Run(delegate
            {
                try
                {
                    JaldeLiaPostJson("remote-api.php", "log-event", new Dictionary<string, object>
                    {
                        { "event", "settings.device" },
                        { "message", message },
                        { "device_id", deviceId ?? "" },
                        { "client_version", JaldeLiaVersion }
                    });
                }
                catch { }
            });
        }
    }
}
#pragma warning restore CA1416
#pragma warning restore CS0414
