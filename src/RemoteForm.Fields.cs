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

        private Control sessionField, pinField;
        private JaldeLiaWebSocket socket, controlSocket;
        private CancellationTokenSource cancel, controlCancel;
        private readonly bool supportMode, transientTechnicianShare, dedicatedTechnicianSession;
        private readonly bool serviceSystemAgent,serviceUserAgent;
        private readonly string serviceSessionUser;
        private JaldeLiaSecureDesktop secureDesktop;
        private bool serviceMachineSettingsLoaded;
        private bool captureBusy, connected;
        private bool isHost, pointerMoveSending, pointerMovePending;
        private bool connectionAttemptInProgress, waitingForPeerReconnect;
        private bool priorityFrameQueued;

        private byte[] latestFrameBytes;
        private bool frameDecoderRunning;
        private Image latestDecodedFrame;
        private bool frameUiUpdateQueued;
        private int adaptiveSlowFrames, adaptiveStableFrames;
        private int adaptiveProbeFrames, adaptiveEmergencyDelayMs;
        private double pendingPointerX, pendingPointerY;
        private int selectedMonitorIndex;

        private Form transferQueueDialog;
        private ListBox transferQueueList;
        private Label transferQueueCurrent;
        private Label transferQueueMetrics;
        private CancellationTokenSource transferCancel;
        private bool clipboardBusy, transferPeerAvailable;
        private bool suppressClipboardPasteKeyUp;
        private bool outgoingTransferWorkerRunning;
        private OutgoingTransferRequest activeOutgoingTransfer;

        private DateTime technicianSessionStartedUtc;
        private bool technicianSessionClockActive;
        private bool hostTelemetryBusy;
        private FormWindowState technicianSessionWindowState;
        private bool technicianWindowExpanded;
        private bool supportCollapsed, supportBlinkState, supportHasConnected, supportPeerWindowShown;
        private NotifyIcon supportTrayIcon;
        private ContextMenuStrip supportTrayMenu;
        private bool supportPasswordFixed, unattendedEnabled;
        private bool technicianShareMode;
        private bool manualPasswordConnection;
        private bool waitingForUserApproval;
        private MjpegAviWriter videoRecordingWriter;
        private bool videoStopQueued;
        private bool automaticStartScreenshotPending;
        private bool automaticStartScreenshotSaving;

        private Button modernShareButton;
        private RemoteForm technicianShareHost;
        private bool formattingClientId;
        private bool jaldeLiaCatalogFilterActive;
        private bool taCardBlinkState;
        private bool suppressModernDeviceCardRefresh;
        private KnownDevice pendingKnownDevice;
        private bool pendingModernRemember, pendingModernUsedSavedPassword;
        private bool modernRetryInProgress;
        private bool pendingModernAutoRecording;
        private bool modernProgramClosing;
        private bool modernPeerWasPresent;
        private bool rotateSupportPasswordOnStop;
        private bool supportReconnectScheduled, supportFailureHandling, relayFailureDialogOpen;
        private int supportConsecutiveFailures;

        private bool tailscaleEnabled;
        private bool tailscaleConnectedByJaldeLia;
        private static int tailscaleLeaseCount;
        private static bool tailscaleMachineConnectedByJaldeLia;
        private Form technicianSessionWindow, dedicatedConnectionProgress;
        private bool closingTechnicianSessionWindow;
        private AvailableTarget dedicatedTechnicianTarget;

        private LowLevelKeyboardProc technicianKeyboardHookCallback;
        private bool technicianHookAltDown;

        private bool taAnalysisEnabled, taAnalysisBusy, taEmergencyAlertBusy, taEmergencyErrorWasActive;
        private volatile bool taRemotePointerLocked;
        private bool tankServiceInstalled, tankServiceActive;

        private bool serviceMonitoringBusy;
        private bool serviceMonitoringEnabled=true;
        private bool serviceCatalogRefreshInProgress;

        private bool remoteWallpaperHidden;
        private byte[] deltaPreviousPixels;
        private int deltaPreviousWidth, deltaPreviousHeight, deltaSequence, deltaFramesSinceKey;
        private const int DeltaTileSize=96;
        private const int DeltaKeyFrameInterval=90;
        private bool deltaTransportEnabled;
        private Bitmap deltaCanvas;
        private int deltaReceivedSequence;
        private bool deltaKeyRequestPending;
        private DateTime technicianLogStartedUtc;
        private bool technicianLogActive;
        private int technicianLogScreenshotCount;
        private bool technicianLogVideo, technicianLogStartScreenshot;

        private const string SupportUpdateManifestUrl="https://updates.support-desk.example/updates/windows-support.json";
        private const string TechnicianUpdateManifestUrl="https://updates.support-desk.example/updates/windows-technician.json";
        private const string UpdateHostName="updates.support-desk.example";
        private const int JaldeLiaCatalogSyncIntervalSeconds = 60;
        private bool startupUpdateCheckStarted, updateInProgress;
        private bool jaldeLiaShowOfflineDevices;
        private bool jaldeLiaUpdatePollBusy,jaldeLiaLaunchPollBusy,jaldeLiaAlertPollBusy,jaldeLiaCatalogSyncBusy;
        private long jaldeLiaAlertCursor;
        private long jaldeLiaNotificationTicketId;
        private NotifyIcon jaldeLiaNotificationIcon;
        private long pendingJaldeLiaTicketId,activeJaldeLiaTicketId;
        private DateTime activeJaldeLiaStartedUtc;
        private bool activeJaldeLiaSession;

        private TextBox relay = new TextBox();
        private TextBox session = new TextBox();
        private TextBox pin = new TextBox();
        private TextBox deviceName = new TextBox();
        private TextBox techKey = new TextBox();
        private Label sessionLabel = new Label();
        private Label pinLabel = new Label();
        private Label techKeyLabel = new Label();
        private Label deviceNameLabel = new Label();
        private ComboBox role = new ComboBox();
        private ComboBox availableTargets = new ComboBox();
        private ComboBox qualityPreset = new ComboBox();
        private Button start = new Button();
        private Button stop = new Button();
        private Button refreshTargets = new Button();
        private Button copySession = new Button();
        private Button copyPin = new Button();
        private Button toggleSettings = new Button();
        private CheckBox allowControl = new CheckBox();
        private CheckBox topmost = new CheckBox();
        private Label status = new Label();
        private Label banner = new Label();
        private Panel bannerPanel = new Panel();
        private TableLayoutPanel config = new TableLayoutPanel();
        private AspectRatioPictureBox screen = new AspectRatioPictureBox();
        private System.Windows.Forms.Timer captureTimer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer peerReconnectGraceTimer = new System.Windows.Forms.Timer();
        private JavaScriptSerializer json = new JavaScriptSerializer();
        private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private SemaphoreSlim controlSendLock = new SemaphoreSlim(1, 1);
        private string serviceMachineSettingsError = "";
        private DateTime lastPriorityFrameUtc = DateTime.MinValue;
        private object latestFrameSync = new object();
        private int adaptiveQualityIndex = -1;
        private int adaptiveProbePreviousIndex = -1;
        private int remoteMonitorCount = 1;
        private Panel transferPanel = new Panel();
        private Label transferStatus = new Label();
        private ProgressBar transferProgress = new ProgressBar();
        private Button sendFiles = new Button();
        private Button sendFolder = new Button();
        private Button cancelTransfer = new Button();
        private Button openTransfers = new Button();
        private CheckBox syncClipboard = new CheckBox();
        private System.Windows.Forms.Timer clipboardTimer = new System.Windows.Forms.Timer();
        private Dictionary<Guid, IncomingBatch> incomingBatches = new Dictionary<Guid, IncomingBatch>();
        private Dictionary<Guid, IncomingFile> incomingFiles = new Dictionary<Guid, IncomingFile>();
        private Dictionary<Guid, TaskCompletionSource<bool>> fileReady = new Dictionary<Guid, TaskCompletionSource<bool>>();
        private object fileReadyLock = new object();
        private static readonly object transferLogLock = new object();
        private object transferPeerLock = new object();
        private object transferQueueLock = new object();
        private HashSet<Guid> clipboardPasteBatches = new HashSet<Guid>();
        private Queue<OutgoingTransferRequest> outgoingTransferQueue = new Queue<OutgoingTransferRequest>();
        private Guid currentOutgoingBatch = Guid.Empty;
        private string lastClipboardText = "";
        private string lastClipboardFiles = "";
        private TaskCompletionSource<bool> transferPeerReady = new TaskCompletionSource<bool>();
        private DateTime activeTransferStartedUtc = DateTime.MinValue;
        private Panel supportPanel = new Panel();
        private Label supportState = new Label();
        private PictureBox supportLogo = new PictureBox();
        private PictureBox fullLogo = new PictureBox();
        private TextBox supportDeviceIdBox = new TextBox();
        private TextBox supportPasswordBox = new TextBox();
        private Button copyDeviceId = new Button();
        private Button copySupportPassword = new Button();
        private Button renewSupportPassword = new Button();
        private Button supportEnd = new Button();
        private Button supportRestart = new Button();
        private Button supportFiles = new Button();
        private Button supportFolder = new Button();
        private Button supportDownloads = new Button();
        private Button supportTankReference = new Button();
        private Button supportSettings = new Button();
        private Button supportLogs = new Button();
        private Button technicianSettings = new Button();
        private ToolTip technicianSettingsHint = new ToolTip();
        private FlowLayoutPanel technicianIdentityRow = new FlowLayoutPanel();
        private Button copyTechnicianSupporterId = new Button();
        private Panel technicianToolbar = new Panel();
        private TableLayoutPanel technicianToolbarLayout = new TableLayoutPanel();
        private FlowLayoutPanel technicianToolbarButtons = new FlowLayoutPanel();
        private ToolTip technicianToolbarHints = new ToolTip();
        private Button technicianToolbarSettings = new Button();
        private Button technicianToolbarPublicHash = new Button();
        private Button technicianToolbarMonitor = new Button();
        private Button technicianToolbarScreenshot = new Button();
        private Button technicianToolbarVideo = new Button();
        private Button technicianToolbarSecureAttention = new Button();
        private Button technicianToolbarTa = new Button();
        private Button technicianToolbarDisconnect = new Button();
        private PictureBox technicianToolbarLogo = new PictureBox();
        private Label technicianToolbarTarget = new Label();
        private Label technicianToolbarState = new Label();
        private Label technicianToolbarClock = new Label();
        private Label modernSupportBrandInfo = new Label();
        private Label modernTechnicianBrandInfo = new Label();
        private System.Windows.Forms.Timer interfaceClockTimer = new System.Windows.Forms.Timer();
        private Label technicianQualityOverlay = new Label();
        private System.Windows.Forms.Timer technicianQualityOverlayTimer = new System.Windows.Forms.Timer();
        private Size technicianCompactSize = new Size(1134, 720);
        private Size technicianSessionSize = new Size(1134, 760);
        private Button manualConnect = new Button();
        private Label technicianIdentity = new Label();
        private Button supportFold = new Button();
        private System.Windows.Forms.Timer supportBlink = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer targetRefreshTimer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer hostTelemetryTimer = new System.Windows.Forms.Timer();
        private bool supportTrayEnabled = true;
        private Size supportExpandedSize = new Size(640, 370);
        private string supportDeviceId = "";
        private string supportAccessPassword = "";
        private string tankMaintenanceApiUrl = "http://127.0.0.1:8765";
        private string tankMaintenanceApiKey = "";
        private string unattendedSalt = "";
        private string unattendedVerifier = "";
        private string allowedCompanyHashes = "";
        private string allowedSupporterIds = "";
        private string technicianCompanyHash = "";
        private string technicianCompanyName = "Keine Firmenlizenz";
        private string technicianSupporterId = "";
        private string technicianDeviceId = "";
        private string technicianAccessPassword = "";
        private string technicianName = "";
        private string pendingUnattendedProof = "";
        private string approvalRequestId = "";
        private object videoRecordingLock = new object();
        private string videoRecordingPath = "";
        private Panel modernTechnicianShell = new Panel();
        private Panel modernContent = new Panel();
        private Panel modernConnectPage = new Panel();
        private Panel modernDevicesPage = new Panel();
        private BufferedFlowLayoutPanel modernDeviceCards = new BufferedFlowLayoutPanel();
        private TextBox modernConnectId = new TextBox();
        private TextBox modernQuickPassword = new TextBox();
        private TextBox modernDeviceSearch = new TextBox();
        private Label modernTechnicianServerDot = new Label();
        private Label modernTechnicianServerText = new Label();
        private Label modernSupportServerDot = new Label();
        private Label modernSupportServerText = new Label();
        private Label modernSupportSessionState = new Label();
        private Label modernSupportPassword = new Label();
        private Label modernSupportId = new Label();
        private Label modernSupportTankService = new Label();
        private List<KnownDevice> knownDevices = new List<KnownDevice>();
        private List<string> technicianGroups = new List<string>();
        private HashSet<string> jaldeLiaVisibleDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> collapsedDeviceGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, ModernDeviceCardBinding> modernDeviceCardBindings = new Dictionary<string, ModernDeviceCardBinding>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, DateTime> recentlyOfflineUntilUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private List<StatusBorderPanel> taBlinkCards = new List<StatusBorderPanel>();
        private Dictionary<string, int> transientTaAcknowledgements = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> transientTaAcknowledgementDates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Forms.Timer taCardBlinkTimer = new System.Windows.Forms.Timer();
        private Dictionary<string, string> shownServiceMonitorAlerts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string knownDevicesEncoded = "";
        private string technicianGroupsEncoded = "";
        private string collapsedDeviceGroupsEncoded = "";
        private string modernDeviceListFingerprint = "";
        private bool modernDeviceInitialDataLoading = true;
        private string pendingModernPassword = "";
        private DateTime supportUserEndedAccessLockUntilUtc = DateTime.MinValue;
        private string tailscaleConnectionNotice = "";
        private string tailscaleApiUrl = "https://helpdesk.example/api/tailscale-auth.php";
        private string tailscaleEnrollmentToken = "";
        private string dedicatedTechnicianTargetId = "";
        private IntPtr technicianKeyboardHook = IntPtr.Zero;
        private HashSet<int> technicianPressedKeys = new HashSet<int>();
        private List<RemoteForm> parallelTechnicianSessions = new List<RemoteForm>();
        private System.Windows.Forms.Timer taAnalysisTimer = new System.Windows.Forms.Timer();
        private object taSnapshotLock = new object();
        private string taEmergencyTicketToken = "";
        private string taEmergencyTicketEndpoint = "";
        private TaSnapshot taSnapshot = new TaSnapshot();
        private System.Windows.Forms.Timer serviceMonitorTimer = new System.Windows.Forms.Timer();
        private object serviceMonitorLock = new object();
        private List<string> monitoredServices = new List<string>();
        private List<string> monitoredTasks = new List<string>();
        private Dictionary<string, string> serviceRestartSchedule = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> taskRestartSchedule = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> serviceLastScheduledRun = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool serviceMonitoringHealthy = true;
        private string serviceMonitoringSummary = "Deaktiviert";
        private string failedMonitoredServices = "";
        private string cachedServiceCatalog = "";
        private string cachedTaskCatalog = "";
        private DateTime serviceCatalogCachedUtc = DateTime.MinValue;
        private Button technicianToolbarView = new Button();
        private Button technicianToolbarQuickQuality = new Button();
        private ContextMenuStrip technicianViewMenu = new ContextMenuStrip();
        private ToolStripMenuItem technicianQualitySpeed = new ToolStripMenuItem("Geschwindigkeit optimieren");
        private ToolStripMenuItem technicianQualityBalanced = new ToolStripMenuItem("Ausgewogen");
        private ToolStripMenuItem technicianQualityBest = new ToolStripMenuItem("Qualität optimieren");
        private ToolStripMenuItem technicianHideWallpaper = new ToolStripMenuItem("Client-Hintergrund anzeigen");
        private ToolStripMenuItem technicianRefreshScreen = new ToolStripMenuItem("Bildschirm aktualisieren");
        private ToolStripMenuItem technicianFullScreen = new ToolStripMenuItem("Vollbild");
        private string adaptiveQualityMode = "quality";
        private string previousRemoteWallpaper = "";
        private bool deltaForceKeyFrame = true;
        private DateTime deltaLastKeyRequestUtc = DateTime.MinValue;
        private Label modernSupportTechnicians = new Label();
        private Dictionary<string, ActiveSupportTechnician> activeSupportTechnicians = new Dictionary<string, ActiveSupportTechnician>(StringComparer.OrdinalIgnoreCase);
        private string technicianLogClientId = "";
        private string technicianLogAlias = "";
        private string technicianLogComputerName = "";
        private string technicianLogWindowsUser = "";
        private string latestSupportUpdateVersion = "";
        private string latestTechnicianUpdateVersion = "";
        private string localUpdateState = "unchecked";
        private string localUpdateMessage = "Update wurde noch nicht geprüft.";
        private int lastRemoteUpdateProgress = -10;
        private DateTime supportManifestCheckedUtc = DateTime.MinValue;
        private Button supportUpdateIndicator = new Button();
        private Button technicianUpdateIndicator = new Button();
        private Button technicianUpdateAll = new Button();
        private Dictionary<string, string> pendingRemoteUpdateVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Forms.Timer jaldeLiaLaunchTimer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer jaldeLiaAlertTimer = new System.Windows.Forms.Timer();
        private Button technicianToolbarJaldeLiaWeb = new Button();
        private string jaldeLiaServerUrl = "https://helpdesk.example";
        private string jaldeLiaProgramKey = "";
        private bool jaldeLiaAutoCreate = true;
        private bool jaldeLiaStartScreenshot = true;
        private string jaldeLiaRole = "technician";
        private string jaldeLiaTechnician = "";
        private DateTime jaldeLiaCatalogLastAttemptUtc = DateTime.MinValue;
        private string activeJaldeLiaTicketNo = "";
        private string activeJaldeLiaSessionKey = "";
        private List<JaldeLiaPendingScreenshot> jaldeLiaPendingScreenshots = new List<JaldeLiaPendingScreenshot>();
        private List<JaldeLiaPendingTransfer> jaldeLiaPendingTransfers = new List<JaldeLiaPendingTransfer>();

        public RemoteForm(bool supportClient) : this(supportClient, false, false)
        {
        }

        private RemoteForm(bool supportClient, bool transientShare) : this(supportClient, transientShare, false)
        {
        }
    }
}
