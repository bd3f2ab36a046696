using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace OblaVan
{
    // Programmweite Hilfen des JALDELIA-Clients.
    internal static class JaldeLiaApp
    {
        // Geräte- und Systemwerte, die der Client für den Gerätekatalog und die Host-Telemetrie erhebt.
        internal static class CatalogClient
        {
            // CPU-Last des gesamten PCs in Prozent, gemessen über ein kurzes Intervall.
            internal static async Task<double> GetCpuPercent()
            {
                using (PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    counter.NextValue();
                    await Task.Delay(1000);
                    return Math.Max(0, Math.Min(100, counter.NextValue()));
                }
            }
        }
    }
}
