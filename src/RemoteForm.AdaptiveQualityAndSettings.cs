/*
 * Holds several parts of the remote-control form: layout and clipboard helpers, a random session
 * code, UI switching between idle and connected states, adaptive stream quality, settings
 * persistence and viewer-side frame display. ObserveFrameDelivery uses each delivered frame's
 * timing and size to move adaptiveQualityIndex down after slow frames, or up through a short probe
 * after long healthy runs. ApplyAdaptiveCaptureInterval then pushes the level to the capture
 * timer, and NotifyAdaptiveQuality reports it to the peer. SaveSettings and LoadSettings turn
 * shared and mode-specific values into UTF-8 JSON, protected with DPAPI per user or kept in the
 * machine settings store. ShowFrame and QueueLatestDecodedFrame share latestFrameSync and keep
 * only the newest frame at each stage, so display never queues behind a slow link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan {
    public sealed partial class RemoteForm : Form {
        /// <summary>
        /// Every control added this way fills its cell and gets a uniform 4 px margin, so callers
        /// only pick the cell.
        /// </summary>
        static void Add(TableLayoutPanel panel, Control control, int column, int row) { control.Dock = DockStyle.Fill; control.Margin = new Padding(4); panel.Controls.Add(control, column, row); }
        /// <summary>
        /// Builds a one-row strip in which the text box takes all remaining width and the button
        /// keeps a fixed 68 px column. The strip has no margin or padding, so it lines up with
        /// plain controls placed by Add.
        /// </summary>
        static Control WithCopyButton(TextBox box, Button button) {
            var row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68));
            box.Dock = DockStyle.Fill; button.Dock = DockStyle.Fill; button.Margin = new Padding(4, 0, 0, 0);
            row.Controls.Add(box, 0, 0); row.Controls.Add(button, 1, 0); return row;
        }
        /// <summary>
        /// A null value is copied as empty text. A clipboard failure is shown in the status bar
        /// rather than thrown to the caller.
        /// </summary>
        void CopyValue(string value, string label) {
            try { Clipboard.SetText(value ?? ""); status.Text = label + " wurde in die Zwischenablage kopiert."; }
            catch (Exception ex) { status.Text = label + " konnte nicht kopiert werden: " + ex.Message; }
        }
        /// <summary>
        /// Produces "CT-" followed by six symbols. The alphabet leaves out I, O, 0 and 1 and has 32
        /// entries, and 32 divides 2^32 evenly, so each 4-byte draw reduced modulo 32 picks every
        /// symbol with the same chance.
        /// </summary>
        static string RandomCode() {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var builder = new StringBuilder("CT-");
            using (var random = RandomNumberGenerator.Create()) {
                var buffer = new byte[4];
                for (int i = 0; i < 6; i++) { random.GetBytes(buffer); builder.Append(alphabet[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)alphabet.Length)]); }
            }
            return builder.ToString();
        }
        /// <summary>
        /// The enabled flag means a session is active, so the connection inputs are switched to the
        /// opposite state while the quality preset always stays editable. In support mode, control
        /// passes to UpdateSupportModeState and the method returns before the technician shell is
        /// touched.
        /// </summary>
        void SetUi(bool enabled, string message) {
            relay.Enabled=!enabled; session.Enabled=!enabled; pin.Enabled=!enabled; role.Enabled=!enabled; deviceName.Enabled=!enabled; techKey.Enabled=!enabled; refreshTargets.Enabled=!enabled; availableTargets.Enabled=!enabled;
            qualityPreset.Enabled = true; status.Text=message;
            if (supportMode) { config.Visible=false; bannerPanel.Visible=false; UpdateSupportModeState(enabled, message); SetTransferUi(enabled); return; }
            bannerPanel.Visible=false;
            config.Visible=false;
            if (!screen.IsDisposed) screen.Visible = false;
            // The toolbar appears only while a session is active and a technician session window
            // exists.
            technicianToolbar.Visible = enabled && technicianSessionWindow != null;
            modernTechnicianShell.Visible = true;
            modernTechnicianShell.BringToFront();
            SetTransferUi(enabled);
        }
        /// <summary>
        /// In support mode both the settings panel and its toggle are hidden whatever the argument
        /// is. Otherwise the toggle is shown only while connected, and its caption names the action
        /// it will perform.
        /// </summary>
        void SetConfigCollapsed(bool collapsed) { if (supportMode) { config.Visible = false; toggleSettings.Visible = false; return; } config.Visible = !collapsed; toggleSettings.Visible=connected; toggleSettings.Text=collapsed?"Einstellungen anzeigen":"Einstellungen minimieren"; }
        /// <summary>
        /// Restarts adaptation from the chosen preset: level, slow and stable counters, probe state
        /// and emergency delay are all reset together. The delta encoder is reset and the timer is
        /// recomputed, so the next captured frame already uses the new level.
        /// </summary>
        void ApplyQualityPreset() {
            int requested = RequestedAdaptiveLevel();
            adaptiveQualityIndex = InitialAdaptiveQualityLevel(requested);
            adaptiveSlowFrames=0; adaptiveStableFrames=0; adaptiveProbePreviousIndex=-1; adaptiveProbeFrames=0; adaptiveEmergencyDelayMs=0;
            ResetDeltaEncoder();
            ApplyAdaptiveCaptureInterval();
        }
        /// <summary>
        /// The index is clamped to 0..3, so an unselected preset (-1) behaves like the first one.
        /// </summary>
        int RequestedAdaptiveLevel() { int selected = Math.Max(0, Math.Min(3, qualityPreset.SelectedIndex)); return RequestedAdaptiveLevels[selected]; }
        /// <summary>
        /// A negative index means no level has been chosen yet and is treated as level 4. The extra
        /// emergency delay is added to the level's base interval, and the sum is capped: a base of
        /// 500 ms plus 1200 ms delay gives 1600 ms, not 1700 ms.
        /// </summary>
        void ApplyAdaptiveCaptureInterval() { int level=Math.Max(0,Math.Min(AdaptiveCaptureIntervals.Length-1,adaptiveQualityIndex<0?4:adaptiveQualityIndex)); captureTimer.Interval=Math.Min(1600, AdaptiveCaptureIntervals[level] + adaptiveEmergencyDelayMs); }
        /// <summary>
        /// Builds the user-facing label, for example "&lt;width&gt; px · JPEG &lt;quality&gt;",
        /// from the same clamped entry in both tables.
        /// </summary>
        string AdaptiveQualityText(int level) {
            int clamped=Math.Max(0,Math.Min(AdaptiveWidths.Length-1,level));
            return AdaptiveWidths[clamped] + " px · JPEG " + AdaptiveJpegQualities[clamped];
        }
        /// <summary>
        /// The message carries the raw level plus an index counted from level 4 and floored at 0,
        /// so level 6 sends index 2 and level 3 sends index 0.
        /// </summary>
        void NotifyAdaptiveQuality(string reason) {
            int level=Math.Max(0,Math.Min(AdaptiveWidths.Length-1,adaptiveQualityIndex));
            string label=AdaptiveQualityText(level);
            SendJson(new Dictionary<string,object>{{"type","quality-auto"},{"level",level},{"index",Math.Max(0,level-4)},{"width",AdaptiveWidths[level]},{"jpeg",AdaptiveJpegQualities[level]},{"label",label},{"reason",reason}});
        }
        /// <summary>
        /// Runs once per delivered frame, only in adaptive mode. Two consecutive slow frames lower
        /// the level, and a slow frame during a probe reverts it at once. At the floor, slowness
        /// adds capture delay instead. Long runs of healthy frames first remove that delay, then
        /// probe one level higher, which is kept after 12 healthy frames.
        /// </summary>
        void ObserveFrameDelivery(double milliseconds, int bytes) {
            if (!IsAdaptiveQualityMode()) return;
            int requested=RequestedAdaptiveLevel();
            // Initialises the level lazily if ApplyQualityPreset has not set it yet.
            if (adaptiveQualityIndex < 0) adaptiveQualityIndex=InitialAdaptiveQualityLevel(requested);
            int level=Math.Max(0,Math.Min(AdaptiveWidths.Length-1,adaptiveQualityIndex));
            int frameLimit=AdaptiveFrameByteLimits[level]*1024;
            // A frame is slow when it takes longer than 900 ms or three capture intervals,
            // whichever is larger, or when it is over the byte limit and slower than 350 ms. With
            // a 400 ms interval the time threshold is 1200 ms.
            bool slowFrame=milliseconds>Math.Max(900,captureTimer.Interval*3)||(bytes>frameLimit&&milliseconds>350);
            bool severe=milliseconds>1800;
            // Frames that are neither slow nor healthy, such as a 500 ms small frame, reset the
            // stable run without counting as slow.
            bool healthy=milliseconds<350&&bytes<frameLimit;
            if (slowFrame) {
                adaptiveSlowFrames++; adaptiveStableFrames=0;
                // A probe is active while the previous index is stored. One slow frame is enough
                // to go back to it.
                if (adaptiveProbePreviousIndex>=0) {
                    adaptiveQualityIndex=adaptiveProbePreviousIndex; adaptiveProbePreviousIndex=-1; adaptiveProbeFrames=0; adaptiveSlowFrames=0;
                    ApplyAdaptiveCaptureInterval(); status.Text="Höhere Bildqualität war nicht stabil · zurück auf "+AdaptiveQualityText(adaptiveQualityIndex);
                    NotifyAdaptiveQuality("probe-revert"); return;
                }
                // Needs two slow frames in a row, because any non-slow frame resets the counter. A
                // severe frame drops two levels, but never below the floor: level 5 with floor 4
                // goes to 4, not 3.
                if (adaptiveSlowFrames>=2) {
                    int floor=AdaptiveMinimumQualityLevel();
                    if (adaptiveQualityIndex>floor) { adaptiveQualityIndex=Math.Max(floor,adaptiveQualityIndex-(severe?2:1)); adaptiveEmergencyDelayMs=0; }
                    else adaptiveEmergencyDelayMs=Math.Min(1200, adaptiveEmergencyDelayMs + 150);
                    adaptiveSlowFrames=0; ApplyAdaptiveCaptureInterval();
                    status.Text="Leitung langsam · Bildübertragung reduziert auf "+AdaptiveQualityText(adaptiveQualityIndex);
                    NotifyAdaptiveQuality("slow"); return;
                }
            } else {
                adaptiveSlowFrames=0;
                // During a probe only healthy frames count toward the 12 needed. Middling frames
                // neither advance nor cancel the probe.
                if (adaptiveProbePreviousIndex>=0) {
                    if (healthy) adaptiveProbeFrames++;
                    if (adaptiveProbeFrames>=12) {
                        adaptiveProbePreviousIndex=-1; adaptiveProbeFrames=0; adaptiveStableFrames=0;
                        status.Text="Leitung stabil · höhere Bildqualität bestätigt: "+AdaptiveQualityText(adaptiveQualityIndex);
                        NotifyAdaptiveQuality("probe-accepted");
                    }
                    // Returning here keeps the stable counter from building up while a probe runs.
                    return;
                }
                adaptiveStableFrames=healthy?adaptiveStableFrames+1:0;
                // Delay is removed before any upgrade, 100 ms per 30 healthy frames. Clearing 1200
                // ms takes 12 rounds, which is 360 healthy frames.
                if (adaptiveEmergencyDelayMs>0&&adaptiveStableFrames>=30) {
                    adaptiveEmergencyDelayMs=Math.Max(0,adaptiveEmergencyDelayMs-100); adaptiveStableFrames=0; ApplyAdaptiveCaptureInterval();
                } else if (adaptiveEmergencyDelayMs==0&&adaptiveStableFrames>=75&&adaptiveQualityIndex<requested) {
                    adaptiveProbePreviousIndex=adaptiveQualityIndex; adaptiveQualityIndex++; adaptiveProbeFrames=0; adaptiveStableFrames=0;
                    ApplyAdaptiveCaptureInterval(); status.Text="Leitung stabil · prüfe vorsichtig "+AdaptiveQualityText(adaptiveQualityIndex);
                    NotifyAdaptiveQuality("probe");
                }
            }
        }
        /// <summary>
        /// The file name depends on the mode, and transientTechnicianShare takes precedence over
        /// supportMode, so each mode keeps its own settings file.
        /// </summary>
        string SettingsPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeLia", transientTechnicianShare ? "TechnicianShare.settings" : supportMode ? "Support.settings" : "Fernwartung.settings"); }
        /// <summary>
        /// The system agent writes only to the machine store, and only after an earlier successful
        /// load, so a failed load is never followed by a write there. Other processes write the
        /// DPAPI-protected bytes as Base64 text. In support mode, when the service is installed and
        /// the process is elevated, they also copy the plain JSON to the machine store. Every
        /// failure is swallowed, so saving never interrupts the UI.
        /// </summary>
        void SaveSettings() { try { var values=new Dictionary<string,object>{{"relay",relay.Text.Trim()},{"pin",pin.Text},{"deviceName",deviceName.Text.Trim()},{"quality",qualityPreset.SelectedIndex},{"qualityMode",adaptiveQualityMode}}; AddModeSettings(values); byte[] clear=Encoding.UTF8.GetBytes(json.Serialize(values)); if(serviceSystemAgent){ if(serviceMachineSettingsLoaded) JaldeLiaMachineSettings.Save(clear); return; } byte[] protectedData=ProtectedData.Protect(clear,SettingsEntropy,DataProtectionScope.CurrentUser); string path=SettingsPath(); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path,Convert.ToBase64String(protectedData),Encoding.ASCII); if(supportMode && JaldeLiaServiceManagement.IsInstalled() && JaldeLiaServiceManagement.IsAdministrator()) JaldeLiaMachineSettings.Save(clear); } catch { } }
        /// <summary>
        /// Mirrors SaveSettings. The system agent reads the machine store, records any load error
        /// in serviceMachineSettingsError, and sets the loaded flag only on success. A missing user
        /// file leaves the defaults in place, and decode or decrypt failures are ignored.
        /// </summary>
        void LoadSettings() { try { byte[] clear; if(serviceSystemAgent){ if(!JaldeLiaMachineSettings.TryLoad(out clear, out serviceMachineSettingsError)) return; serviceMachineSettingsLoaded=true; LoadSettingsValues(clear); return; } string path=SettingsPath(); if(!File.Exists(path)) return; byte[] protectedData=Convert.FromBase64String(File.ReadAllText(path,Encoding.ASCII)); clear=ProtectedData.Unprotect(protectedData,SettingsEntropy,DataProtectionScope.CurrentUser); LoadSettingsValues(clear); } catch{}}
        /// <summary>
        /// Blank stored text does not replace current field values. The quality preset is applied
        /// only if it parses to 0..3, so a corrupt value keeps the current selection.
        /// </summary>
        void LoadSettingsValues(byte[] clear) { var values=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(clear)); if(!string.IsNullOrWhiteSpace(Get(values,"relay"))) relay.Text=Get(values, "relay"); if(!string.IsNullOrWhiteSpace(Get(values,"pin"))) pin.Text=Get(values, "pin"); if(!string.IsNullOrWhiteSpace(Get(values,"deviceName"))) deviceName.Text=Get(values,"deviceName"); adaptiveQualityMode=NormalizeQualityMode(Get(values,"qualityMode")); int level; if(values.ContainsKey("quality")&&int.TryParse(Get(values,"quality"),out level)&&level>=0&&level<=3) qualityPreset.SelectedIndex=level; LoadModeSettings(values); }
        /// <summary>
        /// Tailscale values are written in every mode. Support mode writes its own key set and
        /// returns, so technician keys never appear in a support file, and the reverse also holds.
        /// </summary>
        void AddModeSettings(Dictionary<string,object> values) {
            values["tailscaleEnabled"]=tailscaleEnabled; values["tailscaleEnrollmentToken"]=tailscaleEnrollmentToken;
            if (supportMode) {
                values["supportDeviceId"]=supportDeviceId; values["supportAccessPassword"]=supportAccessPassword; values["supportPasswordFixed"]=supportPasswordFixed;
                values["unattendedEnabled"]=unattendedEnabled; values["unattendedSalt"]=unattendedSalt; values["unattendedVerifier"]=unattendedVerifier;
                values["allowedCompanyHashes"]=allowedCompanyHashes; values["allowedSupporterIds"]=allowedSupporterIds; values["supportTrayEnabled"]=supportTrayEnabled;
                values["taAnalysisEnabled"]=taAnalysisEnabled; values["tankMaintenanceApiUrl"]=tankMaintenanceApiUrl; values["tankMaintenanceApiKey"]=tankMaintenanceApiKey;
                values["taEmergencyTicketToken"]=taEmergencyTicketToken; values["taEmergencyTicketEndpoint"]=taEmergencyTicketEndpoint;
                // The lists are joined with ';' and the dictionaries are copied under the monitor
                // lock, so serialization later works on a consistent snapshot even if monitoring
                // code changes the originals.
                lock (serviceMonitorLock) {
                    values["serviceMonitoringEnabled"]=serviceMonitoringEnabled;
                    values["monitoredServices"]=string.Join(";",monitoredServices.ToArray()); values["monitoredTasks"]=string.Join(";",monitoredTasks.ToArray());
                    values["serviceRestartSchedule"]=new Dictionary<string,string>(serviceRestartSchedule); values["taskRestartSchedule"]=new Dictionary<string,string>(taskRestartSchedule);
                    values["serviceLastScheduledRun"]=new Dictionary<string,string>(serviceLastScheduledRun);
                }
                return;
            }
            values["technicianName"]=technicianName; values["technicianDeviceId"]=technicianDeviceId; values["technicianAccessPassword"]=technicianAccessPassword; values["technicianSupporterId"]=technicianSupporterId;
            values["technicianCompanyHash"]=technicianCompanyHash; values["technicianCompanyName"]=technicianCompanyName;
            values["jaldeLiaServerUrl"]=jaldeLiaServerUrl; values["jaldeLiaProgramKey"]=jaldeLiaProgramKey; values["jaldeLiaRole"]=jaldeLiaRole;
            values["jaldeLiaAutoCreate"]=jaldeLiaAutoCreate; values["jaldeLiaStartScreenshot"]=jaldeLiaStartScreenshot; values["jaldeLiaShowOfflineDevices"]=jaldeLiaShowOfflineDevices;
            values["knownDevices"]=knownDevicesEncoded; values["technicianGroups"]=technicianGroupsEncoded; values["collapsedDeviceGroups"]=collapsedDeviceGroupsEncoded;
        }
        /// <summary>
        /// Reads back the keys written by AddModeSettings with the same mode split. Keys guarded by
        /// ContainsKey or a blank check keep their current value when absent. The rest are assigned
        /// whatever Get or BoolValue return.
        /// </summary>
        void LoadModeSettings(Dictionary<string,object> values) {
            if (values.ContainsKey("tailscaleEnabled")) tailscaleEnabled=BoolValue(values,"tailscaleEnabled");
            if (values.ContainsKey("tailscaleEnrollmentToken")) tailscaleEnrollmentToken=Get(values,"tailscaleEnrollmentToken");
            if (supportMode) {
                if (!string.IsNullOrWhiteSpace(Get(values,"supportDeviceId"))) supportDeviceId=Get(values,"supportDeviceId");
                if (!string.IsNullOrWhiteSpace(Get(values,"supportAccessPassword"))) supportAccessPassword=Get(values,"supportAccessPassword");
                supportPasswordFixed=BoolValue(values,"supportPasswordFixed");
                unattendedEnabled=BoolValue(values,"unattendedEnabled"); unattendedSalt=Get(values,"unattendedSalt"); unattendedVerifier=Get(values,"unattendedVerifier");
                allowedCompanyHashes=Get(values,"allowedCompanyHashes"); allowedSupporterIds=Get(values,"allowedSupporterIds");
                if (values.ContainsKey("supportTrayEnabled")) supportTrayEnabled=BoolValue(values,"supportTrayEnabled");
                taAnalysisEnabled=BoolValue(values,"taAnalysisEnabled");
                if (!string.IsNullOrWhiteSpace(Get(values,"tankMaintenanceApiUrl"))) tankMaintenanceApiUrl=Get(values,"tankMaintenanceApiUrl");
                tankMaintenanceApiKey=Get(values,"tankMaintenanceApiKey");
                taEmergencyTicketToken=Get(values,"taEmergencyTicketToken"); taEmergencyTicketEndpoint=Get(values,"taEmergencyTicketEndpoint");
                lock (serviceMonitorLock) {
                    if (values.ContainsKey("serviceMonitoringEnabled")) serviceMonitoringEnabled=BoolValue(values,"serviceMonitoringEnabled");
                    // Each list is cleared and refilled from the ';'-separated text. Empty entries
                    // are dropped, so "a;;b" yields two names.
                    monitoredServices.Clear(); monitoredServices.AddRange(Get(values,"monitoredServices").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries));
                    monitoredTasks.Clear(); monitoredTasks.AddRange(Get(values,"monitoredTasks").Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries));
                    LoadSettingsMap(values,"serviceRestartSchedule",serviceRestartSchedule); LoadSettingsMap(values,"taskRestartSchedule",taskRestartSchedule); LoadSettingsMap(values,"serviceLastScheduledRun",serviceLastScheduledRun);
                }
                return;
            }
            if (values.ContainsKey("technicianName")) technicianName=Get(values,"technicianName");
            if (!string.IsNullOrWhiteSpace(Get(values,"technicianDeviceId"))) technicianDeviceId=Get(values,"technicianDeviceId");
            if (!string.IsNullOrWhiteSpace(Get(values,"technicianAccessPassword"))) technicianAccessPassword=Get(values,"technicianAccessPassword");
            if (!string.IsNullOrWhiteSpace(Get(values,"technicianSupporterId"))) technicianSupporterId=Get(values,"technicianSupporterId");
            technicianCompanyHash=Get(values,"technicianCompanyHash");
            if (!string.IsNullOrWhiteSpace(Get(values,"technicianCompanyName"))) technicianCompanyName=Get(values,"technicianCompanyName");
            if (!string.IsNullOrWhiteSpace(Get(values,"jaldeLiaServerUrl"))) jaldeLiaServerUrl=Get(values,"jaldeLiaServerUrl");
            jaldeLiaProgramKey=Get(values,"jaldeLiaProgramKey");
            if (!string.IsNullOrWhiteSpace(Get(values,"jaldeLiaRole"))) jaldeLiaRole=Get(values,"jaldeLiaRole");
            if (values.ContainsKey("jaldeLiaAutoCreate")) jaldeLiaAutoCreate=BoolValue(values,"jaldeLiaAutoCreate");
            if (values.ContainsKey("jaldeLiaStartScreenshot")) jaldeLiaStartScreenshot=BoolValue(values,"jaldeLiaStartScreenshot");
            jaldeLiaShowOfflineDevices=BoolValue(values,"jaldeLiaShowOfflineDevices");
            knownDevicesEncoded=Get(values,"knownDevices"); technicianGroupsEncoded=Get(values,"technicianGroups"); collapsedDeviceGroupsEncoded=Get(values,"collapsedDeviceGroups");
        }
        /// <summary>
        /// The target is always cleared first, so a missing key or a value that is not a dictionary
        /// leaves it empty. Each value is stored as its Convert.ToString text.
        /// </summary>
        static void LoadSettingsMap(Dictionary<string,object> values, string key, Dictionary<string,string> target) {
            target.Clear(); object raw; var map=values.TryGetValue(key,out raw) ? raw as Dictionary<string,object> : null;
            if (map==null) return;
            foreach (var item in map) target[item.Key]=Convert.ToString(item.Value);
        }
        /// <summary>
        /// Copies the given screen rectangle into a 24-bit bitmap that the caller owns. If the copy
        /// fails, the bitmap is disposed before the exception propagates. For the system agent with
        /// a secureDesktop, the capture runs through secureDesktop.Invoke; in all other cases it
        /// runs directly.
        /// </summary>
        Bitmap CaptureDesktopBitmap(Rectangle bounds) {
            Func<Bitmap> capture=delegate {
                Bitmap bitmap=new Bitmap(bounds.Width,bounds.Height,PixelFormat.Format24bppRgb);
                try {
                    using(Graphics graphics=Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Left,bounds.Top,0,0,bounds.Size,CopyPixelOperation.SourceCopy);
                    return bitmap;
                } catch { bitmap.Dispose(); throw; }
            };
            if(!serviceSystemAgent||secureDesktop==null) return capture();
            return secureDesktop.Invoke(capture);
        }
        /// <summary>
        /// Uses the last installed encoder with the JPEG MIME type and passes quality as a
        /// long-valued Encoder.Quality parameter.
        /// </summary>
        static void SaveJpeg(Image image, Stream stream, long quality) { ImageCodecInfo encoder=null; foreach(var info in ImageCodecInfo.GetImageEncoders()) if(info.MimeType=="image/jpeg") encoder=info; using(var parameters=new EncoderParameters(1)){parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,quality);image.Save(stream,encoder,parameters);} }
        /// <summary>
        /// Ignored when empty, when disconnected or when acting as host. Each call overwrites the
        /// pending payload, so frames that arrive faster than decoding are dropped and only the
        /// newest is decoded. At most one decoder loop runs.
        /// </summary>
        void ShowFrame(byte[] bytes) {
            if(bytes==null||bytes.Length==0||!connected||isHost) return;
            lock(latestFrameSync){
                latestFrameBytes=bytes;
                if(frameDecoderRunning) return;
                frameDecoderRunning=true;
            }
            Task.Run(delegate {
                while(true){
                    byte[] payload;
                    // The loop ends and clears frameDecoderRunning under the same lock that
                    // ShowFrame checks. A payload stored at that moment therefore either is taken
                    // by this loop or starts a new one.
                    lock(latestFrameSync){ payload=latestFrameBytes; latestFrameBytes=null; if(payload==null||!connected||isHost){ frameDecoderRunning=false; break; } }
                    // Image.FromStream needs its stream for the image's lifetime, so a detached
                    // Bitmap copy is queued and both originals are disposed. A frame that cannot
                    // be decoded is skipped.
                    try { using(MemoryStream stream=new MemoryStream(payload)) using(Image source=Image.FromStream(stream)) QueueLatestDecodedFrame(new Bitmap(source)); } catch { }
                }
            });
        }
        /// <summary>
        /// Takes ownership of the image. An undisplayed earlier frame is disposed and replaced, and
        /// at most one UI update is pending at a time.
        /// </summary>
        void QueueLatestDecodedFrame(Image image) {
            bool scheduleUi;
            lock(latestFrameSync){
                if(latestDecodedFrame!=null) latestDecodedFrame.Dispose();
                latestDecodedFrame=image;
                scheduleUi=!frameUiUpdateQueued;
                if(scheduleUi) frameUiUpdateQueued=true;
            }
            if(!scheduleUi) return;
            try {
                BeginInvoke((Action)delegate {
                    Image frame;
                    // Taking the frame and clearing the queued flag in one lock lets the next
                    // decoded frame schedule a fresh update.
                    lock(latestFrameSync){ frame=latestDecodedFrame; latestDecodedFrame=null; frameUiUpdateQueued=false; }
                    if(frame==null) return;
                    // A frame that arrives after the session ended, the role changed or the
                    // picture box went away is disposed instead of shown.
                    if(!connected||isHost||screen.IsDisposed||screen.Disposing||!screen.IsHandleCreated){frame.Dispose();return;}
                    // The new image is assigned before the old one is disposed, so the picture box
                    // never holds a disposed image.
                    Image old=screen.Image; screen.Image=frame; screen.Visible=true;screen.Invalidate(); if(old!=null) old.Dispose();
                    status.Text="Livebild aktiv. Fernsteuerung erfordert die Freigabe am anderen PC.";
                    MaybeStartModernAutomaticRecording();
                    MaybeSaveAutomaticStartScreenshot();
                });
            }
            catch {
                // If BeginInvoke throws, nothing will consume the pending frame, so the flag is
                // reset and the frame disposed here.
                lock(latestFrameSync){ frameUiUpdateQueued=false; if(latestDecodedFrame!=null){ latestDecodedFrame.Dispose(); latestDecodedFrame=null; } }
            }
        }
        /// <summary>
        /// Drops both pending stages and resets the UI flag. A running decoder loop finds no
        /// payload on its next pass and exits on its own.
        /// </summary>
        void ClearQueuedFrames() {
            lock(latestFrameSync){ latestFrameBytes=null; if(latestDecodedFrame!=null){ latestDecodedFrame.Dispose(); latestDecodedFrame=null; } frameUiUpdateQueued=false; }
        }
    }
}
