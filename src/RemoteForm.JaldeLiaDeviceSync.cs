/*
 * Keeps a remote device catalog in step with the form's target list, loads a shared device
 * credential, pushes per-device alert settings, and lists, shows and answers device tickets.
 * SyncJaldeLiaDeviceCatalogAsync posts the targets currently in availableTargets and rebuilds
 * technicianGroups and jaldeLiaVisibleDeviceIds from the reply. It then merges the reply's
 * settings into knownDevices and removes targets the server did not return. Every request runs
 * JaldeLiaPostJson on the thread pool through Task.Run, and ConfigureAwait(true) brings the
 * continuation back to the captured context so controls can be updated. The ticket helpers share
 * one tickets list whose indexes match the combo box items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Runs in a fixed order: guard checks, collect the observed targets, post them, rebuild
        /// groups and visible IDs, merge device settings, prune the target list, then persist.
        /// Local state is changed only after the request succeeds.
        /// </summary>
        private async System.Threading.Tasks.Task SyncJaldeLiaDeviceCatalogAsync()
        {
            // Without a configured API, or in supportMode, nothing is sent and the catalog filter
            // flag is cleared, so later code does not treat the list as server-filtered.
            if (!JaldeLiaApiConfigured() || supportMode)
            {
                jaldeLiaCatalogFilterActive = false;
                return;
            }
            // The flag is set before the first await, so a call that starts while a sync is in
            // flight returns at once instead of queuing.
            if (jaldeLiaCatalogSyncBusy)
            {
                return;
            }
            jaldeLiaCatalogSyncBusy = true;
            jaldeLiaCatalogLastAttemptUtc = DateTime.UtcNow;
            List<Dictionary<string, object>> observed = new List<Dictionary<string, object>>();
            // Deduplication ignores case: targets with sessions "ABC" and "abc" produce one
            // observed entry, and the first one wins. Targets with a blank session are skipped.
            HashSet<string> observedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in availableTargets.Items)
            {
                AvailableTarget target = item as AvailableTarget;
                if (target != null && !string.IsNullOrWhiteSpace(target.Session) && observedIds.Add(target.Session))
                {
                    observed.Add(new Dictionary<string, object> {
                        { "device_id", target.Session },
                        { "display_name", target.Name ?? "" },
                        { "group_name", "" },
                        { "computer_name", target.ComputerName ?? "" },
                        { "windows_user", target.WindowsUser ?? "" },
                        { "platform", target.WindowsVersion ?? "Windows" },
                        { "client_version", target.ClientVersion ?? "" }
                    });
                }
            }
            Dictionary<string, object> data;
            try
            {
                // The blocking post runs off the UI thread. The continuation resumes on the
                // captured context because status and availableTargets are touched afterwards.
                data = await System.Threading.Tasks.Task.Run<Dictionary<string, object>>(() => JaldeLiaPostJson("remote-api.php", "sync-devices", new Dictionary<string, object> {
                    { "observed_devices", observed }
                })).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // On failure the method returns before anything is cleared. Previous visible IDs,
                // groups and known devices stay as they were, and the error appears in the status
                // bar.
                jaldeLiaCatalogFilterActive = false;
                status.Text = "Geräte geladen · Gruppensynchronisierung fehlgeschlagen: " + ex.Message;
                return;
            }
            finally
            {
                // Runs on success and on the catch's early return, so a failed sync never leaves
                // later syncs blocked.
                jaldeLiaCatalogSyncBusy = false;
            }

            // Both sets are cleared only after a successful reply, so IDs and groups from an
            // earlier sync do not survive.
            jaldeLiaVisibleDeviceIds.Clear();
            technicianGroups.Clear();
            // A missing or non-enumerable "groups" entry is skipped, and so is any item that is
            // not a dictionary.
            System.Collections.IEnumerable apiGroups = data.ContainsKey("groups") ? data["groups"] as System.Collections.IEnumerable : null;
            if (apiGroups != null)
            {
                foreach (object item in apiGroups)
                {
                    Dictionary<string, object> apiGroup = item as Dictionary<string, object>;
                    if (apiGroup != null) AddTechnicianGroupLocal(Get(apiGroup, "group_name"));
                }
            }
            System.Collections.IEnumerable apiDevices = data.ContainsKey("devices") ? data["devices"] as System.Collections.IEnumerable : null;
            if (apiDevices != null)
            {
                foreach (object item in apiDevices)
                {
                    Dictionary<string, object> apiDevice = item as Dictionary<string, object>;
                    if (apiDevice == null) continue;
                    string id = Get(apiDevice, "device_id");
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // Any non-blank device ID counts as visible, whether or not it was already
                    // known locally.
                    jaldeLiaVisibleDeviceIds.Add(id);
                    KnownDevice known = FindKnownDevice(id);
                    if (known == null)
                    {
                        // A new device is named by display_name, falling back to its ID when that
                        // is blank.
                        known = new KnownDevice { Id = id, Name = string.IsNullOrWhiteSpace(Get(apiDevice, "display_name")) ? id : Get(apiDevice, "display_name") };
                        knownDevices.Add(known);
                    }
                    // The name is overwritten only by a non-blank display_name. The group is
                    // always overwritten, even with a blank value.
                    if (!string.IsNullOrWhiteSpace(Get(apiDevice, "display_name"))) known.Name = Get(apiDevice, "display_name");
                    known.Group = Get(apiDevice, "group_name");
                    if (!string.IsNullOrWhiteSpace(known.Group)) AddTechnicianGroupLocal(known.Group);
                    // Local values win for computer name, Windows user and client version. The
                    // server only fills these fields when they are blank.
                    if (string.IsNullOrWhiteSpace(known.ComputerName)) known.ComputerName = Get(apiDevice, "computer_name");
                    if (string.IsNullOrWhiteSpace(known.WindowsUser)) known.WindowsUser = Get(apiDevice, "windows_user");
                    if (string.IsNullOrWhiteSpace(known.ClientVersion)) known.ClientVersion = Get(apiDevice, "client_version");
                    // A missing key means enabled for auto ticket, start screenshot and offline
                    // email. The offline alert and emergency flags get no such default.
                    known.AutoTicketEnabled = !apiDevice.ContainsKey("auto_ticket_enabled") || BoolValue(apiDevice, "auto_ticket_enabled");
                    known.StartScreenshotEnabled = !apiDevice.ContainsKey("start_screenshot_enabled") || BoolValue(apiDevice, "start_screenshot_enabled");
                    known.OfflineAlertEnabled = BoolValue(apiDevice, "offline_alert_enabled");
                    // Clamped to at least one minute: 0 or -5 becomes 1, while 15 stays 15.
                    known.OfflineAfterMinutes = Math.Max(1, (int)LongValue(apiDevice, "offline_after_minutes"));
                    known.OfflineAlertEmail = Get(apiDevice, "offline_alert_email");
                    known.OfflineAlertEmailEnabled = !apiDevice.ContainsKey("offline_alert_email_enabled") || BoolValue(apiDevice, "offline_alert_email_enabled");
                    known.OfflineAlertEmergencyEnabled = BoolValue(apiDevice, "offline_alert_emergency_enabled");
                    known.OpenTicketId = LongValue(apiDevice, "open_ticket_id");
                    known.ActiveSessionTechnician = Get(apiDevice, "active_session_technician");
                    known.ActiveSessionStartedUtc = Get(apiDevice, "active_session_started_at");
                    known.LastRemoteTechnician = Get(apiDevice, "last_remote_technician");
                    known.LastRemoteEndedUtc = Get(apiDevice, "last_remote_ended_at");
                }
            }

            jaldeLiaCatalogFilterActive = true;
            // The loop runs backwards so RemoveAt does not shift indexes that are still to be
            // visited. Items that are not AvailableTarget objects are kept.
            for (int index = availableTargets.Items.Count - 1; index >= 0; index--)
            {
                AvailableTarget target = availableTargets.Items[index] as AvailableTarget;
                if (target != null && !jaldeLiaVisibleDeviceIds.Contains(target.Session))
                {
                    availableTargets.Items.RemoveAt(index);
                }
            }
            // The merged device settings are persisted whether or not a session is connected.
            SaveKnownDevices();
            // While connected, the selection and status text are left alone.
            if (!connected)
            {
                if (availableTargets.Items.Count > 0)
                {
                    // The first target is selected only if nothing is selected yet, so an existing
                    // choice survives the sync.
                    if (availableTargets.SelectedIndex < 0)
                    {
                        availableTargets.SelectedIndex = 0;
                    }
                    status.Text = availableTargets.Items.Count + " Ziel-PC(s) verfügbar. Ziel auswählen und verbinden.";
                }
                else
                {
                    status.Text = "Aktuell ist kein freigegebener Ziel-PC angemeldet.";
                }
                TrackCompletedRemoteUpdates();
                // BeginInvoke queues the card refresh to run after the current work finishes
                // instead of running it inline.
                BeginInvoke((Action)RefreshModernDeviceCards);
            }
        }

        // Loads the server-side, shared device credential.
        private async System.Threading.Tasks.Task<string> LoadSharedDeviceCredentialAsync(string deviceId, bool showFailure)
        {
            // Every failure path returns an empty string, so callers see the same result for a
            // missing credential as for an error.
            if (!JaldeLiaApiConfigured() || supportMode || string.IsNullOrWhiteSpace(deviceId)) return "";
            try
            {
                Dictionary<string, object> result = await System.Threading.Tasks.Task.Run<Dictionary<string, object>>(() =>
                    JaldeLiaPostJson("remote-api.php", "device-credential", new Dictionary<string, object> { { "device_id", deviceId } })).ConfigureAwait(true);
                object rawCredential;
                // An absent or non-dictionary "credential" entry yields an empty string.
                Dictionary<string, object> credential = result.TryGetValue("credential", out rawCredential) ? rawCredential as Dictionary<string, object> : null;
                return credential == null ? "" : Get(credential, "password");
            }
            catch (Exception ex)
            {
                // showFailure only controls whether a dialog appears. The result is empty either
                // way.
                if (showFailure) ShowModernMessage("Gerätepasswort nicht abrufbar", "JALDELIA konnte den gespeicherten Gerätezugang nicht laden. Sie können das Passwort einmalig eingeben und nach erfolgreicher Verbindung erneut speichern.\r\n\r\n" + ex.Message, true);
                return "";
            }
        }

        /// <summary>
        /// Only the "admin" role sends anything. Exceptions are not caught here and reach the
        /// caller's await. The offline alert fields are sent under the shorter keys "enabled",
        /// "minutes" and "email".
        /// </summary>
        private async System.Threading.Tasks.Task SyncDeviceAlertSettingsWithJaldeLiaAsync(KnownDevice device)
        {
            if (device == null || jaldeLiaRole != "admin" || !JaldeLiaApiConfigured()) return;
            await System.Threading.Tasks.Task.Run(() => JaldeLiaPostJson("remote-api.php", "device-alert-settings", new Dictionary<string, object> {
                { "device_id", device.Id },
                { "auto_ticket_enabled", device.AutoTicketEnabled },
                { "start_screenshot_enabled", device.StartScreenshotEnabled },
                { "enabled", device.OfflineAlertEnabled },
                { "minutes", device.OfflineAfterMinutes },
                { "email", device.OfflineAlertEmail ?? "" },
                { "email_enabled", device.OfflineAlertEmailEnabled },
                { "emergency_enabled", device.OfflineAlertEmergencyEnabled }
            })).ConfigureAwait(true);
        }

        /// <summary>
        /// Fills the caller's list in place. It is cleared only after the request returns, so on an
        /// exception the list keeps its old contents and the exception propagates.
        /// </summary>
        private async System.Threading.Tasks.Task LoadDeviceTicketsAsync(List<Dictionary<string, object>> tickets, string deviceId)
        {
            Dictionary<string, object> result = await System.Threading.Tasks.Task.Run<Dictionary<string, object>>(() =>
                JaldeLiaPostJson("remote-api.php", "device-tickets", new Dictionary<string, object> { { "device_id", deviceId } })).ConfigureAwait(true);
            tickets.Clear();
            object rawTickets;
            // A missing or non-enumerable "tickets" entry falls back to an empty array, leaving
            // the list empty. Non-dictionary items are dropped.
            foreach (object item in (result.TryGetValue("tickets", out rawTickets) ? rawTickets as System.Collections.IEnumerable : null) ?? new object[0])
            {
                Dictionary<string, object> ticket = item as Dictionary<string, object>;
                if (ticket != null) tickets.Add(ticket);
            }
        }

        /// <summary>
        /// Adds one item per ticket in list order, so SelectedIndex can index tickets directly.
        /// Setting SelectedIndex to 0 raises SelectedIndexChanged, which fires any handler added by
        /// WireTicketPicker.
        /// </summary>
        private void PopulateTicketPicker(System.Windows.Forms.ComboBox select, System.Windows.Forms.TextBox detail, List<Dictionary<string, object>> tickets)
        {
            select.Items.Clear();
            foreach (Dictionary<string, object> ticket in tickets)
            {
                select.Items.Add(Get(ticket, "ticket_no") + " · " + Get(ticket, "status") + " · " + FormatDeviceTimestamp(Get(ticket, "updated_at"), ""));
            }
            // The detail box gets the empty-list text only when there are no tickets. Otherwise it
            // is left unchanged.
            if (select.Items.Count > 0) select.SelectedIndex = 0;
            else detail.Text = "Für diesen verbundenen Computer liegt noch kein JALDELIA vor.";
        }

        private async System.Threading.Tasks.Task ShowTicketDetailAsync(System.Windows.Forms.ComboBox select, System.Windows.Forms.TextBox detail, List<Dictionary<string, object>> tickets)
        {
            if (select.SelectedIndex < 0) return;
            // Depends on the tickets list still matching the combo box items by index.
            Dictionary<string, object> summary = tickets[select.SelectedIndex];
            try
            {
                Dictionary<string, object> result = await System.Threading.Tasks.Task.Run<Dictionary<string, object>>(() =>
                    JaldeLiaPostJson("remote-api.php", "ticket-detail", new Dictionary<string, object> { { "ticket_id", LongValue(summary, "id") } })).ConfigureAwait(true);
                object rawTicket;
                Dictionary<string, object> ticket = result.TryGetValue("ticket", out rawTicket) ? rawTicket as Dictionary<string, object> : null;
                // If the reply has no ticket dictionary, the detail box keeps its previous text.
                if (ticket == null) return;
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                text.AppendLine(Get(ticket, "ticket_no") + " · " + Get(ticket, "status") + " · Priorität " + Get(ticket, "priority"));
                text.AppendLine(Get(ticket, "created_at") + " · " + Get(ticket, "customer_name"));
                text.AppendLine();
                text.AppendLine(Get(ticket, "reason"));
                text.AppendLine();
                text.AppendLine("Beschreibung:");
                text.AppendLine(Get(ticket, "description"));
                text.AppendLine();
                text.AppendLine("Verlauf & Kommunikation:");
                // Each message is preceded by a blank line. Non-dictionary entries and a missing
                // "messages" entry are skipped.
                System.Collections.IEnumerable messages = ticket.ContainsKey("messages") ? ticket["messages"] as System.Collections.IEnumerable : null;
                if (messages != null)
                {
                    foreach (object item in messages)
                    {
                        Dictionary<string, object> m = item as Dictionary<string, object>;
                        if (m == null) continue;
                        text.AppendLine();
                        text.AppendLine(Get(m, "created_at") + " · " + Get(m, "author"));
                        text.AppendLine(Get(m, "message"));
                    }
                }
                detail.Text = text.ToString();
            }
            catch (Exception ex)
            {
                // Errors are shown in the detail box instead of being thrown to the caller.
                detail.Text = "Ticket konnte nicht geladen werden:\r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Each call adds new handlers. Calling it twice for the same controls would open the
        /// ticket page twice and post each message twice.
        /// </summary>
        private void WireTicketPicker(System.Windows.Forms.ComboBox select, System.Windows.Forms.TextBox detail, System.Windows.Forms.TextBox message, System.Windows.Forms.Button send, List<Dictionary<string, object>> tickets, Func<System.Threading.Tasks.Task> load)
        {
            select.SelectedIndexChanged += (_, __) =>
            {
                // Changing the selection opens the ticket by ID through OpenJaldeLiaWeb. It does
                // not call ShowTicketDetailAsync.
                if (select.SelectedIndex >= 0) OpenJaldeLiaWeb(LongValue(tickets[select.SelectedIndex], "id"));
            };
            send.Click += async (_, __) =>
            {
                // A click is ignored when no ticket is selected or the message is blank.
                if (select.SelectedIndex < 0 || string.IsNullOrWhiteSpace(message.Text)) return;
                // The ticket and trimmed text are captured before the await, so changing the
                // selection mid-request does not change what is posted.
                Dictionary<string, object> summary = tickets[select.SelectedIndex];
                string text = message.Text.Trim();
                // Disabling the button stops a second click from posting again while the request
                // is pending. The finally block re-enables it on every path.
                send.Enabled = false;
                try
                {
                    await System.Threading.Tasks.Task.Run(() =>
                        JaldeLiaPostJson("remote-api.php", "ticket-message", new Dictionary<string, object> {
                            { "ticket_id", LongValue(summary, "id") },
                            { "message", text }
                        })).ConfigureAwait(true);
                    // The text box is cleared only after the post succeeds. If the reload then
                    // fails, the message is already gone and the error appears in the detail box.
                    message.Clear();
                    // The caller supplies the reload callback, which refreshes the list after the
                    // new message is posted.
                    await load().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    detail.Text = "Nachricht konnte nicht gesendet werden:\r\n" + ex.Message;
                }
                finally
                {
                    send.Enabled = true;
                }
            };
        }
    }
}
