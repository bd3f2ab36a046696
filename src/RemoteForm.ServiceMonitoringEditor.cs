/*
 * Builds and runs a modal editor that chooses which Windows services and scheduled tasks are
 * monitored, and keeps a list of daily restart times for them. It also starts a confirmed restart
 * of a single service or task in the background. The dialog keeps its state in local collections
 * that its event lambdas share: two case-insensitive name sets for the checked services and tasks,
 * and one schedule dictionary for both kinds, told apart by an "S|" or "T|" key prefix. Search,
 * check changes and schedule edits all rebuild the lists, the schedule combo box and the grid from
 * that state. Only Übernehmen writes the state back, as semicolon-joined strings passed to the
 * caller's save callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Catalog entries have the form "name|detail" and are shown as "name · detail". Selections
        /// are ';'-separated names, and schedules are ';'-separated "key=HH:mm" pairs. The two
        /// restart callbacks receive the bare name only, and each may be null.
        /// </summary>
        void OpenServiceMonitoringDialog(string titleValue, List<string> catalog, List<string> taskCatalog, bool enabledValue, string selectedValue, string selectedTasksValue, string schedulesValue, string taskSchedulesValue, Action<bool, string, string, string, string> saveAction, Action<string> restartServiceAction, Action<string> restartTaskAction)
        {
            // The using block disposes these controls once ShowDialog returns, so nothing may keep
            // a reference to them after the dialog closes.
            using (Form dialog = ModernDialog(titleValue, new Size(900, 810)))
            using (CheckBox enabled = new CheckBox())
            using (TextBox search = new TextBox())
            using (CheckedListBox list = new CheckedListBox())
            using (CheckedListBox taskList = new CheckedListBox())
            using (DataGridView scheduleGrid = new DataGridView())
            using (ComboBox scheduleService = new ComboBox())
            using (TextBox scheduleTime = new TextBox())
            using (ContextMenuStrip serviceMenu = new ContextMenuStrip())
            using (ContextMenuStrip taskMenu = new ContextMenuStrip())
            using (Font listFont = new Font("Segoe UI", 8.25f))
            {
                // Empty segments are dropped and names differing only in case collapse to one
                // entry. A null selection string gives an empty set.
                HashSet<string> selected = new HashSet<string>((selectedValue ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                HashSet<string> selectedTasks = new HashSet<string>((selectedTasksValue ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                // A single dictionary holds both kinds of schedule. The "S|" or "T|" prefix keeps
                // a service and a task with the same name from colliding.
                Dictionary<string, string> schedules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in (schedulesValue ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The split is at the first '=', so the time part may itself contain '='. A
                    // pair with no '=' or with an empty name (sep 0) is skipped. Example:
                    // "Spooler=03:00" becomes key "S|" plus NormalizeScheduleKey("Spooler") with
                    // value "03:00".
                    int sep = pair.IndexOf('=');
                    // If two pairs normalize to the same key, the later one overwrites the earlier
                    // one.
                    if (sep > 0) schedules["S|" + NormalizeScheduleKey(pair.Substring(0, sep))] = pair.Substring(sep + 1);
                }
                foreach (string pair in (taskSchedulesValue ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int sep = pair.IndexOf('=');
                    if (sep > 0) schedules["T|" + NormalizeScheduleKey(pair.Substring(0, sep))] = pair.Substring(sep + 1);
                }
                // An empty value means the Add button creates a new entry. Otherwise it holds the
                // dictionary key that Bearbeiten loaded, and the next save replaces that entry.
                string editingScheduleKey = "";
                dialog.Controls.Add(ModernDialogTitle(titleValue));
                dialog.Controls.Add(new Label { Text = "Nur hier freigegebene Dienste und Aufgaben werden überwacht. Der geplante Neustart führt Stop → Warten → Start aus.", Location = new Point(22, 57), Size = new Size(850, 30), ForeColor = ModernMuted });
                enabled.Text = "Überwachung aktiv";
                enabled.Checked = enabledValue;
                enabled.Location = new Point(22, 89);
                enabled.AutoSize = true;
                dialog.Controls.Add(enabled);
                dialog.Controls.Add(ModernDialogLabel("Wildcard-Suche (z. B. *preis* oder *sql*)", 22, 116));
                search.Location = new Point(22, 139);
                search.Size = new Size(850, 24);
                dialog.Controls.Add(search);
                dialog.Controls.Add(ModernDialogLabel("Windows-Dienste · Status und PID", 22, 171));
                dialog.Controls.Add(ModernDialogLabel("Geplante Aufgaben", 430, 171));
                list.CheckOnClick = true;
                list.Location = new Point(22, 195);
                list.Size = new Size(390, 250);
                list.Font = listFont;
                dialog.Controls.Add(list);

                taskList.CheckOnClick = true;
                taskList.Location = new Point(430, 195);
                taskList.Size = new Size(442, 250);
                taskList.Font = listFont;
                dialog.Controls.Add(taskList);

                // The variable is declared as null here so the ItemCheck handlers and rebuild can
                // capture it before it is assigned further down. Each caller checks it for null
                // before invoking it.
                Action rebuildScheduleChoices = null;

                // ItemCheck fires before the check state changes, so the new state comes from
                // e.NewValue and not from the list. The name is the text before " · ", which
                // leaves out the detail part.
                list.ItemCheck += (sender, e) =>
                {
                    string itemValue = Convert.ToString(list.Items[e.Index]);
                    int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                    string name = separator < 0 ? itemValue : itemValue.Substring(0, separator);
                    if (e.NewValue == CheckState.Checked) selected.Add(name);
                    else selected.Remove(name);
                    // BeginInvoke puts off rebuilding the combo and grid until the check change
                    // has finished. Any exception from posting is swallowed.
                    try { dialog.BeginInvoke((Action)(() => { if (rebuildScheduleChoices != null) rebuildScheduleChoices(); })); } catch { }
                };
                taskList.ItemCheck += (sender, e) =>
                {
                    string itemValue = Convert.ToString(taskList.Items[e.Index]);
                    int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                    string name = separator < 0 ? itemValue : itemValue.Substring(0, separator);
                    if (e.NewValue == CheckState.Checked) selectedTasks.Add(name);
                    else selectedTasks.Remove(name);
                    try { dialog.BeginInvoke((Action)(() => { if (rebuildScheduleChoices != null) rebuildScheduleChoices(); })); } catch { }
                };
                // Re-applies the search filter by clearing both lists and filling them again from
                // the catalogs. A blank search becomes "*", which shows everything.
                Action rebuild = () =>
                {
                    string pattern = search.Text.Trim();
                    if (pattern.Length == 0) pattern = "*";
                    // The current checks are copied into the sets before the lists are cleared.
                    // This step only adds names, because unchecking is already handled by
                    // ItemCheck. Checked items that the new filter hides stay selected because the
                    // sets outlive the list items.
                    foreach (object item in list.CheckedItems)
                    {
                        string itemValue = Convert.ToString(item);
                        int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                        selected.Add(separator < 0 ? itemValue : itemValue.Substring(0, separator));
                    }
                    foreach (object item in taskList.CheckedItems)
                    {
                        string itemValue = Convert.ToString(item);
                        int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                        selectedTasks.Add(separator < 0 ? itemValue : itemValue.Substring(0, separator));
                    }
                    list.Items.Clear();
                    taskList.Items.Clear();
                    foreach (string value in catalog)
                    {
                        string[] parts = value.Split(new[] { '|' }, 2);
                        string displayName = parts[0];
                        string display = displayName + (parts.Length > 1 ? " · " + parts[1] : "");
                        // The pattern is matched against the full display text, so a search can
                        // also hit the detail part after '|'.
                        if (!WildcardMatch(display, pattern)) continue;
                        int index = list.Items.Add(display);
                        // The check state comes from the set by bare name, so a checkmark survives
                        // any number of filter changes.
                        list.SetItemChecked(index, selected.Contains(displayName));
                    }
                    foreach (string value in taskCatalog)
                    {
                        string[] parts = value.Split(new[] { '|' }, 2);
                        string taskName = parts[0];
                        string display = taskName + (parts.Length > 1 ? " · " + parts[1] : "");
                        if (!WildcardMatch(display, pattern)) continue;
                        int index = taskList.Items.Add(display);
                        taskList.SetItemChecked(index, selectedTasks.Contains(taskName));
                    }
                    // Keeps the schedule combo and grid in step with the refreshed selections.
                    if (rebuildScheduleChoices != null) rebuildScheduleChoices();
                };
                Button restartService = ModernSecondaryButton("Dienst neu starten", 22, 454, 190);
                Button restartTask = ModernSecondaryButton("Aufgabe neu starten", 430, 454, 190);
                dialog.Controls.Add(restartService);
                dialog.Controls.Add(restartTask);
                // Returns the bare name of the highlighted row, or "" when there is no list or
                // nothing is highlighted. The highlight is separate from the checkmark.
                Func<CheckedListBox, string> selectedName = source =>
                {
                    if (source == null || source.SelectedIndex < 0) return "";
                    string itemValue = Convert.ToString(source.Items[source.SelectedIndex]);
                    int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                    return separator < 0 ? itemValue : itemValue.Substring(0, separator);
                };
                restartService.Click += (sender, e) =>
                {
                    string serviceText = selectedName(list);
                    if (string.IsNullOrWhiteSpace(serviceText)) { ShowModernMessage("Dienstneustart", "Bitte zuerst einen überwachten Dienst auswählen.", true); return; }
                    // The name has to be in the selected set, which reflects the current
                    // checkmarks, before the callback runs.
                    if (!selected.Contains(serviceText)) { ShowModernMessage("Dienstneustart", "Der Dienst muss zuerst für die Überwachung aktiviert und gespeichert werden.", true); return; }
                    if (restartServiceAction != null) restartServiceAction(serviceText);
                };
                restartTask.Click += (sender, e) =>
                {
                    string taskText = selectedName(taskList);
                    if (string.IsNullOrWhiteSpace(taskText)) { ShowModernMessage("Aufgabe neu starten", "Bitte zuerst eine überwachte Aufgabe auswählen.", true); return; }
                    if (!selectedTasks.Contains(taskText)) { ShowModernMessage("Aufgabe neu starten", "Die Aufgabe muss zuerst für die Überwachung aktiviert und gespeichert werden.", true); return; }
                    if (restartTaskAction != null) restartTaskAction(taskText);
                };
                // These fields hold the name captured on right-click, so the menu item restarts
                // the row that was clicked even if the selection changes later.
                string contextService = "";
                string contextTask = "";
                var restartServiceMenuItem = new ToolStripMenuItem("Dienst neu starten");
                var restartTaskMenuItem = new ToolStripMenuItem("Aufgabe neu starten");
                serviceMenu.Items.Add(restartServiceMenuItem);
                taskMenu.Items.Add(restartTaskMenuItem);
                list.MouseUp += (sender, e) =>
                {
                    if (e.Button != MouseButtons.Right) return;
                    // IndexFromPoint returns a negative value when the click lands below the last
                    // item, and such a click opens no menu.
                    int index = list.IndexFromPoint(e.Location);
                    if (index < 0) return;
                    // Highlighting the clicked row makes the selection match what the context menu
                    // acts on.
                    list.SelectedIndex = index;
                    contextService = selectedName(list);
                    // An unchecked entry gets a message instead of the menu, so the menu item
                    // below only ever sees names that were checked.
                    if (!selected.Contains(contextService))
                    {
                        ShowModernMessage("Dienstneustart", "Der Dienst muss zuerst für die Überwachung aktiviert und gespeichert werden.", true);
                        return;
                    }
                    serviceMenu.Show(list, e.Location);
                };
                taskList.MouseUp += (sender, e) =>
                {
                    if (e.Button != MouseButtons.Right) return;
                    int index = taskList.IndexFromPoint(e.Location);
                    if (index < 0) return;
                    taskList.SelectedIndex = index;
                    contextTask = selectedName(taskList);
                    if (!selectedTasks.Contains(contextTask))
                    {
                        ShowModernMessage("Aufgabe neu starten", "Die Aufgabe muss zuerst für die Überwachung aktiviert und gespeichert werden.", true);
                        return;
                    }
                    taskMenu.Show(taskList, e.Location);
                };
                restartServiceMenuItem.Click += (sender, e) => { if (restartServiceAction != null && !string.IsNullOrWhiteSpace(contextService)) restartServiceAction(contextService); };
                restartTaskMenuItem.Click += (sender, e) => { if (restartTaskAction != null && !string.IsNullOrWhiteSpace(contextTask)) restartTaskAction(contextTask); };
                dialog.Controls.Add(ModernDialogLabel("Gespeicherte geplante Neustarts", 22, 497));
                scheduleGrid.Location = new Point(22, 520); scheduleGrid.Size = new Size(850, 132);
                scheduleGrid.AllowUserToAddRows = false; scheduleGrid.AllowUserToDeleteRows = false;
                scheduleGrid.AllowUserToResizeRows = false; scheduleGrid.ReadOnly = true;
                scheduleGrid.MultiSelect = false; scheduleGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                scheduleGrid.RowHeadersVisible = false; scheduleGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                scheduleGrid.BackgroundColor = Color.White; scheduleGrid.BorderStyle = BorderStyle.FixedSingle;
                scheduleGrid.Columns.Add("type", "Typ");
                scheduleGrid.Columns.Add("name", "Dienst / Aufgabe");
                scheduleGrid.Columns.Add("time", "Täglich um");
                scheduleGrid.Columns.Add("state", "Status");
                scheduleGrid.Columns[0].FillWeight = 18; scheduleGrid.Columns[1].FillWeight = 52;
                scheduleGrid.Columns[2].FillWeight = 15; scheduleGrid.Columns[3].FillWeight = 15;
                dialog.Controls.Add(scheduleGrid);
                // Clears the grid and lists every schedule, sorted by display name and then by
                // time text. Substring(2) strips the type prefix before ScheduleName turns the
                // stored key back into a name.
                Action refreshScheduleGrid = () =>
                {
                    scheduleGrid.Rows.Clear();
                    foreach (var entry in schedules.OrderBy(pair => ScheduleName(pair.Key.Substring(2)), StringComparer.CurrentCultureIgnoreCase).ThenBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase))
                    {
                        string name = ScheduleName(entry.Key.Substring(2));
                        // The status column shows "aktiv" only while the target is still checked.
                        // Entries for unchecked targets stay listed, but they are dropped at save
                        // time.
                        int rowIndex = scheduleGrid.Rows.Add(entry.Key.StartsWith("T|") ? "Aufgabe" : "Dienst", name, entry.Value,
                            ((entry.Key.StartsWith("T|") ? selectedTasks.Contains(name) : selected.Contains(name)) ? "aktiv" : "nicht aktiviert"));
                        // The row Tag keeps the full dictionary key, prefix included. Bearbeiten
                        // and Löschen look up the exact entry through it.
                        scheduleGrid.Rows[rowIndex].Tag = entry.Key;
                    }
                };
                // Combo items carry the same two-character prefix as the dictionary keys. For
                // example, "S|Spooler" is a service and "T|Backup" is a task, so the Add handler
                // can split the type off with Substring(0, 2).
                rebuildScheduleChoices = () =>
                {
                    string previous = Convert.ToString(scheduleService.SelectedItem);
                    scheduleService.Items.Clear();
                    foreach (string value in selected.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)) scheduleService.Items.Add("S|" + value);
                    foreach (string value in selectedTasks.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)) scheduleService.Items.Add("T|" + value);
                    // The earlier choice is kept if it is still offered. Otherwise the first item
                    // is chosen, and an empty combo stays unselected.
                    if (!string.IsNullOrWhiteSpace(previous) && scheduleService.Items.Contains(previous)) scheduleService.SelectedItem = previous;
                    else if (scheduleService.Items.Count > 0) scheduleService.SelectedIndex = 0;
                    refreshScheduleGrid();
                };
                search.TextChanged += (sender, e) => rebuild();
                // The first fill runs only after rebuildScheduleChoices is assigned, so the combo
                // and grid are filled together with the lists.
                rebuild();
                dialog.Controls.Add(ModernDialogLabel("Zeitplan hinzufügen oder ändern (gleiche Aufgabe mehrfach möglich)", 22, 664));
                scheduleService.Location = new Point(22, 688); scheduleService.Width = 445;
                scheduleService.DropDownStyle = ComboBoxStyle.DropDownList;
                // The format hint sits in the text box as real text. Leaving it unchanged fails
                // the HH:mm parse in the Add handler.
                scheduleTime.Location = new Point(479, 688); scheduleTime.Width = 76; scheduleTime.Text = "HH:mm";
                dialog.Controls.Add(scheduleService); dialog.Controls.Add(scheduleTime);
                Button setSchedule = ModernSecondaryButton("Hinzufügen", 567, 684, 105);
                Button editSchedule = ModernSecondaryButton("Bearbeiten", 680, 684, 92);
                Button deleteSchedule = ModernSecondaryButton("Löschen", 780, 684, 92);
                dialog.Controls.Add(setSchedule); dialog.Controls.Add(editSchedule); dialog.Controls.Add(deleteSchedule);
                // Returns "" unless exactly one grid row is selected. MultiSelect is off, so that
                // means any row at all.
                Func<string> selectedScheduleKey = () => scheduleGrid.SelectedRows.Count == 1 ? Convert.ToString(scheduleGrid.SelectedRows[0].Tag) : "";
                setSchedule.Click += (sender, e) =>
                {
                    string selectedItemText = Convert.ToString(scheduleService.SelectedItem);
                    DateTime parsedTime;
                    // The time must match "HH:mm" exactly under the invariant culture. For
                    // example, "07:45" passes and "25:00" is rejected. The parsed value is used
                    // only as a check, and the trimmed text is what gets stored.
                    if (string.IsNullOrWhiteSpace(selectedItemText) || !DateTime.TryParseExact(scheduleTime.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTime))
                    {
                        ShowModernMessage("Uhrzeit prüfen", "Bitte einen Dienst oder eine Aufgabe und eine Uhrzeit im Format HH:mm wählen.", true);
                        return;
                    }
                    // This relies on the combo format "S|name" or "T|name": the first two
                    // characters are the type and the rest is the name.
                    string scheduleType = selectedItemText.Substring(0, 2);
                    string scheduleName = selectedItemText.Substring(2);
                    string scheduleKey = editingScheduleKey;
                    // Beim Bearbeiten kann ein anderer Dienst / eine andere Aufgabe gewählt werden: dann ersetzt ein neuer Eintrag den alten.
                    if (!string.IsNullOrWhiteSpace(scheduleKey) && schedules.ContainsKey(scheduleKey) && !string.Equals(scheduleKey.Substring(0, 2) + ScheduleName(scheduleKey.Substring(2)), selectedItemText, StringComparison.Ordinal)) schedules.Remove(scheduleKey);
                    // When adding, or after the branch above removed the old entry, a fresh key is
                    // built from the chosen name. When the same target is edited, the existing key
                    // is kept and only the time is overwritten.
                    if (string.IsNullOrWhiteSpace(scheduleKey) || !schedules.ContainsKey(scheduleKey)) scheduleKey = scheduleType + CreateScheduleKey(scheduleName);
                    schedules[scheduleKey] = scheduleTime.Text.Trim();
                    // Every successful save leaves edit mode and puts the button label back.
                    editingScheduleKey = "";
                    setSchedule.Text = "Hinzufügen";
                    refreshScheduleGrid();
                };
                // Loads the selected grid entry into the combo and time box and switches the Add
                // button into save-changes mode.
                editSchedule.Click += (sender, e) =>
                {
                    string scheduleKey = selectedScheduleKey();
                    if (string.IsNullOrWhiteSpace(scheduleKey)) { ShowModernMessage("Zeitplan bearbeiten", "Bitte zuerst einen Eintrag aus der Tabelle auswählen.", true); return; }
                    string selectedItemText = scheduleKey.Substring(0, 2) + ScheduleName(scheduleKey.Substring(2));
                    // If the target is no longer checked, the combo does not offer it and keeps
                    // its current choice. Saving then moves the schedule to that choice through
                    // the replace branch in the Add handler.
                    if (scheduleService.Items.Contains(selectedItemText)) scheduleService.SelectedItem = selectedItemText;
                    string value;
                    // A key that is missing from the dictionary gives an empty time box, which the
                    // Add handler rejects.
                    scheduleTime.Text = schedules.TryGetValue(scheduleKey, out value) ? value : "";
                    editingScheduleKey = scheduleKey;
                    setSchedule.Text = "Änderung speichern";
                };
                deleteSchedule.Click += (sender, e) =>
                {
                    string scheduleKey = selectedScheduleKey();
                    if (string.IsNullOrWhiteSpace(scheduleKey)) { ShowModernMessage("Zeitplan löschen", "Bitte zuerst einen Eintrag aus der Tabelle auswählen.", true); return; }
                    schedules.Remove(scheduleKey);
                    // The comparison ignores case, as the dictionary does, so deleting the entry
                    // being edited also cancels edit mode.
                    if (string.Equals(editingScheduleKey, scheduleKey, StringComparison.OrdinalIgnoreCase))
                    {
                        editingScheduleKey = "";
                        setSchedule.Text = "Hinzufügen";
                    }
                    refreshScheduleGrid();
                };
                Button cancelDialog = ModernSecondaryButton("Abbrechen", 632, 748, 110);
                Button okDialog = ModernPrimaryButton("Übernehmen", 752, 748, 120);
                // Cancel closes the dialog through its DialogResult and the Escape key without
                // calling saveAction. OK has no DialogResult, so its click handler runs first and
                // closes the dialog itself.
                cancelDialog.DialogResult = DialogResult.Cancel; dialog.Controls.Add(cancelDialog); dialog.Controls.Add(okDialog);
                dialog.CancelButton = cancelDialog;
                okDialog.Click += (sender, e) =>
                {
                    // The current checks are gathered one more time, and this pass only adds
                    // names.
                    foreach (object item in list.CheckedItems)
                    {
                        string itemValue = Convert.ToString(item);
                        int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                        selected.Add(separator < 0 ? itemValue : itemValue.Substring(0, separator));
                    }
                    foreach (object item in taskList.CheckedItems)
                    {
                        string itemValue = Convert.ToString(item);
                        int separator = itemValue.IndexOf(" · ", StringComparison.Ordinal);
                        selectedTasks.Add(separator < 0 ? itemValue : itemValue.Substring(0, separator));
                    }
                    List<string> scheduleValues = new List<string>();
                    List<string> taskScheduleValues = new List<string>();
                    // A schedule is written out only if its target is still checked, so schedules
                    // for unchecked targets are dropped here. The output pairs drop the type
                    // prefix, giving "key=time", which is the form parsed when the dialog opens.
                    foreach (KeyValuePair<string, string> entry in schedules)
                    {
                        string name = ScheduleName(entry.Key.Substring(2));
                        if (entry.Key.StartsWith("S|") && selected.Contains(name)) scheduleValues.Add(entry.Key.Substring(2) + "=" + entry.Value);
                        if (entry.Key.StartsWith("T|") && selectedTasks.Contains(name)) taskScheduleValues.Add(entry.Key.Substring(2) + "=" + entry.Value);
                    }
                    // saveAction is called without a null check, unlike the two restart callbacks.
                    // The set and dictionary order decides the order of the joined strings.
                    saveAction(enabled.Checked, string.Join(";", selected.ToArray()), string.Join(";", selectedTasks.ToArray()), string.Join(";", scheduleValues.ToArray()), string.Join(";", taskScheduleValues.ToArray()));
                    dialog.DialogResult = DialogResult.OK; dialog.Close();
                };
                // The call blocks until the dialog closes, and every handler above runs on the UI
                // thread during this modal loop.
                dialog.ShowDialog(ModernDialogOwner());
            }
        }
        /// <summary>
        /// A blank name does nothing. Two confirmations in a row must both be accepted, and
        /// cancelling either one aborts without side effects.
        /// </summary>
        void RestartLocalMonitoredService(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName)) return;
            if (!ConfirmModern("Windows-Dienst neu starten", "Der Dienst „" + serviceName + "“ wird beendet und neu gestartet. Laufende Funktionen dieses Dienstes werden unterbrochen.", "Weiter")) return;
            if (!ConfirmModern("Letzte Sicherheitsbestätigung", "Soll der freigegebene Dienst „" + serviceName + "“ jetzt wirklich neu gestartet werden?", "Dienst neu starten")) return;
            // The restart runs on a thread-pool task, so the dialog stays responsive during stop,
            // wait and start. The caller is not told the result; success or failure goes only to
            // ReportServiceActivity, and the exception message passes through SafeServiceText
            // first.
            Task.Run(() =>
            {
                try { RestartManagedService(serviceName); ReportServiceActivity("Dienst „" + serviceName + "“ wurde neu gestartet."); }
                catch (Exception ex) { ReportServiceActivity("Dienstneustart fehlgeschlagen: " + SafeServiceText(ex.Message)); }
            });
        }
        /// <summary>
        /// Follows the same flow as the service restart: a blank name does nothing, two
        /// confirmations are needed, and the work runs on a background task that reports through
        /// ReportServiceActivity.
        /// </summary>
        void RestartLocalMonitoredTask(string taskName)
        {
            if (string.IsNullOrWhiteSpace(taskName)) return;
            if (!ConfirmModern("Geplante Aufgabe neu starten", "Die Aufgabe „" + taskName + "“ wird beendet und erneut gestartet.", "Weiter")) return;
            if (!ConfirmModern("Letzte Sicherheitsbestätigung", "Soll die freigegebene Aufgabe „" + taskName + "“ jetzt wirklich neu gestartet werden?", "Aufgabe neu starten")) return;
            Task.Run(() =>
            {
                try { RestartManagedTask(taskName); ReportServiceActivity("Aufgabe „" + taskName + "“ wurde neu gestartet."); }
                catch (Exception ex) { ReportServiceActivity("Aufgaben-Neustart fehlgeschlagen: " + SafeServiceText(ex.Message)); }
            });
        }
    }
}
