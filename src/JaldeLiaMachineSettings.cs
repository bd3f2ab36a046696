using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace OblaVan
{
    // Systemweite Einstellungen des LocalSystem-Systemagenten. Ein Administrator spiegelt seine
    // Support-Einstellungen hierher (SaveSettings), der Systemagent liest und schreibt nur diese Ablage.
    // Die Maschinen-DPAPI kann jeder Prozess des PCs entschlüsseln: die Datei lesen deshalb nur SYSTEM und Administratoren.
    internal static class JaldeLiaMachineSettings
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JaldeLia-Machine-Settings-v1");

        private static string SettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "galvilia", "JaldeLia", "Support.machine.settings");
        }

        public static void Save(byte[] clear)
        {
            if (clear == null) throw new ArgumentNullException("clear");
            byte[] protectedData = ProtectedData.Protect(clear, Entropy, DataProtectionScope.LocalMachine);
            string path = SettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            if (File.Exists(temporary)) File.Delete(temporary);
            byte[] text = Encoding.ASCII.GetBytes(Convert.ToBase64String(protectedData));
            using (FileStream stream = File.Create(temporary, 4096, FileOptions.None, AdministratorsOnly())) stream.Write(text, 0, text.Length);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        private static FileSecurity AdministratorsOnly()
        {
            FileSecurity security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            return security;
        }

        public static bool TryLoad(out byte[] clear, out string error)
        {
            clear = null;
            error = "";
            string path = SettingsPath();
            try
            {
                if (!File.Exists(path))
                {
                    error = "Die systemweiten Einstellungen fehlen (" + path + "). Bitte JALDELIA Support als Administrator öffnen und die Einstellungen speichern.";
                    return false;
                }
                byte[] protectedData = Convert.FromBase64String(File.ReadAllText(path, Encoding.ASCII).Trim());
                clear = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.LocalMachine);
                return true;
            }
            catch (Exception ex)
            {
                clear = null;
                error = "Die systemweiten Einstellungen konnten nicht gelesen werden: " + ex.Message;
                return false;
            }
        }
    }
}
