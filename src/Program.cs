using System;
using System.Linq;
using System.Windows.Forms;

namespace OblaVan
{
    internal static class Program
    {
        // Schalter, mit denen der Kunden-PC (JaldeLia Support) startet; ohne Schalter startet die Technikeransicht.
        private static readonly string[] SupportSwitches = { "--support", "--service-system-agent", "--service-user-agent", "--service-agent", "--tray", "--autostart" };

        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool supportClient = args.Any(a => SupportSwitches.Contains(a, StringComparer.OrdinalIgnoreCase));
            Application.Run(new RemoteForm(supportClient));
        }
    }
}
