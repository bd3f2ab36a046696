/*
 * Connects the remote-support form's WinForms events to asynchronous network work, and fetches
 * from the relay the list of registered target PCs. The async void handlers for mouse, keyboard,
 * quality menu and timers each forward to a Task-returning method. The pointer handlers forward
 * only on the technician side of a connected session. LoadAvailableTargets calls
 * RequestAvailableTargets, which opens its own short-lived WebSocket, sends a list-targets request
 * with the technician's identity and reads one reply that may arrive in fragments. Each entry that
 * has a session is turned into an AvailableTarget by CreateAvailableTarget. The list box is then
 * rebuilt, the previous selection is kept by session id, and a flag stops loads from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;

namespace OblaVan {
public sealed partial class RemoteForm : Form
{
    /// <summary>
    /// Gives callers that cannot await a fire-and-forget entry point. LoadAvailableTargets catches
    /// its own failures after the guard check and reports them in the status line.
    /// </summary>
    private async void ReloadAvailableTargets()
    {
        await this.LoadAvailableTargets();
    }

    private async void OnPeerReconnectGraceElapsed()
    {
        // The timer is stopped first, so the grace period is handled once per start even if a
        // later await yields.
        this.peerReconnectGraceTimer.Stop();
        // Does nothing if the peer already reconnected, which clears the waiting flag, or if the
        // session has ended in the meantime.
        if (this.waitingForPeerReconnect && this.connected)
        {
            this.waitingForPeerReconnect = false;
            if (this.isHost)
            {
                // The host keeps its session alive and only rotates the support password. The
                // technician side gives up with the message below.
                await this.RotateSupportPasswordAfterDisconnect();
            }
            else
            {
                this.StopSession("Der Ziel-PC hat sich innerhalb von 30 Sekunden nicht erneut verbunden.");
            }
        }
    }
    
    private async void QualityMenuItem_Click(object sender, EventArgs e)
    {
        // The steps run in this order: apply the preset locally, refresh the menu checks, persist
        // the settings, then notify the host. A technician who is not connected therefore only
        // changes the local setting.
        this.ApplyQualityPreset();
        this.UpdateTechnicianQualityMenuChecks();
        this.SaveSettings();
        if (this.connected && !this.isHost)
        {
            // Only a connected technician sends the request, because the host is the side that
            // captures and encodes frames.
            await this.SendJson(this.CreateQualityRequest());
        }
    }
    
    private async void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        // On the host these events are ignored, so its own mouse is never echoed back over the
        // connection.
        if (!this.isHost && this.connected)
        {
            await this.SendPointer("move", e);
        }
    }
    
    private async void Screen_MouseDown(object sender, MouseEventArgs e)
    {
        // Focus is taken before the connection check, so keyboard events reach the screen control
        // even while disconnected.
        this.screen.Focus();
        if (!this.isHost && this.connected)
        {
            await this.SendPointer("down", e);
        }
    }
    
    private async void Screen_MouseUp(object sender, MouseEventArgs e)
    {
        if (!this.isHost && this.connected)
        {
            await this.SendPointer("up", e);
        }
    }
    
    private async void Screen_MouseWheel(object sender, MouseEventArgs e)
    {
        if (!this.isHost && this.connected)
        {
            await this.SendMouseWheel(e);
        }
    }
    
    private async void RemoteKeyDown(object sender, KeyEventArgs e)
    {
        await this.HandleRemoteKeyDown(e);
    }
    
    private async void RemoteKeyUp(object sender, KeyEventArgs e)
    {
        await this.HandleRemoteKeyUp(e);
    }
    
    private async void SendNextFrame()
    {
        await this.CaptureAndSend();
    }

    // Host: sofort einen vollständigen Rahmen aufnehmen und senden.
    // Techniker: beim Host ein vollständiges Schlüsselbild anfordern.
    private async Task CaptureAndSend()
    {
        if (!this.connected)
        {
            return;
        }
        if (this.isHost)
        {
            // Resetting the delta encoder before sending means this frame is not built on the
            // previous frame state, which matches the full-frame intent stated above.
            this.ResetDeltaEncoder();
            await this.SendFrame(false);
            return;
        }
        // The technician cannot capture anything, so it asks the host for a key frame instead.
        await this.SendJson(new Dictionary<string, object> { { "type", "frame-key-request" } });
    }

    /// <summary>
    /// Set before the first await and cleared in finally. A second call made while a request is
    /// pending returns at once instead of running a second request.
    /// </summary>
    private bool availableTargetsLoading;

    // Fragt beim Relay die angemeldeten Ziel-PCs ab ({"type":"list-targets"} → "list-targets-result")
    // und füllt daraus die Zielliste und die Gerätekarten.
    private async Task LoadAvailableTargets()
    {
        // In support mode the form is a host, so no target list is loaded.
        if (this.supportMode || this.availableTargetsLoading)
        {
            return;
        }
        this.availableTargetsLoading = true;
        try
        {
            List<AvailableTarget> targets = await this.RequestAvailableTargets();
            // The selection is stored by session id before the items are cleared, because the list
            // is refilled with new AvailableTarget objects and Clear drops the selection.
            string selectedSession = this.availableTargets.SelectedItem is AvailableTarget ? ((AvailableTarget)this.availableTargets.SelectedItem).Session : null;
            // BeginUpdate and EndUpdate suppress redrawing while the list is rebuilt. The finally
            // block makes sure EndUpdate runs even if adding items throws.
            this.availableTargets.BeginUpdate();
            try
            {
                this.availableTargets.Items.Clear();
                foreach (AvailableTarget target in targets)
                {
                    this.availableTargets.Items.Add(target);
                    // The match ignores case. If several entries share the remembered session, the
                    // last one stays selected.
                    if (selectedSession != null && string.Equals(target.Session, selectedSession, StringComparison.OrdinalIgnoreCase))
                    {
                        this.availableTargets.SelectedItem = target;
                    }
                }
            }
            finally
            {
                this.availableTargets.EndUpdate();
            }
            this.modernDeviceInitialDataLoading = false;
            this.UpdateModernAvailableDevices(true);
            if (!this.connected)
            {
                // The status line is written only when there is no active session, so the
                // session's own status text is not overwritten. Example: with 3 targets it shows
                // "3 Ziel-PC(s) verfügbar. Ziel auswählen und verbinden."
                this.status.Text = targets.Count > 0 ? targets.Count + " Ziel-PC(s) verfügbar. Ziel auswählen und verbinden." : "Aktuell ist kein freigegebener Ziel-PC angemeldet.";
            }
            this.TrackCompletedRemoteUpdates();
            this.QueueJaldeLiaDeviceCatalogSync(false);
        }
        catch (Exception exception)
        {
            // On failure the device cards are refreshed with false, and the initial-loading flag
            // is left as it was.
            this.UpdateModernAvailableDevices(false);
            if (!this.connected)
            {
                this.status.Text = "Ziel-PCs konnten nicht geladen werden: " + exception.Message;
            }
        }
        finally
        {
            this.availableTargetsLoading = false;
        }
    }

    /// <summary>
    /// Uses its own socket rather than the session connection. The one 10-second token covers
    /// connecting, sending and every receive.
    /// </summary>
    private async Task<List<AvailableTarget>> RequestAvailableTargets()
    {
        Dictionary<string, object> request = new Dictionary<string, object>();
        request["type"] = "list-targets";
        request["apiToken"] = this.jaldeLiaProgramKey;
        request["companyHash"] = this.technicianCompanyHash;
        request["supporterId"] = this.technicianSupporterId;
        request["technicianName"] = this.technicianName;
        request["deviceId"] = this.technicianDeviceId;
        using (JaldeLiaWebSocket socket = new JaldeLiaWebSocket())
        using (CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            // The relay URL comes from the text box. A malformed URI throws here, and
            // LoadAvailableTargets reports the error.
            await socket.ConnectAsync(new Uri(this.relay.Text.Trim()), cancellation.Token);
            byte[] bytes = Encoding.UTF8.GetBytes(this.json.Serialize(request));
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation.Token);
            // Reads in 64 KiB chunks. The loop appends every fragment to the MemoryStream until
            // EndOfMessage, so larger lists are still reassembled.
            byte[] buffer = new byte[65536];
            Dictionary<string, object> answer;
            using (MemoryStream text = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        throw new InvalidOperationException("Das Relay hat die Zielliste nicht geliefert.");
                    }
                    text.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                // The text is decoded only after all fragments are reassembled, so a multi-byte
                // UTF-8 character split across two chunks still decodes correctly.
                answer = this.json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
            }
            // Both the type and ok must match. If the relay supplies its own message, that text is
            // used for the error.
            if (Get(answer, "type") != "list-targets-result" || !BoolValue(answer, "ok"))
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(Get(answer, "message")) ? "Das Relay hat die Zielliste abgelehnt." : Get(answer, "message"));
            }
            List<AvailableTarget> targets = new List<AvailableTarget>();
            // If the targets key is missing or not enumerable, the result is an empty list rather
            // than an error.
            IEnumerable items = answer.ContainsKey("targets") ? answer["targets"] as IEnumerable : null;
            if (items != null)
            {
                foreach (object item in items)
                {
                    Dictionary<string, object> value = item as Dictionary<string, object>;
                    // Entries that are not objects, or that lack a session, are skipped because
                    // the session is the key used for selection and connection.
                    if (value != null && !string.IsNullOrWhiteSpace(Get(value, "session")))
                    {
                        targets.Add(CreateAvailableTarget(value));
                    }
                }
            }
            return targets;
        }
    }

    // Ein Eintrag der Zielliste: Anmeldedaten des Hosts und seine letzte host-telemetry.
    private static AvailableTarget CreateAvailableTarget(Dictionary<string, object> t)
    {
        // The display name falls back to the session id when the relay sends no name.
        string session = Get(t, "session");
        return new AvailableTarget(
            string.IsNullOrWhiteSpace(Get(t, "name")) ? session : Get(t, "name"), session,
            BoolValue(t, "unattended"), Get(t, "unattendedSalt"), Get(t, "challenge"), Get(t, "clientVersion"),
            Get(t, "windowsVersion"), Get(t, "computerName"), Get(t, "windowsUser"), IntValue(t, "freeDiskPercent"), Get(t, "drives"),
            LongValue(t, "totalRamBytes"), LongValue(t, "freeRamBytes"), Get(t, "processor"), Get(t, "lastStatusUtc"), BoolValue(t, "taEnabled"),
            Get(t, "taStatus"), BoolValue(t, "taErrorActive"), Get(t, "taErrorText"), Get(t, "taErrorDetectedAt"), Get(t, "taLastFuelingAt"),
            Get(t, "taProduct"), Get(t, "taLiters"), Get(t, "taAmount"), IntValue(t, "taNullToday"), IntValue(t, "taNullYesterday"), Get(t, "taNullByPump"),
            Get(t, "taStatusAt"), BoolValue(t, "serviceMonitoringEnabled"), BoolValue(t, "serviceMonitoringHealthy"),
            Get(t, "serviceMonitoringSummary"), Get(t, "serviceFailedServices"), Get(t, "serviceMonitoredServices"),
            Get(t, "serviceMonitoredTasks"), Get(t, "serviceRestartSchedule"), Get(t, "serviceTaskRestartSchedule"),
            Get(t, "serviceCatalog"), Get(t, "taskCatalog"),
            BoolValue(t, "tankServiceInstalled"), BoolValue(t, "tankServiceActive"), Get(t, "updateState"),
            Get(t, "updateMessage"), IntValue(t, "updateProgress"), Get(t, "updateStatusAtUtc"));
    }
}
}
