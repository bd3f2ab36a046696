// Stand-in of the JALDELIA web server (sign-in and ticket system) on https://127.0.0.1:8443, for the technician
// program: program-login.php (e-mail + password, then a 2FA code; single sign-on links),
// program-enroll.php (one-time enrollment tokens), program-heartbeat.php, remote-api.php?action=... (handshake,
// authorisation, launch/update/alert pollers, tickets, sessions, screenshots, log events, device credentials,
// device catalog, device tickets, server protocol, active technicians, block technician, app-logout), api/remote_access.php
// (relay test), api/ta-emergency-ticket.php (TA emergency tickets of support PCs), sso.php and index.php (the web
// pages a single sign-on link opens). All state is in memory.
// Every call but login/enroll needs "Authorization: Bearer <program key>"; keys are ct[ka]_<24hex>.<64hex>, random.
//
// Start-up data: one administrator, e-mail techniker@jaldelia.test, password JaldeLia-Technik-1 (name Tina Technik).
// The 2FA code of each login is random; the stand-in prints it to its console (/tmp/work/standins.log) and
// GET /standin/2fa?email=... returns the newest one.
// Stand-in-only admin endpoints (no part of JALDELIA; JSON body or query parameters; answer JSON):
//   POST /standin/users {email, password, first_name, last_name, role, show_offline} -> user_id (add a user; role admin|technician;
//                                                                        show_offline = the program_show_offline JALDELIA hands the user's programs)
//   POST /standin/program-key {email, name}                              -> program_key    (a ctk_ program key, as JALDELIA's admin page makes)
//   POST /standin/enrollment {email}                                     -> token          (one-time enrollment token, 10 minutes)
//   POST /standin/launch {email, pc_id, pc_pin, pc_user, company_name, subject, device_identifier, update_release, method, automatic}
//                                                                        -> ticket_id, ticket_no (a ticket waiting for the launch poller;
//                                                                        with without_ticket:true a launch without a ticket that carries
//                                                                        pc_id, pc_pin and pc_user itself, ticket_id 0)
//   POST /standin/update {email, target_release, computer_name, device_identifier, download_url, installer_asset_url,
//                         installer_sha256, installer_stable_access_release, effective_at} -> request_id, device_identifier
//   POST /standin/alert {email, ticket_id | pc_id, company_name, subject, body, source, priority_label} -> alert_id, ticket_id, ticket_no
//   POST /standin/device-lock {device_id, locked}                        (authorize-remote-session then refuses the device)
//   GET  /standin/ticket?id=   GET /standin/tickets?device_id=   GET /standin/device?id=   GET /standin/update?id=   GET /standin/sso?email=   (what was stored)
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JaldeLiaStandIns
{
    public static class JaldeLiaStandIn
    {
        sealed class User { public long Id; public string Email = "", Password = "", FirstName = "", LastName = "", Phone = "", Role = "technician", RelayPassword = ""; public bool Blocked, ShowOffline; public string Name => (FirstName + " " + LastName).Trim(); }
        sealed class AppKey { public string Key = "", Name = "", Agent = ""; public User User; public DateTime LastUsed; public bool Revoked; }
        sealed class OneTime { public string Token = "", Code = "", Path = "", LoginUrl = ""; public User User; public DateTime Expires; public bool Used; public int Failures; }
        sealed class Note { public string At = "", Author = "", Event = "", Message = ""; }
        sealed class Attachment { public string At = "", FileName = ""; public long Size; public bool Automatic; }
        sealed class Ticket
        {
            public long Id; public User Owner; public string No = "", Status = "offen", Priority = "normal", Subject = "", Company = "", PcId = "", PcPin = "", PcUser = "",
                DeviceIdentifier = "", UpdateRelease = "", Created = "", Updated = "";
            public bool Emergency;
            public List<Note> Notes = new(); public List<Attachment> Attachments = new();
        }
        sealed class Launch { public Ticket Ticket; public User Owner; public string Method = "", PcId = "", PcPin = "", PcUser = ""; public bool Automatic, Claimed; }
        sealed class UpdateRequest { public long Id; public User User; public JsonObject Data; public string DeviceIdentifier = "", Status = "offen", ResultRelease = ""; public long Duration; public bool Claimed; }
        sealed class Alert { public long Id; public User User; public Ticket Ticket; public string Source = "", PriorityLabel = "", Subject = "", Body = ""; public bool Done; }
        sealed class Session { public string Key = "", PcId = "", ComputerName = "", WindowsUser = "", TechnicianName = "", ClientVersion = "", Started = "", Notes = ""; public Ticket Ticket; public User User; public bool Finished; public long Duration; }
        sealed class Device { public string Id = "", Name = "", Ip = "", Platform = "", LastSeen = "", Group = "", Password = ""; public bool Locked; public JsonObject Alert; }
        sealed class LogEntry { public User User; public string TicketNo = "", Ip = "", Action = "", Details = "", At = ""; }
        sealed class Refused : Exception { public readonly int Status; public Refused(int status, string message) : base(message) { Status = status; } }

        static readonly object Sync = new();
        static readonly List<User> Users = new();
        static readonly List<AppKey> Keys = new();
        static readonly List<OneTime> PendingLogins = new(), Enrollments = new(), SsoLinks = new();
        static readonly List<Ticket> Tickets = new();
        static readonly List<Launch> Launches = new();
        static readonly List<UpdateRequest> Updates = new();
        static readonly List<Alert> Alerts = new();
        static readonly List<Session> Sessions = new();
        static readonly Dictionary<string, Device> Devices = new(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> Groups = new();
        static readonly List<LogEntry> Logs = new();
        static readonly JsonObject RemoteSettings = new() { ["start_screenshot"] = true, ["auto_ticket"] = true };
        static long nextId = 1000;
        static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        const string TenantName = "JALDELIA Stand-in Mandant";

        public static void Map(WebApplication app)
        {
            string host = "*:" + Ports.JaldeLia;
            AddUser("techniker@jaldelia.test", "JaldeLia-Technik-1", "Tina", "Technik", "admin");
            app.MapPost("/program-login.php", c => Run(c, ProgramLogin)).RequireHost(host);
            app.MapPost("/program-enroll.php", c => Run(c, ProgramEnroll)).RequireHost(host);
            app.MapPost("/program-heartbeat.php", c => Run(c, (ctx, body) => { AppKey k = Caller(ctx); return new { ok = true, program_key = k.Key, program_show_offline = k.User.ShowOffline, role = k.User.Role }; })).RequireHost(host);
            app.MapPost("/remote-api.php", c => Run(c, RemoteApi)).RequireHost(host);
            app.MapPost("/api/remote_access.php", c => Run(c, RemoteAccess)).RequireHost(host);
            app.MapPost("/api/ta-emergency-ticket.php", c => Run(c, TaEmergency)).RequireHost(host);
            app.MapGet("/sso.php", SsoPage).RequireHost(host);
            app.MapGet("/index.php", WebPage).RequireHost(host);
            app.MapPost("/standin/users", c => Run(c, (ctx, b) =>
            {
                User user = AddUser(S(b, "email"), Raw(b, "password"), S(b, "first_name"), S(b, "last_name"), S(b, "role"));
                user.ShowOffline = B(b, "show_offline");
                return new { ok = true, user_id = user.Id };
            })).RequireHost(host);
            app.MapPost("/standin/program-key", c => Run(c, (ctx, b) => new { ok = true, program_key = NewKey(UserByEmail(b), "ctk", S(b, "name") == "" ? "Programmschlüssel" : S(b, "name")).Key })).RequireHost(host);
            app.MapGet("/standin/2fa", c => Run(c, (ctx, b) =>
            {
                OneTime pending = PendingLogins.LastOrDefault(p => p.User == UserByEmail(b) && !p.Used) ?? throw new Refused(404, "Keine offene Anmeldung.");
                return new { ok = true, code = pending.Code };
            })).RequireHost(host);
            app.MapPost("/standin/enrollment", c => Run(c, (ctx, b) =>
            {
                OneTime token = new() { Token = "cte_" + Hex(32), User = UserByEmail(b), Expires = DateTime.UtcNow.AddMinutes(10) };
                Enrollments.Add(token);
                return new { ok = true, token = token.Token };
            })).RequireHost(host);
            app.MapPost("/standin/launch", c => Run(c, QueueLaunch)).RequireHost(host);
            app.MapPost("/standin/update", c => Run(c, QueueUpdate)).RequireHost(host);
            app.MapPost("/standin/alert", c => Run(c, QueueAlert)).RequireHost(host);
            app.MapPost("/standin/device-lock", c => Run(c, (ctx, b) => { DeviceFor(Required(b, "device_id")).Locked = B(b, "locked"); return new { ok = true }; })).RequireHost(host);
            app.MapGet("/standin/ticket", c => Run(c, (ctx, b) => new { ok = true, ticket = TicketJson(TicketById(L(b, "id")), true) })).RequireHost(host);
            app.MapGet("/standin/tickets", c => Run(c, (ctx, b) => new { ok = true, tickets = Tickets.Where(t => string.Equals(t.PcId, S(b, "device_id"), StringComparison.OrdinalIgnoreCase)).Select(t => TicketJson(t, true)).ToList() })).RequireHost(host);
            app.MapGet("/standin/device", c => Run(c, (ctx, b) =>
            {
                Device d = Devices.TryGetValue(S(b, "id"), out Device found) ? found : throw new Refused(404, "Gerät unbekannt.");
                return new { ok = true, device = new { device_id = d.Id, device_name = d.Name, ip_address = d.Ip, platform = d.Platform, last_seen = d.LastSeen, group_name = d.Group, has_password = d.Password.Length > 0, locked = d.Locked, alert = d.Alert } };
            })).RequireHost(host);
            app.MapGet("/standin/update", c => Run(c, (ctx, b) =>
            {
                UpdateRequest u = Updates.FirstOrDefault(x => x.Id == L(b, "id")) ?? throw new Refused(404, "Updatefreigabe unbekannt.");
                return new { ok = true, status = u.Status, claimed = u.Claimed, result_release = u.ResultRelease, duration_seconds = u.Duration };
            })).RequireHost(host);
            app.MapGet("/standin/sso", c => Run(c, (ctx, b) => new { ok = true, links = SsoLinks.Where(l => l.User == UserByEmail(b)).Select(l => new { return_path = l.Path, login_url = l.LoginUrl, used = l.Used }).ToList() })).RequireHost(host);
        }

        // ---------- sign-in ----------

        static object ProgramLogin(HttpContext c, JsonObject b)
        {
            if (b.ContainsKey("return"))
            {
                AppKey k = Caller(c);
                string path = S(b, "return").TrimStart('/');
                if (path.Contains("://") || path.StartsWith("/")) throw new Refused(400, "Ungültige Rücksprungadresse.");
                OneTime link = new() { Token = Hex(24), User = k.User, Path = path, Expires = DateTime.UtcNow.AddMinutes(2) };
                link.LoginUrl = BaseUrl(c) + "/sso.php?token=" + link.Token;
                SsoLinks.Add(link);
                return new { ok = true, login_url = link.LoginUrl, return_path = path };
            }
            if (b.ContainsKey("status_only"))
            {
                AppKey k = Caller(c);
                return new { ok = true, app_access_active = true, program_key = k.Key, program_show_offline = k.User.ShowOffline };
            }
            if (b.ContainsKey("pending_token"))
            {
                OneTime pending = PendingLogins.FirstOrDefault(p => p.Token == S(b, "pending_token") && !p.Used && p.Expires > DateTime.UtcNow)
                    ?? throw new Refused(401, "Die Anmeldung ist abgelaufen. Bitte erneut mit E-Mail und Passwort anmelden.");
                if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(S(b, "code")), System.Text.Encoding.UTF8.GetBytes(pending.Code)))
                {
                    if (++pending.Failures >= 5) pending.Used = true;
                    throw new Refused(401, "Der 2FA-Code ist falsch oder abgelaufen.");
                }
                pending.Used = true;
                AppKey key = NewKey(pending.User, "cta", "App-Zugang vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                Log(pending.User, c, "program.login", "", new { program_name = key.Name });
                return new { ok = true, app_access_active = true, program_key = key.Key, program_show_offline = key.User.ShowOffline, return_path = "", login_url = "", new_device_code_required = false };
            }
            User user = Users.FirstOrDefault(u => string.Equals(u.Email, S(b, "email"), StringComparison.OrdinalIgnoreCase));
            if (user == null || user.Password != Raw(b, "password")) throw new Refused(401, "E-Mail oder Passwort ist falsch.");
            if (user.Blocked) throw new Refused(403, "Dieser Benutzer ist in JALDELIA gesperrt.");
            OneTime login = new() { Token = Hex(24), User = user, Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), Expires = DateTime.UtcNow.AddMinutes(10) };
            PendingLogins.Add(login);
            Console.WriteLine("[JALDELIA] 2FA-Code für " + user.Email + ": " + login.Code + " (10 Minuten gültig)");
            return new { ok = true, needs_2fa = true, pending_token = login.Token, message = "Bitte den 2FA-Code eingeben." };
        }

        static object ProgramEnroll(HttpContext c, JsonObject b)
        {
            OneTime token = Enrollments.FirstOrDefault(e => e.Token == S(b, "token") && !e.Used && e.Expires > DateTime.UtcNow)
                ?? throw new Refused(401, "Der Einrichtungstoken ist ungültig, abgelaufen oder wurde bereits verwendet.");
            if (token.User.Blocked) throw new Refused(403, "Dieser Benutzer ist in JALDELIA gesperrt.");
            token.Used = true;
            AppKey key = NewKey(token.User, "cta", "Einrichtung vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            Log(token.User, c, "program.enroll", "", new { program_name = key.Name });
            return new { ok = true, program_key = key.Key, program_show_offline = token.User.ShowOffline };
        }

        static object RemoteAccess(HttpContext c, JsonObject b)
        {
            AppKey k = Caller(c);
            if (S(c.Request.Query["action"]) != "connect-details") throw new Refused(404, "Unbekannte Aktion.");
            if (S(b, "program_key") != k.Key) throw new Refused(403, "Der Programmschlüssel passt nicht zur Anmeldung.");
            if (k.User.RelayPassword.Length == 0) k.User.RelayPassword = Hex(12);
            return new { ok = true, data = new { device_uid = S(b, "device_uid"), password = k.User.RelayPassword } };
        }

        // ---------- remote-api.php ----------

        static object RemoteApi(HttpContext c, JsonObject b)
        {
            AppKey k = Caller(c);
            User u = k.User;
            string action = S(c.Request.Query["action"]);
            if (action == "" && (c.Request.ContentType ?? "").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) return UploadScreenshot(c, k);
            switch (action)
            {
                case "program-handshake":
                    return new { ok = true, role = u.Role, remote_settings = RemoteSettings, tenant_name = TenantName, program_name = k.Name, display_name = u.Name == "" ? u.Email : u.Name };
                case "authorize-remote-session":
                {
                    string deviceId = Required(b, "device_id");
                    if (Devices.TryGetValue(deviceId, out Device d) && d.Locked) throw new Refused(403, "Die Fernwartung von " + deviceId + " ist in JALDELIA gesperrt.");
                    Log(u, c, "remote.authorize", "", new { device_id = deviceId, program_version = S(b, "program_version") });
                    return new { ok = true, role = u.Role, remote_settings = RemoteSettings, device_id = deviceId };
                }
                case "launch-poll":
                {
                    List<Launch> open = Launches.Where(l => l.Owner == u && !l.Claimed).ToList();
                    if (open.Count == 0) return new { ok = true, count = 0 };
                    Launch next = open[0];
                    next.Claimed = true;
                    if (next.Ticket == null) return new { ok = true, count = open.Count, launch = new { id = 0L, pc_id = next.PcId, pc_pin = next.PcPin, pc_user = next.PcUser, method = next.Method, automatic = next.Automatic } };
                    return new { ok = true, count = open.Count, launch = new { id = next.Ticket.Id, pc_id = next.Ticket.PcId, pc_user = next.Ticket.PcUser, device_identifier = next.Ticket.DeviceIdentifier, update_release = next.Ticket.UpdateRelease, method = next.Method, automatic = next.Automatic } };
                }
                case "ticket":
                    return new { ok = true, ticket = TicketJson(TicketById(L(b, "ticket_id")), false) };
                case "ticket-pin":
                {
                    Ticket t = TicketById(L(b, "ticket_id"));
                    t.PcPin = Required(b, "pc_pin");
                    AddNote(t, u, "ticket.pin", "PIN des Ziel-PCs wurde vom Techniker eingetragen.");
                    return new { ok = true, ticket = TicketJson(t, false) };
                }
                case "launch-touch":
                    AddNote(TicketById(L(b, "ticket_id")), u, "launch.touch", "Fernwartung wird aufgebaut.");
                    return new { ok = true };
                case "session-note":
                    AddNote(TicketById(L(b, "ticket_id")), u, S(b, "event"), S(b, "message"));
                    return new { ok = true };
                case "launch-complete":
                {
                    Ticket t = TicketById(L(b, "ticket_id"));
                    if (S(b, "device_identifier") != "") t.DeviceIdentifier = S(b, "device_identifier");
                    if (S(b, "update_release") != "") t.UpdateRelease = S(b, "update_release");
                    AddNote(t, u, "launch.complete", "Fernwartung gestartet mit JaldeLia " + S(b, "client_version") + " · Hardware " + S(b, "hardware_fingerprint"));
                    return new { ok = true };
                }
                case "update-poll":
                {
                    List<UpdateRequest> open = Updates.Where(x => x.User == u && !x.Claimed).ToList();
                    if (open.Count == 0) return new { ok = true, count = 0 };
                    UpdateRequest next = open[0];
                    next.Claimed = true;
                    JsonObject update = new() { ["id"] = next.Id };
                    foreach (string name in new[] { "target_release", "download_url", "installer_asset_url", "installer_sha256", "installer_stable_access_release", "effective_at" })
                        update[name] = S(next.Data, name);
                    string agent = c.Request.Headers.UserAgent.ToString();
                    return new { ok = true, count = open.Count, current_release = agent.Contains('/') ? agent.Substring(agent.LastIndexOf('/') + 1) : "", computer_name = S(next.Data, "computer_name"), current_device_identifier = next.DeviceIdentifier, update };
                }
                case "update-complete":
                {
                    UpdateRequest r = Updates.FirstOrDefault(x => x.Id == L(b, "request_id") && x.User == u) ?? throw new Refused(404, "Updatefreigabe unbekannt.");
                    r.Status = Required(b, "status");
                    r.ResultRelease = S(b, "result_release");
                    r.Duration = L(b, "duration_seconds");
                    Log(u, c, "update.complete", "", new { request_id = r.Id, status = r.Status, result_release = r.ResultRelease });
                    return new { ok = true };
                }
                case "alert-poll":
                {
                    Alert a = Alerts.FirstOrDefault(x => x.User == u && !x.Done);
                    if (a == null) return new { ok = true, count = 0 };
                    return new { ok = true, count = Alerts.Count(x => x.User == u && !x.Done), alert = new { id = a.Id, ticket_id = a.Ticket.Id, ticket_no = a.Ticket.No, source = a.Source, priority_label = a.PriorityLabel, subject = a.Subject, body = a.Body } };
                }
                case "alert-complete":
                {
                    Alert a = Alerts.FirstOrDefault(x => x.Id == L(b, "alert_id") && x.User == u) ?? throw new Refused(404, "Ticketbenachrichtigung unbekannt.");
                    a.Done = true;
                    AddNote(a.Ticket, u, "alert.opened", "Ticketbenachrichtigung in der Fernwartung geöffnet.");
                    return new { ok = true };
                }
                case "session-start":
                    return StartSession(c, u, b);
                case "session-finish":
                {
                    Session s = Sessions.FirstOrDefault(x => x.Key == S(b, "session_key") && x.User == u && !x.Finished) ?? throw new Refused(404, "Diese Fernwartungssitzung ist in JALDELIA nicht offen.");
                    s.Finished = true;
                    s.Duration = L(b, "duration_seconds");
                    s.Notes = S(b, "notes");
                    bool close = B(b, "close_ticket");
                    s.Ticket.Status = close ? "geschlossen" : "offen";
                    AddNote(s.Ticket, u, "session.finish", "Fernwartung beendet nach " + s.Duration + " s" + (close ? ", Ticket geschlossen." : ", Ticket bleibt offen.") + (s.Notes == "" ? "" : "\r\n" + s.Notes));
                    Log(u, c, "remote.session_finish", s.Ticket.No, new { session_key = s.Key, duration_seconds = s.Duration, close_ticket = close });
                    return new { ok = true, ticket_id = s.Ticket.Id, ticket_no = s.Ticket.No, status = s.Ticket.Status };
                }
                case "log-event":
                {
                    Ticket t = Tickets.FirstOrDefault(x => x.Id == L(b, "ticket_id"));
                    if (t != null) AddNote(t, u, S(b, "event"), S(b, "message"));
                    Log(u, c, Required(b, "event"), t == null ? "" : t.No, new { message = S(b, "message"), session_key = S(b, "session_key"), client_version = S(b, "client_version") });
                    return new { ok = true };
                }
                case "device-credential-save":
                {
                    Device d = DeviceFor(Required(b, "device_id"));
                    if (S(b, "device_name") != "") d.Name = S(b, "device_name");
                    d.Password = Raw(b, "password");
                    Log(u, c, "device.credential_save", "", new { device_id = d.Id, stored = d.Password.Length > 0 });
                    return new { ok = true, device_id = d.Id };
                }
                case "device-credential-get":
                {
                    Device d = Devices.TryGetValue(Required(b, "device_id"), out Device found) ? found : null;
                    return d == null || d.Password.Length == 0 ? new { ok = true, found = false, password = "" } : new { ok = true, found = true, password = d.Password };
                }
                case "device-save":
                case "offline-alert":
                {
                    Device d = DeviceFor(Required(b, "device_id"));
                    if (S(b, "device_name") != "") d.Name = S(b, "device_name");
                    d.Ip = S(b, "ip_address"); d.Platform = S(b, "platform"); d.LastSeen = S(b, "last_seen");
                    if (action == "offline-alert")
                    {
                        d.Alert = new JsonObject();
                        foreach (string name in new[] { "auto_ticket_enabled", "start_screenshot_enabled", "offline_alert_enabled", "offline_alert_email_enabled", "offline_alert_emergency_enabled" })
                            d.Alert[name] = B(b, name);
                        d.Alert["offline_after_minutes"] = L(b, "offline_after_minutes");
                        d.Alert["offline_alert_email"] = S(b, "offline_alert_email");
                    }
                    Log(u, c, "settings.device", "", new { device_id = d.Id, device_name = d.Name, action });
                    return new { ok = true, device_id = d.Id };
                }
                case "catalog-sync":
                    return new { ok = true, role = u.Role, remote_settings = RemoteSettings, remote_device_ids = Devices.Keys.ToList(), groups = Groups.ToList(),
                        devices = Devices.Values.Select(d => new { device_id = d.Id, group_name = d.Group }).ToList() };
                case "catalog-update":
                {
                    string group = S(b, "operation") == "save-device" ? S(b, "group_name") : Required(b, "group_name"), old = S(b, "old_group_name");
                    switch (S(b, "operation"))
                    {
                        case "save-device":
                        {
                            Device d = DeviceFor(Required(b, "device_id"));
                            if (S(b, "display_name") != "") d.Name = S(b, "display_name");
                            d.Group = group;
                            if (group != "" && !Groups.Contains(group, StringComparer.CurrentCultureIgnoreCase)) Groups.Add(group);
                            break;
                        }
                        case "create-group": if (!Groups.Contains(group, StringComparer.CurrentCultureIgnoreCase)) Groups.Add(group); break;
                        case "rename-group":
                            Groups.RemoveAll(g => string.Equals(g, old, StringComparison.CurrentCultureIgnoreCase));
                            if (!Groups.Contains(group, StringComparer.CurrentCultureIgnoreCase)) Groups.Add(group);
                            foreach (Device d in Devices.Values.Where(d => string.Equals(d.Group, old, StringComparison.CurrentCultureIgnoreCase))) d.Group = group;
                            break;
                        case "delete-group":
                            Groups.RemoveAll(g => string.Equals(g, group, StringComparison.CurrentCultureIgnoreCase));
                            foreach (Device d in Devices.Values.Where(d => string.Equals(d.Group, group, StringComparison.CurrentCultureIgnoreCase))) d.Group = "";
                            break;
                        default: throw new Refused(400, "Unbekannte Katalogänderung.");
                    }
                    Log(u, c, "catalog." + S(b, "operation"), "", new { group_name = group, old_group_name = old });
                    return new { ok = true, groups = Groups.ToList() };
                }
                case "device-tickets":
                {
                    string deviceId = Required(b, "device_id");
                    List<object> list = Tickets.Where(t => string.Equals(t.PcId, deviceId, StringComparison.OrdinalIgnoreCase) && t.Status != "geschlossen").OrderByDescending(t => t.Updated)
                        .Select(t => (object)new { id = t.Id, ticket_no = t.No, status = t.Status, priority = t.Priority, client_online = Sessions.Any(s => s.Ticket == t && !s.Finished), updated_at = t.Updated, subject = t.Subject }).ToList();
                    return new { ok = true, device_name = Devices.TryGetValue(deviceId, out Device d) && d.Name != "" ? d.Name : deviceId, tickets = list };
                }
                case "client-context":
                {
                    Ticket t = Tickets.LastOrDefault(x => string.Equals(x.PcId, S(b, "session_id"), StringComparison.OrdinalIgnoreCase) && x.Status != "geschlossen");
                    return t == null ? new { ok = true, found = false, ticket = (object)null } : new { ok = true, found = true, ticket = TicketJson(t, false) };
                }
                case "logs":
                {
                    bool all = u.Role == "admin";
                    return new { ok = true, scope = all ? "all" : "own", logs = Logs.Where(l => all || l.User == u).Reverse().Take(200).Select(l => new { technician = l.User.Name == "" ? l.User.Email : l.User.Name, role = l.User.Role, ticket_no = l.TicketNo, ip_address = l.Ip, action = l.Action, details_json = l.Details, created_at = l.At }).ToList() };
                }
                case "list-clients":
                    RequireAdmin(u);
                    return new { ok = true, clients = Keys.Where(x => !x.Revoked && !x.User.Blocked).Select(x => new { id = x.User.Id, first_name = x.User.FirstName, last_name = x.User.LastName, email = x.User.Email, phone = x.User.Phone, mobile = "", client_type = x.Agent.Contains("Fernwartung") ? "windows" : x.Agent, device_name = x.Name, last_used_at = x.LastUsed == DateTime.MinValue ? "" : Stamp(x.LastUsed) }).ToList() };
                case "block-technician":
                {
                    RequireAdmin(u);
                    User target = Users.FirstOrDefault(x => x.Id == L(b, "user_id")) ?? throw new Refused(404, "Techniker unbekannt.");
                    target.Blocked = true;
                    foreach (AppKey key in Keys.Where(x => x.User == target)) key.Revoked = true;
                    Log(u, c, "technician.block", "", new { user_id = target.Id, email = target.Email });
                    return new { ok = true };
                }
                case "app-logout":
                    k.Revoked = true;
                    Log(u, c, "program.logout", "", new { program_name = k.Name });
                    return new { ok = true };
                default:
                    throw new Refused(404, "Unbekannte Aktion: " + action);
            }
        }

        static object StartSession(HttpContext c, User u, JsonObject b)
        {
            string key = Required(b, "session_key");
            if (Sessions.Any(s => s.Key == key)) throw new Refused(409, "Diese Fernwartungssitzung ist bereits angelegt.");
            long ticketId = L(b, "ticket_id");
            string pc = S(b, "pc_id").ToUpperInvariant();
            Ticket t;
            if (ticketId > 0) t = TicketById(ticketId);
            else
            {
                if (!RemoteSettings["auto_ticket"].GetValue<bool>()) throw new Refused(403, "Die Ticketautomatik ist für diesen Mandanten ausgeschaltet.");
                t = NewTicket(u, pc, "", S(b, "windows_user"), S(b, "computer_name"), "Fernwartung " + (S(b, "computer_name") == "" ? pc : S(b, "computer_name")));
            }
            t.Status = "in Bearbeitung";
            Session s = new() { Key = key, Ticket = t, User = u, PcId = pc, ComputerName = S(b, "computer_name"), WindowsUser = S(b, "windows_user"), TechnicianName = S(b, "technician_name"), ClientVersion = S(b, "client_version"), Started = Stamp(DateTime.UtcNow) };
            Sessions.Add(s);
            if (pc != "") DeviceFor(pc);
            AddNote(t, u, "session.start", "Fernwartung gestartet von " + (s.TechnicianName == "" ? u.Name : s.TechnicianName) + " auf " + pc + (s.WindowsUser == "" ? "" : " (" + s.WindowsUser + ")"));
            Log(u, c, "remote.session_start", t.No, new { session_key = key, pc_id = pc, computer_name = s.ComputerName, client_version = s.ClientVersion });
            return new { ok = true, ticket_id = t.Id, ticket_no = t.No, session_key = key };
        }

        static object UploadScreenshot(HttpContext c, AppKey k)
        {
            IFormCollection form = c.Request.Form;
            Session s = Sessions.FirstOrDefault(x => x.Key == S(form["session_key"]) && x.User == k.User && !x.Finished) ?? throw new Refused(404, "Diese Fernwartungssitzung ist in JALDELIA nicht offen.");
            IFormFile file = form.Files["attachment"] ?? throw new Refused(400, "Es wurde kein Screenshot übertragen.");
            byte[] head = new byte[8];
            using (Stream stream = file.OpenReadStream()) stream.ReadAtLeast(head, 8, false);
            if (!head.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new Refused(415, "Der Screenshot ist kein PNG-Bild.");
            bool automatic = S(form["automatic"]) == "1";
            s.Ticket.Attachments.Add(new Attachment { At = Stamp(DateTime.UtcNow), FileName = file.FileName, Size = file.Length, Automatic = automatic });
            AddNote(s.Ticket, k.User, "remote.screenshot", (automatic ? "Start-Screenshot " : "Screenshot ") + file.FileName + " angehängt.");
            return new { ok = true, ticket_id = s.Ticket.Id, attachments = s.Ticket.Attachments.Count };
        }

        // TA emergency ticket of a support PC (ReportTaEmergencyState): no Bearer header; "token" is the technician's program key
        // that the technician handed to the support PC with ta-config. One open emergency ticket per device.
        static object TaEmergency(HttpContext c, JsonObject b)
        {
            AppKey k = Keys.FirstOrDefault(x => x.Key == S(b, "token") && !x.Revoked) ?? throw new Refused(401, "Der TA-Notfallzugang ist ungültig oder wurde widerrufen.");
            if (k.User.Blocked) throw new Refused(403, "Der Technikerzugang dieses TA-Notfallzugangs ist gesperrt.");
            string device = Required(b, "device_id").ToUpperInvariant(), computer = S(b, "computer_name");
            Ticket open = Tickets.LastOrDefault(t => t.Emergency && t.PcId == device && t.Status != "geschlossen");
            if (!B(b, "active") || open != null)
            {
                if (open != null) AddNote(open, k.User, B(b, "active") ? "ta.error" : "ta.error_cleared", B(b, "active") ? S(b, "error_text") : "TA-Fehler an " + computer + " ist behoben.");
                return new { ok = true, created = false, ticket_id = open == null ? 0 : open.Id, ticket_no = open == null ? "" : open.No };
            }
            Ticket ticket = NewTicket(k.User, device, "", "", computer, "TA-Notfall: " + (S(b, "error_text") == "" ? "TMaster-Programmfehler" : S(b, "error_text")));
            ticket.Emergency = true;
            ticket.Priority = "Notfall";
            if (S(b, "screenshot_base64") != "")
            {
                byte[] image;
                try { image = Convert.FromBase64String(S(b, "screenshot_base64")); } catch (FormatException) { throw new Refused(400, "Der Screenshot ist nicht Base64-kodiert."); }
                if (image.Length < 3 || image[0] != 0xFF || image[1] != 0xD8) throw new Refused(415, "Der Screenshot ist kein JPEG-Bild.");
                ticket.Attachments.Add(new Attachment { At = Stamp(DateTime.UtcNow), FileName = "ta-notfall.jpg", Size = image.Length, Automatic = true });
            }
            Log(k.User, c, "ta.emergency", ticket.No, new { device_id = device, computer_name = computer });
            return new { ok = true, created = true, ticket_id = ticket.Id, ticket_no = ticket.No };
        }

        // ---------- queues (stand-in admin) ----------

        static object QueueLaunch(HttpContext c, JsonObject b)
        {
            if (B(b, "without_ticket"))
            {
                Launches.Add(new Launch { Owner = UserByEmail(b), PcId = Required(b, "pc_id").ToUpperInvariant(), PcPin = S(b, "pc_pin"), PcUser = S(b, "pc_user"), Method = S(b, "method"), Automatic = B(b, "automatic") });
                return new { ok = true, ticket_id = 0, ticket_no = "" };
            }
            Ticket t = NewTicket(UserByEmail(b), Required(b, "pc_id").ToUpperInvariant(), S(b, "pc_pin"), S(b, "pc_user"), S(b, "company_name"), S(b, "subject") == "" ? "Fernwartung angefordert" : S(b, "subject"));
            t.DeviceIdentifier = S(b, "device_identifier");
            t.UpdateRelease = S(b, "update_release");
            Launches.Add(new Launch { Ticket = t, Owner = t.Owner, Method = S(b, "method"), Automatic = B(b, "automatic") });
            return new { ok = true, ticket_id = t.Id, ticket_no = t.No };
        }

        static object QueueUpdate(HttpContext c, JsonObject b)
        {
            UpdateRequest r = new() { Id = ++nextId, User = UserByEmail(b), Data = b, DeviceIdentifier = S(b, "device_identifier") == "" ? "DEV-" + Hex(2).ToUpperInvariant() + "-" + Hex(2).ToUpperInvariant() : S(b, "device_identifier").ToUpperInvariant() };
            if (S(b, "target_release") == "") throw new Refused(400, "target_release fehlt.");
            Updates.Add(r);
            return new { ok = true, request_id = r.Id, device_identifier = r.DeviceIdentifier };
        }

        static object QueueAlert(HttpContext c, JsonObject b)
        {
            User u = UserByEmail(b);
            Ticket t = L(b, "ticket_id") > 0 ? TicketById(L(b, "ticket_id")) : NewTicket(u, Required(b, "pc_id").ToUpperInvariant(), "", "", S(b, "company_name"), S(b, "subject"));
            Alert a = new() { Id = ++nextId, User = u, Ticket = t, Source = S(b, "source"), PriorityLabel = S(b, "priority_label"), Subject = S(b, "subject") == "" ? t.Subject : S(b, "subject"), Body = S(b, "body") };
            if (S(b, "priority_label") != "") t.Priority = S(b, "priority_label");
            Alerts.Add(a);
            return new { ok = true, alert_id = a.Id, ticket_id = t.Id, ticket_no = t.No };
        }

        // ---------- web pages (single sign-on) ----------

        static IResult SsoPage(HttpContext c)
        {
            lock (Sync)
            {
                OneTime link = SsoLinks.FirstOrDefault(l => l.Token == S(c.Request.Query["token"]) && !l.Used && l.Expires > DateTime.UtcNow);
                if (link == null) return Results.Content("<html><body><h1>JALDELIA</h1><p>Dieser Anmeldelink ist ungültig oder wurde bereits verwendet.</p></body></html>", "text/html; charset=utf-8", null, 401);
                link.Used = true;
                string web = Hex(24);
                WebSessions[web] = link.User;
                c.Response.Cookies.Append("jaldelia_web", web, new CookieOptions { HttpOnly = true, Secure = true });
                return Results.Redirect("/" + link.Path);
            }
        }

        static readonly Dictionary<string, User> WebSessions = new();

        static IResult WebPage(HttpContext c)
        {
            lock (Sync)
            {
                User user = c.Request.Cookies.TryGetValue("jaldelia_web", out string web) && WebSessions.TryGetValue(web, out User found) ? found : null;
                if (user == null) return Results.Content("<html><body><h1>JALDELIA</h1><p>Bitte anmelden.</p></body></html>", "text/html; charset=utf-8", null, 401);
                string action = S(c.Request.Query["action"]);
                Ticket t = action == "ticket" ? Tickets.FirstOrDefault(x => x.Id == (long.TryParse(S(c.Request.Query["id"]), out long id) ? id : 0)) : null;
                string content = t != null
                    ? "<h2>Ticket " + t.No + " · " + t.Status + "</h2><p>" + System.Net.WebUtility.HtmlEncode(t.Subject) + " · PC " + t.PcId + "</p>"
                    : "<h2>" + System.Net.WebUtility.HtmlEncode(action == "" ? "Übersicht" : action) + "</h2><ul>" + string.Concat(Tickets.Where(x => x.Owner == user).Select(x => "<li>" + x.No + " · " + x.Status + " · " + System.Net.WebUtility.HtmlEncode(x.Subject) + "</li>")) + "</ul>";
                return Results.Content("<html><body><h1>JALDELIA</h1><p>Angemeldet als " + System.Net.WebUtility.HtmlEncode(user.Name) + "</p>" + content + "</body></html>", "text/html; charset=utf-8");
            }
        }

        // ---------- helpers ----------

        static async Task Run(HttpContext c, Func<HttpContext, JsonObject, object> work)
        {
            object result;
            int status = 200;
            try
            {
                JsonObject body = await Body(c.Request);
                lock (Sync) result = work(c, body);
            }
            catch (Refused refused)
            {
                status = refused.Status;
                result = new { ok = false, message = refused.Message };
            }
            c.Response.StatusCode = status;
            await c.Response.WriteAsJsonAsync(result, JsonOptions);
        }

        static async Task<JsonObject> Body(HttpRequest request)
        {
            JsonObject body = new();
            if ((request.ContentType ?? "").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) await request.ReadFormAsync();
            else
            {
                string text = await new StreamReader(request.Body).ReadToEndAsync();
                if (request.HasFormContentType && !text.TrimStart().StartsWith("{"))
                    foreach (var pair in Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(text)) body[pair.Key] = pair.Value.ToString();
                else if (!string.IsNullOrWhiteSpace(text))
                {
                    try { body = JsonNode.Parse(text) as JsonObject ?? throw new Refused(400, "Die Anfrage ist kein JSON-Objekt."); }
                    catch (JsonException) { throw new Refused(400, "Die Anfrage ist kein gültiges JSON."); }
                }
            }
            foreach (var pair in request.Query) if (!body.ContainsKey(pair.Key)) body[pair.Key] = pair.Value.ToString();
            return body;
        }

        static string S(JsonObject b, string name)
        {
            JsonNode value = b == null ? null : b[name];
            if (value == null) return "";
            return (value is JsonValue v && v.TryGetValue(out string text) ? text : value.ToJsonString()).Trim();
        }

        static string Raw(JsonObject b, string name) => b[name] is JsonValue v && v.TryGetValue(out string text) ? text : "";
        static string S(Microsoft.Extensions.Primitives.StringValues value) => value.ToString().Trim();
        static long L(JsonObject b, string name) => long.TryParse(S(b, name), out long value) ? value : 0;
        static bool B(JsonObject b, string name) => S(b, name).ToLowerInvariant() is "true" or "1" or "yes";
        static string Required(JsonObject b, string name) => S(b, name) != "" ? S(b, name) : throw new Refused(400, "Das Feld " + name + " fehlt.");
        static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ");
        static string BaseUrl(HttpContext c) => "https://" + c.Request.Host;

        static User AddUser(string email, string password, string first, string last, string role)
        {
            lock (Sync)
            {
                if (!email.Contains('@') || password.Length < 8) throw new Refused(400, "E-Mail und ein Passwort mit mindestens 8 Zeichen angeben.");
                if (Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) throw new Refused(409, "Diese E-Mail ist bereits vergeben.");
                User user = new() { Id = ++nextId, Email = email, Password = password, FirstName = first, LastName = last, Role = role == "admin" ? "admin" : "technician" };
                Users.Add(user);
                return user;
            }
        }

        static User UserByEmail(JsonObject b) => Users.FirstOrDefault(u => string.Equals(u.Email, S(b, "email"), StringComparison.OrdinalIgnoreCase)) ?? throw new Refused(404, "Benutzer unbekannt.");

        static AppKey NewKey(User user, string prefix, string name)
        {
            AppKey key = new() { Key = prefix + "_" + Hex(12) + "." + Hex(32), User = user, Name = name };
            Keys.Add(key);
            return key;
        }

        static AppKey Caller(HttpContext c)
        {
            string header = c.Request.Headers.Authorization.ToString();
            string value = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
            AppKey key = Keys.FirstOrDefault(k => k.Key == value);
            if (key == null || key.Revoked) throw new Refused(401, "Der App-Zugang ist ungültig oder wurde widerrufen. Bitte erneut sicher anmelden.");
            if (key.User.Blocked) throw new Refused(403, "Ihr Technikerzugang ist in JALDELIA gesperrt.");
            key.LastUsed = DateTime.UtcNow;
            key.Agent = c.Request.Headers.UserAgent.ToString();
            return key;
        }

        static void RequireAdmin(User u)
        {
            if (u.Role != "admin") throw new Refused(403, "Nur Administratoren dürfen Techniker verwalten.");
        }

        static Ticket NewTicket(User owner, string pc, string pin, string pcUser, string company, string subject)
        {
            long id = ++nextId;
            Ticket t = new() { Id = id, No = "JL-" + id, Owner = owner, PcId = pc, PcPin = pin, PcUser = pcUser, Company = company, Subject = subject, Created = Stamp(DateTime.UtcNow), Updated = Stamp(DateTime.UtcNow) };
            Tickets.Add(t);
            if (pc != "") DeviceFor(pc);
            return t;
        }

        static Ticket TicketById(long id) => Tickets.FirstOrDefault(t => t.Id == id) ?? throw new Refused(404, "Ticket " + id + " wurde nicht gefunden.");

        static Device DeviceFor(string id)
        {
            if (!Devices.TryGetValue(id, out Device d)) Devices[id] = d = new Device { Id = id };
            return d;
        }

        static void AddNote(Ticket t, User u, string eventName, string message)
        {
            t.Notes.Add(new Note { At = Stamp(DateTime.UtcNow), Author = u.Name, Event = eventName, Message = message });
            t.Updated = Stamp(DateTime.UtcNow);
        }

        static void Log(User u, HttpContext c, string action, string ticketNo, object details)
        {
            Logs.Add(new LogEntry { User = u, TicketNo = ticketNo, Ip = c.Connection.RemoteIpAddress?.ToString() ?? "", Action = action, Details = JsonSerializer.Serialize(details, JsonOptions), At = Stamp(DateTime.UtcNow) });
        }

        static object TicketJson(Ticket t, bool full)
        {
            JsonObject o = new()
            {
                ["id"] = t.Id, ["ticket_no"] = t.No, ["status"] = t.Status, ["priority"] = t.Priority, ["subject"] = t.Subject, ["company_name"] = t.Company,
                ["pc_id"] = t.PcId, ["pc_pin"] = t.PcPin, ["pc_user"] = t.PcUser, ["pc_device_identifier"] = t.DeviceIdentifier, ["pc_update_release"] = t.UpdateRelease,
                ["created_at"] = t.Created, ["updated_at"] = t.Updated
            };
            if (full)
            {
                o["notes"] = JsonSerializer.SerializeToNode(t.Notes.Select(n => new { created_at = n.At, author = n.Author, @event = n.Event, message = n.Message }).ToList(), JsonOptions);
                o["attachments"] = JsonSerializer.SerializeToNode(t.Attachments.Select(a => new { created_at = a.At, file_name = a.FileName, size = a.Size, automatic = a.Automatic }).ToList(), JsonOptions);
                o["sessions"] = JsonSerializer.SerializeToNode(Sessions.Where(s => s.Ticket == t).Select(s => new { session_key = s.Key, pc_id = s.PcId, technician_name = s.TechnicianName, started_at = s.Started, finished = s.Finished, duration_seconds = s.Duration, notes = s.Notes }).ToList(), JsonOptions);
            }
            return o;
        }
    }
}
