/*
 * Builds and runs the modal device-settings dialog for a KnownDevice and writes the edited values
 * back to the device, the remote target and the local device list. ShowModernDeviceSettings lays
 * out the cards and wires change handlers that share local state, such as pendingPassword,
 * initialTaSetting and the revert flag, through closures. Its save lambda validates the input,
 * pushes a changed TA setting to the remote target, awaits the offline-alert, catalog and
 * credential saves, and only then updates the device and the local list. ShowDeviceSettings,
 * ShowJaldeLiaDeviceSettings and ShowSupportClientSettings all lead into the same dialog, and the
 * last one first adds an unlisted device to knownDevices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using JaldeLiaRemoteShared;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        #region Modernes Geräte-Einstellungsmenü

        /// <summary>
        /// Applies dialog values that were collected beforehand, using the same sequence as the
        /// save lambda in ShowModernDeviceSettings. The order matters: the remote TA change is
        /// tried first, and a false result returns before the device is touched. A declined PIN or
        /// a relay failure therefore leaves both the device and the stored data as they were.
        /// </summary>
        private async void SaveModernSettings(string configuredName, KnownDevice device, Form dialog, string selectedGroup, string pendingPassword, int diskWarningPercent, bool automatic, bool taEnabled, bool autoTicketEnabled, bool startScreenshotEnabled, bool offlineAlertEnabled, int offlineAfterMinutes, string offlineAlertEmail, bool offlineAlertEmailEnabled, bool offlineAlertEmergencyEnabled, bool adminSettings, Button save, bool initialTaSetting, AvailableTarget settingsTarget)
        {
            // A blank name falls back to the device id. For example, "  " becomes device.Id and "
            // Lager 2 " becomes "Lager 2".
            string name = string.IsNullOrWhiteSpace(configuredName) ? device.Id : configuredName.Trim();
            string groupName = selectedGroup;
            // An enabled offline alert needs at least one delivery channel. Alert on with both
            // e-mail and emergency off is rejected here, before the button is disabled. Non-admin
            // callers skip this check because those fields are not applied for them.
            if (adminSettings && offlineAlertEnabled && !offlineAlertEmailEnabled && !offlineAlertEmergencyEnabled)
            {
                ShowModernMessage("Offline-Warnung", "Bitte E-Mail oder Notruf auswählen.", true);
                return;
            }

            // Disabling the button blocks a second click while the awaits below run. The finally
            // block restores it.
            save.Enabled = false;
            save.Text = "Speichert …";
            try
            {
                // The remote call happens only when the TA choice differs from the value last
                // applied remotely. Passing false makes ConfigureRemoteTaAnalysis prompt for the
                // PIN itself. Without a target, the value is only stored locally.
                if (settingsTarget != null && taEnabled != initialTaSetting && !await ConfigureRemoteTaAnalysis(settingsTarget, taEnabled, false))
                    return;

                // The device is updated before the awaited saves because SaveJaldeLiaOfflineAlert
                // and SaveJaldeLiaDeviceCatalog receive the device object itself.
                device.Name = name;
                device.Group = groupName;
                device.Password = pendingPassword;
                device.DiskWarningPercent = diskWarningPercent;
                device.AutoRecording = automatic;
                device.TaEnabled = taEnabled;
                // Alert, ticket and screenshot fields change only for admins, so a non-admin save
                // keeps the device's existing values.
                if (adminSettings)
                {
                    device.AutoTicketEnabled = autoTicketEnabled;
                    device.StartScreenshotEnabled = startScreenshotEnabled;
                    device.OfflineAlertEnabled = offlineAlertEnabled;
                    device.OfflineAfterMinutes = offlineAfterMinutes;
                    device.OfflineAlertEmail = offlineAlertEmail;
                    device.OfflineAlertEmailEnabled = offlineAlertEmailEnabled;
                    device.OfflineAlertEmergencyEnabled = offlineAlertEmergencyEnabled;
                    await SaveJaldeLiaOfflineAlert(device);
                }
                await SaveJaldeLiaDeviceCatalog(device);
                // The credential is saved under the new name with the pending password; an empty
                // string after deletion is passed on unchanged.
                await SaveJaldeLiaDeviceCredential(device.Id, device.Name, device.Password);
                // Whatever the awaited calls did to the device object, these assignments leave it
                // holding the dialog's values before the local list is written.
                device.Name = name;
                device.Group = groupName;
                device.Password = pendingPassword;
                device.DiskWarningPercent = diskWarningPercent;
                device.AutoRecording = automatic;
                device.TaEnabled = taEnabled;
                if (adminSettings)
                {
                    device.AutoTicketEnabled = autoTicketEnabled;
                    device.StartScreenshotEnabled = startScreenshotEnabled;
                    device.OfflineAlertEnabled = offlineAlertEnabled;
                    device.OfflineAfterMinutes = offlineAfterMinutes;
                    device.OfflineAlertEmail = offlineAlertEmail;
                    device.OfflineAlertEmailEnabled = offlineAlertEmailEnabled;
                    device.OfflineAlertEmergencyEnabled = offlineAlertEmergencyEnabled;
                }
                // The local list is persisted only after every remote save has succeeded. An
                // exception from any await jumps to the catch block, so the dialog stays open and
                // nothing is written locally.
                SaveKnownDevices();
                // Setting OK before Close lets the caller of ShowDialog take its OK path and skip
                // the cancel-path password handling.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                RefreshModernDeviceCards();
            }
            catch (Exception ex) { ShowModernMessage("Geräteeinstellungen nicht gespeichert", FriendlyJaldeLiaError(ex), true); }
            finally
            {
                // A successful save closes the dialog, so the button is restored only after an
                // early return or a caught error, while the dialog still exists.
                if (!dialog.IsDisposed)
                {
                    save.Enabled = true;
                    save.Text = "Speichern";
                }
            }
        }

        /// <summary>
        /// Holds the form, device and dialog so that Remove can be attached as an ordinary event
        /// handler. All three fields must be set before the handler fires.
        /// </summary>
        private sealed class ModernDeviceSettingsActions
        {
            public RemoteForm form;
            public KnownDevice device;
            public Form dialog;
            public void Remove(object sender, EventArgs e)
            {
                // Declining the confirmation leaves the list and the dialog untouched.
                if (!form.ConfirmModern("Gerät entfernen", "Soll dieses bekannte Gerät wirklich entfernt werden?", "Entfernen")) return;
                form.knownDevices.Remove(device);
                form.SaveKnownDevices();
                // Cancel rather than OK means ShowModernDeviceSettings runs its cancel-path
                // password comparison after the dialog returns.
                dialog.DialogResult = DialogResult.Cancel;
                dialog.Close();
                form.RefreshModernDeviceCards();
            }
        }

        /// <summary>
        /// Groups the input controls so the handlers and the save lambda reach them through one
        /// object. It is created empty and filled while the layout is built.
        /// </summary>
        private sealed class ModernDeviceSettingsControls
        {
            public TextBox name;
            public ComboBox group;
            public TextBox passwordStatus;
            public NumericUpDown diskWarning;
            public CheckBox automatic;
            public CheckBox taAnalysis;
            public CheckBox autoTicket;
            public CheckBox startScreenshot;
            public CheckBox offlineAlert;
            public NumericUpDown offlineMinutes;
            public TextBox offlineEmail;
            public CheckBox emailAction, emergencyAction;
        }

        /// <summary>
        /// Builds the dialog, wires its handlers, shows it modally and disposes it. When the result
        /// is not OK, it reconciles a password that was changed only in the dialog. The call blocks
        /// until the dialog closes.
        /// </summary>
        private void ShowModernDeviceSettings(KnownDevice device)
        {
            // Fixed heights for each operating mode. The chosen value is passed both as the height
            // and as the dialog size, and the panel below is sized from it.
            const int adminSettingsHeight = 1228;
            const int compactDeviceHeight = 1084;
            const int standardClientHeight = 860;
            const int dedicatedSessionHeight = 1178;
            const int remoteDeviceHeight = 1086;
            // The role is trimmed and compared case-insensitively, so " admin " counts as admin
            // and a null role counts as non-admin.
            bool adminSettings = string.Equals((jaldeLiaRole ?? "").Trim(), "ADMIN", StringComparison.OrdinalIgnoreCase);
            // Trace: admin always gets 1228. Otherwise, a dedicated session without an active
            // ticket session gets 1178. Otherwise, a dedicated session or a configured API gets
            // 1086. Otherwise, a program key gives 860, and anything else gives 1084.
            int dialogHeight = adminSettings ? adminSettingsHeight : (isDedicatedSession && !jaldeLiaTicketSessionActive ? dedicatedSessionHeight : (isDedicatedSession || jaldeLiaConfigured ? remoteDeviceHeight : (hasJaldeLiaProgramKey ? standardClientHeight : compactDeviceHeight)));
            ModernMessageDialog dlg = new ModernMessageDialog("device-settings", "Gerät bearbeiten", "Anzeigename, Organisationseinheit und Sicherheitsoptionen.", dialogHeight, new Size(1040, dialogHeight));
            dlg.BackColor = ModernBackground;
            ModernDeviceSettingsActions actions = new ModernDeviceSettingsActions();
            actions.form = this;
            actions.device = device;
            actions.dialog = dlg;
            ModernDeviceSettingsControls controls = new ModernDeviceSettingsControls();

            int margin = dlg.ScaleValue(24);
            int top = dlg.ActionTop + dlg.ScaleValue(14);
            // The panel leaves one margin on each side.
            int panelWidth = dlg.ClientSize.Width - margin * 2;
            Panel panel = new Panel { Location = new Point(margin, top), Size = new Size(panelWidth, dialogHeight - top - dlg.ScaleValue(30)), BackColor = Bg };
            Panel header = new Panel { Dock = DockStyle.Top, Height = dlg.ScaleValue(96), BackColor = Bg };
            panel.Controls.Add(header);
            Label nameLabel = Lbl("Anzeigename"); nameLabel.Font = new Font("Segoe UI", dlg.ScaleFloat(9.2f), FontStyle.Bold); nameLabel.Location = new Point(0, dlg.ScaleValue(18));
            header.Controls.Add(nameLabel);
            // With no name, the box shows the id, matching the save fallback, so saving an
            // untouched box keeps the id as the name.
            controls.name = new TextBox { Location = new Point(dlg.ScaleValue(172), dlg.ScaleValue(12)), Size = new Size(panel.Width - dlg.ScaleValue(196), dlg.ScaleValue(46)), Text = string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name, Font = new Font("Segoe UI", dlg.ScaleFloat(15f)), BorderStyle = BorderStyle.FixedSingle, BackColor = Bg };
            dlg.AddStandardCloseButton();
            dlg.AddStandardCloseButton();
            KeepCaretAtEnd(controls.name);
            header.Controls.Add(controls.name);
            header.Controls.Add(dlg.MakeLabel("Bezeichnung der Organisationseinheit (OE), unter der dieses Gerät ausgewählt werden kann.", new Rectangle(dlg.ScaleValue(172), dlg.ScaleValue(62), panel.Width - dlg.ScaleValue(196), dlg.ScaleValue(24)), 8.8f, true));
            dlg.AddStandardCloseButton();
            Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg };
            // SendToBack puts the header last in z-order, which WinForms docks first. The Top
            // header thus claims its strip before the Fill body takes the remaining space.
            panel.Controls.Add(body); panel.Controls.Add(header); header.SendToBack(); dlg.Controls.Add(panel);
            int grid = dlg.ScaleValue(14);
            Panel availability = ModernCard(dlg.ScaleValue(20), dlg.ScaleValue(20), dlg.ScaleValue(660), dlg.ScaleValue(154), body);
            availability.Controls.Add(dlg.MakeLabel("Organisationseinheit (OE):", new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(18), dlg.ScaleValue(280), dlg.ScaleValue(24)), 9.8f, true));
            controls.group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", dlg.ScaleFloat(11.2f)), Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(52)), Width = dlg.ScaleValue(620) };
            // Index 0 is the placeholder for "no OE"; the save lambda maps index 0 or less to an
            // empty group.
            controls.group.Items.Add("— Nicht zugeordnet —");
            foreach (string group in technicianGroups) controls.group.Items.Add(group);
            string selectedGroup = string.IsNullOrWhiteSpace(device.Group) ? "" : device.Group.Trim();
            // The match is case-insensitive, and SelectedItem takes the list's own spelling. A
            // stored "lager" matching "Lager" is therefore saved back as "Lager".
            bool deviceHasSelectedGroup = !string.IsNullOrWhiteSpace(selectedGroup) && technicianGroups.Any(group => string.Equals(group, selectedGroup, StringComparison.OrdinalIgnoreCase));
            if (deviceHasSelectedGroup) controls.group.SelectedItem = technicianGroups.First(group => string.Equals(group, selectedGroup, StringComparison.OrdinalIgnoreCase));
            else controls.group.SelectedIndex = 0;
            availability.Controls.Add(controls.group);
            // There are three cases: a matched group, no group, or a stored group missing from
            // technicianGroups. In the last case the combo shows the placeholder, so saving writes
            // "" and removes the assignment.
            string helpText = deviceHasSelectedGroup
                ? "Aktuell: " + selectedGroup + " - Die Zuordnung wird im Gerätekatalog gespeichert."
                : (string.IsNullOrWhiteSpace(selectedGroup)
                    ? "Gerät ist gegenwärtig keiner Organisationseinheit zugeordnet."
                    : "Achtung: Die ursprüngliche OE »" + selectedGroup + "« ist aktuell nicht verfügbar, daher sichtbar auf „nicht zugeordnet“ gestellt. Die Zuordnung wird nach dem Speichern entfernt.");
            availability.Controls.Add(dlg.MakeLabel(helpText, new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(102), dlg.ScaleValue(620), dlg.ScaleValue(38)), 8.6f, false));
            Panel password = ModernCard(grid, dlg.ScaleValue(192), dlg.ScaleValue(660), dlg.ScaleValue(146), body);
            password.Controls.Add(dlg.MakeLabel("Passwort:", new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(18), dlg.ScaleValue(280), dlg.ScaleValue(24)), 9.8f, true));
            // Shows only a mask or a "none" text, never the password. The box is read-only and
            // skipped by Tab.
            controls.passwordStatus = new TextBox { Text = string.IsNullOrWhiteSpace(device.Password) ? "Kein Passwort gespeichert" : "••••••••••", BackColor = Bg, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f), Margin = new Padding(0, 4, dlg.ScaleValue(18), 0), Padding = new Padding(0), ReadOnly = true, TabStop = false, Width = dlg.ScaleValue(330) };
            password.Controls.Add(controls.passwordStatus);
            Button changePassword = dlg.MakeSecondary(string.IsNullOrWhiteSpace(device.Password) ? "Passwort setzen" : "Erneut ändern", new Rectangle(dlg.ScaleValue(430), dlg.ScaleValue(42), dlg.ScaleValue(190), dlg.ScaleValue(52)));
            password.Controls.Add(changePassword);
            Button deletePassword = dlg.MakeSecondary("Passwort löschen", new Rectangle(dlg.ScaleValue(230), dlg.ScaleValue(42), dlg.ScaleValue(190), dlg.ScaleValue(52)));
            password.Controls.Add(deletePassword);
            password.Controls.Add(dlg.MakeLabel("Remote- und Split-Berechtigung für dieses Gerät. Nicht Windows-Benutzerpasswort.", new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(98), dlg.ScaleValue(610), dlg.ScaleValue(34)), 8.4f, true));
            // Edits to the password live only in this local until a save succeeds. The change and
            // delete handlers never touch device.Password.
            string pendingPassword = device.Password ?? string.Empty;
            Panel disk = ModernCard(grid, dlg.ScaleValue(360), dlg.ScaleValue(660), dlg.ScaleValue(98), body);
            disk.Controls.Add(dlg.MakeLabel("Signal bei freiem Speicher unter:", new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(10), dlg.ScaleValue(420), dlg.ScaleValue(24)), 10f, true));
            // NumericUpDown requires Value to lie between Minimum and Maximum, so a stored
            // DiskWarningPercent outside 1–99 makes this initializer throw. The same rule applies
            // to OfflineAfterMinutes with 1–240.
            controls.diskWarning = new NumericUpDown { Minimum = 1, Maximum = 99, Value = device.DiskWarningPercent, Width = dlg.ScaleValue(78), Font = new Font("Segoe UI", 11f) };
            controls.diskWarning.Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(51));
            disk.Controls.Add(controls.diskWarning);
            Label diskPercent = dlg.MakeLabel("% freier Speicher", new Rectangle(dlg.ScaleValue(112), dlg.ScaleValue(52), dlg.ScaleValue(220), dlg.ScaleValue(28)), 11f, false); diskPercent.TextAlign = ContentAlignment.MiddleLeft; disk.Controls.Add(diskPercent);
            Panel functional = ModernCard(dlg.ScaleValue(20), dlg.ScaleValue(474), dlg.ScaleValue(660), dlg.ScaleValue(506), body);
            functional.Controls.Add(dlg.MakeLabel("Funktionen", new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(18), dlg.ScaleValue(300), dlg.ScaleValue(24)), 10f, true));
            controls.automatic = new CheckBox { Text = "Aufzeichnungen automatisch starten", Checked = device.AutoRecording, Font = new Font("Segoe UI", 12f), Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(50)), Size = new Size(dlg.ScaleValue(600), dlg.ScaleValue(38)) }; functional.Controls.Add(controls.automatic);
            controls.taAnalysis = new CheckBox { Text = "TA-Auswertung der Windows-Ereignisse", Checked = device.TaEnabled, Font = new Font("Segoe UI", 12f), Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(112)), Size = new Size(dlg.ScaleValue(600), dlg.ScaleValue(42)) }; functional.Controls.Add(controls.taAnalysis);
            controls.autoTicket = new CheckBox { Text = "Ticket aus TA-Bericht automatisch erzeugen", Checked = device.AutoTicketEnabled, Font = new Font("Segoe UI", 12f), Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(174)), Size = new Size(dlg.ScaleValue(600), dlg.ScaleValue(42)) }; functional.Controls.Add(controls.autoTicket);
            controls.startScreenshot = new CheckBox { Text = "Screenshot beim Programmstart", Checked = device.StartScreenshotEnabled, Font = new Font("Segoe UI", 12f), Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(236)), Size = new Size(dlg.ScaleValue(600), dlg.ScaleValue(42)) }; functional.Controls.Add(controls.startScreenshot);
            controls.offlineAlert = new CheckBox { Text = "Alarm bei nicht erreichbarem Dienst senden", Checked = device.OfflineAlertEnabled, Font = new Font("Segoe UI", 12f), Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(298)), Size = new Size(dlg.ScaleValue(600), dlg.ScaleValue(42)) }; functional.Controls.Add(controls.offlineAlert);
            Panel offlinePanel = new Panel { Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(354)), Size = new Size(dlg.ScaleValue(620), dlg.ScaleValue(122)), BackColor = Color.White }; functional.Controls.Add(offlinePanel);
            controls.offlineMinutes = new NumericUpDown { Minimum = 1, Maximum = 240, Value = device.OfflineAfterMinutes, Width = dlg.ScaleValue(78), Font = new Font("Segoe UI", 11f) }; controls.offlineMinutes.Location = new Point(dlg.ScaleValue(20), dlg.ScaleValue(18)); offlinePanel.Controls.Add(controls.offlineMinutes);
            Label offlineLabel = new Label { Text = "Minuten ohne Rückmeldung (1–240)", Font = new Font("Segoe UI", 11f), Location = new Point(dlg.ScaleValue(112), dlg.ScaleValue(20)), Size = new Size(dlg.ScaleValue(430), dlg.ScaleValue(28)) }; offlinePanel.Controls.Add(offlineLabel);
            offlinePanel.Controls.Add(dlg.MakeLabel("E-Mail-Empfänger:", new Rectangle(dlg.ScaleValue(20), dlg.ScaleValue(62), dlg.ScaleValue(150), dlg.ScaleValue(24)), 9f, true));
            controls.offlineEmail = new TextBox { Text = device.OfflineAlertEmail ?? "", Location = new Point(dlg.ScaleValue(182), dlg.ScaleValue(58)), Width = dlg.ScaleValue(420), Font = new Font("Segoe UI", 10.5f) }; offlinePanel.Controls.Add(controls.offlineEmail);
            controls.emailAction = new CheckBox { Text = "E-Mail senden", Checked = device.OfflineAlertEmailEnabled, Font = new Font("Segoe UI", 8.5f), Location = new Point(dlg.ScaleValue(90), dlg.ScaleValue(100)), Size = new Size(dlg.ScaleValue(250), dlg.ScaleValue(28)) }; offlinePanel.Controls.Add(controls.emailAction);
            controls.emergencyAction = new CheckBox { Text = "Notruf", Checked = device.OfflineAlertEmergencyEnabled, Font = new Font("Segoe UI", 8.5f), Location = new Point(dlg.ScaleValue(320), dlg.ScaleValue(100)), Size = new Size(dlg.ScaleValue(170), dlg.ScaleValue(28)) }; offlinePanel.Controls.Add(controls.emergencyAction);
            // For non-admins these controls are only hidden. They are still wired and read by the
            // save lambda, but their values are neither validated nor applied there.
            if (!adminSettings)
            {
                controls.autoTicket.Visible = false;
                controls.startScreenshot.Visible = false;
                controls.offlineAlert.Visible = false;
                offlinePanel.Visible = false;
            }

            int actionY = dlg.ClientSize.Height - dlg.ScaleValue(48);
            Button remove = dlg.MakeDanger("Gerät entfernen", new Rectangle(dlg.ScaleValue(24), actionY, dlg.ScaleValue(220), dlg.ScaleValue(52)));
            Button save = dlg.MakePrimary("Speichern", new Rectangle(dlg.ClientSize.Width - dlg.ScaleValue(428), actionY, dlg.ScaleValue(200), dlg.ScaleValue(52)));
            // Assigning CancelButton lets Escape close the dialog with Cancel.
            Button cancel = dlg.MakeSecondary("Abbrechen", new Rectangle(dlg.ClientSize.Width - dlg.ScaleValue(214), actionY, dlg.ScaleValue(190), dlg.ScaleValue(52))); cancel.DialogResult = DialogResult.Cancel;
            dlg.Controls.Add(remove); dlg.Controls.Add(save); dlg.Controls.Add(cancel); dlg.CancelButton = cancel;

            bool changed = false;
            string stateToken = storedPassword ?? string.Empty;
            // Can be null when the device is not currently available. TA toggling is then local
            // only, and the service buttons receive null.
            AvailableTarget settingsTarget = FindAvailableTarget(device.Id);
            // Tracks the TA value last applied to the remote target. The checkbox handler updates
            // it after an immediate apply, so saving re-sends only a real difference.
            bool initialTaSetting = device.TaEnabled;
            // Setting Checked in code raises CheckedChanged again, so this flag stops the revert
            // from re-running the handler.
            bool revertingTaSetting = false;
            Action markChanged = () => changed = true;
            controls.name.TextChanged += delegate { markChanged(); };
            controls.group.SelectedIndexChanged += delegate { markChanged(); };
            controls.diskWarning.ValueChanged += delegate { markChanged(); };
            controls.automatic.CheckedChanged += delegate { markChanged(); };
            // Toggling TA can apply the change remotely at once, outside the Save button, after a
            // PIN prompt.
            controls.taAnalysis.CheckedChanged += async (_, __) =>
            {
                if (revertingTaSetting)
                    return;

                bool desired = controls.taAnalysis.Checked;
                // With no target, or when toggled back to the last applied value, only the change
                // is noted and no remote call is made.
                if (settingsTarget == null || desired == initialTaSetting)
                {
                    markChanged();
                    return;
                }

                // If the PIN is declined, the checkbox is put back to the last applied value under
                // the guard flag.
                if (!PromptTankMaintenancePin())
                {
                    revertingTaSetting = true;
                    controls.taAnalysis.Checked = initialTaSetting;
                    revertingTaSetting = false;
                    return;
                }

                // Disabled during the await so the box cannot be toggled again while the request
                // runs.
                controls.taAnalysis.Enabled = false;
                // Passes true because the PIN was just confirmed above.
                bool applied = await ConfigureRemoteTaAnalysis(settingsTarget, desired, true);
                if (applied)
                {
                    // On success the change is committed to the device and the local list right
                    // away. Cancelling the dialog afterwards does not undo it.
                    initialTaSetting = desired;
                    device.TaEnabled = desired;
                    SaveKnownDevices();
                    RefreshModernDeviceCards();
                    markChanged();
                }
                else
                {
                    revertingTaSetting = true;
                    controls.taAnalysis.Checked = initialTaSetting;
                    revertingTaSetting = false;
                }

                // The dialog may have closed during the await. Because settingsTarget is non-null
                // here, a surviving checkbox is re-enabled.
                if (!controls.taAnalysis.IsDisposed)
                    controls.taAnalysis.Enabled = settingsTarget != null;
            };
            controls.autoTicket.CheckedChanged += delegate { markChanged(); };
            controls.startScreenshot.CheckedChanged += delegate { markChanged(); };
            controls.offlineAlert.CheckedChanged += delegate { markChanged(); };
            controls.offlineMinutes.ValueChanged += delegate { markChanged(); };
            controls.offlineEmail.TextChanged += delegate { markChanged(); };
            controls.emailAction.CheckedChanged += delegate { markChanged(); };
            controls.emergencyAction.CheckedChanged += delegate { markChanged(); };
            // Cancelling the prompt changes nothing. A new value goes only into pendingPassword,
            // and the status text tells the user it is not saved yet.
            changePassword.Click += delegate
            {
                string newPassword;
                if (!PromptStoredPasswordChange(device.Name, out newPassword)) return;
                pendingPassword = newPassword;
                controls.passwordStatus.Text = "••••••••••  (Änderung noch speichern)";
                changePassword.Text = "Erneut ändern";
                changed = true;
            };
            // Deleting sets the pending password to empty, which is written to the device only
            // when Save succeeds.
            deletePassword.Click += delegate
            {
                if (!ConfirmModern("Passwort löschen", "Soll das für dieses Gerät gespeicherte Passwort wirklich gelöscht werden?", "Löschen")) return;
                pendingPassword = "";
                controls.passwordStatus.Text = "Kein Passwort gespeichert";
                changePassword.Text = "Passwort setzen";
                changed = true;
            };
            remove.Click += actions.Remove;
            // Reads the controls at click time and then follows the same steps as
            // SaveModernSettings.
            Func<Task> saveChanges = async () =>
            {
                string name = string.IsNullOrWhiteSpace(controls.name.Text) ? device.Id : controls.name.Text.Trim();
                // Both the placeholder at index 0 and no selection at -1 give an empty group.
                string groupName = controls.group.SelectedIndex <= 0 ? "" : Convert.ToString(controls.group.SelectedItem);
                int diskWarningPercent = (int)controls.diskWarning.Value;
                bool automatic = controls.automatic.Checked;
                bool taEnabled = controls.taAnalysis.Checked;
                bool autoTicketEnabled = controls.autoTicket.Checked;
                bool startScreenshotEnabled = controls.startScreenshot.Checked;
                bool offlineAlertEnabled = controls.offlineAlert.Checked;
                int offlineAfterMinutes = (int)controls.offlineMinutes.Value;
                string offlineAlertEmail = controls.offlineEmail.Text.Trim();
                bool offlineAlertEmailEnabled = controls.emailAction.Checked;
                bool offlineAlertEmergencyEnabled = controls.emergencyAction.Checked;
                if (adminSettings && offlineAlertEnabled && !offlineAlertEmailEnabled && !offlineAlertEmergencyEnabled)
                {
                    ShowModernMessage("Offline-Warnung", "Bitte E-Mail oder Notruf auswählen.", true);
                    return;
                }

                save.Enabled = false;
                save.Text = "Speichert …";
                try
                {
                    if (settingsTarget != null && taEnabled != initialTaSetting && !await ConfigureRemoteTaAnalysis(settingsTarget, taEnabled, false))
                        return;

                    device.Name = name;
                    device.Group = groupName;
                    device.Password = pendingPassword;
                    device.DiskWarningPercent = diskWarningPercent;
                    device.AutoRecording = automatic;
                    device.TaEnabled = taEnabled;
                    if (adminSettings)
                    {
                        device.AutoTicketEnabled = autoTicketEnabled;
                        device.StartScreenshotEnabled = startScreenshotEnabled;
                        device.OfflineAlertEnabled = offlineAlertEnabled;
                        device.OfflineAfterMinutes = offlineAfterMinutes;
                        device.OfflineAlertEmail = offlineAlertEmail;
                        device.OfflineAlertEmailEnabled = offlineAlertEmailEnabled;
                        device.OfflineAlertEmergencyEnabled = offlineAlertEmergencyEnabled;
                        await SaveJaldeLiaOfflineAlert(device);
                    }
                    await SaveJaldeLiaDeviceCatalog(device);
                    await SaveJaldeLiaDeviceCredential(device.Id, device.Name, device.Password);
                    // A catalog sync is queued only after the offline-alert, catalog and
                    // credential saves have all succeeded.
                    QueueJaldeLiaDeviceCatalogSync(true);
                    device.Name = name;
                    device.Group = groupName;
                    device.Password = pendingPassword;
                    device.DiskWarningPercent = diskWarningPercent;
                    device.AutoRecording = automatic;
                    device.TaEnabled = taEnabled;
                    if (adminSettings)
                    {
                        device.AutoTicketEnabled = autoTicketEnabled;
                        device.StartScreenshotEnabled = startScreenshotEnabled;
                        device.OfflineAlertEnabled = offlineAlertEnabled;
                        device.OfflineAfterMinutes = offlineAfterMinutes;
                        device.OfflineAlertEmail = offlineAlertEmail;
                        device.OfflineAlertEmailEnabled = offlineAlertEmailEnabled;
                        device.OfflineAlertEmergencyEnabled = offlineAlertEmergencyEnabled;
                    }
                    SaveKnownDevices();
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                    RefreshModernDeviceCards();
                }
                catch (Exception ex) { ShowModernMessage("Geräteeinstellungen nicht gespeichert", FriendlyJaldeLiaError(ex), true); }
                finally
                {
                    if (!dlg.IsDisposed)
                    {
                        save.Enabled = true;
                        save.Text = "Speichern";
                    }
                }
            };
            // The returned Task is discarded. saveChanges catches save failures itself and shows
            // them in a message box.
            save.Click += delegate { _ = saveChanges(); };
            ModernDeviceSettingsControls settingsControls = controls;
            // Service monitoring and restart buttons exist only for admins and receive
            // settingsTarget even when it is null.
            if (adminSettings)
            {
                Button serviceMonitor = dlg.MakePageAction("Dienst überwachen", new Rectangle(dlg.ScaleValue(300), actionY, dlg.ScaleValue(190), dlg.ScaleValue(52)));
                serviceMonitor.Click += async delegate
                {
                    // Any exception from the monitoring dialog is shown as a message instead of
                    // escaping the async handler.
                    try { await OpenRemoteServiceMonitoringDialog(settingsTarget); }
                    catch (Exception ex) { ShowModernMessage("Dienstüberwachung", ex.Message, true); }
                };
                dlg.Controls.Add(serviceMonitor);
                Button serviceRestart = dlg.MakePageAction("Neustart", new Rectangle(dlg.ScaleValue(516), actionY, dlg.ScaleValue(160), dlg.ScaleValue(52)));
                serviceRestart.Click += async delegate
                {
                    try { await OpenRemoteServiceRestartDialog(settingsTarget); }
                    catch (Exception ex) { ShowModernMessage("Dienstneustart", ex.Message, true); }
                };
                dlg.Controls.Add(serviceRestart);
            }
            // ShowDialog blocks until the dialog closes, and the dialog is disposed right after.
            // Handlers still awaiting at that point find it disposed and skip their UI updates.
            DialogResult result = dlg.ShowDialog(this);
            dlg.Dispose();
            // OK is set only by a completed save, and the device already holds the saved values.
            if (result == DialogResult.OK) return;
            // Abgebrochen: ein nur im Dialog geändertes Passwort wird verworfen, gespeichert bleibt das des Geräts.
            if (!string.Equals(device.Password ?? string.Empty, pendingPassword ?? string.Empty, StringComparison.Ordinal)) { storedPassword = device.Password ?? string.Empty; LoadSettings(); SaveKnownDevices(); }
        }

        /// <summary>
        /// Opens the same dialog. Nothing is awaited, so the call completes synchronously.
        /// </summary>
        private async void ShowJaldeLiaDeviceSettings(KnownDevice device)
        {
            ShowModernDeviceSettings(device);
        }

        private void ShowDeviceSettings(KnownDevice device)
        {
            ShowModernDeviceSettings(device);
        }

        /// <summary>
        /// A null device is ignored. If the list has an entry with the same id, that entry is
        /// edited instead of the passed object.
        /// </summary>
        private void ShowSupportClientSettings(KnownDevice supportDevice)
        {
            if (supportDevice == null)
                return;
            KnownDevice known = FindKnownDevice(supportDevice.Id);
            if (known == null)
            {
                // An unknown device is added and saved first, so that Remove and Save in the
                // dialog act on a listed entry.
                knownDevices.Add(supportDevice);
                SaveKnownDevices();
                known = supportDevice;
            }
            ShowModernDeviceSettings(known);
        }

        /// <summary>
        /// Returns true only when the relay request completes without an exception. It returns
        /// false for a null target, a declined PIN or an error, and shows a message box for success
        /// and for errors.
        /// </summary>
        private async Task<bool> ConfigureRemoteTaAnalysis(AvailableTarget target, bool enabled, bool pinAlreadyConfirmed)
        {
            if (target == null)
                return false;
            if (!pinAlreadyConfirmed && !PromptTankMaintenancePin())
                return false;

            try
            {
                // Each call sends a fresh request id, and installTankService always mirrors the
                // enabled value.
                string message = await SendServiceMonitorRelayRequest(target, "ta-config", new Dictionary<string, object>
                {
                    { "requestId", Guid.NewGuid().ToString("N") },
                    { "enabled", enabled },
                    { "installTankService", enabled }
                });
                // A non-empty reply from the relay is shown as it is; otherwise a default text for
                // enable or disable is shown.
                ShowModernMessage("TA-Betrieb", string.IsNullOrWhiteSpace(message) ? (enabled ? "TA-Betrieb wurde am Ziel-PC aktiviert." : "TA-Betrieb wurde am Ziel-PC deaktiviert.") : message, false);
                return true;
            }
            catch (Exception ex)
            {
                ShowModernMessage("TA-Betrieb nicht geändert", ex.Message, true);
                return false;
            }
        }

        // Betriebsarten, nach denen sich die Höhe des Gerätedialogs richtet.
        private bool isDedicatedSession { get { return dedicatedTechnicianSession; } }
        /// <summary>
        /// These properties are evaluated on each access, so the dialog height reflects the state
        /// at the moment the dialog opens.
        /// </summary>
        private bool jaldeLiaTicketSessionActive { get { return activeJaldeLiaSession; } }
        private bool jaldeLiaConfigured { get { return JaldeLiaApiConfigured(); } }
        private bool hasJaldeLiaProgramKey { get { return !string.IsNullOrWhiteSpace(jaldeLiaProgramKey); } }

        /// <summary>
        /// Shared white background for the panels and input boxes of the dialog.
        /// </summary>
        private static readonly Color Bg = Color.White;
        /// <summary>
        /// On the cancel path this is set back to the device's saved password before LoadSettings
        /// runs.
        /// </summary>
        private string storedPassword = "";

        /// <summary>
        /// Creates an auto-sized label with a transparent background and a 9 pt font. Callers may
        /// replace the font and location afterwards.
        /// </summary>
        private static Label Lbl(string textValue)
        {
            return new Label { Text = textValue, AutoSize = true, ForeColor = ModernDark, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f) };
        }

        /// <summary>
        /// Puts the caret at the end now and again each time the box is entered. A null box is
        /// ignored.
        /// </summary>
        private static void KeepCaretAtEnd(TextBox box)
        {
            if (box == null)
                return;
            box.SelectionStart = box.Text.Length;
            box.SelectionLength = 0;
            box.Enter += delegate
            {
                // BeginInvoke defers the reset until queued messages from the focus change have
                // run, so it applies after any selection made on entry. The disposed check covers
                // a box closed in between.
                box.BeginInvoke((Action)delegate
                {
                    if (box.IsDisposed) return;
                    box.SelectionStart = box.Text.Length;
                    box.SelectionLength = 0;
                });
            };
        }

        #endregion

    }
}
