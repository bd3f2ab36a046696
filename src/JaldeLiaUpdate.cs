using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        // Hinweis nach einem installierten Programmupdate: vergleicht die laufende Version
        // mit der Version, die beim letzten Programmstart dieses Benutzers lief.
        private static class JaldeLiaUpdate
        {
            private static string StartedVersionPath()
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeLia", "Programmversion.txt");
            }

            internal static string StartupNotice()
            {
                try
                {
                    string path = StartedVersionPath();
                    string previous = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : "";
                    if (string.Equals(previous, JaldeLiaVersion, StringComparison.OrdinalIgnoreCase)) return "";
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JaldeLiaVersion, new UTF8Encoding(false));
                    if (previous.Length == 0 || !IsNewerVersion(JaldeLiaVersion, previous)) return "";
                    return "JALDELIA wurde erfolgreich von Version " + previous + " auf Version " + JaldeLiaVersion + " aktualisiert.";
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
