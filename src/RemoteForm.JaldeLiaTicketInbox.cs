/*
 * Extends RemoteForm with a settings dialog and a ticket inbox for a JALDELIA server. The settings
 * dialog checks and stores the server URL, the personal program key and whether offline devices
 * are shown, then starts or stops the two JALDELIA timers depending on JaldeLiaApiConfigured. Its
 * logout button clears the stored key. The inbox loads ticket summaries with app-inbox, fills a
 * drop-down, loads the full history with app-ticket-detail whenever the selection changes, and
 * posts replies with app-reply. Every request goes through JaldeLiaApiPost on a worker thread, and
 * its results are written back to the controls after the await.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Shows a modal dialog in which the stored JALDELIA fields change only through Save,
        /// Logout or, for a moment, Test. Logout writes its changes right away, so they stay in
        /// effect even if the dialog is then cancelled.
        /// </summary>
        private void JaldeLiaApiSettings()
        {
            Form dialog = ModernDialog("JALDELIA API konfigurieren", new Size(720, 430));
            try
            {
                dialog.Controls.Add(ModernDialogTitle("JALDELIA API verbinden"));
                dialog.Controls.Add(ModernDialogLabel("Mira kann nach der Anmeldung an Templates denken, Aufgaben von Bekannt machen und Screenshots hochladen.", 22, 64));
                Label serverLabel = ModernDialogLabel("Server-URL", 22, 116);
                serverLabel.ForeColor = ModernDark;
                serverLabel.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                dialog.Controls.Add(serverLabel);
                TextBox server = ModernTextBox(22, 142, 660);
                // When no URL is stored yet, the box is filled with a default URL instead of being
                // left empty.
                server.Text = string.IsNullOrWhiteSpace(jaldeLiaServerUrl) ? "https://tickets.example" : jaldeLiaServerUrl;
                dialog.Controls.Add(server);
                Label keyLabel = ModernDialogLabel("Persönlicher Programm-Schlüssel", 22, 202);
                keyLabel.ForeColor = ModernDark;
                keyLabel.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                dialog.Controls.Add(keyLabel);
                TextBox key = ModernTextBox(22, 228, 660);
                key.PasswordChar = '*';
                key.Text = jaldeLiaProgramKey;
                dialog.Controls.Add(key);
                CheckBox showOffline = new CheckBox();
                showOffline.Text = "Offline-Geräte anzeigen";
                showOffline.Location = new Point(22, 264);
                showOffline.Size = new Size(300, 24);
                showOffline.Checked = jaldeLiaShowOfflineDevices;
                dialog.Controls.Add(showOffline);
                Button test = ModernSecondaryButton("Anmeldung prüfen", 22, 298, 170);
                Button logout = ModernSecondaryButton("Abmelden", 200, 298, 150);
                Button save = ModernPrimaryButton("Mit JALDELIA verbinden", 22, 346, 660);
                Button cancel = ModernSecondaryButton("Abbrechen", 652, 298, 130);
                cancel.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(test);
                dialog.Controls.Add(logout);
                dialog.Controls.Add(save);
                dialog.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                save.Click += delegate
                {
                    try
                    {
                        // Validation runs only when at least one field has text. Saving with both
                        // fields blank is accepted and stores empty values. JaldeLiaApiConfigured
                        // then decides whether the timers run.
                        if (!string.IsNullOrWhiteSpace(server.Text) || !string.IsNullOrWhiteSpace(key.Text))
                        {
                            string error;
                            if (!ValidJaldeLiaApiSettings(server.Text, key.Text, out error))
                            {
                                ShowModernMessage("JALDELIA API", error, true);
                                return;
                            }
                        }
                        jaldeLiaServerUrl = NormalizeJaldeLiaServer(server.Text);
                        jaldeLiaProgramKey = key.Text.Trim();
                        if (showOffline.Checked && !jaldeLiaShowOfflineDevices)
                        {
                            collapsedDeviceGroups.Add(GroupCollapseKey("Offline-Geräte"));
                        }
                        jaldeLiaShowOfflineDevices = showOffline.Checked;
                        SaveSettings();
                        // Settings are saved before the timers are switched, so both follow the
                        // values just stored.
                        if (JaldeLiaApiConfigured())
                        {
                            jaldeLiaLaunchTimer.Start();
                            jaldeLiaAlertTimer.Start();
                        }
                        else
                        {
                            jaldeLiaLaunchTimer.Stop();
                            jaldeLiaAlertTimer.Stop();
                        }
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                    catch (Exception exception)
                    {
                        // Any exception from normalizing or saving leaves the dialog open and is
                        // shown through FriendlyJaldeLiaError.
                        ShowModernMessage("Einstellungen nicht gespeichert", FriendlyJaldeLiaError(exception), true);
                    }
                };
                // The server logout is only tried when a key is stored. Its failure is swallowed,
                // so the local logout always goes ahead. The handler clears the key in the main
                // form's techKey box, in the dialog's box and in the field, resets the role to
                // "technician", stops both timers and saves.
                logout.Click += async delegate
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(jaldeLiaProgramKey))
                        {
                            await Task.Run(() => JaldeLiaPostJson("remote-api.php", "app-logout", new Dictionary<string, object>()));
                        }
                    }
                    catch
                    {
                    }
                    jaldeLiaProgramKey = "";
                    techKey.Text = "";
                    key.Text = "";
                    jaldeLiaRole = "technician";
                    jaldeLiaLaunchTimer.Stop();
                    jaldeLiaAlertTimer.Stop();
                    SaveSettings();
                    ShowModernMessage("Abgemeldet", "Der lokale App-Zugang wurde entfernt. Jetzt kann sich ein anderer Benutzer anmelden.", false);
                };
                // JaldeLiaApiPost reads the stored fields, so the test swaps in the dialog's
                // values for the request. Both the success path and the finally block restore the
                // old values, so untested or unsaved input never stays stored. The button is
                // disabled while the request runs.
                test.Click += async delegate
                {
                    string validationError;
                    if (!ValidJaldeLiaApiSettings(server.Text, key.Text, out validationError))
                    {
                        // Unlike Save, this shows a fixed hint instead of the specific validation
                        // error.
                        ShowModernMessage("JALDELIA API", "Bitte Server-URL und persönlichen Programm-Schlüssel prüfen.", true);
                        return;
                    }
                    test.Enabled = false;
                    string oldUrl = jaldeLiaServerUrl;
                    string oldKey = jaldeLiaProgramKey;
                    try
                    {
                        jaldeLiaProgramKey = key.Text.Trim();
                        jaldeLiaServerUrl = NormalizeJaldeLiaServer(server.Text);
                        Dictionary<string, object> response = await Task.Run(() => JaldeLiaApiPost("app-verify", new Dictionary<string, object>()));
                        // The old values are restored before the message box opens, so they are
                        // not replaced while it is shown. The finally block repeats the restore
                        // for the error path.
                        jaldeLiaProgramKey = oldKey;
                        jaldeLiaServerUrl = oldUrl;
                        // Shows the server's "username" when the response has one, otherwise the
                        // word "JALDELIA".
                        ShowModernMessage("Verbindung erfolgreich", (response.ContainsKey("username") ? Convert.ToString(response["username"]) : "JALDELIA") + " kann mit diesem Gerät arbeiten.", false);
                    }
                    catch (Exception exception)
                    {
                        ShowModernMessage("Verbindung nicht bestätigt", exception.Message, true);
                    }
                    finally
                    {
                        jaldeLiaProgramKey = oldKey;
                        jaldeLiaServerUrl = oldUrl;
                        test.Enabled = true;
                    }
                };
                // ShowDialog blocks until the dialog closes, and the finally block then disposes
                // it and its controls.
                dialog.ShowDialog(ModernDialogOwner());
            }
            finally
            {
                dialog.Dispose();
            }
        }

        /// <summary>
        /// Creates a single-line white box with a flat border at the given position and width. Its
        /// height comes from the 10-point font.
        /// </summary>
        private TextBox ModernTextBox(int x, int y, int width)
        {
            TextBox box = new TextBox();
            box.Location = new Point(x, y);
            box.Width = width;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Color.White;
            box.ForeColor = ModernDark;
            box.Font = new Font("Segoe UI", 10F);
            return box;
        }

        /// <summary>
        /// Sends every app action to the same remote-api.php endpoint. The action name and body are
        /// passed on unchanged and the parsed response dictionary is returned.
        /// </summary>
        private Dictionary<string, object> JaldeLiaApiPost(string action, Dictionary<string, object> body)
        {
            return JaldeLiaPostJson("remote-api.php", action, body);
        }

        /// <summary>
        /// Formats one ticket as plain text: a header with number, status and priority, a line with
        /// creation date and customer, the reason, the description, then each message in the order
        /// the server returned it. A null ticket shows an error text instead.
        /// </summary>
        private void WriteJaldeLiaHistory(TextBox detail, Dictionary<string, object> ticket)
        {
            if (ticket == null)
            {
                detail.Text = "Das Ticket konnte nicht geladen werden.";
                return;
            }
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
            // `as IEnumerable` accepts any deserialized JSON array. A missing key or a
            // non-enumerable value leaves only the heading. A string value would enumerate
            // characters, which fail the dictionary cast below and are skipped.
            IEnumerable messages = ticket.ContainsKey("messages") ? ticket["messages"] as IEnumerable : null;
            if (messages != null)
            {
                foreach (object value in messages)
                {
                    Dictionary<string, object> message = value as Dictionary<string, object>;
                    if (message == null)
                    {
                        continue;
                    }
                    text.AppendLine();
                    text.AppendLine(Get(message, "created_at") + " · " + Get(message, "author"));
                    text.AppendLine(Get(message, "message"));
                }
            }
            detail.Text = text.ToString();
        }

        /// <summary>
        /// Opens the ticket browser for a device and preselects the ticket whose "id" equals
        /// preferredTicketId, when one does. The app-inbox request body is empty. deviceId is used
        /// for the heading, the empty-list message and the target label.
        /// </summary>
        private async Task JaldeLiaInbox(string deviceId, long preferredTicketId)
        {
            if (!JaldeLiaApiConfigured() || string.IsNullOrWhiteSpace(deviceId))
            {
                ShowModernMessage("JALDELIA Tickets", "Bitte zuerst bei JALDELIA anmelden.", true);
                return;
            }
            Dictionary<string, object> response;
            try
            {
                response = await Task.Run(() => JaldeLiaApiPost("app-inbox", new Dictionary<string, object>()));
            }
            catch (Exception exception)
            {
                ShowModernMessage("Tickets nicht verfügbar", exception.Message, true);
                return;
            }
            // Only dictionary entries are kept and their order is preserved. The drop-down items
            // are added in this same order, so tickets[select.SelectedIndex] always refers to the
            // item on screen.
            List<Dictionary<string, object>> tickets = new List<Dictionary<string, object>>();
            IEnumerable values = response.ContainsKey("tickets") ? response["tickets"] as IEnumerable : null;
            if (values != null)
            {
                foreach (object value in values)
                {
                    Dictionary<string, object> ticket = value as Dictionary<string, object>;
                    if (ticket != null)
                    {
                        tickets.Add(ticket);
                    }
                }
            }
            // When there are no tickets, only a message is shown and no dialog is built.
            if (tickets.Count == 0)
            {
                ShowModernMessage("Tickets für " + deviceId, "Für diesen Computer sind noch keine Tickets vorhanden.", false);
                return;
            }
            string target = TechnicianTargetContext(deviceId);
            Form dialog = ModernDialog("JALDELIA Tickets", new Size(840, 712));
            try
            {
                // The using blocks dispose these three controls, even though they are also added
                // to the dialog, which is disposed in the outer finally.
                using (ComboBox select = new ComboBox())
                using (TextBox detail = new TextBox())
                using (TextBox message = new TextBox())
                {
                    dialog.Controls.Add(ModernDialogTitle("Tickets für " + TechnicianTargetName(null, deviceId)));
                    select.DropDownStyle = ComboBoxStyle.DropDownList;
                    select.Location = new Point(22, 64);
                    select.Size = new Size(796, 28);
                    dialog.Controls.Add(select);
                    foreach (Dictionary<string, object> ticket in tickets)
                    {
                        select.Items.Add(Get(ticket, "ticket_no") + " · " + Get(ticket, "updated_at") + " · " + Get(ticket, "reason") + " [" + Get(ticket, "status") + "]");
                    }
                    detail.Location = new Point(22, 106);
                    detail.Size = new Size(796, 410);
                    detail.Multiline = true;
                    detail.ReadOnly = true;
                    detail.ScrollBars = ScrollBars.Vertical;
                    detail.BackColor = Color.White;
                    detail.Font = new Font("Segoe UI", 9F);
                    dialog.Controls.Add(detail);
                    Label targetText = new Label();
                    targetText.Text = target;
                    targetText.Location = new Point(22, 520);
                    targetText.Size = new Size(796, 28);
                    targetText.ForeColor = ModernDark;
                    targetText.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                    dialog.Controls.Add(targetText);
                    dialog.Controls.Add(ModernDialogLabel("Neue Nachricht zum angezeigten PC", 22, 550));
                    message.Location = new Point(22, 574);
                    message.Size = new Size(580, 72);
                    message.Multiline = true;
                    message.ScrollBars = ScrollBars.Vertical;
                    dialog.Controls.Add(message);
                    Button reply = ModernSecondaryButton("Im Web öffnen", 22, 664, 130);
                    Button send = ModernPrimaryButton("Nachricht senden", 610, 574, 208);
                    Button close = ModernSecondaryButton("Schließen", 698, 664, 120);
                    close.DialogResult = DialogResult.Cancel;
                    dialog.Controls.Add(reply);
                    dialog.Controls.Add(send);
                    dialog.Controls.Add(close);
                    dialog.CancelButton = close;
                    // Shows a placeholder, then fetches the selected ticket by its "ticket_no" on
                    // a worker thread. After the await, the history is written back on the UI
                    // thread. When the response has no "item" dictionary, WriteJaldeLiaHistory
                    // shows its "could not be loaded" text.
                    Func<Task> load = async delegate
                    {
                        detail.Text = "Wird aktualisiert...";
                        Dictionary<string, object> detailResponse = await Task.Run(() => JaldeLiaApiPost("app-ticket-detail", new Dictionary<string, object> { { "ticket_no", Get(tickets[select.SelectedIndex], "ticket_no") } }));
                        Dictionary<string, object> ticket = detailResponse.ContainsKey("item") ? detailResponse["item"] as Dictionary<string, object> : null;
                        WriteJaldeLiaHistory(detail, ticket);
                    };
                    // The handler is async void, so exceptions are caught here and shown in the
                    // detail box instead of escaping the event.
                    EventHandler loadSelectedTicket = async delegate { try { await load(); } catch (Exception exception) { detail.Text = exception.Message; } };
                    select.SelectedIndexChanged += loadSelectedTicket;
                    // Defaults to the first ticket. For example, a preferredTicketId of 0, or an
                    // id not in the list, selects index 0.
                    int selectedIndex = 0;
                    if (preferredTicketId > 0)
                    {
                        for (int index = 0; index < tickets.Count; index++)
                        {
                            if (LongValue(tickets[index], "id") == preferredTicketId)
                            {
                                selectedIndex = index;
                                break;
                            }
                        }
                    }
                    // The handler is attached before this assignment, so changing the index from
                    // -1 to a real index raises SelectedIndexChanged and loads the first history.
                    select.SelectedIndex = selectedIndex;
                    EventHandler openReply = delegate
                    {
                        Process.Start(jaldeLiaServerUrl.TrimEnd('/') + "/staff.php?detail=" + Uri.EscapeDataString(Get(tickets[select.SelectedIndex], "ticket_no")) + "&return_to=welcome.php#all-tickets");
                    };
                    reply.Click += openReply;
                    // The send button stays disabled while this runs, so repeated clicks cannot
                    // post twice. The typed text is cleared and the history reloaded only after a
                    // successful post. On failure the text remains for another try.
                    Func<Task> submit = async delegate
                    {
                        send.Enabled = false;
                        try
                        {
                            Dictionary<string, object> summary = tickets[select.SelectedIndex];
                            await Task.Run(() => JaldeLiaApiPost("app-reply", new Dictionary<string, object> { { "ticket_no", Get(summary, "ticket_no") }, { "message", message.Text } }));
                            message.Clear();
                            await load();
                            ShowModernMessage("Nachricht gesendet", "Die Nachricht wurde im Ticket gespeichert und per E-Mail versendet.", false);
                        }
                        catch (Exception exception)
                        {
                            ShowModernMessage("Nachricht nicht gesendet", exception.Message, true);
                        }
                        finally
                        {
                            send.Enabled = true;
                        }
                    };
                    // Does nothing when no ticket is selected or the message is blank.
                    EventHandler sendHandler = async delegate { if (select.SelectedIndex >= 0 && !string.IsNullOrWhiteSpace(message.Text)) await submit(); };
                    send.Click += sendHandler;
                    dialog.ShowDialog(ModernDialogOwner());
                }
            }
            finally
            {
                // Disposing in finally releases the dialog even when building the controls throws.
                dialog.Dispose();
            }
        }
    }
}
