// Stand-in of the ZalmerexTankstellenService HTTP API, the local service on a filling-station PC that restarts
// Windows services, scheduled tasks and the tank system (TMaster/TServer) and keeps the tank place reference.
// For RestartManagedService/RestartManagedTask (through the tank API), the TA restart ordered by the
// technician, the API and its key, and the tank place reference. It listens on 127.0.0.1:8765, the address of
// the setting tankMaintenanceApiUrl, and serves the calls of CallTankMaintenanceApiJson:
//   POST /actions/restart-service {name}, POST /actions/restart-scheduled-task {name}
//   POST /actions/restart-tank-system/start {confirmation:"NEUSTART AUSFUEHREN", confirm_program_error} -> job_id
//   GET  /actions/restart-tank-system/jobs/{job_id} -> state running|completed|failed, message, details (one restart
//        step per second; the job fails when a tank place of the saved reference is gelb, rot, pink or not detected)
//   GET  /actions/tankplace-reference -> required_pumps; POST /actions/tankplace-reference {required_pumps}
//   POST /actions/tankplace-reference/capture -> detected_pumps [{number, state}]
// Replies carry status:"ok"; refusals an HTTP error with {"detail": "..."}. Jobs and the saved reference live in memory.
// Configuration (read on every request): the JSON file named by the environment variable ZALMEREX_TANKSERVICE_CONFIG,
// else <temp>/ZalmerexTankstellenService/config.json:
//   { "api_key": "<the key a call carries as X-API-Key>",
//     "pumps": [ { "number": 1, "state": "grün" }, { "number": 2, "state": "rot" } ] }
// pumps = the tank place tiles the capture detects (grün, grau and gesperrt allow a restart; gelb, rot, pink block it).
// A missing file is written at start with a fresh random key and no pumps; the user enters that key in
// JaldeLia Support (Einstellungen, tankMaintenanceApiKey). A call that carries another key is refused (401); a call
// without a key is taken only from this PC itself (loopback), as the support settings say ("lokal kein Schlüssel nötig;
// Schlüssel nur für eine externe API").
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JaldeLiaStandIns
{
    public static class TankServiceStandIn
    {
        private sealed class Job { public DateTime Started; public bool ProgramErrorConfirmed; public int[] Required; public string OldMasterPid, OldServerPid; public int MasterPid, ServerPid; }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        private static int[] requiredPumps = new int[0];
        private static int tmasterPid = 4100, tserverPid = 4200;
        private static readonly string[] Steps = { "TMaster wird kontrolliert beendet …", "TServer wird beendet und neu gestartet …", "TMaster wird mit /TANKAUTOMAT gestartet …" };

        private static string ConfigPath()
        {
            return Environment.GetEnvironmentVariable("ZALMEREX_TANKSERVICE_CONFIG") ?? Path.Combine(Path.GetTempPath(), "ZalmerexTankstellenService", "config.json");
        }

        public static void Map(WebApplication app)
        {
            if (!File.Exists(ConfigPath()))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath()));
                File.WriteAllText(ConfigPath(), new JsonObject { ["api_key"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), ["pumps"] = new JsonArray() }.ToJsonString());
            }
            var api = app.MapGroup("/actions").RequireHost("*:" + Ports.TankService).AddEndpointFilter(async (context, next) =>
            {
                string expected = (string)Config()["api_key"] ?? "";
                string sent = context.HttpContext.Request.Headers["X-API-Key"].ToString();
                bool local = sent.Length == 0 && System.Net.IPAddress.IsLoopback(context.HttpContext.Connection.RemoteIpAddress);
                if (!local && (expected.Length == 0 || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(sent), System.Text.Encoding.UTF8.GetBytes(expected))))
                    return Refuse(401, "API-Schlüssel ist ungültig.");
                return await next(context);
            });
            api.MapPost("/restart-service", async (HttpRequest request) => Restart((string)(await Body(request))["name"], false));
            api.MapPost("/restart-scheduled-task", async (HttpRequest request) => Restart((string)(await Body(request))["name"], true));
            api.MapPost("/restart-tank-system/start", async (HttpRequest request) =>
            {
                JsonObject body = await Body(request);
                if ((string)body["confirmation"] != "NEUSTART AUSFUEHREN") return Refuse(400, "Die Neustart-Bestätigung fehlt.");
                string id = Guid.NewGuid().ToString("N");
                lock (sync) jobs[id] = new Job { Started = DateTime.UtcNow, ProgramErrorConfirmed = body["confirm_program_error"]?.GetValue<bool>() == true, Required = requiredPumps };
                return Results.Json(new { status = "ok", job_id = id, state = "running", message = "Neustart-Auftrag angenommen." });
            });
            api.MapGet("/restart-tank-system/jobs/{id}", (string id) =>
            {
                Job job;
                lock (sync) if (!jobs.TryGetValue(id, out job)) return Refuse(404, "Auftrag " + id + " ist unbekannt.");
                Dictionary<int, string> pumps = Pumps();
                IEnumerable<int> checkedPumps = job.Required.Length > 0 ? job.Required : pumps.Keys.OrderBy(n => n);
                string places = string.Join(", ", checkedPumps.Select(n => "Säule " + n + " " + (pumps.TryGetValue(n, out string s) ? s : "nicht erkannt")));
                bool allGreen = checkedPumps.All(n => pumps.TryGetValue(n, out string s) && (s == "grün" || s == "grau" || s == "gesperrt"));
                if (!allGreen) return Results.Json(new { status = "ok", job_id = id, state = "failed", message = "Neustart gesperrt: " + places + "." });
                int step = (int)(DateTime.UtcNow - job.Started).TotalSeconds;
                if (step < Steps.Length) return Results.Json(new { status = "ok", job_id = id, state = "running", message = (job.ProgramErrorConfirmed && step == 0 ? "TMaster-Fehlerfenster wird mit ESC bestätigt. " : "") + Steps[step] });
                lock (sync)
                {
                    if (job.MasterPid == 0) { job.OldMasterPid = tmasterPid.ToString(); job.OldServerPid = tserverPid.ToString(); job.MasterPid = tmasterPid += 7; job.ServerPid = tserverPid += 7; }
                }
                return Results.Json(new
                {
                    status = "ok", job_id = id, state = "completed", message = "Tankautomatenbetrieb wurde neu gestartet.",
                    details = new { tmaster_old_pids = job.OldMasterPid, tserver_old_pids = job.OldServerPid, tmaster_pid = job.MasterPid, tserver_pid = job.ServerPid, tankplaces_before_restart = places, tankplaces_after_start = places, tankplaces_before_all_green = true, tankplaces_after_all_green = true, epsi_status = "verbunden" }
                });
            });
            api.MapGet("/tankplace-reference", () => Results.Json(new { status = "ok", required_pumps = requiredPumps }));
            api.MapPost("/tankplace-reference/capture", () =>
                Results.Json(new { status = "ok", detected_pumps = Pumps().OrderBy(p => p.Key).Select(p => new { number = p.Key, state = p.Value }), image_base64 = "" }));
            api.MapPost("/tankplace-reference", async (HttpRequest request) =>
            {
                JsonArray chosen = (await Body(request))["required_pumps"] as JsonArray;
                int[] numbers = chosen == null ? new int[0] : chosen.Select(n => n.GetValue<int>()).Distinct().OrderBy(n => n).ToArray();
                Dictionary<int, string> pumps = Pumps();
                if (numbers.Length == 0 || numbers.Any(n => !pumps.ContainsKey(n))) return Refuse(400, "Die Referenz enthält keine oder nicht erkannte Säulen.");
                lock (sync) requiredPumps = numbers;
                return Results.Json(new { status = "ok", required_pumps = numbers, message = "Referenz gespeichert: Säule " + string.Join(", ", numbers) + "." });
            });
        }

        private static IResult Restart(string name, bool task)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || (task && !name.StartsWith("\\"))) return Refuse(400, task ? "Ungültiger Name der geplanten Aufgabe." : "Der Dienstname fehlt.");
            return Results.Json(new { status = "ok", message = (task ? "Geplante Aufgabe „" + name + "“ wurde neu gestartet." : "Dienst „" + name + "“ wurde beendet und wieder gestartet.") });
        }

        private static IResult Refuse(int status, string detail) { return Results.Json(new { detail }, statusCode: status); }

        private static async Task<JsonObject> Body(HttpRequest request)
        {
            try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        private static JsonObject Config() { return JsonNode.Parse(File.ReadAllText(ConfigPath())) as JsonObject ?? new JsonObject(); }

        private static Dictionary<int, string> Pumps()
        {
            Dictionary<int, string> pumps = new Dictionary<int, string>();
            if (Config()["pumps"] is JsonArray list)
                foreach (JsonNode pump in list) pumps[pump["number"].GetValue<int>()] = (string)pump["state"] ?? "";
            return pumps;
        }
    }
}
