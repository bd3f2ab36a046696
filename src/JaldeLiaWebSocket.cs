using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OblaVan
{
    /// <summary>
    /// Verbindung zum Fernwartungs-Relay (ws:// oder wss://) auf Basis von
    /// System.Net.WebSockets.ClientWebSocket. Sendevorgänge werden intern
    /// nacheinander ausgeführt, weil ein WebSocket nur einen laufenden Sendevorgang erlaubt.
    /// </summary>
    public sealed class JaldeLiaWebSocket : IDisposable
    {
        /// <summary>Unterprotokoll, mit dem das Relay das Fernwartungsprotokoll bestätigt.</summary>
        public const string ProtocolProgram = "jaldelia-remote.v1";

        private readonly ClientWebSocket socket;
        private readonly string protocol;
        private readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8388608 };
        private bool disposed;

        public JaldeLiaWebSocket() : this(null)
        {
        }

        public JaldeLiaWebSocket(string protocol)
        {
            this.protocol = protocol;
            socket = new ClientWebSocket();
            if (!string.IsNullOrWhiteSpace(protocol))
            {
                socket.Options.AddSubProtocol(protocol);
            }
        }

        public TimeSpan KeepAliveInterval
        {
            get { return socket.Options.KeepAliveInterval; }
            set { socket.Options.KeepAliveInterval = value; }
        }

        /// <summary>Verbindet ohne den im Benutzerkontext eingetragenen Proxy.</summary>
        public bool DisableProxy
        {
            get { return socket.Options.Proxy == null; }
            set { socket.Options.Proxy = value ? null : WebRequest.DefaultWebProxy; }
        }

        public async Task ConnectAsync(Uri address, CancellationToken token)
        {
            if (address == null) throw new ArgumentNullException("address");
            if (address.Scheme != "ws" && address.Scheme != "wss")
            {
                throw new ArgumentException("Die Relay-Adresse muss mit wss:// oder ws:// beginnen.");
            }
            await socket.ConnectAsync(address, token).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(protocol) && !string.Equals(socket.SubProtocol, protocol, StringComparison.Ordinal))
            {
                socket.Abort();
                throw new InvalidOperationException("Der Relay-Server hat das Fernwartungsprotokoll „" + protocol + "“ nicht bestätigt.");
            }
        }

        public async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken token)
        {
            await sendGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(buffer, messageType, endOfMessage, token).ConfigureAwait(false);
            }
            finally
            {
                sendGate.Release();
            }
        }

        /// <summary>
        /// Sendet einen Wert als eine Nachricht: byte[] als Binärnachricht, Text unverändert
        /// und alle anderen Objekte als JSON-Text (JavaScriptSerializer).
        /// </summary>
        public Task Send(object value)
        {
            byte[] binary = value as byte[];
            if (binary != null)
            {
                return SendAsync(new ArraySegment<byte>(binary), WebSocketMessageType.Binary, true, lifetime.Token);
            }
            string text = value as string ?? serializer.Serialize(value);
            return SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, lifetime.Token);
        }

        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
        {
            return socket.ReceiveAsync(buffer, token);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { lifetime.Cancel(); } catch { }
            socket.Dispose();
        }

        /// <summary>
        /// Hängt Rolle, Sitzung und Zweck als Abfrageparameter an die Relay-Adresse an,
        /// z. B. wss://relay/ws?role=host&amp;session=…&amp;purpose=relaytest.
        /// </summary>
        public static string BuildRelayUrl(string address, string role, string session, string purpose)
        {
            UriBuilder builder = new UriBuilder(new Uri((address ?? "").Trim()));
            StringBuilder query = new StringBuilder(builder.Query.TrimStart('?'));
            AppendQuery(query, "role", role);
            AppendQuery(query, "session", session);
            AppendQuery(query, "purpose", purpose);
            builder.Query = query.ToString();
            return builder.Uri.AbsoluteUri;
        }

        private static void AppendQuery(StringBuilder query, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (query.Length > 0) query.Append('&');
            query.Append(name).Append('=').Append(Uri.EscapeDataString(value.Trim()));
        }

        /// <summary>
        /// Prüft bei wss:// den TLS-Handshake mit dem Relay (Zertifikat und mindestens TLS 1.2).
        /// Bei ws:// gibt es keine Transportverschlüsselung, die geprüft werden könnte.
        /// </summary>
        public static void CheckTlsProfile(string address)
        {
            Uri uri = new Uri((address ?? "").Trim());
            if (uri.Scheme != "wss") return;
            int port = uri.IsDefaultPort ? 443 : uri.Port;
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult pending = client.BeginConnect(uri.DnsSafeHost, port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)))
                {
                    throw new TimeoutException("Zeitüberschreitung beim Verbindungsaufbau zu " + uri.Host + ":" + port + ".");
                }
                client.EndConnect(pending);
                using (SslStream tls = new SslStream(client.GetStream(), false))
                {
                    tls.ReadTimeout = 10000;
                    tls.WriteTimeout = 10000;
                    tls.AuthenticateAsClient(uri.DnsSafeHost, null, SslProtocols.Tls12 | SslProtocols.Tls13, false);
                    if (!tls.IsAuthenticated || !tls.IsEncrypted)
                    {
                        throw new AuthenticationException("Die TLS-Verbindung zu " + uri.Host + " konnte nicht bestätigt werden.");
                    }
                    if (tls.SslProtocol != SslProtocols.Tls12 && tls.SslProtocol != SslProtocols.Tls13)
                    {
                        throw new AuthenticationException("Der Relay-Server verwendet " + tls.SslProtocol + "; erforderlich ist TLS 1.2 oder neuer.");
                    }
                }
            }
        }

        /// <summary>Beschreibt eine Ausnahme samt innerer Ausnahmen und Fehlercodes in einer Zeile.</summary>
        public static string DescribeException(Exception exception)
        {
            if (exception == null) return "kein Fehler gemeldet";
            StringBuilder text = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (text.Length > 0) text.Append(" → ");
                text.Append(current.GetType().Name).Append(": ");
                if (current is OperationCanceledException)
                {
                    text.Append("Zeitüberschreitung oder abgebrochen");
                }
                else
                {
                    text.Append((current.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim());
                }
                WebSocketException webSocketError = current as WebSocketException;
                if (webSocketError != null)
                {
                    text.Append(" (WebSocketError ").Append(webSocketError.WebSocketErrorCode)
                        .Append(", Code 0x").Append(webSocketError.NativeErrorCode.ToString("X8")).Append(')');
                }
                SocketException socketError = current as SocketException;
                if (socketError != null)
                {
                    text.Append(" (SocketError ").Append(socketError.SocketErrorCode).Append(')');
                }
                WebException webError = current as WebException;
                if (webError != null)
                {
                    text.Append(" (Status ").Append(webError.Status);
                    HttpWebResponse response = webError.Response as HttpWebResponse;
                    if (response != null) text.Append(", HTTP ").Append((int)response.StatusCode);
                    text.Append(')');
                }
            }
            return text.ToString();
        }

        /// <summary>Übersetzt eine technische Rückmeldung des Relays in einen verständlichen Hinweis.</summary>
        public static string UserFriendlyMessage(string info)
        {
            string original = (info ?? "").Trim();
            if (original.Length == 0) return "Das Relay hat keine Rückmeldung gegeben.";
            string value = original.ToLowerInvariant();
            if (value.Contains("platformnotsupported") || value.Contains("betriebssystem nicht unterstützt"))
                return UnsupportedWindowsMessage();
            if (value.Contains("401") || value.Contains("403") || value.Contains("unauthorized") || value.Contains("forbidden"))
                return "Das Relay hat die Anmeldung abgelehnt. Technikerzugang und Berechtigung prüfen.";
            if (value.Contains("404"))
                return "Der Relay-Endpunkt wurde nicht gefunden. Die Adresse muss auf /ws enden.";
            if (value.Contains("timeout") || value.Contains("timed out") || value.Contains("zeitüberschreitung") || value.Contains("abgebrochen"))
                return "Zeitüberschreitung: Das Relay hat nicht rechtzeitig geantwortet.";
            if (value.Contains("certificate") || value.Contains("zertifikat") || value.Contains("ssl") || value.Contains("tls"))
                return "Die sichere TLS-Verbindung zum Relay konnte nicht hergestellt werden (Zertifikat prüfen).";
            if (value.Contains("refused") || value.Contains("verweigert"))
                return "Das Relay hat die Verbindung verweigert. Läuft der Relay-Dienst?";
            int lineEnd = original.IndexOfAny(new[] { '\r', '\n' });
            return lineEnd > 0 ? original.Substring(0, lineEnd) : original;
        }

        /// <summary>Hinweis für Windows-Versionen ohne System.Net.WebSockets (vor Windows 8).</summary>
        public static string UnsupportedWindowsMessage()
        {
            return "Dieses Betriebssystem unterstützt die benötigte WebSocket-Verbindung nicht (" + Environment.OSVersion.VersionString + "). " +
                "JALDELIA Fernwartung benötigt Windows 8 bzw. Windows Server 2012 oder neuer.";
        }
    }
}
