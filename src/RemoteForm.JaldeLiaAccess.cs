/*
 * Connects the remote-support form to the JaldeLia web API. It checks entered access settings,
 * asks the server before each remote session whether the technician is still authorized, and
 * pushes device passwords, catalog names and a merged device list to the server. Server calls go
 * through JaldeLiaPostJson inside Task.Run so the UI thread is not blocked, and their exceptions
 * become on-screen messages instead of propagating. Most server calls return early when the API is
 * not configured or the form runs in support mode.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Records the state locally and in the diagnostics log first; the peer is told only for a
        /// remote request over a live host connection, and a failed send is logged rather than
        /// rethrown.
        /// </summary>
        private async Task SetLocalUpdateStateAsync(string stateValue, string message, int progress, bool remoteRequest) {
            SetLocalUpdateState(stateValue, message);
            WriteUpdateDiagnostic(stateValue.ToUpperInvariant(), message);
            if (!remoteRequest || !connected || !isHost) return;
            try {
                // Progress is clamped to 0..100, so 150 is sent as 100 and -5 as 0.
                await SendJson(new Dictionary<string, object> { { "type", "update-status" }, { "state", stateValue }, { "message", message }, { "progress", Math.Max(0, Math.Min(100, progress)) }, { "clientVersion", JaldeLiaVersion } });
            } catch (Exception ex) {
                WriteUpdateDiagnostic("STATUS_SEND_FAILED", ex.Message);
            }
        }
        /// <summary>
        /// Being async void, callers cannot await or catch this; the launch poll completes before
        /// the update-request poll starts.
        /// </summary>
        private async void PollJaldeLiaLaunchNowAsync() { await PollJaldeLiaLaunch(); await PollJaldeLiaUpdateRequest(); }
        private async void PollJaldeLiaAlertsNow() { await PollJaldeLiaAlerts(); }

        /// <summary>
        /// Swaps the entered server and key into the shared fields so TestJaldeLiaConnection uses
        /// them, then restores the previous values whatever the outcome; identity is applied and
        /// settings saved only on success.
        /// </summary>
        private async Task TestJaldeLiaApiAccess(string server, string key, Button button) {
            string validationMessage;
            if (!ValidJaldeLiaApiSettings(server, key, out validationMessage)) { ShowModernMessage("JALDELIA API", validationMessage, true); return; }
            string previousServerUrl = jaldeLiaServerUrl;
            string previousProgramKey = jaldeLiaProgramKey;
            jaldeLiaServerUrl = NormalizeJaldeLiaServer(server);
            jaldeLiaProgramKey = key.Trim();
            button.Enabled = false;
            button.Text = "Prüfe …";
            Dictionary<string, object> identity = null;
            string failureMessage = null;
            try {
                // Catching into failureMessage instead of returning lets the field restore and
                // button reset below run on both paths.
                identity = await Task.Run(() => TestJaldeLiaConnection());
            } catch (Exception ex) { failureMessage = ex.Message; }
            // Restoring happens before ApplyJaldeLiaIdentity and SaveSettings, so the saved server
            // and key are the previous ones, not the values just tested.
            jaldeLiaServerUrl = previousServerUrl;
            jaldeLiaProgramKey = previousProgramKey;
            button.Enabled = true;
            button.Text = "Zugang prüfen";
            if (failureMessage != null) { ShowModernMessage("JALDELIA API nicht erreichbar", failureMessage, true); }
            else {
                ApplyJaldeLiaIdentity(identity);
                SaveSettings();
                ShowModernMessage("JALDELIA API verbunden", "Angemeldet als " + Get(identity, "technician") + " · " + Get(identity, "company") + "\r\nDer persönliche, widerrufbare Gerätezugang ist aktiv.", false);
            }
        }
        /// <summary>
        /// Support mode skips the check entirely. Otherwise the result is the server's "authorized"
        /// flag, a null device id is sent as an empty string, and any exception shows a message and
        /// denies the connection.
        /// </summary>
        private async Task<bool> AuthorizeJaldeLiaTechnician(string deviceId) {
            if (supportMode) return true;
            if (!JaldeLiaApiConfigured()) { ShowModernMessage("JALDELIA-Anmeldung erforderlich", "Vor jeder Fernwartung wird geprüft, ob der Techniker noch vorhanden und freigeschaltet ist. Bitte zuerst sicher bei JALDELIA anmelden.", true); return false; }
            try {
                Dictionary<string, object> result = await Task.Run(() => JaldeLiaPostJson("remote-api.php", "authorize-connection", new Dictionary<string, object> { { "device_id", deviceId ?? "" } }));
                return BoolValue(result, "authorized");
            } catch (Exception ex) { ShowModernMessage("Technikerzugang nicht freigegeben", "Die Verbindung zum Client wurde nicht aufgebaut. Der Technikerzugang wurde gelöscht, gesperrt oder der App-Zugang ist nicht mehr gültig.\r\n\r\n" + ex.Message, true); return false; }
        }

        // Optionales serverseitig gespeichertes Gerätepasswort synchronisieren.
        private async Task StoreRemoteDevicePasswordIfConfigured(string deviceId, string deviceNameValue, string passwordValue) {
            // Skipped silently when unconfigured, in support mode or without a device id; the
            // local copy is unaffected either way.
            if (!JaldeLiaApiConfigured() || supportMode || string.IsNullOrWhiteSpace(deviceId)) return;
            try {
                await Task.Run(() => JaldeLiaPostJson("remote-api.php", "device-credential", new Dictionary<string, object> { { "device_id", deviceId }, { "device_name", deviceNameValue ?? "" }, { "password", passwordValue ?? "" } }));
            } catch (Exception ex) { ShowModernMessage("Gerätepasswort nur lokal gespeichert", "Die lokale DPAPI-Speicherung war erfolgreich. Die verschlüsselte Speicherung im JALDELIA-Websystem ist fehlgeschlagen:\r\n" + ex.Message, true); }
        }
        private async Task NotifyCatalogNameRemote(KnownDevice device) {
            // Same guards as the password sync, plus a null device; name and group go out as empty
            // strings when null.
            if (!JaldeLiaApiConfigured() || supportMode || device == null || string.IsNullOrWhiteSpace(device.Id)) return;
            try { await Task.Run(() => JaldeLiaPostJson("remote-api.php", "catalog-update", new Dictionary<string, object> { { "operation", "save-device" }, { "device_id", device.Id }, { "display_name", device.Name ?? "" }, { "group_name", device.Group ?? "" } })); }
            catch (Exception ex) { ShowModernMessage("Gruppe nur lokal gespeichert", "Die zentrale Gruppensynchronisierung ist fehlgeschlagen:\r\n" + ex.Message, true); }
        }
        // Standardziele, die nicht in den Katalog gehören: die Prüfsitzung des Relay-Tests.
        private static readonly string[] ignoredDefaultDevices = { "VERBINDUNGTEST" };
        /// <summary>
        /// Merges live entries from availableTargets with stored knownDevices, deduplicated
        /// case-insensitively by session or id. Live entries are added first, so a device that is
        /// both live and known appears once, as online. A blank name falls back to the id, and
        /// Detail joins parts with " · " only when the user part exists, e.g. "PC1" and "admin"
        /// give "PC1 · admin".
        /// </summary>
        private IEnumerable<NativeDevice> GetNativeDevices() {
            List<NativeDevice> devices = new List<NativeDevice>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in availableTargets.Items) {
                AvailableTarget target = item as AvailableTarget;
                // Skips items that are not AvailableTarget, blank sessions, and duplicates, since
                // seen.Add returns false for an id already present.
                if (target == null || string.IsNullOrWhiteSpace(target.Session) || !seen.Add(target.Session)) continue;
                devices.Add(new NativeDevice { Id = target.Session, Name = string.IsNullOrWhiteSpace(target.Name) ? target.Session : target.Name, Type = "windows", Detail = (target.ComputerName ?? "") + (string.IsNullOrWhiteSpace(target.WindowsUser) ? "" : " · " + target.WindowsUser), Status = "online", Product = (target.WindowsVersion ?? "") + (string.IsNullOrWhiteSpace(target.ClientVersion) ? "" : " · JaldeLia Support " + target.ClientVersion), Serial = "", Hardware = "", Port = "" });
            }
            foreach (KnownDevice device in knownDevices) {
                if (string.IsNullOrWhiteSpace(device.Id) || !seen.Add(device.Id)) continue;
                devices.Add(new NativeDevice { Id = device.Id, Name = string.IsNullOrWhiteSpace(device.Name) ? device.Id : device.Name, Type = "windows", Detail = (device.ComputerName ?? "") + (string.IsNullOrWhiteSpace(device.WindowsUser) ? "" : " · " + device.WindowsUser), Status = "offline", Product = (device.WindowsVersion ?? "") + (string.IsNullOrWhiteSpace(device.ClientVersion) ? "" : " · JaldeLia Support " + device.ClientVersion), Serial = "", Hardware = "", Port = "" });
            }
            return devices;
        }
        /// <summary>
        /// Builds up to 1000 entries, drops those whose name is in ignoredDefaultDevices, tags each
        /// with technicianDeviceId as agent_id and marks it monitored.
        /// </summary>
        private async Task SyncCatalogToJaldeLia() {
            if (!JaldeLiaApiConfigured() || supportMode) return;
            try {
                List<Dictionary<string, object>> observed = new List<Dictionary<string, object>>();
                HashSet<string> ignoredNames = new HashSet<string>(ignoredDefaultDevices, StringComparer.OrdinalIgnoreCase);
                foreach (NativeDevice device in GetNativeDevices()) {
                    // The match is on the display name, not the id, and ignores case.
                    if (ignoredNames.Contains(device.Name)) continue;
                    observed.Add(new Dictionary<string, object> { { "agent_id", technicianDeviceId }, { "native_id", device.Id ?? "" }, { "name", device.Name }, { "type", device.Type }, { "detail", device.Detail ?? "" }, { "status", device.Status ?? "" }, { "product", device.Product ?? "" }, { "serial", device.Serial ?? "" }, { "mac", device.Hardware ?? "" }, { "port", device.Port ?? "" }, { "monitored", true } });
                    // Only entries actually added count toward the cap, so skipped names do not
                    // use it up.
                    if (observed.Count >= 1000) break;
                }
                await Task.Run(() => JaldeLiaPostJson("remote-api.php", "catalog-sync", new Dictionary<string, object> { { "devices", observed } }));
                // The card refresh is queued onto the UI thread with BeginInvoke and runs only
                // after a successful sync.
                BeginInvoke(new MethodInvoker(RefreshModernDeviceCards));
            } catch (Exception ex) { ShowModernMessage("Katalog nur lokal gespeichert", "Die zentrale Geräteerfassung ist fehlgeschlagen. Der lokale klickbare Katalog bleibt verfügbar.\r\n\r\n" + ex.Message, true); }
        }
    }
}
