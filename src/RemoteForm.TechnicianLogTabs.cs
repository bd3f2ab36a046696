/*
 * Builds the technician's log view: a tab control with pages for local update diagnostics, the
 * server log and the local connection log, plus helpers for dark grids and flat buttons and a
 * writer that appends lines to the local update diagnostic file. The local connection page shows
 * the in-memory entries through RefreshTechnicianConnections. The server page fetches log rows
 * from the remote API when its button is clicked, and the update page reloads through
 * ReadUpdateDiagnosticEntries. BuildTechnicianConnectionTab stores the grid, the search box and
 * the tab control in fields that RefreshTechnicianConnections and
 * btnOpenTechnicianConnectionProtocol_Click rely on, so it must run before those are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Has the same RGB value as SurfaceColor, DarkColor and InkColor.
        /// </summary>
        private static Color NavyColor { get { return Color.FromArgb(8,32,56); } }

        private DataGridView DarkGrid()
        {
            // Read-only, full-row selection and no row headers. Columns size to the cells
            // currently on screen, and the colours come from the theme.
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, BackgroundColor = PanelColor, BorderStyle = BorderStyle.None, GridColor = BorderColor, EnableHeadersVisualStyles = false, Font = Body(9f) };
            grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceColor;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = CreamColor;
            grid.DefaultCellStyle.BackColor = PanelColor;
            grid.DefaultCellStyle.ForeColor = CreamColor;
            grid.DefaultCellStyle.SelectionBackColor = PrimaryColor;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.AlternatingRowsDefaultCellStyle.BackColor = PanelColor2;
            return grid;
        }

        /// <summary>
        /// A borderless flat button 34 px high with white text on the given colour.
        /// </summary>
        private Button ModernButton(string text, Color back)
        {
            Button button = new Button { Text = text, BackColor = back, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Body(9f), Height = 34, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Builds the update-diagnostics page. It starts empty and fills only when reload is
        /// clicked.
        /// </summary>
        private TabPage BuildTechnicianUpdateDiagnosticsTab()
        {
            TabPage tab = new TabPage("Updatediagnose lokal") { BackColor = PanelColor };
            DataGridView grid = DarkGrid();
            // Each string array from ReadUpdateDiagnosticEntries becomes one row, so its values
            // must follow the order of these seven columns.
            grid.Columns.Add("Zeit", "Zeit");
            grid.Columns.Add("Modus", "Auslöser");
            grid.Columns.Add("Ergebnis", "Ergebnis");
            grid.Columns.Add("Bereinigung", "Automatische Bereinigung");
            grid.Columns.Add("HalfPlus", "HalfPlus");
            grid.Columns.Add("Zusammenfassung", "Zusammenfassung");
            grid.Columns.Add("Pfad", "Log-Pfad");

            Panel footer = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = PanelColor };
            Button reload = ModernButton("Lokales Updatelog aktualisieren", PrimaryColor);
            reload.Dock = DockStyle.Left; reload.Width = 270;
            reload.Click += delegate
            {
                // Clears the grid before each reload, so clicking again replaces the rows instead
                // of adding to them.
                grid.Rows.Clear();
                foreach (string[] entry in ReadUpdateDiagnosticEntries()) grid.Rows.Add(entry);
            };
            Button open = ModernButton("Protokoll manuell im Editor öffnen", NavyColor);
            open.Dock = DockStyle.Left;
            open.Width = 260;
            open.Margin = new Padding(10, 0, 0, 0);
            // Shares its handler with the connection page; that handler opens the update log only
            // while tab index 0, this page, is selected.
            open.Click += btnOpenTechnicianConnectionProtocol_Click;
            // The path shown here is fixed text, not the value returned by
            // UpdateDiagnosticLogPath.
            footer.Controls.Add(new Label { Text = "Dieses Protokoll liegt ausschließlich auf diesem Computer: %ProgramData%\\JaldeLia\\UpdateProtokoll.txt", ForeColor = Color.FromArgb(47,47,53), Font = Body(8f), AutoSize = false, Dock = DockStyle.Left, Width = 760, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0) });
            footer.Controls.Add(reload);
            footer.Controls.Add(open);
            // The grid is added before the footer. WinForms docks in reverse z-order, so the
            // footer takes the top strip and the Fill grid gets the rest.
            tab.Controls.Add(grid);
            tab.Controls.Add(footer);
            return tab;
        }

        /// <summary>
        /// Builds the three-page tab control that the connection menu in CreateBrandedToolbar
        /// hosts.
        /// </summary>
        private TabControl BuildTechnicianConnectionTab()
        {
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = Body(9f), BackColor = SurfaceColor };
            // Stored at once; CreateBrandedToolbar assigns the returned control to this field
            // again.
            tabTechnicianConnections = tabs;

            TabPage updateTab = BuildTechnicianUpdateDiagnosticsTab();
            TabPage localTab = new TabPage("Serververbindungen lokal") { BackColor = PanelColor };
            TextBox search = new TextBox { Dock = DockStyle.Left, Width = 220, Font = Body(9f) };
            DataGridView grid = DarkGrid();
            grid.Columns.Add("Start", "Anfang");
            grid.Columns.Add("Ende", "Ende");
            grid.Columns.Add("Dauer", "Dauer");
            grid.Columns.Add("Kunde", "Kunde");
            grid.Columns.Add("ComputerName", "Computername");
            grid.Columns.Add("ClientId", "Client-ID");
            grid.Columns.Add("WindowsUser", "Windows-Benutzer");
            grid.Columns.Add("Techniker", "Techniker");
            grid.Columns.Add("Firma", "Firma");
            grid.Columns.Add("Screenshots", "Screenshots");
            grid.Columns.Add("Video", "Video");
            grid.Columns.Add("StartScreenshot", "Start-Screenshot");
            grid.Columns.Add("Ende_Grund", "Ende-Grund");
            // RefreshTechnicianConnections reads these two fields, so a search or refresh works
            // only after this method has run.
            technicianConnectionGrid = grid;
            technicianConnectionSearch = search;

            // Does the same filtering and row building as RefreshTechnicianConnections, but on the
            // grid and search box captured here.
            Action refresh = delegate
            {
                grid.Rows.Clear();
                string filter = search.Text;
                for (int index = technicianConnectionEntries.Count - 1; index >= 0; index--)
                {
                    TechnicianConnectionEntry entry = technicianConnectionEntries[index];
                    string searchText = string.Join(" ", new string[] { entry.ClientId, entry.Alias, entry.ComputerName, entry.WindowsUser, entry.TechnicianId, entry.TechnicianName, entry.CompanyName, entry.EndReason });
                    if (!WildcardMatch(searchText, filter)) continue;
                    TimeSpan duration = TimeSpan.FromSeconds(entry.DurationSeconds);
                    grid.Rows.Add(entry.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), entry.EndedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), FormatSessionDuration(duration), entry.Alias, entry.ComputerName, entry.ClientId, entry.WindowsUser, entry.TechnicianName + " · " + entry.TechnicianId, entry.CompanyName, entry.ScreenshotCount, entry.Video ? "Ja" : "Nein", entry.StartScreenshot ? "Ja" : "Nein", entry.EndReason);
                }
            };

            Panel footer = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = PanelColor };
            Button reload = ModernButton("Lokales Protokoll aktualisieren", PrimaryColor);
            reload.Dock = DockStyle.Left;
            reload.Width = 270;
            reload.Click += delegate { refresh(); };
            Button open = ModernButton("Protokoll manuell im Editor öffnen", NavyColor);
            open.Dock = DockStyle.Left;
            open.Width = 260;
            open.Margin = new Padding(10, 0, 0, 0);
            open.Click += btnOpenTechnicianConnectionProtocol_Click;
            footer.Controls.Add(new Label { Text = "Dieses Protokoll liegt ausschließlich auf diesem Computer: %ProgramData%\\JaldeLia\\FernwartungVerbindungen.txt", ForeColor = Color.FromArgb(47,47,53), Font = Body(8f), AutoSize = false, Dock = DockStyle.Left, Width = 760, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18,0,0,0) });
            footer.Controls.Add(reload);
            footer.Controls.Add(open);
            footer.Controls.Add(search);

            localTab.Controls.Add(grid);
            localTab.Controls.Add(footer);

            TabPage serverTab = new TabPage("Serverprotokoll") { BackColor = PanelColor };
            DataGridView serverGrid = DarkGrid();
            serverGrid.Columns.Add("Zeit", "Zeit");
            serverGrid.Columns.Add("Techniker", "Techniker");
            serverGrid.Columns.Add("Rolle", "Rolle");
            serverGrid.Columns.Add("Ticket", "Ticket");
            serverGrid.Columns.Add("Aktion", "Aktion");
            serverGrid.Columns.Add("Details", "Details");
            Panel serverFooter = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = PanelColor };
            Button reloadServer = ModernButton("Serverprotokoll laden", PrimaryColor);
            reloadServer.Dock = DockStyle.Left;
            reloadServer.Width = 240;
            // Disables the button while the request runs. The blocking JaldeLiaPostJson call runs
            // on a thread-pool thread, and the await resumes on the UI thread, where the rows are
            // added.
            Func<Task> refreshServer = async delegate
            {
                reloadServer.Enabled = false;
                reloadServer.Text = "Lade …";
                serverGrid.Rows.Clear();
                try
                {
                    // Posts the action "logs" with an empty payload.
                    Dictionary<string, object> response = await Task.Run(delegate { return JaldeLiaPostJson("remote-api.php", "logs", new Dictionary<string, object>()); });
                    // When the "logs" key is missing or its value cannot be enumerated, no rows
                    // are added, but the tab title is still updated.
                    IEnumerable logs = response.ContainsKey("logs") ? response["logs"] as IEnumerable : null;
                    if (logs != null)
                    {
                        foreach (object item in logs)
                        {
                            // Items that are not dictionaries are skipped.
                            Dictionary<string, object> log = item as Dictionary<string, object>;
                            if (log != null)
                            {
                                serverGrid.Rows.Add(Get(log, "created_at"), Get(log, "technician"), Get(log, "role"), Get(log, "ticket_no"), Get(log, "action"), Get(log, "details_json"));
                            }
                        }
                    }
                    // A scope of "all" labels the tab for all technicians; any other value, or a
                    // missing one, labels it as own entries.
                    serverTab.Text = Get(response, "scope") == "all" ? "Serverprotokoll · alle Techniker" : "Serverprotokoll · eigene";
                }
                catch (Exception ex)
                {
                    // A failure shows as a single row, with the exception message in the Details
                    // column.
                    serverGrid.Rows.Add("", "", "", "", "Nicht verfügbar", ex.Message);
                }
                finally
                {
                    // Runs after a failure too, so the button is always enabled again with its
                    // original text.
                    reloadServer.Enabled = true;
                    reloadServer.Text = "Serverprotokoll laden";
                }
            };
            reloadServer.Click += async delegate
            {
                // Switches to the server page first, so the user sees the rows appear.
                tabs.SelectedTab = serverTab;
                await refreshServer();
            };
            serverFooter.Controls.Add(reloadServer);
            serverTab.Controls.Add(serverGrid);
            serverTab.Controls.Add(serverFooter);

            // The update page must stay at index 0, because
            // btnOpenTechnicianConnectionProtocol_Click picks the file by comparing the selected
            // tab with TabPages[0].
            tabs.TabPages.Add(updateTab);
            tabs.TabPages.Add(serverTab);
            tabs.TabPages.Add(localTab);
            // Each tab change updates the interface clock, and the local list is reloaded whenever
            // its page is selected.
            tabs.SelectedIndexChanged += delegate
            {
                UpdateInterfaceClock();
                if (tabs.SelectedTab == localTab) RefreshTechnicianConnections();
            };
            // Refreshes the local list about 250 ms after building, on the UI thread.
            // TaskScheduler.FromCurrentSynchronizationContext needs a synchronization context, so
            // this method must be called on the UI thread.
            Task.Delay(250).ContinueWith(delegate { RefreshTechnicianConnections(); }, TaskScheduler.FromCurrentSynchronizationContext());
            return tabs;
        }

        /// <summary>
        /// Appends one line of six fields separated by " | ". Every exception is swallowed, so
        /// logging can never break an update run.
        /// </summary>
        private void AppendLocalUpdateDiagnosticEntry(string trigger, int repair, string repairText, string halfPlus, string summary)
        {
            try
            {
                string logPath = UpdateDiagnosticLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                // Pipes inside a value become "/" and line breaks become spaces, so each entry
                // stays on one line with exactly six fields.
                string dateText = DateTime.UtcNow.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
                string triggerText = (trigger ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
                // Maps the repair code: 0 is "OK", 1 "Nacharbeit erledigt", 2 "In Arbeit", 3
                // "Eingriff erforderlich", and any other value "Nicht bestätigt".
                string resultText = (repair == 0 ? "OK" : repair == 2 ? "In Arbeit" : repair == 3 ? "Eingriff erforderlich" : repair == 1 ? "Nacharbeit erledigt" : "Nicht bestätigt").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
                // Null arguments get fixed default texts here and in the next two lines.
                string repairDetailText = (repairText ?? "keine Nacharbeit erforderlich").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
                string halfPlusText = (halfPlus ?? "unbekannt").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
                string summaryText = (summary ?? "Diagnose ohne Zusammenfassung").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
                // Writes UTF-8 without a byte-order mark; File.AppendAllText creates the file when
                // it is missing.
                File.AppendAllText(logPath, dateText + " | " + triggerText + " | " + resultText + " | " + repairDetailText + " | " + halfPlusText + " | " + summaryText + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

    }
}
