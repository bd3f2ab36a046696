/*
 * Routes the remote-support window's button, form and timer events to async operations kept
 * elsewhere in the partial class. Most handlers are async void and await a single task. Flags such
 * as connected, isHost and dedicatedTechnicianSession decide whether any work runs. When the form
 * is shown, a non-dedicated session must pass the license check before targets load and the
 * refresh timer starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Cancels the running transfer's token, then empties the queue so no waiting file starts
        /// next. The status text says the session stays open, and Task.Yield makes the method
        /// finish asynchronously.
        /// </summary>
        private async Task CancelOutgoingTransferForRestartAsync()
        {
            transferCancel?.Cancel();
            // Clearing under transferQueueLock keeps this from overlapping other code that holds
            // the same lock.
            lock (transferQueueLock) outgoingTransferQueue.Clear();
            transferStatus.Text = "Dateiübertragung abgebrochen. Die Fernwartung bleibt geöffnet.";
            UpdateTransferQueueDialog();
            await Task.Yield();
        }

        private async void RefreshTargetsTimer_Tick(object sender, EventArgs e)
        {
            // Targets reload only while disconnected and while the refreshTargets control is
            // enabled.
            if (!connected && refreshTargets.Enabled) await LoadAvailableTargets();
        }

        private async void RemoteForm_Shown(object sender, EventArgs e)
        {
            if (!dedicatedTechnicianSession)
            {
                // A failed check closes the form and returns before targets load or the timer
                // starts.
                if (!JaldeLiaTechnicianLicense.CheckAtStartup(this, JaldeLiaVersion))
                {
                    Close();
                    return;
                }
                await LoadAvailableTargets();
            }
            // A blank program key opens the API settings, in dedicated sessions as well.
            if (string.IsNullOrWhiteSpace(jaldeLiaProgramKey)) OpenJaldeLiaApiSettings();
            targetRefreshTimer.Start();
        }

        private async void ShowJaldeLiaTickets_Click(object sender, EventArgs e)
        {
            // The session code is trimmed and upper-cased before the lookup.
            await ShowJaldeLiaDeviceTickets(session.Text.Trim().ToUpperInvariant(), activeJaldeLiaTicketId);
        }

        private async void SwitchMonitor_Click(object sender, EventArgs e)
        {
            await SelectNextRemoteMonitor();
        }

        private async void SaveTechnician_Click(object sender, EventArgs e) { await SaveTechnicianScreenshot(); }
        private async void VideoRecording_Click(object sender, EventArgs e) { await ToggleVideoRecording(); }
        private async void Sas_Click(object sender, EventArgs e) { await RequestRemoteSecureAttention(); }

        private async void RestartOperation_Click(object sender, EventArgs e) { await HandleTechnicianRestartTaAsync(); }

        private async Task SendHostTelemetry()
        {
            // The busy flag makes ticks that arrive during a send return at once.
            if (!connected || !isHost || hostTelemetryBusy) return;
            hostTelemetryBusy = true;
            try
            {
                // Collection runs off the UI thread, so the connection is checked again before
                // sending.
                Dictionary<string, object> payload = await Task.Run(CollectHostTelemetry);
                if (connected && isHost) await SendJson(payload);
            }
            catch { }
            finally { hostTelemetryBusy = false; }
        }

        private async void HostTelemetryTimer_Tick(object sender, EventArgs e) { await SendHostTelemetry(); }

        private async void AvailableTargets_DoubleClick(object sender, EventArgs e)
        {
            // Starts a session only when disconnected and a target is selected.
            if (!connected && availableTargets.SelectedItem != null) await StartSession();
        }

        private async void CancelTransfer_Click(object sender, EventArgs e) { await CancelOutgoingTransfer(); }

    }
}
