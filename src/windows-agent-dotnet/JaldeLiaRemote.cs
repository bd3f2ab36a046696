using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private readonly bool supportMode;
        private readonly Panel modernContent;
        private readonly Panel modernConnectPage;
        private readonly Panel modernDevicesPage;

        private void UpdateModernAvailableDevices(bool serverOnline)
        {
            if (supportMode) return;
            SetModernServerState(serverOnline, serverOnline ? "Serverliste aktualisiert" : "Server nicht erreichbar");
            RefreshModernDeviceCards();
        }

        private async void MaybeStartModernAutomaticRecording()
        {
            await System.Threading.Tasks.Task.Delay(0);
        }

        private void ShowModernTechnicianPage(bool connectPage)
        {
            modernConnectPage.Visible = connectPage;
            modernDevicesPage.Visible = !connectPage;
            Control title = modernContent.Controls.Find("ModernPageTitle", true).Length > 0 ? modernContent.Controls.Find("ModernPageTitle", true)[0] : null;
            if (title != null) title.Text = "";
            if (!connectPage) RefreshModernDeviceCards();
        }
    }
}
