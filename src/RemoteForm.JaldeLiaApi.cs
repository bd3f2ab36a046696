using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private static WebClient CreateUpdateWebClient()
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.UserAgent] = "JALDELIA-Update/1.0";
            client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return client;
        }

        private static void ValidatePackageEntry(string address, string hash, string label)
        {
            ValidateUpdateUri(address);
            if (NormalizeHash(hash).Length != 64)
            {
                throw new InvalidDataException("Im Updatemanifest fehlt die gültige SHA-256-Prüfsumme für " + label + ".");
            }
        }

        private static void ValidateUpdateUri(string address)
        {
            Uri uri;
            if (!Uri.TryCreate((address ?? "").Trim(), UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(uri.Host, UpdateHostName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Updates sind ausschließlich per HTTPS von remote.helpdesk-portal.example zulässig.");
            }
        }

        private static string NormalizeHash(string value)
        {
            System.Text.StringBuilder hash = new System.Text.StringBuilder();
            string source = value ?? "";
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (Uri.IsHexDigit(c))
                {
                    hash.Append(char.ToLowerInvariant(c));
                }
            }
            return hash.ToString();
        }

        private static void VerifySigner(string path, string expectedThumbprint)
        {
            string actual;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
                actual = NormalizeHash(certificate.Thumbprint);
            }
            catch (Exception exception)
            {
                throw new System.Security.Cryptography.CryptographicException("Die Windows-Codesignatur des Updates konnte nicht geprüft werden.", exception);
            }
            string expected = NormalizeHash(expectedThumbprint);
            if (expected.Length == 0 || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.Cryptography.CryptographicException("Die Codesignatur stammt nicht vom freigegebenen JALDELIA-Herausgeber.");
            }
        }

        private static bool IsNewerVersion(string offered, string installed)
        {
            Version offeredVersion;
            if (Version.TryParse((offered ?? "").Trim().TrimStart('v', 'V'), out offeredVersion))
            {
                Version installedVersion;
                if (Version.TryParse((installed ?? "").Trim().TrimStart('v', 'V'), out installedVersion))
                {
                    return offeredVersion > installedVersion;
                }
            }
            return false;
        }

        private static string QuoteUpdateArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        private static string CurrentRestartArguments()
        {
            string[] args = Environment.GetCommandLineArgs();
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            for (int i = 1; i < args.Length; i++)
            {
                if (i > 1)
                {
                    output.Append('\n');
                }
                output.Append(args[i]);
            }
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(output.ToString()));
        }

        private void InitializeJaldeLiaIntegration()
        {
            if (this.supportMode || this.dedicatedTechnicianSession)
            {
                return;
            }
            this.jaldeLiaLaunchTimer.Interval = 3000;
            this.jaldeLiaLaunchTimer.Tick += async (sender, eventArgs) => { await this.RunJaldeLiaLaunchCheck(); };
            this.jaldeLiaAlertTimer.Interval = 60000;
            this.jaldeLiaAlertTimer.Tick += async (sender, eventArgs) => { await this.RefreshJaldeLiaAlerts(); };
            this.jaldeLiaNotificationIcon = new NotifyIcon {
                Icon = this.Icon != null ? this.Icon : System.Drawing.SystemIcons.Information,
                Text = "JALDELIA Ticketmeldungen",
                Visible = true
            };
            this.jaldeLiaNotificationIcon.BalloonTipClicked += delegate
            {
                this.OpenJaldeLiaWeb(this.jaldeLiaNotificationTicketId);
            };
            this.Shown += async (sender, eventArgs) =>
            {
                if (!this.JaldeLiaApiConfigured())
                {
                    return;
                }
                await this.RefreshTechnicianIdentityFromJaldeLia();
                this.jaldeLiaLaunchTimer.Start();
                this.jaldeLiaAlertTimer.Start();
                await this.RefreshJaldeLiaAlerts();
            };
            this.FormClosed += delegate
            {
                this.jaldeLiaLaunchTimer.Stop();
                this.jaldeLiaAlertTimer.Stop();
                if (this.jaldeLiaNotificationIcon != null)
                {
                    this.jaldeLiaNotificationIcon.Visible = false;
                    this.jaldeLiaNotificationIcon.Dispose();
                    this.jaldeLiaNotificationIcon = null;
                }
            };
        }

        private async Task RunJaldeLiaLaunchCheck()
        {
            if (!this.jaldeLiaLaunchPollBusy && !this.connected)
            {
                this.jaldeLiaLaunchPollBusy = true;
                try
                {
                    await this.PollJaldeLiaLaunch();
                }
                finally
                {
                    this.jaldeLiaLaunchPollBusy = false;
                }
            }
            if (!this.jaldeLiaUpdatePollBusy)
            {
                this.jaldeLiaUpdatePollBusy = true;
                try
                {
                    await this.PollJaldeLiaUpdateRequest();
                }
                finally
                {
                    this.jaldeLiaUpdatePollBusy = false;
                }
            }
        }

        private async Task RefreshJaldeLiaAlerts()
        {
            if (this.jaldeLiaAlertPollBusy)
            {
                return;
            }
            this.jaldeLiaAlertPollBusy = true;
            try
            {
                await this.PollJaldeLiaAlerts();
            }
            finally
            {
                this.jaldeLiaAlertPollBusy = false;
            }
        }

        private bool JaldeLiaApiConfigured()
        {
            Uri uri;
            return Uri.TryCreate((this.jaldeLiaServerUrl ?? "").Trim(), UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(this.jaldeLiaProgramKey);
        }

        private string JaldeLiaApiStatusText()
        {
            if (!this.JaldeLiaApiConfigured())
            {
                return "Nicht eingerichtet";
            }
            Uri uri;
            if (!Uri.TryCreate(this.jaldeLiaServerUrl, UriKind.Absolute, out uri))
            {
                return "Eingerichtet";
            }
            return "Eingerichtet für " + uri.Host;
        }

        private static string NormalizeJaldeLiaServer(string value)
        {
            return (value ?? "").Trim().TrimEnd('/');
        }

        private bool ValidJaldeLiaApiSettings(string server, string key, out string error)
        {
            error = "";
            Uri uri;
            if (!Uri.TryCreate(NormalizeJaldeLiaServer(server), UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                error = "Die JALDELIA-Adresse muss eine gültige HTTPS-Adresse sein.";
                return false;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch((key ?? "").Trim(), "^ct[ka]_[a-f0-9]{24}\\.[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                error = "Der App-/Programmschlüssel ist ungültig. Bitte sicher anmelden oder einen ctk_-Schlüssel aus JALDELIA verwenden.";
                return false;
            }
            return true;
        }

        private string JaldeLiaEndpoint(string script, string action)
        {
            return NormalizeJaldeLiaServer(this.jaldeLiaServerUrl) + "/" + script
                + (string.IsNullOrWhiteSpace(action) ? "" : "?action=" + Uri.EscapeDataString(action));
        }

        private JaldeLiaWebClient CreateJaldeLiaWebClient()
        {
            JaldeLiaWebClient client = new JaldeLiaWebClient();
            client.Encoding = System.Text.Encoding.UTF8;
            client.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.jaldeLiaProgramKey.Trim();
            client.Headers[HttpRequestHeader.UserAgent] = "JALDELIA-Fernwartung/" + JaldeLiaVersion;
            return client;
        }

        private Dictionary<string, object> JaldeLiaPostJson(string script, string action, Dictionary<string, object> body)
        {
            string response = "";
            try
            {
                using (JaldeLiaWebClient client = this.CreateJaldeLiaWebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    response = client.UploadString(this.JaldeLiaEndpoint(script, action), "POST", this.json.Serialize(body == null ? new Dictionary<string, object>() : body));
                }
            }
            catch (WebException exception)
            {
                throw new InvalidOperationException(JaldeLiaFriendlyError(exception, ReadJaldeLiaWebError(exception)));
            }
            Dictionary<string, object> result;
            try
            {
                result = this.json.Deserialize<Dictionary<string, object>>(response);
            }
            catch
            {
                throw new InvalidOperationException("Das JALDELIA-System lieferte keine gültige Antwort.");
            }
            if (result == null)
            {
                throw new InvalidOperationException("Das JALDELIA-System lieferte eine leere Antwort.");
            }
            if (result.ContainsKey("ok") && !BoolValue(result, "ok"))
            {
                throw new InvalidOperationException(Get(result, "message") == "" ? "Die JALDELIA-Aktion wurde abgelehnt." : Get(result, "message"));
            }
            return result;
        }

        private static string ReadJaldeLiaWebError(WebException ex)
        {
            try
            {
                if (ex.Response == null)
                {
                    return "";
                }
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return "";
            }
        }

        private string JaldeLiaFriendlyError(WebException ex, string detail)
        {
            string message = "";
            try
            {
                Dictionary<string, object> parsed = this.json.Deserialize<Dictionary<string, object>>(detail ?? "");
                message = Get(parsed, "message");
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = Get(parsed, "error");
                }
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                return "JALDELIA antwortete mit HTTP " + ((int)response.StatusCode) + " (" + response.StatusDescription + ").";
            }
            return "JALDELIA ist nicht erreichbar: " + ex.Message;
        }

        private string FriendlyJaldeLiaError(Exception ex)
        {
            if (ex == null)
            {
                return "Die JALDELIA-Anmeldung ist fehlgeschlagen.";
            }
            WebException web = ex as WebException;
            if (web != null)
            {
                return this.JaldeLiaFriendlyError(web, ReadJaldeLiaWebError(web));
            }
            if (ex.InnerException != null)
            {
                web = ex.InnerException as WebException;
                if (web != null)
                {
                    return this.JaldeLiaFriendlyError(web, ReadJaldeLiaWebError(web));
                }
            }
            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                return ex.Message;
            }
            return "Die JALDELIA-Anmeldung ist fehlgeschlagen.";
        }

        private void ApplyJaldeLiaIdentity(Dictionary<string, object> result)
        {
            if (result == null)
            {
                return;
            }
            string resolvedRole = Get(result, "role");
            if (!string.IsNullOrWhiteSpace(resolvedRole))
            {
                this.jaldeLiaRole = resolvedRole;
            }
            string resolvedTechnician = Get(result, "display_name");
            if (!string.IsNullOrWhiteSpace(resolvedTechnician))
            {
                this.jaldeLiaTechnician = resolvedTechnician;
            }
            object settingsObject;
            Dictionary<string, object> settings = result.TryGetValue("remote_settings", out settingsObject) ? settingsObject as Dictionary<string, object> : null;
            if (settings != null)
            {
                this.jaldeLiaStartScreenshot = !settings.ContainsKey("start_screenshot") || BoolValue(settings, "start_screenshot");
                this.jaldeLiaAutoCreate = !settings.ContainsKey("auto_ticket") || BoolValue(settings, "auto_ticket");
            }
        }

        private async Task TestJaldeLiaApi(string server, string key, Button button)
        {
            string error;
            if (!this.ValidJaldeLiaApiSettings(server, key, out error))
            {
                this.ShowModernMessage("JALDELIA", error, true);
                return;
            }
            bool oldEnabled = button.Enabled;
            button.Enabled = false;
            button.Text = "Prüfe ...";
            try
            {
                this.jaldeLiaServerUrl = NormalizeJaldeLiaServer(server);
                this.jaldeLiaProgramKey = key.Trim();
                Dictionary<string, object> result = await Task.Run(delegate
                {
                    return this.JaldeLiaPostJson("remote-api.php", "program-handshake", new Dictionary<string, object>
                    {
                        { "program_version", Application.ProductVersion },
                        { "role", "technician" }
                    });
                });
                this.ApplyJaldeLiaIdentity(result);
                this.ShowModernMessage("JALDELIA verbunden", "Mandant: " + Get(result, "tenant_name") + Environment.NewLine
                    + "Programm: " + Get(result, "program_name") + Environment.NewLine
                    + "Berechtigung: " + Get(result, "role"));
            }
            catch (Exception exception)
            {
                this.ShowModernMessage("JALDELIA-Test fehlgeschlagen", this.FriendlyJaldeLiaError(exception), true);
            }
            finally
            {
                button.Enabled = oldEnabled;
                button.Text = "JALDELIA-Verbindung prüfen";
            }
        }

        private void ShowModernMessage(string titleValue, string textValue)
        {
            this.ShowModernMessage(titleValue, textValue, false);
        }

        private string BaseTitle
        {
            get
            {
                return (this.supportMode ? "JaldeLia Support v" : "JaldeLia Fernwartung v") + JaldeLiaVersion;
            }
        }

        private async Task RefreshTechnicianIdentityFromJaldeLia()
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode)
            {
                return;
            }
            try
            {
                Dictionary<string, object> result = await Task.Run(delegate
                {
                    return this.JaldeLiaPostJson("remote-api.php", "program-handshake", new Dictionary<string, object>
                    {
                        { "program_version", Application.ProductVersion },
                        { "role", "technician" }
                    });
                });
                this.ApplyJaldeLiaIdentity(result);
                this.Text = this.BaseTitle + " - " + Get(result, "display_name") + " (" + Get(result, "program_name") + ")";
            }
            catch
            {
            }
        }

        private async Task<bool> AuthorizeTechnicianConnection(string deviceId)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode)
            {
                return true;
            }
            try
            {
                Dictionary<string, object> result = await Task.Run(() => this.JaldeLiaPostJson("remote-api.php", "authorize-remote-session", new Dictionary<string, object>
                {
                    { "device_id", (deviceId ?? "").Trim() },
                    { "program_version", Application.ProductVersion }
                }));
                this.ApplyJaldeLiaIdentity(result);
                return true;
            }
            catch (Exception exception)
            {
                this.ActivityLogText("Fernwartung wurde von JALDELIA abgelehnt: " + exception.Message);
                this.ShowModernMessage("Fernwartung gesperrt", exception.Message + Environment.NewLine + "Für dieses Gerät besteht keine aktuelle Zuordnung zu Ihrem Programm.", true);
                return false;
            }
        }

        private void ActivityLogText(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || this.IsDisposed)
            {
                return;
            }
            System.Diagnostics.Trace.WriteLine("[JALDELIA] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(delegate { this.status.Text = message; }));
                return;
            }
            this.status.Text = message;
        }

        private Dictionary<string, object> JaldeLiaAppLogin(string server, string email, string password, string code)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    client.Headers[HttpRequestHeader.Accept] = "application/json";
                    client.Headers[HttpRequestHeader.UserAgent] = "JALDELIA-Fernwartung/" + JaldeLiaVersion;
                    string target = NormalizeJaldeLiaServer(server) + "/app-auth.php?action=login";
                    byte[] response = client.UploadData(target, "POST", System.Text.Encoding.UTF8.GetBytes(this.json.Serialize(new Dictionary<string, object>
                    {
                        { "email", email.Trim() },
                        { "password", password },
                        { "totp_code", code.Trim() },
                        { "device_name", Environment.MachineName + " · Windows Fernwartung" }
                    })));
                    Dictionary<string, object> result = this.json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(response));
                    if (!BoolValue(result, "ok"))
                    {
                        throw new InvalidOperationException(Get(result, "message"));
                    }
                    return result;
                }
            }
            catch (WebException exception)
            {
                string detail = ReadJaldeLiaWebError(exception);
                try
                {
                    Dictionary<string, object> parsed = this.json.Deserialize<Dictionary<string, object>>(detail);
                    string errorCode = Get(parsed, "error");
                    string message = Get(parsed, "message");
                    if (string.Equals(errorCode, "two_factor_required", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new JaldeLiaTwoFactorRequiredException(string.IsNullOrWhiteSpace(message) ? "Bitte den aktuellen 2FA-Code eingeben." : message);
                    }
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        throw new InvalidOperationException(message);
                    }
                }
                catch (JaldeLiaTwoFactorRequiredException)
                {
                    throw;
                }
                catch (InvalidOperationException)
                {
                    throw;
                }
                catch
                {
                }
                throw new InvalidOperationException(this.JaldeLiaFriendlyError(exception, detail));
            }
        }

        private Dictionary<string, object> JaldeLiaAppEnroll(string server, string enrollmentToken)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch((enrollmentToken ?? "").Trim(), "^cte_[a-f0-9]{64}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                throw new InvalidOperationException("Der Einrichtungstoken ist ungültig.");
            }
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                client.Headers[HttpRequestHeader.UserAgent] = "JALDELIA-Fernwartung/" + JaldeLiaVersion;
                string target = NormalizeJaldeLiaServer(server) + "/app-auth.php?action=enroll";
                byte[] response = client.UploadData(target, "POST", System.Text.Encoding.UTF8.GetBytes(this.json.Serialize(new Dictionary<string, object>
                {
                    { "enrollment_token", enrollmentToken.Trim() },
                    { "platform", "windows" },
                    { "device_name", Environment.MachineName + " · Windows Fernwartung" }
                })));
                Dictionary<string, object> result = this.json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(response));
                if (!BoolValue(result, "ok"))
                {
                    throw new InvalidOperationException(Get(result, "message"));
                }
                return result;
            }
        }

        private async Task SaveJaldeLiaDeviceCredential(string deviceId, string deviceNameValue, string passwordValue)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }
            try
            {
                await Task.Run(delegate
                {
                    this.JaldeLiaPostJson("remote-api.php", "device-credential-save", new Dictionary<string, object>
                    {
                        { "device_id", deviceId.Trim() },
                        { "device_name", deviceNameValue },
                        { "password", passwordValue }
                    });
                });
                this.ActivityLogText("Gerätepasswort wurde mit Windows-Zugriffsberechtigung lokal verschlüsselt in JALDELIA aktualisiert.");
            }
            catch (Exception exception)
            {
                this.ActivityLogText("JALDELIA-Gerätepasswort wurde nicht aktualisiert: " + this.FriendlyJaldeLiaError(exception));
            }
        }

        private bool IsJaldeLiaDeviceVisible(string deviceId)
        {
            return !this.jaldeLiaCatalogFilterActive || string.IsNullOrWhiteSpace(deviceId) || this.jaldeLiaVisibleDeviceIds.Contains(deviceId);
        }

        private static string KnownDeviceLastSeen(KnownDevice device)
        {
            DateTime seen;
            string value = string.IsNullOrWhiteSpace(device.LastStatusUtc) ? device.LastConnectedUtc : device.LastStatusUtc;
            if (string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out seen))
            {
                return "";
            }
            return seen.ToString("s") + " UTC";
        }

        private async Task SaveJaldeLiaDeviceCatalog(KnownDevice device)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || device == null)
            {
                return;
            }
            string deviceId = (device.Id ?? "").Trim();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }
            string ip = device.Id == device.Name ? "" : (device.Id ?? "").Trim();
            string lastSeen = KnownDeviceLastSeen(device);
            try
            {
                await Task.Run(delegate
                {
                    this.JaldeLiaPostJson("remote-api.php", "device-save", new Dictionary<string, object>
                    {
                        { "device_id", deviceId },
                        { "device_name", (device.Name ?? "").Trim() },
                        { "ip_address", ip },
                        { "platform", (device.WindowsVersion ?? "").Trim() },
                        { "last_seen", lastSeen },
                        { "sync_mode", "known_devices" }
                    });
                });
                await this.NotifyCatalogNameRemote(device);
                this.ActivityLogText("Gerät mit Bezeichnung und Gruppe wurde mit JALDELIA abgeglichen.");
            }
            catch (Exception exception)
            {
                this.ActivityLogText("JALDELIA-Gerätezuordnung konnte noch nicht mit der lokalen Liste abgeglichen werden: " + this.FriendlyJaldeLiaError(exception));
            }
        }

        private void QueueJaldeLiaGroupChange(string operation, string groupName, string oldGroupName)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || string.IsNullOrWhiteSpace(groupName))
            {
                return;
            }
            Task.Run(delegate
            {
                return this.JaldeLiaPostJson("remote-api.php", "catalog-update", new Dictionary<string, object>
                {
                    { "operation", operation },
                    { "group_name", groupName },
                    { "old_group_name", oldGroupName ?? "" }
                });
            }).ContinueWith(delegate(Task<Dictionary<string, object>> failed)
            {
                this.ActivityLogText("JALDELIA-Gruppe „" + groupName + "“ konnte nicht abgeglichen werden: " + this.FriendlyJaldeLiaError(failed.Exception.GetBaseException()));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private void QueueJaldeLiaDeviceCatalogSync(bool force)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || this.jaldeLiaCatalogSyncBusy)
            {
                return;
            }
            if (!force)
            {
                if ((DateTime.UtcNow - this.jaldeLiaCatalogLastAttemptUtc).TotalSeconds < JaldeLiaCatalogSyncIntervalSeconds)
                {
                    return;
                }
            }
            this.SyncJaldeLiaDeviceCatalog();
        }

        private async Task SyncJaldeLiaDeviceCatalog()
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || this.jaldeLiaCatalogSyncBusy)
            {
                return;
            }
            this.jaldeLiaCatalogSyncBusy = true;
            this.jaldeLiaCatalogLastAttemptUtc = DateTime.UtcNow;
            try
            {
                Dictionary<string, object> result = await Task.Run(delegate
                {
                    return this.JaldeLiaPostJson("remote-api.php", "catalog-sync", new Dictionary<string, object>
                    {
                        { "sync_mode", "known_devices" },
                        { "sync_access_identifiers", true },
                        { "include_archived_devices", true }
                    });
                });
                this.ApplyJaldeLiaIdentity(result);
                object idsObject;
                IList ids = result.TryGetValue("remote_device_ids", out idsObject) ? idsObject as IList : null;
                this.jaldeLiaVisibleDeviceIds.Clear();
                if (ids != null)
                {
                    for (int i = 0; i < ids.Count; i++)
                    {
                        string value = Convert.ToString(ids[i]).Trim();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            this.jaldeLiaVisibleDeviceIds.Add(value);
                        }
                    }
                }
                // Gruppen der bekannten Geräte, wie sie zuletzt mit JALDELIA abgeglichen wurden (NotifyCatalogNameRemote).
                object devicesObject;
                IList devices = result.TryGetValue("devices", out devicesObject) ? devicesObject as IList : null;
                bool groupsChanged = false;
                foreach (object item in devices ?? new object[0])
                {
                    Dictionary<string, object> entry = item as Dictionary<string, object>;
                    KnownDevice known = entry == null || !entry.ContainsKey("group_name") ? null : this.FindKnownDevice(Get(entry, "device_id"));
                    string group = known == null ? null : Get(entry, "group_name");
                    if (known == null || known.Group == group)
                    {
                        continue;
                    }
                    known.Group = group;
                    this.AddTechnicianGroupLocal(group);
                    groupsChanged = true;
                }
                if (groupsChanged)
                {
                    this.SaveKnownDevices();
                }
                this.jaldeLiaCatalogFilterActive = true;
                this.RefreshModernDeviceCards();
                this.UpdateAvailableTargetsStatus();
                this.ActivityLogText("Erlaubte JALDELIA-Fernwartungsgeräte wurden synchronisiert.");
            }
            catch (Exception exception)
            {
                this.ActivityLogText("JALDELIA-Fernwartungsliste konnte noch nicht synchronisiert werden: " + this.FriendlyJaldeLiaError(exception));
            }
            finally
            {
                this.jaldeLiaCatalogSyncBusy = false;
            }
        }

        private void UpdateAvailableTargetsStatus()
        {
            if (this.supportMode || this.connected)
            {
                return;
            }
            int visible = 0;
            foreach (object item in this.availableTargets.Items)
            {
                AvailableTarget target = item as AvailableTarget;
                if (target != null && this.IsJaldeLiaDeviceVisible(target.Session))
                {
                    visible++;
                }
            }
            this.status.Text = visible > 0
                ? visible + " Ziel-PC(s) verfügbar. Ziel auswählen und verbinden."
                : "Aktuell ist kein freigegebener Ziel-PC angemeldet.";
        }

        private async Task<string> LoadJaldeLiaDeviceCredential(string deviceId, bool showFailure)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || string.IsNullOrWhiteSpace(deviceId))
            {
                return "";
            }
            try
            {
                Dictionary<string, object> result = await Task.Run(delegate
                {
                    return this.JaldeLiaPostJson("remote-api.php", "device-credential-get", new Dictionary<string, object>
                    {
                        { "device_id", deviceId.Trim() }
                    });
                });
                if (!BoolValue(result, "found"))
                {
                    return "";
                }
                string value = Get(result, "password");
                if (!string.IsNullOrWhiteSpace(value))
                {
                    this.ActivityLogText("Gerätepasswort wurde aus JALDELIA geladen.");
                }
                return value;
            }
            catch (Exception exception)
            {
                this.ActivityLogText("Gerätepasswort konnte nicht aus JALDELIA geladen werden: " + this.FriendlyJaldeLiaError(exception));
                if (showFailure)
                {
                    this.ShowModernMessage("Passwortspeicher nicht erreichbar", this.FriendlyJaldeLiaError(exception) + Environment.NewLine + Environment.NewLine + "Die Verbindung kann trotzdem manuell mit dem eingegebenen Passwort gestartet werden.", true);
                }
                return "";
            }
        }

        private async Task SaveJaldeLiaOfflineAlert(KnownDevice device)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || device == null || string.IsNullOrWhiteSpace(device.Name))
            {
                return;
            }
            try
            {
                await Task.Run(delegate
                {
                    this.JaldeLiaPostJson("remote-api.php", "offline-alert", new Dictionary<string, object>
                    {
                        { "device_id", device.Id },
                        { "device_name", device.Name },
                        { "ip_address", device.Id == device.Name ? "" : device.Id },
                        { "platform", device.WindowsVersion },
                        { "last_seen", KnownDeviceLastSeen(device) },
                        { "sync_mode", "known_devices" },
                        { "auto_ticket_enabled", device.AutoTicketEnabled },
                        { "start_screenshot_enabled", device.StartScreenshotEnabled },
                        { "offline_alert_enabled", device.OfflineAlertEnabled },
                        { "offline_after_minutes", device.OfflineAfterMinutes },
                        { "offline_alert_email", device.OfflineAlertEmail ?? "" },
                        { "offline_alert_email_enabled", device.OfflineAlertEmailEnabled },
                        { "offline_alert_emergency_enabled", device.OfflineAlertEmergencyEnabled }
                    });
                });
                this.ActivityLogText("Offline-Meldung wurde für " + device.Name + " bei JALDELIA hinterlegt.");
            }
            catch (Exception exception)
            {
                this.ActivityLogText("Offline-Meldung konnte nicht bei JALDELIA hinterlegt werden: " + this.FriendlyJaldeLiaError(exception));
            }
        }

        private async Task ShowJaldeLiaDeviceTickets(string deviceId, long preferredTicketId = 0)
        {
            if (!this.JaldeLiaApiConfigured() || this.supportMode || string.IsNullOrWhiteSpace(deviceId))
            {
                return;
            }
            try
            {
                Dictionary<string, object> result = await Task.Run(delegate
                {
                    return this.JaldeLiaPostJson("remote-api.php", "device-tickets", new Dictionary<string, object>
                    {
                        { "device_id", deviceId.Trim() }
                    });
                });
                object ticketsObject;
                IList tickets = result.TryGetValue("tickets", out ticketsObject) ? ticketsObject as IList : null;
                if (tickets == null || tickets.Count == 0)
                {
                    this.ShowModernMessage("JALDELIA-Tickets", "Für dieses Gerät sind in JALDELIA aktuell keine offenen Tickets vorhanden.");
                    return;
                }
                using (Form dialog = ModernDialog("JALDELIA-Tickets für " + Get(result, "device_name"), new Size(980, 590)))
                {
                    dialog.Controls.Add(ModernDialogTitle("Bereits vorhandene oder zugeordnete Tickets"));
                    DataGridView grid = new DataGridView();
                    grid.Location = new Point(24, 62);
                    grid.Size = new Size(932, 406);
                    grid.ReadOnly = true;
                    grid.MultiSelect = false;
                    grid.AllowUserToAddRows = false;
                    grid.AllowUserToDeleteRows = false;
                    grid.AllowUserToResizeRows = false;
                    grid.RowHeadersVisible = false;
                    grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                    grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                    DataGridViewColumn ticketColumn = this.AddColumn(grid, "Ticket", "number", "Ticket");
                    ticketColumn.FillWeight = 50;
                    this.AddColumn(grid, "Status", "status", "Status");
                    this.AddColumn(grid, "Priorität", "priority", "Priorität");
                    this.AddColumn(grid, "Online", "online", "Online");
                    this.AddColumn(grid, "Geändert", "updated_at", "Geändert");
                    DataGridViewColumn subjectColumn = this.AddColumn(grid, "Betreff", "subject", "Betreff");
                    subjectColumn.FillWeight = 76;
                    this.ApplyGridStyle(grid);
                    int preferredRow = 0;
                    for (int i = 0; i < tickets.Count; i++)
                    {
                        Dictionary<string, object> item = tickets[i] as Dictionary<string, object>;
                        if (item == null)
                        {
                            continue;
                        }
                        string number = Get(item, "ticket_no");
                        if (string.IsNullOrWhiteSpace(number))
                        {
                            number = "#" + Get(item, "id");
                        }
                        bool online = BoolValue(item, "client_online");
                        grid.Rows.Add(new object[] { number, Get(item, "status"), Get(item, "priority"), online ? "Ja" : "Nein", Get(item, "updated_at"), Get(item, "subject") });
                        grid.Rows[grid.Rows.Count - 1].Tag = item;
                        long id;
                        if (preferredTicketId > 0 && long.TryParse(Get(item, "id"), out id) && id == preferredTicketId)
                        {
                            preferredRow = grid.Rows.Count - 1;
                        }
                    }
                    if (grid.Rows.Count > 0)
                    {
                        grid.Rows[preferredRow].Selected = true;
                        grid.CurrentCell = grid.Rows[preferredRow].Cells[0];
                    }
                    dialog.Controls.Add(grid);
                    Button open = ModernSecondaryButton("Im Browser öffnen", 356, 488, 150);
                    open.Click += delegate
                    {
                        IList selected = grid.SelectedRows;
                        DataGridViewRow row = selected != null && selected.Count > 0 ? selected[0] as DataGridViewRow : null;
                        Dictionary<string, object> item = row == null ? null : row.Tag as Dictionary<string, object>;
                        long ticketId;
                        if (item != null && long.TryParse(Get(item, "id"), out ticketId))
                        {
                            this.OpenJaldeLiaWeb(ticketId);
                        }
                    };
                    Button close = ModernPrimaryButton("OK", 782, 488, 174);
                    close.DialogResult = DialogResult.OK;
                    dialog.Controls.Add(open);
                    dialog.Controls.Add(close);
                    dialog.AcceptButton = close;
                    dialog.ShowDialog(this.ModernDialogOwner());
                }
            }
            catch (Exception exception)
            {
                this.ShowModernMessage("JALDELIA-Tickets", "Tickets konnten nicht geladen werden: " + this.FriendlyJaldeLiaError(exception), true);
            }
        }

        private DataGridViewColumn AddColumn(DataGridView grid, string header, string name, string toolTip)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.HeaderText = header;
            column.Name = name;
            column.ToolTipText = toolTip;
            column.ReadOnly = true;
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            grid.Columns.Add(column);
            return column;
        }

        private void ApplyGridStyle(DataGridView grid)
        {
            DataGridViewAutoSizeColumnsMode sizing = grid.AutoSizeColumnsMode;
            ConfigureLogGrid(grid);
            grid.AutoSizeColumnsMode = sizing;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = RemoteForm.ModernBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = RemoteForm.ModernDark;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            grid.DefaultCellStyle.Font = new Font("Segoe UI", 9F);
            grid.DefaultCellStyle.ForeColor = RemoteForm.ModernDark;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(226, 239, 228);
            grid.DefaultCellStyle.SelectionForeColor = RemoteForm.ModernDark;
            grid.GridColor = RemoteForm.ModernBorder;
        }

        private bool PromptJaldeLiaTwoFactorCode(out string value)
        {
            value = "";
            using (Form dialog = ModernDialog("Zwei-Faktor-Code", new Size(510, 250)))
            {
                dialog.Controls.Add(ModernDialogTitle("Zwei-Faktor-Anmeldung"));
                dialog.Controls.Add(new Label { Text = "Benutzername und Passwort sind korrekt. Bitte geben Sie jetzt den aktuellen sechsstelligen Code aus Ihrer Authenticator-App ein.", Location = new Point(22, 66), Size = new Size(462, 42), ForeColor = RemoteForm.ModernMuted });
                TextBox input = new TextBox();
                input.Location = new Point(22, 120);
                input.Width = 462;
                input.MaxLength = 6;
                input.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
                input.TextAlign = HorizontalAlignment.Center;
                input.KeyPress += delegate(object sender, KeyPressEventArgs e)
                {
                    if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    {
                        e.Handled = true;
                    }
                };
                dialog.Controls.Add(input);
                Button cancel = ModernSecondaryButton("Abbrechen", 254, 184, 110);
                cancel.DialogResult = DialogResult.Cancel;
                Button ok = ModernPrimaryButton("Anmelden", 374, 184, 110);
                ok.Click += delegate
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(input.Text.Trim(), "^\\d{6}$"))
                    {
                        this.ShowModernMessage("2FA-Code ungültig", "Bitte geben Sie einen sechsstelligen Zahlencode ein.", true);
                        return;
                    }
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                dialog.Controls.Add(cancel);
                dialog.Controls.Add(ok);
                dialog.CancelButton = cancel;
                dialog.AcceptButton = ok;
                if (dialog.ShowDialog(this.ModernDialogOwner()) != DialogResult.OK)
                {
                    return false;
                }
                value = input.Text.Trim();
                return true;
            }
        }
    }
}
