/*
 * Shows remote screen frames from a compact binary protocol and keeps local tab-separated logs of
 * technician and support sessions, with dialogs to browse those logs. On the viewer side, incoming
 * packets either replace a persistent canvas with a full key frame or patch rectangles into it.
 * Any gap in the sequence or decode error sends a throttled key-frame request to the host. On the
 * host side, a request forces the encoder's next frame to be a key frame. Join, leave and finish
 * events append rows through one shared, locked log writer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;


namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Decodes one screen packet into deltaCanvas and passes a copy on for recording and
        /// display. A key frame replaces the canvas, and a delta frame draws regions onto it.
        /// deltaCanvas and deltaReceivedSequence carry state between packets, so deltas only apply
        /// on top of the frame they were built against. BinaryReader reads little-endian, so the
        /// header integers must be little-endian on the wire.
        /// </summary>
        private void ProcessDeltaScreenPacket(byte[] packet)
        {
            try
            {
                using (var source = new MemoryStream(packet, false))
                using (var reader = new BinaryReader(source))
                {
                    // CTD1: Protokollmagic (4), Flags (1), Reserve (1), Bildformat (2),
                    // Gesamtbreite (4), Gesamthoehe (4), Sequenz (4), Bereichsanzahl (4).
                    if (reader.ReadByte() != 0x43 || reader.ReadByte() != 0x54 ||
                        reader.ReadByte() != 0x44 || reader.ReadByte() != 0x31)
                    {
                        // Packets that don't start with the four magic bytes are dropped without a
                        // key-frame request.
                        return;
                    }
                    // Only bit 0 of the flags byte is read; the other bits are ignored.
                    bool isKeyFrame = (reader.ReadByte() & 0x01) != 0;
                    // The reserve byte is skipped so the stream stays aligned with the header
                    // layout.
                    reader.ReadByte();
                    int payloadKind = reader.ReadUInt16();
                    int frameWidth = reader.ReadInt32();
                    int frameHeight = reader.ReadInt32();
                    int sequence = reader.ReadInt32();
                    int regionCount = reader.ReadInt32();
                    // Sizes above 4096 per side and more than 4096 regions are rejected before any
                    // payload is read. The throw lands in the catch below, which asks for a fresh
                    // key frame.
                    if (payloadKind != 1 || frameWidth < 1 || frameHeight < 1 ||
                        frameWidth > 4096 || frameHeight > 4096 || regionCount < 0 || regionCount > 4096)
                    {
                        throw new InvalidDataException("Ungültiger CTD1-Bildkopf.");
                    }
                    // A key frame is one encoded image that covers the whole frame.
                    if (isKeyFrame)
                    {
                        int length = reader.ReadInt32();
                        byte[] image = ReadDeltaPayload(reader, length);
                        using (var imageStream = new MemoryStream(image))
                        using (var decoded = Image.FromStream(imageStream))
                        {
                            // The decoded image must match the header size exactly. Otherwise
                            // later delta rectangles, which are checked against the header size,
                            // could fall outside the canvas.
                            if (decoded.Width != frameWidth || decoded.Height != frameHeight)
                            {
                                throw new InvalidDataException("Schlüsselbildgröße stimmt nicht.");
                            }
                            if (deltaCanvas != null)
                            {
                                deltaCanvas.Dispose();
                            }
                            // The canvas is copied out of the decoded image, which is disposed
                            // when the using block ends along with its stream.
                            deltaCanvas = new Bitmap(decoded);
                        }
                        deltaReceivedSequence = sequence;
                        // Receiving a key frame ends the throttle on key-frame requests, so the
                        // next gap triggers a request at once.
                        deltaKeyRequestPending = false;
                    }
                    else
                    {
                        // Deltas need a canvas of the announced size and the exact next sequence
                        // number. Example: after sequence 41, packet 42 is applied, but packet 43
                        // arriving straight after 41 is discarded and a key frame is requested.
                        if (deltaCanvas == null || deltaCanvas.Width != frameWidth ||
                            deltaCanvas.Height != frameHeight || sequence != deltaReceivedSequence + 1)
                        {
                            RequestDeltaKeyFrame();
                            return;
                        }
                        using (var graphics = Graphics.FromImage(deltaCanvas))
                        {
                            // SourceCopy makes region pixels replace the canvas pixels, alpha
                            // included, instead of blending over them.
                            graphics.CompositingMode = CompositingMode.SourceCopy;
                            for (int i = 0; i < regionCount; i++)
                            {
                                int x = reader.ReadInt32();
                                int y = reader.ReadInt32();
                                int width = reader.ReadInt32();
                                int height = reader.ReadInt32();
                                int length = reader.ReadInt32();
                                // Each rectangle must lie fully inside the frame. For example, x =
                                // 1900 and width = 100 in a 1920-wide frame fails because 2000 >
                                // 1920.
                                if (x < 0 || y < 0 || width < 1 || height < 1 ||
                                    x + width > frameWidth || y + height > frameHeight)
                                {
                                    throw new InvalidDataException("Ungültiger CTD1-Bildbereich.");
                                }
                                byte[] region = ReadDeltaPayload(reader, length);
                                using (var regionStream = new MemoryStream(region))
                                using (var decodedRegion = Image.FromStream(regionStream))
                                {
                                    // The clip keeps DrawImage from touching pixels outside the
                                    // announced rectangle if the decoded region is scaled.
                                    graphics.SetClip(new Rectangle(x, y, width, height));
                                    graphics.DrawImage(decodedRegion, new Rectangle(x, y, width, height));
                                }
                            }
                        }
                        // The sequence only advances after every region has been drawn. A failure
                        // halfway through leaves it unchanged, so the next delta will not line up
                        // and a key frame is requested.
                        deltaReceivedSequence = sequence;
                    }
                    // A separate bitmap is handed on, so later deltas drawn into deltaCanvas don't
                    // alter the frame being recorded or queued.
                    var rendered = new Bitmap(deltaCanvas);
                    AppendDeltaVideoFrame(rendered);
                    QueueLatestDecodedFrame(rendered);
                }
            }
            catch
            {
                // Any parse, decode or GDI error is treated as a lost sync and answered with a
                // key-frame request. That request is itself throttled.
                RequestDeltaKeyFrame();
            }
        }

        /// <summary>
        /// Reads one length-prefixed image payload. The length must be between 1 byte and 12 MiB
        /// and must fit in the bytes left in the stream. Position + length is computed as long, so
        /// a large length can't wrap around.
        /// </summary>
        private static byte[] ReadDeltaPayload(BinaryReader reader, int length)
        {
            if (length < 1 || length > 12 * 1024 * 1024 || reader.BaseStream.Position + length > reader.BaseStream.Length)
            {
                throw new InvalidDataException("Ungültige CTD1-Bilddaten.");
            }
            byte[] value = reader.ReadBytes(length);
            // ReadBytes may return fewer bytes than asked, so the count is checked again.
            if (value.Length != length)
            {
                throw new EndOfStreamException();
            }
            return value;
        }

        /// <summary>
        /// Writes a received frame to the running video recording when one is active. The bitmap is
        /// re-encoded through SaveJpeg with 72 and handed to AppendVideoFrame as bytes.
        /// </summary>
        private void AppendDeltaVideoFrame(Bitmap image)
        {
            if (videoRecordingWriter == null || image == null)
            {
                return;
            }
            try
            {
                using (var stream = new MemoryStream())
                {
                    SaveJpeg(image, stream, 72);
                    AppendVideoFrame(stream.ToArray());
                }
            }
            catch
            {
                // Ein einzelnes Aufnahmeproblem soll die laufende Unterstützung nicht abbrechen.
            }
        }

        /// <summary>
        /// Asks the host for a key frame. Only a connected viewer sends this, never the host. While
        /// a request is still pending, another one goes out only after 2 seconds. Example: request
        /// at t = 0 s, failure at 1.5 s is skipped, failure at 2.1 s sends again.
        /// </summary>
        private void RequestDeltaKeyFrame()
        {
            if (!connected || isHost ||
                deltaKeyRequestPending && (DateTime.UtcNow - deltaLastKeyRequestUtc).TotalSeconds < 2)
            {
                return;
            }
            // The pending flag and timestamp are set before sending, so repeated failures during
            // the send are throttled as well.
            deltaKeyRequestPending = true;
            deltaLastKeyRequestUtc = DateTime.UtcNow;
            SendJson(new Dictionary<string, object>(){{"type", "frame-key-request"}});
        }

        /// <summary>
        /// Handles the delta-related control messages on the host and returns true when the message
        /// was consumed. On the viewer, or for any other type, it returns false and leaves the
        /// message to the caller.
        /// </summary>
        private bool ProcessDeltaControlMessage(string type, Dictionary<string, object> message)
        {
            if (type == "screen-mode" && isHost)
            {
                bool delta = BoolValue(message, "delta");
                // Only a real change of mode resets the encoder, so a repeated screen-mode message
                // with the same value doesn't force an extra key frame.
                if (deltaTransportEnabled != delta)
                {
                    deltaTransportEnabled = delta;
                    ResetDeltaEncoder();
                }
                return true;
            }
            if (type == "frame-key-request" && isHost)
            {
                // The reset makes the next SendFrame produce a key frame. SendFrame is queued
                // through BeginInvoke, so it runs on the UI thread after this handler returns.
                ResetDeltaEncoder();
                BeginInvoke((Action)(async () => await SendFrame(false)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Leaves the stored previous pixels in place and only forces the next encoded frame to be
        /// a key frame.
        /// </summary>
        private void ResetDeltaEncoder()
        {
            deltaForceKeyFrame = true;
            deltaFramesSinceKey = 0;
        }

        /// <summary>
        /// Clears every piece of delta state on both the encoding and decoding side. It also turns
        /// delta transport off, so it stays off until a screen-mode message enables it again.
        /// </summary>
        private void ResetDeltaTransport()
        {
            deltaPreviousPixels = null;
            deltaPreviousWidth = 0;
            deltaPreviousHeight = 0;
            deltaSequence = 0;
            deltaFramesSinceKey = 0;
            deltaForceKeyFrame = true;
            deltaTransportEnabled = false;
            if (deltaCanvas != null)
            {
                deltaCanvas.Dispose();
                deltaCanvas = null;
            }
            deltaReceivedSequence = 0;
            deltaKeyRequestPending = false;
            deltaLastKeyRequestUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Begins one technician-side session record. It does nothing in support mode, on the host,
        /// or while a record is already open, so repeated calls keep the first start time.
        /// </summary>
        private void StartTechnicianConnectionLog()
        {
            if (supportMode || isHost || technicianLogActive) return;
            // The dedicated target and the pending known device, when set, win over a lookup by
            // the entered session ID.
            var target = dedicatedTechnicianTarget ?? FindAvailableTarget(session.Text.Trim());
            var known = pendingKnownDevice ?? FindKnownDevice(session.Text.Trim());
            technicianLogClientId = session.Text.Trim().ToUpperInvariant();
            // Alias fallback order: a non-blank known-device name, then the target's name, then
            // the upper-cased client ID. For example, no known device and no target gives the ID
            // itself.
            technicianLogAlias = known != null && !string.IsNullOrWhiteSpace(known.Name)
                ? known.Name
                : target != null ? target.Name : technicianLogClientId;
            // Computer name and Windows user take the opposite order from the alias, preferring
            // the target over the known device, and end as empty strings when neither exists.
            technicianLogComputerName = target != null ? target.ComputerName : known == null ? "" : known.ComputerName;
            technicianLogWindowsUser = target != null ? target.WindowsUser : known == null ? "" : known.WindowsUser;
            technicianLogStartedUtc = DateTime.UtcNow;
            technicianLogScreenshotCount = 0;
            technicianLogVideo = false;
            technicianLogStartScreenshot = false;
            technicianLogActive = true;
        }

        /// <summary>
        /// Automatic captures only set the start-photo flag, while manual ones are counted. Calls
        /// made while no record is open are ignored.
        /// </summary>
        private void MarkTechnicianScreenshot(bool automatic)
        {
            if (!technicianLogActive) return;
            if (automatic) technicianLogStartScreenshot = true;
            else technicianLogScreenshotCount += 1;
        }

        private void MarkTechnicianVideoRecording()
        {
            if (technicianLogActive) technicianLogVideo = true;
        }

        /// <summary>
        /// Writes the open technician record as one row and closes it. The 14 values are in the
        /// same order as the 14 header names passed along. The header only reaches the file when
        /// the file is new or empty.
        /// </summary>
        private void FinishTechnicianConnectionLog(string reason)
        {
            if (!technicianLogActive) return;
            DateTime end = DateTime.UtcNow;
            // The duration is clamped at 0 in case the clock moved backwards during the session.
            // Fractions are cut off, so 59.9 s logs as 59.
            var entry = new[]{
                technicianLogStartedUtc.ToString("o"), end.ToString("o"),
                Math.Max(0, (int)(end - technicianLogStartedUtc).TotalSeconds).ToString(),
                technicianLogClientId, technicianLogAlias, technicianLogComputerName, technicianLogWindowsUser,
                technicianDeviceId, technicianName, technicianCompanyName,
                technicianLogScreenshotCount.ToString(), technicianLogVideo ? "1" : "0",
                technicianLogStartScreenshot ? "1" : "0", reason ?? ""};
            AppendConnectionLog(
                TechnicianConnectionLogPath(), entry,
                new[]{"BeginnUtc", "EndeUtc", "DauerSekunden", "ClientId", "Alias", "ComputerName",
                    "WindowsUser", "TechnikerId", "TechnikerName", "Firma", "Screenshots", "Video",
                    "Startfoto", "Endegrund"});
            technicianLogActive = false;
        }

        /// <summary>
        /// Records a technician joining this support session. A repeated join for an already known
        /// connection ID writes no second START row and keeps the original start time.
        /// </summary>
        private void OnSupportTechnicianJoined(string connectionId, string technicianId, string name, string company)
        {
            if (!supportMode || string.IsNullOrWhiteSpace(connectionId)) return;
            // While a reconnect is awaited and a peer was present before, the join counts as a
            // restore, so the support window isn't brought forward again.
            bool restoring = waitingForPeerReconnect && modernPeerWasPresent;
            ActiveSupportTechnician technician;
            if (!activeSupportTechnicians.TryGetValue(connectionId, out technician))
            {
                technician = new ActiveSupportTechnician{ConnectionId = connectionId, TechnicianId = technicianId,
                    TechnicianName = name, CompanyName = company, StartedUtc = DateTime.UtcNow};
                activeSupportTechnicians[connectionId] = technician;
                // START rows always carry duration 0. The matching ENDE row written on leave
                // carries the real duration.
                AppendConnectionLog(SupportConnectionLogPath(), new[]{technician.StartedUtc.ToString("o"),
                    "START", connectionId, technicianId, name, company, "0",
                    Environment.MachineName, CurrentSupportUserName()},
                    new[]{"ZeitUtc", "Ereignis", "VerbindungsId", "TechnikerId", "TechnikerName", "Firma",
                        "DauerSekunden", "ComputerName", "WindowsUser"});
            }
            UpdateSupportTechnicianDisplay();
            if (!restoring)
            {
                supportPeerWindowShown = false;
                ShowSupportFromTray();
                SetSupportCollapsed(false);
            }
            // The status shows the technician's name, or the ID when the name is blank.
            supportState.Text = "● TECHNIKER VERBUNDEN · " + (string.IsNullOrWhiteSpace(name) ? technicianId : name);
            supportState.ForeColor = Color.FromArgb(190, 32, 46);
            modernSupportSessionState.Text = "● Fernwartung aktiv · Techniker verbunden";
            modernSupportSessionState.ForeColor = Color.FromArgb(190, 32, 46);
        }

        /// <summary>
        /// Writes the ENDE row for a known connection and removes it. An unknown ID writes nothing
        /// but still refreshes the display.
        /// </summary>
        private void OnSupportTechnicianLeft(string connectionId)
        {
            if (!supportMode || string.IsNullOrWhiteSpace(connectionId)) return;
            ActiveSupportTechnician technician;
            if (activeSupportTechnicians.TryGetValue(connectionId, out technician))
            {
                DateTime ended = DateTime.UtcNow;
                AppendConnectionLog(SupportConnectionLogPath(), new[]{ended.ToString("o"), "ENDE",
                    connectionId, technician.TechnicianId, technician.TechnicianName, technician.CompanyName,
                    Math.Max(0, (int)(ended - technician.StartedUtc).TotalSeconds).ToString(),
                    Environment.MachineName, CurrentSupportUserName()},
                    new[]{"ZeitUtc", "Ereignis", "VerbindungsId", "TechnikerId", "TechnikerName", "Firma",
                        "DauerSekunden", "ComputerName", "WindowsUser"});
                activeSupportTechnicians.Remove(connectionId);
            }
            UpdateSupportTechnicianDisplay();
            // With no technician left, the status reads as a short interruption with a reconnect
            // expected, not as a finished session.
            if (activeSupportTechnicians.Count == 0)
            {
                supportState.Text = "● Verbindung kurz unterbrochen · Wiederverbindung wird erwartet";
                supportState.ForeColor = Color.FromArgb(170, 103, 0);
            }
        }

        private void FinishAllSupportTechnicianLogs()
        {
            // The keys are copied first because OnSupportTechnicianLeft removes entries, and
            // changing a Dictionary while enumerating it throws.
            foreach (string id in new List<string>(activeSupportTechnicians.Keys)) OnSupportTechnicianLeft(id);
        }

        /// <summary>
        /// Lists the connected technicians in one label. Each entry is the name (or the ID when the
        /// name is blank), followed by the company and the ID when they are present. Entries are
        /// joined with " | ".
        /// </summary>
        private void UpdateSupportTechnicianDisplay()
        {
            if (!supportMode || modernSupportTechnicians.IsDisposed) return;
            if (activeSupportTechnicians.Count == 0)
            {
                modernSupportTechnicians.Text = "Verbundene Techniker: keine";
                return;
            }
            var names = new List<string>();
            foreach (var item in activeSupportTechnicians.Values)
            {
                string label = string.IsNullOrWhiteSpace(item.TechnicianName) ? item.TechnicianId : item.TechnicianName;
                if (!string.IsNullOrWhiteSpace(item.CompanyName)) label += " · " + item.CompanyName;
                if (!string.IsNullOrWhiteSpace(item.TechnicianId)) label += " · " + item.TechnicianId;
                names.Add(label);
            }
            modernSupportTechnicians.Text = "Verbundene Techniker (" + activeSupportTechnicians.Count + "): " +
                string.Join(" | ", names.ToArray());
        }

        /// <summary>
        /// Tabs and line breaks become spaces so a value can't split a TSV row or shift columns. A
        /// null value becomes an empty field.
        /// </summary>
        private static string CleanLogField(string value)
        {
            return (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }

        /// <summary>
        /// Appends one tab-separated row and creates the folder on first use. A static lock
        /// serializes writers within this process. Files are UTF-8 without a byte-order mark, and
        /// any I/O error is silently dropped so logging never interrupts a session.
        /// </summary>
        private static void AppendConnectionLog(string path, string[] fields, string[] header)
        {
            try
            {
                lock (connectionLogSync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // An existing but empty file also gets the header, so a truncated log starts
                    // over with column names.
                    bool createFile = !File.Exists(path) || new FileInfo(path).Length == 0;
                    var clean = new string[fields.Length];
                    for (int i = 0; i < fields.Length; i++) clean[i] = CleanLogField(fields[i]);
                    var text = new StringBuilder();
                    if (createFile && header != null) text.AppendLine(string.Join("\t", header));
                    text.AppendLine(string.Join("\t", clean));
                    File.AppendAllText(path, text.ToString(), new UTF8Encoding(false));
                }
            }
            catch { }
        }

        /// <summary>
        /// Chooses where support connections are logged. Because &amp;&amp; binds tighter than ||,
        /// the machine-wide path applies for the system agent, or when the process is not the user
        /// agent, not in a terminal-server session, and the service is installed.
        /// </summary>
        private string SupportConnectionLogPath()
        {
            bool machinewide = serviceSystemAgent ||
                !serviceUserAgent && !SystemInformation.TerminalServerSession && JaldeLiaServiceManagement.IsInstalled();
            string root = Environment.GetFolderPath(machinewide
                ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData);
            // Machine-wide logs go to CommonApplicationData under two nested folders, and per-user
            // logs go to LocalApplicationData under one folder.
            return Path.Combine(root, machinewide ? Path.Combine("galvilia", "JaldeLia") : "JaldeLia",
                "Support-Verbindungen.tsv");
        }

        /// <summary>
        /// Technician logs are always per user, whatever the service setup.
        /// </summary>
        private static string TechnicianConnectionLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JaldeLia", "Techniker-Verbindungen.tsv");
        }

        /// <summary>
        /// Opens the program's media folder under the given special folder in Explorer, optionally
        /// its start-photo subfolder. The folder is created first so Explorer never gets a missing
        /// path. Errors are shown in a message box.
        /// </summary>
        private void OpenTechnicianMediaFolder(Environment.SpecialFolder specialFolder, bool startScreenshots)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(specialFolder), "JaldeLia");
                if (startScreenshots) path = Path.Combine(path, "Startfotos");
                Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception error) { ShowModernMessage("Ordner konnte nicht geöffnet werden", error.Message, true); }
        }

        /// <summary>
        /// Shows local remote-session records, update diagnostics and the server-side technician
        /// log in three tabs. The search box sits on the first tab, but typing refilters both local
        /// tabs. The server tab is only refiltered when it is reloaded.
        /// </summary>
        private void OpenTechnicianConnectionLog()
        {
            using (var dialog = ModernDialog("Techniker-Log", new Size(1050, 650)))
            using (var search = new TextBox())
            using (var grid = new DataGridView())
            using (var updateGrid = new DataGridView())
            using (var serverGrid = new DataGridView())
            using (var tabs = new TabControl())
            {
                dialog.Controls.Add(ModernDialogTitle("Fernwartungs- und Updateprotokolle"));
                tabs.Location = new Point(22, 58); tabs.Size = new Size(1006, 532);
                dialog.Controls.Add(tabs);
                var viewerTab = new TabPage("Fernwartungen"); var updateTab = new TabPage("Updates"); var serverTab = new TabPage("Serverprotokoll");
                tabs.TabPages.Add(viewerTab); tabs.TabPages.Add(updateTab); tabs.TabPages.Add(serverTab);
                search.Location = new Point(12, 12); search.Size = new Size(970, 28);
                search.Font = new Font("Segoe UI", 10F); viewerTab.Controls.Add(search);
                grid.Location = new Point(12, 50); grid.Size = new Size(970, 440);
                ConfigureLogGrid(grid);
                grid.Columns.Add("start", "Beginn"); grid.Columns.Add("end", "Ende"); grid.Columns.Add("duration", "Dauer");
                grid.Columns.Add("alias", "Alias"); grid.Columns.Add("computer", "PC-Name"); grid.Columns.Add("id", "Client-ID");
                grid.Columns.Add("user", "Benutzer"); grid.Columns.Add("technician", "Techniker"); grid.Columns.Add("company", "Firma");
                grid.Columns.Add("screenshots", "Screenshots"); grid.Columns.Add("video", "Video"); grid.Columns.Add("startshot", "Startfoto");
                grid.Columns.Add("reason", "Endegrund"); viewerTab.Controls.Add(grid);
                updateGrid.Location = new Point(12, 12); updateGrid.Size = new Size(970, 478);
                ConfigureLogGrid(updateGrid); updateGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                updateGrid.Columns.Add("time", "Zeit"); updateGrid.Columns.Add("event", "Ereignis"); updateGrid.Columns.Add("details", "Details");
                updateGrid.Columns[0].FillWeight = 24; updateGrid.Columns[1].FillWeight = 28; updateGrid.Columns[2].FillWeight = 100;
                updateTab.Controls.Add(updateGrid);
                serverGrid.Location = new Point(12, 12); serverGrid.Size = new Size(970, 478);
                ConfigureLogGrid(serverGrid); serverGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                serverGrid.Columns.Add("time", "Zeit"); serverGrid.Columns.Add("technician", "Techniker"); serverGrid.Columns.Add("role", "Rolle");
                serverGrid.Columns.Add("ticket", "Ticket"); serverGrid.Columns.Add("event", "Ereignis"); serverGrid.Columns.Add("details", "Details");
                serverTab.Controls.Add(serverGrid);
                var openFolder = ModernSecondaryButton("Lokale Logdateien öffnen", 22, 606, 185);
                var reload = ModernSecondaryButton("Serverprotokoll laden", 217, 606, 175);
                var technicians = ModernSecondaryButton("Aktive Techniker", 402, 606, 160);
                // The active-technicians button is shown only for the admin role, compared
                // case-insensitively.
                technicians.Visible = string.Equals(jaldeLiaRole, "admin", StringComparison.OrdinalIgnoreCase);
                var close = ModernPrimaryButton("Schließen", 908, 606, 120);
                close.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(openFolder); dialog.Controls.Add(reload); dialog.Controls.Add(technicians); dialog.Controls.Add(close);
                dialog.CancelButton = close;
                // The local log is read once when the dialog opens. The refresh below only
                // refilters this list, so rows written while the dialog is open don't appear.
                var entries = ReadTechnicianConnectionLog();
                Action refresh = () => {
                    grid.Rows.Clear();
                    foreach (var value in entries)
                    {
                        // The search text covers fields that aren't shown as columns, such as the
                        // technician ID, so a row can match on a value the user can't see.
                        string hidden = value.ClientId + " " + value.Alias + " " + value.ComputerName + " " +
                            value.WindowsUser + " " + value.TechnicianId + " " + value.TechnicianName + " " +
                            value.CompanyName + " " + value.Video + " " + value.ScreenshotCount + " " + value.StartScreenshot + " " + value.EndReason;
                        if (!WildcardMatch(hidden, search.Text)) continue;
                        grid.Rows.Add(value.StartedUtc == DateTime.MinValue ? "–" : value.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                            value.EndedUtc == DateTime.MinValue ? "–" : value.EndedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                            FormatSessionDuration(TimeSpan.FromSeconds(value.DurationSeconds)), value.Alias, value.ComputerName,
                            value.ClientId, value.WindowsUser, value.TechnicianName, value.CompanyName, value.ScreenshotCount,
                            value.Video ? "Ja" : "Nein", value.StartScreenshot ? "Ja" : "Nein", value.EndReason);
                    }
                };
                Action refreshUpdates = () => {
                    updateGrid.Rows.Clear();
                    // Update entries are read from disk again on every keystroke, unlike the
                    // connection log.
                    foreach (var value in ReadUpdateDiagnosticEntries())
                    {
                        string hidden = string.Join(" ", value);
                        if (WildcardMatch(hidden, search.Text)) updateGrid.Rows.Add(value[0], value[1], value[2]);
                    }
                };
                // Fetches the server log asynchronously. It runs when the dialog is first shown
                // and on each reload click. Any failure becomes a single error row instead of an
                // exception.
                Func<System.Threading.Tasks.Task> refreshServer = async () => {
                    serverGrid.Rows.Clear();
                    try
                    {
                        var info = await ReadTicketServerInfoAsync();
                        var values = info == null ? null : info["technicianLog"] as object[];
                        if (values == null) return;
                        foreach (object raw in values)
                        {
                            var value = raw as System.Collections.Generic.Dictionary<string, object>;
                            if (value == null) continue;
                            // The indexer can't miss here because ReadTicketServerInfoAsync writes
                            // all seven keys for every entry.
                            string technician = ""+value["technicianUsername"];
                            // Users who aren't admins only see server rows whose technician name
                            // equals their own, ignoring case.
                            if (!string.Equals(jaldeLiaRole, "admin", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(technician, jaldeLiaTechnician, StringComparison.OrdinalIgnoreCase)) continue;
                            string hidden = value["ticketId"] + " " + value["ipAddress"] + " " + technician + " " + value["event"] + " " + value["details"];
                            if (!WildcardMatch(hidden, search.Text)) continue;
                            // Timestamps that parse are shown in local time. Anything else is
                            // shown as the raw server text.
                            DateTime at; string time = DateTime.TryParse(""+value["createdAt"], out at) ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : ""+value["createdAt"];
                            serverGrid.Rows.Add(time, technician, value["technicianRole"], value["ticketId"], value["event"], value["details"]);
                        }
                    }
                    catch (Exception error) { serverGrid.Rows.Add("", "", "", "", "Fehler", error.Message); }
                };
                search.TextChanged += (s, e) => { refresh(); refreshUpdates(); };
                openFolder.Click += (s, e) => { try { string folder = Path.GetDirectoryName(TechnicianConnectionLogPath()); Directory.CreateDirectory(folder); System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch (Exception error) { ShowModernMessage("Logverzeichnis konnte nicht geöffnet werden", error.Message, true); } };
                reload.Click += async (s, e) => await refreshServer();
                technicians.Click += (s, e) => OpenActiveTechnicians();
                refresh(); refreshUpdates(); dialog.Shown += async (s, e) => await refreshServer();
                dialog.ShowDialog(this);
            }
        }

        // Serverprotokoll der Techniker aus dem JALDELIA-Ticketsystem (remote-api.php?action=logs).
        private async Task<Dictionary<string, object>> ReadTicketServerInfoAsync()
        {
            // Fails early when the API isn't configured, so the caller shows an error row instead
            // of posting.
            if (!JaldeLiaApiConfigured()) throw new InvalidOperationException("Die JALDELIA-Anbindung ist noch nicht eingerichtet.");
            // The blocking POST runs on a worker thread, so the dialog stays responsive while it
            // waits.
            Dictionary<string, object> response = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "logs", new Dictionary<string, object>()));
            var technicianLog = new List<object>();
            var logs = response.ContainsKey("logs") ? response["logs"] as System.Collections.IEnumerable : null;
            if (logs != null)
            {
                foreach (object raw in logs)
                {
                    var log = raw as Dictionary<string, object>;
                    if (log == null) continue;
                    // Maps the server's field names to the names the log dialog reads. Entries
                    // that aren't objects are skipped.
                    technicianLog.Add(new Dictionary<string, object>(){{"technicianUsername", Get(log, "technician")}, {"technicianRole", Get(log, "role")},
                        {"ticketId", Get(log, "ticket_no")}, {"ipAddress", Get(log, "ip_address")}, {"event", Get(log, "action")},
                        {"details", Get(log, "details_json")}, {"createdAt", Get(log, "created_at")}});
                }
            }
            // The list is stored as an object[] because the dialog reads it back with an object[]
            // cast. When "logs" is absent, the array is empty.
            response["technicianLog"] = technicianLog.ToArray();
            return response;
        }

        /// <summary>
        /// Shared read-only grid setup for the log dialogs. Callers may override the column sizing
        /// afterwards, as two of them do.
        /// </summary>
        private static void ConfigureLogGrid(DataGridView grid)
        {
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Reads the update diagnostic log as time, event and details, newest last line first. A
        /// missing file gives an empty list.
        /// </summary>
        private List<string[]> ReadUpdateDiagnosticEntries()
        {
            var entries = new List<string[]>();
            try
            {
                string path = UpdateDiagnosticLogPath();
                if (!File.Exists(path)) return entries;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Splitting into at most 3 parts keeps separators inside the details. For
                    // example, "t · Download · a · b" becomes "t", "Download", "a · b". Lines with
                    // only one part are skipped.
                    var parts = line.Split(new[]{" · "}, 3, StringSplitOptions.None);
                    if (parts.Length >= 2) entries.Add(new[]{parts[0], parts[1], parts.Length > 2 ? parts[2] : ""});
                }
            }
            catch { }
            // Reversing puts the file's last line at the top. After a read error this gives
            // whatever was collected before it.
            entries.Reverse();
            return entries;
        }

        /// <summary>
        /// Shows the support-side access log for this computer and Windows user, newest entries
        /// first, with a live search filter.
        /// </summary>
        private void OpenSupportConnectionLog()
        {
            using (var dialog = ModernDialog("Zugriffs-Logs", new Size(1050, 650)))
            using (var search = new TextBox())
            using (var grid = new DataGridView())
            {
                dialog.Controls.Add(ModernDialogTitle("Zugriffe auf diesen PC und Windows-Benutzer"));
                string scope = Environment.MachineName + " · " + CurrentSupportUserName();
                dialog.Controls.Add(new Label { Text = scope, Location = new Point(22, 58),
                    Size = new Size(1006, 20), ForeColor = Color.DimGray });
                search.Location = new Point(22, 88); search.Size = new Size(1006, 28);
                search.Font = new Font("Segoe UI", 10F); dialog.Controls.Add(search);
                grid.Location = new Point(22, 128); grid.Size = new Size(1006, 462);
                grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.RowHeadersVisible = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
                grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.FixedSingle;
                grid.Columns.Add("start", "Beginn"); grid.Columns.Add("end", "Ende"); grid.Columns.Add("duration", "Dauer");
                grid.Columns.Add("technician", "Techniker"); grid.Columns.Add("technicianId", "Techniker-ID"); grid.Columns.Add("company", "Firma");
                grid.Columns.Add("computer", "PC-Name"); grid.Columns.Add("user", "Windows-Benutzer"); grid.Columns.Add("status", "Status");
                dialog.Controls.Add(grid);
                var openFolder = ModernSecondaryButton("Logverzeichnis öffnen", 22, 606, 170);
                var close = ModernPrimaryButton("Schließen", 908, 606, 120); close.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(openFolder); dialog.Controls.Add(close); dialog.CancelButton = close;
                var entries = ReadSupportConnectionLog();
                Action refresh = () => {
                    grid.Rows.Clear(); string filter = search.Text;
                    // Walking the list backwards shows the most recent entries first without
                    // changing the list itself.
                    for (int index = entries.Count - 1; index >= 0; index--)
                    {
                        var value = entries[index];
                        string hidden = value.ConnectionId + " " + value.TechnicianId + " " + value.TechnicianName + " " + value.CompanyName + " " + value.ComputerName + " " + value.WindowsUser;
                        if (!WildcardMatch(hidden, filter)) continue;
                        // Active sessions show the time elapsed so far, which is only recomputed
                        // when the filter changes. Negative spans from clock changes are shown as
                        // zero.
                        TimeSpan duration = value.Active ? DateTime.UtcNow - value.StartedUtc : TimeSpan.FromSeconds(value.DurationSeconds);
                        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
                        grid.Rows.Add(value.StartedUtc == DateTime.MinValue ? "–" : value.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                            value.Active || value.EndedUtc == DateTime.MinValue ? "–" : value.EndedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                            FormatSessionDuration(duration), value.TechnicianName, value.TechnicianId, value.CompanyName,
                            value.ComputerName, value.WindowsUser, value.Active ? "Aktiv" : "Beendet");
                    }
                };
                search.TextChanged += (s, e) => refresh();
                openFolder.Click += delegate { try { string folder = Path.GetDirectoryName(SupportConnectionLogPath()); Directory.CreateDirectory(folder); System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch (Exception error) { ShowModernMessage("Logverzeichnis konnte nicht geöffnet werden", error.Message, true); } };
                // The grid is filled once before the modal dialog opens, and afterwards only on
                // search changes.
                refresh(); dialog.ShowDialog(this);
            }
        }
    }
}
