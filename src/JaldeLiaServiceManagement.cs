using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    // Verwaltung des Windows-Dienstes "ZalmeRiaService" (LocalSystem-Systemagent von JALDELIA Support)
    // und der Dienste, die JALDELIA Support auf dem PC einrichtet.
    internal static class JaldeLiaServiceManagement
    {
        public const string ServiceName = "ZalmeRiaService";
        public const string ServiceDisplayName = "JALDELIA Support";
        public const string TankstelleServiceName = "ZalmerexTankstellenService";
        private const string ServiceExecutableName = "ZalmeRiaService.exe";
        private const string UpdaterExecutableName = "JaldeLiaUpdater.exe";
        private static readonly byte[] CredentialEntropy = Encoding.UTF8.GetBytes("JaldeLia-Service-Credentials-v1");
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        // Namen und Ablageorte der aktuellen Dienstinstallation.
        internal sealed class ServiceNames
        {
            public string ServiceName;
            public string DisplayName;
            public string InstallDirectory;
            public string DataDirectory;
            public string CredentialPath;
        }

        public static ServiceNames CurrentNames()
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string data = Path.Combine(common, "galvilia", "JaldeLia");
            return new ServiceNames
            {
                ServiceName = ServiceName,
                DisplayName = ServiceDisplayName,
                InstallDirectory = Path.Combine(common, "JALDELIA"),
                DataDirectory = data,
                CredentialPath = Path.Combine(data, "Support-Zugang.dat")
            };
        }

        public static bool IsInstalled()
        {
            return ServiceExists(ServiceName);
        }

        public static bool IsRunning()
        {
            try
            {
                using (ServiceController controller = new ServiceController(ServiceName))
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        // Startet den JALDELIA-Dienst und – falls eingerichtet – den ZalmerexTankstellenService neu.
        public static void Restart()
        {
            bool jaldeLia = IsInstalled();
            bool tank = ServiceExists(TankstelleServiceName);
            if (!jaldeLia && !tank)
            {
                throw new InvalidOperationException("Der JALDELIA-Dienst „" + ServiceName + "“ ist auf diesem PC nicht installiert.");
            }
            if (jaldeLia) RestartService(ServiceName);
            if (tank) RestartService(TankstelleServiceName);
        }

        // Kopiert JALDELIA Support nach C:\ProgramData\JALDELIA und richtet den LocalSystem-Dienst ein oder aktualisiert ihn.
        public static bool InstallOrUpdate()
        {
            ServiceNames names = CurrentNames();
            string program = Application.ExecutablePath;
            string sourceDirectory = Path.GetDirectoryName(program) ?? AppDomain.CurrentDomain.BaseDirectory;
            string serviceSource = Path.Combine(sourceDirectory, ServiceExecutableName);
            if (!File.Exists(serviceSource))
            {
                throw new FileNotFoundException(ServiceExecutableName + " wurde neben JALDELIA Support nicht gefunden.", serviceSource);
            }
            bool installed = IsInstalled();
            try
            {
                Directory.CreateDirectory(names.InstallDirectory);
                ProtectInstallDirectory(names.InstallDirectory);
                if (installed) StopService(ServiceName);
                CopyProgramFile(program, Path.Combine(names.InstallDirectory, Path.GetFileName(program)));
                CopyProgramFile(serviceSource, Path.Combine(names.InstallDirectory, ServiceExecutableName));
                string updater = Path.Combine(sourceDirectory, UpdaterExecutableName);
                if (File.Exists(updater)) CopyProgramFile(updater, Path.Combine(names.InstallDirectory, UpdaterExecutableName));
            }
            catch (IOException)
            {
                if (installed) StartServiceIfExists(ServiceName);
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                if (installed) StartServiceIfExists(ServiceName);
                return false;
            }
            string binary = "\"" + Path.Combine(names.InstallDirectory, ServiceExecutableName) + "\"";
            if (installed) RunServiceControl("config", ServiceName, "binPath=", binary, "start=", "auto", "obj=", "LocalSystem", "DisplayName=", ServiceDisplayName);
            else RunServiceControl("create", ServiceName, "binPath=", binary, "start=", "auto", "obj=", "LocalSystem", "DisplayName=", ServiceDisplayName);
            StartServiceIfExists(ServiceName);
            return true;
        }

        // Der LocalSystem-Dienst startet aus diesem Ordner: schreiben dürfen nur SYSTEM und Administratoren, Benutzer lesen
        // und führen aus. Das gilt auch, wenn ein Benutzer den Ordner unter ProgramData vorher angelegt hat (Besitzer neu).
        private static void ProtectInstallDirectory(string path)
        {
            DirectorySecurity security = new DirectorySecurity();
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            security.SetAccessRuleProtection(true, false);
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, security);
        }

        public static bool Uninstall()
        {
            if (!IsInstalled()) return false;
            StopService(ServiceName);
            RunServiceControl("delete", ServiceName);
            try
            {
                string credentials = CurrentNames().CredentialPath;
                if (File.Exists(credentials)) File.Delete(credentials);
            }
            catch
            {
            }
            return true;
        }

        // Richtet einen weiteren Windows-Dienst ein (z. B. die Tankstellen-Brücke) oder passt dessen Befehlszeile an.
        public static void InstallService(string serviceName, string commandLine, string missingMessage)
        {
            if (string.IsNullOrWhiteSpace(serviceName)) throw new ArgumentException("Der Dienstname fehlt.", "serviceName");
            if (ServiceExists(serviceName)) RunServiceControl("config", serviceName, "binPath=", commandLine, "start=", "auto");
            else RunServiceControl("create", serviceName, "binPath=", commandLine, "start=", "auto", "DisplayName=", serviceName);
            if (!ServiceExists(serviceName)) throw new InvalidOperationException(missingMessage);
        }

        public static void StartServiceIfExists(string serviceName)
        {
            if (!ServiceExists(serviceName)) return;
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.StartPending) return;
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new InvalidOperationException("Der Dienst „" + serviceName + "“ wurde nicht rechtzeitig gestartet.");
            }
        }

        // Der Systemagent ohne Sitzungsbenutzer hält die systemweite PC-ID und das Support-Passwort
        // für die Benutzeragenten der angemeldeten Sitzungen bereit.
        public static void EnsureCredentialMaintenance(ServiceNames names, string supportDeviceId, string supportAccessPassword)
        {
            if (names == null) throw new ArgumentNullException("names");
            if (string.IsNullOrWhiteSpace(supportDeviceId) || string.IsNullOrWhiteSpace(supportAccessPassword))
            {
                throw new InvalidOperationException("Für den Dienst sind noch keine PC-ID und kein Support-Passwort gespeichert. Bitte JALDELIA Support einmal als Administrator öffnen und die Einstellungen speichern.");
            }
            string storedId, storedPassword;
            if (TryReadCredentials(names, out storedId, out storedPassword)
                && string.Equals(storedId, supportDeviceId, StringComparison.Ordinal)
                && string.Equals(storedPassword, supportAccessPassword, StringComparison.Ordinal)) return;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            byte[] clear = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object>
            {
                { "service", names.ServiceName },
                { "supportDeviceId", supportDeviceId.Trim() },
                { "supportAccessPassword", supportAccessPassword },
                { "updatedUtc", DateTime.UtcNow.ToString("o") }
            }));
            byte[] protectedData = ProtectedData.Protect(clear, CredentialEntropy, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(Path.GetDirectoryName(names.CredentialPath));
            string temporary = names.CredentialPath + ".tmp";
            File.WriteAllText(temporary, Convert.ToBase64String(protectedData), Encoding.ASCII);
            if (File.Exists(names.CredentialPath)) File.Delete(names.CredentialPath);
            File.Move(temporary, names.CredentialPath);
        }

        // Liest die vom Systemagent bereitgehaltene PC-ID und das Support-Passwort.
        public static bool TryReadCredentials(ServiceNames names, out string supportDeviceId, out string supportAccessPassword)
        {
            supportDeviceId = "";
            supportAccessPassword = "";
            try
            {
                if (names == null || !File.Exists(names.CredentialPath)) return false;
                byte[] protectedData = Convert.FromBase64String(File.ReadAllText(names.CredentialPath, Encoding.ASCII));
                byte[] clear = ProtectedData.Unprotect(protectedData, CredentialEntropy, DataProtectionScope.LocalMachine);
                Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(clear));
                object id, password;
                if (values == null || !values.TryGetValue("supportDeviceId", out id) || !values.TryGetValue("supportAccessPassword", out password)) return false;
                supportDeviceId = Convert.ToString(id) ?? "";
                supportAccessPassword = Convert.ToString(password) ?? "";
                return supportDeviceId.Length > 0 && supportAccessPassword.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool ServiceExists(string serviceName)
        {
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    return controller.Status != 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void StopService(string serviceName)
        {
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    if (controller.Status == ServiceControllerStatus.Stopped) return;
                    if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new InvalidOperationException("Der Dienst „" + serviceName + "“ wurde nicht rechtzeitig beendet.");
            }
        }

        private static void RestartService(string serviceName)
        {
            StopService(serviceName);
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                throw new InvalidOperationException("Der Dienst „" + serviceName + "“ wurde nicht rechtzeitig gestartet.");
            }
        }

        private static void CopyProgramFile(string source, string target)
        {
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return;
            File.Copy(source, target, true);
        }

        // sc.exe erwartet "binPath=" und den Wert als getrennte Argumente.
        private static void RunServiceControl(params string[] arguments)
        {
            StringBuilder commandLine = new StringBuilder();
            foreach (string argument in arguments)
            {
                if (commandLine.Length > 0) commandLine.Append(' ');
                commandLine.Append(QuoteArgument(argument));
            }
            ProcessStartInfo start = new ProcessStartInfo("sc.exe", commandLine.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                if (!process.WaitForExit(30000))
                {
                    try { process.Kill(); } catch { }
                    throw new InvalidOperationException("sc.exe " + arguments[0] + " hat nicht rechtzeitig geantwortet.");
                }
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("sc.exe " + arguments[0] + " ist fehlgeschlagen (Code " + process.ExitCode + "): " + output.Trim());
                }
            }
        }

        internal static string QuoteArgument(string value)
        {
            value = value ?? "";
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in value)
            {
                if (character == '\\') { backslashes++; continue; }
                if (character == '"') quoted.Append('\\', backslashes * 2 + 1);
                else quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(character);
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
