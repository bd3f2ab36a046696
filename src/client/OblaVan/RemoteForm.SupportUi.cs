using System;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private void RefreshTechnicianConnections()
        {
            if (technicianConnectionGrid == null) return;
            technicianConnectionGrid.Rows.Clear();
            string filter = technicianConnectionSearch == null ? "" : technicianConnectionSearch.Text;
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                TechnicianConnectionEntry entry = entries[index];
                string searchText = string.Join(" ", new string[] { entry.ClientId, entry.Alias, entry.ComputerName, entry.WindowsUser, entry.TechnicianId, entry.TechnicianName, entry.CompanyName, entry.EndReason });
                if (!WildcardMatch(searchText, filter)) continue;
                TimeSpan duration = TimeSpan.FromSeconds(entry.DurationSeconds);
                technicianConnectionGrid.Rows.Add(entry.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), entry.EndedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), duration.ToString("hh\\:mm\\:ss"), entry.Alias, entry.ComputerName, entry.ClientId, entry.WindowsUser, entry.TechnicianName + " · " + entry.TechnicianId, entry.CompanyName, entry.ScreenshotCount, entry.Video ? "Ja" : "Nein", entry.StartScreenshot ? "Ja" : "Nein", entry.EndReason);
            }
        }

        private TechnicianConnectionEntry GetOrCreateTechnicianConnectionEntry()
        {
            lock (protocolLock)
            {
                if (currentConnection != null) return currentConnection;
                currentConnection = new TechnicianConnectionEntry();
                currentConnection.StartedUtc = DateTime.UtcNow;
                currentConnection.ClientId = isHost ? ownSessionId : targetSessionId;
                currentConnection.Alias = displayName;
                currentConnection.ComputerName = isHost ? "Technikeransicht" : Environment.MachineName;
                currentConnection.WindowsUser = isHost ? "" : Environment.UserName;
                currentConnection.EndReason = "Verbindung noch offen";
                if (isHost)
                {
                    currentConnection.TechnicianId = targetTechnicianUsername;
                    currentConnection.TechnicianName = targetTechnicianDisplayName;
                    currentConnection.CompanyName = targetTechnicianCompanyName + " · Ticket " + targetTicketNumber;
                }
                entries.Add(currentConnection);
                while (entries.Count > 500) entries.RemoveAt(0);
                return currentConnection;
            }
        }

        private void FinishTechnicianConnectionEntry(string reason)
        {
            TechnicianConnectionEntry entry;
            lock (protocolLock)
            {
                entry = GetOrCreateTechnicianConnectionEntry();
                TimeSpan duration = DateTime.UtcNow - entry.StartedUtc;
                int totalSeconds = (int)Math.Round(duration.TotalSeconds);
                if (totalSeconds < 0) totalSeconds = 0;
                entry.EndedUtc = DateTime.UtcNow;
                entry.DurationSeconds = totalSeconds;
                entry.EndReason = reason;
                entry.Alias = displayName;
                entry.TechnicianId = isHost ? targetTechnicianUsername : "";
                entry.TechnicianName = isHost ? targetTechnicianDisplayName : "";
                entry.CompanyName = isHost ? targetTechnicianCompanyName + " · Ticket " + targetTicketNumber : "";
                currentConnection = null;
            }
            SaveTechnicianConnectionLog(entry);
            if (!isHost && !suppressFinalUpdateDiagnosticForExit) SendFinalUpdateDiagnosticSafe();
        }

        private void FinalizeOpenTechnicianConnectionOnExit(string reason)
        {
            bool needsSave = false;
            lock (protocolLock)
            {
                if (currentConnection != null)
                {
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
                lock (protocolLock) { SaveTechnicianConnectionLog(entries[entries.Count - 1]); }
                if (!isHost && !suppressFinalUpdateDiagnosticForExit) SendFinalUpdateDiagnosticSafe();
            }
        }

        private void SaveTechnicianConnectionLog(TechnicianConnectionEntry entry)
        {
            try
            {
                string logPath = TechnicianConnectionLogPath();
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                string line = entry.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " | Ende: " + entry.EndedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " | Dauer: " + entry.DurationSeconds.ToString() + " Sek. | Kunde: " + entry.Alias + " | Computername: " + entry.ComputerName + " | Client-ID: " + entry.ClientId + " | Windows-Benutzer: " + entry.WindowsUser + " | Techniker: " + entry.TechnicianName + " · " + entry.TechnicianId + " | Firma: " + entry.CompanyName + " | Screenshots: " + entry.ScreenshotCount.ToString() + " | Video: " + (entry.Video ? "ja" : "nein") + " | Start-Screenshot: " + (entry.StartScreenshot ? "ja" : "nein") + " | Ende-Grund: " + entry.EndReason;
                File.AppendAllText(logPath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
