// Stand-in of the update host https://updates.support-desk.example (UpdateHostName; stubs/run.sh maps the name to
// 127.0.0.1, port 443 with the stand-in certificate that Mono trusts), for the program updates and the TA install.
// It serves what the programs read (LoadUpdateManifest, DownloadVerifiedFile, the TA install):
//   GET /updates/windows-support.json, /updates/windows-technician.json  the manifests (format of UpdateManifest), built
//       on each request from the files actually served: sha256 is computed from the file; signerThumbprint is the
//       thumbprint of the stand-in certificate (this host has no code-signing certificate, so Authenticode is refused).
//   GET /updates/<product>/<file>      package files from stubs/update-host/<product>/ (program package of the manifest)
//   GET /updates/zalmerex-tankstellen/<file>  app.py, tank-actions.ps1, Install-ZalmerexTankstellenService.ps1
// The version offered: environment variable UPDATE_HOST_VERSION (default 0.31.10, the version the programs carry,
// so both report "current"), or at run time (for a test or a user, no code change):
//   POST /stand-in/offer {"product":"windows-technician"|"windows-support" (empty = both), "version":"0.32.0",
//       "tamper":true|false}   tamper = the package is served with bytes the manifest hash does not cover
//   GET /stand-in/offer shows the current offer; DELETE /stand-in/offer goes back to the defaults.
//   e.g. curl -k -X POST https://updates.support-desk.example/stand-in/offer -d '{"version":"0.32.0"}'
// Package folder: stubs/update-host (or UPDATE_HOST_FILES).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace JaldeLiaStandIns
{
    public static class UpdateHostStandIn
    {
        private const string Root = "https://updates.support-desk.example/updates/";
        private static readonly Dictionary<string, string> ProgramPackages = new Dictionary<string, string>
        {
            { "windows-support", "JaldeLia-Support.exe" },
            { "windows-technician", "JaldeLia-Fernwartung.exe" },
        };
        private static readonly object sync = new object();
        private static readonly Dictionary<string, string> offeredVersion = new Dictionary<string, string>();
        private static readonly HashSet<string> tampered = new HashSet<string>();

        public static void Map(WebApplication app)
        {
            var host = app.MapGroup("").RequireHost("*:" + Ports.UpdateHost);
            host.MapGet("/updates/{product}.json", (string product) =>
            {
                if (!ProgramPackages.ContainsKey(product)) return Results.NotFound();
                return Results.Json(BuildManifest(product));
            });
            host.MapGet("/updates/{folder}/{file}", (string folder, string file) =>
            {
                string path = PackagePath(folder, file);
                if (path == null) return Results.NotFound();
                byte[] bytes = File.ReadAllBytes(path);
                bool tamper;
                lock (sync) tamper = tampered.Contains(folder);
                if (tamper) bytes = bytes.Concat(System.Text.Encoding.UTF8.GetBytes("\n# vom Stand-in nach dem Hashen verändert\n")).ToArray();
                return Results.Bytes(bytes, "application/octet-stream");
            });
            host.MapGet("/stand-in/offer", () => Results.Json(Offer()));
            host.MapPost("/stand-in/offer", async (HttpRequest request) =>
            {
                Dictionary<string, JsonElement> body = await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(request.Body) ?? new Dictionary<string, JsonElement>();
                string product = body.TryGetValue("product", out JsonElement p) ? p.GetString() ?? "" : "";
                if (product != "" && !ProgramPackages.ContainsKey(product)) return Results.BadRequest(new { message = "unknown product " + product });
                lock (sync)
                {
                    foreach (string name in ProgramPackages.Keys.Where(k => product == "" || k == product))
                    {
                        if (body.TryGetValue("version", out JsonElement v)) offeredVersion[name] = v.GetString();
                        if (body.TryGetValue("tamper", out JsonElement t)) { if (t.GetBoolean()) tampered.Add(name); else tampered.Remove(name); }
                    }
                }
                return Results.Json(Offer());
            });
            host.MapDelete("/stand-in/offer", () =>
            {
                lock (sync) { offeredVersion.Clear(); tampered.Clear(); }
                return Results.Json(Offer());
            });
        }

        private static string Version(string product)
        {
            lock (sync)
            {
                if (offeredVersion.TryGetValue(product, out string version) && !string.IsNullOrWhiteSpace(version)) return version;
            }
            return Environment.GetEnvironmentVariable("UPDATE_HOST_VERSION") ?? "0.31.10";
        }

        private static Dictionary<string, object> Offer()
        {
            lock (sync) return ProgramPackages.Keys.ToDictionary(k => k, k => (object)new { version = Version(k), tamper = tampered.Contains(k) });
        }

        private static Dictionary<string, object> BuildManifest(string product)
        {
            string version = Version(product);
            var manifest = new Dictionary<string, object>
            {
                ["product"] = product,
                ["version"] = version,
                ["mandatory"] = false,
                ["url"] = Root + product + "/" + ProgramPackages[product],
                ["sha256"] = Sha256(PackagePath(product, ProgramPackages[product])),
                ["signerThumbprint"] = SignerThumbprint(),
                ["notes"] = "Stand-in-Update v" + version + " aus stubs/update-host/" + product + ".",
            };
            if (product == "windows-support")
            {
                manifest["tankServiceAppUrl"] = Root + "zalmerex-tankstellen/app.py";
                manifest["tankServiceAppSha256"] = Sha256(PackagePath("zalmerex-tankstellen", "app.py"));
                manifest["tankServiceActionsUrl"] = Root + "zalmerex-tankstellen/tank-actions.ps1";
                manifest["tankServiceActionsSha256"] = Sha256(PackagePath("zalmerex-tankstellen", "tank-actions.ps1"));
            }
            return manifest;
        }

        private static string FilesRoot()
        {
            string configured = Environment.GetEnvironmentVariable("UPDATE_HOST_FILES");
            if (!string.IsNullOrWhiteSpace(configured)) return configured;
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (Directory.Exists(Path.Combine(dir, "update-host"))) return Path.Combine(dir, "update-host");
            }
            return Path.Combine(AppContext.BaseDirectory, "update-host");
        }

        private static string PackagePath(string folder, string file)
        {
            if (folder.Contains("..") || file.Contains("..") || folder.IndexOfAny(new[] { '/', '\\' }) >= 0 || file.IndexOfAny(new[] { '/', '\\' }) >= 0) return null;
            string path = Path.Combine(FilesRoot(), folder, file);
            return File.Exists(path) ? path : null;
        }

        private static string Sha256(string path)
        {
            return path == null ? "" : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        }

        private static string SignerThumbprint()
        {
            string pfx = Environment.GetEnvironmentVariable("STANDIN_CERT");
            if (string.IsNullOrWhiteSpace(pfx) || !File.Exists(pfx)) return "";
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
            return certificate.Thumbprint;
        }
    }
}
