/*
 * Fills and refreshes the device cards of a remote-support list and wires the restart buttons
 * placed on them. A structure fingerprint captures what decides which cards and groups exist,
 * while UpdateModernDeviceCardContents rewrites the live text, colors, heights and border blinking
 * of the cards already in modernDeviceCardBindings. During that pass it copies target telemetry
 * into known devices and saves them once if anything changed. Restart buttons send a relay request
 * through SendTargetCommand, whose continuation appends an outcome line to componentResultLog on
 * the UI context. The click handler polls that log from the count it recorded before sending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Builds one string from the search text, the collapsed and technician group settings, the
        /// offline flag and every listed device with its visible properties, so comparing two
        /// results shows whether any of these inputs changed. Entries use prefixes: D for
        /// unattended targets with no known device, S for attended ones that match the search, K
        /// for visible known devices.
        /// </summary>
        private string BuildModernDeviceStructureFingerprint() {
            StringBuilder fp = new StringBuilder();
            fp.Append(modernDeviceSearch.Text)
                .Append('|')
                .Append(collapsedDeviceGroupsEncoded)
                .Append('|')
                .Append(technicianGroupsEncoded)
                .Append('|')
                .Append(jaldeLiaShowOfflineDevices ? '1' : '0');

            // Items that are not AvailableTarget are skipped; only the Session id is recorded for
            // unknown targets, so a changed name or telemetry on them leaves this part unchanged.
            foreach (object item in availableTargets.Items) {
                AvailableTarget target = item as AvailableTarget;
                if (target == null) {
                    continue;
                }
                // Unknown unattended targets are added regardless of the search text, while
                // unknown attended ones below are added only when they match it.
                if (target.Unattended && FindKnownDevice(target.Session) == null) {
                    fp.Append("\nD:").Append(target.Session);
                    continue;
                }
                if (!target.Unattended && FindKnownDevice(target.Session) == null &&
                    MatchesDeviceSearch(target.Name, target.Session, "", target.ComputerName, target.WindowsUser, target.WindowsVersion, modernDeviceSearch.Text)) {
                    fp.Append("\nS:").Append(target.Session);
                }
            }

            // Sorting a copy by technician group and then by name makes the K entries follow
            // display order rather than the order of knownDevices, without reordering the shared
            // list.
            List<KnownDevice> ordered = new List<KnownDevice>(knownDevices);
            ordered.Sort(delegate(KnownDevice left, KnownDevice right) {
                int byGroup = CompareTechnicianGroups(left.Group, right.Group);
                if (byGroup != 0) {
                    return byGroup;
                }
                return String.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            // Known devices hidden by IsJaldeLiaDeviceVisible or not matching the search leave no
            // trace, and the search is checked against live target values when the device is
            // online and against the stored ones otherwise.
            foreach (KnownDevice known in ordered) {
                AvailableTarget target = FindAvailableTarget(known.Id);
                if (!IsJaldeLiaDeviceVisible(known.Id) || !MatchesDeviceSearch(known.Name, known.Id, known.Group,
                    target == null ? known.ComputerName : target.ComputerName,
                    target == null ? known.WindowsUser : target.WindowsUser,
                    target == null ? known.WindowsVersion : target.WindowsVersion,
                    modernDeviceSearch.Text)) {
                    continue;
                }
                // target != null appends "True" or "False", so going online or offline changes the
                // string; the service fields are empty for offline devices.
                fp.Append("\nK:").Append(known.Id)
                    .Append('|').Append(known.Name)
                    .Append('|').Append(known.Group)
                    .Append('|').Append(target != null)
                    .Append('|').Append(known.OpenTicketId)
                    .Append('|').Append(target == null ? "" : (target.ServiceMonitoringEnabled ? "1" : "0"))
                    .Append('|').Append(target == null ? "" : target.ServiceMonitoredServices)
                    .Append('|').Append(target == null ? "" : target.ServiceMonitoredTasks);
            }
            return fp.ToString();
        }
        /// <summary>
        /// Walks every bound card once and rewrites it from live data; attended support clients use
        /// only the live target, known devices merge it into their stored record. Label setters
        /// skip unchanged values, so calling this repeatedly costs little when nothing moved.
        /// Saving, relayout and the blink timer are handled once after the loop instead of per
        /// card.
        /// </summary>
        private void UpdateModernDeviceCardContents() {
            bool changedDevice = false, resizedCard = false;
            // Cards that are null or disposed are skipped, so bindings can outlive their controls
            // without breaking the pass.
            foreach (ModernDeviceCardBinding binding in modernDeviceCardBindings.Values) {
                if (binding.Card == null || binding.Card.IsDisposed) {
                    continue;
                }
                AvailableTarget target = FindAvailableTarget(binding.DeviceId);
                // A support-client card has no stored device, so when its target is gone the card
                // keeps its last contents untouched.
                if (binding.SupportClient) {
                    if (target == null) {
                        continue;
                    }
                    // A warning is raised when today's Ta null count exceeds TaNullWarningLimit
                    // and has not been acknowledged for that count; for example with a limit of 3,
                    // a count of 4 blinks until acknowledged, and a later count of 5 passes a new
                    // count to IsTaAlertAcknowledged.
                    bool taCall = target.TaEnabled && target.TaNullToday > TaNullWarningLimit &&
                        !IsTaAlertAcknowledged(target.Session, null, target.TaNullToday);
                    bool supportTaError = target.TaEnabled && target.TaErrorActive;
                    bool serviceDown = target.ServiceMonitoringEnabled && !target.ServiceMonitoringHealthy;
                    // Height steps by section: 236 with the Ta lines, 184 with only the service
                    // line, 140 with neither; the ServiceState label below is placed at 171 or 127
                    // to match.
                    int supportCardHeight = target.TaEnabled ? 236 : (target.ServiceMonitoringEnabled ? 184 : 140);
                    if (binding.Card.Height != supportCardHeight) {
                        binding.Card.Height = supportCardHeight;
                        resizedCard = true;
                    }
                    // Blinking is reserved for the two alert conditions, while an active Ta error
                    // only turns the steady border red; otherwise the border is green.
                    SetCardBlinking(binding.Card, taCall || serviceDown, supportTaError || taCall || serviceDown ? ModernRed : Color.FromArgb(48, 181, 68));
                    // Called on every pass while the service is down; ShowServiceMonitoringAlert
                    // itself suppresses repeats of the same failure text.
                    if (serviceDown) {
                        ShowServiceMonitoringAlert(target);
                    }
                    SetLabelText(binding.Dot, "●");
                    SetLabelColor(binding.Dot, Color.FromArgb(48, 181, 68));
                    string displayComputerName = String.IsNullOrWhiteSpace(target.ComputerName) ? target.Name : target.ComputerName;
                    SetLabelText(binding.Name, displayComputerName + (String.IsNullOrWhiteSpace(target.WindowsUser) ? "" : " · " + target.WindowsUser));
                    SetLabelText(binding.Details, target.Session + ClientVersionSuffix(target.ClientVersion) + " · Speicher frei: " + target.FreeDiskPercent + " %\r\nWindows: " + (String.IsNullOrWhiteSpace(target.WindowsVersion) ? "Version unbekannt" : target.WindowsVersion));
                    SetLabelText(binding.UpdateState, TargetUpdateText(target));
                    SetLabelColor(binding.UpdateState, TargetUpdateColor(target));
                    RefreshTargetUpdateButton(binding.UpdateButton, target);
                    SetLabelText(binding.Activity, TankServiceCardText(target) + " · Letzter Status: " + FormatDeviceTimestamp(target.LastStatusUtc, "keine Meldung"));
                    SetLabelColor(binding.Activity, target.TankServiceActive ? Color.FromArgb(45, 145, 49) : ModernMuted);
                    SetLabelText(binding.TaState, TaSummary(target.TaEnabled, target.TaStatus, target.TaLastFuelingAtUtc, target.TaProduct, target.TaLiters, target.TaAmount));
                    SetLabelColor(binding.TaState, supportTaError ? ModernRed : ModernDark);
                    SetLabelVisible(binding.TaState, target.TaEnabled);
                    SetLabelText(binding.TaNull, "Nulltankungen: heute " + target.TaNullToday + " · Vortag " + target.TaNullYesterday);
                    SetLabelColor(binding.TaNull, target.TaNullToday > TaNullWarningLimit ? ModernRed : ModernMuted);
                    SetLabelStyle(binding.TaNull, target.TaNullToday > TaNullWarningLimit ? FontStyle.Bold : FontStyle.Regular);
                    SetLabelVisible(binding.TaNull, target.TaEnabled);
                    // ServiceState may be absent on a card, so its position and text are set only
                    // when the label exists.
                    if (binding.ServiceState != null) {
                        binding.ServiceState.Location = new Point(43, target.TaEnabled ? 171 : 127);
                        SetLabelText(binding.ServiceState, ServiceMonitoringText(target.ServiceMonitoringEnabled, target.ServiceMonitoringHealthy, target.ServiceMonitoringSummary, target.ServiceFailedServices, target.ServiceMonitoredServices, target.ServiceMonitoredTasks, target.ServiceRestartSchedule, target.ServiceTaskRestartSchedule));
                        SetLabelColor(binding.ServiceState, serviceDown ? ModernRed : ModernMuted);
                        SetLabelStyle(binding.ServiceState, serviceDown ? FontStyle.Bold : FontStyle.Regular);
                        SetLabelVisible(binding.ServiceState, target.ServiceMonitoringEnabled);
                    }
                    continue;
                }
                // A known-device binding without a device record is skipped, since every value
                // below is read from it.
                KnownDevice device = binding.Device;
                if (device == null) {
                    continue;
                }
                // While the first data load runs, every known card gets a fixed 142 height, a grey
                // dot and loading text, and all optional lines are hidden, so no stale telemetry
                // is shown.
                if (modernDeviceInitialDataLoading) {
                    if (binding.Card.Height != 142) {
                        binding.Card.Height = 142;
                        resizedCard = true;
                    }
                    SetCardBlinking(binding.Card, false, Color.FromArgb(38, 43, 40));
                    SetLabelText(binding.Dot, "●");
                    SetLabelColor(binding.Dot, Color.FromArgb(160, 170, 164));
                    SetLabelText(binding.Name, device.Name);
                    SetLabelText(binding.Details, "Live-Status wird geladen …");
                    SetLabelColor(binding.Details, ModernMuted);
                    SetLabelText(binding.UpdateState, "Gerätedaten werden abgerufen …");
                    SetLabelColor(binding.UpdateState, ModernMuted);
                    RefreshTargetUpdateButton(binding.UpdateButton, null);
                    SetLabelText(binding.Activity, "");
                    SetLabelVisible(binding.TaState, false);
                    SetLabelVisible(binding.TaNull, false);
                    SetLabelVisible(binding.ServiceState, false);
                    continue;
                }
                // Taking the fingerprint before and after copying the live status reveals whether
                // the stored record changed, which decides the single SaveKnownDevices call after
                // the loop.
                string knownFingerprint = KnownDeviceTelemetryFingerprint(device);
                if (target != null) {
                    CopyTargetStatusToKnownDevice(device, target);
                }
                if (!String.Equals(knownFingerprint, KnownDeviceTelemetryFingerprint(device), StringComparison.Ordinal)) {
                    changedDevice = true;
                }
                bool online = target != null;
                int diskPercent = online ? target.FreeDiskPercent : device.LastFreeDiskPercent;
                string windowsVersion = online ? target.WindowsVersion : device.WindowsVersion;
                // A disk percent of 0 counts as unknown and never warns; with DiskWarningPercent
                // 10, a value of 7 is low and 10 is not.
                bool diskLow = diskPercent > 0 && diskPercent < device.DiskWarningPercent;
                bool deviceTaCall = device.TaEnabled && device.TaNullToday > TaNullWarningLimit && !IsTaAlertAcknowledged(device.Id, device, device.TaNullToday);
                bool taError = device.TaEnabled && device.TaErrorActive;
                bool fixedServiceDown = target != null && target.ServiceMonitoringEnabled && !target.ServiceMonitoringHealthy;
                // Base heights mirror the support branch but are two pixels taller (238, 186,
                // 142), and the restart-button area from MonitoringCardActionHeight is added on
                // top; the ServiceState label is placed at 173 or 129 to match.
                int cardBaseHeight = device.TaEnabled ? 238 : (target != null && target.ServiceMonitoringEnabled ? 186 : 142);
                // The button area is measured with the same width, card width minus 64, that
                // AddMonitoringCardActionButtons lays out with, so the height fits the buttons
                // created there.
                int cardHeight = cardBaseHeight + MonitoringCardActionHeight(target, binding.Card.Width - 64);
                if (binding.Card.Height != cardHeight) {
                    binding.Card.Height = cardHeight;
                    resizedCard = true;
                }
                // Only offline devices can be recently offline, and that state is checked against
                // recentlyOfflineUntilUtc.
                bool recentlyOffline = !online && IsDeviceRecentlyOffline(device.Id);
                // Border color precedence: red for low disk, Ta error or an alert, then pink for
                // recently offline, then green when online, else dark; only the alert cases blink.
                SetCardBlinking(binding.Card, deviceTaCall || fixedServiceDown, diskLow || taError || deviceTaCall || fixedServiceDown ? ModernRed : (recentlyOffline ? Color.FromArgb(232, 64, 142) : (online ? Color.FromArgb(48, 181, 68) : Color.FromArgb(38, 43, 40))));
                if (fixedServiceDown) {
                    ShowServiceMonitoringAlert(target);
                }
                SetLabelText(binding.Dot, "●");
                SetLabelColor(binding.Dot, online ? Color.FromArgb(48, 181, 68) : Color.FromArgb(160, 170, 164));
                SetLabelText(binding.Name, device.Name);
                string displayComputer = online ? target.ComputerName : device.ComputerName;
                // The details line mixes live values (computer name, disk, Windows version) with
                // stored settings from the device, so it reflects the last known state when
                // offline.
                SetLabelText(binding.Details, (String.IsNullOrWhiteSpace(displayComputer) ? "" : "PC: " + displayComputer + " · ") + device.Id + ClientVersionSuffix(device.ClientVersion) + " · " + (online ? "online" : (recentlyOffline ? "Verbindung kurz unterbrochen / möglicher Neustart" : "offline")) + (String.IsNullOrWhiteSpace(device.WindowsUser) ? "" : " · " + device.WindowsUser) + (diskPercent > 0 ? " · Speicher frei: " + diskPercent + " %" : "") + (device.AutoRecording ? " · automatische Aufzeichnung" : "") + "\r\nWindows: " + (String.IsNullOrWhiteSpace(windowsVersion) ? "Version unbekannt" : windowsVersion) + " · Ticketautomatik: " + (device.AutoTicketEnabled ? "aktiv" : "aus") + " · Start-Screenshot: " + (device.StartScreenshotEnabled ? "aktiv" : "aus"));
                SetLabelColor(binding.Details, diskLow ? ModernRed : (recentlyOffline ? Color.FromArgb(197, 39, 113) : ModernMuted));
                SetLabelText(binding.UpdateState, online ? TargetUpdateText(target) : "Update: Gerät offline");
                SetLabelColor(binding.UpdateState, online ? TargetUpdateColor(target) : ModernMuted);
                RefreshTargetUpdateButton(binding.UpdateButton, target);
                // Offline devices show the unknown service status and always the last connection
                // time, formatted from device.LastConnectedUtc.
                SetLabelText(binding.Activity, target == null ? "ZalmerexTankstellenService: Status unbekannt · Letzte Verbindung: " + FormatDeviceTimestamp(device.LastConnectedUtc, "noch nie") : TankServiceCardText(target) + " · Letzte Verbindung: " + FormatDeviceTimestamp(device.LastConnectedUtc, "noch nie"));
                // An active remote session overrides the service color and turns the activity line
                // red.
                SetLabelColor(binding.Activity, HasActiveRemoteSession(device) ? ModernRed : (target != null && target.TankServiceActive ? Color.FromArgb(45, 145, 49) : ModernMuted));
                SetLabelText(binding.TaState, TaSummary(device.TaEnabled, device.TaStatus, device.TaLastFuelingAtUtc, device.TaProduct, device.TaLiters, device.TaAmount));
                SetLabelColor(binding.TaState, taError ? ModernRed : ModernDark);
                SetLabelVisible(binding.TaState, device.TaEnabled);
                SetLabelText(binding.TaNull, "Nulltankungen: heute " + device.TaNullToday + " · Vortag " + device.TaNullYesterday);
                SetLabelColor(binding.TaNull, device.TaNullToday > TaNullWarningLimit ? ModernRed : ModernMuted);
                SetLabelStyle(binding.TaNull, device.TaNullToday > TaNullWarningLimit ? FontStyle.Bold : FontStyle.Regular);
                SetLabelVisible(binding.TaNull, device.TaEnabled);
                if (binding.ServiceState != null) {
                    binding.ServiceState.Location = new Point(43, device.TaEnabled ? 173 : 129);
                    SetLabelText(binding.ServiceState, target == null ? "" : ServiceMonitoringText(target.ServiceMonitoringEnabled, target.ServiceMonitoringHealthy, target.ServiceMonitoringSummary, target.ServiceFailedServices, target.ServiceMonitoredServices, target.ServiceMonitoredTasks, target.ServiceRestartSchedule, target.ServiceTaskRestartSchedule));
                    SetLabelColor(binding.ServiceState, fixedServiceDown ? ModernRed : ModernMuted);
                    SetLabelStyle(binding.ServiceState, fixedServiceDown ? FontStyle.Bold : FontStyle.Regular);
                    SetLabelVisible(binding.ServiceState, target != null && target.ServiceMonitoringEnabled);
                }
            }
            // Saving once after the loop writes all devices changed in this pass together.
            if (changedDevice) {
                SaveKnownDevices();
            }
            // Height changes alter the card stack, so the container is laid out once if any card
            // changed size.
            if (resizedCard) {
                modernDeviceCards.PerformLayout();
            }
            // The timer runs only while some card is in taBlinkCards; stopping it also resets
            // taCardBlinkState so cards drawn next use their normal color rather than white.
            if (taBlinkCards.Count > 0) {
                taCardBlinkTimer.Start();
            } else {
                taCardBlinkTimer.Stop();
                taCardBlinkState = false;
            }
        }
        /// <summary>
        /// Null becomes an empty string, and the assignment is skipped for null or disposed labels
        /// and for identical text, avoiding redundant repaints on each refresh.
        /// </summary>
        private static void SetLabelText(Label label, string value) {
            String text = value ?? "";
            if (label != null && !label.IsDisposed && !String.Equals(label.Text, text, StringComparison.Ordinal)) {
                label.Text = text;
            }
        }
        /// <summary>
        /// Same guard as SetLabelText: color is only assigned when it differs.
        /// </summary>
        private static void SetLabelColor(Label label, Color value) {
            if (label != null && !label.IsDisposed && label.ForeColor != value) {
                label.ForeColor = value;
            }
        }
        private static void SetLabelVisible(Label label, bool value) {
            if (label != null && !label.IsDisposed && label.Visible != value) {
                label.Visible = value;
            }
        }
        /// <summary>
        /// Replaces the font only when the style differs, keeping family and size.
        /// </summary>
        private static void SetLabelStyle(Label label, FontStyle value) {
            if (label == null || label.IsDisposed || label.Font.Style == value) {
                return;
            }
            Font oldFont = label.Font;
            label.Font = new Font(oldFont.FontFamily, oldFont.Size, value);
            // The label now holds the new font, so the old one is disposed here.
            oldFont.Dispose();
        }
        /// <summary>
        /// Returns empty when monitoring is off, an error line when unhealthy, and otherwise a
        /// header line followed by the monitored services and tasks with their schedules.
        /// </summary>
        private static string ServiceMonitoringText(bool enabled, bool healthy, string summary, string failed, string services, string tasks, string serviceSchedules, string taskSchedules) {
            if (!enabled) {
                return "";
            }
            // The failed-item list is preferred; the summary is used only when no failures are
            // named.
            if (!healthy) {
                return "Dienstüberwachung: FEHLER · " + (String.IsNullOrWhiteSpace(failed) ? summary : failed);
            }
            List<string> items = new List<string>();
            AppendMonitoringCardItems(items, "Dienst", services, serviceSchedules);
            AppendMonitoringCardItems(items, "Aufgabe", tasks, taskSchedules);
            // With no parsed items the summary is shown, and "keine Auswahl" when that is blank
            // too.
            string itemText = items.Count == 0 ? (String.IsNullOrWhiteSpace(summary) ? "keine Auswahl" : summary) : String.Join(" · ", items.ToArray());
            // Texts longer than 180 characters are cut to 177 plus an ellipsis, 178 characters in
            // all.
            if (itemText.Length > 180) {
                itemText = itemText.Substring(0, 177) + "…";
            }
            return "Dienstüberwachung aktiv\r\n" + itemText;
        }
        /// <summary>
        /// Precedence: unknown without a target, then active, then not installed, else installed
        /// but inactive.
        /// </summary>
        private static string TankServiceCardText(AvailableTarget target) {
            if (target == null) {
                return "ZalmerexTankstellenService: Status unbekannt";
            }
            if (target.TankServiceActive) {
                return "ZalmerexTankstellenService: aktiv";
            }
            if (!target.TankServiceInstalled) {
                return "ZalmerexTankstellenService: nicht installiert";
            }
            return "ZalmerexTankstellenService: installiert · nicht aktiv";
        }
        /// <summary>
        /// Appends one row per non-empty name in the semicolon list values, each with the days
        /// gathered for it from schedules. Schedule entries have the form key=day, and the key goes
        /// through ScheduleName before grouping; names are matched ignoring case.
        /// </summary>
        private static void AppendMonitoringCardItems(List<string> rows, string kind, string values, string schedules) {
            Dictionary<string, List<string>> scheduleByName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Empty segments from repeated or trailing semicolons are dropped by the split, and a
            // null string yields no entries.
            string[] scheduleParts = (schedules ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string schedulePart in scheduleParts) {
                int equals = schedulePart.IndexOf('=');
                // Entries without '=' or starting with '=' are ignored, since no name precedes
                // them.
                if (equals < 1) {
                    continue;
                }
                string name = ScheduleName(schedulePart.Substring(0, equals));
                string day = schedulePart.Substring(equals + 1).Trim();
                List<string> days;
                if (!scheduleByName.TryGetValue(name, out days)) {
                    days = new List<string>();
                    scheduleByName[name] = days;
                }
                days.Add(day);
            }
            // Several days for one name are kept in entry order, so a name with days Mo then Fr
            // ends as "(Mo, Fr)"; names with no schedule get no suffix.
            string[] parts = (values ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawValue in parts) {
                string name = rawValue.Trim();
                if (name.Length == 0) {
                    continue;
                }
                List<string> days;
                // Duplicate names in values are not merged here, so each occurrence adds its own
                // row.
                string suffix = scheduleByName.TryGetValue(name, out days) ? " (" + String.Join(", ", days.ToArray()) + ")" : "";
                rows.Add(kind + ": " + name + suffix);
            }
        }
        /// <summary>
        /// Splits a semicolon list into trimmed names, keeping the first spelling and order of each
        /// and dropping later duplicates that differ only in case.
        /// </summary>
        private static List<string> MonitoringNames(string value) {
            List<string> result = new List<string>();
            string[] parts = (value ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawValue in parts) {
                string name = rawValue.Trim();
                if (name.Length > 0 && !result.Contains(name, StringComparer.OrdinalIgnoreCase)) {
                    result.Add(name);
                }
            }
            return result;
        }
        /// <summary>
        /// Restart buttons appear only for unattended targets with monitoring enabled and at least
        /// one non-blank services or tasks list.
        /// </summary>
        private static bool HasMonitoringCardActions(AvailableTarget target) {
            return target != null && target.Unattended && target.ServiceMonitoringEnabled &&
                (!String.IsNullOrWhiteSpace(target.ServiceMonitoredServices) || !String.IsNullOrWhiteSpace(target.ServiceMonitoredTasks));
        }
        /// <summary>
        /// Predicts the height of the restart area by running the same wrapping as
        /// AddMonitoringCardActionButtons without creating controls. Example with width 336 and two
        /// buttons 200 wide: the first gives used 206, the second would reach 406 and wraps, so
        /// height becomes 20 + 32 = 52 and the method returns 82.
        /// </summary>
        private int MonitoringCardActionHeight(AvailableTarget target, int availableWidth) {
            if (!HasMonitoringCardActions(target)) {
                return 0;
            }
            int used = 0;
            int height = 20;
            // The width floor of 160 matches the one in AddMonitoringCardActionButtons; both must
            // change together or heights and buttons drift apart.
            int width = Math.Max(160, availableWidth);
            foreach (string item in MonitoringNames(target.ServiceMonitoredServices)) {
                AddMonitoringActionSize("Dienst: " + item + " neu starten", width, ref used, ref height);
            }
            foreach (string item in MonitoringNames(target.ServiceMonitoredTasks)) {
                AddMonitoringActionSize("Aufgabe: " + item + " neu starten", width, ref used, ref height);
            }
            // 30 is added below the start of the last button row; a list that yields no names
            // still returns 50 for the header.
            return height + 30;
        }
        /// <summary>
        /// Mirrors the width and wrap rule of AddMonitoringCardActionButton: measured text plus 26,
        /// clamped to 145..270, with a new row 32 pixels lower once the row would overflow.
        /// </summary>
        private static void AddMonitoringActionSize(string textValue, int availableWidth, ref int used, ref int y) {
            int width;
            using (Font measureFont = new Font("Segoe UI", 8F, FontStyle.Bold)) width = Math.Max(145, Math.Min(270, TextRenderer.MeasureText(textValue, measureFont).Width + 26));
            // The used > 0 check lets a single button wider than the row stay on it instead of
            // wrapping forever.
            if (used > 0 && used + width > availableWidth) {
                used = 0;
                y += 32;
            }
            used += width + 6;
        }
        /// <summary>
        /// Adds a header and one restart button per monitored service, then per task, starting 20
        /// pixels below top as MonitoringCardActionHeight assumes. Both loops share used and y, so
        /// tasks continue the row left by the services.
        /// </summary>
        private void AddMonitoringCardActionButtons(Panel card, AvailableTarget target, int top) {
            if (card == null || !HasMonitoringCardActions(target)) {
                return;
            }
            const int left = 43;
            int width = Math.Max(160, card.Width - 64);
            int used = 0;
            int y = top + 20;
            Label header = new Label();
            header.Text = "Direkte Neustarts";
            header.Location = new Point(left, top);
            header.Size = new Size(180, 18);
            header.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold);
            header.ForeColor = ModernMuted;
            card.Controls.Add(header);
            foreach (string item in MonitoringNames(target.ServiceMonitoredServices)) {
                AddMonitoringCardActionButton(card, target, item, false, left, width, ref used, ref y);
            }
            foreach (string item in MonitoringNames(target.ServiceMonitoredTasks)) {
                AddMonitoringCardActionButton(card, target, item, true, left, width, ref used, ref y);
            }
        }
        /// <summary>
        /// Places one button at the current row position, wrapping first if it would overflow, and
        /// advances used by the width plus a 6-pixel gap.
        /// </summary>
        private void AddMonitoringCardActionButton(Panel card, AvailableTarget target, string name, bool isTask, int left, int availableWidth, ref int used, ref int y) {
            string textValue = (isTask ? "Aufgabe: " : "Dienst: ") + name + " neu starten";
            int width;
            using (Font measureFont = new Font("Segoe UI", 8F, FontStyle.Bold)) width = Math.Max(145, Math.Min(270, TextRenderer.MeasureText(textValue, measureFont).Width + 26));
            if (used > 0 && used + width > availableWidth) {
                used = 0;
                y += 32;
            }
            Button button = ModernSecondaryButton(textValue, left + used, y, width);
            button.Size = new Size(width, 28);
            button.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold);
            button.AccessibleName = textValue;
            // The handler captures target, name and isTask from this call, so it restarts exactly
            // the item the button was made for, using the target object held when the card was
            // built.
            button.Click += async delegate {
                bool confirmed = MessageBox.Show(target.Name + "\r\n\r\n" + textValue + "\r\n\r\nJetzt starten?", "JALDELIA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
                if (!confirmed) {
                    return;
                }
                // Recording the log count before sending means only entries added after this click
                // are searched for the result.
                int beforeId = ComponentResultLogCount();
                string result = SendTargetCommand(target, isTask ? "monitor-restart-task " + name : "monitor-restart-service " + name);
                string summary = textValue + "\r\n\r\nAntwort:\r\n" + result;
                // Waits up to 55 seconds for a log entry naming this item and the restart action;
                // SendTargetCommand's continuation is what writes it.
                List<string> results = await WaitForComponentResultLog(beforeId, name, "neu starten", TimeSpan.FromSeconds(55));
                if (results.Count > 0) {
                    // An entry counts as expected when it contains ERFOLG or läuft; any other
                    // entry is reported in the status text.
                    string unexpected = ComponentResultsWithout(results, "ERFOLG", "läuft");
                    summary = textValue + "\r\n\r\nErgebnis vom Kunden-PC:\r\n" + String.Join("\r\n", results.ToArray());
                    status.Text = unexpected.Length == 0 ? textValue + ": Erfolg vom Kunden-PC bestätigt." : "Rückmeldung vom Kunden-PC: " + unexpected;
                } else {
                    // Without a result in time, the dialog says the command was sent and that the
                    // result will appear in the log.
                    summary = textValue + "\r\n\r\nDer Befehl wurde gesendet. Unter Fernhilfe-Log → Technikerlog wird noch auf die Ergebnisrückmeldung des Kunden-PC gewartet.";
                    status.Text = textValue + ": Befehl gesendet.";
                }
                MessageBox.Show(summary, "JALDELIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            card.Controls.Add(button);
            used += width + 6;
        }
        /// <summary>
        /// Shows a balloon for a failing target only once per failure text: the last shown text per
        /// session is stored, and a new balloon appears only when it differs.
        /// </summary>
        private void ShowServiceMonitoringAlert(AvailableTarget target) {
            if (target == null || String.IsNullOrWhiteSpace(target.ServiceFailedServices)) {
                return;
            }
            string previous;
            // The stored text is updated before showing, so a failing balloon is not retried on
            // later passes.
            if (shownServiceMonitorAlerts.TryGetValue(target.Session, out previous) && String.Equals(previous, target.ServiceFailedServices, StringComparison.Ordinal)) {
                return;
            }
            shownServiceMonitorAlerts[target.Session] = target.ServiceFailedServices;
            NotifyIcon icon = jaldeLiaNotificationIcon;
            // Failures of the notification call are swallowed, so alerting never interrupts the
            // card refresh.
            if (icon != null) try {
                icon.ShowBalloonTip(10000, "JALDELIA Dienstüberwachung", (String.IsNullOrWhiteSpace(target.Name) ? target.Session : target.Name) + ": " + target.ServiceFailedServices, ToolTipIcon.Error);
            } catch { }
        }
        /// <summary>
        /// Keeps taBlinkCards in step with the blinking flag and paints the border. A blinking card
        /// shows white while taCardBlinkState is true and normalColor otherwise.
        /// </summary>
        private void SetCardBlinking(StatusBorderPanel card, bool blinking, Color normalColor) {
            bool isBlinking = taBlinkCards.Contains(card);
            if (blinking && !isBlinking) {
                taBlinkCards.Add(card);
            } else if (!blinking && isBlinking) {
                taBlinkCards.Remove(card);
            }
            SetModernCardBorder(card, blinking && taCardBlinkState ? Color.White : normalColor);
        }
        /// <summary>
        /// Joins every telemetry, Ta and remote-session field of the device with '|', so comparing
        /// two results detects a change to any of them.
        /// </summary>
        private static string KnownDeviceTelemetryFingerprint(KnownDevice device) {
            return String.Join("|", new string[] { device.ComputerName, device.WindowsUser, device.ClientVersion, device.WindowsVersion, device.LastFreeDiskPercent.ToString(), device.Drives, device.TotalRamBytes.ToString(), device.FreeRamBytes.ToString(), device.Processor, device.LastStatusUtc, device.TaEnabled ? "1" : "0", device.TaStatus, device.TaErrorActive ? "1" : "0", device.TaErrorText, device.TaErrorDetectedAtUtc, device.TaLastFuelingAtUtc, device.TaProduct, device.TaLiters, device.TaAmount, device.TaNullToday.ToString(), device.TaNullYesterday.ToString(), device.TaNullByPump, device.TaStatusAtUtc, device.ActiveSessionTechnician, device.ActiveSessionStartedUtc, device.LastRemoteTechnician, device.LastRemoteEndedUtc });
        }
        /// <summary>
        /// A session counts as active exactly when ActiveSessionTechnician is non-blank.
        /// </summary>
        private static bool HasActiveRemoteSession(KnownDevice device) {
            return device != null && !String.IsNullOrWhiteSpace(device.ActiveSessionTechnician);
        }
        /// <summary>
        /// Precedence: active session with start time, then last finished session with optional
        /// technician, else none.
        /// </summary>
        private static string RemoteSessionSummary(KnownDevice device) {
            if (device == null) {
                return "Letzte Fernwartung: noch keine";
            }
            if (HasActiveRemoteSession(device)) {
                return "Fernwartung aktiv: " + device.ActiveSessionTechnician + " · seit " + FormatDeviceTimestamp(device.ActiveSessionStartedUtc, "jetzt");
            }
            if (!String.IsNullOrWhiteSpace(device.LastRemoteEndedUtc)) {
                return "Letzte Fernwartung: " + FormatDeviceTimestamp(device.LastRemoteEndedUtc, "unbekannt") + (String.IsNullOrWhiteSpace(device.LastRemoteTechnician) ? "" : " · " + device.LastRemoteTechnician);
            }
            return "Letzte Fernwartung: noch keine";
        }
        /// <summary>
        /// Overwrites the stored telemetry with the live values, blank ones included, then hands
        /// the Ta fields to UpdateKnownTaFromTarget.
        /// </summary>
        private static void CopyTargetStatusToKnownDevice(KnownDevice device, AvailableTarget target) {
            device.ComputerName = target.ComputerName;
            device.WindowsUser = target.WindowsUser;
            device.ClientVersion = target.ClientVersion;
            device.WindowsVersion = target.WindowsVersion;
            device.LastFreeDiskPercent = target.FreeDiskPercent;
            device.Drives = target.Drives;
            device.TotalRamBytes = target.TotalRamBytes;
            device.FreeRamBytes = target.FreeRamBytes;
            device.Processor = target.Processor;
            device.LastStatusUtc = target.LastStatusUtc;
            UpdateKnownTaFromTarget(device, target);
        }
        /// <summary>
        /// A blank version gives the unknown-version suffix; otherwise the trimmed version follows
        /// a "v".
        /// </summary>
        private static string ClientVersionSuffix(string version) {
            return String.IsNullOrWhiteSpace(version) ? " · JALDELIA-Version unbekannt" : " · JALDELIA v" + version.Trim();
        }
        /// <summary>
        /// Null group names map to the same key as an empty name.
        /// </summary>
        private static string GroupCollapseKey(string groupName) {
            return "@group:" + (groupName ?? "");
        }
        /// <summary>
        /// The arrow reflects the collapse state at creation and is not updated by the click
        /// itself. Clicking toggles the key in collapsedDeviceGroups, persists it through
        /// SaveKnownDevices and then calls RefreshModernDeviceCards.
        /// </summary>
        private Button CreateCollapsibleGroupHeader(string textValue, string collapseKey) {
            bool collapsed = collapsedDeviceGroups.Contains(collapseKey);
            Button button = new Button();
            button.Text = (collapsed ? "›" : "⌄") + "   " + textValue.ToUpperInvariant();
            button.Width = ModernDeviceRowWidth();
            button.Height = 36;
            button.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(232, 240, 235);
            button.ForeColor = ModernDark;
            button.Margin = new Padding(0, 10, 0, 4);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Padding = new Padding(12, 0, 8, 0);
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 239, 207);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(205, 233, 186);
            button.Click += delegate {
                if (collapsedDeviceGroups.Contains(collapseKey)) {
                    collapsedDeviceGroups.Remove(collapseKey);
                } else {
                    collapsedDeviceGroups.Add(collapseKey);
                }
                SaveKnownDevices();
                RefreshModernDeviceCards();
            };
            return button;
        }
        /// <summary>
        /// Row width is the client width minus the visible scrollbar and an 8-pixel margin, at
        /// least 320; for example 600 with a 17-pixel scrollbar gives 575.
        /// </summary>
        private int ModernDeviceRowWidth() {
            int scrollWidth = modernDeviceCards.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
            return Math.Max(320, modernDeviceCards.ClientSize.Width - scrollWidth - 8);
        }
        /// <summary>
        /// Sizes every control in the list to the shared row width, skipping a missing, disposed or
        /// narrower-than-100 container.
        /// </summary>
        private void ResizeModernDeviceRows() {
            if (modernDeviceCards == null || modernDeviceCards.IsDisposed || modernDeviceCards.ClientSize.Width < 100) {
                return;
            }
            int width = ModernDeviceRowWidth();
            // Suspending layout lets all width changes be applied with one layout pass on resume.
            modernDeviceCards.SuspendLayout();
            foreach (Control control in modernDeviceCards.Controls) {
                control.Width = width;
            }
            modernDeviceCards.ResumeLayout();
        }
        /// <summary>
        /// Only StatusBorderPanel cards carry a border color; others are ignored, and an unchanged
        /// color skips the repaint.
        /// </summary>
        private static void SetModernCardBorder(Panel card, Color color) {
            StatusBorderPanel border = card as StatusBorderPanel;
            if (border == null || border.StatusBorderColor == color) {
                return;
            }
            border.StatusBorderColor = color;
            border.Invalidate();
        }
        /// <summary>
        /// Returns true while the stored deadline for the device lies in the future and drops the
        /// entry once it has passed, so expired entries are cleaned up on lookup.
        /// </summary>
        private bool IsDeviceRecentlyOffline(string deviceId) {
            DateTime until;
            if (!recentlyOfflineUntilUtc.TryGetValue(deviceId ?? "", out until)) {
                return false;
            }
            if (until > DateTime.UtcNow) {
                return true;
            }
            recentlyOfflineUntilUtc.Remove(deviceId ?? "");
            return false;
        }
        /// <summary>
        /// Parses with RoundtripKind so a value ending in Z is read as UTC, then shows it in local
        /// time as day.month.year hours:minutes:seconds; blank or unparseable input returns
        /// emptyText.
        /// </summary>
        private static string FormatDeviceTimestamp(string utcValue, string emptyText) {
            DateTime value;
            if (String.IsNullOrWhiteSpace(utcValue) || !DateTime.TryParse(utcValue, null, System.Globalization.DateTimeStyles.RoundtripKind, out value)) {
                return emptyText;
            }
            return value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
        }
        /// <summary>
        /// Append-only list of restart outcomes; the count taken before a command serves as the
        /// start index for later searches, and all access goes through a lock on the list.
        /// </summary>
        private readonly List<string> componentResultLog = new List<string>();
        private int ComponentResultLogCount() {
            lock (componentResultLog) {
                return componentResultLog.Count;
            }
        }
        /// <summary>
        /// Accepts "monitor-restart-service name" or "monitor-restart-task name"; everything after
        /// the first space is the name, so names with spaces stay whole. Sends the relay request
        /// without waiting and returns a sent message at once, while the outcome is written to
        /// componentResultLog later.
        /// </summary>
        private string SendTargetCommand(AvailableTarget target, string command) {
            string commandText = (command ?? "").Trim();
            int split = commandText.IndexOf(' ');
            string verb = split < 0 ? commandText : commandText.Substring(0, split);
            string name = split < 0 ? "" : commandText.Substring(split + 1).Trim();
            bool isTask = String.Equals(verb, "monitor-restart-task", StringComparison.Ordinal);
            // A missing target, empty name or any other verb returns the unknown-command text and
            // sends nothing.
            if (target == null || name.Length == 0 || (!isTask && !String.Equals(verb, "monitor-restart-service", StringComparison.Ordinal))) {
                return "Unbekannter Befehl: " + commandText;
            }
            string actionText = (isTask ? "Aufgabe: " : "Dienst: ") + name + " neu starten";
            Dictionary<string, object> values = new Dictionary<string, object>();
            values[isTask ? "task" : "service"] = name;
            // Each request gets a fresh GUID in 32-digit form without hyphens as its requestId.
            values["requestId"] = Guid.NewGuid().ToString("N");
            // The continuation runs on the context captured here, so this must be called on the UI
            // thread; canceled, faulted and successful requests each produce one log entry
            // starting with FEHLER or ERFOLG.
            SendServiceMonitorRelayRequest(target, isTask ? "task-restart" : "service-restart", values).ContinueWith(delegate(Task<string> request) {
                string entry;
                if (request.IsCanceled) {
                    entry = "FEHLER · " + actionText + " · Der Kunden-PC hat nicht rechtzeitig geantwortet.";
                } else if (request.IsFaulted) {
                    entry = "FEHLER · " + actionText + " · " + request.Exception.GetBaseException().Message;
                } else {
                    entry = "ERFOLG · " + actionText + " · " + (String.IsNullOrWhiteSpace(request.Result) ? (isTask ? "Die Aufgabe wurde auf dem Ziel-PC neu gestartet." : "Der Dienst wurde auf dem Ziel-PC neu gestartet.") : request.Result);
                }
                lock (componentResultLog) {
                    componentResultLog.Add(entry);
                }
                Log("Technikerlog · " + (String.IsNullOrWhiteSpace(target.Name) ? target.Session : target.Name) + " · " + entry);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return "Befehl an " + (String.IsNullOrWhiteSpace(target.Name) ? target.Session : target.Name) + " übermittelt: " + commandText;
        }
        /// <summary>
        /// Polls componentResultLog every 500 ms from index afterId for entries containing both the
        /// component name and the action text, ignoring case. Returns the first non-empty set
        /// found, or the empty list at the timeout or once the form is disposed.
        /// </summary>
        private async Task<List<string>> WaitForComponentResultLog(int afterId, string componentName, string actionText, TimeSpan timeout) {
            DateTime until = DateTime.UtcNow + timeout;
            while (true) {
                List<string> found = new List<string>();
                lock (componentResultLog) {
                    // Math.Max guards against a negative start index.
                    for (int i = Math.Max(0, afterId); i < componentResultLog.Count; i++) {
                        string entry = componentResultLog[i];
                        if (entry.IndexOf(componentName ?? "", StringComparison.OrdinalIgnoreCase) >= 0 && entry.IndexOf(actionText ?? "", StringComparison.OrdinalIgnoreCase) >= 0) {
                            found.Add(entry);
                        }
                    }
                }
                if (found.Count > 0 || DateTime.UtcNow >= until || IsDisposed) {
                    return found;
                }
                await Task.Delay(500);
            }
        }
        /// <summary>
        /// Returns the results that contain none of okWords, joined with "; ", or an empty string
        /// when every result contains at least one of them.
        /// </summary>
        private static string ComponentResultsWithout(List<string> results, params string[] okWords) {
            List<string> unexpected = new List<string>();
            foreach (string result in results) {
                bool ok = false;
                foreach (string word in okWords) {
                    if (result.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) {
                        ok = true;
                        break;
                    }
                }
                if (!ok) {
                    unexpected.Add(result);
                }
            }
            return String.Join("; ", unexpected.ToArray());
        }
    }
}
