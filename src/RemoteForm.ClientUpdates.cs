/*
 * Sends update orders to remote support clients through the relay and loads the update manifests
 * those orders are based on. The bulk path loads the support manifest once and picks the listed
 * targets that IsNewerVersion marks as older and that are not already busy. It then calls
 * RequestRemoteSupportUpdate for each target in turn, with prompts and messages turned off, and
 * shows a progress window. Each request opens its own WebSocket to the relay, sends an
 * update-target message and reads one reply. Only after that reply is accepted does it record the
 * pending version for the session. LoadUpdateManifest rejects manifests whose product, version or
 * package entries do not pass its checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.Versioning;

namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Updates every eligible listed client to the support manifest's version, one after
        /// another, and reports how many orders were accepted and how many failed.
        /// </summary>
        private async Task UpdateAllTechnicianDevicesAsync() {
            // Only reads updateInProgress to refuse a second run; this method never sets it.
            if (updateInProgress) {
                ShowModernMessage("Updates laufen", "Ein Update wird bereits verarbeitet.", false);
                return;
            }
            UpdateManifest offered;
            try {
                // The support manifest is loaded here, so a download or validation failure stops
                // the run before any target is contacted.
                offered = await LoadUpdateManifest(true);
                RememberManifest(true, offered);
            } catch (Exception error) {
                WriteUpdateDiagnostic("BULK_UPDATE_CHECK_FAILED", error.ToString());
                ShowModernMessage("Updateprüfung fehlgeschlagen", error.Message, true);
                return;
            }
            var targets = new List<AvailableTarget>();
            foreach (object item in availableTargets.Items) {
                AvailableTarget target = item as AvailableTarget;
                // Entries that are not AvailableTarget, or whose installed version IsNewerVersion
                // does not rate below the offered one, are left out.
                if (target == null || !IsNewerVersion(offered.version, target.ClientVersion)) continue;
                if (TargetUpdateBusy(target)) continue;
                targets.Add(target);
            }
            if (targets.Count == 0) {
                ShowModernMessage("Alle Clients aktuell", "Es wurde kein online erreichbarer Client mit älterer Version gefunden.\r\nServerversion: v" + offered.version, false);
                return;
            }
            // Declining returns before the button or the refresh flag are changed, so nothing
            // needs to be restored.
            if (!ConfirmModern("Alle Clients aktualisieren", targets.Count + " Client(s) werden nacheinander auf v" + offered.version + " aktualisiert. Jeder Client lädt das geprüfte Update und startet anschließend neu.", "Updates starten")) return;

            technicianUpdateAll.Enabled = false;
            technicianUpdateAll.Text = "Updates werden gesendet …";
            int accepted = 0;
            int failed = 0;
            Form progress = null;
            Label progressText = null;
            ListBox progressList = null;
            // Set just before the try, so the finally block always clears it again, even if
            // sending fails.
            suppressModernDeviceCardRefresh = true;
            try {
                progress = ShowBulkUpdateProgress(targets.Count, offered.version, out progressText, out progressList);
                WriteUpdateDiagnostic("BULK_UPDATE_START", "Anzahl=" + targets.Count + " · Zielversion=" + offered.version);
                // Targets are awaited one at a time and each request has its own 10 second limit.
                // Five unreachable clients can therefore hold the window for about 50 seconds.
                for (int i = 0; i < targets.Count; i++) {
                    AvailableTarget target = targets[i];
                    string name = string.IsNullOrWhiteSpace(target.ComputerName) ? target.Name : target.ComputerName;
                    if (progressText != null) progressText.Text = "Sende Auftrag " + (i + 1) + " von " + targets.Count + " an „" + name + "“ …";
                    if (progressList != null) progressList.Items.Add("⟳  " + name);
                    // With askConfirmation and showMessages both false, a failure is only logged
                    // by the callee and counted here.
                    bool ok = await RequestRemoteSupportUpdate(target, offered, false, false);
                    if (ok) {
                        accepted++;
                        // Overwrites the last list entry, which is the "⟳" line added for this
                        // same target just above.
                        if (progressList != null) progressList.Items[progressList.Items.Count - 1] = "✓  " + name + " · Auftrag angenommen";
                    } else {
                        failed++;
                        if (progressList != null) progressList.Items[progressList.Items.Count - 1] = "!  " + name + " · Übertragung fehlgeschlagen";
                    }
                }
                WriteUpdateDiagnostic("BULK_UPDATE_SENT", "Angenommen=" + accepted + " · Fehlgeschlagen=" + failed + " · Zielversion=" + offered.version);
                // Closed before the summary dialog. The close in finally covers the exception
                // path, and its IsDisposed check skips a window that is already closed.
                if (progress != null && !progress.IsDisposed) progress.Close();
                // The dialog is flagged as an error whenever at least one order failed, even if
                // others were accepted.
                ShowModernMessage("Updateaufträge gesendet", accepted + " Client(s) wurden nacheinander angestoßen." + (failed > 0 ? "\r\n" + failed + " Auftrag/Aufträge konnten nicht übertragen werden." : "") + "\r\n\r\nDer erfolgreiche Neustart wird im Update-Log festgehalten.", failed > 0);
            } finally {
                if (progress != null && !progress.IsDisposed) progress.Close();
                suppressModernDeviceCardRefresh = false;
                technicianUpdateAll.Enabled = true;
                technicianUpdateAll.Text = "Alle Clients updaten";
                modernDeviceListFingerprint = "";
                RefreshModernDeviceCards();
            }
        }

        /// <summary>
        /// Returns true when the relay accepted the order, and also when the client already needs
        /// no update. Returns false for a null target, a declined prompt or any failure.
        /// </summary>
        private async Task<bool> RequestRemoteSupportUpdate(AvailableTarget target, UpdateManifest offered, bool askConfirmation, bool showMessages) {
            if (target == null) return false;
            try {
                // A null manifest means the support manifest is fetched here; the bulk caller
                // passes its own copy to avoid one download per target.
                if (offered == null) offered = await LoadUpdateManifest(true);
                RememberManifest(true, offered);
                // The null check stays after loading because RememberManifest and the message text
                // must also handle a missing manifest.
                if (offered == null || !IsNewerVersion(offered.version, target.ClientVersion)) {
                    if (showMessages) ShowModernMessage("Client ist aktuell", "Installiert auf ‚" + target.Name + "‘: v" + (string.IsNullOrWhiteSpace(target.ClientVersion) ? "unbekannt" : target.ClientVersion) + "\r\nServerversion: v" + (offered == null ? "unbekannt" : offered.version), false);
                    return true;
                }
                if (askConfirmation) {
                    if (!ConfirmModern("Client aktualisieren", "Soll JALDELIA Support auf ‚" + target.Name + "‘ von v" + (string.IsNullOrWhiteSpace(target.ClientVersion) ? "unbekannt" : target.ClientVersion) + " auf v" + offered.version + " aktualisiert werden?\r\n\r\nDer Client beziehungsweise Windows-Dienst wird nach dem Download neu gestartet. Die Gerätekarte ist währenddessen kurz offline.", "Update starten")) {
                        return false;
                    }
                }
                WriteUpdateDiagnostic("CLIENT_UPDATE_START", "Ziel=" + target.Session + " · Name=" + target.Name + " · installiert=" + target.ClientVersion + " · Zielversion=" + offered.version);
                // The CancellationTokenSource starts its 10 second timer when it is created. The
                // connect, the send and every receive therefore share one overall deadline, not 10
                // seconds each.
                using (JaldeLiaWebSocket socket = new JaldeLiaWebSocket())
                using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
                    // The relay address is read from the relay text box at call time; an invalid
                    // address throws and ends in the catch below as false.
                    await socket.ConnectAsync(new Uri(relay.Text.Trim()), cancel.Token);
                    // The technician's key, company hash and supporter id travel inside the JSON
                    // message itself, next to the target session and the requested version.
                    Dictionary<string, object> request = new Dictionary<string, object>();
                    request.Add("type", "update-target");
                    request.Add("session", target.Session);
                    request.Add("apiToken", jaldeLiaProgramKey);
                    request.Add("companyHash", technicianCompanyHash);
                    request.Add("supporterId", technicianSupporterId);
                    request.Add("technicianName", technicianName);
                    request.Add("requestedVersion", offered.version);
                    byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(request));
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token);
                    byte[] buffer = new byte[8192];
                    using (MemoryStream text = new MemoryStream()) {
                        WebSocketReceiveResult result;
                        // Frames are appended until EndOfMessage. With the 8192-byte buffer, a
                        // 20000-byte reply takes three receives: 8192 + 8192 + 3616 bytes.
                        do {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                            // A close frame before the reply is complete counts as a refused
                            // order.
                            if (result.MessageType == WebSocketMessageType.Close) throw new InvalidOperationException("Der Relayserver hat den Updateauftrag nicht bestätigt.");
                            text.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        Dictionary<string, object> response = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                        // Anything other than an update-target-result with ok set throws, and the
                        // relay's message becomes the error text that is shown and logged.
                        if (Get(response, "type") != "update-target-result" || !BoolValue(response, "ok")) throw new InvalidOperationException(Get(response, "message"));
                    }
                }
                // Recorded only after acceptance and keyed by session, so a repeated order
                // replaces the earlier pending version.
                pendingRemoteUpdateVersions[target.Session] = offered.version;
                WriteUpdateDiagnostic("CLIENT_UPDATE_ACCEPTED", "Ziel=" + target.Session + " · Relay hat Auftrag für v" + offered.version + " angenommen");
                // Cleared so the device cards are rebuilt and can show the pending update state.
                modernDeviceListFingerprint = "";
                if (showMessages) ShowModernMessage("Updateauftrag übertragen", "Der Relayserver hat den Auftrag angenommen. In der Gerätekarte wird jetzt angezeigt, sobald der Client den Befehl empfangen hat und das Update lädt.\r\n\r\nNach dem Neustart wechselt die Anzeige automatisch auf „Aktuell“.", false);
                return true;
            } catch (Exception error) {
                WriteUpdateDiagnostic("REMOTE_COMMAND_FAILED", error.ToString());
                if (showMessages) ShowModernMessage("Clientupdate fehlgeschlagen", "Der Updateauftrag konnte nicht übertragen werden:\r\n" + error.Message, true);
                return false;
            }
        }

        /// <summary>
        /// The flag selects both the manifest URL and the product name the manifest must declare;
        /// the URL is checked before anything is downloaded.
        /// </summary>
        private async Task<UpdateManifest> LoadUpdateManifest(bool support) {
            string manifestUrl = support ? SupportUpdateManifestUrl : TechnicianUpdateManifestUrl;
            ValidateUpdateUri(manifestUrl);
            using (WebClient client = CreateUpdateWebClient()) {
                string text = await client.DownloadStringTaskAsync(new Uri(manifestUrl));
                UpdateManifest manifest = json.Deserialize<UpdateManifest>(text);
                string expectedProduct = support ? "windows-support" : "windows-technician";
                // The product is compared case-insensitively, so "Windows-Support" is accepted for
                // the support program.
                if (manifest == null || !string.Equals(manifest.product, expectedProduct, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Das Updatemanifest gehört nicht zu diesem JALDELIA-Programm.");
                if (string.IsNullOrWhiteSpace(manifest.version)) throw new InvalidDataException("Im Updatemanifest fehlt die Versionsnummer.");
                // The main program entry is always checked. Each optional file pair is checked
                // when either its URL or its hash is set, so a pair with only one half filled
                // still goes through ValidatePackageEntry.
                ValidatePackageEntry(manifest.url, manifest.sha256, "Programmdatei");
                if (!string.IsNullOrWhiteSpace(manifest.serviceUrl) || !string.IsNullOrWhiteSpace(manifest.serviceSha256)) ValidatePackageEntry(manifest.serviceUrl, manifest.serviceSha256, "Dienstdatei");
                if (!string.IsNullOrWhiteSpace(manifest.tankServiceAppUrl) || !string.IsNullOrWhiteSpace(manifest.tankServiceAppSha256)) ValidatePackageEntry(manifest.tankServiceAppUrl, manifest.tankServiceAppSha256, "ZalmerexTankstellenService app.py");
                if (!string.IsNullOrWhiteSpace(manifest.tankServiceActionsUrl) || !string.IsNullOrWhiteSpace(manifest.tankServiceActionsSha256)) ValidatePackageEntry(manifest.tankServiceActionsUrl, manifest.tankServiceActionsSha256, "ZalmerexTankstellenService tank-actions.ps1");
                if (!string.IsNullOrWhiteSpace(manifest.updaterUrl) || !string.IsNullOrWhiteSpace(manifest.updaterSha256)) ValidatePackageEntry(manifest.updaterUrl, manifest.updaterSha256, "Updateprogramm");
                return manifest;
            }
        }
    }
}
