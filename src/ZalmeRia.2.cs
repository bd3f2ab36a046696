using System;
using System.ServiceProcess;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;

namespace OblaVan {
public sealed partial class RemoteForm : Form
{
    private async void ReloadAvailableTargets()
    {
        await this.LoadAvailableTargets();
    }

    private async void OnPeerReconnectGraceElapsed()
    {
        this.peerReconnectGraceTimer.Stop();
        if (this.waitingForPeerReconnect && this.connected)
        {
            this.waitingForPeerReconnect = false;
            if (this.isHost)
            {
                await this.HandleLastTechnicianLeft();
            }
            else
            {
                this.StopSession("Der Ziel-PC hat sich innerhalb von 30 Sekunden nicht erneut verbunden.");
            }
        }
    }
    
    private async void QualityMenuItem_Click(object sender, EventArgs e)
    {
        this.ApplyQualityPreset();
        this.UpdateTechnicianQualityMenuChecks();
        this.SaveSettings();
        if (this.connected && !this.isHost)
        {
            await this.SendJson(this.CreateQualityRequest());
        }
    }
    
    private async void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        if (!this.isHost && this.connected)
        {
            await this.SendPointer("move", e);
        }
    }
    
    private async void Screen_MouseDown(object sender, MouseEventArgs e)
    {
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
}
}
