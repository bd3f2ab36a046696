/*
 * Drives the technician and host sides of a relay connection for this form. For a known device it
 * picks a password, and it prompts once more if a saved password is rejected. After the relay
 * connects it records what it knows about the device, and on the host it rotates the support
 * password once a technician leaves. Connect attempts pass their state to the later callbacks
 * through shared pending fields: pendingKnownDevice, pendingModernPassword, pendingModernRemember
 * and pendingModernUsedSavedPassword. Small nested action classes hold a device and the owning
 * form, so device cards and menus can call back into these methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Chooses the password to use, in this order. If the JaldeLia API is configured and the
        /// target is not unattended, it connects with no password and nothing is remembered.
        /// Otherwise a stored credential, when one exists, replaces the device's saved password and
        /// is persisted. The user is prompted only for an unattended target with no saved password,
        /// and cancelling the prompt aborts the connect.
        /// </summary>
        private async Task ConnectKnownDevice(KnownDevice device)
        {
            if (device == null)
            {
                return;
            }
            string password = device.Password;
            bool remember = true;
            AvailableTarget target = FindAvailableTarget(device.Id);
            // A device that is missing from the current available-target list counts as attended.
            bool unattended = target != null && target.Unattended;
            bool usedSavedPassword = !string.IsNullOrWhiteSpace(password);
            if (JaldeLiaApiConfigured() && !unattended)
            {
                password = "";
                remember = false;
                usedSavedPassword = false;
            }
            else
            {
                // The device's saved password is overwritten and saved right away, so the list of
                // known devices matches the credential store.
                string storedPassword = await LoadJaldeLiaDeviceCredential(device.Id, true);
                if (!string.IsNullOrWhiteSpace(storedPassword))
                {
                    password = storedPassword;
                    device.Password = password;
                    SaveKnownDevices();
                    remember = true;
                    usedSavedPassword = true;
                }
                else if (string.IsNullOrWhiteSpace(password) && unattended && !PromptModernPassword("Mit " + device.Name + " verbinden", "Passwort des Ziel-PCs", "", true, true, out password, out remember))
                {
                    return;
                }
            }
            await LaunchParallelTechnicianSession(device.Id, password, target, remember, usedSavedPassword, 0L);
        }

        /// <summary>
        /// On the host side (support mode) a rejection is ignored here. On the technician side, a
        /// saved password that is rejected gets exactly one prompt for a new password. Every other
        /// case, including cancelling that prompt, ends in the failure modal.
        /// </summary>
        private async Task HandleModernConnectionRejected(string message)
        {
            if (supportMode)
            {
                return;
            }
            if (pendingKnownDevice != null && pendingModernUsedSavedPassword && !modernRetryInProgress)
            {
                // This is set before prompting. It and the cleared saved-password flag below make
                // a second rejection during the retry go straight to the modal.
                modernRetryInProgress = true;
                AvailableTarget target = FindAvailableTarget(pendingKnownDevice.Id);
                string password;
                bool remember;
                if (PromptModernPassword("Passwort erforderlich", "Das hinterlegte Passwort wurde abgelehnt. Bitte neues Passwort eingeben.", "", true, target != null && target.Unattended, out password, out remember))
                {
                    pendingModernPassword = password;
                    pendingModernRemember = remember;
                    pendingModernUsedSavedPassword = false;
                    // StartSession with no argument connects to whatever session.Text holds, so
                    // the ID and the new password are written into the input controls first.
                    session.Text = pendingKnownDevice.Id;
                    pin.Text = password;
                    // An unattended target is reselected in the list. An attended one is marked as
                    // a manual-password connection.
                    if (target != null && target.Unattended)
                    {
                        availableTargets.SelectedItem = target;
                        manualPasswordConnection = false;
                    }
                    else
                    {
                        manualPasswordConnection = true;
                    }
                    await StartSession();
                    return;
                }
            }
            ShowRelayFailureModal("Verbindung nicht möglich", message);
        }

        /// <summary>
        /// Called once the relay link is up. It resets the failure and reconnect counters. Both
        /// host modes then only start telemetry and return. On the technician side it saves or
        /// updates device records, the credential and the per-connection flags.
        /// </summary>
        private async Task OnModernRelayConnected()
        {
            supportConsecutiveFailures = 0;
            supportFailureHandling = false;
            supportReconnectScheduled = false;
            SetModernServerState(true, "JALDELIA Server verbunden");
            if (supportMode)
            {
                modernSupportSessionState.Text = "Bereit · wartet auf Techniker";
                modernSupportSessionState.ForeColor = ModernDark;
                hostTelemetryTimer.Start();
                SendHostTelemetry();
                return;
            }
            if (technicianShareMode)
            {
                hostTelemetryTimer.Start();
                SendHostTelemetry();
                return;
            }
            // The ID is trimmed and upper-cased, so "ab12 " and "AB12" find the same known and
            // available device.
            string sessionId = session.Text.Trim().ToUpperInvariant();
            KnownDevice knownDevice = pendingKnownDevice;
            if (knownDevice == null)
            {
                knownDevice = FindKnownDevice(sessionId);
            }
            // A device is added to the known list only when the user chose to remember it. Name
            // and details fall back to the session ID or to empty strings when the target is not
            // listed.
            if (knownDevice == null && pendingModernRemember)
            {
                AvailableTarget availableTarget = FindAvailableTarget(sessionId);
                KnownDevice newDevice = new KnownDevice();
                newDevice.Id = sessionId;
                newDevice.Name = availableTarget == null || string.IsNullOrWhiteSpace(availableTarget.Name) ? sessionId : availableTarget.Name;
                newDevice.ComputerName = availableTarget == null ? "" : availableTarget.ComputerName;
                newDevice.WindowsUser = availableTarget == null ? "" : availableTarget.WindowsUser;
                newDevice.ClientVersion = availableTarget == null ? "" : availableTarget.ClientVersion;
                newDevice.WindowsVersion = availableTarget == null ? "" : availableTarget.WindowsVersion;
                knownDevice = newDevice;
                knownDevices.Add(knownDevice);
            }
            if (knownDevice != null)
            {
                // Round-trip "o" format gives an ISO 8601 timestamp with UTC offset that can be
                // parsed back exactly.
                knownDevice.LastConnectedUtc = DateTime.UtcNow.ToString("o");
                AvailableTarget availableTarget = FindAvailableTarget(sessionId);
                if (availableTarget != null)
                {
                    UpdateKnownTaFromTarget(knownDevice, availableTarget);
                    // Stores today's date together with the target's current TaNullToday count as
                    // acknowledged, so the same count is not flagged again today.
                    knownDevice.TaAcknowledgedDate = DateTime.Today.ToString("yyyy-MM-dd");
                    knownDevice.TaAcknowledgedCount = availableTarget.TaNullToday;
                }
                if (pendingModernRemember)
                {
                    knownDevice.Password = pendingModernPassword;
                }
                SaveKnownDevices();
                RefreshModernDeviceCards();
            }
            else
            {
                AvailableTarget availableTarget = FindAvailableTarget(sessionId);
                if (availableTarget != null)
                {
                    // Devices that are not saved get the same acknowledgement in transient
                    // dictionaries keyed by session ID.
                    transientTaAcknowledgements[sessionId] = availableTarget.TaNullToday;
                    transientTaAcknowledgementDates[sessionId] = DateTime.Today.ToString("yyyy-MM-dd");
                }
            }
            // The credential is saved whenever a password was used, even if the user chose not to
            // remember the device locally.
            if (!string.IsNullOrWhiteSpace(pendingModernPassword))
            {
                string deviceName = (knownDevice == null) ? (FindAvailableTarget(sessionId) == null ? sessionId : FindAvailableTarget(sessionId).Name) : knownDevice.Name;
                await SaveJaldeLiaDeviceCredential(sessionId, deviceName, pendingModernPassword);
            }
            if (knownDevice != null && knownDevice.AutoRecording)
            {
                pendingModernAutoRecording = true;
            }
            // Unknown devices default to taking a start screenshot.
            automaticStartScreenshotPending = (knownDevice == null || knownDevice.StartScreenshotEnabled);
            automaticStartScreenshotSaving = false;
        }

        /// <summary>
        /// Runs only on a connected host. A fixed personal password is re-sent unchanged; otherwise
        /// a new random one is made.
        /// </summary>
        private async Task RotateSupportPasswordAfterDisconnect()
        {
            if (!isHost || !connected)
            {
                return;
            }
            RestoreRemoteWallpaper();
            modernPeerWasPresent = false;
            string newPassword = supportPasswordFixed ? supportAccessPassword : GenerateComplexPassword();
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
                {
                    {
                        "type",
                        "rotate-pin"
                    },
                    {
                        "pin",
                        newPassword
                    }
                }));
                await Send(bytes, WebSocketMessageType.Text);
                // Local state, the UI and settings change only after the server accepted the send.
                // A failed send stops the session instead, so the UI never shows a PIN the relay
                // does not know.
                supportAccessPassword = newPassword;
                supportPasswordBox.Text = supportAccessPassword;
                modernSupportPassword.Text = supportAccessPassword;
                SaveSettings();
            }
            catch
            {
                StopSession("Die Sitzung wurde beendet; die Serververbindung wird sicher erneuert.");
                return;
            }
            supportEnd.Text = "Fernwartung beenden";
            supportPeerWindowShown = false;
            modernSupportSessionState.Text = "Bereit · wartet auf Techniker";
            modernSupportSessionState.ForeColor = ModernDark;
            status.Text = (supportPasswordFixed ? "Letzter Techniker getrennt. Das persönliche Sitzungspasswort bleibt aktiv." : "Letzter Techniker getrennt. Neues zufälliges Sitzungspasswort ist aktiv.");
            if (ShouldUseSupportTray())
            {
                HideSupportInTray();
            }
        }

        /// <summary>
        /// Waits 1200 ms and then clears the scheduled flag before any other check, so a later
        /// failure can schedule again. It does not restart if the program is closing or already
        /// connected again.
        /// </summary>
        private async void RestartSupportSessionAfterDelay()
        {
            await Task.Delay(1200);
            supportReconnectScheduled = false;
            if (modernProgramClosing || connected)
            {
                return;
            }
            await RestartSupportSession();
        }

        /// <summary>
        /// Errors while sending are swallowed, so a failed lock message never interrupts the
        /// caller.
        /// </summary>
        private async Task SendRemoteAccessLock()
        {
            try
            {
                await SendJson(new Dictionary<string, object>
                {
                    {
                        "type",
                        "remote-access-lock"
                    },
                    {
                        "untilUtc",
                        SupportUserAccessLockUntilUtc()
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only on the technician side, once a frame is shown and no recording is running. The
        /// flag is cleared before the await, so a second call during the toggle does not start
        /// another recording.
        /// </summary>
        private async void StartPendingAutoRecording()
        {
            if (!pendingModernAutoRecording || videoRecordingWriter != null || !connected || isHost || screen.IsDisposed || screen.Disposing || screen.Image == null)
            {
                return;
            }
            pendingModernAutoRecording = false;
            await ToggleVideoRecording();
        }

        // Verbindet mit der angegebenen bzw. der eingetragenen Sitzung (Host: eigene PC-ID).
        private async Task StartSession(string target = null)
        {
            if (!string.IsNullOrWhiteSpace(target))
            {
                session.Text = target.Trim();
            }
            await Connect();
        }

        // Zufälliges Sitzungspasswort aus 12 Zeichen ohne leicht verwechselbare Zeichen; Groß- und
        // Kleinbuchstaben, Ziffern und Sonderzeichen kommen jeweils mindestens einmal vor.
        private static string GenerateComplexPassword()
        {
            string[] groups = new[] { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnpqrstuvwxyz", "23456789", "!#%+-=?@" };
            char[] password = new char[12];
            for (int i = 0; i < password.Length; i++)
            {
                // Positions 0 to 3 each take one character from groups 0 to 3 in turn. The other
                // eight positions take one from a randomly chosen group.
                string group = groups[i < groups.Length ? i : CreateSecurePinNumber(0, groups.Length)];
                password[i] = group[CreateSecurePinNumber(0, group.Length)];
            }
            // Shuffles with swaps from the end backwards, so the four guaranteed characters do not
            // always sit in the first four places.
            for (int i = password.Length - 1; i > 0; i--)
            {
                int j = CreateSecurePinNumber(0, i + 1);
                char swap = password[i];
                password[i] = password[j];
                password[j] = swap;
            }
            return new string(password);
        }

        /// <summary>
        /// Binds one device card's buttons to the owning form. Connect is the event-handler form
        /// and ConnectAsync the Func&lt;Task&gt; form of the same call.
        /// </summary>
        private sealed class SupportDeviceCardActions
        {
            public KnownDevice supportDevice;

            public RemoteForm owner;

            public SupportDeviceCardActions()
            {
            }

            public void OpenSettings(object sender, EventArgs e)
            {
                // Opening settings for a device that only appears on a card first adds it to the
                // known list and saves it, so the edits have a record to land on.
                if (owner.FindKnownDevice(supportDevice.Id) == null)
                {
                    owner.knownDevices.Add(supportDevice);
                    owner.SaveKnownDevices();
                }
                owner.OpenKnownDeviceSettings(supportDevice);
            }

            public void ShowHardware(object sender, EventArgs e)
            {
                AvailableTarget availableTarget = owner.FindAvailableTarget(supportDevice.Id);
                if (availableTarget != null)
                {
                    // Passes ConnectAsync as a callback, so a connect started from the hardware
                    // view goes through the same password selection as the card.
                    owner.ShowHardwareDetails(availableTarget.Name, availableTarget, null, new Func<Task>(ConnectAsync), true);
                }
            }

            public async void RequestUpdate(object sender, EventArgs e)
            {
                AvailableTarget availableTarget = owner.FindAvailableTarget(supportDevice.Id);
                // Does nothing if the device is not currently in the available-target list.
                if (availableTarget == null)
                {
                    return;
                }
                await owner.RequestRemoteSupportUpdate(availableTarget, null, true, true);
            }

            public async void Connect(object sender, EventArgs e)
            {
                await owner.ConnectKnownDevice(supportDevice);
            }

            public async Task ConnectAsync()
            {
                await owner.ConnectKnownDevice(supportDevice);
            }
        }

        private sealed partial class KnownDeviceSettingsAction
        {
            /// <summary>
            /// The device whose settings open when OpenSettings is bound to a control's event.
            /// </summary>
            public KnownDevice device;

            public RemoteForm owner;

            public KnownDeviceSettingsAction()
            {
            }

            public void OpenSettings(object sender, EventArgs e)
            {
                owner.OpenKnownDeviceSettings(device);
            }
        }
    }
}
