/*
 * Keeps the remembered device list, the ordered technician group list and the set of collapsed
 * groups as newline-separated Base64 strings, and edits them from the device cards and the device
 * detail dialog. LoadKnownDevices decodes the three strings into knownDevices, technicianGroups
 * and collapsedDeviceGroups. Edits are persisted through SaveKnownDevices, which re-encodes all
 * three and calls SaveSettings. Adding, renaming and deleting a group save, then queue a group
 * change, then refresh the cards. The detail dialog hides itself to run a support action and shows
 * again afterwards, and a client update starts a timed poll of the target list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Returns the first list entry whose Session equals id ignoring case, or null. Entries
        /// that are not AvailableTarget are skipped rather than cast with an exception.
        /// </summary>
        private AvailableTarget FindAvailableTarget(string id) {
            foreach (var item in availableTargets.Items) {
                var target = item as AvailableTarget;
                if (target != null && string.Equals(target.Session, id, StringComparison.OrdinalIgnoreCase)) return target;
            }
            return null;
        }

        /// <summary>
        /// Linear search of knownDevices by Id, ignoring case in the ordinal sense, so "ct-abc-123"
        /// finds "CT-ABC-123". Returns the first match or null, and the callers below treat null as
        /// a device that is not stored.
        /// </summary>
        private KnownDevice FindKnownDevice(string id) {
            foreach (var device in knownDevices)
                if (string.Equals(device.Id, id, StringComparison.OrdinalIgnoreCase)) return device;
            return null;
        }

        /// <summary>
        /// Rebuilds the three in-memory collections from their encoded settings strings. Clearing
        /// first lets this run more than once without doubling entries. Groups are read before
        /// devices so the saved group order comes first, and a group named only on a device is
        /// appended after them.
        /// </summary>
        private void LoadKnownDevices() {
            knownDevices.Clear();
            technicianGroups.Clear();
            collapsedDeviceGroups.Clear();
            foreach (var encodedGroup in technicianGroupsEncoded.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                // A line that is not valid Base64 throws in DecodeKnown and is dropped on its own,
                // while the rest of the list still loads.
                try { AddTechnicianGroupLocal(DecodeKnown(encodedGroup)); } catch { }
            }
            foreach (var encodedCollapsedGroup in collapsedDeviceGroupsEncoded.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                // Collapsed entries are added as decoded, without the trimming and duplicate check
                // that group names get.
                try { collapsedDeviceGroups.Add(DecodeKnown(encodedCollapsedGroup)); } catch { }
            }
            // Each device line holds '|'-separated fields, Base64 or plain numbers, in the fixed
            // order that SaveKnownDevices writes, indices 0 to 46.
            foreach (var line in knownDevicesEncoded.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                try {
                    var parts = line.Split('|');
                    // Fewer than four fields means Id, Name, Password and the recording flag are
                    // not all present, so the line is skipped.
                    if (parts.Length < 4) continue;
                    // Fields beyond the line's length fall back to defaults, so shorter lines
                    // still load. Most flags default to false, but three use "parts.Length <= n
                    // ||" and default to true. For example, a 10-field line gives true for
                    // OfflineAlertEmailEnabled, AutoTicketEnabled and StartScreenshotEnabled, and
                    // 15 for DiskWarningPercent and OfflineAfterMinutes. A bad number or bad
                    // Base64 in any field throws and discards the whole device.
                    var device = new KnownDevice {
                        Id = DecodeKnown(parts[0]),
                        Name = DecodeKnown(parts[1]),
                        Password = DecodeKnown(parts[2]),
                        AutoRecording = parts[3] == "1",
                        Group = parts.Length > 4 ? DecodeKnown(parts[4]) : "",
                        DiskWarningPercent = parts.Length > 5 ? Convert.ToInt32(parts[5]) : 15,
                        WindowsVersion = parts.Length > 6 ? DecodeKnown(parts[6]) : "",
                        LastFreeDiskPercent = parts.Length > 7 ? Convert.ToInt32(parts[7]) : 0,
                        Drives = parts.Length > 8 ? DecodeKnown(parts[8]) : "",
                        TotalRamBytes = parts.Length > 9 ? Convert.ToInt64(parts[9]) : 0,
                        FreeRamBytes = parts.Length > 10 ? Convert.ToInt64(parts[10]) : 0,
                        Processor = parts.Length > 11 ? DecodeKnown(parts[11]) : "",
                        LastConnectedUtc = parts.Length > 12 ? DecodeKnown(parts[12]) : "",
                        LastStatusUtc = parts.Length > 13 ? DecodeKnown(parts[13]) : "",
                        TaEnabled = parts.Length > 14 && parts[14] == "1",
                        TaStatus = parts.Length > 15 ? DecodeKnown(parts[15]) : "",
                        TaErrorActive = parts.Length > 16 && parts[16] == "1",
                        TaErrorText = parts.Length > 17 ? DecodeKnown(parts[17]) : "",
                        TaErrorDetectedAtUtc = parts.Length > 18 ? DecodeKnown(parts[18]) : "",
                        TaLastFuelingAtUtc = parts.Length > 19 ? DecodeKnown(parts[19]) : "",
                        TaProduct = parts.Length > 20 ? DecodeKnown(parts[20]) : "",
                        TaLiters = parts.Length > 21 ? DecodeKnown(parts[21]) : "",
                        TaAmount = parts.Length > 22 ? DecodeKnown(parts[22]) : "",
                        TaNullToday = parts.Length > 23 ? Convert.ToInt32(parts[23]) : 0,
                        TaNullYesterday = parts.Length > 24 ? Convert.ToInt32(parts[24]) : 0,
                        TaNullByPump = parts.Length > 25 ? DecodeKnown(parts[25]) : "",
                        TaStatusAtUtc = parts.Length > 26 ? DecodeKnown(parts[26]) : "",
                        TaAcknowledgedDate = parts.Length > 27 ? DecodeKnown(parts[27]) : "",
                        TaAcknowledgedCount = parts.Length > 28 ? Convert.ToInt32(parts[28]) : 0,
                        ComputerName = parts.Length > 29 ? DecodeKnown(parts[29]) : "",
                        WindowsUser = parts.Length > 30 ? DecodeKnown(parts[30]) : "",
                        ClientVersion = parts.Length > 31 ? DecodeKnown(parts[31]) : "",
                        OfflineAlertEnabled = parts.Length > 32 && parts[32] == "1",
                        OfflineAfterMinutes = parts.Length > 33 ? Convert.ToInt32(parts[33]) : 15,
                        OfflineAlertEmail = parts.Length > 34 ? DecodeKnown(parts[34]) : "",
                        OfflineAlertEmailEnabled = parts.Length <= 35 || parts[35] == "1",
                        OfflineAlertEmergencyEnabled = parts.Length > 36 && parts[36] == "1",
                        OpenTicketId = parts.Length > 37 ? Convert.ToInt64(parts[37]) : 0,
                        AutoTicketEnabled = parts.Length <= 38 || parts[38] == "1",
                        StartScreenshotEnabled = parts.Length <= 39 || parts[39] == "1",
                        ActiveSessionTechnician = parts.Length > 40 ? DecodeKnown(parts[40]) : "",
                        ActiveSessionStartedUtc = parts.Length > 41 ? DecodeKnown(parts[41]) : "",
                        LastRemoteTechnician = parts.Length > 42 ? DecodeKnown(parts[42]) : "",
                        LastRemoteEndedUtc = parts.Length > 43 ? DecodeKnown(parts[43]) : "",
                        Method = parts.Length > 44 ? DecodeKnown(parts[44]) : "",
                        HardwareIdentifier = parts.Length > 45 ? DecodeKnown(parts[45]) : "",
                        InstalledUpdateRelease = parts.Length > 46 ? DecodeKnown(parts[46]) : ""
                    };
                    knownDevices.Add(device);
                    // Registers the device's group, so every group a device uses appears in
                    // technicianGroups even if the group string lacked it. Blank groups are
                    // ignored.
                    AddTechnicianGroupLocal(device.Group);
                } catch { }
            }
        }

        /// <summary>
        /// Serialises all three collections back into their encoded fields and persists them. Each
        /// text field goes through EncodeKnown. Base64 output contains no '|' or newline, so field
        /// and line separators can't collide with content. Numbers and "1"/"0" flags are written
        /// raw.
        /// </summary>
        private void SaveKnownDevices() {
            var lines = new List<string>();
            // The field order here must match the indices read in LoadKnownDevices exactly. A new
            // field has to be appended at the end in both places, with a default for shorter
            // lines.
            foreach (var device in knownDevices)
                lines.Add(EncodeKnown(device.Id) + "|" + EncodeKnown(device.Name) + "|" + EncodeKnown(device.Password) + "|" + (device.AutoRecording ? "1" : "0") + "|" + EncodeKnown(device.Group) + "|" + device.DiskWarningPercent + "|" + EncodeKnown(device.WindowsVersion) + "|" + device.LastFreeDiskPercent + "|" + EncodeKnown(device.Drives) + "|" + device.TotalRamBytes + "|" + device.FreeRamBytes + "|" + EncodeKnown(device.Processor) + "|" + EncodeKnown(device.LastConnectedUtc) + "|" + EncodeKnown(device.LastStatusUtc) + "|" + (device.TaEnabled ? "1" : "0") + "|" + EncodeKnown(device.TaStatus) + "|" + (device.TaErrorActive ? "1" : "0") + "|" + EncodeKnown(device.TaErrorText) + "|" + EncodeKnown(device.TaErrorDetectedAtUtc) + "|" + EncodeKnown(device.TaLastFuelingAtUtc) + "|" + EncodeKnown(device.TaProduct) + "|" + EncodeKnown(device.TaLiters) + "|" + EncodeKnown(device.TaAmount) + "|" + device.TaNullToday + "|" + device.TaNullYesterday + "|" + EncodeKnown(device.TaNullByPump) + "|" + EncodeKnown(device.TaStatusAtUtc) + "|" + EncodeKnown(device.TaAcknowledgedDate) + "|" + device.TaAcknowledgedCount + "|" + EncodeKnown(device.ComputerName) + "|" + EncodeKnown(device.WindowsUser) + "|" + EncodeKnown(device.ClientVersion) + "|" + (device.OfflineAlertEnabled ? "1" : "0") + "|" + device.OfflineAfterMinutes + "|" + EncodeKnown(device.OfflineAlertEmail) + "|" + (device.OfflineAlertEmailEnabled ? "1" : "0") + "|" + (device.OfflineAlertEmergencyEnabled ? "1" : "0") + "|" + device.OpenTicketId + "|" + (device.AutoTicketEnabled ? "1" : "0") + "|" + (device.StartScreenshotEnabled ? "1" : "0") + "|" + EncodeKnown(device.ActiveSessionTechnician) + "|" + EncodeKnown(device.ActiveSessionStartedUtc) + "|" + EncodeKnown(device.LastRemoteTechnician) + "|" + EncodeKnown(device.LastRemoteEndedUtc) + "|" + EncodeKnown(device.Method) + "|" + EncodeKnown(device.HardwareIdentifier) + "|" + EncodeKnown(device.InstalledUpdateRelease));
            // Joining on newlines matches the '\n' split with RemoveEmptyEntries in the loader, so
            // an empty list round-trips as an empty string.
            knownDevicesEncoded = string.Join("\n", lines.ToArray());
            var encodedGroups = new List<string>();
            foreach (var group in technicianGroups) encodedGroups.Add(EncodeKnown(group));
            technicianGroupsEncoded = string.Join("\n", encodedGroups.ToArray());
            var collapsedGroups = new List<string>();
            foreach (var group in collapsedDeviceGroups) collapsedGroups.Add(EncodeKnown(group));
            collapsedDeviceGroupsEncoded = string.Join("\n", collapsedGroups.ToArray());
            // Runs last, so settings are stored only after all three encoded strings are updated.
            SaveSettings();
        }

        /// <summary>
        /// Trims the name, ignores blank names, and skips a name already present ignoring case,
        /// keeping the first spelling: with "Nord" listed, "nord " is a no-op. Unlike
        /// AddTechnicianGroup it shows no message and neither saves nor refreshes, so callers do
        /// that.
        /// </summary>
        private void AddTechnicianGroupLocal(string groupName) {
            var name = (groupName ?? "").Trim();
            if (name.Length == 0) return;
            foreach (var existing in technicianGroups)
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) return;
            technicianGroups.Add(name);
        }

        /// <summary>
        /// Comparison for ordering groups. Blank names take the fixed label "Computer ohne Gruppe".
        /// Names present in technicianGroups sort by list position, and listed names come before
        /// unlisted ones. Two unlisted names, or equal positions, fall back to a culture-aware,
        /// case-insensitive text compare. With list [Nord, Süd], Süd vs Nord gives indices 1 and 0
        /// and returns positive. Nord vs "" returns -1 unless the fallback label is itself a listed
        /// group.
        /// </summary>
        private int CompareTechnicianGroups(string left, string right) {
            var leftName = string.IsNullOrWhiteSpace(left) ? "Computer ohne Gruppe" : left;
            var rightName = string.IsNullOrWhiteSpace(right) ? "Computer ohne Gruppe" : right;
            var leftIndex = technicianGroups.FindIndex(delegate(string value) { return string.Equals(value, leftName, StringComparison.CurrentCultureIgnoreCase); });
            var rightIndex = technicianGroups.FindIndex(delegate(string value) { return string.Equals(value, rightName, StringComparison.CurrentCultureIgnoreCase); });
            // Entered when at least one side is listed. When both are missing, this block is
            // skipped and the text compare decides.
            if (leftIndex >= 0 || rightIndex >= 0) {
                if (leftIndex < 0) return 1;
                if (rightIndex < 0) return -1;
                if (leftIndex != rightIndex) return leftIndex.CompareTo(rightIndex);
            }
            return string.Compare(leftName, rightName, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// User-facing add. Returns false with a message for a blank name or a case-insensitive
        /// duplicate. Otherwise it adds the group, saves, queues a "create-group" change, redraws
        /// the cards and returns true.
        /// </summary>
        private bool AddTechnicianGroup(string groupName) {
            var name = (groupName ?? "").Trim();
            if (name.Length == 0) {
                ShowModernMessage("Gruppenname fehlt", "Bitte einen Namen für die Gruppe eingeben.", true);
                return false;
            }
            foreach (var existing in technicianGroups)
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) {
                    ShowModernMessage("Gruppe vorhanden", "Diese Gruppe ist bereits angelegt.", true);
                    return false;
                }
            // The trim and duplicate checks already passed, so this call appends the name.
            AddTechnicianGroupLocal(name);
            SaveKnownDevices();
            QueueJaldeLiaGroupChange("create-group", name, "");
            RefreshModernDeviceCards();
            return true;
        }

        /// <summary>
        /// Moves a group within the list; direction -1 moves it up. For [A, B, C], moving C by -1
        /// gives index 2 and target 1; removing gives [A, B] and inserting gives [A, C, B]. Returns
        /// false without saving when the group is unknown or the target falls outside the list, for
        /// example when moving A up.
        /// </summary>
        private bool MoveTechnicianGroup(string groupName, int direction) {
            var index = technicianGroups.FindIndex(delegate(string value) { return string.Equals(value, groupName, StringComparison.CurrentCultureIgnoreCase); });
            var target = index + direction;
            if (index < 0 || target < 0 || target >= technicianGroups.Count) return false;
            var movedGroup = technicianGroups[index];
            // Removing first and then inserting at the target index works in both directions.
            // Moving A down in [A, B, C] removes it to give [B, C], then inserts at 1 to give [B,
            // A, C]. The target stays within the shortened list's insert range.
            technicianGroups.RemoveAt(index);
            technicianGroups.Insert(target, movedGroup);
            SaveKnownDevices();
            RefreshModernDeviceCards();
            return true;
        }

        /// <summary>
        /// Renames a group in the list, on every device that uses it, and in the collapsed set. It
        /// then saves, queues "rename-group" with the new and old names, and refreshes. A blank
        /// name or a clash with another group shows a message and returns false. An old name not in
        /// the list returns false silently before anything changes.
        /// </summary>
        private bool RenameTechnicianGroup(string oldName, string newName) {
            var targetName = (newName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(oldName) || targetName.Length == 0) {
                ShowModernMessage("Gruppe auswählen", "Bitte eine Gruppe auswählen und einen neuen Namen eingeben.", true);
                return false;
            }
            // The old name itself is excluded from the clash test, so a case-only rename such as
            // "nord" to "Nord" is allowed.
            foreach (var existing in technicianGroups)
                if (!string.Equals(existing, oldName, StringComparison.OrdinalIgnoreCase) && string.Equals(existing, targetName, StringComparison.OrdinalIgnoreCase)) {
                    ShowModernMessage("Gruppe vorhanden", "Eine Gruppe mit diesem Namen ist bereits angelegt.", true);
                    return false;
                }
            var index = technicianGroups.FindIndex(delegate(string value) { return string.Equals(value, oldName, StringComparison.OrdinalIgnoreCase); });
            if (index < 0) return false;
            technicianGroups[index] = targetName;
            // Devices match the old name ignoring case, so every spelling of it stored on devices
            // moves to the new name.
            foreach (var device in knownDevices)
                if (string.Equals(device.Group, oldName, StringComparison.OrdinalIgnoreCase)) device.Group = targetName;
            var oldCollapseKey = GroupCollapseKey(oldName);
            // The collapsed state carries over only if the old group was collapsed. Otherwise
            // Remove returns false and nothing is added.
            if (collapsedDeviceGroups.Remove(oldCollapseKey)) collapsedDeviceGroups.Add(GroupCollapseKey(targetName));
            SaveKnownDevices();
            QueueJaldeLiaGroupChange("rename-group", targetName, oldName);
            RefreshModernDeviceCards();
            return true;
        }

        /// <summary>
        /// Removes every case-insensitive match of the name and moves its devices to the blank
        /// group, which CompareTechnicianGroups sorts under the fallback label. It then drops the
        /// group's collapsed key, saves, queues "delete-group" and refreshes. There is no
        /// confirmation or existence check here.
        /// </summary>
        private void DeleteTechnicianGroup(string groupName) {
            technicianGroups.RemoveAll(delegate(string value) { return string.Equals(value, groupName, StringComparison.OrdinalIgnoreCase); });
            foreach (var device in knownDevices)
                if (string.Equals(device.Group, groupName, StringComparison.OrdinalIgnoreCase)) device.Group = "";
            collapsedDeviceGroups.Remove(GroupCollapseKey(groupName));
            SaveKnownDevices();
            QueueJaldeLiaGroupChange("delete-group", groupName, "");
            RefreshModernDeviceCards();
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes. Null encodes the same as "", to an empty string.
        /// </summary>
        private static string EncodeKnown(string value) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }

        /// <summary>
        /// Inverse of EncodeKnown. Malformed Base64 throws FormatException, which LoadKnownDevices
        /// catches per line.
        /// </summary>
        private static string DecodeKnown(string value) {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
        }

        /// <summary>
        /// Copies the computer name, Windows user and the live Ta fields from an online target onto
        /// the stored device, and does nothing if either argument is null. It neither saves nor
        /// touches TaAcknowledgedDate or TaAcknowledgedCount, so an acknowledgement survives the
        /// copy.
        /// </summary>
        private static void UpdateKnownTaFromTarget(KnownDevice device, AvailableTarget target) {
            if (device == null || target == null) return;
            device.ComputerName = target.ComputerName;
            device.WindowsUser = target.WindowsUser;
            device.TaEnabled = target.TaEnabled;
            device.TaStatus = target.TaStatus;
            device.TaErrorActive = target.TaErrorActive;
            device.TaErrorText = target.TaErrorText;
            device.TaErrorDetectedAtUtc = target.TaErrorDetectedAtUtc;
            device.TaLastFuelingAtUtc = target.TaLastFuelingAtUtc;
            device.TaProduct = target.TaProduct;
            device.TaLiters = target.TaLiters;
            device.TaAmount = target.TaAmount;
            device.TaNullToday = target.TaNullToday;
            device.TaNullYesterday = target.TaNullYesterday;
            device.TaNullByPump = target.TaNullByPump;
            device.TaStatusAtUtc = target.TaStatusAtUtc;
        }

        /// <summary>
        /// An alert counts as acknowledged only on the local calendar day it was acknowledged, and
        /// while the current count stays below the acknowledged count plus 10. For example, if it
        /// was acknowledged at 4 today, a count of 13 is still acknowledged but 14 is not, and any
        /// count is unacknowledged the next day.
        /// </summary>
        private bool IsTaAlertAcknowledged(string id, KnownDevice device, int currentCount) {
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (device != null) return device.TaAcknowledgedDate == today && currentCount < device.TaAcknowledgedCount + 10;
            int count = 0; string date;
            // With no stored device, both dictionaries must hold the id; a missing entry in either
            // means not acknowledged.
            return transientTaAcknowledgements.TryGetValue(id, out count) && transientTaAcknowledgementDates.TryGetValue(id, out date) && date == today && currentCount < count + 10;
        }

        /// <summary>
        /// Records today's date and the current count as the new baseline for
        /// IsTaAlertAcknowledged. A stored device is saved to settings. An unknown id keeps the
        /// baseline only in the two transient dictionaries, which SaveKnownDevices does not write.
        /// </summary>
        private void AcknowledgeTaAlert(string id, KnownDevice device, int currentCount) {
            if (device != null) {
                device.TaAcknowledgedDate = DateTime.Today.ToString("yyyy-MM-dd");
                device.TaAcknowledgedCount = currentCount;
                SaveKnownDevices();
            } else {
                transientTaAcknowledgements[id] = currentCount;
                transientTaAcknowledgementDates[id] = DateTime.Today.ToString("yyyy-MM-dd");
            }
            modernDeviceListFingerprint = "";
            RefreshModernDeviceCards();
        }

        /// <summary>
        /// Rewrites the box into CT-prefixed, dash-grouped form and moves the caret to the end. The
        /// flag stops re-entry: assigning Text raises TextChanged, so if this runs from that event,
        /// the nested call returns at once instead of recursing.
        /// </summary>
        private void FormatModernClientId(TextBox box) {
            if (formattingClientId) return;
            formattingClientId = true;
            box.Text = NormalizeClientId(box.Text);
            box.SelectionStart = box.Text.Length;
            formattingClientId = false;
        }

        /// <summary>
        /// Upper-cases the input, removes every "CT" wherever it occurs, keeps only letters and
        /// digits, and cuts the result to nine characters. It then inserts '-' after each group of
        /// three behind a "CT-" prefix. Example: "ct-abc 12345xyz" becomes "ABC12345XYZ", is cut to
        /// "ABC12345X", and returns "CT-ABC-123-45X". Empty or null input returns "CT-".
        /// </summary>
        private static string NormalizeClientId(string value) {
            var raw = (value ?? "").ToUpperInvariant().Replace("CT", "");
            var builder = new StringBuilder();
            foreach (var character in raw)
                if (char.IsLetterOrDigit(character)) builder.Append(character);
            while (builder.Length > 9) builder.Length--;
            var formatted = new StringBuilder("CT-");
            for (var i = 0; i < builder.Length; i++) {
                if (i > 0 && i % 3 == 0) formatted.Append('-');
                formatted.Append(builder[i]);
            }
            return formatted.ToString();
        }

        /// <summary>
        /// Case-insensitive, unanchored match in which '*' separates pieces that must occur in
        /// order. For "ab*cd" on "xxabyycd", "ab" is found at 2, the search continues from 4, "cd"
        /// is found at 6, and the result is true. A pattern without '*' is a plain substring test.
        /// A blank pattern, or one of only stars, matches everything.
        /// </summary>
        private static bool WildcardMatch(string value, string pattern) {
            if (string.IsNullOrWhiteSpace(pattern)) return true;
            var parts = pattern.ToLowerInvariant().Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
            var position = 0;
            var text = (value ?? "").ToLowerInvariant();
            foreach (var part in parts) {
                // Each piece is trimmed before searching, and the search resumes after the
                // previous match, so pieces cannot overlap.
                position = text.IndexOf(part.Trim(), position, StringComparison.Ordinal);
                if (position < 0) return false;
                position += part.Trim().Length;
            }
            return true;
        }

        /// <summary>
        /// Joins the fields with spaces, adding the id with its dashes removed, and matches the
        /// pattern against that text. If removing dashes changes the pattern, the dashless pattern
        /// is tried too. Example: for id "CT-ABC-123" and pattern "ct-abc123", the first try fails
        /// against "ct-abc-123", and the second finds "ctabc123" in the dashless id.
        /// </summary>
        private static bool MatchesDeviceSearch(string name, string id, string group, string computerName, string windowsUser, string windowsVersion, string pattern) {
            var rawId = (id ?? "").Replace("-", "");
            var rawPattern = (pattern ?? "").Replace("-", "");
            var text = string.Join(" ", new[] { name ?? "", id ?? "", rawId, group ?? "", computerName ?? "", windowsUser ?? "", windowsVersion ?? "" });
            return WildcardMatch(text, pattern) || (!string.Equals(pattern, rawPattern, StringComparison.Ordinal) && WildcardMatch(text, rawPattern));
        }

        /// <summary>
        /// Shows the modal device detail dialog. Live target values win over the stored device;
        /// with neither, empty strings, zeros and false are shown. Buttons that hide the dialog set
        /// hiddenAction, and the loop after the first ShowDialog runs each action and shows the
        /// dialog again until none is pending.
        /// </summary>
        private void ShowHardwareDetails(string titleValue, AvailableTarget target, KnownDevice stored = null, Func<System.Threading.Tasks.Task> connectAction = null, bool online = false) {
            var clientVersion = target != null ? target.ClientVersion : (stored == null ? "" : stored.ClientVersion);
            var windowsVersion = target != null ? target.WindowsVersion : (stored == null ? "" : stored.WindowsVersion);
            var computerValue = target != null ? target.ComputerName : (stored == null ? "" : stored.ComputerName);
            var userValue = target != null ? target.WindowsUser : (stored == null ? "" : stored.WindowsUser);
            var processorValue = target != null ? target.Processor : (stored == null ? "" : stored.Processor);
            var drivesValue = target != null ? target.Drives : (stored == null ? "" : stored.Drives);
            var totalRamValue = target != null ? target.TotalRamBytes : (stored == null ? 0 : stored.TotalRamBytes);
            var freeRamValue = target != null ? target.FreeRamBytes : (stored == null ? 0 : stored.FreeRamBytes);
            var taEnabled = target != null ? target.TaEnabled : (stored != null && stored.TaEnabled);
            var taStatus = target != null ? target.TaStatus : (stored == null ? "" : stored.TaStatus);
            var taErrorActive = target != null ? target.TaErrorActive : (stored != null && stored.TaErrorActive);
            var taErrorText = target != null ? target.TaErrorText : (stored == null ? "" : stored.TaErrorText);
            var taLastFueling = target != null ? target.TaLastFuelingAtUtc : (stored == null ? "" : stored.TaLastFuelingAtUtc);
            var taProduct = target != null ? target.TaProduct : (stored == null ? "" : stored.TaProduct);
            var taLiters = target != null ? target.TaLiters : (stored == null ? "" : stored.TaLiters);
            var taAmount = target != null ? target.TaAmount : (stored == null ? "" : stored.TaAmount);
            var taNullToday = target != null ? target.TaNullToday : (stored == null ? 0 : stored.TaNullToday);
            var taNullYesterday = target != null ? target.TaNullYesterday : (stored == null ? 0 : stored.TaNullYesterday);
            var taNullByPump = target != null ? target.TaNullByPump : (stored == null ? "" : stored.TaNullByPump);
            // Stored devices are keyed by Id and online targets by Session, so deviceId carries
            // whichever applies into the support actions.
            var deviceId = target != null ? target.Session : (stored == null ? "" : stored.Id);
            // The values shown are read once above, so a dialog reopened after a hidden action
            // still shows them unchanged.
            using (var dialog = ModernDialog("Gerätedetails", new Size(760, 700)))
            using (var table = new DataGridView())
            using (var taTable = new DataGridView()) {
                dialog.Controls.Add(new Label { Text = titleValue, Location = new Point(22, 16), Size = new Size(710, 28), Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = ModernDark });
                dialog.Controls.Add(new Label { Text = (string.IsNullOrWhiteSpace(computerValue) ? "" : computerValue + " · ") + (string.IsNullOrWhiteSpace(userValue) ? "" : userValue + " · ") + "JALDELIA " + (string.IsNullOrWhiteSpace(clientVersion) ? "Version unbekannt" : "v" + clientVersion) + (string.IsNullOrWhiteSpace(windowsVersion) ? "" : " · " + windowsVersion), Location = new Point(22, 48), Size = new Size(710, 22), ForeColor = ModernMuted });
                var updateLabel = new Label { Text = target == null ? "Update: Gerät offline" : TargetUpdateText(target), Location = new Point(22, 70), Size = new Size(710, 22), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = target == null ? ModernMuted : TargetUpdateColor(target) };
                dialog.Controls.Add(updateLabel);
                table.Location = new Point(22, 98); table.Size = new Size(710, 204); table.ReadOnly = true; table.AllowUserToAddRows = false; table.AllowUserToDeleteRows = false; table.RowHeadersVisible = false; table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; table.BackgroundColor = Color.White; table.BorderStyle = BorderStyle.FixedSingle;
                table.Columns.Add("category", "Kategorie"); table.Columns.Add("name", "Komponente/Laufwerk"); table.Columns.Add("total", "Gesamt"); table.Columns.Add("free", "Frei");
                table.Rows.Add("System", "Prozessor", processorValue, "");
                table.Rows.Add("Arbeitsspeicher", "RAM", FormatBytes(totalRamValue), FormatBytes(freeRamValue));
                // Drives are ';'-separated entries of name|total|free, with total and free passed
                // to FormatBytes. An entry is shown only if it has exactly three parts and both
                // numbers parse.
                foreach (var drivePart in (drivesValue ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var diskParts = drivePart.Split('|');
                    long total, free;
                    if (diskParts.Length == 3 && long.TryParse(diskParts[1], out total) && long.TryParse(diskParts[2], out free)) table.Rows.Add("Festplatte", diskParts[0], FormatBytes(total), FormatBytes(free));
                }
                dialog.Controls.Add(table);
                // The heading turns red for an active error or for taNullToday above 8, for
                // example 9.
                var taLabel = new Label { Text = "TA-Betrieb · " + (taEnabled ? (string.IsNullOrWhiteSpace(taStatus) ? "Status unbekannt" : taStatus) : "Analyse deaktiviert"), Location = new Point(22, 316), Size = new Size(710, 24), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = (taErrorActive || taNullToday > 8) ? ModernRed : ModernDark };
                dialog.Controls.Add(taLabel);
                var taInfo = new Label { Text = TaSummary(taEnabled, taStatus, taLastFueling, taProduct, taLiters, taAmount), Location = new Point(22, 344), Size = new Size(710, 22), ForeColor = ModernMuted };
                dialog.Controls.Add(taInfo);
                var taError = new Label { Text = taErrorActive ? "Erkannte Fehlermeldung: " + taErrorText : "Keine aktive TA-Fehlermeldung erkannt.", Location = new Point(22, 369), Size = new Size(710, 22), ForeColor = taErrorActive ? ModernRed : ModernMuted, Visible = taEnabled };
                dialog.Controls.Add(taError);
                taTable.Location = new Point(22, 398); taTable.Size = new Size(710, 150); taTable.ReadOnly = true; taTable.AllowUserToAddRows = false; taTable.AllowUserToDeleteRows = false; taTable.RowHeadersVisible = false; taTable.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; taTable.BackgroundColor = Color.White; taTable.BorderStyle = BorderStyle.FixedSingle; taTable.Visible = taEnabled;
                taTable.Columns.Add("pump", "Säule"); taTable.Columns.Add("today", "Nulltankungen heute"); taTable.Columns.Add("yesterday", "Nulltankungen Vortag");
                // Per-pump rows come from ';'-separated entries of three '|' parts. Entries with
                // another part count are skipped, and cells are shown as text without parsing.
                foreach (var pumpPart in (taNullByPump ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var pumpParts = pumpPart.Split('|');
                    if (pumpParts.Length == 3) taTable.Rows.Add(pumpParts[0], pumpParts[1], pumpParts[2]);
                }
                // With the analysis on but no per-pump rows, a single "Gesamt" row shows the
                // totals, so the table is never empty while it is visible.
                if (taTable.Rows.Count == 0 && taEnabled) taTable.Rows.Add("Gesamt", taNullToday, taNullYesterday);
                dialog.Controls.Add(taTable);
                var taToggleButton = ModernSecondaryButton(taEnabled ? "TA-Analyse deaktivieren" : "TA-Analyse aktivieren", 22, 592, 176);
                // Toggling needs a live target, so the button stays disabled when the view comes
                // from a stored device only.
                taToggleButton.Enabled = online && target != null;
                // Verbergen beendet ShowDialog unten: dort läuft die Aktion bei verborgenem Dialog, danach erscheint er wieder.
                Action hiddenAction = null;
                taToggleButton.Click += delegate {
                    // The action is the opposite of the state captured when the dialog was built.
                    var actionName = taEnabled ? "disable-ta" : "enable-ta";
                    dialog.Hide();
                    var popupTarget = target;
                    hiddenAction = delegate {
                        SendSupportAction(actionName, popupTarget, deviceId);
                    };
                };
                dialog.Controls.Add(taToggleButton);
                var taResetButton = ModernSecondaryButton("Statusblinken zurücksetzen", 208, 592, 190);
                // Reset stays available offline, because AcknowledgeTaAlert falls back to the
                // stored count when no target is given.
                taResetButton.Enabled = taEnabled;
                taResetButton.Click += delegate {
                    dialog.Hide();
                    var popupTarget = target;
                    hiddenAction = delegate {
                        SendSupportAction("reset-ta-counts", popupTarget, deviceId);
                    };
                };
                dialog.Controls.Add(taResetButton);
                // An update is offered only for an online target whose reported version is older
                // than latestSupportUpdateVersion, as decided by IsNewerVersion.
                var clientUpdateAvailable = online && target != null && !string.IsNullOrWhiteSpace(latestSupportUpdateVersion) && IsNewerVersion(latestSupportUpdateVersion, target.ClientVersion);
                var updateButton = ModernSecondaryButton(clientUpdateAvailable ? "Update auf v" + latestSupportUpdateVersion : "Client ist aktuell", 22, 642, 176);
                updateButton.Enabled = clientUpdateAvailable;
                updateButton.ForeColor = clientUpdateAvailable ? ModernRed : Color.FromArgb(0x29, 0x82, 0x1B);
                // Asks for confirmation in a second modal dialog; Cancel or closing it leaves the
                // detail dialog open. After OK, the detail dialog closes before the request is
                // sent, so the loop below finds no hidden action and ends, and the target list is
                // then polled.
                updateButton.Click += delegate {
                    using (var updateConfirm = ModernDialog("Kundenclient aktualisieren", new Size(500, 202))) {
                        updateConfirm.Controls.Add(new Label { Text = "Vor dem Download wird die vorhandene EXE geloggt und höchstens 20 Sekunden benachrichtigt. Danach folgt der Neustart.", Location = new Point(22, 20), Size = new Size(456, 58), ForeColor = ModernDark });
                        var confirmUpdate = ModernPrimaryButton("Jetzt updaten", 238, 122, 120);
                        confirmUpdate.DialogResult = DialogResult.OK;
                        updateConfirm.Controls.Add(confirmUpdate);
                        var cancelUpdate = ModernSecondaryButton("Abbrechen", 368, 122, 95);
                        cancelUpdate.DialogResult = DialogResult.Cancel;
                        updateConfirm.Controls.Add(cancelUpdate);
                        updateConfirm.AcceptButton = confirmUpdate;
                        updateConfirm.CancelButton = cancelUpdate;
                        if (updateConfirm.ShowDialog(this) != DialogResult.OK) return;
                    }
                    dialog.Close();
                    SendSupportAction("update-client-latest", target, deviceId);
                    PollTargetsAfterUpdate();
                };
                dialog.Controls.Add(updateButton);
                var connectButton = ModernPrimaryButton("Verbinden", 482, 642, 120);
                connectButton.Enabled = online && connectAction != null;
                // Closes the dialog, then starts the connection. The returned Task is not awaited,
                // so the handler returns at once.
                connectButton.Click += delegate { dialog.Close(); if (connectAction != null) connectAction(); };
                var closeButton = ModernSecondaryButton("Schließen", 612, 642, 120);
                // The close button and Escape both end ShowDialog with Cancel and leave
                // hiddenAction null, so the loop does not run.
                closeButton.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(connectButton); dialog.Controls.Add(closeButton); dialog.CancelButton = closeButton;
                dialog.ShowDialog(this);
                // Each pass clears hiddenAction before running it, so a new pass happens only if a
                // button hides the dialog again. The loop also stops once the form is disposed.
                // SendSupportAction is async void, so run() returns at its first pending await,
                // and the dialog may reappear before the remote work finishes.
                while (hiddenAction != null && !IsDisposed) { Action run = hiddenAction; hiddenAction = null; run(); dialog.ShowDialog(this); }
            }
        }

        /// <summary>
        /// Creates a white StatusBorderPanel with 16 pixels of padding, returned as a plain Panel.
        /// </summary>
        private static Panel ModernCard() {
            return new StatusBorderPanel { BackColor = Color.White, Padding = new Padding(16) };
        }

        /// <summary>
        /// Places and sizes a new card and attaches it to parent when one is given; with null, the
        /// caller must add it.
        /// </summary>
        private static Panel ModernCard(int x, int y, int width, int height, Control parent) {
            var card = ModernCard();
            card.Location = new Point(x, y);
            card.Size = new Size(width, height);
            if (parent != null) parent.Controls.Add(card);
            return card;
        }

        // Aktionen des Dialogs „Gerätedetails“: TA-Analyse am Ziel-PC umstellen, Statusblinken quittieren, Clientupdate beauftragen.
        private async void SendSupportAction(string action, AvailableTarget target, string deviceId) {
            // Looked up by deviceId, so stored state can be updated even when target is null.
            var stored = FindKnownDevice(deviceId);
            try {
                if (action == "enable-ta" || action == "disable-ta") {
                    if (target == null) {
                        ShowModernMessage("Gerät offline", "Die TA-Analyse kann nur an einem online erreichbaren Gerät umgestellt werden.", true);
                        return;
                    }
                    var enable = action == "enable-ta";
                    // A false result ends here without touching the stored flag or the cards. Only
                    // a successful change is mirrored into the stored device and saved.
                    if (!await ConfigureRemoteTaAnalysis(target, enable, false)) return;
                    if (stored != null) {
                        stored.TaEnabled = enable;
                        SaveKnownDevices();
                    }
                    modernDeviceListFingerprint = "";
                    RefreshModernDeviceCards();
                } else if (action == "reset-ta-counts") {
                    // Uses the live count when online and the stored count otherwise as the new
                    // acknowledged baseline.
                    AcknowledgeTaAlert(deviceId, stored, target != null ? target.TaNullToday : (stored == null ? 0 : stored.TaNullToday));
                } else if (action == "update-client-latest") {
                    if (target == null) {
                        ShowModernMessage("Gerät offline", "Das Update kann nur an einen online erreichbaren Client gesendet werden.", true);
                        return;
                    }
                    await RequestRemoteSupportUpdate(target, null, false, true);
                }
            } catch (Exception ex) {
                // Any exception from the awaited remote calls or the save ends up here as a
                // message, since an async void method has no caller to receive it.
                ShowModernMessage("Aktion fehlgeschlagen", ex.Message, true);
            }
        }

        // Nach einem Updateauftrag die Zielliste öfter abrufen, bis der Client die neue Version meldet (höchstens zwei Minuten).
        private async void PollTargetsAfterUpdate() {
            // Returns at once when a poll is already running or supportMode is set, so repeated
            // update requests can't start parallel loops.
            if (supportEventPollRunning || supportMode) return;
            supportEventPollRunning = true;
            try {
                var started = DateTime.UtcNow;
                var sawPending = false;
                // Polls every three seconds for at most two minutes. It stops once pending updates
                // were seen and the pending list is empty again. If none ever appeared, it stops
                // on the first pass after 15 seconds. Example: pending at 6 s and empty at 45 s
                // ends the loop at 45 s.
                while (!IsDisposed && DateTime.UtcNow - started < TimeSpan.FromMinutes(2)) {
                    await System.Threading.Tasks.Task.Delay(3000);
                    // The form can close during the delay, so this is checked again before targets
                    // or controls are touched.
                    if (IsDisposed) break;
                    await LoadAvailableTargets();
                    TrackCompletedRemoteUpdates();
                    RefreshModernDeviceCards();
                    if (pendingRemoteUpdateVersions.Count > 0) sawPending = true;
                    else if (sawPending || DateTime.UtcNow - started > TimeSpan.FromSeconds(15)) break;
                }
            } finally {
                // Cleared in finally, so a failed load does not block later polls.
                supportEventPollRunning = false;
            }
        }

        /// <summary>
        /// Guard flag that PollTargetsAfterUpdate sets for the length of its loop and checks before
        /// starting.
        /// </summary>
        private bool supportEventPollRunning;

        /// <summary>
        /// Small bold label in the muted colour, fixed at 90 by 21 pixels and placed at the given
        /// position.
        /// </summary>
        private static Label ModernSmallLabel(string textValue, int x, int y) {
            return new Label { Text = textValue, Location = new Point(x, y), Size = new Size(90, 21), Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = ModernMuted };
        }
    }
}
