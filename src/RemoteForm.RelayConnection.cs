using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        async Task Connect()
        {
            if (connected || connectionAttemptInProgress)
            {
                return;
            }

            connectionAttemptInProgress = true;
            relayJoinRejected = false;
            isHost = supportMode;
            if (!isHost)
            {
                bool technicianAuthorised = await AuthorizeTechnicianConnection(NormalizeClientId(session.Text));
                if (!technicianAuthorised)
                {
                    connectionAttemptInProgress = false;
                    CloseDedicatedConnectionProgress();
                    return;
                }
            }

            PrepareIdentityForSession();
            if (!isHost && !PrepareTechnicianTargetAccess())
            {
                connectionAttemptInProgress = false;
                CloseDedicatedConnectionProgress();
                return;
            }

            if (isHost)
            {
                allowControl.Checked = true;
            }
            string failure = null;
            try
            {
                if (!dedicatedTechnicianSession)
                {
                    SaveSettings();
                }
                SetUi(false, "Verbindung wird aufgebaut …");
                UpdateTailscaleConnectionNotice();
                await EnsureOptionalTailscale();
                cancel = new CancellationTokenSource();
                socket = await ConnectWebSocketForCurrentUser(new Uri(relay.Text.Trim()), cancel.Token);
                await SendDirect(socket, sendLock, cancel.Token, Encoding.UTF8.GetBytes(json.Serialize(CreateJoinMessage("data"))), WebSocketMessageType.Text);
                await RequireJoinAck(socket, cancel.Token);

                controlCancel = new CancellationTokenSource();
                controlSocket = await ConnectWebSocketForCurrentUser(new Uri(relay.Text.Trim()), controlCancel.Token);
                await SendDirect(controlSocket, controlSendLock, controlCancel.Token, Encoding.UTF8.GetBytes(json.Serialize(CreateJoinMessage("control"))), WebSocketMessageType.Text);
                await RequireJoinAck(controlSocket, controlCancel.Token);

                connected = true;
                completedRemoteStart = true;
                allowControl.Enabled = isHost;
                stop.Enabled = true;
                start.Enabled = false;
                await OnModernConnectionEstablished();
                if (!isHost)
                {
                    OpenTechnicianSessionWindow();
                }
                CloseDedicatedConnectionProgress();
                if (!isHost)
                {
                    await SendJson(CreateQualityRequest());
                }
                if (!isHost)
                {
                    await SendJson(new Dictionary<string, object> { { "type", "monitor-list-request" } });
                }
                if (!isHost)
                {
                    // Der Host überträgt danach CTD1-Deltabilder, die ProcessDeltaScreenPacket zusammensetzt.
                    await SendJson(new Dictionary<string, object> { { "type", "screen-mode" }, { "delta", true } });
                }
                if (!isHost)
                {
                    technicianHideWallpaper.Checked = true;
                    await SendJson(new Dictionary<string, object> { { "type", "display-wallpaper" }, { "hidden", true } });
                }
                banner.Text = isHost ? "● BILDSCHIRM WIRD LIVE ÜBERTRAGEN" : "● TECHNIKERANSICHT VERBUNDEN";
                banner.BackColor = isHost ? Color.FromArgb(135, 35, 35) : Color.FromArgb(35, 43, 38);
                var statusMessage = isHost
                    ? "Freigabe aktiv. Fernsteuerung ist standardmäßig erlaubt."
                    : waitingForUserApproval
                        ? "Fernwartungsanfrage gesendet. Bestätigung am Zielgerät abwarten …"
                        : "Verbunden. Warte auf Livebild …";
                if (!string.IsNullOrWhiteSpace(tailscaleConnectionNotice))
                {
                    statusMessage += " Direkte Relay-Verbindung aktiv; Tailscale ist im Benutzerkontext nicht verfügbar.";
                }
                SetUi(true, statusMessage);
                StartConnectedFeatures();
                ReceiveLoop();
                ReceiveControlLoop();
                connectionAttemptInProgress = false;
            }
            catch (Exception exception)
            {
                connectionAttemptInProgress = false;
                failure = exception.Message + (string.IsNullOrWhiteSpace(tailscaleConnectionNotice) ? "" : "\r\n\r\n" + tailscaleConnectionNotice);
            }
            if (failure != null)
            {
                CloseDedicatedConnectionProgress();
                if (isHost)
                {
                    supportFailureHandling = true;
                }
                StopSession("Verbindung fehlgeschlagen: " + failure);
                if (isHost)
                {
                    await HandleSupportConnectionFailure(failure);
                }
                else if (relayJoinRejected)
                {
                    await HandleModernConnectionRejected(failure);
                }
                else
                {
                    await HandleModernConnectionFailure(failure);
                }
            }
        }
        static async Task<JaldeLiaWebSocket> ConnectWebSocketForCurrentUser(Uri address, CancellationToken token)
        {
            Exception defaultException = null;
            var socket = new JaldeLiaWebSocket();
            socket.KeepAliveInterval = TimeSpan.FromSeconds(20);
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    await socket.ConnectAsync(address, timeout.Token);
                }
                return socket;
            }
            catch (Exception exception)
            {
                defaultException = exception;
                socket.Dispose();
            }

            var direct = new JaldeLiaWebSocket();
            direct.KeepAliveInterval = TimeSpan.FromSeconds(20);
            direct.DisableProxy = true;
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    await direct.ConnectAsync(address, timeout.Token);
                }
                return direct;
            }
            catch (Exception directException)
            {
                direct.Dispose();
                throw new InvalidOperationException("Verbindung im Benutzerkontext fehlgeschlagen." + "\r\n" +
                    "Standardverbindung: " + JaldeLiaWebSocket.DescribeException(defaultException) + "\r\n" +
                    "Direkter Versuch ohne Benutzerproxy: " + JaldeLiaWebSocket.DescribeException(directException), directException);
            }
        }
        async Task RequireJoinAck(JaldeLiaWebSocket target, CancellationToken token)
        {
            byte[] buffer = new byte[8192];
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var stream = new MemoryStream())
            {
                timeout.CancelAfter(8000);
                WebSocketReceiveResult result;
                while (true)
                {
                    result = await target.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        string reason = result.CloseStatusDescription;
                        throw new InvalidOperationException("Der Server hat die Anmeldung abgelehnt." + (string.IsNullOrWhiteSpace(reason) ? "" : " Grund: " + reason));
                    }
                    stream.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        break;
                    }
                }
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    throw new InvalidOperationException("Der Server hat keine gültige Anmeldebestätigung gesendet.");
                }
                var answer = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(stream.ToArray()));
                if (Get(answer, "type") == "error")
                {
                    relayJoinRejected = Get(answer, "code") == "wrong-pin";
                    throw new InvalidOperationException(Get(answer, "message"));
                }
                if (Get(answer, "type") != "joined")
                {
                    throw new InvalidOperationException("Der Server hat die Verbindung nicht bestätigt.");
                }
            }
        }

        // Gesetzt, wenn das Relay Passwort bzw. Zugriffsnachweis abgelehnt hat ({"type":"error","code":"wrong-pin"}),
        // im Unterschied zu Netzwerkfehlern oder einem nicht erreichbaren Ziel-PC.
        private bool relayJoinRejected;

        private Dictionary<string, object> CreateJoinMessage(string channel)
        {
            var message = new Dictionary<string, object>();
            message["type"] = "join";
            message["channel"] = channel;
            message["role"] = isHost ? "host" : "technician";
            message["clientVersion"] = JaldeLiaVersion;
            message["name"] = deviceName.Text.Trim();
            message["computerName"] = Environment.MachineName;
            message["windowsUser"] = Environment.UserName;
            message["windowsVersion"] = Environment.OSVersion.VersionString;
            if (isHost)
            {
                message["session"] = NormalizeClientId(supportDeviceId);
                message["pin"] = supportAccessPassword;
                message["unattended"] = unattendedEnabled && !string.IsNullOrWhiteSpace(unattendedVerifier);
                message["unattendedSalt"] = unattendedSalt;
                message["unattendedVerifier"] = unattendedVerifier;
                message["allowedCompanyHashes"] = allowedCompanyHashes;
                message["allowedSupporterIds"] = allowedSupporterIds;
                message["accessLockUntilUtc"] = SupportUserAccessLockUntilUtc();
                message["technicianShare"] = transientTechnicianShare;
                return message;
            }
            message["session"] = NormalizeClientId(session.Text);
            // Mit Nachweis für den unbeaufsichtigten Zugriff wird das Passwort selbst nicht übertragen.
            message["pin"] = string.IsNullOrWhiteSpace(pendingUnattendedProof) ? pin.Text.Trim() : "";
            message["proof"] = pendingUnattendedProof;
            message["requestId"] = approvalRequestId;
            message["technicianId"] = technicianSupporterId;
            message["technicianName"] = technicianName;
            message["companyHash"] = technicianCompanyHash;
            message["companyName"] = technicianCompanyName;
            message["deviceId"] = technicianDeviceId;
            message["apiToken"] = jaldeLiaProgramKey;
            return message;
        }

        private void PrepareIdentityForSession()
        {
            EnsureModeIdentity();
            if (isHost)
            {
                return;
            }
            pendingUnattendedProof = "";
            // Daten- und Steuerkanal derselben Technikerverbindung melden sich mit derselben Kennung an.
            if (string.IsNullOrWhiteSpace(approvalRequestId))
            {
                approvalRequestId = Guid.NewGuid().ToString("N");
            }
        }

        private bool PrepareTechnicianTargetAccess()
        {
            string targetId = NormalizeClientId(session.Text);
            if (targetId.Length <= 3)
            {
                ShowModernMessage("Verbindung nicht möglich", "Bitte zuerst die PC-ID des Ziel-PCs eingeben.", true);
                return false;
            }
            AvailableTarget target = dedicatedTechnicianTarget != null && string.Equals(dedicatedTechnicianTarget.Session, targetId, StringComparison.OrdinalIgnoreCase)
                ? dedicatedTechnicianTarget
                : FindAvailableTarget(targetId);
            string password = pin.Text.Trim();
            if (target == null || !target.Unattended || manualPasswordConnection || password.Length == 0)
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(target.UnattendedSalt) || string.IsNullOrWhiteSpace(target.Challenge))
            {
                ShowModernMessage("Unbeaufsichtigter Zugriff", "Der Ziel-PC hat keine gültige Zugriffsprüfung gemeldet. Bitte die Zielliste neu laden und erneut verbinden.", true);
                return false;
            }
            // Nachweis: HMAC-SHA256 über die Relay-Challenge mit dem aus Passwort und Salt
            // abgeleiteten Schlüssel; das Relay prüft ihn gegen den Verifier des Ziel-PCs.
            using (var hmac = new System.Security.Cryptography.HMACSHA256(DerivePassword(password, target.UnattendedSalt)))
            {
                pendingUnattendedProof = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(target.Challenge)));
            }
            return true;
        }

        private Task ReceiveLoop()
        {
            return ReceiveRelayMessages(socket, cancel.Token);
        }

        private Task ReceiveControlLoop()
        {
            return ReceiveRelayMessages(controlSocket, controlCancel.Token);
        }

        // Liest einen Relay-Kanal bis zum Sitzungsende; Text geht an ProcessText, Binärdaten
        // (Bilder, Dateiblöcke) an ProcessBinaryMessage. Die Verarbeitung läuft außerhalb des UI-Threads.
        private async Task ReceiveRelayMessages(JaldeLiaWebSocket source, CancellationToken token)
        {
            byte[] buffer = new byte[65536];
            string reason = null;
            try
            {
                using (var message = new MemoryStream())
                {
                    while (!token.IsCancellationRequested)
                    {
                        WebSocketReceiveResult result = await source.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            reason = string.IsNullOrWhiteSpace(result.CloseStatusDescription) ? "Das Relay hat die Verbindung beendet." : result.CloseStatusDescription;
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                        {
                            continue;
                        }
                        byte[] data = message.ToArray();
                        message.SetLength(0);
                        DispatchRelayMessage(result.MessageType, data);
                    }
                }
            }
            catch (Exception exception)
            {
                reason = exception.Message;
            }
            if (token.IsCancellationRequested || !connected || (!ReferenceEquals(source, socket) && !ReferenceEquals(source, controlSocket)))
            {
                return;
            }
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (connected && (ReferenceEquals(source, socket) || ReferenceEquals(source, controlSocket)))
                    {
                        StopSession("Verbindung zum Relay getrennt: " + reason);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void DispatchRelayMessage(WebSocketMessageType type, byte[] data)
        {
            string text = type == WebSocketMessageType.Text ? Encoding.UTF8.GetString(data) : null;
            try
            {
                if (text != null)
                {
                    ProcessText(text);
                }
                else
                {
                    ProcessBinaryMessage(data);
                }
            }
            catch (Exception exception)
            {
                // Eine einzelne Nachricht (z. B. eine Eingabe, die Windows ablehnt) beendet die Sitzung nicht.
                string detail = text == null ? "Binärnachricht (" + data.Length + " Bytes)" : (text.Length > 240 ? text.Substring(0, 240) + " …" : text);
                Log("Nachricht nicht verarbeitet: " + detail + " · " + exception.GetType().Name + ": " + exception.Message);
                try
                {
                    BeginInvoke(new Action(delegate { status.Text = "Nachricht der Gegenstelle konnte nicht ausgeführt werden: " + exception.Message; }));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }
}
