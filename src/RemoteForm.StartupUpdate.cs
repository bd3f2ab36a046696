/*
 * Lists the server's signed-in technician clients in a dialog where a selected technician can be
 * blocked, and runs update checks both at startup and on a technician's remote request. Server
 * calls run through Task.Run, and their results come back to the form through await. The startup
 * path runs once per form, guarded by startupUpdateCheckStarted. The remote path is skipped while
 * updateInProgress is set, and each of its stages is reported back through ReportUpdateStage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Loads the client list before building the dialog, so a failed request only shows an
        /// error message and no dialog opens.
        /// </summary>
        private async void OpenActiveTechnicians()
        {
            Dictionary<string,object> result;
            try { result=await Task.Run(()=>JaldeLiaPostJson("remote-api.php","list-clients",new Dictionary<string,object>())); }
            catch(Exception ex){ShowModernMessage("Aktive Techniker konnten nicht geladen werden",ex.Message,true);return;}
            using(var form=ModernDialog("Aktive Techniker",new Size(930,580)))
            using(var list=new DataGridView())
            {
                form.Controls.Add(ModernDialogTitle("Angemeldete Windows- und Android-Clients"));
                list.Location=new Point(22,60);list.Size=new Size(886,430);ConfigureLogGrid(list);
                list.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
                // The hidden first column holds the user id, which the block handler reads from
                // Cells[0].
                list.Columns.Add("id","ID");list.Columns[0].Visible=false;list.Columns.Add("name","Techniker");list.Columns.Add("email","E-Mail");
                list.Columns.Add("phone","Telefon");list.Columns.Add("client","Client");list.Columns.Add("device","Gerät");list.Columns.Add("seen","Letztes Signal");
                form.Controls.Add(list);
                // A missing "clients" key or a value that isn't IEnumerable leaves the grid empty,
                // and entries that aren't dictionaries are skipped.
                var clients=result.ContainsKey("clients")?result["clients"] as IEnumerable:null;
                // The trimmed name avoids stray spaces when one name part is empty, and a blank
                // phone falls back to mobile.
                if(clients!=null) foreach(var raw in clients) { var item=raw as Dictionary<string,object>; if(item!=null)list.Rows.Add(Get(item,"id"),(Get(item,"first_name")+" "+Get(item,"last_name")).Trim(),Get(item,"email"),string.IsNullOrWhiteSpace(Get(item,"phone"))?Get(item,"mobile"):Get(item,"phone"),Get(item,"client_type"),Get(item,"device_name"),Get(item,"last_used_at")); }
                var block=ModernSecondaryButton("Ausgewählten sperren",22,510,190);
                var close=ModernPrimaryButton("Schließen",788,510,120);close.DialogResult=DialogResult.Cancel;
                form.Controls.Add(block);form.Controls.Add(close);form.CancelButton=close;
                // The handler needs a selected row whose id parses to a positive long, plus a Yes
                // confirmation. The row is captured before the await, so the row removed is the
                // one that was sent. The row is only removed on success. The button is disabled
                // during the request and re-enabled in finally on every outcome.
                block.Click+=async delegate{if(list.SelectedRows.Count==0)return;long id;if(!long.TryParse(Convert.ToString(list.SelectedRows[0].Cells[0].Value),out id)||id<=0)return;if(MessageBox.Show(this,"Technikerzugang sofort sperren? Laufende App-Tokens werden widerrufen.","JALDELIA",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;DataGridViewRow row=list.SelectedRows[0];block.Enabled=false;try{await Task.Run(()=>JaldeLiaPostJson("remote-api.php","block-technician",new Dictionary<string,object>{{"user_id",id}}));list.Rows.Remove(row);ShowModernMessage("Techniker gesperrt","Der Benutzer und seine Windows-/Android-Zugänge wurden widerrufen.",false);}catch(Exception ex){ShowModernMessage("Sperren fehlgeschlagen",ex.Message,true);}finally{block.Enabled=true;}};
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs at most once, even if Load fires again, because the flag is set before the first
        /// await. The quiet check follows only outside support mode.
        /// </summary>
        private async void RemoteForm_Load(object sender, EventArgs e)
        {
            if (startupUpdateCheckStarted) return;
            startupUpdateCheckStarted = true;
            await Task.Delay(900);
            await CheckForStartupUpdate();
            if (!supportMode)
                await CheckForUpdatesQuietAsync(true);
        }

        /// <summary>
        /// Loads the manifest for the current mode and remembers it. A load error records the
        /// "error" state and a diagnostic and stops there.
        /// </summary>
        private async Task CheckForStartupUpdate()
        {
            UpdateManifest manifest;
            try
            {
                manifest = await LoadUpdateManifest(supportMode);
                RememberManifest(supportMode, manifest);
            }
            catch (Exception ex)
            {
                SetLocalUpdateState("error", "Updateprüfung nicht möglich: " + ex.Message);
                WriteUpdateDiagnostic("STARTUP_CHECK_FAILED", ex.Message);
                return;
            }
            // A null manifest counts as current, and its server version is shown as "unbekannt".
            if (manifest == null || !IsNewerVersion(manifest.version, JaldeLiaVersion))
            {
                SetLocalUpdateState("current", "Aktuell · installiert v" + JaldeLiaVersion + " · Server v" + (manifest == null ? "unbekannt" : manifest.version));
                return;
            }

            SetLocalUpdateState("available", "Update erforderlich · v" + manifest.version + " verfügbar");
            // Downloading only starts after the user confirms. An install failure logs the full
            // exception text, while the state and the message show only ex.Message.
            if (!ConfirmUpdateInstall(manifest)) return;
            try { await DownloadAndStartUpdate(manifest, false); }
            catch (Exception ex)
            {
                SetLocalUpdateState("failed", "Update fehlgeschlagen: " + ex.Message);
                WriteUpdateDiagnostic("STARTUP_UPDATE_FAILED", ex.ToString());
                ShowModernMessage("Update fehlgeschlagen", "Das Update konnte nicht installiert werden:\r\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Handles a technician's update command, reporting "received" before anything else so the
        /// technician sees the command arrived.
        /// </summary>
        private async void HandleRemoteUpdateRequest(Dictionary<string,object> message)
        {
            string technicianName=Get(message,"technicianName");
            string technicianId=Get(message,"technicianId");
            WriteUpdateDiagnostic("REMOTE_COMMAND_RECEIVED","Updatebefehl angekommen · Techniker="+technicianName+" · ID="+technicianId+" · angefordert="+Get(message,"requestedVersion"));
            await ReportUpdateStage("received","Updatebefehl angekommen"+(string.IsNullOrWhiteSpace(technicianName)?".":" · Techniker: "+technicianName),0,true);
            // A concurrent request gets a "downloading" notice and ends without starting a second
            // update.
            if(updateInProgress)
            {
                await ReportUpdateStage("downloading","Ein Update wird bereits verarbeitet.",0,true);
                return;
            }
            string resultDetail=null;
            try
            {
                ShowSupportActivity("JALDELIA prüft ein vom Techniker angefordertes Update …");
                await ReportUpdateStage("checking","Serverversion wird geprüft …",0,true);
                // Always checks the support-mode manifest, whatever supportMode is.
                UpdateManifest manifest=await LoadUpdateManifest(true);
                RememberManifest(true,manifest);
                if(manifest==null||!IsNewerVersion(manifest.version,JaldeLiaVersion)){ShowSupportActivity("JALDELIA ist bereits aktuell (Version "+JaldeLiaVersion+").");await ReportUpdateStage("current","Bereits aktuell · installiert v"+JaldeLiaVersion+" · Server v"+(manifest==null?"unbekannt":manifest.version),100,true);return;}
                await DownloadAndStartUpdate(manifest,true);
            }
            catch(Exception ex)
            {
                // Clears updateInProgress so a later request can run. resultDetail is only set
                // here, so a successful run reports nothing more from this method.
                updateInProgress=false;
                resultDetail=ex.Message;
            }
            if(!string.IsNullOrWhiteSpace(resultDetail))
            {
                ShowSupportActivity("Update fehlgeschlagen: "+resultDetail);
                await ReportUpdateStage("failed","Update fehlgeschlagen: "+resultDetail,0,true);
            }
        }
    }
}
