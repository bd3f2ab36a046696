/*
 * Lets a technician restart a service or scheduled task that the target PC has approved for
 * monitoring, and pass Ctrl+Alt+Del between technician and supporter. ManageMonitoredEntry lists
 * the approved entries in a dialog and hands the chosen one to RestartRemoteMonitoredTask or
 * RestartRemoteMonitoredService. RestartRemoteMonitoredTask asks for two confirmations and then
 * calls SendServiceMonitorRelayRequest, which sends one JSON request to the relay over its own
 * WebSocket and waits for the matching answer. Ctrl+Alt+Del goes over the live session instead:
 * SendSupporterSecureAttention sends "secure-attention", and HandleSecureAttention on the
 * receiving side always answers with "secure-attention-result".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Stops and restarts one approved scheduled task on the target through the relay. Relay
        /// errors are shown here and not rethrown.
        /// </summary>
        private async Task RestartRemoteMonitoredTask(AvailableTarget target, string taskName)
        {
            if (target == null || string.IsNullOrWhiteSpace(taskName)) return;
            // There are two separate confirmations. Cancelling either one returns before the relay
            // is contacted.
            if (!ConfirmModern("Geplante Aufgabe neu starten", "Die Aufgabe „" + taskName + "“ wird am Ziel-PC beendet und erneut gestartet.", "Weiter")) return;
            if (!ConfirmModern("Letzte Sicherheitsbestätigung", "Soll die freigegebene Aufgabe „" + taskName + "“ jetzt wirklich neu gestartet werden?", "Aufgabe neu starten")) return;
            string message;
            try { message = await SendServiceMonitorRelayRequest(target, "task-restart", new Dictionary<string,object>{{"task",taskName}}); }
            catch (Exception ex) { ShowModernMessage("Aufgaben-Neustart fehlgeschlagen", ex.Message, true); return; }
            // An empty relay message is replaced by a default success text.
            ShowModernMessage("Aufgabe neu starten", string.IsNullOrWhiteSpace(message) ? "Die Aufgabe wurde auf dem Ziel-PC neu gestartet." : message, false);
        }
        /// <summary>
        /// Each call opens a new socket. One token limits connect, send and receive together: 15 s
        /// for "service-monitor-config" and 120 s for every other type. Keys in values are copied
        /// over the base fields, so they can replace them. The reply is read in 4096-byte chunks
        /// until EndOfMessage. A Close frame before that throws. The answer must have type equal to
        /// the request type plus "-result" (for example "task-restart-result") and ok set to true.
        /// Otherwise its message is thrown.
        /// </summary>
        private async Task<string> SendServiceMonitorRelayRequest(AvailableTarget target, string type, Dictionary<string,object> values) { if (string.IsNullOrWhiteSpace(jaldeLiaProgramKey)) throw new InvalidOperationException("Die JALDELIA-Technikeranmeldung ist erforderlich."); int timeout=type=="service-monitor-config"?15:120; using (JaldeLiaWebSocket socket=new JaldeLiaWebSocket()) using(CancellationTokenSource cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(timeout))) { await socket.ConnectAsync(new Uri(relay.Text.Trim()), cancellation.Token); Dictionary<string,object> request=new Dictionary<string,object>{{"type",type},{"session",target.Session},{"apiToken",jaldeLiaProgramKey},{"companyHash",technicianCompanyHash},{"supporterId",technicianSupporterId}}; if(values!=null) foreach(KeyValuePair<string,object> pair in values) request[pair.Key]=pair.Value; byte[] data=Encoding.UTF8.GetBytes(json.Serialize(request)); await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancellation.Token); byte[] buffer=new byte[4096]; using(MemoryStream output=new MemoryStream()) { while(true){ WebSocketReceiveResult result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation.Token); if(result.MessageType==WebSocketMessageType.Close) throw new InvalidOperationException("Das Relay hat den Auftrag nicht bestätigt."); output.Write(buffer,0,result.Count); if(result.EndOfMessage) break; } Dictionary<string,object> answer=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(output.ToArray())); if(Get(answer,"type")!=type+"-result" || !BoolValue(answer,"ok")) throw new InvalidOperationException(Get(answer,"message")); return Get(answer,"message"); } } }
        /// <summary>
        /// Technician side: sends Ctrl+Alt+Del to the connected peer over the session.
        /// </summary>
        private async Task SendSupporterSecureAttention()
        {
            // Sends only when this side is not in support mode, the session is connected and the
            // peer has been seen. Otherwise it shows a notice.
            if ((!supportMode && connected && modernPeerWasPresent))
            {
                // On success the button stays disabled here. The catch re-enables it only if the
                // session is still connected.
                technicianToolbarSecureAttention.Enabled = false;
                technicianToolbarState.Text = "● Strg+Alt+Entf wird gesendet …";
                try { await SendJson(new Dictionary<string,object>{{"type","secure-attention"}}); }
                catch(Exception ex) { technicianToolbarSecureAttention.Enabled = connected; technicianToolbarState.Text = "● Strg+Alt+Entf konnte nicht gesendet werden"; ShowModernMessage("Strg+Alt+Entf", ex.Message, true); }
            } else ShowModernMessage("Strg+Alt+Entf", "Der Ziel-PC ist noch nicht verbunden.", true);
        }
        /// <summary>
        /// Supporter side: tries to pass Ctrl+Alt+Del to Windows and always reports the outcome
        /// back to the technician.
        /// </summary>
        private async Task HandleSecureAttention()
        {
            string feedback=""; bool success=false;
            // If remote control is not allowed, a failure is reported and the service is not
            // called. Otherwise the service call runs on the thread pool, away from the UI thread.
            if (!allowControl.Checked) feedback="Die Fernsteuerung ist am Support-PC nicht freigegeben.";
            else { var result=await Task.Run(delegate { string message; bool ok=TrySendSecureAttentionThroughService(out message); return Tuple.Create(ok,message); }); success=result.Item1; feedback=result.Item2; }
            // On success, empty feedback becomes a default text. On failure, the feedback is
            // forwarded unchanged.
            await SendJson(new Dictionary<string,object>{{"type","secure-attention-result"},{"ok",success},{"message",success?(string.IsNullOrWhiteSpace(feedback)?"Strg+Alt+Entf wurde an Windows übergeben.":feedback):feedback}});
            if (success) ShowSupportActivity("Der Techniker hat Strg+Alt+Entf gesendet.");
        }
        /// <summary>
        /// Cycles quality → speed → balanced → quality, with levels 3, 0 and 1. Any mode other than
        /// quality or speed moves to quality.
        /// </summary>
        private async void SetQualityFromKeyboard(){ string next=adaptiveQualityMode=="quality"?"speed":adaptiveQualityMode=="speed"?"balanced":"quality"; int level=next=="quality"?3:next=="balanced"?1:0; await SetTechnicianQualityMode(next,level); }
        /// <summary>
        /// Requires an unattended target with at least one approved service or task list.
        /// </summary>
        private async Task ManageMonitoredEntry(AvailableTarget target)
        {
            if (target == null || !target.Unattended || (string.IsNullOrWhiteSpace(target.ServiceMonitoredServices) && string.IsNullOrWhiteSpace(target.ServiceMonitoredTasks))) { ShowModernMessage("Neustart", "Bitte zuerst mindestens einen Dienst oder eine Aufgabe für die Überwachung freigeben.", true); return; }
            // Items are stored as "Dienst|name" or "Aufgabe|name". The name is the text after the
            // first '|'. An item with no prefix (split < 1) is ignored. The dialog closes with OK
            // only when the restart call returns. If it throws, the button is enabled again. The
            // combo box and dialog are disposed after ShowDialog returns.
            Form dialog = ModernDialog("Überwachten Eintrag neu starten", new Size(570,275)); try { ComboBox entries = new ComboBox(); try { dialog.Controls.Add(ModernDialogTitle("Dienst oder Aufgabe auswählen")); dialog.Controls.Add(new Label(){Text="Nur bereits freigegebene Dienste und Aufgaben werden angeboten. Vor dem Neustart folgt eine doppelte Warnung.", Location=new Point(22,58), Size=new Size(520,36), ForeColor=ModernMuted}); entries.DropDownStyle=ComboBoxStyle.DropDownList; entries.Location=new Point(22,108); entries.Width=520; foreach (string service in target.ServiceMonitoredServices.Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries)) entries.Items.Add("Dienst|"+service); foreach (string task in target.ServiceMonitoredTasks.Split(new[]{';'}, StringSplitOptions.RemoveEmptyEntries)) entries.Items.Add("Aufgabe|"+task); dialog.Controls.Add(entries); Label notice=new Label(){Location=new Point(22,148), Size=new Size(520,30), ForeColor=ModernMuted}; dialog.Controls.Add(notice); entries.SelectedIndexChanged += delegate { string selection=Convert.ToString(entries.SelectedItem); notice.Text=selection.StartsWith("Aufgabe|")?"Die Aufgabe wird gestoppt und erneut ausgelöst.":"Der Dienst wird gestoppt, abgewartet und wieder gestartet."; }; if (entries.Items.Count>0) entries.SelectedIndex=0; Button cancel=ModernSecondaryButton("Abbrechen", 312, 210, 110); Button restart=ModernPrimaryButton("Auswahl neu starten", 432, 210, 110); dialog.Controls.Add(cancel); dialog.Controls.Add(restart); cancel.DialogResult=DialogResult.Cancel; dialog.CancelButton=cancel; restart.Click += async delegate { string selected=Convert.ToString(entries.SelectedItem); int split=selected.IndexOf('|'); if(split<1) return; restart.Enabled=false; try { if(selected.StartsWith("Aufgabe|")) await RestartRemoteMonitoredTask(target, selected.Substring(split+1)); else await RestartRemoteMonitoredService(target, selected.Substring(split+1)); dialog.DialogResult=DialogResult.OK; dialog.Close(); } catch(Exception ex){ ShowModernMessage("Neustart", ex.Message, true); restart.Enabled=true; } }; dialog.ShowDialog(ModernDialogOwner()); } finally { if(entries!=null) entries.Dispose(); } } finally { if(dialog!=null) dialog.Dispose(); } await Task.FromResult(0);
        }
    }
}
