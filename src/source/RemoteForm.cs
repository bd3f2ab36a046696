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
        async Task connect()
        {
            if (connected || connectionAttemptInProgress)
            {
                return;
            }

            connectionAttemptInProgress = true;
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
                    technicianHideWallpaper.Checked = true;
                    await SendJson(new Dictionary<string, object> { { "type", "display-wallpaper" }, { "hidden", true } });
                }
                banner.Text = isHost ? "● BILDSCHIRM WIRD LIVE ÜBERTRAGEN" : "● TECHNIKERANSICHT VERBUNDEN";
                banner.BackColor = isHost ? Color.FromArgb(135, 35, 35) : Color.FromArgb(35, 43, 38);
                var status = isHost
                    ? "Freigabe aktiv. Fernsteuerung ist standardmäßig erlaubt."
                    : waitingForUserApproval
                        ? "Fernwartungsanfrage gesendet. Bestätigung am Zielgerät abwarten …"
                        : "Verbunden. Warte auf Livebild …";
                if (!string.IsNullOrWhiteSpace(tailscaleConnectionNotice))
                {
                    status += " Direkte Relay-Verbindung aktiv; Tailscale ist im Benutzerkontext nicht verfügbar.";
                }
                SetUi(true, status);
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
                    throw new InvalidOperationException(Get(answer, "message"));
                }
                if (Get(answer, "type") != "joined")
                {
                    throw new InvalidOperationException("Der Server hat die Verbindung nicht bestätigt.");
                }
            }
        }
    }
}
