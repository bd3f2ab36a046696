// Stand-in of the JaldeLia WebSocket relay (setting "relay", product default wss://relay.helpdesk.example/ws), reached
// as ws://127.0.0.1:8780/ws (and as wss://relay.helpdesk.example/ws once run.sh has mapped that name). It carries the
// relay sessions with the remote input, and the one-shot requests the programs send through the relay
// (target list, technician PC registration, service/task/TA/update requests, TA operations over HTTP). Written from what
// the client code sends and expects; keeps its state in memory only.
//   join (role host|technician, channel data|control) -> joined | error {code: wrong-pin, offline, locked, not-allowed}
//   host: connection-approval, rotate-pin, remote-access-lock are consumed; host-telemetry and update-status are kept
//   (for the target list) and forwarded; a host answer carrying the requestId of a pending one-shot answers that one-shot.
//   relay -> host: technician-joined, technician-left, connection-request, peer-ready {channel}, peer-left
//   relay -> technician: connection-pending, connection-denied, peer-ready {channel}, peer-left
//   every other text and binary message goes host -> all technicians / technician -> host on the same channel.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JaldeLiaStandIns
{
    public static class RelayStandIn
    {
        private const string Protocol = "jaldelia-remote.v1";
        private static readonly object sync = new object();
        private static readonly Dictionary<string, RelaySession> sessions = new Dictionary<string, RelaySession>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, TaskCompletionSource<JsonObject>> pendingRequests = new Dictionary<string, TaskCompletionSource<JsonObject>>();
        private static readonly Dictionary<string, TaOperation> taOperations = new Dictionary<string, TaOperation>();
        private static readonly Dictionary<string, JsonObject> registeredDevices = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        private sealed class Peer
        {
            public WebSocket Socket;
            public string Channel;
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        }

        private sealed class Technician
        {
            public string ConnectionId;
            public JsonObject Join;
            public Peer Data, Control;
            public bool Accepted, Announced, LeftSent, Denied;
            public readonly List<(string Channel, WebSocketMessageType Type, byte[] Data)> Held = new List<(string, WebSocketMessageType, byte[])>();
            public Peer On(string channel) { return channel == "control" ? Control : Data; }
        }

        private sealed class RelaySession
        {
            public string Id;
            public Peer HostData, HostControl;
            public JsonObject HostJoin;
            public string Pin = "", Challenge = "";
            public DateTime LockUntilUtc = DateTime.MinValue;
            public JsonObject Telemetry, UpdateStatus;
            public DateTime LastStatusUtc;
            public readonly List<Technician> Technicians = new List<Technician>();
            public Peer HostOn(string channel) { return channel == "control" ? HostControl : HostData; }
        }

        private sealed class TaOperation
        {
            public string Message = "";
            public bool Completed, ResultOk;
        }

        public static void Map(WebApplication app)
        {
            // Also under the product default wss://relay.helpdesk.example/ws, which run.sh maps to 127.0.0.1.
            string[] hosts = { "*:" + Ports.Relay, "relay.helpdesk.example:" + Ports.UpdateHost };
            app.Map("/ws", (RequestDelegate)Accept).RequireHost(hosts);
            foreach (string path in new[] { "/api/ta-operation", "/relay/api/ta-operation" })
            {
                app.MapPost(path, (Func<HttpContext, Task<IResult>>)StartTaOperation).RequireHost(hosts);
                app.MapGet(path + "/{id}", (string id) => ReadTaOperation(id)).RequireHost(hosts);
            }
        }

        private static async Task Accept(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync("WebSocket erwartet.");
                return;
            }
            string protocol = context.WebSockets.WebSocketRequestedProtocols.Contains(Protocol) ? Protocol : null;
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync(protocol);
            // Relay-Test der Einstellungen: nur Verbindungsaufbau mit bestätigtem Unterprotokoll.
            if (context.Request.Query["purpose"] == "relaytest")
            {
                while (await Receive(socket) != null) { }
                return;
            }
            var first = await Receive(socket);
            JsonObject message = first != null && first.Value.Type == WebSocketMessageType.Text ? Parse(first.Value.Data) : null;
            if (message == null)
            {
                await Close(socket, "invalid message");
                return;
            }
            string type = Str(message, "type");
            if (type == "join")
            {
                await Join(socket, message);
                return;
            }
            JsonObject answer = type == "list-targets" ? ListTargets(message)
                : type == "register-device" ? RegisterDevice(message)
                : await OneShot(message);
            await SendTo(socket, answer);
            while (await Receive(socket) != null) { }
        }

        private static async Task Join(WebSocket socket, JsonObject join)
        {
            Peer peer = new Peer { Socket = socket, Channel = Str(join, "channel") == "control" ? "control" : "data" };
            string id = Normalize(Str(join, "session"));
            if (Str(join, "role") == "host")
            {
                await JoinHost(peer, id, join);
                return;
            }
            await JoinTechnician(peer, id, join);
        }

        private static async Task JoinHost(Peer peer, string id, JsonObject join)
        {
            RelaySession session;
            List<Technician> present, ended = new List<Technician>();
            lock (sync)
            {
                if (!sessions.TryGetValue(id, out session)) sessions[id] = session = new RelaySession { Id = id };
                if (peer.Channel == "control") session.HostControl = peer; else session.HostData = peer;
                session.HostJoin = join;
                session.Pin = Str(join, "pin");
                session.LockUntilUtc = ParseUtc(Str(join, "accessLockUntilUtc"));
                if (peer.Channel == "data") session.Challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                session.LastStatusUtc = DateTime.UtcNow;
                present = session.Technicians.Where(t => t.Accepted && !t.LeftSent).ToList();
                // Meldet sich der Host mit Zugriffssperre wieder an, hat der Benutzer die Fernwartung beendet.
                if (session.LockUntilUtc > DateTime.UtcNow)
                {
                    foreach (Technician technician in present) technician.LeftSent = true;
                    ended = present;
                    present = new List<Technician>();
                }
            }
            foreach (Technician technician in ended)
            {
                await CloseOutput(technician.Data, "Der Ziel-PC hat die Fernwartung beendet.");
                await CloseOutput(technician.Control, "Der Ziel-PC hat die Fernwartung beendet.");
            }
            await Send(peer, new JsonObject { ["type"] = "joined", ["session"] = id, ["channel"] = peer.Channel });
            // Ein wieder angemeldeter Host findet die wartenden Techniker vor.
            foreach (Technician technician in present)
            {
                if (peer.Channel == "data") await Send(peer, TechnicianJoined(technician));
                await PeerReady(session, technician, peer.Channel);
            }
            try
            {
                while (true)
                {
                    var received = await Receive(peer.Socket);
                    if (received == null) break;
                    await FromHost(session, peer, received.Value.Type, received.Value.Data);
                }
            }
            finally
            {
                List<Technician> waiting = new List<Technician>();
                lock (sync)
                {
                    if (session.HostData == peer) { session.HostData = null; waiting = session.Technicians.ToList(); }
                    if (session.HostControl == peer) session.HostControl = null;
                    RemoveIfEmpty(session);
                }
                foreach (Technician technician in waiting) await Send(technician.Data, new JsonObject { ["type"] = "peer-left" });
            }
        }

        private static async Task JoinTechnician(Peer peer, string id, JsonObject join)
        {
            RelaySession session;
            Technician technician = null;
            string code = null, reason = null;
            bool created = false;
            lock (sync)
            {
                sessions.TryGetValue(id, out session);
                if (session == null || session.HostData == null) { code = "offline"; reason = "Der Ziel-PC " + id + " ist nicht mit dem Relay verbunden."; }
                else
                {
                    string connectionId = Str(join, "requestId").Length > 0 ? Str(join, "requestId") : Guid.NewGuid().ToString("N");
                    technician = session.Technicians.FirstOrDefault(t => t.ConnectionId == connectionId);
                    if (technician != null && technician.LeftSent && !technician.Denied)
                    {
                        // Schon abgemeldet: der zweite Kanal derselben Verbindung kommt nicht mehr hinein. Nach einer Ablehnung
                        // kommt er noch hinein, denn erst danach liest der Techniker connection-denied auf dem Daten-Kanal.
                        code = "denied"; reason = "Der Benutzer hat die Fernwartung nicht freigegeben."; technician = null;
                    }
                    else if (technician == null && session.LockUntilUtc > DateTime.UtcNow) { code = "locked"; reason = "Der Ziel-PC hat neue Fernwartungen bis " + session.LockUntilUtc.ToLocalTime().ToString("HH:mm") + " Uhr gesperrt."; }
                    else if (technician == null && !Allowed(session, Str(join, "companyHash"), Str(join, "technicianId"))) { code = "not-allowed"; reason = "supporter not allowed"; }
                    else if (technician == null)
                    {
                        bool? access = CheckAccess(session, join);
                        if (access == false) { code = "wrong-pin"; reason = "wrong pin"; }
                        else
                        {
                            technician = new Technician { ConnectionId = connectionId, Join = join, Accepted = access == true };
                            session.Technicians.Add(technician);
                            created = true;
                        }
                    }
                    else if (Str(join, "pin") != Str(technician.Join, "pin") || Str(join, "proof") != Str(technician.Join, "proof"))
                    {
                        code = "wrong-pin"; reason = "wrong pin"; technician = null;
                    }
                    if (technician != null)
                    {
                        if (peer.Channel == "control") technician.Control = peer; else technician.Data = peer;
                    }
                }
            }
            if (technician == null)
            {
                await Send(peer, new JsonObject { ["type"] = "error", ["code"] = code, ["message"] = reason });
                await Close(peer.Socket, code);
                return;
            }
            await Send(peer, new JsonObject { ["type"] = "joined", ["session"] = id, ["channel"] = peer.Channel });
            if (technician.Accepted) await Admit(session, technician, peer.Channel);
            else if (created)
            {
                // Ohne Passwort bzw. Nachweis entscheidet der Benutzer am Ziel-PC.
                await Send(peer, new JsonObject { ["type"] = "connection-pending" });
                await Send(session.HostData, new JsonObject { ["type"] = "connection-request", ["connectionId"] = technician.ConnectionId, ["technicianId"] = Str(join, "technicianId"), ["technicianName"] = Str(join, "technicianName"), ["companyName"] = Str(join, "companyName") });
            }
            try
            {
                while (true)
                {
                    var received = await Receive(peer.Socket);
                    if (received == null) break;
                    Peer host = null;
                    lock (sync)
                    {
                        if (!technician.Accepted) technician.Held.Add((peer.Channel, received.Value.Type, received.Value.Data));
                        else host = session.HostOn(peer.Channel);
                    }
                    await Send(host, received.Value.Type, received.Value.Data);
                }
            }
            finally
            {
                bool left = false, last = false;
                Peer host;
                lock (sync)
                {
                    if (technician.Data == peer) technician.Data = null;
                    if (technician.Control == peer) technician.Control = null;
                    if (technician.Accepted && !technician.LeftSent)
                    {
                        technician.LeftSent = left = true;
                        last = !session.Technicians.Any(t => t.Accepted && !t.LeftSent);
                    }
                    else if (!technician.Accepted) technician.LeftSent = true;
                    if (technician.Data == null && technician.Control == null) session.Technicians.Remove(technician);
                    host = session.HostData;
                    RemoveIfEmpty(session);
                }
                if (left) await Send(host, new JsonObject { ["type"] = "technician-left", ["connectionId"] = technician.ConnectionId });
                if (last) await Send(host, new JsonObject { ["type"] = "peer-left" });
            }
        }

        // true: Passwort bzw. Nachweis stimmt, false: abgelehnt, null: weder noch (Freigabe durch den Benutzer).
        private static bool? CheckAccess(RelaySession session, JsonObject join)
        {
            string proof = Str(join, "proof"), pin = Str(join, "pin");
            if (proof.Length > 0)
            {
                string verifier = Str(session.HostJoin, "unattendedVerifier");
                if (!Bool(session.HostJoin, "unattended") || verifier.Length == 0) return false;
                byte[] expected = HMACSHA256.HashData(Convert.FromHexString(verifier), Encoding.UTF8.GetBytes(session.Challenge));
                byte[] given;
                try { given = Convert.FromHexString(proof); } catch (FormatException) { return false; }
                return CryptographicOperations.FixedTimeEquals(expected, given);
            }
            if (pin.Length > 0) return pin == session.Pin;
            return null;
        }

        private static async Task Admit(RelaySession session, Technician technician, string channel)
        {
            Peer host;
            bool announce;
            lock (sync)
            {
                host = session.HostData;
                announce = !technician.Announced;
                technician.Announced = true;
            }
            if (announce) await Send(host, TechnicianJoined(technician));
            await PeerReady(session, technician, channel);
        }

        private static JsonObject TechnicianJoined(Technician technician)
        {
            return new JsonObject { ["type"] = "technician-joined", ["connectionId"] = technician.ConnectionId, ["technicianId"] = Str(technician.Join, "technicianId"), ["technicianName"] = Str(technician.Join, "technicianName"), ["companyName"] = Str(technician.Join, "companyName") };
        }

        private static async Task PeerReady(RelaySession session, Technician technician, string channel)
        {
            Peer host, own;
            lock (sync) { host = session.HostOn(channel); own = technician.On(channel); }
            if (host == null || own == null) return;
            await Send(own, new JsonObject { ["type"] = "peer-ready", ["channel"] = channel });
            await Send(host, new JsonObject { ["type"] = "peer-ready", ["channel"] = channel });
        }

        private static async Task FromHost(RelaySession session, Peer peer, WebSocketMessageType type, byte[] data)
        {
            JsonObject message = type == WebSocketMessageType.Text ? Parse(data) : null;
            string kind = message == null ? "" : Str(message, "type");
            if (kind == "connection-approval")
            {
                await Approve(session, Str(message, "connectionId"), Bool(message, "accepted"));
                return;
            }
            lock (sync)
            {
                if (kind == "rotate-pin" && Str(message, "pin").Length > 0) { session.Pin = Str(message, "pin"); return; }
                if (kind == "remote-access-lock") { session.LockUntilUtc = ParseUtc(Str(message, "untilUtc")); return; }
                if (kind == "host-telemetry") { session.Telemetry = message; session.LastStatusUtc = DateTime.UtcNow; }
                if (kind == "update-status") { session.UpdateStatus = message; session.LastStatusUtc = DateTime.UtcNow; }
                string requestId = message == null ? "" : Str(message, "requestId");
                TaskCompletionSource<JsonObject> waiting;
                if (requestId.Length > 0 && pendingRequests.Remove(requestId, out waiting)) { waiting.TrySetResult(message); return; }
                TaOperation operation;
                if (requestId.Length > 0 && kind.StartsWith("ta-operation-") && taOperations.TryGetValue(requestId, out operation))
                {
                    operation.Message = Str(message, "message");
                    if (kind == "ta-operation-result") { operation.Completed = true; operation.ResultOk = Bool(message, "ok"); }
                    return;
                }
            }
            List<Peer> targets;
            lock (sync) targets = session.Technicians.Where(t => t.Accepted && !t.LeftSent).Select(t => t.On(peer.Channel)).Where(p => p != null).ToList();
            foreach (Peer target in targets) await Send(target, type, data);
        }

        private static async Task Approve(RelaySession session, string connectionId, bool accepted)
        {
            Technician technician;
            List<(string Channel, WebSocketMessageType Type, byte[] Data)> held;
            lock (sync)
            {
                technician = session.Technicians.FirstOrDefault(t => t.ConnectionId == connectionId && !t.Accepted && !t.LeftSent);
                if (technician == null) return;
                held = technician.Held.ToList();
                technician.Held.Clear();
                if (accepted) technician.Accepted = true;
                else technician.LeftSent = technician.Denied = true;
            }
            if (!accepted)
            {
                await Send(technician.Data ?? technician.Control, new JsonObject { ["type"] = "connection-denied" });
                return;
            }
            await Admit(session, technician, "data");
            await PeerReady(session, technician, "control");
            foreach (var item in held)
            {
                Peer host;
                lock (sync) host = session.HostOn(item.Channel);
                await Send(host, item.Type, item.Data);
            }
        }

        private static JsonObject ListTargets(JsonObject request)
        {
            JsonArray targets = new JsonArray();
            lock (sync)
            {
                foreach (RelaySession session in sessions.Values)
                {
                    if (session.HostData == null || session.HostJoin == null || !Allowed(session, Str(request, "companyHash"), Str(request, "supporterId"))) continue;
                    JsonObject target = new JsonObject();
                    if (session.Telemetry != null)
                        foreach (var pair in session.Telemetry) if (pair.Key != "type") target[pair.Key] = pair.Value == null ? null : pair.Value.DeepClone();
                    target["session"] = session.Id;
                    foreach (string key in new[] { "name", "clientVersion", "windowsVersion", "computerName", "windowsUser", "unattendedSalt" })
                        if (Str(target, key).Length == 0) target[key] = Str(session.HostJoin, key);
                    target["unattended"] = Bool(session.HostJoin, "unattended");
                    target["challenge"] = session.Challenge;
                    target["lastStatusUtc"] = session.LastStatusUtc.ToString("o");
                    if (session.UpdateStatus != null)
                    {
                        target["updateState"] = Str(session.UpdateStatus, "state");
                        target["updateMessage"] = Str(session.UpdateStatus, "message");
                        target["updateProgress"] = Str(session.UpdateStatus, "progress");
                        target["updateStatusAtUtc"] = session.LastStatusUtc.ToString("o");
                    }
                    targets.Add(target);
                }
            }
            return new JsonObject { ["type"] = "list-targets-result", ["ok"] = true, ["message"] = targets.Count + " Ziel-PC(s) angemeldet.", ["targets"] = targets };
        }

        private static JsonObject RegisterDevice(JsonObject request)
        {
            string deviceId = Normalize(Str(request, "deviceId"));
            if (deviceId.Length == 0)
                return new JsonObject { ["type"] = "register-device-result", ["ok"] = false, ["message"] = "Die Geräte-ID fehlt." };
            lock (sync) registeredDevices[deviceId] = request;
            return new JsonObject { ["type"] = "register-device-result", ["ok"] = true, ["deviceId"] = deviceId, ["message"] = "Techniker-PC " + deviceId + " ist beim Relay registriert." };
        }

        // Einmalige Anfrage an den Host einer Sitzung (Dienste, Aufgaben, TA, Update): das Relay reicht sie mit
        // einer requestId weiter und antwortet mit <type>-result aus der Antwort des Hosts.
        private static async Task<JsonObject> OneShot(JsonObject request)
        {
            string type = Str(request, "type");
            string resultType = type + "-result";
            Peer host;
            RelaySession session;
            lock (sync)
            {
                sessions.TryGetValue(Normalize(Str(request, "session")), out session);
                host = session == null ? null : session.HostData;
            }
            if (host == null) return new JsonObject { ["type"] = resultType, ["ok"] = false, ["message"] = "Der Ziel-PC ist nicht mit dem Relay verbunden." };
            if (!Allowed(session, Str(request, "companyHash"), Str(request, "supporterId"))) return new JsonObject { ["type"] = resultType, ["ok"] = false, ["message"] = "supporter not allowed" };
            string requestId = Guid.NewGuid().ToString("N");
            JsonObject forward = (JsonObject)request.DeepClone();
            forward.Remove("apiToken");
            forward["requestId"] = requestId;
            if (type == "ta-config" && Bool(request, "enabled"))
            {
                // Der TA-Notfall des Ziel-PCs meldet sich mit dem JALDELIA-Schlüssel des einrichtenden Technikers beim JALDELIA-Stand-in.
                forward["taEmergencyTicketToken"] = Str(request, "apiToken");
                forward["taEmergencyTicketEndpoint"] = "https://127.0.0.1:" + Ports.JaldeLia + "/api/ta-emergency-ticket.php";
            }
            if (type == "update-target")
            {
                // Der Host bestätigt ein Update nicht mit requestId, sondern meldet den Fortschritt per update-status.
                forward["type"] = "update-request";
                await Send(host, forward);
                return new JsonObject { ["type"] = resultType, ["ok"] = true, ["message"] = "Updateauftrag an " + session.Id + " übergeben." };
            }
            TaskCompletionSource<JsonObject> answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync) pendingRequests[requestId] = answer;
            await Send(host, forward);
            if (await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(110))) != answer.Task)
            {
                lock (sync) pendingRequests.Remove(requestId);
                return new JsonObject { ["type"] = resultType, ["ok"] = false, ["message"] = "Der Ziel-PC hat nicht rechtzeitig geantwortet." };
            }
            JsonObject reply = answer.Task.Result;
            return new JsonObject { ["type"] = resultType, ["requestId"] = requestId, ["ok"] = Bool(reply, "ok"), ["message"] = Str(reply, "message") };
        }

        private static async Task<IResult> StartTaOperation(HttpContext context)
        {
            JsonObject request;
            using (StreamReader reader = new StreamReader(context.Request.Body, Encoding.UTF8)) request = Parse(Encoding.UTF8.GetBytes(await reader.ReadToEndAsync()));
            if (request == null) return Results.Json(new { ok = false, message = "Ungültiger TA-Auftrag." }, statusCode: 400);
            Peer host;
            RelaySession session;
            lock (sync)
            {
                sessions.TryGetValue(Normalize(Str(request, "session")), out session);
                host = session == null ? null : session.HostData;
            }
            if (host == null) return Results.Json(new { ok = false, message = "Der Ziel-PC ist nicht mit dem Relay verbunden." });
            if (!Allowed(session, Str(request, "companyHash"), Str(request, "supporterId"))) return Results.Json(new { ok = false, message = "supporter not allowed" });
            string requestId = Guid.NewGuid().ToString("N");
            lock (sync) taOperations[requestId] = new TaOperation { Message = "TA-Auftrag wurde an den Ziel-PC übergeben." };
            await Send(host, new JsonObject { ["type"] = "ta-operation", ["requestId"] = requestId, ["action"] = Str(request, "action"), ["programErrorConfirmed"] = Bool(request, "programErrorConfirmed"), ["technicianName"] = Str(request, "technicianName") });
            return Results.Json(new { ok = true, request_id = requestId });
        }

        private static IResult ReadTaOperation(string id)
        {
            lock (sync)
            {
                TaOperation operation;
                if (!taOperations.TryGetValue(id, out operation)) return Results.Json(new { ok = false, message = "Unbekannter TA-Auftrag." }, statusCode: 404);
                return Results.Json(new { ok = true, request_id = id, message = operation.Message, completed = operation.Completed, result_ok = operation.ResultOk });
            }
        }

        // Leere Freigabelisten erlauben jeden Techniker; sonst muss Firmen-Hash oder Supporter-ID darin stehen.
        private static bool Allowed(RelaySession session, string companyHash, string supporterId)
        {
            string[] companies = List(Str(session.HostJoin, "allowedCompanyHashes"));
            string[] supporters = List(Str(session.HostJoin, "allowedSupporterIds"));
            if (companies.Length == 0 && supporters.Length == 0) return true;
            return companies.Contains((companyHash ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                || supporters.Contains((supporterId ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
        }

        private static string[] List(string value)
        {
            return value.Split(new[] { '\r', '\n', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        private static void RemoveIfEmpty(RelaySession session)
        {
            if (session.HostData == null && session.HostControl == null && session.Technicians.Count == 0 && sessions.TryGetValue(session.Id, out RelaySession current) && current == session)
                sessions.Remove(session.Id);
        }

        private static string Normalize(string session)
        {
            return new string((session ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        }

        private static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed) ? parsed : DateTime.MinValue;
        }

        private static JsonObject Parse(byte[] data)
        {
            try { return JsonNode.Parse(data) as JsonObject; }
            catch (JsonException) { return null; }
        }

        private static string Str(JsonObject message, string key)
        {
            JsonNode node = message == null ? null : message[key];
            if (node == null) return "";
            return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
        }

        private static bool Bool(JsonObject message, string key)
        {
            string value = Str(message, key);
            return value == "true" || value == "1" || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<(WebSocketMessageType Type, byte[] Data)?> Receive(WebSocket socket)
        {
            byte[] buffer = new byte[65536];
            using MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return (result.MessageType, message.ToArray());
                }
            }
            catch (Exception exception) when (exception is WebSocketException || exception is OperationCanceledException || exception is IOException || exception is ObjectDisposedException)
            {
                return null;
            }
        }

        private static Task Send(Peer peer, JsonObject message)
        {
            return Send(peer, WebSocketMessageType.Text, Encoding.UTF8.GetBytes(message.ToJsonString()));
        }

        private static async Task Send(Peer peer, WebSocketMessageType type, byte[] data)
        {
            if (peer == null) return;
            await peer.Gate.WaitAsync();
            try
            {
                if (peer.Socket.State == WebSocketState.Open) await peer.Socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None);
            }
            catch (Exception exception) when (exception is WebSocketException || exception is OperationCanceledException || exception is IOException || exception is ObjectDisposedException)
            {
                // Die Leseschleife dieses Sockets bemerkt den Abbruch und meldet die Gegenstelle ab.
            }
            finally { peer.Gate.Release(); }
        }

        private static Task SendTo(WebSocket socket, JsonObject message)
        {
            return Send(new Peer { Socket = socket }, message);
        }

        // Schließt die Sendeseite eines Sockets, dessen Leseschleife an anderer Stelle läuft.
        private static async Task CloseOutput(Peer peer, string reason)
        {
            if (peer == null) return;
            await peer.Gate.WaitAsync();
            try
            {
                if (peer.Socket.State == WebSocketState.Open) await peer.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
            }
            catch (Exception exception) when (exception is WebSocketException || exception is IOException || exception is ObjectDisposedException)
            {
            }
            finally { peer.Gate.Release(); }
        }

        private static async Task Close(WebSocket socket, string reason)
        {
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
                while (await Receive(socket) != null) { }
            }
            catch (Exception exception) when (exception is WebSocketException || exception is IOException || exception is ObjectDisposedException)
            {
            }
        }
    }
}
