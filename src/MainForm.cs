using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace OblaVan
{
    internal static class MainForm
    {
        // Startet JaldeLia mit den angegebenen Argumenten neu und beendet die laufende Instanz.
        internal static void Restart(string[] arguments, bool keepCurrentArguments)
        {
            List<string> values = new List<string>();
            if (keepCurrentArguments)
            {
                string[] current = Environment.GetCommandLineArgs();
                for (int i = 1; i < current.Length; i++) values.Add(current[i]);
            }
            if (arguments != null) values.AddRange(arguments);
            List<string> quoted = new List<string>();
            foreach (string value in values)
            {
                quoted.Add(JaldeLiaServiceManagement.QuoteArgument(value));
            }
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, String.Join(" ", quoted.ToArray())) { UseShellExecute = false });
            Application.Exit();
        }
    }
}
