using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private void ProcessText(string text)
        {
            Dictionary<string, object> m;
            try { m = json.Deserialize<Dictionary<string, object>>(text); }
            catch { return; }

            string type = Get(m, "type");
            // Allgemeine, modulartige Programm-/Softwareaktualisierung.
            if (ProcessUpdateMessage(type, m)) return;

            if (type == "technician-joined" && isHost)
            {
                this.BeginInvoke((Action)(delegate() { OnSupportTechnicianJoined(Get(m, "connectionId"), Get(m, "technicianId"), Get(m, "technicianName"), Get(m, "companyName")); }));
                return;
            }
            if (type == "technician-left" && isHost)
            {
                this.BeginInvoke((Action)(delegate() { OnSupportTechnicianLeft(Get(m, "connectionId")); }));
                return;
            }
            if (type == "connection-request" && isHost)
            {
                this.BeginInvoke((Action)(delegate() { ShowSupportConnectionRequest(Get(m, "connectionId"), Get(m, "technicianId"), Get(m, "technicianName"), Get(m, "companyName")); }));
                return;
            }
            if (type == "connection-pending" && !isHost)
            {
                this.BeginInvoke((Action)(delegate() { waitingForUserApproval = true; status.Text = "Fernwartungsanfrage gesendet. Bestätigung am Zielgerät abwarten …"; technicianToolbarState.Text = "● Wartet auf Freigabe"; }));
                return;
            }
            if (type == "connection-denied" && !isHost)
            {
                this.BeginInvoke((Action)(delegate() { waitingForUserApproval = false; StopSession("Der Benutzer hat die Fernwartung nicht freigegeben."); ShowModernMessage("Fernwartung nicht freigegeben", "Der Benutzer am Zielgerät hat die Verbindung abgelehnt.", false); }));
                return;
            }
            if (type == "peer-ready")
            {
                this.BeginInvoke((Action)(delegate()
                {
                    waitingForUserApproval = false;
                    waitingForPeerReconnect = false;
                    peerReconnectGraceTimer.Stop();
                    // Nur eine Wiederanmeldung des Daten-Kanals setzt die angehaltene Übertragung fort.
                    if (Get(m, "channel") == "data") ResumeTransferAfterPeerReconnect();
                    // Der Host verwirft bei einer Wiederanmeldung des Daten-Kanals den alten Delta-Stand.
                    if (isHost && Get(m, "channel") == "data") ResetDeltaEncoder();
                    status.Text = "Gegenseite verbunden.";
                    technicianToolbarState.Text = "● Fernwartung aktiv";
                    OnModernPeerReady();
                }));
            }
            if (type == "peer-left")
            {
                this.BeginInvoke((Action)(delegate()
                {
                    PauseTransferForPeerReconnect();
                    waitingForPeerReconnect = true;
                    peerReconnectGraceTimer.Stop();
                    peerReconnectGraceTimer.Start();
                    status.Text = isHost ? "Techniker-Verbindung unterbrochen · warte 30 Sekunden auf Wiederanmeldung …" : "Verbindung zum Ziel-PC unterbrochen · warte 30 Sekunden auf Wiederanmeldung …";
                    technicianToolbarState.Text = isHost ? "● Techniker wird erneut verbunden …" : "● Ziel-PC wird erneut verbunden …";
                }));
            }
            if (type == "quality" && isHost)
            {
                int requested = (int)Num(m, "index");
                string requestedMode = NormalizeQualityMode(Get(m, "mode"));
                if (requested >= 0 && requested <= 3)
                {
                    this.BeginInvoke((Action)(delegate()
                    {
                        adaptiveQualityMode = requestedMode;
                        if (qualityPreset.SelectedIndex != requested) qualityPreset.SelectedIndex = requested;
                        else ApplyQualityPreset();
                        status.Text = "Bildqualität: " + requestedMode + " · " + qualityPreset.SelectedItem;
                    }));
                }
            }
            if (type == "quality-auto" && !isHost)
            {
                // Ältere Hosts senden noch `index`; neue Hosts liefern dieselbe Stufe als
                // feinere `level`-Information zurück.
                int index = m.ContainsKey("level") ? (int)Num(m, "level") : ((int)Num(m, "index") + 4);
                index = Math.Max(0, Math.Min(AdaptiveWidths.Length - 1, index));
                string adaptiveLabel = Get(m, "label");
                if (String.IsNullOrWhiteSpace(adaptiveLabel)) adaptiveLabel = AdaptiveQualityText(index);
                string adaptiveReason = Get(m, "reason");
                this.BeginInvoke((Action)(delegate()
                {
                    string prefix = adaptiveReason == "probe" ? "Prüfe höhere Bildqualität: " : "Adaptive Bildqualität: ";
                    string qualityText = prefix + adaptiveLabel;
                    status.Text = qualityText;
                    technicianToolbarState.Text = "● " + qualityText;
                    if (adaptiveReason == "slow" || adaptiveReason == "probe-revert" || adaptiveReason == "relay-congestion")
                        ShowTechnicianQualityOverlay(adaptiveLabel);
                }));
            }
            if (type == "relay-congestion" && isHost)
            {
                this.BeginInvoke((Action)(delegate()
                {
                    ObserveRelayCongestion(Math.Max(0, (int)Num(m, "bufferedBytes")), Math.Max(1, (int)Num(m, "droppedFrames")));
                }));
                return;
            }
            if (type == "monitor-list-request" && isHost)
            {
                SendJson(new Dictionary<string, object> { { "type", "monitor-list" }, { "count", Screen.AllScreens.Length }, { "selected", selectedMonitorIndex } });
            }
            if (type == "monitor-list" && !isHost)
            {
                int count = Math.Max(1, (int)Num(m, "count"));
                int selected = Math.Max(0, Math.Min(count - 1, (int)Num(m, "selected")));
                this.BeginInvoke((Action)(delegate()
                {
                    remoteMonitorCount = count;
                    selectedMonitorIndex = selected;
                    UpdateMonitorToolbarHint();
                }));
            }
            if (type == "monitor-select" && isHost)
            {
                int count = Math.Max(1, Screen.AllScreens.Length);
                int selected = Math.Max(0, Math.Min(count - 1, (int)Num(m, "index")));
                selectedMonitorIndex = selected;
                // Nach einem Bildschirmwechsel darf keine Delta-Kette aus dem vorherigen Bild
                // weitergeführt werden. Erst der vollständige Rahmen liefert einen klaren Neustart.
                ResetDeltaEncoder();
                SendJson(new Dictionary<string, object> { { "type", "monitor-list" }, { "count", count }, { "selected", selectedMonitorIndex } });
                this.BeginInvoke((Action)(delegate() { ShowSupportActivity("Techniker zeigt jetzt Bildschirm " + (selectedMonitorIndex + 1) + " von " + count + "."); }));
            }
            if (type == "screenshot-notice" && isHost)
            {
                this.BeginInvoke((Action)(delegate() { ShowSupportActivity(BoolValue(m, "automatic") ? "Der Techniker hat beim unbeaufsichtigten Verbindungsaufbau ein Startfoto erstellt." : "Der Techniker hat einen Screenshot der Fernwartung erstellt."); }));
            }
            if (ProcessTaMessage(type, m)) return;

            // Servicegesteuerte Systemüberwachung an den Zielrechner weiterleiten.
            if (ProcessServiceMonitoringMessage(type, m)) return;

            if (type == "video-recording-start" && isHost)
            {
                this.BeginInvoke((Action)(delegate() { ShowSupportActivity("Der Techniker hat die Videoaufzeichnung der Fernwartung gestartet."); }));
            }
            if (type == "video-recording-stop" && isHost)
            {
                this.BeginInvoke((Action)(delegate() { ShowSupportActivity("Der Techniker hat die Videoaufzeichnung beendet."); }));
            }
            if (type == "secure-attention" && isHost)
            {
                this.BeginInvoke((Action)(async delegate() { status.Text = await RunWindowsSecureAttentionAsync(); }));
                return;
            }
            if (type == "secure-attention-result" && !isHost)
            {
                this.BeginInvoke((Action)(delegate() { HandleSecureAttentionResult(m); }));
                return;
            }
            if (ProcessDeltaControlMessage(type, m)) return;
            if (ProcessDisplayMessage(type, m)) return;
            if (ProcessFeatureMessage(type, m)) return;

            if (!isHost || !allowControl.Checked) return;
            // Eine explizite Ziel-Cursor-Sperre darf die separat gesperrte Tastatur nicht mitsperren.
            // Maussteuerung wird dafür gezielt ignoriert; Tastatureingaben laufen normal weiter.
            if (taRemotePointerLocked && (type == "move" || type == "down" || type == "up" || type == "wheel")) return;

            if (type == "move" || type == "down" || type == "up") ApplyPointer(type, m);
            if (type == "wheel") ApplyMouseWheel(m);
            if (type == "key-down" || type == "key-up") ApplyKey(type, m);
            // Jede Eingabe löst sofort einen zusätzlichen Rahmen aus.
            if (type == "move" || type == "down" || type == "up" || type == "wheel" || type == "key-down" || type == "key-up")
            {
                QueuePriorityFrame();
            }
        }


        private static string Get(Dictionary<string, object> m, string key)
        {
            if (!m.ContainsKey(key) || m[key] == null) return "";
            return Convert.ToString(m[key]);
        }

        private static double Num(Dictionary<string, object> m, string key)
        {
            if (!m.ContainsKey(key)) return 0;
            return Convert.ToDouble(m[key]);
        }


        // BoolValue akzeptiert JSON-Booleans sowie "1", "yes" und "true".
        private static bool BoolValue(Dictionary<string, object> m, string key)
        {
            object value;
            if (m == null || !m.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            string text = Convert.ToString(value).Trim();
            if (text == "1" || String.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)) return true;
            bool parsed;
            return bool.TryParse(text, out parsed) && parsed;
        }

        private static int IntValue(Dictionary<string, object> m, string key)
        {
            int value;
            return !m.ContainsKey(key) || !Int32.TryParse(Convert.ToString(m[key]), out value) ? 0 : value;
        }

        private void ApplyPointer(string type, Dictionary<string, object> m)
        {
            Screen[] screens = Screen.AllScreens;
            if (selectedMonitorIndex < 0 || selectedMonitorIndex >= screens.Length) selectedMonitorIndex = 0;
            Rectangle selectedBounds = screens.Length > 0 ? screens[selectedMonitorIndex].Bounds : SystemInformation.VirtualScreen;
            int x = selectedBounds.Left + (int)(Math.Max(0, Math.Min(1, Num(m, "x"))) * (selectedBounds.Width - 1));
            int y = selectedBounds.Top + (int)(Math.Max(0, Math.Min(1, Num(m, "y"))) * (selectedBounds.Height - 1));
            Action action = delegate()
            {
                SetCursorPos(x, y);
                string button = Get(m, "button");
                if (button == "back") { mouse_event(type == "down" ? XDOWN : XUP, 0, 0, 1u, UIntPtr.Zero); return; }
                if (button == "forward") { mouse_event(type == "down" ? XDOWN : XUP, 0, 0, 2u, UIntPtr.Zero); return; }
                if (type == "down") mouse_event(button == "right" ? RIGHTDOWN : LEFTDOWN, 0, 0, 0, UIntPtr.Zero);
                else if (type == "up") mouse_event(button == "right" ? RIGHTUP : LEFTUP, 0, 0, 0, UIntPtr.Zero);
            };
            // Normale Fernsteuerung liegt im Sitzungsprozess, auf dem sicheren Desktop aber im
            // SYSTEM-Agenten, der die Eingabe dort ausführt.
            if (serviceSystemAgent && secureDesktop != null) secureDesktop.Invoke(action);
            else action();
        }

        private void ApplyKey(string type, Dictionary<string, object> m)
        {
            int vk = (int)Num(m, "key");
            if (vk < 1 || vk > 255) return;
            int scanCode = Math.Max(0, Math.Min(255, (int)Num(m, "scan")));
            uint flags = BoolValue(m, "extended") ? EXTENDEDKEY : 0;
            if (type == "key-up") flags |= KEYUP;
            Action action = delegate() { keybd_event(unchecked((byte)vk), unchecked((byte)scanCode), flags, UIntPtr.Zero); };
            if (serviceSystemAgent && secureDesktop != null) secureDesktop.Invoke(action);
            else action();
        }

        private void ApplyMouseWheel(Dictionary<string, object> m)
        {
            int delta = (int)Num(m, "delta");
            if (delta > 1200) delta = 1200;
            if (delta < -1200) delta = -1200;
            if (delta == 0) return;

            if (m.ContainsKey("x") && m.ContainsKey("y")) ApplyPointer("move", m);

            Action action = delegate() { mouse_event(MOUSEWHEEL, 0, 0, (uint)delta, UIntPtr.Zero); };
            if (serviceSystemAgent && secureDesktop != null) secureDesktop.Invoke(action);
            else action();
        }

        private void QueuePriorityFrame()
        {
            if (!connected || !isHost || priorityFrameQueued) return;
            priorityFrameQueued = true;
            try
            {
                this.BeginInvoke((Action)(async delegate()
                {
                    try { await SendFrame(true); }
                    catch (ObjectDisposedException) { connected = false; }
                    catch (InvalidOperationException) { connected = false; }
                    catch (Exception ex)
                    {
                        // Ein einzelner Rahmen darf die Sitzung nicht stillschweigend beenden.
                        Log("Aktiver Rahmen übersprungen: " + ex.Message);
                    }
                    finally { priorityFrameQueued = false; }
                }));
            }
            catch { priorityFrameQueued = false; }
        }

        // Aktiver Rahmen nach einer Eingabe (priority) bzw. ein sofortiger Rahmen außerhalb des
        // Aufnahmetakts. Der Takt hält sendLock bereits selbst und ruft SendFrameAsync direkt auf.
        private async Task SendFrame(bool priority)
        {
            if (!connected || !isHost) return;
            if (priority)
            {
                if ((DateTime.UtcNow - lastPriorityFrameUtc).TotalMilliseconds < 40) return;
                lastPriorityFrameUtc = DateTime.UtcNow;
            }
            await sendLock.WaitAsync();
            try { await SendFrameAsync(); }
            finally { sendLock.Release(); }
        }

        private async Task<string> RunWindowsSecureAttentionAsync()
        {
            // HandleSecureAttention übergibt Strg+Alt+Entf an den Dienst und meldet
            // secure-attention-result an den Techniker.
            await HandleSecureAttention();
            return allowControl.Checked
                ? "Strg+Alt+Entf wurde vom Techniker angefordert; das Ergebnis wurde an den Techniker gemeldet."
                : "Strg+Alt+Entf wurde abgelehnt: Die Fernsteuerung ist an diesem PC nicht freigegeben.";
        }

        private async Task SendMouseWheel(MouseEventArgs e)
        {
            int delta = e.Delta;
            if (delta > 1200) delta = 1200;
            if (delta < -1200) delta = -1200;
            if (delta == 0) return;

            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["type"] = "wheel";
            payload["delta"] = delta;
            Rectangle imageBounds = GetDisplayedImageRectangle();
            if (imageBounds.Width > 0 && imageBounds.Height > 0)
            {
                payload["x"] = Math.Max(0.0, Math.Min(1.0, (e.X - imageBounds.Left) / (double)imageBounds.Width));
                payload["y"] = Math.Max(0.0, Math.Min(1.0, (e.Y - imageBounds.Top) / (double)imageBounds.Height));
            }
            await SendControl(payload);
        }

        private async Task SendPointer(string type, MouseEventArgs e)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["type"] = type;
            Rectangle imageBounds = GetDisplayedImageRectangle();
            if (imageBounds.Width <= 0 || imageBounds.Height <= 0) return;
            payload["x"] = Math.Max(0.0, Math.Min(1.0, (e.X - imageBounds.Left) / (double)imageBounds.Width));
            payload["y"] = Math.Max(0.0, Math.Min(1.0, (e.Y - imageBounds.Top) / (double)imageBounds.Height));
            if (e.Button == MouseButtons.Right) payload["button"] = "right";
            else if (e.Button == MouseButtons.XButton1) payload["button"] = "back";
            else if (e.Button == MouseButtons.XButton2) payload["button"] = "forward";
            else payload["button"] = "left";
            await SendControl(payload);
        }

        private Rectangle GetDisplayedImageRectangle()
        {
            return screen.IsDisposed ? Rectangle.Empty : screen.GetFittedImageRectangle();
        }

        /// <summary>
        /// Entfernt das zuletzt angezeigte Bild aus der Technikeransicht und gibt es frei.
        /// </summary>
        private void ClearTechnicianScreen()
        {
            if (supportMode || screen.IsDisposed) return;
            Image previous = screen.Image;
            screen.Image = null;
            screen.BackColor = Color.Black;
            if (!screen.IsDisposed && !screen.Disposing) screen.Invalidate();
            if (previous != null) previous.Dispose();
        }

        private async Task SendKey(string type, int key)
        {
            await SendKey(type, key, 0, false);
        }

        private async Task SendKey(string type, int key, int scanCode, bool extended)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["type"] = type;
            payload["key"] = key;
            payload["scan"] = scanCode;
            payload["extended"] = extended;
            await SendControl(payload);
        }

        // Eingaben laufen über den Steuerkanal. Mausbewegungen werden zusammengefasst:
        // Solange eine Bewegung unterwegs ist, wird nur die jeweils letzte Position nachgesendet.
        private async Task SendControl(Dictionary<string, object> payload)
        {
            if (!connected || controlSocket == null) return;
            if (Get(payload, "type") != "move")
            {
                // Klicks und Rad mit Position ersetzen eine noch ausstehende ältere Bewegung.
                if (payload.ContainsKey("x")) pointerMovePending = false;
                await SendControlPayload(payload);
                return;
            }
            pendingPointerX = Num(payload, "x");
            pendingPointerY = Num(payload, "y");
            if (pointerMoveSending)
            {
                pointerMovePending = true;
                return;
            }
            pointerMoveSending = true;
            try
            {
                do
                {
                    pointerMovePending = false;
                    await SendControlPayload(new Dictionary<string, object> { { "type", "move" }, { "x", pendingPointerX }, { "y", pendingPointerY } });
                }
                while (pointerMovePending && connected);
            }
            finally
            {
                pointerMoveSending = false;
            }
        }

        private async Task SendControlPayload(Dictionary<string, object> payload)
        {
            if (!connected || controlSocket == null) return;
            try { await SendDirect(controlSocket, controlSendLock, controlCancel.Token, Encoding.UTF8.GetBytes(json.Serialize(payload)), WebSocketMessageType.Text); }
            catch (WebSocketException) { StopSession("Verbindung wurde beendet."); }
            catch (ObjectDisposedException) { StopSession("Verbindung wurde beendet."); }
        }

        private async Task SendJson(object value)
        {
            await SendBytes(Encoding.UTF8.GetBytes(json.Serialize(value)));
        }

        private async Task SendBytes(byte[] value, WebSocketMessageType type = WebSocketMessageType.Text)
        {
            if (!connected) return;
            try { await Send(value, type); }
            catch (WebSocketException) { StopSession("Verbindung wurde beendet."); }
            catch (ObjectDisposedException) { StopSession("Verbindung wurde beendet."); }
        }

        private async Task Send(byte[] value, WebSocketMessageType type)
        {
            await SendDirect(socket, sendLock, cancel.Token, value, type);
        }

        private static async Task SendDirect(JaldeLiaWebSocket target, SemaphoreSlim targetLock, CancellationToken token, byte[] value, WebSocketMessageType type)
        {
            await targetLock.WaitAsync();
            try
            {
                await target.SendAsync(new ArraySegment<byte>(value), type, true, token);
            }
            finally { targetLock.Release(); }
        }

        private void StopSession(string message)
        {
            // Ein fehlgeschlagenes Senden kann aus dem Empfangsthread kommen: das Formular wird nur im UI-Thread abgebaut.
            if (InvokeRequired) { try { BeginInvoke((Action)(delegate() { StopSession(message); })); } catch (InvalidOperationException) { } return; }
            if (supportMode)
            {
                FinishAllSupportTechnicianLogs();
            }
            else
            {
                FinishJaldeLiaSessionIntegration();
                FinishTechnicianConnectionLog(message);
            }
            connected = false;
            completedRemoteStart = false;
            captureTimer.Stop();
            peerReconnectGraceTimer.Stop();
            waitingForPeerReconnect = false;
            priorityFrameQueued = false;
            allowControl.Checked = true;
            allowControl.Enabled = false;
            ClearQueuedFrames();
            ResetDeltaTransport();
            StopTechnicianToolbar();
            StopConnectedFeatures();
            screen.Invalidate();
            if (cancel != null) cancel.Cancel();
            if (socket != null)
            {
                try { socket.Dispose(); } catch { }
                socket = null;
            }
            if (controlCancel != null) controlCancel.Cancel();
            if (controlSocket != null)
            {
                try { controlSocket.Dispose(); } catch { }
                controlSocket = null;
            }
            banner.Text = "● KEINE AKTIVE FERNWARTUNG";
            banner.BackColor = Color.FromArgb(35, 43, 38);
            start.Enabled = true;
            stop.Enabled = false;
            SetUi(false, message);
            OnModernSessionStopped(message);
            if (!supportMode) CloseTechnicianSessionWindow();
            // Optionaler Tailscale-Zugriff wird beim Beenden einer Sitzung wieder entzogen.
            ReleaseOptionalTailscale();
        }
        private void InitializeTransferFeatures()
        {
            transferPanel.Dock = DockStyle.Bottom;
            transferPanel.Height = 58;
            transferPanel.Padding = new Padding(9, 7, 9, 7);
            transferPanel.BackColor = Color.FromArgb(232, 238, 234);
            transferPanel.Visible = false;

            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 7;
            row.RowCount = 1;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));

            transferStatus.Text = "Zwischenablage aktiv · Dateien bis 20 GB";
            transferStatus.AutoEllipsis = true;
            transferStatus.Dock = DockStyle.Fill;
            transferStatus.TextAlign = ContentAlignment.MiddleLeft;
            transferProgress.Minimum = 0;
            transferProgress.Maximum = 1000;
            transferProgress.Value = 0;
            transferProgress.Dock = DockStyle.Fill;
            transferProgress.Margin = new Padding(6, 8, 6, 8);
            syncClipboard.Text = "Text-Zwischenablage synchron";
            syncClipboard.Checked = true;
            syncClipboard.AutoSize = true;
            syncClipboard.Anchor = AnchorStyles.Left;
            sendFiles.Text = "Datei(en)";
            sendFolder.Text = "Ordner";
            cancelTransfer.Text = "Abbrechen";
            openTransfers.Text = "Übersicht";
            cancelTransfer.Enabled = false;
            AddTransferControl(row, transferStatus, 0);
            AddTransferControl(row, transferProgress, 1);
            AddTransferControl(row, syncClipboard, 2);
            AddTransferControl(row, sendFiles, 3);
            AddTransferControl(row, sendFolder, 4);
            AddTransferControl(row, cancelTransfer, 5);
            AddTransferControl(row, openTransfers, 6);
            transferPanel.Controls.Add(row);

            sendFiles.Click += async delegate(object sender, EventArgs args) { await SelectFilesAndSend(); };
            sendFolder.Click += async delegate(object sender, EventArgs args) { await SelectFolderAndSend(); };
            cancelTransfer.Click += async delegate(object sender, EventArgs args) { await CancelOutgoingTransfer(); };
            openTransfers.Click += delegate(object sender, EventArgs args) { ShowTransferQueueDialog(); };
            clipboardTimer.Interval = 650;
            clipboardTimer.Tick += async delegate(object sender, EventArgs args) { await PollClipboard(); };
            screen.AllowDrop = true;
            screen.DragEnter += delegate(object sender, DragEventArgs e)
            {
                if (connected && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            screen.DragDrop += async delegate(object sender, DragEventArgs e)
            {
                if (!connected || e.Data == null) return;
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) await PrepareAndSend(paths);
            };
        }

        private static void AddTransferControl(TableLayoutPanel panel, Control control, int column)
        {
            control.Margin = new Padding(4);
            panel.Controls.Add(control, column, 0);
        }

        private void StartConnectedFeatures()
        {
            PrimeClipboard();
            clipboardTimer.Start();
            transferPanel.Visible = !supportMode;
            transferStatus.Text = "Text-Zwischenablage synchron · Dateien/Ordner bis 20 GB";
        }

        private void SetTransferUi(bool active)
        {
            transferPanel.Visible = supportMode ? false : active;
            sendFiles.Enabled = active && transferCancel == null;
            sendFolder.Enabled = active && transferCancel == null;
            UpdateSupportTransferButtons(active && transferCancel == null);
        }

        private void StopConnectedFeatures()
        {
            if (isHost) RestoreRemoteWallpaper();
            clipboardTimer.Stop();
            if (transferCancel != null) transferCancel.Cancel();
            currentOutgoingBatch = Guid.Empty;
            lock (transferQueueLock)
            {
                outgoingTransferQueue.Clear();
                outgoingTransferWorkerRunning = false;
            }
            activeOutgoingTransfer = null;
            activeTransferStartedUtc = DateTime.MinValue;
            UpdateTransferQueueDialog();
            lock (transferPeerLock)
            {
                transferPeerAvailable = false;
                transferPeerReady.TrySetResult(false);
                transferPeerReady = new TaskCompletionSource<bool>();
            }
            lock (fileReadyLock)
            {
                foreach (TaskCompletionSource<bool> item in fileReady.Values) item.TrySetResult(false);
                fileReady.Clear();
            }
            foreach (IncomingFile incoming in incomingFiles.Values) incoming.Abort();
            incomingFiles.Clear();
            incomingBatches.Clear();
            transferPanel.Visible = false;
            transferProgress.Value = 0;
            cancelTransfer.Enabled = false;
        }

        // Textfelder dürfen ihre nativen Tastenkürzel behalten, während alle weiteren
        // führenden Tasten unverändert zum Ziel gesendet werden.
        private async Task HandleRemoteKeyDown(KeyEventArgs e)
        {
            if (!IsLocalTextFieldShortcut(e))
            {
                e.SuppressKeyPress = true;
                int key = ResolveKeyboardKey(e);
                if (key > 0)
                {
                    await SendKey("key-down", key);
                    QueuePriorityFrame();
                }
            }
        }

        // true, wenn ein lokales Textfeld den Fokus hat und es sich um eines seiner eigenen
        // Tastenkürzel handelt (Kopieren, Einfügen, Ausschneiden, Alles markieren, Rückgängig).
        private bool IsLocalTextFieldShortcut(KeyEventArgs e)
        {
            Form active = Form.ActiveForm;
            Control focused = active == null ? null : active.ActiveControl;
            while (focused is ContainerControl && ((ContainerControl)focused).ActiveControl != null)
            {
                focused = ((ContainerControl)focused).ActiveControl;
            }
            bool textField = focused is TextBoxBase || (focused is ComboBox && ((ComboBox)focused).DropDownStyle != ComboBoxStyle.DropDownList);
            if (!textField) return false;
            if (e.Control && !e.Alt && (e.KeyCode == Keys.A || e.KeyCode == Keys.C || e.KeyCode == Keys.V || e.KeyCode == Keys.X
                || e.KeyCode == Keys.Y || e.KeyCode == Keys.Z || e.KeyCode == Keys.Insert)) return true;
            return e.Shift && !e.Control && !e.Alt && (e.KeyCode == Keys.Insert || e.KeyCode == Keys.Delete);
        }

        // Windows-Tastencode (VK 1-255) für key-down/key-up; 0 für Tasten, die nicht gesendet werden.
        private static int ResolveKeyboardKey(KeyEventArgs e)
        {
            Keys key = e.KeyCode;
            if (key == Keys.None || key == Keys.ProcessKey || key == Keys.Packet) return 0;
            int code = (int)key;
            return code >= 1 && code <= 255 ? code : 0;
        }
    }
}
