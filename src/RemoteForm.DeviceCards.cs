/*
 * Builds and refreshes the scrollable list of device cards, rebuilding it only when the structure
 * fingerprint changes and otherwise leaving the existing cards to UpdateModernDeviceCardContents.
 * On a rebuild, online unattended targets that are not yet known are adopted into knownDevices and
 * saved. Attended online clients get their own collapsible section. Known devices are sorted by
 * group and name, filtered, and shown under group headers, and live target data is copied back
 * into each KnownDevice. Every card is registered in modernDeviceCardBindings and alert cards in
 * taBlinkCards, which the blink timer toggles. Update buttons go through RunTargetUpdate, which
 * refreshes the cards again once the asynchronous request succeeds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Rebuilds the device card panel, or only refreshes card contents when the structure is
        /// unchanged. It calls itself again after updates, and it also runs at the end of a
        /// successful RunTargetUpdate.
        /// </summary>
        private void RefreshModernDeviceCards()
        {
            // A disposed panel can't take new controls, and the suppression flag lets callers
            // batch changes without a rebuild each time.
            if (supportMode || modernDeviceCards.IsDisposed || suppressModernDeviceCardRefresh) return;

            // If the fingerprint matches the one stored at the end of the last rebuild, the
            // existing cards and bindings are kept and only their texts and colours are refreshed.
            string structureFingerprint = BuildModernDeviceStructureFingerprint();
            if (string.Equals(structureFingerprint, modernDeviceListFingerprint, StringComparison.Ordinal))
            {
                UpdateModernDeviceCardContents();
                return;
            }

            // AutoScrollPosition reports a negative Y when scrolled down, while the setter expects
            // a positive value. A view scrolled 300 px down gives Y = -300 and previousScroll =
            // 300, which is restored after the rebuild.
            int previousScroll = Math.Max(0, -modernDeviceCards.AutoScrollPosition.Y);
            // The timer is stopped and the blink list and bindings are emptied before the old
            // cards are disposed, so nothing keeps pointing at panels that are about to be
            // disposed.
            taCardBlinkTimer.Stop();
            taBlinkCards.Clear();
            modernDeviceCardBindings.Clear();
            modernDeviceCards.SuspendLayout();
            // The controls are copied to an array first because Controls.Clear only detaches them
            // and does not dispose them. Disposing them while enumerating the live collection
            // would modify it mid-loop.
            Control[] previousCards = new Control[modernDeviceCards.Controls.Count];
            modernDeviceCards.Controls.CopyTo(previousCards, 0);
            modernDeviceCards.Controls.Clear();
            foreach (Control previousCard in previousCards) previousCard.Dispose();
            bool changedKnown = false;
            // Any online unattended target without a KnownDevice is adopted as a known device.
            // Attended clients are skipped here and shown in the support section below.
            foreach (object raw in availableTargets.Items)
            {
                AvailableTarget online = raw as AvailableTarget;
                if (online == null || !online.Unattended || FindKnownDevice(online.Session) != null) continue;
                // A blank target name falls back to the session id. The empty group places the
                // device under the "no group" header later on.
                KnownDevice device = new KnownDevice
                {
                    Id = online.Session,
                    Name = string.IsNullOrWhiteSpace(online.Name) ? online.Session : online.Name,
                    Group = "",
                    ComputerName = online.ComputerName,
                    WindowsUser = online.WindowsUser,
                    ClientVersion = online.ClientVersion,
                    WindowsVersion = online.WindowsVersion,
                    LastFreeDiskPercent = online.FreeDiskPercent,
                    Drives = online.Drives,
                    TotalRamBytes = online.TotalRamBytes,
                    FreeRamBytes = online.FreeRamBytes,
                    Processor = online.Processor,
                    LastStatusUtc = online.LastStatusUtc
                };
                // Copies the target's TA fields into the new device before it is stored.
                UpdateKnownTaFromTarget(device, online);
                knownDevices.Add(device);
                changedKnown = true;
            }
            // Saves once after the loop, and only if at least one device was added.
            if (changedKnown) SaveKnownDevices();

            // The hint is added whenever there are no known devices, even if support client cards
            // follow it.
            if (knownDevices.Count == 0)
            {
                modernDeviceCards.Controls.Add(new Label { Text = "Noch keine bekannten Geräte. Beim Verbinden kann ein Gerät gespeichert werden.", AutoSize = true, Font = new Font("Segoe UI", 9.0f), ForeColor = ModernMuted, Margin = new Padding(4, 10, 4, 4) });
            }

            // The support header is added lazily, only once the first matching client is found, so
            // no empty header appears.
            bool hadSupportClient = false;
            foreach (object raw in availableTargets.Items)
            {
                AvailableTarget online = raw as AvailableTarget;
                // Only attended clients that are not already known and that match the search text
                // get a card. An empty string is passed for the group because these clients have
                // none.
                if (online == null || online.Unattended || FindKnownDevice(online.Session) != null || !MatchesDeviceSearch(online.Name, online.Session, "", online.ComputerName, online.WindowsUser, online.WindowsVersion, modernDeviceSearch.Text)) continue;
                if (!hadSupportClient)
                {
                    hadSupportClient = true;
                    modernDeviceCards.Controls.Add(CreateCollapsibleGroupHeader("Support-Clients online", SupportClientsGroupKey));
                }
                // A collapsed group still shows its header, which was added above, but no cards.
                if (collapsedDeviceGroups.Contains(SupportClientsGroupKey)) continue;
                Panel card = ModernCard();
                // The alert needs TA enabled, more null fuelings today than TaNullWarningLimit,
                // and no acknowledgement for that count. A null device is passed because support
                // clients have no KnownDevice.
                bool supportTaAlert = online.TaEnabled && online.TaNullToday > TaNullWarningLimit && !IsTaAlertAcknowledged(online.Session, null, online.TaNullToday);
                bool supportTaError = online.TaEnabled && online.TaErrorActive;
                bool supportServiceAlert = online.ServiceMonitoringEnabled && !online.ServiceMonitoringHealthy;
                // The border is red for any TA error, TA alert or failing service monitoring, and
                // green otherwise.
                SetModernCardBorder(card, supportTaError || supportTaAlert || supportServiceAlert ? ModernRed : Color.FromArgb(48, 181, 68));
                card.Width = ModernDeviceRowWidth();
                // The height follows the visible sections: 236 with TA rows, 184 with service
                // monitoring only, and 140 for the basic lines.
                card.Height = online.TaEnabled ? 236 : (online.ServiceMonitoringEnabled ? 184 : 140);
                card.Margin = new Padding(0, 0, 0, 6);
                // Only alerts blink. A TA error alone gives a steady red border. The cast throws
                // if the card is not a StatusBorderPanel.
                if (supportTaAlert || supportServiceAlert) taBlinkCards.Add((StatusBorderPanel)card);
                // Reserves 205 px for the dot column and the right-hand buttons, with a minimum of
                // 80. A client width of 600 gives 395.
                int supportTextWidth = Math.Max(80, card.ClientSize.Width - 205);
                string computer = string.IsNullOrWhiteSpace(online.ComputerName) ? online.Name : online.ComputerName;
                Label name = new Label { Text = computer + (string.IsNullOrWhiteSpace(online.WindowsUser) ? "" : " · " + online.WindowsUser), Location = new Point(43, 12), Size = new Size(supportTextWidth, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 10.0f), ForeColor = ModernDark };
                Label detail = new Label { Text = online.Session + ClientVersionSuffix(online.ClientVersion) + " · Speicher frei: " + online.FreeDiskPercent + " %" + "\r\nWindows: " + (string.IsNullOrWhiteSpace(online.WindowsVersion) ? "Version unbekannt" : online.WindowsVersion), Location = new Point(43, 39), Size = new Size(supportTextWidth, 40), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f), ForeColor = ModernMuted };
                Label supportUpdateState = new Label { Text = TargetUpdateText(online), Location = new Point(43, 82), Size = new Size(supportTextWidth, 19), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f, FontStyle.Bold), ForeColor = TargetUpdateColor(online) };
                Label supportActivity = new Label { Text = TankServiceCardText(online) + " · Letzter Status: " + FormatDeviceTimestamp(online.LastStatusUtc, "keine Meldung"), Location = new Point(43, 104), Size = new Size(supportTextWidth, 19), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f), ForeColor = online.TankServiceActive ? Color.FromArgb(45, 145, 49) : ModernMuted };
                Label taCard = new Label { Text = TaSummary(online.TaEnabled, online.TaStatus, online.TaLastFuelingAtUtc, online.TaProduct, online.TaLiters, online.TaAmount), Location = new Point(43, 127), Size = new Size(supportTextWidth, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f), ForeColor = supportTaError ? ModernRed : ModernDark, Visible = online.TaEnabled };
                Label supportTaNull = new Label { Text = "Nulltankungen: heute " + online.TaNullToday + " · Vortag " + online.TaNullYesterday, Location = new Point(43, 149), Size = new Size(supportTextWidth, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f, online.TaNullToday > TaNullWarningLimit ? FontStyle.Bold : FontStyle.Regular), ForeColor = online.TaNullToday > TaNullWarningLimit ? ModernRed : ModernMuted, Visible = online.TaEnabled };
                // Without TA rows, the service text moves up to 127 and takes the slot the TA
                // summary would use.
                Label supportServiceCard = new Label { Text = ServiceMonitoringText(online.ServiceMonitoringEnabled, online.ServiceMonitoringHealthy, online.ServiceMonitoringSummary, online.ServiceFailedServices, online.ServiceMonitoredServices, online.ServiceMonitoredTasks, online.ServiceRestartSchedule, online.ServiceTaskRestartSchedule), Location = new Point(43, online.TaEnabled ? 171 : 127), Size = new Size(supportTextWidth, 48), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = false, Font = new Font("Segoe UI", 8.0f, supportServiceAlert ? FontStyle.Bold : FontStyle.Regular), ForeColor = supportServiceAlert ? ModernRed : ModernMuted, Visible = online.ServiceMonitoringEnabled };
                Button details = ModernSecondaryButton("Details", card.Width - 92, 29, 74);
                details.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // A temporary KnownDevice that is never added to knownDevices. It carries the
                // client's identity to the settings dialog and the click lookups.
                KnownDevice supportDevice = new KnownDevice { Id = online.Session, Name = online.Name, ComputerName = online.ComputerName, WindowsUser = online.WindowsUser, ClientVersion = online.ClientVersion, WindowsVersion = online.WindowsVersion };
                Button supportSettings = ModernSecondaryButton("⚙", card.Width - 132, 29, 34);
                supportSettings.Font = new Font("Segoe UI Symbol", 10.0f);
                supportSettings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Button supportUpdate = ModernPrimaryButton("Update ausführen", card.Width - 138, 65, 120);
                supportUpdate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                RefreshTargetUpdateButton(supportUpdate, online);
                supportSettings.Click += delegate(object settingsSender, EventArgs settingsEvent) { ShowSupportClientSettings(supportDevice); };
                // The target is looked up by id at click time, so the current entry is used. A
                // vanished client yields null, which ShowSupportClientDetails ignores.
                details.Click += delegate
                {
                    ShowSupportClientDetails(FindAvailableTarget(supportDevice.Id));
                };
                // Reloads the target list after starting the update, whether or not the request
                // was started.
                supportUpdate.Click += delegate(object updateSender, EventArgs updateEvent)
                {
                    RunTargetUpdate(FindAvailableTarget(supportDevice.Id));
                    ReloadAvailableTargets();
                };
                // One shared handler, so a double-click anywhere on the card opens the same
                // details.
                EventHandler openSupportDetails = delegate(object detailsSender, EventArgs detailsEvent) { ShowSupportClientDetails(FindAvailableTarget(supportDevice.Id)); };
                Label dot = new Label { Text = "●", Location = new Point(16, 33), Size = new Size(20, 24), Font = new Font("Segoe UI", 12.0f), ForeColor = Color.FromArgb(48, 181, 68) };
                card.DoubleClick += openSupportDetails;
                name.DoubleClick += openSupportDetails;
                detail.DoubleClick += openSupportDetails;
                supportUpdateState.DoubleClick += openSupportDetails;
                supportActivity.DoubleClick += openSupportDetails;
                taCard.DoubleClick += openSupportDetails;
                supportTaNull.DoubleClick += openSupportDetails;
                supportServiceCard.DoubleClick += openSupportDetails;
                dot.DoubleClick += openSupportDetails;
                card.Controls.Add(dot); card.Controls.Add(name); card.Controls.Add(detail); card.Controls.Add(supportUpdateState); card.Controls.Add(supportActivity); card.Controls.Add(taCard); card.Controls.Add(supportTaNull); card.Controls.Add(supportServiceCard); card.Controls.Add(supportUpdate); card.Controls.Add(supportSettings); card.Controls.Add(details); modernDeviceCards.Controls.Add(card);
                // The "S:" prefix keeps a support client binding apart from a known device ("K:")
                // with the same id.
                modernDeviceCardBindings["S:" + online.Session] = new ModernDeviceCardBinding { SupportClient = true, DeviceId = online.Session, Device = supportDevice, Card = (StatusBorderPanel)card, Dot = dot, Name = name, Details = detail, UpdateState = supportUpdateState, UpdateButton = supportUpdate, Activity = supportActivity, TaState = taCard, TaNull = supportTaNull, ServiceState = supportServiceCard };
            }
            // currentGroup marks where a new header is needed. visibleGroups records which groups
            // already have a header, so empty technician groups can be appended at the end.
            string currentGroup = null;
            HashSet<string> visibleGroups = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            List<KnownDevice> orderedDevices = new List<KnownDevice>(knownDevices);
            // Sorts a copy by technician group and then by name, so devices of one group follow
            // each other and get a single header.
            orderedDevices.Sort(delegate (KnownDevice left, KnownDevice right)
            {
                int groupComparison = CompareTechnicianGroups(left.Group, right.Group);
                if (groupComparison != 0) return groupComparison;
                return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            foreach (KnownDevice device in orderedDevices)
            {
                // Devices hidden by this visibility check get neither a card nor a header.
                if (!IsJaldeLiaDeviceVisible(device.Id)) continue;
                AvailableTarget live = FindAvailableTarget(device.Id);
                // The search matches live values where the target is online, and the stored values
                // otherwise.
                if (!MatchesDeviceSearch(device.Name, device.Id, device.Group, live == null ? device.ComputerName : live.ComputerName, live == null ? device.WindowsUser : live.WindowsUser, live == null ? device.WindowsVersion : live.WindowsVersion, modernDeviceSearch.Text)) continue;
                bool deviceOnline = IsDeviceOnline(device.Id);
                bool recentlyOffline = IsDeviceRecentlyOffline(device.Id);
                // Offline devices are shown only if they dropped out recently or if the option to
                // show offline devices is set.
                if (!deviceOnline && !recentlyOffline && !jaldeLiaShowOfflineDevices) continue;
                string groupName = string.IsNullOrWhiteSpace(device.Group) ? "Computer ohne Gruppe" : device.Group;
                // The header is emitted when the group name changes between consecutive sorted
                // devices. A blank group maps to the "no group" label.
                if (!string.Equals(currentGroup, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    currentGroup = groupName;
                    visibleGroups.Add(groupName);
                    modernDeviceCards.Controls.Add(CreateCollapsibleGroupHeader(groupName, GroupCollapseKey(groupName)));
                }
                if (collapsedDeviceGroups.Contains(GroupCollapseKey(groupName))) continue;
                Panel card = ModernCard();
                card.Width = ModernDeviceRowWidth();
                card.Margin = new Padding(0, 0, 0, 10);
                Label dot = new Label { Text = "●", Location = new Point(16, 25), Size = new Size(20, 24), Font = new Font("Segoe UI", 12.0f), ForeColor = deviceOnline ? Color.FromArgb(48, 181, 68) : Color.FromArgb(160, 170, 164) };
                int displayTextWidth = Math.Max(80, card.ClientSize.Width - 205);
                Label name = new Label { Text = device.Name, Location = new Point(43, 11), Size = new Size(displayTextWidth, 25), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 10.0f, FontStyle.Bold), ForeColor = ModernDark };
                AvailableTarget liveTarget = FindAvailableTarget(device.Id);
                int freeDisk = liveTarget == null ? device.LastFreeDiskPercent : liveTarget.FreeDiskPercent;
                string liveWindowsVersion = liveTarget == null ? device.WindowsVersion : liveTarget.WindowsVersion;
                bool statusChanged = false;
                if (liveTarget != null)
                {
                    // Compared before the copy below so a real change can be detected. Only these
                    // fields trigger a save. Windows version, drives, total RAM and processor are
                    // overwritten without causing one.
                    statusChanged = device.LastStatusUtc != liveTarget.LastStatusUtc || device.LastFreeDiskPercent != freeDisk || device.FreeRamBytes != liveTarget.FreeRamBytes || device.TaStatusAtUtc != liveTarget.TaStatusAtUtc || device.ComputerName != liveTarget.ComputerName || device.WindowsUser != liveTarget.WindowsUser || device.ClientVersion != liveTarget.ClientVersion;
                    device.LastFreeDiskPercent = freeDisk;
                    device.ComputerName = liveTarget.ComputerName;
                    device.WindowsUser = liveTarget.WindowsUser;
                    device.ClientVersion = liveTarget.ClientVersion;
                    device.WindowsVersion = liveWindowsVersion;
                    device.Drives = liveTarget.Drives;
                    device.TotalRamBytes = liveTarget.TotalRamBytes;
                    device.FreeRamBytes = liveTarget.FreeRamBytes;
                    device.Processor = liveTarget.Processor;
                    device.LastStatusUtc = liveTarget.LastStatusUtc;
                    UpdateKnownTaFromTarget(device, liveTarget);
                }
                // A free disk value of 0 is treated as unknown and never flagged. With 8 % free
                // and a 10 % warning level, lowDisk is true.
                bool lowDisk = freeDisk > 0 && freeDisk < device.DiskWarningPercent;
                bool taAlert = device.TaEnabled && device.TaNullToday > TaNullWarningLimit && !IsTaAlertAcknowledged(device.Id, device, device.TaNullToday);
                bool taError = device.TaEnabled && device.TaErrorActive;
                bool serviceAlert = liveTarget != null && liveTarget.ServiceMonitoringEnabled && !liveTarget.ServiceMonitoringHealthy;
                // While initial data loads, every card uses the compact 142 height because the TA
                // and service rows are hidden. Otherwise it is 238 with TA, 186 with service
                // monitoring, or 142. The monitoring action area is added on top.
                int dynamicCardHeight = modernDeviceInitialDataLoading ? 142 : (device.TaEnabled ? 238 : (liveTarget != null && liveTarget.ServiceMonitoringEnabled ? 186 : 142));
                card.Height = dynamicCardHeight + MonitoringCardActionHeight(liveTarget, card.Width - 64);
                // Border priority: red for any alert or low disk, then pink for recently offline,
                // then green for online, then dark for offline.
                SetModernCardBorder(card, lowDisk || taError || taAlert || serviceAlert ? ModernRed : (recentlyOffline ? Color.FromArgb(232, 64, 142) : (deviceOnline ? Color.FromArgb(48, 181, 68) : Color.FromArgb(38, 43, 40))));
                // Only TA and service alerts blink. Low disk and TA errors stay steady red.
                if (taAlert || serviceAlert) taBlinkCards.Add((StatusBorderPanel)card);
                // Runs on every rebuild for each unhealthy device, not only when its state
                // changes.
                if (serviceAlert) ShowServiceMonitoringAlert(liveTarget);
                string liveComputer = liveTarget == null ? device.ComputerName : liveTarget.ComputerName;
                // While loading, a placeholder is shown. Otherwise the text gives PC, id, version,
                // connection state, user, free disk and recording on the first line, and Windows
                // version, ticket automation and start screenshot on the second.
                Label detail = new Label { Text = modernDeviceInitialDataLoading ? "Live-Status wird geladen …" : ((string.IsNullOrWhiteSpace(liveComputer) ? "" : "PC: " + liveComputer + " · ") + device.Id + ClientVersionSuffix(device.ClientVersion) + " · " + (deviceOnline ? "online" : (recentlyOffline ? "Verbindung kurz unterbrochen / möglicher Neustart" : "offline")) + (string.IsNullOrWhiteSpace(device.WindowsUser) ? "" : " · " + device.WindowsUser) + (freeDisk > 0 ? " · Speicher frei: " + freeDisk + " %" : "") + (device.AutoRecording ? " · automatische Aufzeichnung" : "") + "\r\nWindows: " + (string.IsNullOrWhiteSpace(liveWindowsVersion) ? "Version unbekannt" : liveWindowsVersion) + " · Ticketautomatik: " + (device.AutoTicketEnabled ? "aktiv" : "aus") + " · Start-Screenshot: " + (device.StartScreenshotEnabled ? "aktiv" : "aus")), Location = new Point(43, 37), Size = new Size(displayTextWidth, 40), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 7.8f), ForeColor = lowDisk ? ModernRed : (recentlyOffline ? Color.FromArgb(197, 39, 113) : ModernMuted) };
                Label updateState = new Label { Text = modernDeviceInitialDataLoading ? "Gerätedaten werden abgerufen …" : TargetUpdateText(liveTarget), Location = new Point(43, 85), Size = new Size(displayTextWidth, 19), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f, FontStyle.Bold), ForeColor = modernDeviceInitialDataLoading ? ModernMuted : TargetUpdateColor(liveTarget) };
                // The text turns red while the device has an active remote session, takes priority
                // over the service colour, and stays red even when the target is offline.
                Label activity = new Label { Text = modernDeviceInitialDataLoading ? "" : ((liveTarget == null ? "ZalmerexTankstellenService: Status unbekannt" : TankServiceCardText(liveTarget))) + " · Letzte Verbindung: " + FormatDeviceTimestamp(device.LastConnectedUtc, "noch nie"), Location = new Point(43, 107), Size = new Size(displayTextWidth, 19), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f), ForeColor = HasActiveRemoteSession(device) ? ModernRed : (liveTarget != null && liveTarget.TankServiceActive ? Color.FromArgb(45, 145, 49) : ModernMuted) };
                Label taCard = new Label { Text = TaSummary(device.TaEnabled, device.TaStatus, device.TaLastFuelingAtUtc, device.TaProduct, device.TaLiters, device.TaAmount), Location = new Point(43, 129), Size = new Size(displayTextWidth, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f), ForeColor = taError ? ModernRed : ModernDark, Visible = !modernDeviceInitialDataLoading && device.TaEnabled };
                Label taNull = new Label { Text = "Nulltankungen: heute " + device.TaNullToday + " · Vortag " + device.TaNullYesterday, Location = new Point(43, 151), Size = new Size(displayTextWidth, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true, Font = new Font("Segoe UI", 8.0f, device.TaNullToday > TaNullWarningLimit ? FontStyle.Bold : FontStyle.Regular), ForeColor = device.TaNullToday > TaNullWarningLimit ? ModernRed : ModernMuted, Visible = !modernDeviceInitialDataLoading && device.TaEnabled };
                Label serviceCard = new Label { Text = liveTarget == null ? "" : ServiceMonitoringText(liveTarget.ServiceMonitoringEnabled, liveTarget.ServiceMonitoringHealthy, liveTarget.ServiceMonitoringSummary, liveTarget.ServiceFailedServices, liveTarget.ServiceMonitoredServices, liveTarget.ServiceMonitoredTasks, liveTarget.ServiceRestartSchedule, liveTarget.ServiceTaskRestartSchedule), Location = new Point(43, device.TaEnabled ? 173 : 129), Size = new Size(displayTextWidth, 48), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = false, Font = new Font("Segoe UI", 8.0f, serviceAlert ? FontStyle.Bold : FontStyle.Regular), ForeColor = serviceAlert ? ModernRed : ModernMuted, Visible = !modernDeviceInitialDataLoading && liveTarget != null && liveTarget.ServiceMonitoringEnabled };
                // The monitoring actions go below the TA rows at 220, or at 176 when TA is off.
                AddMonitoringCardActionButtons(card, liveTarget, device.TaEnabled ? 220 : 176);
                Button details = ModernSecondaryButton("Details", card.Width - 138, 20, 74);
                details.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Button settings = ModernSecondaryButton("⚙", card.Width - 56, 20, 38);
                settings.Font = new Font("Segoe UI Symbol", 10.0f);
                settings.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                Button update = ModernPrimaryButton("Update ausführen", card.Width - 138, 56, 120);
                update.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                RefreshTargetUpdateButton(update, liveTarget);
                Button openTicketButton = ModernPrimaryButton("Offenes Ticket", card.Width - 138, 94, 120);
                openTicketButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // The ticket button is shown only for a positive ticket id.
                openTicketButton.Visible = device.OpenTicketId > 0;
                settings.Click += delegate { ShowDeviceSettings(device); };
                details.Click += delegate { ShowDeviceDetails(device); };
                // RunTargetUpdate returns true as soon as the request starts, so the cards refresh
                // now and again when it completes successfully.
                update.Click += delegate(object updateSender, EventArgs updateEvent) { if (RunTargetUpdate(FindAvailableTarget(device.Id))) RefreshModernDeviceCards(); };
                // BeginInvoke queues the opening after the click handler returns, and nothing is
                // queued once the form is closing.
                openTicketButton.Click += delegate(object ticketSender, EventArgs ticketEvent) { if (!IsDisposed && !Disposing) { BeginInvoke(new Action(delegate { OpenJaldeLiaWeb(device.OpenTicketId); })); } };
                // These handlers hold the KnownDevice object itself, which is the same instance
                // held in knownDevices.
                EventHandler openDeviceDetails = delegate { ShowDeviceDetails(device); };
                card.DoubleClick += openDeviceDetails; dot.DoubleClick += openDeviceDetails; name.DoubleClick += openDeviceDetails;
                detail.DoubleClick += openDeviceDetails; updateState.DoubleClick += openDeviceDetails; activity.DoubleClick += openDeviceDetails;
                taCard.DoubleClick += openDeviceDetails; taNull.DoubleClick += openDeviceDetails; serviceCard.DoubleClick += openDeviceDetails;
                card.Controls.Add(dot); card.Controls.Add(name); card.Controls.Add(detail); card.Controls.Add(updateState); card.Controls.Add(activity); card.Controls.Add(taCard); card.Controls.Add(taNull); card.Controls.Add(serviceCard); card.Controls.Add(update); card.Controls.Add(openTicketButton); card.Controls.Add(details); card.Controls.Add(settings);
                modernDeviceCards.Controls.Add(card);
                // The binding lets the content update change these controls later without a
                // rebuild.
                modernDeviceCardBindings["K:" + device.Id] = new ModernDeviceCardBinding { DeviceId = device.Id, Device = device, Card = (StatusBorderPanel)card, Dot = dot, Name = name, Details = detail, UpdateState = updateState, UpdateButton = update, Activity = activity, TaState = taCard, TaNull = taNull, ServiceState = serviceCard };
                // Saves right away for each device whose live status changed, so one rebuild can
                // save several times.
                if (statusChanged) SaveKnownDevices();
            }
            // Without a search, technician groups that got no header above are still listed as
            // empty headers. With a search, they stay hidden.
            if (string.IsNullOrWhiteSpace(modernDeviceSearch.Text))
            {
                foreach (string technicianGroup in technicianGroups)
                {
                    if (!visibleGroups.Contains(technicianGroup)) modernDeviceCards.Controls.Add(CreateCollapsibleGroupHeader(technicianGroup, GroupCollapseKey(technicianGroup)));
                }
            }
            // Layout resumes before the rows are resized, so the resize works on the final set of
            // controls.
            modernDeviceCards.ResumeLayout();
            ResizeModernDeviceRows();
            modernDeviceCards.AutoScrollPosition = new Point(0, previousScroll);
            // The fingerprint is taken after the rebuild, because devices adopted above change the
            // structure. Taking it earlier would force a second rebuild on the next call.
            modernDeviceListFingerprint = BuildModernDeviceStructureFingerprint();
            UpdateModernDeviceCardContents();
        }

        // Alarmkarten (TA-Alarm, Dienstausfall) blinken zwischen Rot und Weiß.
        private void TaCardBlinkTimerTick(object sender, EventArgs e)
        {
            taCardBlinkState = !taCardBlinkState;
            foreach (StatusBorderPanel card in taBlinkCards)
            {
                // Skips disposed cards in case a tick arrives while the list still holds panels
                // from before a rebuild.
                if (!card.IsDisposed) SetModernCardBorder(card, taCardBlinkState ? Color.White : ModernRed);
            }
        }

        /// <summary>
        /// Returns without a dialog for a null target, which is what the lookups pass when the
        /// client has gone offline.
        /// </summary>
        private void ShowSupportClientDetails(AvailableTarget target)
        {
            if (target == null) return;
            // Builds a temporary KnownDevice so the details dialog can connect using the client's
            // session id.
            KnownDevice supportDevice = new KnownDevice { Id = target.Session, Name = target.Name, ComputerName = target.ComputerName, WindowsUser = target.WindowsUser, ClientVersion = target.ClientVersion, WindowsVersion = target.WindowsVersion };
            ShowHardwareDetails(target.Name, target, null, delegate { return ConnectKnownDevice(supportDevice); }, true);
        }

        private void ShowDeviceDetails(KnownDevice device)
        {
            if (device == null) return;
            // target is null when the device is offline. The last argument passes whether a live
            // target was found.
            AvailableTarget target = FindAvailableTarget(device.Id);
            ShowHardwareDetails(device.Name, target, device, delegate { return ConnectKnownDevice(device); }, target != null);
        }

        // Startet den Updateauftrag an den Client (Rückfrage und Meldungen wie RequestRemoteSupportUpdate); true = Auftrag gestartet.
        private bool RunTargetUpdate(AvailableTarget target)
        {
            // A null target means the client is not in the online list. In that case a message is
            // shown and nothing is sent.
            if (target == null)
            {
                ShowModernMessage("Gerät offline", "Das Update kann nur an einen online erreichbaren Client gesendet werden.", true);
                return false;
            }
            // While an update is already busy, the call returns false without any message.
            if (TargetUpdateBusy(target)) return false;
            // The continuation is scheduled on the current synchronization context, so the refresh
            // runs on the UI thread. This requires the call to come from that thread. A faulted,
            // cancelled or false request, or a disposed form, leaves the cards unchanged.
            RequestRemoteSupportUpdate(target, null, true, true).ContinueWith(delegate (System.Threading.Tasks.Task<bool> request)
            {
                if (request.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && request.Result && !IsDisposed) RefreshModernDeviceCards();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            // True means only that the request was started, not that the update finished.
            return true;
        }
    }
}
