using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")]
        private static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extraInfo);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte virtualKey, byte scan, uint flags, UIntPtr extraInfo);

        [DllImport("wtsapi32.dll", EntryPoint="WTSQueryUserToken", SetLastError=true)]
        private static extern bool WTSQueryUserTokenForTray(uint sessionId, out IntPtr token);
        [DllImport("kernel32.dll", EntryPoint="CloseHandle")]
        private static extern bool CloseTrayToken(IntPtr handle);

        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        [DllImport("user32.dll", SetLastError=true)]
        private static extern IntPtr SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError=true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowProc callback, IntPtr value);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumWindowProc callback, IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowText(IntPtr window, System.Text.StringBuilder text, int count);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowTextLength(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", EntryPoint="SystemParametersInfo", CharSet=CharSet.Auto)]
        private static extern bool GetDesktopWallpaper(uint action, uint parameter, System.Text.StringBuilder value, uint flags);
        [DllImport("user32.dll", EntryPoint="SystemParametersInfo", CharSet=CharSet.Auto)]
        private static extern bool SetDesktopWallpaper(uint action, uint parameter, string value, uint flags);
        private const uint LEFTDOWN=0x0002, LEFTUP=0x0004, RIGHTDOWN=0x0008, RIGHTUP=0x0010,
        XDOWN=0x0080, XUP=0x0100, MOUSEWHEEL=0x0800, EXTENDEDKEY=0x0001, KEYUP=0x0002;
        private const long MaxTransferBytes=21474836480L; // 20 GiB
        private const long TicketAttachmentLimit=10485760L;
        private const int FileChunkSize=512*1024;
        private const int MaxClipboardBytes=1048576;
        private const string JaldeLiaVersion="0.31.10";
        private const long MaxVideoRecordingBytes=1024L*1024L*1024L; // 1 GiB
        private const string SupportClientsGroupKey="@support-clients";
        private const char ScheduleKeySeparator='\u001F';
        private const int TaNullWarningLimit=8;
        private const string TankMaintenanceActivationPin="<ACTIVATION_PIN>";
        private const string TankMaintenanceInstallRoot=@"C:\\ZalmerexTankstellenService";
        private const string TankMaintenanceDownloadRoot="https://updates.support-desk.example/updates/zalmerex-tankstellen/";
        private const string SecureAttentionPipeName="ZalmeRia.SecureAttention.v1";
        private const uint SpiGetDesktopWallpaper=0x0073;
        private const uint SpiSetDesktopWallpaper=0x0014;
        private const uint SpifUpdateIniFile=0x0001;
        private const uint SpifSendWinIniChange=0x0002;

        private readonly TextBox relay, session, pin, deviceName;
        private readonly TextBox techKey;
        private readonly Label sessionLabel, pinLabel, techKeyLabel, deviceNameLabel;
        private Control sessionField, pinField;
        private readonly ComboBox role, availableTargets, qualityPreset;
        private readonly Button start, stop, refreshTargets, copySession, copyPin, toggleSettings;
        private readonly CheckBox allowControl, topmost;
        private readonly Label status, banner;
        private readonly Panel bannerPanel;
        private readonly TableLayoutPanel config;
        private readonly AspectRatioPictureBox screen;
        private readonly System.Windows.Forms.Timer captureTimer;
        private readonly System.Windows.Forms.Timer peerReconnectGraceTimer;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim controlSendLock = new SemaphoreSlim(1, 1);
        private JaldeLiaWebSocket socket, controlSocket;
        private CancellationTokenSource cancel, controlCancel;
        private readonly bool supportMode, transientTechnicianShare, dedicatedTechnicianSession;
        private readonly bool serviceSystemAgent,serviceUserAgent;
        private readonly string serviceSessionUser;
        private JaldeLiaSecureDesktop secureDesktop;
        private bool serviceMachineSettingsLoaded;
        private string serviceMachineSettingsError;
        private bool captureBusy, connected;
        private bool isHost, pointerMoveSending, pointerMovePending;
        private bool connectionAttemptInProgress, waitingForPeerReconnect;
        private bool priorityFrameQueued;
        private DateTime lastPriorityFrameUtc;

        private readonly object latestFrameSync = new object();
        private byte[] latestFrameBytes;
        private bool frameDecoderRunning;
        private Image latestDecodedFrame;
        private bool frameUiUpdateQueued;
        private int adaptiveQualityIndex, adaptiveSlowFrames, adaptiveStableFrames;
        private int adaptiveProbePreviousIndex, adaptiveProbeFrames, adaptiveEmergencyDelayMs;
        private double pendingPointerX, pendingPointerY;
        private int selectedMonitorIndex, remoteMonitorCount;

        private readonly Panel transferPanel;
        private readonly Label transferStatus;
        private readonly ProgressBar transferProgress;
        private readonly Button sendFiles, sendFolder, cancelTransfer, openTransfers;
        private readonly CheckBox syncClipboard;
        private readonly System.Windows.Forms.Timer clipboardTimer;
        private Form transferQueueDialog;
        private ListBox transferQueueList;
        private Label transferQueueCurrent;
        private Label transferQueueMetrics;
        private readonly object transferLogLock = new object();
        private readonly Dictionary<Guid, IncomingBatch> incomingBatches=new Dictionary<Guid, IncomingBatch>();
        private readonly Dictionary<Guid, IncomingFile> incomingFiles=new Dictionary<Guid, IncomingFile>();
        private readonly Dictionary<Guid, TaskCompletionSource<bool>> fileReady=new Dictionary<Guid, TaskCompletionSource<bool>>();
        private readonly object fileReadyLock=new object(), transferPeerLock=new object(), transferQueueLock=new object();
        private readonly HashSet<Guid> clipboardPasteBatches=new HashSet<Guid>();
        private readonly Queue<OutgoingTransferRequest> outgoingTransferQueue=new Queue<OutgoingTransferRequest>();
        private CancellationTokenSource transferCancel;
        private Guid currentOutgoingBatch;
        private string lastClipboardText, lastClipboardFiles;
        private bool clipboardBusy, transferPeerAvailable;
        private TaskCompletionSource<bool> transferPeerReady;
        private bool suppressClipboardPasteKeyUp;
        private bool outgoingTransferWorkerRunning;
        private OutgoingTransferRequest activeOutgoingTransfer;
        private DateTime activeTransferStartedUtc;

        private readonly Panel supportPanel;
        private readonly Label supportState;
        private readonly PictureBox supportLogo, fullLogo;
        private readonly TextBox supportDeviceIdBox, supportPasswordBox;
        private readonly Button copyDeviceId, copySupportPassword, renewSupportPassword, supportEnd, supportRestart, supportFiles, supportFolder, supportDownloads, supportTankReference, supportSettings, supportLogs;
        private readonly Button technicianSettings;
        private readonly ToolTip technicianSettingsHint;
        private readonly FlowLayoutPanel technicianIdentityRow;
        private readonly Button copyTechnicianSupporterId, supportFold;
        private readonly System.Windows.Forms.Timer supportBlink, targetRefreshTimer, hostTelemetryTimer;
        private readonly Panel technicianToolbar;
        private readonly TableLayoutPanel technicianToolbarLayout;
        private readonly FlowLayoutPanel technicianToolbarButtons;
        private readonly ToolTip technicianToolbarHints;
        private readonly Button technicianToolbarSettings, technicianToolbarPublicHash;
        private readonly Button technicianToolbarMonitor, technicianToolbarScreenshot, technicianToolbarVideo;
        private readonly Button technicianToolbarSecureAttention, technicianToolbarTa, technicianToolbarDisconnect;
        private readonly PictureBox technicianToolbarLogo;
        private readonly Label technicianToolbarTarget, technicianToolbarState, technicianToolbarClock;
        private readonly Label modernSupportBrandInfo, modernTechnicianBrandInfo;
        private readonly System.Windows.Forms.Timer interfaceClockTimer;
        private DateTime technicianSessionStartedUtc;
        private bool technicianSessionClockActive;
        private bool hostTelemetryBusy;
        private readonly Label technicianQualityOverlay;
        private readonly System.Windows.Forms.Timer technicianQualityOverlayTimer;
        private readonly Size technicianCompactSize;
        private Size technicianSessionSize;
        private FormWindowState technicianSessionWindowState;
        private bool technicianWindowExpanded;
        private System.Windows.Forms.Button manualConnect;
        private readonly Label technicianIdentity;
        private bool supportCollapsed, supportBlinkState, supportHasConnected, supportPeerWindowShown;
        private bool supportTrayEnabled;
        private NotifyIcon supportTrayIcon;
        private ContextMenuStrip supportTrayMenu;
        private readonly Size supportExpandedSize;
        private string supportDeviceId, supportAccessPassword;
        private bool supportPasswordFixed, unattendedEnabled;
        private string tankMaintenanceApiUrl, tankMaintenanceApiKey;
        private string unattendedSalt, unattendedVerifier;
        private string allowedCompanyHashes, allowedSupporterIds;
        private string technicianCompanyHash, technicianCompanyName, technicianSupporterId,
            technicianDeviceId, technicianAccessPassword, technicianName;
        private bool technicianShareMode;
        private string pendingUnattendedProof;
        private bool manualPasswordConnection;
        private string approvalRequestId;
        private bool waitingForUserApproval;
        private readonly object videoRecordingLock=new object();
        private MjpegAviWriter videoRecordingWriter;
        private string videoRecordingPath;
        private bool videoStopQueued;
        private bool automaticStartScreenshotPending;
        private bool automaticStartScreenshotSaving;

        private readonly Panel modernTechnicianShell, modernContent, modernConnectPage, modernDevicesPage;
        private readonly BufferedFlowLayoutPanel modernDeviceCards;
        private readonly TextBox modernConnectId, modernQuickPassword, modernDeviceSearch;
        private Button modernShareButton;
        private RemoteForm technicianShareHost;
        private bool formattingClientId;
        private readonly Label modernTechnicianServerDot, modernTechnicianServerText;
        private readonly Label modernSupportServerDot, modernSupportServerText;
        private readonly Label modernSupportSessionState, modernSupportPassword, modernSupportId, modernSupportTankService;
        private readonly List<KnownDevice> knownDevices=new List<KnownDevice>();
        private readonly List<string> technicianGroups=new List<string>();
        private readonly HashSet<string> jaldeLiaVisibleDeviceIds=new HashSet<string>();
        private bool jaldeLiaCatalogFilterActive;
        private readonly HashSet<string> collapsedDeviceGroups=new HashSet<string>();
        private readonly Dictionary<string, ModernDeviceCardBinding> modernDeviceCardBindings=new Dictionary<string, ModernDeviceCardBinding>();
        private readonly Dictionary<string, DateTime> recentlyOfflineUntilUtc=new Dictionary<string, DateTime>();
        private readonly List<StatusBorderPanel> taBlinkCards=new List<StatusBorderPanel>();
        private readonly Dictionary<string, int> transientTaAcknowledgements=new Dictionary<string, int>();
        private readonly Dictionary<string, string> transientTaAcknowledgementDates=new Dictionary<string, string>();
        private readonly System.Windows.Forms.Timer taCardBlinkTimer;
        private readonly Dictionary<string, string> shownServiceMonitorAlerts=new Dictionary<string, string>();
        private bool taCardBlinkState;
        private string knownDevicesEncoded, technicianGroupsEncoded, collapsedDeviceGroupsEncoded;
        private string modernDeviceListFingerprint;
        private bool modernDeviceInitialDataLoading, suppressModernDeviceCardRefresh;
        private KnownDevice pendingKnownDevice;
        private string pendingModernPassword;
        private bool pendingModernRemember, pendingModernUsedSavedPassword;
        private bool modernRetryInProgress;
        private bool pendingModernAutoRecording;
        private bool modernProgramClosing;
        private bool modernPeerWasPresent;
        private bool rotateSupportPasswordOnStop;
        private bool supportReconnectScheduled, supportFailureHandling, relayFailureDialogOpen;
        private int supportConsecutiveFailures;
        private DateTime supportUserEndedAccessLockUntilUtc=DateTime.MinValue;

        private bool tailscaleEnabled;
        private bool tailscaleConnectedByJaldeLia;
        private static int tailscaleLeaseCount;
        private static bool tailscaleMachineConnectedByJaldeLia;
        private string tailscaleConnectionNotice;
        private string tailscaleApiUrl, tailscaleEnrollmentToken;
        private Form technicianSessionWindow, dedicatedConnectionProgress;
        private bool closingTechnicianSessionWindow;
        private AvailableTarget dedicatedTechnicianTarget;
        private string dedicatedTechnicianTargetId;

        private IntPtr technicianKeyboardHook = IntPtr.Zero;
        private LowLevelKeyboardProc technicianKeyboardHookCallback;
        private readonly HashSet<int> technicianPressedKeys=new HashSet<int>();
        private bool technicianHookControlDown;
        private readonly List<RemoteForm> parallelTechnicianSessions=new List<RemoteForm>();

        private readonly System.Windows.Forms.Timer taAnalysisTimer;
        private readonly object taSnapshotLock=new object();
        private bool taAnalysisEnabled, taAnalysisBusy, taEmergencyAlertBusy, taEmergencyErrorWasActive;
        private volatile bool taRemotePointerLocked;
        private string taEmergencyTicketToken, taEmergencyTicketEndpoint;
        private bool tankServiceInstalled, tankServiceActive;
        private TaSnapshot taSnapshot;

        private readonly System.Windows.Forms.Timer serviceMonitorTimer;
        private readonly object serviceMonitorLock=new object();
        private readonly List<string> monitoredServices=new List<string>();
        private readonly List<string> monitoredTasks=new List<string>();
        private readonly Dictionary<string,string> serviceRestartSchedule=new Dictionary<string,string>();
        private readonly Dictionary<string,string> taskRestartSchedule=new Dictionary<string,string>();
        private readonly Dictionary<string,string> serviceLastScheduledRun=new Dictionary<string,string>();
        private bool serviceMonitoringBusy;
        private bool serviceMonitoringEnabled=true, serviceMonitoringHealthy;
        private string serviceMonitoringSummary="Kazaservice läuft bereit", failedMonitoredServices;
        private string cachedServiceCatalog, cachedTaskCatalog;
        private DateTime serviceCatalogCachedUtc;
        private bool serviceCatalogRefreshInProgress;

        private readonly Button technicianToolbarView,technicianToolbarQuickQuality;
        private readonly ContextMenuStrip technicianViewMenu;
        private readonly ToolStripMenuItem technicianQualitySpeed,technicianQualityBalanced,
            technicianQualityBest,technicianHideWallpaper,technicianRefreshScreen,technicianFullScreen;
        private string adaptiveQualityMode;
        private bool remoteWallpaperHidden;
        private string previousRemoteWallpaper;
        private byte[] deltaPreviousPixels;
        private int deltaPreviousWidth, deltaPreviousHeight, deltaSequence, deltaFramesSinceKey;
        private const int DeltaTileSize=96;
        private const int DeltaKeyFrameInterval=90;
        private bool deltaForceKeyFrame, deltaTransportEnabled;
        private Bitmap deltaCanvas;
        private int deltaReceivedSequence;
        private bool deltaKeyRequestPending;
        private DateTime deltaLastKeyRequestUtc=DateTime.MinValue;
        private readonly Label modernSupportTechnicians;
        private readonly Dictionary<string, ActiveSupportTechnician> activeSupportTechnicians=new Dictionary<string, ActiveSupportTechnician>();
        private DateTime technicianLogStartedUtc;
        private bool technicianLogActive;
        private int technicianLogScreenshotCount;
        private bool technicianLogVideo, technicianLogStartScreenshot;
        private string technicianLogClientId,technicianLogAlias,technicianLogComputerName,technicianLogWindowsUser;

        private const string SupportUpdateManifestUrl="https://updates.support-desk.example/updates/windows-support.json";
        private const string TechnicianUpdateManifestUrl="https://updates.support-desk.example/updates/windows-technician.json";
        private const string UpdateHostName="updates.support-desk.example";
        private const int JaldeLiaCatalogSyncIntervalSeconds = 60;
        private bool startupUpdateCheckStarted, updateInProgress;
        private string latestSupportUpdateVersion, latestTechnicianUpdateVersion;
        private string localUpdateState, localUpdateMessage;
        private int lastRemoteUpdateProgress;
        private DateTime supportManifestCheckedUtc;
        private readonly Button supportUpdateIndicator, technicianUpdateIndicator, technicianUpdateAll;
        private readonly Dictionary<string,string> pendingRemoteUpdateVersions=new Dictionary<string,string>();
        private readonly System.Windows.Forms.Timer jaldeLiaLaunchTimer,jaldeLiaAlertTimer;
        private System.Windows.Forms.Button technicianToolbarJaldeLiaWeb;
        private string jaldeLiaServerUrl,jaldeLiaProgramKey,jaldeLiaRole;
        private bool jaldeLiaAutoCreate,jaldeLiaStartScreenshot,jaldeLiaShowOfflineDevices;
        private bool jaldeLiaUpdatePollBusy,jaldeLiaLaunchPollBusy,jaldeLiaAlertPollBusy,jaldeLiaCatalogSyncBusy;
        private DateTime jaldeLiaCatalogLastAttemptUtc=DateTime.MinValue;
        private long jaldeLiaAlertCursor;
        private long jaldeLiaNotificationTicketId;
        private NotifyIcon jaldeLiaNotificationIcon;
        private long pendingJaldeLiaTicketId,activeJaldeLiaTicketId;
        private string activeJaldeLiaTicketNo,activeJaldeLiaSessionKey;
        private DateTime activeJaldeLiaStartedUtc;
        private bool activeJaldeLiaSession;
        private readonly List<JaldeLiaPendingScreenshot> jaldeLiaPendingScreenshots=new List<JaldeLiaPendingScreenshot>();
        private readonly List<JaldeLiaPendingTransfer> jaldeLiaPendingTransfers=new List<JaldeLiaPendingTransfer>();

        public RemoteForm(bool supportClient) : this(supportClient, false, false)
        {
        }

        private RemoteForm(bool supportClient, bool transientShare) : this(supportClient, transientShare, false)
        {
        }
    }
}
