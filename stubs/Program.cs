// Stand-in host for the servers that JaldeLia talks to and that cannot be had on this machine:
// the WebSocket relay, the JALDELIA web API, the ZalmerexTankstellenService API and the update host.
// Each stand-in lives in its own file and maps its endpoints here. Everything listens on 127.0.0.1 only.
using System.Security.Cryptography.X509Certificates;
using JaldeLiaStandIns;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
string certPath = Environment.GetEnvironmentVariable("STANDIN_CERT") ?? Path.Combine(AppContext.BaseDirectory, "stand-in.pfx");
builder.WebHost.ConfigureKestrel(options =>
{
    options.Listen(System.Net.IPAddress.Loopback, Ports.Relay);
    options.Listen(System.Net.IPAddress.Loopback, Ports.TankService);
    if (File.Exists(certPath))
    {
        X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, "");
        options.Listen(System.Net.IPAddress.Loopback, Ports.JaldeLia, listen => listen.UseHttps(certificate));
        options.Listen(System.Net.IPAddress.Loopback, Ports.UpdateHost, listen => listen.UseHttps(certificate));
    }
});
var app = builder.Build();
app.UseWebSockets();
// Every stand-in is a static class in this folder with "public static void Map(WebApplication app)";
// it limits its endpoints to its own port with RequireHost("*:<port>").
foreach (Type standIn in typeof(Ports).Assembly.GetTypes().Where(t => t.IsClass && t.IsAbstract && t.IsSealed))
{
    System.Reflection.MethodInfo map = standIn.GetMethod("Map", new[] { typeof(WebApplication) });
    if (map != null) map.Invoke(null, new object[] { app });
}
app.Run();

namespace JaldeLiaStandIns
{
    public static class Ports
    {
        public const int Relay = 8780;
        public const int TankService = 8765;
        public const int JaldeLia = 8443;
        public const int UpdateHost = 443;
    }
}
