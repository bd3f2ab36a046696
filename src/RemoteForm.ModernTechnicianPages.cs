/*
 * Keeps the technician view in sync: server status updates refresh the device cards (except in
 * support mode), and page switching toggles between the connect and devices pages. It also starts
 * any pending automatic recording.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {

        private void UpdateModernAvailableDevices(bool serverOnline)
        {
            // Support mode leaves server state and cards untouched.
            if (supportMode) return;
            SetModernServerState(serverOnline, serverOnline ? "Serverliste aktualisiert" : "Server nicht erreichbar");
            RefreshModernDeviceCards();
        }

        private async void MaybeStartModernAutomaticRecording()
        {
            // Task.Delay(0) is already completed, so execution continues straight on.
            await System.Threading.Tasks.Task.Delay(0);
            StartPendingAutoRecording();
        }

        private void ShowModernTechnicianPage(bool connectPage)
        {
            modernConnectPage.Visible = connectPage;
            modernDevicesPage.Visible = !connectPage;
            // Searches nested controls; if none matches, title stays null and nothing is cleared.
            Control title = modernContent.Controls.Find("ModernPageTitle", true).Length > 0 ? modernContent.Controls.Find("ModernPageTitle", true)[0] : null;
            if (title != null) title.Text = "";
            // Cards are rebuilt only when the devices page becomes visible.
            if (!connectPage) RefreshModernDeviceCards();
        }
    }
}
