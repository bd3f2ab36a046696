/*
 * Builds and runs the technician's session toolbar on the remote form. It is a docked strip
 * showing the target name, connection state and a clock, plus a row of buttons whose clicks lead
 * to monitor switching, screenshot and video capture, a secure-attention key sequence, a restart
 * action and disconnect. Video recording writes an MJPEG AVI at a fixed frame rate:
 * ToggleVideoRecording opens the writer with the current screen image, AppendVideoFrame adds
 * incoming JPEG frames and fills gaps by repeating the last one, and StopVideoRecording closes it.
 * The writer state is shared between threads under videoRecordingLock. Monitor switching sends a
 * request and waits on a TaskCompletionSource that UpdateMonitorToolbarHint completes.
 * SetTechnicianSessionChrome resizes the window and enables the toolbar as a session starts or
 * ends, and StopTechnicianToolbar resets everything at teardown.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Drawing2D;
using System.Security.Cryptography.Pkcs;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.VisualBasic;
using System.Web.Script.Serialization;

namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Sets up the hidden toolbar once: it lays out a 3×3 grid, configures each button, wires
        /// the click handlers to the session actions, and places the quality overlay on top of the
        /// remote screen control. SetTechnicianSessionChrome makes the toolbar visible later.
        /// </summary>
        void InitializeTechnicianToolbar() {
            technicianToolbar.Dock = DockStyle.Top;
            // The fixed height of 112 leaves room for the grid: 112 minus 8 of vertical padding is
            // 104, and minus the 30 and 24 pixel text rows that leaves 50 for the button row,
            // which fits the 34-pixel buttons and their margins.
            technicianToolbar.Height = 112;
            technicianToolbar.Visible = false;
            technicianToolbar.BackColor = Color.FromArgb(35, 43, 38);
            technicianToolbar.Padding = new Padding(8, 4, 8, 4);
            technicianToolbarLayout.Dock = DockStyle.Fill;
            technicianToolbarLayout.ColumnCount = 3;
            technicianToolbarLayout.RowCount = 3;
            // The side columns for the logo and the clock are fixed and the middle column takes
            // the rest; UpdateTechnicianToolbarResponsiveLayout later changes the two fixed
            // widths.
            technicianToolbarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
            technicianToolbarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            technicianToolbarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            technicianToolbarLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            technicianToolbarLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            technicianToolbarLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            technicianToolbarLogo.Dock = DockStyle.Fill;
            technicianToolbarLogo.SizeMode = PictureBoxSizeMode.Zoom;
            technicianToolbarLogo.BackColor = Color.Transparent;
            technicianToolbarLogo.Image = fullLogo.Image;
            technicianToolbarLogo.Margin = new Padding(0, 0, 12, 0);
            technicianToolbarTarget.Dock = DockStyle.Fill;
            technicianToolbarTarget.TextAlign = ContentAlignment.MiddleLeft;
            technicianToolbarTarget.ForeColor = Color.White;
            technicianToolbarTarget.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            technicianToolbarTarget.Text = "Ziel-PC: wird verbunden …";
            technicianToolbarTarget.AutoEllipsis = true;
            technicianToolbarState.Dock = DockStyle.Fill;
            technicianToolbarState.TextAlign = ContentAlignment.MiddleLeft;
            technicianToolbarState.ForeColor = Color.FromArgb(141, 245, 46);
            technicianToolbarState.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            technicianToolbarState.Text = "● Fernwartung aktiv";
            technicianToolbarState.AutoEllipsis = true;
            technicianToolbarClock.Dock = DockStyle.Fill;
            technicianToolbarClock.TextAlign = ContentAlignment.MiddleRight;
            technicianToolbarClock.ForeColor = Color.White;
            technicianToolbarClock.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
            // The buttons stay on one row instead of wrapping into a second line that the fixed
            // toolbar height could not show.
            technicianToolbarButtons.AutoSize = false;
            technicianToolbarButtons.Dock = DockStyle.Fill;
            technicianToolbarButtons.WrapContents = false;
            technicianToolbarButtons.FlowDirection = FlowDirection.LeftToRight;
            technicianToolbarButtons.BackColor = Color.Transparent;
            technicianToolbarButtons.Padding = new Padding(0);
            // Glyph buttons keep the symbol font from ConfigureTechnicianToolbarButton; buttons
            // with a text label override its width and font right after being configured.
            ConfigureTechnicianToolbarButton(technicianToolbarSettings, "\uE713", "Techniker- und Verbindungseinstellungen öffnen");
            ConfigureTechnicianToolbarButton(technicianToolbarJaldeLiaWeb, "Tickets", "Tickets dieses PCs anzeigen");
            technicianToolbarJaldeLiaWeb.Width = 72;
            technicianToolbarJaldeLiaWeb.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            ConfigureTechnicianToolbarButton(technicianToolbarPublicHash, "#", "Firmen-Public-Hash kopieren");
            InitializeTechnicianViewMenu();
            ConfigureTechnicianToolbarButton(technicianToolbarMonitor, "\uE7F4", "Zielbildschirm wechseln");
            ConfigureTechnicianToolbarButton(technicianToolbarScreenshot, "\uE722", "Screenshot speichern");
            ConfigureTechnicianToolbarButton(technicianToolbarVideo, "\uE714", "Videoaufnahme starten");
            ConfigureTechnicianToolbarButton(technicianToolbarSecureAttention, "Strg+Alt+Entf", "Strg+Alt+Entf an den Ziel-PC senden");
            technicianToolbarSecureAttention.Width = 105;
            technicianToolbarSecureAttention.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            ConfigureTechnicianToolbarButton(technicianToolbarTa, "TA neu starten", "Tankautomatenbetrieb kontrolliert über den lokalen ZalmerexTankstellenService neu starten");
            technicianToolbarTa.Width = 106;
            technicianToolbarTa.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            ConfigureTechnicianToolbarButton(technicianToolbarDisconnect, "\uE71A", "Fernwartungssitzung beenden");
            technicianToolbarDisconnect.ForeColor = Color.FromArgb(235, 95, 95);
            // Buttons appear left to right in the order they are added to the flow panel.
            technicianToolbarButtons.Controls.Add(technicianToolbarQuickQuality);
            technicianToolbarButtons.Controls.Add(technicianToolbarView);
            technicianToolbarButtons.Controls.Add(technicianToolbarSettings);
            technicianToolbarButtons.Controls.Add(technicianToolbarJaldeLiaWeb);
            technicianToolbarButtons.Controls.Add(technicianToolbarPublicHash);
            technicianToolbarButtons.Controls.Add(technicianToolbarMonitor);
            technicianToolbarButtons.Controls.Add(technicianToolbarScreenshot);
            technicianToolbarButtons.Controls.Add(technicianToolbarVideo);
            technicianToolbarButtons.Controls.Add(technicianToolbarSecureAttention);
            technicianToolbarButtons.Controls.Add(technicianToolbarTa);
            technicianToolbarButtons.Controls.Add(technicianToolbarDisconnect);
            // The logo (column 0) and the clock (column 2) span rows 0–1. The target and state
            // labels stack in the middle column. The button row fills row 2 across all three
            // columns.
            technicianToolbarLayout.Controls.Add(technicianToolbarLogo, 0, 0);
            technicianToolbarLayout.Controls.Add(technicianToolbarTarget, 1, 0);
            technicianToolbarLayout.Controls.Add(technicianToolbarState, 1, 1);
            technicianToolbarLayout.Controls.Add(technicianToolbarClock, 2, 0);
            technicianToolbarLayout.SetRowSpan(technicianToolbarLogo, 2);
            technicianToolbarLayout.SetRowSpan(technicianToolbarClock, 2);
            technicianToolbarLayout.Controls.Add(technicianToolbarButtons, 0, 2);
            technicianToolbarLayout.SetColumnSpan(technicianToolbarButtons, 3);
            technicianToolbar.Controls.Add(technicianToolbarLayout);
            Controls.Add(technicianToolbar);
            // With Dock Top, WinForms docks the control at the back of the z-order first, so this
            // keeps the toolbar on the top edge ahead of other docked controls.
            technicianToolbar.SendToBack();
            technicianToolbarSettings.Click += delegate { OpenTechnicianConnectionSettings(); };
            // The ticket view gets the session id trimmed and upper-cased, the same normalization
            // used everywhere in this code for comparisons with technicianLogClientId.
            technicianToolbarJaldeLiaWeb.Click += async delegate { await ShowJaldeLiaDeviceTickets(session.Text.Trim().ToUpperInvariant(), activeJaldeLiaTicketId); };
            technicianToolbarPublicHash.Click += delegate {
                // When no company hash is set yet, the settings dialog is opened first. The hash
                // is checked again afterwards, so copying happens only if the settings produced a
                // value.
                if (string.IsNullOrWhiteSpace(technicianCompanyHash)) OpenJaldeLiaApiSettings();
                if (!string.IsNullOrWhiteSpace(technicianCompanyHash)) CopyValue(technicianCompanyHash, "Firmen-Public-Hash");
            };
            technicianToolbarMonitor.Click += async delegate { await SelectNextRemoteMonitor(); };
            technicianToolbarScreenshot.Click += async delegate { await SaveTechnicianScreenshot(); };
            technicianToolbarVideo.Click += async delegate { await ToggleVideoRecording(); };
            technicianToolbarSecureAttention.Click += async delegate { await SendSupporterSecureAttention(); };
            technicianToolbarTa.Click += async delegate { await HandleTechnicianRestartTaAsync(); };
            technicianToolbarDisconnect.Click += delegate { StopSession("Fernwartungssitzung wurde beendet."); };
            technicianQualityOverlay.AutoSize = true;
            technicianQualityOverlay.Text = "REDUZIERTE QUALITÄT";
            technicianQualityOverlay.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            technicianQualityOverlay.ForeColor = Color.White;
            technicianQualityOverlay.BackColor = Color.FromArgb(205, 45, 45);
            technicianQualityOverlay.Padding = new Padding(9, 6, 9, 6);
            technicianQualityOverlay.Location = new Point(12, 12);
            technicianQualityOverlay.Visible = false;
            // The overlay is a child of the screen control, so it is drawn over the remote image
            // at its top-left corner.
            screen.Controls.Add(technicianQualityOverlay);
            technicianQualityOverlayTimer.Interval = 6500;
            // The timer is one-shot: the first tick stops it and hides the overlay.
            technicianQualityOverlayTimer.Tick += delegate { technicianQualityOverlayTimer.Stop(); technicianQualityOverlay.Visible = false; };
        }
        /// <summary>
        /// Narrow windows (below 930 px) get smaller side columns, 190/175 instead of 230/190, so
        /// more width is left for the buttons. A height that has drifted from 112 is forced back.
        /// </summary>
        void UpdateTechnicianToolbarResponsiveLayout(int availableWidth) {
            if (technicianToolbar.Height != 112) {
                technicianToolbar.Height = 112;
            }
            technicianToolbarLayout.ColumnStyles[0].Width = availableWidth < 930 ? 190 : 230;
            technicianToolbarLayout.ColumnStyles[2].Width = availableWidth < 930 ? 175 : 190;
            technicianToolbarButtons.WrapContents = false;
            technicianToolbarButtons.PerformLayout();
        }
        /// <summary>
        /// Shows the reduced-quality badge with the given quality name on the technician side only.
        /// Calling it again while it is visible updates the text and restarts the hide countdown.
        /// </summary>
        void ShowTechnicianQualityOverlay(string quality) {
            if (supportMode || technicianQualityOverlay.IsDisposed) {
                return;
            }
            technicianQualityOverlay.Text = "REDUZIERTE QUALITÄT · " + quality;
            technicianQualityOverlay.Visible = true;
            technicianQualityOverlay.BringToFront();
            // Stop then Start resets the 6500 ms interval, so each new report gets the full
            // display time.
            technicianQualityOverlayTimer.Stop();
            technicianQualityOverlayTimer.Start();
        }
        /// <summary>
        /// Acts as a toggle: if a writer is open, it stops and saves the recording. Otherwise it
        /// starts a new recording, but only when this technician's session is logged and connected.
        /// </summary>
        async Task ToggleVideoRecording() {
            if (supportMode) {
                return;
            }
            // Stopping path: StopVideoRecording returns an empty string when finishing the file
            // failed, which selects the error message instead of the saved-file dialog.
            if (videoRecordingWriter != null) {
                string savedPath = StopVideoRecording(true);
                if (String.IsNullOrWhiteSpace(savedPath)) {
                    ShowModernMessage("Videoaufnahme", "Die Videoaufnahme wurde beendet, konnte aber nicht vollständig gespeichert werden.", true);
                } else if (!IsDisposed) {
                    ShowTimedFileSavedDialog(
                        "Videoaufnahme gespeichert",
                        savedPath,
                        "Die Aufnahme wurde als AVI gespeichert:\r\n\r\n" + savedPath,
                        false,
                        7000,
                        480,
                        190);
                }
                return;
            }
            bool canStart = false;
            string sessionId = session.Text.Trim().ToUpperInvariant();
            // The session check reads technicianLogActive, technicianLogClientId and connected
            // together under controlSendLock, so they are seen as one consistent state.
            lock (controlSendLock) {
                if (technicianLogActive && sessionId == technicianLogClientId && connected) {
                    canStart = true;
                }
            }
            if (!canStart) {
                ShowModernMessage("Videoaufnahme", "Die Videoaufnahme kann erst gestartet werden, nachdem die Fernwartung verbunden ist.", true);
                return;
            }
            string recordingsFolder = "";
            string fileName = "";
            string filePath = "";
            MjpegAviWriter writer = null;
            try {
                recordingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "JaldeLia");
                if (!Directory.Exists(recordingsFolder)) {
                    Directory.CreateDirectory(recordingsFolder);
                }
                fileName = RecordingFileBaseName() + ".avi";
                filePath = Path.Combine(recordingsFolder, fileName);
                // The screen image belongs to the display and is replaced by the next frame, so
                // the first frame is cloned or taken as encoded bytes here, before any await.
                RemoteScreenPayload payload = ReadRemoteScreenPayload();
                if (payload == null || payload.ScreenWidth <= 0 || payload.ScreenHeight <= 0) {
                    throw new InvalidOperationException("Das aktuelle Fernwartungsbild ist noch nicht verfügbar.");
                }
                // Frame rate is 1000 divided by the capture interval at index 4, using integer
                // division. For example, an interval of 200 ms gives 5 fps, and 300 ms gives 3
                // fps.
                writer = new MjpegAviWriter(filePath, payload.ScreenWidth, payload.ScreenHeight, 1000 / AdaptiveCaptureIntervals[4]);
                byte[] firstJpeg;
                if (payload.IsEncodedFrame) {
                    firstJpeg = payload.EncodedPayload;
                } else {
                    // A raw image is cloned, set to 96 dpi and encoded as JPEG at quality 72 to
                    // become the first frame.
                    using (Bitmap initialSnapshot = (Bitmap)payload.Image.Clone()) {
                        initialSnapshot.SetResolution(96, 96);
                        using (MemoryStream jpeg = new MemoryStream()) { SaveJpeg(initialSnapshot, jpeg, 72L); firstJpeg = jpeg.ToArray(); }
                    }
                }
                writer.AddFrame(firstJpeg);
                // The writer and its bookkeeping are published together under the lock, because
                // AppendVideoFrame reads them from the frame-receiving path.
                lock (videoRecordingLock) {
                    videoRecordingWriter = writer;
                    videoRecordingPath = filePath;
                    videoStopQueued = false;
                    videoRecordingClock = System.Diagnostics.Stopwatch.StartNew();
                    // The count starts at 1 because the first frame was written above. The
                    // stopwatch starts at the same moment, so FillVideoRecordingUntilNow measures
                    // due frames from here.
                    videoRecordingFrames = 1;
                    videoRecordingLastFrame = firstJpeg;
                }
                technicianToolbarVideo.BackColor = Color.FromArgb(166, 34, 34);
                technicianToolbarHints.SetToolTip(technicianToolbarVideo, "Videoaufnahme beenden und speichern");
                // Monitor switching and the quality preset stay disabled while the writer, which
                // was sized from the first frame, is open; StopVideoRecording re-enables them.
                technicianToolbarMonitor.Enabled = false;
                qualityPreset.Enabled = false;
                status.Text = "Videoaufnahme läuft …";
                MarkTechnicianVideoRecording();
                await SendJson(new Dictionary<string, object> { { "type", "video-recording-start" } });
            } catch (Exception ex) {
                // On any failure the partly written file is completed and closed, and errors
                // during completion are ignored.
                try { if (writer != null) writer.Complete(); } catch { }
                lock (videoRecordingLock) {
                    // The shared fields are cleared only if they still refer to this attempt's
                    // writer, so a failure here never clears some other recording.
                    if (videoRecordingWriter == writer) {
                        videoRecordingWriter = null;
                        videoRecordingPath = "";
                        videoStopQueued = false;
                    }
                }
                ShowModernMessage("Videoaufnahme", "Die Videoaufnahme konnte nicht gestartet werden:\r\n\r\n" + ex.Message, true);
            }
        }
        /// <summary>
        /// Adds one incoming JPEG frame to the open recording. When the frame would push the file
        /// past MaxVideoRecordingBytes, or writing fails, it queues one stop onto the UI thread
        /// instead.
        /// </summary>
        void AppendVideoFrame(byte[] jpegFrame) {
            // Null input and anything under 4 bytes are ignored.
            if (jpegFrame == null || jpegFrame.Length < 4) {
                return;
            }
            bool requestStop = false;
            lock (videoRecordingLock) {
                if (videoRecordingWriter == null) {
                    return;
                }
                // Before the new frame is added, repeats of the previous frame are written for any
                // time that passed without a change, so the new frame lands at its real position
                // in time.
                FillVideoRecordingUntilNow();
                // Each frame is counted as its JPEG length plus a fixed 24 bytes. The frame is
                // refused if this total would pass the limit.
                long projectedSize = videoRecordingWriter.BytesWritten + jpegFrame.Length + 24L;
                if (projectedSize > MaxVideoRecordingBytes) {
                    requestStop = true;
                } else {
                    try {
                        videoRecordingWriter.AddFrame(jpegFrame);
                        videoRecordingFrames++;
                        videoRecordingLastFrame = jpegFrame;
                    } catch {
                        requestStop = true;
                    }
                }
            }
            // videoStopQueued keeps later frames from queuing more stops while the first one waits
            // on the UI thread. BeginInvoke is used because this method can run off the UI thread.
            if (requestStop && !videoStopQueued) {
                videoStopQueued = true;
                Action stopOnUi = delegate { HandleVideoRecordingSizeLimit(); };
                BeginInvoke(stopOnUi);
            }
        }
        /// <summary>
        /// Closes the writer, clears the shared state, and returns the file path, or an empty
        /// string when completing the file threw. With updateUi false the toolbar controls are left
        /// untouched, which teardown uses.
        /// </summary>
        string StopVideoRecording(bool updateUi) {
            string filePath;
            bool saved = true;
            lock (videoRecordingLock) {
                filePath = videoRecordingPath;
                if (videoRecordingWriter != null) {
                    // Trailing repeats are written before Complete, so the file's length covers
                    // the time up to the stop.
                    try { FillVideoRecordingUntilNow(); videoRecordingWriter.Complete(); } catch { saved = false; }
                }
                videoRecordingWriter = null;
                videoRecordingPath = "";
                videoStopQueued = false;
            }
            // The remote side is told about the stop only if a recording was actually active (its
            // path was set) and this instance is not the host.
            if (!String.IsNullOrWhiteSpace(filePath) && !isHost) SendJson(new Dictionary<string, object> { { "type", "video-recording-stop" } });
            if (updateUi) {
                technicianToolbarVideo.BackColor = Color.FromArgb(48, 59, 52);
                technicianToolbarHints.SetToolTip(technicianToolbarVideo, "Videoaufnahme starten");
                technicianToolbarMonitor.Enabled = connected;
                qualityPreset.Enabled = true;
                status.Text = "Videoaufnahme beendet";
            }
            return saved ? filePath : "";
        }
        // Die AVI hat eine feste Bildrate, Delta-Bilder kommen aber nur bei Änderungen: bis jetzt wird das letzte Bild
        // wiederholt, damit die Aufnahme so lange läuft wie die Sitzung. Der Aufrufer hält videoRecordingLock.
        System.Diagnostics.Stopwatch videoRecordingClock;
        /// <summary>
        /// Frames written so far, real and repeated, which is compared with the number due from the
        /// stopwatch.
        /// </summary>
        int videoRecordingFrames;
        /// <summary>
        /// JPEG bytes of the latest real frame, reused to fill gaps.
        /// </summary>
        byte[] videoRecordingLastFrame;
        /// <summary>
        /// Due frames are elapsed milliseconds times fps divided by 1000. For example, at 5 fps
        /// with 3000 ms elapsed and 12 frames written, 15 are due, so the last frame is written 3
        /// more times.
        /// </summary>
        void FillVideoRecordingUntilNow() {
            long due = videoRecordingClock.ElapsedMilliseconds * (1000 / AdaptiveCaptureIntervals[4]) / 1000;
            // Filling also stops once another repeat would pass MaxVideoRecordingBytes, so padding
            // alone never goes over the limit.
            while (videoRecordingFrames < due && videoRecordingWriter.BytesWritten + videoRecordingLastFrame.Length + 24L <= MaxVideoRecordingBytes) {
                videoRecordingWriter.AddFrame(videoRecordingLastFrame);
                videoRecordingFrames++;
            }
        }
        /// <summary>
        /// Runs on the UI thread after AppendVideoFrame hits the size limit. It does nothing if the
        /// recording was already stopped in the meantime or the form is gone.
        /// </summary>
        void HandleVideoRecordingSizeLimit() {
            if (videoRecordingWriter == null || IsDisposed) {
                return;
            }
            string savedPath = StopVideoRecording(true);
            status.Text = "Videoaufnahme beendet · maximale Dateigröße erreicht";
            if (String.IsNullOrWhiteSpace(savedPath)) {
                ShowModernMessage("Videoaufnahme", "Die Videoaufnahme wurde beendet, konnte aber nicht vollständig gespeichert werden.", true);
                return;
            }
            // The message shows the limit in whole megabytes through integer division. For
            // example, a 524,288,000-byte limit shows as 500 MB.
            ShowTimedFileSavedDialog(
                "Videoaufnahme beendet",
                savedPath,
                "Die Aufnahme hat die maximale Größe von " + (MaxVideoRecordingBytes / (1024L * 1024L)) + " MB erreicht und wurde als AVI gespeichert:\r\n\r\n" + savedPath,
                false,
                7000,
                480,
                190);
        }
        /// <summary>
        /// Shows a non-modal confirmation that closes itself. Its button to open the folder is
        /// enabled only when a path is given, and the dialog is centered on the current dialog
        /// owner if there is one.
        /// </summary>
        void ShowTimedFileSavedDialog(string title, string path, string text, bool error, int timeoutMs, int width, int height) {
            if (IsDisposed) {
                return;
            }
            Form dialog = ModernDialog(title, new Size(width, height));
            Label icon = new Label { Text = error ? "!" : "✓", Location = new Point(22, 18), Size = new Size(34, 34), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 14F, FontStyle.Bold), BackColor = error ? Color.FromArgb(255, 232, 233) : Color.FromArgb(231, 249, 220), ForeColor = error ? ModernRed : Color.FromArgb(46, 140, 44) };
            Label message = new Label { Text = text, Location = new Point(68, 18), Size = new Size(width - 90, height - 70), Font = new Font("Segoe UI", 9F), ForeColor = ModernDark, AutoEllipsis = true };
            Button open = ModernSecondaryButton("Ordner öffnen", width - 240, height - 44, 120);
            Button close = ModernPrimaryButton("Schließen", width - 110, height - 45, 90);
            open.Enabled = !String.IsNullOrWhiteSpace(path);
            open.Click += delegate {
                // explorer.exe with /select opens the containing folder with the file highlighted.
                // If this fails, the error is logged and shown, and the dialog still closes.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch (Exception ex) { Log("Ordner konnte nicht geöffnet werden: " + ex.Message); ShowModernMessage("Ordner konnte nicht geöffnet werden", ex.Message, true); }
                dialog.Close();
            };
            close.Click += delegate { dialog.Close(); };
            dialog.Controls.Add(icon); dialog.Controls.Add(message); dialog.Controls.Add(open); dialog.Controls.Add(close);
            dialog.AcceptButton = close; dialog.CancelButton = close;
            // The auto-close delay is never below one second; a timeout of 500 becomes 1000.
            System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer { Interval = Math.Max(1000, timeoutMs) };
            closeTimer.Tick += delegate { closeTimer.Stop(); if (!dialog.IsDisposed) dialog.Close(); };
            // Closing the dialog in any way (timer, button, Escape) stops and disposes the timer
            // and disposes the dialog.
            dialog.FormClosed += delegate { closeTimer.Stop(); closeTimer.Dispose(); dialog.Dispose(); };
            Form owner = ModernDialogOwner() as Form;
            if (owner != null && !owner.IsDisposed) {
                dialog.StartPosition = FormStartPosition.Manual;
                // Math.Max(0, …) keeps the dialog from moving left of or above the owner when it
                // is larger than the owner.
                dialog.Location = new Point(owner.Left + Math.Max(0, (owner.Width - dialog.Width) / 2), owner.Top + Math.Max(0, (owner.Height - dialog.Height) / 2));
                dialog.Show(owner);
            } else {
                dialog.Show();
            }
            closeTimer.Start();
        }
        /// <summary>
        /// Cycles to the next remote monitor and waits for the target to confirm it. If that fails,
        /// it tries to switch back to the previous monitor.
        /// </summary>
        async Task SelectNextRemoteMonitor() {
            if (supportMode || !connected) {
                return;
            }
            string sessionId = session.Text.Trim().ToUpperInvariant();
            int previousMonitor = selectedMonitorIndex;
            int availableMonitors = Math.Max(1, remoteMonitorCount);
            // The index wraps around: with 3 monitors and monitor 2 selected, (2 + 1) % 3 gives 0.
            // An unknown count of 0 is treated as 1, which always gives 0.
            int nextMonitor = availableMonitors <= 1 ? 0 : (previousMonitor + 1) % availableMonitors;
            // The button is disabled while a switch is in flight, so a second click cannot start
            // an overlapping request.
            technicianToolbarMonitor.Enabled = false;
            status.Text = "Wechsle zum Bildschirm " + (nextMonitor + 1) + " …";
            try {
                RemoteScreenPayload payload = await RequestRemoteMonitor(sessionId, nextMonitor);
                if (payload == null) {
                    payload = await RequestFreshRemoteScreen(sessionId);
                }
                // The switch is accepted only if the reply is marked as a monitor response and
                // names exactly the requested index.
                if (payload == null || !payload.IsMonitorResponse || payload.MonitorIndex != nextMonitor) {
                    throw new InvalidOperationException("Der Zielbildschirm konnte nicht geändert werden.");
                }
                selectedMonitorIndex = payload.MonitorIndex;
                // The count is raised to at least index + 1. For example, a reported count of 1
                // with index 1 becomes 2.
                remoteMonitorCount = Math.Max(payload.MonitorCount, payload.MonitorIndex + 1);
                // A confirmation without an image asks for a delta key frame instead, so the
                // display refreshes from a full frame of the new monitor.
                if (payload.Image != null) {
                    QueueLatestDecodedFrame(new Bitmap(payload.Image));
                } else {
                    RequestDeltaKeyFrame();
                }
                UpdateMonitorToolbarHint();
                status.Text = "Bildschirm " + (selectedMonitorIndex + 1) + " von " + availableMonitors + " wird angezeigt";
            } catch (Exception ex) {
                Log("Monitorwechsel fehlgeschlagen: " + ex);
                // It switches back only if the selected index had already changed away from the
                // one before the attempt and a session id exists. A failure during that rollback
                // is only logged.
                if (selectedMonitorIndex != previousMonitor && previousMonitor >= 0 && sessionId.Length > 0) {
                    try {
                        await RequestRemoteMonitor(sessionId, previousMonitor);
                    } catch (Exception rollbackEx) {
                        Log("Monitorwechsel-Zurückschaltung fehlgeschlagen: " + rollbackEx);
                    }
                }
                status.Text = "Zielbildschirm weiterhin: " + (selectedMonitorIndex + 1) + " von " + availableMonitors;
            } finally {
                // Re-enabling depends on connected, so the button stays off if the connection
                // dropped during the switch.
                technicianToolbarMonitor.Enabled = connected;
            }
        }
        /// <summary>
        /// Refreshes the monitor tooltip and also completes any pending monitor request.
        /// TrySetResult makes repeated calls harmless.
        /// </summary>
        void UpdateMonitorToolbarHint() {
            technicianToolbarHints.SetToolTip(technicianToolbarMonitor, "Zielbildschirm wechseln · aktuell " + (selectedMonitorIndex + 1) + " von " + Math.Max(1, remoteMonitorCount));
            TaskCompletionSource<bool> response = remoteMonitorResponse;
            if (response != null) {
                response.TrySetResult(true);
            }
        }
        // Wartet auf die Antwort "monitor-list" des Ziel-PCs, die UpdateMonitorToolbarHint meldet.
        TaskCompletionSource<bool> remoteMonitorResponse;
        /// <summary>
        /// Sends a monitor-select request and waits up to 5 seconds for the reply signalled through
        /// remoteMonitorResponse. It returns null on a timeout or when this is not the connected
        /// technician's own session.
        /// </summary>
        async Task<RemoteScreenPayload> RequestRemoteMonitor(string sessionId, int monitorIndex) {
            if (supportMode || isHost || !connected || sessionId != technicianLogClientId) {
                return null;
            }
            // A fresh completion source per request; the field is the only link through which
            // UpdateMonitorToolbarHint can release this wait.
            TaskCompletionSource<bool> response = new TaskCompletionSource<bool>();
            remoteMonitorResponse = response;
            try {
                await SendJson(new Dictionary<string, object> { { "type", "monitor-select" }, { "index", monitorIndex } });
                if (await Task.WhenAny(response.Task, Task.Delay(5000)) != response.Task) {
                    return null;
                }
            } finally {
                // The field is cleared only if no newer request has replaced it in the meantime.
                if (remoteMonitorResponse == response) {
                    remoteMonitorResponse = null;
                }
            }
            // The result is built from selectedMonitorIndex and remoteMonitorCount as they stand
            // after the reply, not from the requested index.
            return new RemoteScreenPayload { IsMonitorResponse = true, MonitorIndex = selectedMonitorIndex, MonitorCount = remoteMonitorCount };
        }
        // Das aktuell angezeigte Fernwartungsbild; gilt nur bis zum nächsten Bild und wird deshalb vom Aufrufer sofort kopiert.
        RemoteScreenPayload ReadRemoteScreenPayload() {
            // Returns null when the screen control is disposed or has no image yet.
            Image current = screen.IsDisposed ? null : screen.Image;
            if (current == null) {
                return null;
            }
            return new RemoteScreenPayload { Image = current, ScreenWidth = current.Width, ScreenHeight = current.Height, MonitorIndex = selectedMonitorIndex, MonitorCount = remoteMonitorCount };
        }
        /// <summary>
        /// Asks the target to resend its screen and polls every 100 ms for up to 5 seconds until
        /// the displayed image is a different object than before.
        /// </summary>
        async Task<RemoteScreenPayload> RequestFreshRemoteScreen(string sessionId) {
            if (supportMode || isHost || !connected || sessionId != technicianLogClientId) {
                return null;
            }
            Image previous = screen.Image;
            await SendJson(new Dictionary<string, object> { { "type", "refresh-screen" } });
            DateTime until = DateTime.UtcNow.AddSeconds(5);
            while (connected && DateTime.UtcNow < until && !screen.IsDisposed) {
                // A new frame is detected by object identity, not by content, because each
                // received frame replaces the Image reference.
                if (screen.Image != null && !ReferenceEquals(screen.Image, previous)) {
                    break;
                }
                await Task.Delay(100);
            }
            // After a timeout, the current image is still returned while connected, which may be
            // the unchanged one.
            return connected ? ReadRemoteScreenPayload() : null;
        }
        /// <summary>
        /// Saves the displayed remote image as a 96-dpi PNG. The automatic variant goes to a
        /// separate subfolder and is reported as automatic to the marking step, the upload queue
        /// and the remote side.
        /// </summary>
        async Task SaveTechnicianScreenshot(bool automatic = false) {
            if (supportMode) {
                return;
            }
            string sessionId = session.Text.Trim().ToUpperInvariant();
            bool canOperateRemoteSession = false;
            lock (controlSendLock) {
                if (technicianLogActive && sessionId == technicianLogClientId && connected) {
                    canOperateRemoteSession = true;
                }
            }
            if (!canOperateRemoteSession) {
                ShowModernMessage("Screenshot", "Es ist keine gültige Fernwartungssitzung aktiv.", true);
                return;
            }
            // The button stays disabled until the finally block, so the screenshot cannot be
            // started twice at once.
            technicianToolbarScreenshot.Enabled = false;
            try {
                status.Text = "Screenshot wird gespeichert …";
                // The image already shown is preferred; a refresh round-trip to the target is used
                // only when nothing is displayed yet.
                RemoteScreenPayload payload = ReadRemoteScreenPayload();
                if (payload == null) {
                    payload = await RequestFreshRemoteScreen(sessionId);
                }
                if (payload == null || payload.ScreenWidth <= 0 || payload.ScreenHeight <= 0) {
                    throw new InvalidOperationException("Der Screenshot konnte vom Ziel-PC nicht abgerufen werden.");
                }
                // For a manual screenshot the last path part is empty, and Path.Combine then
                // yields just the base folder.
                string recordingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "JaldeLia", automatic ? "Startfotos" : "");
                if (!Directory.Exists(recordingsFolder)) {
                    Directory.CreateDirectory(recordingsFolder);
                }
                string fileName = RecordingFileBaseName() + ".png";
                string filePath = Path.Combine(recordingsFolder, fileName);
                Bitmap screenshot;
                // The displayed image is cloned because the display may replace and dispose it; an
                // encoded payload is decoded into a new bitmap instead.
                if (payload.Image != null) {
                    screenshot = (Bitmap)payload.Image.Clone();
                } else if (payload.IsEncodedFrame) {
                    screenshot = new Bitmap(new MemoryStream(payload.EncodedPayload), false);
                } else {
                    throw new InvalidOperationException("Der Screenshot enthielt kein Bild.");
                }
                using (screenshot) {
                    // SetResolution changes only the stored dpi value, not the pixel size.
                    screenshot.SetResolution(96, 96);
                    screenshot.Save(filePath, ImageFormat.Png);
                }
                status.Text = "Screenshot gespeichert";
                MarkTechnicianScreenshot(automatic);
                QueueJaldeLiaScreenshot(filePath, automatic);
                await SendJson(new Dictionary<string, object> { { "type", "screenshot-notice" }, { "automatic", automatic } });
                ShowTimedFileSavedDialog(
                    "Screenshot gespeichert",
                    filePath,
                    "Der Screenshot wurde im 96-dpi-Bildformat gespeichert:\r\n\r\n" + filePath,
                    false,
                    7000,
                    480,
                    190);
            } catch (Exception ex) {
                Log("Screenshot konnte nicht gespeichert werden: " + ex);
                status.Text = "Screenshot konnte nicht gespeichert werden";
                ShowModernMessage("Screenshot", "Der Screenshot konnte nicht auf dem Techniker-PC gespeichert werden:\r\n\r\n" + ex.Message, true);
            } finally {
                // While still connected, the status line returns to the connection text after any
                // outcome.
                if (connected) {
                    status.Text = "Verbindung hergestellt, Vollbild wird geprüft";
                }
                technicianToolbarScreenshot.Enabled = true;
            }
        }
        /// <summary>
        /// Takes the one pending start screenshot, if any. Calls from other threads are moved onto
        /// the UI thread first.
        /// </summary>
        async void MaybeSaveAutomaticStartScreenshot() {
            if (supportMode || technicianToolbarScreenshot.IsDisposed) {
                return;
            }
            // async void runs detached, so a failure to schedule the call (for example while the
            // form's handle is gone) is logged instead of thrown.
            if (technicianToolbarScreenshot.InvokeRequired) {
                try {
                    BeginInvoke((Action)delegate { MaybeSaveAutomaticStartScreenshot(); });
                } catch (InvalidOperationException ex) {
                    Log("Automatischer Startbildschirm konnte nicht eingeplant werden: " + ex.Message);
                }
                return;
            }
            // Nothing happens while the toolbar is hidden or a screenshot is already running, and
            // the pending flag stays set for a later call.
            if (!technicianToolbar.Visible || !technicianToolbarScreenshot.Enabled) {
                return;
            }
            if (!automaticStartScreenshotPending || automaticStartScreenshotSaving) {
                return;
            }
            // The pending flag is cleared before the await, so a call arriving during the save
            // cannot start a second automatic screenshot.
            automaticStartScreenshotPending = false;
            automaticStartScreenshotSaving = true;
            try {
                await SaveTechnicianScreenshot(true);
            } finally {
                automaticStartScreenshotSaving = false;
            }
        }
        /// <summary>
        /// Builds a file name from the computer name, the session id and the local time to the
        /// millisecond, so two saves within the same second still get different names.
        /// </summary>
        string RecordingFileBaseName() {
            string deviceId = session.Text.Trim().ToUpperInvariant();
            string computerName = "";
            // The computer name is looked up in order: the dedicated or found target's
            // ComputerName, then the pending known device, then the target's Name, and finally the
            // fixed text "PC".
            AvailableTarget target = dedicatedTechnicianTarget ?? FindAvailableTarget(deviceId);
            if (target != null) {
                computerName = target.ComputerName;
            }
            if (string.IsNullOrWhiteSpace(computerName) && pendingKnownDevice != null) {
                computerName = pendingKnownDevice.ComputerName;
            }
            if (string.IsNullOrWhiteSpace(computerName) && target != null) {
                computerName = target.Name;
            }
            if (string.IsNullOrWhiteSpace(computerName)) {
                computerName = "PC";
            }
            return SafeRecordingFilePart(computerName) + "-" + SafeRecordingFilePart(deviceId) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        }
        /// <summary>
        /// Turns any value into a safe file-name part: each invalid file-name character becomes
        /// '-', outer spaces, dots and dashes are trimmed, and the result is cut to 80 characters.
        /// For example, "A:B." becomes "A-B", and an empty result becomes "Unbekannt".
        /// </summary>
        static string SafeRecordingFilePart(string value) {
            string text = (value ?? "").Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) {
                text = text.Replace(invalid, '-');
            }
            text = text.Trim(' ', '.', '-');
            if (text.Length > 80) {
                text = text.Substring(0, 80);
            }
            return string.IsNullOrWhiteSpace(text) ? "Unbekannt" : text;
        }
        /// <summary>
        /// On the support side, shows a short activity message and then restores the ready status,
        /// unless a newer message has arrived or the connection has ended.
        /// </summary>
        async void ShowSupportActivity(string message) {
            if (!supportMode || !connected) { return; }
            if (fullLogo.InvokeRequired) { try { BeginInvoke((Action)delegate { ShowSupportActivity(message); }); } catch (InvalidOperationException ex) { Log("Support-Statusanzeige konnte nicht eingeplant werden: " + ex.Message); } return; }
            // Each call takes a new token; only the call holding the latest token may restore the
            // status afterwards.
            supportActivityToken++;
            int currentToken = supportActivityToken;
            status.Text = message;
            int elapsed = 0;
            // The loop waits in 150 ms steps until elapsed reaches 2600. After 17 steps elapsed is
            // 2550, so an 18th step runs and the message shows for about 2.7 seconds.
            while (elapsed < 2600 && currentToken == supportActivityToken && connected && !IsDisposed) {
                await Task.Delay(150);
                if (fullLogo.IsDisposed || IsDisposed || !connected) { return; }
                elapsed += 150;
            }
            if (currentToken == supportActivityToken && connected && !fullLogo.IsDisposed && !IsDisposed) {
                status.Text = GetSupportReadyStatusTextWithLocalSource();
            }
        }
        int supportActivityToken;
        /// <summary>
        /// Uses the session state label, or a default text when it is empty, and appends which
        /// service context this agent runs in when it is a service agent.
        /// </summary>
        string GetSupportReadyStatusTextWithLocalSource() {
            string ready = String.IsNullOrWhiteSpace(modernSupportSessionState.Text) ? "Bereit · wartet auf Techniker" : modernSupportSessionState.Text;
            if (serviceSystemAgent) {
                return ready + " · JALDELIA Dienst (Anmeldebildschirm)";
            }
            if (serviceUserAgent) {
                return ready + " · JALDELIA Dienst (Benutzersitzung " + serviceSessionUser + ")";
            }
            return ready;
        }
        void Log(string message) {
            // Appends one line to Diagnose.log in the connection log's folder. Any failure is
            // swallowed, so logging never throws into its callers.
            try {
                string path = Path.Combine(Path.GetDirectoryName(TechnicianConnectionLogPath()), "Diagnose.log");
                lock (connectionLogSync) {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Line breaks in the message are replaced by spaces so each entry stays on one
                    // line. The file is UTF-8 without a byte-order mark, and writes are serialized
                    // on connectionLogSync.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " · " + (supportMode ? "Support" : "Techniker") + " · " + (message ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, new System.Text.UTF8Encoding(false));
                }
            } catch { }
        }
        /// <summary>
        /// Gives a button the shared toolbar look: 39×34 flat, dark, with a symbol font and a
        /// tooltip. TabStop is off, so the Tab key skips toolbar buttons.
        /// </summary>
        void ConfigureTechnicianToolbarButton(Button button, string symbol, string hint) {
            button.Text = symbol;
            button.Width = 39; button.Height = 34; button.Margin = new Padding(3, 1, 3, 1);
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(76, 92, 81);
            button.BackColor = Color.FromArgb(48, 59, 52); button.ForeColor = Color.White;
            button.Font = new Font("Segoe MDL2 Assets", 12F); button.TabStop = false;
            technicianToolbarHints.SetToolTip(button, hint);
        }
        /// <summary>
        /// Switches between the large session window and the compact window and sets whether each
        /// toolbar button is enabled. It has no effect in support mode.
        /// </summary>
        void SetTechnicianSessionChrome(bool active, bool connecting) {
            if (supportMode) { return; }
            bool useDedicatedSessionWindow = active || connecting;
            // The window expands only on the transition into a session; technicianWindowExpanded
            // keeps repeated calls from resizing it again.
            if (useDedicatedSessionWindow && !technicianWindowExpanded) {
                WindowState = FormWindowState.Normal;
                MinimumSize = new Size(820, 620);
                Size = technicianSessionSize;
                if (technicianSessionWindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Maximized; }
                screen.Visible = true;
                technicianWindowExpanded = true;
            } else if (!useDedicatedSessionWindow) {
                // On leaving a session, the maximized state and the normal size are remembered.
                // RestoreBounds is used when maximized so the stored size is the un-maximized one.
                if (technicianWindowExpanded) {
                    technicianSessionWindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
                    Size rememberedSize = WindowState == FormWindowState.Maximized ? RestoreBounds.Size : Size;
                    // A size is remembered only if it meets the 820×620 session minimum; smaller
                    // sizes keep the previous value.
                    if (rememberedSize.Width >= 820 && rememberedSize.Height >= 620) { technicianSessionSize = rememberedSize; }
                }
                // The window is restored to normal before resizing, because setting Size has no
                // visible effect on a maximized window.
                WindowState = FormWindowState.Normal;
                ClearTechnicianScreen();
                screen.Visible = false;
                MinimumSize = new Size(900, 600);
                Size = technicianCompactSize;
                technicianWindowExpanded = false;
            }
            // The toolbar and the banner panel swap places: exactly one of them is visible.
            technicianToolbar.Visible = active; bannerPanel.Visible = !active;
            // SendToBack repeats the docking order from InitializeTechnicianToolbar so the newly
            // shown toolbar takes the top edge, followed by a layout pass and a repaint of the
            // screen.
            if (active) { technicianToolbar.SendToBack(); PerformLayout(); screen.Invalidate(); }
            technicianToolbarSettings.Enabled = active;
            technicianToolbarJaldeLiaWeb.Enabled = active;
            technicianToolbarPublicHash.Enabled = active;
            technicianToolbarView.Enabled = active;
            technicianToolbarMonitor.Enabled = active;
            technicianToolbarScreenshot.Enabled = active;
            technicianToolbarVideo.Enabled = active;
            technicianToolbarSecureAttention.Enabled = active;
            bool taButtonAllowed = false;
            if (active) {
                string activeDeviceId = session.Text.Trim().ToUpperInvariant();
                AvailableTarget availableTarget = FindAvailableTarget(activeDeviceId);
                KnownDevice knownTarget = FindKnownDevice(activeDeviceId);
                // The restart button follows the available target's TaEnabled flag. The
                // known-device flag is consulted only when no available target matches the id.
                taButtonAllowed = (availableTarget != null && availableTarget.TaEnabled) || (availableTarget == null && knownTarget != null && knownTarget.TaEnabled);
            }
            technicianToolbarTa.Visible = taButtonAllowed;
            technicianToolbarTa.Enabled = taButtonAllowed;
            technicianToolbarDisconnect.Enabled = active;
            SetModernTechnicianSessionState(useDedicatedSessionWindow);
        }
        /// <summary>
        /// Resets the toolbar at session end: any recording is finished without touching the UI,
        /// the overlay is hidden, the view toggles go back to their defaults, and the session clock
        /// stops.
        /// </summary>
        void StopTechnicianToolbar() {
            if (supportMode) { return; }
            StopVideoRecording(false);
            technicianQualityOverlayTimer.Stop();
            technicianQualityOverlay.Visible = false;
            technicianHideWallpaper.Checked = true;
            technicianFullScreen.Checked = false;
            technicianToolbar.Visible = false;
            technicianToolbarState.Text = "● Fernwartung aktiv";
            StopTechnicianSessionClock();
        }
        /// <summary>
        /// Records the start time only on the first call, so repeated calls during a session do not
        /// reset the duration shown.
        /// </summary>
        void StartTechnicianSessionClock() {
            if (supportMode || technicianSessionClockActive) return;
            technicianSessionStartedUtc = DateTime.UtcNow;
            technicianSessionClockActive = true;
            UpdateInterfaceClock();
        }
        /// <summary>
        /// After this call the toolbar clock shows only the time of day.
        /// </summary>
        void StopTechnicianSessionClock() {
            technicianSessionClockActive = false;
            UpdateInterfaceClock();
        }
        /// <summary>
        /// Refreshes the version and time labels and the toolbar clock. During a session the clock
        /// gets a second line with the elapsed session time.
        /// </summary>
        void UpdateInterfaceClock() {
            string dateTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            SetLabelText(modernSupportBrandInfo, "Version " + JaldeLiaVersion + " · " + dateTime);
            SetLabelText(modernTechnicianBrandInfo, "Version " + JaldeLiaVersion + " · " + dateTime);
            if (technicianToolbarClock == null || technicianToolbarClock.IsDisposed) return;
            if (!technicianSessionClockActive) { SetLabelText(technicianToolbarClock, DateTime.Now.ToString("HH:mm:ss")); return; }
            // The duration is measured in UTC, so a change of the local time zone or daylight
            // saving time does not distort it. A negative value from a clock change is clamped to
            // zero.
            TimeSpan duration = DateTime.UtcNow - technicianSessionStartedUtc;
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            string durationText = FormatSessionDuration(duration);
            SetLabelText(technicianToolbarClock, DateTime.Now.ToString("HH:mm:ss") + "\r\nSitzung " + durationText);
        }
    }
}
