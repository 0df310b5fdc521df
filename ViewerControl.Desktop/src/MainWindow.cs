/*
 * Holds the main window's state as fields and keeps a per-game snapshot of the request panel. The
 * fields cover Win32 drawing imports, constants, controls, timers, caches and flags for sessions,
 * overlays, plans, accounts and updates, so that the class's methods share one set of state.
 * SaveHistory copies the command text, response text, request-state text and colour, and the event
 * rows into a GameHistory kept under selectedGameId. RestoreHistory writes the snapshot for the
 * current selectedGameId back into those controls. To switch games, SaveHistory has to run while
 * selectedGameId still names the outgoing game, and RestoreHistory after it names the incoming
 * one; otherwise one game's panel is filed under, or shown for, another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;
using ViewerControl.Updates;
using Timer = System.Windows.Forms.Timer;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Win32 call that returns the handle of the window the user is currently working in, or
        /// zero when no window is in the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// Win32 call that gets a device context for a window's client area, or for the whole
        /// screen when the handle is zero. Each context obtained this way has to be handed back
        /// through ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);
        /// <summary>
        /// Releases a device context from GetDC. It must receive the same window handle that was
        /// passed to GetDC, and returns 1 when the context was released.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        /// <summary>
        /// GDI block transfer that copies a width-by-height pixel rectangle from the source context
        /// at (sx, sy) to the destination at (x, y). The operation argument is the raster-operation
        /// code that decides how source and destination pixels combine.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height,
            IntPtr source, int sx, int sy, uint operation);
        /// <summary>
        /// Win32 call that invalidates or repaints all or part of a window. When rect and region
        /// are zero the whole window is affected, and the flags choose between invalidating,
        /// erasing and painting at once.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hwnd, IntPtr rect, IntPtr region,
            uint flags);
        /// <summary>
        /// Desktop Window Manager call that blocks until the next composition pass has been
        /// presented, and returns an HRESULT, where zero means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();
        private const int SessionCardHeight = 312;
        private const int TikTokGiftEffectLimit = 12;
        private const int OverlayFieldWidth = 286;
        private readonly ViewerControl.Core.EffectController core;
        private readonly WebViewerClient webViewer;
        private readonly DesktopAccessMonitor desktopAccess;
        private bool sessionRequested;
        private bool sessionWebStarted;
        private bool stoppingSession;
        private ViewerControl.Contracts.IGameConnector sessionConnector;
        private int sessionGeneration;
        private int establishedSessionGeneration;
        private string sessionNativeId;
        private string sessionNote;
        private bool openingViewerPage;
        /// <summary>
        /// The readonly fields below hold controls that are assigned once when the window is built.
        /// Only the reference is fixed: the items, text and contents of each control can still
        /// change.
        /// </summary>
        private readonly ListView redemptions;
        /// <summary>
        /// Finds a ListViewItem by string key without scanning a list view. A second entry under
        /// the same key replaces the first when set by indexer, but throws if added with Add.
        /// </summary>
        private readonly Dictionary<string, ListViewItem> redemptionRows;
        private readonly TrackLabel webStatus;
        private readonly RalmevelButton webStart;
        private readonly RalmevelButton webStop;
        private readonly ComboBox games;
        private readonly Label connection;
        private readonly Label connectionDetail;
        private readonly Label requestState;
        private readonly ComboBox categories;
        private readonly TextBox search;
        /// <summary>
        /// The list reference is fixed, but its entries can be replaced at any time, so code should
        /// not keep a copy of it as a stable snapshot.
        /// </summary>
        private readonly List<ViewerControl.Contracts.EffectDefinition> allEffects;
        private bool populating;
        private readonly ListBox effectSelector;
        private readonly Label effectCount;
        private readonly Label gameHeader;
        private string catalogError;
        private bool catalogLoaded;
        private string catalogFingerprint;
        private int paintedSettingsVersion;
        /// <summary>
        /// Keyed by string. Being readonly, it is cleared or updated in place and never replaced.
        /// </summary>
        private readonly Dictionary<string, EffectPreferences> paintedPreferences;
        /// <summary>
        /// Per-game snapshots for SaveHistory and RestoreHistory. Entries are created lazily by
        /// History and never removed here, so a game keeps its snapshot for the life of the window.
        /// </summary>
        private readonly Dictionary<string, GameHistory> histories;
        private readonly FlowLayoutPanel parametersPanel;
        private readonly Label selectionDescription;
        private readonly RalmevelButton sendEffect;
        private readonly RalmevelButton cancelTimed;
        private readonly RalmevelButton clearSpawns;
        /// <summary>
        /// Editors stored by string key, so an editor's current value can be looked up by key
        /// rather than by walking the parameter panel's controls.
        /// </summary>
        private readonly Dictionary<string, ComboBox> enumEditors;
        private readonly Dictionary<string, NumericUpDown> integerEditors;
        private ComboBox playerTargets;
        private string selectedTarget;
        /// <summary>
        /// Timer is aliased to the Windows Forms timer, because both System.Threading and
        /// System.Windows.Forms declare a Timer type. Its Tick therefore runs on the UI thread and
        /// may touch controls directly.
        /// </summary>
        private readonly Timer playerRefresh;
        private IList<ParameterField> parameterFields;
        private bool schemaValid;
        private readonly TextBox command;
        private readonly TextBox response;
        private readonly ListView events;
        private readonly ToolTip hints;
        private bool closing;
        private bool hadGameConnection;
        private string selectedGameId;
        private GameCard gameCard;
        private LogRows logRows;
        private RalmevelStage ralmevelStage;
        private CategoryChips categoryChips;
        private DashboardRows dashboardRows;
        private Pill activeChip;
        private Pill sessionPill;
        private TrackLabel safetyStatus;
        private TrackLabel lastRequest;
        private FlowLayoutPanel brandTools;
        private GamePickerOverlay pickerOverlay;
        private string pickerReturnPage;
        private Control pickerBehind;
        private RoundCard effectsCard;
        private RalmevelButton copyLinkButton;
        private RalmevelButton openPageButton;
        private RalmevelButton qrButton;
        private RalmevelButton pauseButton;
        private string ralmevelFlash;
        private string ralmevelFlashTitle;
        private string ralmevelFlashDetail;
        private readonly Timer ralmevelFlashTimer;
        private string connectorDiscoveryIssue;
        private TrackLabel safetyHeading;
        private Panel safetyDivider;
        private TabControl managerTabs;
        /// <summary>
        /// Starts at 1 rather than the int default of 0.
        /// </summary>
        private int tikTokEffectsPerTrigger = 1;
        /// <summary>
        /// The two image caches are created with the window, so lookups never meet a null
        /// dictionary. Being keyed by string, the same key maps to at most one image in each cache.
        /// </summary>
        private readonly Dictionary<string, Image> giftThumbs = new Dictionary<string, Image>();
        private readonly Dictionary<string, Image> giftArt = new Dictionary<string, Image>();
        private Panel sparksPage;
        private Panel parkedSparks;
        private Action sparksReload;
        private Action sparksPlanChanged;
        private Action sparksCloudChanged;
        private Func<bool> sparksHasDraft;
        /// <summary>
        /// Created at declaration and readonly, so the map exists before the constructor body runs
        /// and is never swapped for another instance.
        /// </summary>
        private readonly Dictionary<string, LiveTimer> liveTimers = new Dictionary<string, LiveTimer>();
        private readonly ListBox liveTimerList;
        private readonly Timer liveTimerRefresh;
        private Panel managerPage;
        private PageHeader managerGameHeader;
        private readonly FlowLayoutPanel localAmountRow;
        private readonly NumericUpDown localAmount;
        private bool syncingAmount;
        private bool amountRowShown;
        private EffectManagerGrid managerGrid;
        private Label managerMessage;
        private TextBox managerSearch;
        private ComboBox managerCategory;
        /// <summary>
        /// Unlike most controls here, these two combo boxes are created at declaration and are not
        /// readonly. They are non-null from the start, but later code may assign new instances to
        /// them.
        /// </summary>
        private ComboBox managerAvailability = new ComboBox();
        private ComboBox managerSort = new ComboBox();
        private Label managerCount;
        /// <summary>
        /// A set of string keys: adding a key that is already present leaves the set unchanged, so
        /// a selection holds each key at most once.
        /// </summary>
        private readonly HashSet<string> managerSelection = new HashSet<string>();
        private string[] managerEditTargets;
        private bool managerEditing;
        private string managerOriginalValue;
        private string managerAppliedValue;
        private bool managerLoading;
        private Label dashboardSummary;
        private readonly ImageList viewerImages;
        /// <summary>
        /// Keyed by string, with one AvatarLoadState per key, so repeated requests for the same key
        /// reach the same entry instead of adding a new one.
        /// </summary>
        private readonly Dictionary<string, AvatarLoadState> avatarLoads =
            new Dictionary<string, AvatarLoadState>();
        /// <summary>
        /// Created with an initial and maximum count of 2, so at most two holders are inside at
        /// once. A third waiter blocks until one of them calls Release, and releasing beyond two
        /// throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim avatarSlots = new SemaphoreSlim(2, 2);
        /// <summary>
        /// A Windows Forms timer built at declaration; it does not raise Tick until it is enabled
        /// or started.
        /// </summary>
        private readonly Timer avatarRetryTimer = new Timer();
        private Func<Uri, Bitmap> viewerAvatarLoader;
        private Panel parkedManager;
        private EffectManagerGrid parkedManagerGrid;
        private TabControl parkedManagerTabs;
        private string parkedManagerGame;
        private ViewerControl.Contracts.EffectDefinition[] parkedManagerEffects;
        private StreamerSettings parkedManagerSettings;
        private int parkedManagerRevision;
        private StreamerSettings managerEntrySettings;
        private int managerEntryRevision;
        private string managerMessageDefault;
        private Sidebar sidebar;
        private NavItem logsNav;
        private SideStatusCard tiktokStatusCard;
        private SideStatusCard planStatusCard;
        private SideStatusCard noticeCard;
        private SideStatusCard streamerAccountCard;
        private readonly Timer streamerAccountTimer;
        private Bitmap streamerAccountPhoto;
        private Bitmap tiktokAccountPhoto;
        private string tiktokPhotoKey;
        private int tiktokPhotoGeneration;
        private bool tiktokPhotoPending;
        private DateTime tiktokPhotoRetry;
        private string streamerPhotoKey;
        private int streamerPhotoGeneration;
        private bool streamerPhotoPending;
        private bool streamerAccountDisposed;
        private DateTime streamerPhotoRetry;
        private readonly Timer noticeTimer;
        private bool noticeShown;
        private int pageSwitchDepth;
        private int presentationDepth;
        private PagePresentationFrame presentationFrame;
        private Panel logsPage;
        private LogView logView;
        private ChipBar logModes;
        private ChipBar logLevels;
        private TextBox logSearch;
        private TextBox logRaw;
        private TextBox logDetailText;
        private ToggleSwitch logFollow;
        private TrackLabel logSubtitle;
        private TrackLabel logStatus;
        private TrackLabel logDetailMeta;
        private RalmevelButton logCopyLine;
        private RoundCard logListCard;
        private RoundCard logDetailCard;
        private int unseenLogErrors;
        private Panel parkedLogs;
        private LogView parkedLogView;
        private Panel overlayPage;
        private OverlayCanvas overlayCanvas;
        private Dictionary<string, object> overlayDraft;
        private string overlayContext;
        private string overlayUrl;
        private string overlayBusyText;
        private int overlayRevision;
        private int overlayGeneration;
        private bool overlayDirty;
        private bool overlayLoaded;
        private bool overlayBusy;
        private bool overlayBinding;
        private bool overlayParked;
        private string overlayRequestContext;
        private string overlayInputs;
        private DateTime overlayChecked;
        private Label overlayStatus;
        private Label overlayPageLabel;
        private PageHeader overlayHeader;
        private OverlayTitle overlaySectionTitle;
        private RalmevelButton overlaySave;
        private RalmevelButton overlayCopy;
        private RalmevelButton overlayBrowser;
        private RalmevelButton overlaySend;
        private RalmevelButton overlayReload;
        /// <summary>
        /// Lists of Action callbacks. The list objects stay the same for the window's lifetime,
        /// while entries can be added or cleared in place.
        /// </summary>
        private readonly List<Action> overlayBind = new List<Action>();
        private readonly List<Action> overlayLive = new List<Action>();
        private readonly List<Control> overlaySettingsControls = new List<Control>();
        private readonly List<Control> overlayResetButtons = new List<Control>();
        private readonly List<OverlaySegment> overlaySectionTabs = new List<OverlaySegment>();
        private readonly List<OverlayPresetTile> overlayPresetTiles = new List<OverlayPresetTile>();
        /// <summary>
        /// Starts with the section key "layout" rather than null.
        /// </summary>
        private string overlaySection = "layout";
        private List<Dictionary<string, object>> overlayMappings;
        /// <summary>
        /// Starts with the profile key "standard_file".
        /// </summary>
        private string overlayProfile = "standard_file";
        private OverlayProfileTab overlayStandardTab;
        private OverlayProfileTab overlayTikTokTab;
        /// <summary>
        /// Keyed by string, so each key maps to at most one OverlayDraftState at a time.
        /// </summary>
        private readonly Dictionary<string, OverlayDraftState> overlayDrafts =
            new Dictionary<string, OverlayDraftState>();
        private EffectPicker effectPicker;
        private Panel effectDropPanel;
        private ToolStripDropDown effectDrop;
        private ToolStripControlHost effectDropHost;
        private bool effectDropClosedByPicker;
        private ChipBar activitySources;
        private RalmevelButton endAllTimed;
        /// <summary>
        /// Created with the window and keyed by string; assigning through the indexer under an
        /// existing key replaces the stored definition.
        /// </summary>
        private readonly Dictionary<string, ViewerControl.Contracts.EffectDefinition> effectLookup =
            new Dictionary<string, ViewerControl.Contracts.EffectDefinition>();
        private int effectLookupCount;
        private readonly Dictionary<string, RequestPayment> requestPayments =
            new Dictionary<string, RequestPayment>();
        private Panel setupPage;
        private Panel parkedSetupPage;
        private string setupPageContext;
        private Action setupResume;
        private Func<string> setupPendingUpdateReason;
        private Label setupStatus;
        private Label setupAccountStatus;
        private SettingsAccountProfile setupMainProfile;
        private SettingsAccountProfile setupTwitchProfile;
        private SettingsAccountProfile setupYoutubeProfile;
        private SettingsAccountProfile setupTikTokProfile;
        private string setupReport;
        private PlanPopup planPopup;
        private Dictionary<string, object> planBilling;
        private bool planBusy;
        private bool planReturnCheck;
        private bool planTimerWired;
        private string planWaiting;
        private string planWaitingFrom;
        private string planMessage;
        private string planPopupContext;
        /// <summary>
        /// Color.Empty is the unset colour, whose IsEmpty is true, so this value can be told apart
        /// from any real colour that has been set.
        /// </summary>
        private Color planMessageInk = Color.Empty;
        private DateTime planWaitUntil;
        private DateTime planLastSync;
        private Tuple<string, string> planPending;
        /// <summary>
        /// Windows Forms timer created at declaration, so its Tick is raised on the UI thread once
        /// it is started.
        /// </summary>
        private readonly Timer planWaitTimer = new Timer();
        private Action<string> planLinkOpener;
        private EventHandler planActivated;
        private readonly List<Control> planDisabled = new List<Control>();
        private RalmevelButton tiktokAccountButton;
        private Panel tiktokAccountPage;
        private Panel parkedTikTokAccountPage;
        private string tiktokAccountPageContext;
        /// <summary>
        /// Readonly lists, created at declaration, so they can be filled and cleared without null
        /// checks.
        /// </summary>
        private readonly List<Label> tiktokPresenceLabels = new List<Label>();
        private readonly List<PageHeader> tiktokHeaders = new List<PageHeader>();
        private Dictionary<string, object> currentTikTokStatus;
        private string currentTikTokStatusContext;
        private bool currentTikTokStatusAvailable;
        private Timer tiktokStatusTimer;
        private bool tiktokStatusBusy;
        private string tiktokPresence;
        private bool tiktokConnected;
        private Form tiktokPlanBlockDialog;
        private Label tiktokPlanBlockMessage;
        private bool tiktokPlanBlockNotified;
        private Action<Dictionary<string, object>> tiktokAccountUpdate;
        private readonly ConnectionGlow connectionGlow;
        private readonly GameLaunchStore launchPaths;
        private readonly RalmevelButton launchGame;
        private Action deferredAction;
        private readonly Label launchMessage;
        private RalmevelButton chooseGame;
        private RalmevelField pathField;
        /// <summary>
        /// Holds a CancellationTokenSource. Calling Cancel on it signals every token taken from it,
        /// and the source is disposable once it is no longer needed.
        /// </summary>
        private CancellationTokenSource desktopSignInCancellation;
        private int desktopSignInGeneration;
        private bool desktopSignInBusy;
        private string desktopSignInNotice;
        private Action refreshDesktopSignIn;
        private DesktopSignInResult pendingDesktopSignIn;
        private bool pendingDesktopSignOut;
        private readonly System.Windows.Forms.Label gameFileCaption;
        private readonly System.Windows.Forms.TextBox gameLaunchPath;
        /// <summary>
        /// Copies the request panel for the current game into that game's GameHistory, overwriting
        /// any earlier snapshot for that game.
        /// </summary>
        private void SaveHistory()
        {
            // With no game selected there is no key to file under, and a null key would make the
            // dictionary lookup in History throw ArgumentNullException.
            if (selectedGameId == null) return;
            var history = History(selectedGameId);
            history.Command = command.Text;
            history.Response = response.Text;
            // The colour is stored next to the text because the state label's ForeColor carries
            // its own meaning, and restoring only the text would keep the previous game's colour.
            history.State = requestState.Text;
            history.Color = requestState.ForeColor;
            // A ListViewItem can belong to only one ListView, so the rows are cloned. The snapshot
            // then holds independent items, and clearing or editing the events list later leaves
            // the snapshot unchanged.
            history.Events = events.Items.Cast<ListViewItem>()
                .Select(x => (ListViewItem)x.Clone())
                .ToList();
        }

        /// <summary>
        /// Returns the GameHistory stored under id, creating and storing an empty one on first use.
        /// For example, the first call for "a" adds a new entry and the next call for "a" returns
        /// that same instance, so changes made through it persist.
        /// </summary>
        private GameHistory History(string id)
        {
            GameHistory history;
            // The chained assignment both stores the new history in the map and gives it to the
            // local, so a single lookup is enough when the key is missing.
            if (!histories.TryGetValue(id, out history)) histories[id] = history = new GameHistory();
            return history;
        }

        /// <summary>
        /// Writes the current game's snapshot back into the command, response, state and event
        /// controls. selectedGameId has to be set first, because the lookup throws on a null key. A
        /// game seen for the first time gets a freshly created, empty snapshot.
        /// </summary>
        private void RestoreHistory()
        {
            var history = History(selectedGameId);
            command.Text = history.Command;
            response.Text = history.Response;
            requestState.Text = history.State;
            requestState.ForeColor = history.Color;
            // Clearing before AddRange keeps the previous game's rows from mixing with the
            // restored ones.
            events.Items.Clear();
            // The stored rows are cloned again, because adding the snapshot's own items would put
            // them in the events list. Later edits would then change the snapshot, and a second
            // restore of the same game would try to add items that already belong to a list, which
            // throws.
            events.Items.AddRange(history.Events.Select(x => (ListViewItem)x.Clone()).ToArray());
            // Fitting runs after the rows are replaced, so it measures the restored rows and not
            // the previous game's.
            Theme.FitColumn(events);
            // logRows may not be built yet, so it is refreshed only when present; RefreshLogsPage
            // is still called in either case.
            if (logRows != null) logRows.RefreshRows();
            RefreshLogsPage();
        }

        private DesktopUpdateClient desktopUpdates;
        /// <summary>
        /// Windows Forms timer, so any retry it drives runs on the UI thread.
        /// </summary>
        private readonly Timer desktopUpdateRetry;
        private Action desktopStartupContinuation;
        private bool desktopStartupFinished;
        private bool desktopInstalling;
        private bool desktopUpdateLaunchFailed;
        private string desktopUpdateDeferredReason;
        private string desktopUpdateNoticeKey;
        /// <summary>
        /// Unlike the other fields, which are all private, this one is internal, so code elsewhere
        /// in the same assembly can assign the delegate that receives a string.
        /// </summary>
        internal Action<string> desktopUpdateInstaller;
    }
}
