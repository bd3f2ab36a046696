/*
 * Keeps a record of each remote-support connection and shows that record in the technician's grid.
 * GetOrCreateTechnicianConnectionEntry opens an entry only when one is first needed, and the entry
 * stays in currentConnection until it is closed. FinishTechnicianConnectionEntry closes it during
 * a session, and FinalizeOpenTechnicianConnectionOnExit closes it at shutdown; both clear
 * currentConnection and then append the entry through SaveTechnicianConnectionLog. Changes to
 * currentConnection and to the in-memory list happen under technicianConnectionLogLock. On the
 * client side (isHost false), closing a connection also sends a final update diagnostic unless
 * suppressFinalUpdateDiagnosticForExit is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Guards currentConnection and the entry list. Monitor locks are reentrant, so
        /// FinishTechnicianConnectionEntry can call GetOrCreateTechnicianConnectionEntry while it
        /// already holds this lock.
        /// </summary>
        private readonly object technicianConnectionLogLock = new object();
        // Das Verbindungsprotokoll wird erst bei der ersten Verwendung gelesen, nicht bei jedem Programmstart.
        private List<TechnicianConnectionEntry> loadedTechnicianConnectionEntries;
        /// <summary>
        /// The first access fills the backing field from ReadTechnicianConnectionLog, and every
        /// later access returns that same list. Entries added here therefore show up in the grid
        /// without the file being read again.
        /// </summary>
        private List<TechnicianConnectionEntry> technicianConnectionEntries { get { return loadedTechnicianConnectionEntries ?? (loadedTechnicianConnectionEntries = ReadTechnicianConnectionLog()); } }
        /// <summary>
        /// The connection that is still open, or null between connections.
        /// GetOrCreateTechnicianConnectionEntry sets it; FinishTechnicianConnectionEntry and
        /// FinalizeOpenTechnicianConnectionOnExit clear it.
        /// </summary>
        private TechnicianConnectionEntry currentConnection;
        private DataGridView technicianConnectionGrid;
        private TextBox technicianConnectionSearch;
        /// <summary>
        /// When true, closing a client-side connection skips the SESSION_FINAL diagnostic. Both
        /// closing paths check this flag.
        /// </summary>
        private bool suppressFinalUpdateDiagnosticForExit;

        // Der verbundene Techniker auf der Support-Seite (neuester Eintrag der aktiven Techniker).
        private ActiveSupportTechnician CurrentSupportTechnician()
        {
            // Picks the entry with the latest StartedUtc and returns null when the dictionary is
            // empty. When two entries share a start time, the one met first is kept, because the
            // comparison is strict.
            ActiveSupportTechnician latest = null;
            foreach (ActiveSupportTechnician item in activeSupportTechnicians.Values)
                if (latest == null || item.StartedUtc > latest.StartedUtc) latest = item;
            return latest;
        }
        /// <summary>
        /// Returns an empty string instead of null when no technician is active, so the log fields
        /// and string concatenations built from these properties never get null from here.
        /// </summary>
        private string connectedTechnicianId { get { ActiveSupportTechnician item = CurrentSupportTechnician(); return item == null ? "" : item.TechnicianId; } }
        private string connectedTechnicianName { get { ActiveSupportTechnician item = CurrentSupportTechnician(); return item == null ? "" : item.TechnicianName; } }
        private string connectedTechnicianCompanyName { get { ActiveSupportTechnician item = CurrentSupportTechnician(); return item == null ? "" : item.CompanyName; } }

        private void SendFinalUpdateDiagnosticSafe()
        {
            // Exceptions are swallowed so that a failed diagnostic cannot interrupt the end of a
            // session.
            try
            {
                // The detail text is the local update summary for the current supportMode, then "
                // · ", then localUpdateMessage.
                WriteUpdateDiagnostic("SESSION_FINAL", LocalUpdateSummary(supportMode) + " · " + localUpdateMessage);
            }
            catch
            {
            }
        }

        private void RefreshTechnicianConnections()
        {
            // There is nothing to fill until BuildTechnicianConnectionTab has created the grid.
            if (technicianConnectionGrid == null) return;
            technicianConnectionGrid.Rows.Clear();
            // With no search box the filter is an empty string.
            string filter = technicianConnectionSearch == null ? "" : technicianConnectionSearch.Text;
            // Walks the list backwards. New entries are appended at the end, so the newest
            // connection appears in the top row.
            for (int index = technicianConnectionEntries.Count - 1; index >= 0; index--)
            {
                TechnicianConnectionEntry entry = technicianConnectionEntries[index];
                // Only these text fields take part in the search; dates, durations, counts and
                // flags are not matched.
                string searchText = string.Join(" ", new string[] { entry.ClientId, entry.Alias, entry.ComputerName, entry.WindowsUser, entry.TechnicianId, entry.TechnicianName, entry.CompanyName, entry.EndReason });
                if (!WildcardMatch(searchText, filter)) continue;
                // DurationSeconds holds whole seconds. For example, 125 becomes a TimeSpan of 2
                // min 5 s before FormatSessionDuration formats it.
                TimeSpan duration = TimeSpan.FromSeconds(entry.DurationSeconds);
                // The cell order must match the thirteen columns added in
                // BuildTechnicianConnectionTab. The alias goes into the "Kunde" column, and the
                // technician name and ID share one cell.
                technicianConnectionGrid.Rows.Add(entry.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), entry.EndedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), FormatSessionDuration(duration), entry.Alias, entry.ComputerName, entry.ClientId, entry.WindowsUser, entry.TechnicianName + " · " + entry.TechnicianId, entry.CompanyName, entry.ScreenshotCount, entry.Video ? "Ja" : "Nein", entry.StartScreenshot ? "Ja" : "Nein", entry.EndReason);
            }
        }

        /// <summary>
        /// Returns the open entry, or starts a new one when none is open, so repeated calls during
        /// one connection all get the same object.
        /// </summary>
        private TechnicianConnectionEntry GetOrCreateTechnicianConnectionEntry()
        {
            lock (technicianConnectionLogLock)
            {
                if (currentConnection != null) return currentConnection;
                currentConnection = new TechnicianConnectionEntry();
                currentConnection.StartedUtc = DateTime.UtcNow;
                // The host records the support device ID; the client records the session code
                // typed in, trimmed and upper-cased.
                currentConnection.ClientId = isHost ? supportDeviceId : session.Text.Trim().ToUpperInvariant();
                currentConnection.Alias = technicianLogAlias;
                // On the host side the computer name is the fixed text "Technikeransicht" and the
                // Windows user stays empty.
                currentConnection.ComputerName = isHost ? "Technikeransicht" : Environment.MachineName;
                currentConnection.WindowsUser = isHost ? "" : Environment.UserName;
                // This placeholder reason stays until the entry is finished, so an entry read
                // while still open shows it.
                currentConnection.EndReason = "Verbindung noch offen";
                if (isHost)
                {
                    currentConnection.TechnicianId = connectedTechnicianId;
                    currentConnection.TechnicianName = connectedTechnicianName;
                    // The company field carries the company name followed by " · Ticket " and the
                    // active ticket number.
                    currentConnection.CompanyName = connectedTechnicianCompanyName + " · Ticket " + activeJaldeLiaTicketNo;
                }
                // The entry joins the list at once, so the grid can show the connection while it
                // is still open.
                technicianConnectionEntries.Add(currentConnection);
                while (technicianConnectionEntries.Count > 500) technicianConnectionEntries.RemoveAt(0);
                return currentConnection;
            }
        }

        /// <summary>
        /// Closes the open entry with the given reason. When no entry is open, one is created and
        /// closed at once, which yields an entry of about zero seconds.
        /// </summary>
        private void FinishTechnicianConnectionEntry(string reason)
        {
            TechnicianConnectionEntry entry;
            lock (technicianConnectionLogLock)
            {
                entry = GetOrCreateTechnicianConnectionEntry();
                TimeSpan duration = DateTime.UtcNow - entry.StartedUtc;
                // Rounds to whole seconds; for example, 12.4 s is stored as 12.
                int totalSeconds = (int)Math.Round(duration.TotalSeconds);
                // Clamps to zero in case the system clock went backwards during the connection.
                if (totalSeconds < 0) totalSeconds = 0;
                entry.EndedUtc = DateTime.UtcNow;
                entry.DurationSeconds = totalSeconds;
                entry.EndReason = reason;
                // The alias and technician fields are refreshed at close time, so the saved entry
                // shows the technician active at the end. On the client side the technician fields
                // are blanked.
                entry.Alias = technicianLogAlias;
                entry.TechnicianId = isHost ? connectedTechnicianId : "";
                entry.TechnicianName = isHost ? connectedTechnicianName : "";
                entry.CompanyName = isHost ? connectedTechnicianCompanyName + " · Ticket " + activeJaldeLiaTicketNo : "";
                // Cleared inside the lock, so the next GetOrCreateTechnicianConnectionEntry starts
                // a new entry.
                currentConnection = null;
            }
            // The file is written after the lock has been released.
            SaveTechnicianConnectionLog(entry);
            if (!isHost && !suppressFinalUpdateDiagnosticForExit) SendFinalUpdateDiagnosticSafe();
        }

        /// <summary>
        /// Acts only when a connection is open. Unlike FinishTechnicianConnectionEntry, it neither
        /// creates an entry nor refreshes the alias and technician fields.
        /// </summary>
        private void FinalizeOpenTechnicianConnectionOnExit(string reason)
        {
            bool needsSave = false;
            TechnicianConnectionEntry finished = null;
            lock (technicianConnectionLogLock)
            {
                if (currentConnection != null)
                {
                    finished = currentConnection;
                    TimeSpan duration = DateTime.UtcNow - currentConnection.StartedUtc;
                    int totalSeconds = (int)Math.Round(duration.TotalSeconds);
                    if (totalSeconds < 0) totalSeconds = 0;
                    currentConnection.EndedUtc = DateTime.UtcNow;
                    currentConnection.DurationSeconds = totalSeconds;
                    currentConnection.EndReason = reason;
                    currentConnection = null;
                    needsSave = true;
                }
            }
            if (needsSave)
            {
                // Unlike FinishTechnicianConnectionEntry, this path writes the file while holding
                // the lock.
                lock (technicianConnectionLogLock) { SaveTechnicianConnectionLog(finished); }
                if (!isHost && !suppressFinalUpdateDiagnosticForExit) SendFinalUpdateDiagnosticSafe();
            }
        }

        /// <summary>
        /// Appends one row of fourteen values together with the matching header names. Any
        /// exception is swallowed, so a failed write cannot break the end of a session.
        /// </summary>
        private void SaveTechnicianConnectionLog(TechnicianConnectionEntry entry)
        {
            try
            {
                string logPath = TechnicianConnectionLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                // Timestamps use the round-trip "o" format, and flags are written as "1" or "0".
                // The value order must match the header array passed next.
                string[] line = new[] { entry.StartedUtc.ToString("o"), entry.EndedUtc.ToString("o"), entry.DurationSeconds.ToString(), entry.ClientId, entry.Alias, entry.ComputerName, entry.WindowsUser, entry.TechnicianId, entry.TechnicianName, entry.CompanyName, entry.ScreenshotCount.ToString(), entry.Video ? "1" : "0", entry.StartScreenshot ? "1" : "0", entry.EndReason };
                AppendConnectionLog(logPath, line, new[] { "BeginnUtc", "EndeUtc", "DauerSekunden", "ClientId", "Alias", "ComputerName", "WindowsUser", "TechnikerId", "TechnikerName", "Firma", "Screenshots", "Video", "Startfoto", "Endegrund" });
            }
            catch { }
        }
    }
}
