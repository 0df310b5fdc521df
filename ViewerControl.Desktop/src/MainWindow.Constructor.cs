/*
 * Builds the main window in one constructor. It creates the controls and collections the window's
 * other members use, lays out a sidebar and a two-column dashboard, and wires events between the
 * controls, the effect controller `core` and the web viewer client built on it. Events from `core`
 * are checked against the current connector, the selected game and, for connection changes, the
 * session generation before they touch the display. Several controls sit in an invisible one-pixel
 * panel, so their state and events stay usable while other widgets present them. Closing stops the
 * session and shuts the services down in a fixed order that ends with `core`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// The fields are created before any layout or wiring, so the builders and handlers below
        /// can refer to any of them. Work that needs a live window is deferred to the Shown, Tick
        /// and FormClosing handlers registered near the end.
        /// </summary>
        public MainWindow()
        {
            // `redemptionRows` maps a request id to its dashboard row. `StatusChanged` below uses
            // it to find the row for a request and rewrite its status cell.
            redemptions = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            redemptionRows = new Dictionary<string, ListViewItem>();
            webStatus = new TrackLabel(RalmevelFace.DisplaySemi, 13f, RalmevelUi.Soft, 0.78f);
            webStart = new RalmevelButton("Start session", RalmevelButton.Kind.Primary, "play") { IconSize = 14, AccessibleName = "Start session" };
            // `webStop` starts disabled, while `webStart` stays enabled, for the session that has
            // not been started yet.
            webStop = new RalmevelButton("Stop session", RalmevelButton.Kind.Ghost, "stop") { IconSize = 14, AccessibleName = "Stop session", Enabled = false };
            games = new ComboBox();
            connection = new Label();
            connectionDetail = new Label();
            requestState = new Label();
            categories = new ComboBox();
            search = new TextBox();
            allEffects = new List<EffectDefinition>();
            effectSelector = new BufferedEffectList();
            effectCount = new Label();
            gameHeader = new Label();
            paintedSettingsVersion = -1;
            paintedPreferences = new Dictionary<string, EffectPreferences>();
            histories = new Dictionary<string, GameHistory>();
            parametersPanel = new FlowLayoutPanel();
            selectionDescription = new Label();
            sendEffect = new RalmevelButton("Test locally", RalmevelButton.Kind.Primary, "flask") { TextPx = 14f, Tracking = 0f };
            cancelTimed = new RalmevelButton("End all timed effects", RalmevelButton.Kind.Ghost, null);
            clearSpawns = new RalmevelButton("Clear viewer spawns", RalmevelButton.Kind.Ghost, null) { Enabled = false };
            enumEditors = new Dictionary<string, ComboBox>();
            integerEditors = new Dictionary<string, NumericUpDown>();
            selectedTarget = "host";
            // This timer ticks once a second. Its Tick handler below stops it once nothing is
            // running, and the game-change handler starts it only while `webViewer` is running.
            playerRefresh = new System.Windows.Forms.Timer { Interval = 1000 };
            parameterFields = new List<ViewerControl.Core.ParameterField>();
            command = new TextBox();
            response = new TextBox();
            events = new ListView();
            hints = new ToolTip();
            ralmevelFlashTimer = new System.Windows.Forms.Timer();
            // The per-trigger effect count starts at the `TikTokGiftEffectLimit` constant.
            tikTokEffectsPerTrigger = TikTokGiftEffectLimit;
            giftThumbs = new Dictionary<string, Image>();
            giftArt = new Dictionary<string, Image>();
            liveTimers = new Dictionary<string, LiveTimer>();
            liveTimerList = new BufferedEffectList { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Active effect countdowns" };
            liveTimerRefresh = new System.Windows.Forms.Timer { Interval = 500 };
            localAmountRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            localAmount = new NumericUpDown { Width = 110, AccessibleName = "Local effect amount" };
            managerSelection = new HashSet<string>();
            viewerImages = new ImageList { ImageSize = new Size(32, 32), ColorDepth = ColorDepth.Depth32Bit };
            avatarLoads = new Dictionary<string, AvatarLoadState>();
            // The semaphore has a capacity of three, so at most three callers can hold a slot at
            // the same time.
            avatarSlots = new System.Threading.SemaphoreSlim(3);
            avatarRetryTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            // Avatar downloads go through this delegate field rather than a direct call. Whatever
            // the field holds is used, and it holds `DownloadViewerAvatar` at construction.
            viewerAvatarLoader = new Func<Uri, Bitmap>(DownloadViewerAvatar);
            streamerAccountTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            noticeTimer = new System.Windows.Forms.Timer { Interval = 20000 };
            overlayDraft = OverlayDesign.Defaults("standard");
            // `DateTime.MinValue` is earlier than any real timestamp, so `overlayChecked` here and
            // `planLastSync` below start out older than any time they are compared with.
            overlayChecked = DateTime.MinValue;
            overlayBind = new List<Action>();
            overlayLive = new List<Action>();
            overlaySettingsControls = new List<Control>();
            overlayResetButtons = new List<Control>();
            overlaySectionTabs = new List<OverlaySegment>();
            overlayPresetTiles = new List<OverlayPresetTile>();
            overlaySection = "Layout";
            overlayMappings = new List<Dictionary<string, object>>();
            overlayProfile = "standard";
            overlayDrafts = new Dictionary<string, OverlayDraftState>();
            // Keys compare by ordinal and ignore case, so "Smoke" and "SMOKE" find the same effect
            // definition.
            effectLookup = new Dictionary<string, ViewerControl.Contracts.EffectDefinition>(StringComparer.OrdinalIgnoreCase);
            // The count starts at -1, which no collection count can equal. Any comparison with a
            // real count, including zero, fails until a real count is stored.
            effectLookupCount = -1;
            requestPayments = new Dictionary<string, RequestPayment>();
            setupReport = "Check your connection if you need help reaching Viewer Link.";
            planMessageInk = RalmevelUi.Muted;
            planLastSync = DateTime.MinValue;
            planWaitTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            planDisabled = new List<Control>();
            tiktokPresenceLabels = new List<Label>();
            tiktokHeaders = new List<PageHeader>();
            tiktokPresence = "TIKTOK · DISCONNECTED";
            gameFileCaption = Theme.Caption("GAME EXECUTABLE");
            // Launch paths are stored in data/game-launch-paths.json under the application's base
            // directory, not under the working directory.
            launchPaths = new GameLaunchStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "game-launch-paths.json"));
            gameLaunchPath = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, AccessibleName = "Game executable path" };
            launchGame = new RalmevelButton("Launch game", RalmevelButton.Kind.Ghost, "play") { IconSize = 14, AccessibleName = "Launch selected game" };
            connectionGlow = new ConnectionGlow();
            launchMessage = new TrackLabel(RalmevelFace.BodyBold, 13f, RalmevelUi.Soft, 0f);
            desktopSignInNotice = "";
            desktopUpdateRetry = new System.Windows.Forms.Timer { Interval = 30000 };

            Text = "Viewer Link 2.17.86";
            Font = new Font("Segoe UI", 10f);
            BackColor = Theme.Bg;
            ForeColor = Theme.Ink;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1440, 940);
            MinimumSize = new Size(1280, 800);
            AutoScaleMode = AutoScaleMode.Dpi;
            // `AppIcon` may return null. In that case the form keeps its default icon.
            Icon appIcon = RalmevelUi.AppIcon();
            if (appIcon != null)
            {
                Icon = appIcon;
            }
            DesktopTaskbar.Attach(this, DesktopTaskbar.InstalledMainExecutable(AppDomain.CurrentDomain.BaseDirectory));
            sidebar = new Sidebar { Name = "sidebar" };
            Controls.Add(sidebar);
            DotGridLayout mainLayout = new DotGridLayout
            {
                Name = "mainLayout",
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 2,
                RowCount = 1
            };
            // Column 0 takes the width left after column 1's fixed 360 pixels and 24 pixels of
            // padding on each side. At a 1440-pixel client width that is 1440 − 48 − 360 = 1032
            // pixels, less whatever the sidebar occupies.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360f));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(mainLayout);
            // WinForms docks controls from the back of the z-order forward. Sending the sidebar to
            // the back lets a docked sidebar claim its edge first, and the Fill-docked
            // `mainLayout` then covers only the remaining area.
            sidebar.SendToBack();
            // This invisible 1×1 panel parents controls the window still reads and drives without
            // showing them: the game and category lists, the connection labels, the active game
            // header, the event log and the hidden cancel button. Their selections, text and
            // events keep working while other widgets present the same state.
            Panel hiddenActions = new Panel { Visible = false, Size = new Size(1, 1), Location = Point.Empty };
            // The sidebar's tool area is captured here and handed to `BuildGameOwnerControls`
            // further down.
            brandTools = sidebar.Tools;
            sidebar.Controls.Add(hiddenActions);
            games.DropDownStyle = ComboBoxStyle.DropDownList;
            games.AccessibleName = "Selected game";
            categories.DropDownStyle = ComboBoxStyle.DropDownList;
            categories.AccessibleName = "Category";
            connection.Text = "Disconnected";
            connection.AccessibleName = "Connection status";
            connectionDetail.AccessibleName = "Connection detail";
            gameHeader.AccessibleName = "Active game";
            hiddenActions.Controls.AddRange(new Control[] { games, categories, connection, connectionDetail, gameHeader });
            TableLayoutPanel catalogColumn = RalmevelUi.Buffered(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0, 0, 18, 0),
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            });
            catalogColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The catalog column has three rows: 236 pixels for the game card, the remaining
            // height for the activity row, and 96 pixels for the test card.
            catalogColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 236f));
            catalogColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            catalogColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            gameCard = new GameCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 18) };
            // Clicking the cover and clicking the switch button both open the same game picker.
            gameCard.CoverClicked += delegate { OpenGamePicker(); };
            gameCard.SwitchButton.Click += delegate { OpenGamePicker(); };
            activityRow = RalmevelUi.Buffered(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 18),
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            });
            activityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The live activity card takes the leftover width, and the active-effects card is
            // fixed at 282 pixels.
            activityRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 282f));
            activityRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            activityRow.Layout += new System.Windows.Forms.LayoutEventHandler(activityRow_Layout);
            dashboard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 18, 0), Heading = "Live activity" };
            activitySources = new ChipBar { AccessibleName = "Activity source filter" };
            activitySources.SetLabels(new[] { "All", "TikTok", "Viewer page", "Local tests" });
            // `DashboardRows` is built over the `redemptions` list and the avatar image list.
            // These four delegates let it ask the window for an effect's display name, icon and
            // refund or retry details. Its refund and retry clicks come back through
            // `RefundRequest` and `RetryRequest`.
            dashboardRows = new DashboardRows(redemptions, viewerImages) {
                EffectName = EffectDisplayName,
                EffectIcon = EffectIconFor,
                Refund = RefundInfoFor,
                Retry = RetryInfoFor
            };
            dashboardRows.RefundClicked += RefundRequest;
            dashboardRows.RetryClicked += RetryRequest;
            // The chip index is stored as the source filter, then the rows are redrawn. Following
            // the `SetLabels` order, 0 is All, 1 TikTok, 2 Viewer page and 3 Local tests.
            activitySources.SelectionChanged += delegate {
                dashboardRows.SourceFilter = activitySources.SelectedIndex;
                dashboardRows.RefreshRows();
            };
            dashboard.Controls.Add(activitySources);
            dashboard.Controls.Add(dashboardRows);
            // This card's children are positioned by `ArrangeDashboard`, which runs on every
            // Arrange event the card raises.
            dashboard.Arrange += (s, a) => ArrangeDashboard();
            activeCard = new RoundCard { Dock = DockStyle.Fill, Heading = "Active effects" };
            activeChip = new Pill { Tracking = 0f };
            activeChip.Set("None", RalmevelUi.Edge, RalmevelUi.Soft);
            // The list was created with Fill docking but is switched to None here. Its bounds
            // therefore come from the card's Arrange handler, not from docking.
            liveTimerList.Dock = DockStyle.None;
            endAllTimed = new RalmevelButton("End all timed effects", RalmevelButton.Kind.Ghost, null)
            {
                TextPx = 13f,
                Tracking = 0f,
                Height = 44,
                Enabled = false,
                AccessibleName = "End all timed effects (active effects)"
            };
            activeCard.Controls.AddRange(new Control[] { activeChip, liveTimerList, endAllTimed });
            activeCard.Arrange += (s, a) => ArrangeActive();
            activityRow.Controls.Add(dashboard, 0, 0);
            activityRow.Controls.Add(activeCard, 1, 0);
            RoundCard testCard = new RoundCard { Dock = DockStyle.Fill, Margin = Padding.Empty };
            effectsCard = testCard;
            testLabel = new TrackLabel(RalmevelFace.DisplaySemi, 16f, RalmevelUi.Cream, 0f) { Text = "Test an effect" };
            // `picker` below is only a local alias for the same `EffectPicker`. Its Click opens
            // the effect picker.
            effectPicker = new EffectPicker { Current = SelectedEffect, Icon = EffectIcon };
            EffectPicker picker = effectPicker;
            picker.Click += delegate { OpenEffectPicker(); };
            effectCount.AutoSize = false;
            effectCount.AccessibleName = "Effect count";
            effectCount.ForeColor = RalmevelUi.Muted;
            effectCount.BackColor = RalmevelUi.Card;
            effectCount.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f);
            effectCount.TextAlign = ContentAlignment.MiddleRight;
            effectCount.UseMnemonic = false;
            Theme.Lock(effectCount);
            search.AccessibleName = "Search effects";
            RalmevelField searchField = new RalmevelField(search, "search", null, false);
            RalmevelUi.Cue(search, "Search effects");
            // `CategoryChips` is given the hidden categories combo. Filtering itself hangs off
            // that combo's `SelectedIndexChanged` handler below.
            categoryChips = new CategoryChips(categories);
            effectSelector.IntegralHeight = false;
            effectSelector.DrawMode = DrawMode.OwnerDrawFixed;
            // Items are owner-drawn by `DrawEffect` at a fixed 50 pixels each. With
            // `IntegralHeight` off, the list can end on a partly visible row instead of snapping
            // its height to a multiple of 50.
            effectSelector.ItemHeight = 50;
            effectSelector.BorderStyle = BorderStyle.None;
            effectSelector.BackColor = RalmevelUi.Card;
            effectSelector.ForeColor = RalmevelUi.Cream;
            effectSelector.AccessibleName = "Effect";
            // Disabled until a catalog is actually on screen, so nothing can
            // be sent from a selector that only looks readable.
            effectSelector.Enabled = false;
            effectSelector.DrawItem += DrawEffect;
            Theme.Lock(effectSelector);
            RalmevelUi.DarkScrollbars(effectSelector);
            // The picker button repaints with the same name and icon the
            // selector holds, so it has to follow the selection.
            effectSelector.SelectedIndexChanged += delegate { effectPicker.Invalidate(); };
            BuildEffectDrop(search, searchField);
            testCard.Controls.Add(testLabel);
            testCard.Controls.Add(effectPicker);
            testCard.Controls.Add(sendEffect);
            testCard.Arrange += (s, a) => ArrangeTest();
            catalogColumn.Controls.Add(gameCard, 0, 0);
            catalogColumn.Controls.Add(activityRow, 0, 1);
            catalogColumn.Controls.Add(testCard, 0, 2);
            TableLayoutPanel sideColumn = RalmevelUi.Buffered(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent
            });
            sideColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The side column's rows are 236 pixels for the buddy card, level with the game card's
            // 236-pixel row, then 312 pixels for the session card, and the remaining height for
            // the third row.
            sideColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 236f));
            sideColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 312f));
            sideColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            buddy = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 18) };
            ralmevelStage = new RalmevelStage();
            buddy.Controls.Add(ralmevelStage);
            buddy.Arrange += (s, a) => ArrangeBuddy();
            RoundCard sessionCard = new RoundCard { Dock = DockStyle.Fill, Margin = Padding.Empty, Heading = "Session" };
            sessionPill = new Pill { Dot = true, Tracking = 0f, PadX = 11 };
            sideColumn.Controls.Add(buddy, 0, 0);
            sideColumn.Controls.Add(sessionCard, 0, 1);
            mainLayout.Controls.Add(catalogColumn, 0, 0);
            mainLayout.Controls.Add(sideColumn, 1, 0);
            // `deck` gets no parent here. It is passed to `BuildSessionDashboard` below, together
            // with the tabs and the hidden panel.
            TableLayoutPanel deck = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Panel,
                Padding = new Padding(18),
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0)
            };
            // The deck's rows are a 32-pixel heading, the description and the parameter editors
            // sharing the middle 55/45, and a 40-pixel status line.
            deck.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            deck.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            deck.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            deck.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            deck.Controls.Add(new Label { Text = "EFFECT SETTINGS", Font = new Font(Font, FontStyle.Bold), AutoSize = true }, 0, 0);
            selectionDescription.Dock = DockStyle.Fill;
            selectionDescription.AutoEllipsis = true;
            selectionDescription.AccessibleName = "Selection description";
            selectionDescription.Text = "Choose an effect to get started.";
            deck.Controls.Add(selectionDescription, 0, 1);
            parametersPanel.Dock = DockStyle.Fill;
            parametersPanel.WrapContents = true;
            parametersPanel.AutoScroll = true;
            deck.Controls.Add(parametersPanel, 0, 2);
            requestState.Dock = DockStyle.Fill;
            requestState.Text = "No effect requested.";
            requestState.Font = new Font(Font, FontStyle.Bold);
            requestState.AccessibleName = "Effect status";
            deck.Controls.Add(requestState, 0, 3);
            sendEffect.AccessibleName = "Send effect";
            sendEffect.Enabled = false;
            // The `populating` flag guards both filter triggers. Changing the category or the
            // search text from code while it is set does not rerun `FilterEffects` for each
            // intermediate change.
            categories.SelectedIndexChanged += delegate {
                if (!populating)
                {
                    FilterEffects();
                }
            };
            search.TextChanged += delegate {
                if (!populating)
                {
                    FilterEffects();
                }
            };
            // This is a second subscription to the same event. Multicast handlers run in
            // subscription order, so `RenderParameters` runs after the picker invalidation
            // registered earlier.
            effectSelector.SelectedIndexChanged += delegate {
                RenderParameters();
            };
            sendEffect.Click += delegate {
                SendSelectedEffect();
            };
            TabControl tabs = new TabControl { Margin = new Padding(0) };
            TabPage performanceTab = new TabPage("Requests / redemptions");
            TabPage activityTab = new TabPage("Activity");
            TabPage commandTab = new TabPage("Last command");
            TabPage responseTab = new TabPage("Last response");
            tabs.TabPages.AddRange(new[] { performanceTab, activityTab, commandTab, responseTab });
            // Both diagnostic boxes are read-only, multi-line and monospaced, so the command and
            // response dumps keep their line breaks and column alignment.
            foreach (TextBox output in new[] { command, response })
            {
                output.ReadOnly = true;
                output.Multiline = true;
                output.ScrollBars = ScrollBars.Vertical;
                output.Dock = DockStyle.Fill;
                output.Font = new Font("Consolas", 9.5f);
                output.BackColor = RalmevelUi.Card;
                output.ForeColor = RalmevelUi.Body;
                output.BorderStyle = BorderStyle.None;
                Theme.Lock(output);
                RalmevelUi.DarkScrollbars(output);
            }
            command.AccessibleName = "Last command";
            response.AccessibleName = "Last response";
            commandTab.Controls.Add(command);
            responseTab.Controls.Add(response);
            events.View = View.Details;
            events.FullRowSelect = true;
            events.Columns.Add("Time", 72);
            events.Columns.Add("Level", 84);
            events.Columns.Add("Message", 840);
            events.AccessibleName = "Event log";
            // The raw event `ListView` stays in the hidden panel. `LogRows` is built over it, and
            // `LogRows` is what the Activity tab shows.
            hiddenActions.Controls.Add(events);
            logRows = new LogRows(events) { Dock = DockStyle.Fill, Margin = Padding.Empty };
            activityTab.Controls.Add(logRows);
            // Only the three secondary tabs get the card background. The redemptions tab keeps its
            // default look.
            foreach (TabPage secondaryTab in new[] { activityTab, commandTab, responseTab })
            {
                secondaryTab.UseVisualStyleBackColor = false;
                secondaryTab.BackColor = RalmevelUi.Card;
                secondaryTab.Padding = Padding.Empty;
                Theme.Lock(secondaryTab);
            }
            logCard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 0) };
            tabBar = new TabStrip();
            lastRequest = new TrackLabel(RalmevelFace.DisplaySemi, 12f, RalmevelUi.Muted, 0.72f) { AlignRight = true };
            // The wrapped tab host has docking turned off, so its bounds come from `logCard`'s
            // Arrange handler. `BuildLogTabs` later ties `tabBar` to the same tabs.
            diagnosticsHost = Theme.ClipTabs(tabs);
            diagnosticsHost.Dock = DockStyle.None;
            diagnosticsHost.BackColor = RalmevelUi.Card;
            Theme.Lock(diagnosticsHost);
            logCard.Controls.Add(tabBar);
            logCard.Controls.Add(lastRequest);
            logCard.Controls.Add(diagnosticsHost);
            logCard.Arrange += (s, a) => ArrangeLogCard();
            // `SyncLastRequest` reruns on every text or colour change of `requestState`. Other
            // code only ever writes `requestState`, and the last-request label follows from there.
            requestState.TextChanged += delegate (object s, EventArgs e) {
                SyncLastRequest();
            };
            requestState.ForeColorChanged += delegate (object s, EventArgs e) {
                SyncLastRequest();
            };
            safetyHeading = new TrackLabel(RalmevelFace.DisplaySemi, 14f, RalmevelUi.Cream, 0f) { Text = "Stream safety", AccessibleName = "Stream safety" };
            safetyDivider = new Panel { BackColor = RalmevelUi.Edge, Height = 1, Margin = Padding.Empty };
            Theme.Lock(safetyDivider);
            // The safety area starts in the off state: coral text saying "Connection off" and a
            // coral glow.
            safetyStatus = new TrackLabel(RalmevelFace.BodyExtra, 12.5f, RalmevelUi.CoralText, 0f) { AlignRight = true, Text = "Connection off" };
            connectionGlow.Size = new Size(14, 14);
            connectionGlow.Margin = Padding.Empty;
            connectionGlow.Tone = RalmevelUi.Coral;
            cancelTimed.Text = "End all timed effects";
            cancelTimed.Enabled = false;
            clearSpawns.Text = "Clear viewer spawns";
            foreach (RalmevelButton safetyButton in new[] { cancelTimed, clearSpawns })
            {
                safetyButton.TextPx = 13f;
                safetyButton.Tracking = 0f;
                safetyButton.Wrap = true;
                safetyButton.FaceHeight = 36;
                safetyButton.Height = 40;
            }
            // `cancelTimed` stays hidden in the invisible panel, but its `Enabled` flag is copied
            // to the visible `endAllTimed` button. Code that enables or disables `cancelTimed`
            // therefore also drives the button on the active-effects card.
            cancelTimed.EnabledChanged += delegate { endAllTimed.Enabled = cancelTimed.Enabled; };
            // Queues the clear-all-spawns effect with no parameters and the source manual_cleanup.
            // `core` is assigned a few lines below, which is early enough because the handler only
            // reads the field when clicked. On a false return, the error text goes to the response
            // tab and the returned id is ignored.
            clearSpawns.Click += delegate {
                string id, error;
                if (!core.Enqueue("tp_clear_all_spawns", new Dictionary<string, object>(), "manual_cleanup", null, out id, out error))
                {
                    requestState.Text = "CLEANUP UNAVAILABLE";
                    response.Text = error;
                }
            };
            cancelTimed.Visible = false;
            hiddenActions.Controls.Add(cancelTimed);
            // The controller writes logs to a logs folder beside the executable. `webViewer`,
            // `desktopAccess` and every handler below share this one instance.
            core = new ViewerControl.Core.EffectController(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), true);
            webViewer = new WebViewerClient(core, null);
            webViewer.SessionActive = false;
            // A rejected retry shows a yellow notice with the returned message. Either way the
            // dashboard rows are invalidated so the retry state repaints.
            webViewer.RetryCompleted += delegate (string id, bool accepted, string message) {
                Ui(new Action(() => {
                    if (!accepted)
                    {
                        ShowNotice("Effects", "Retry not sent", message, RalmevelUi.Yellow);
                    }
                    if (dashboardRows != null)
                    {
                        dashboardRows.Invalidate();
                    }
                }));
            };
            // The monitor receives lambdas rather than values, so each time it calls them it reads
            // `webViewer`'s current access status and context.
            desktopAccess = new DesktopAccessMonitor(core, () => webViewer.DesktopAccessStatus(), () => webViewer.AccessContext);
            // Losing online access stops any session that was requested, connected or active, and
            // logs the reason as WARN. Regaining access logs it as INFO. `closing` is checked
            // first, so nothing here runs once `FormClosing` has started tearing things down.
            core.OnlineAccessChanged += (bool allowed, string reason) => {
                Ui(() => {
                    if (closing)
                    {
                        return;
                    }
                    if (!allowed && (sessionRequested || core.ConnectionEnabled || webViewer.SessionActive))
                    {
                        StopSessionWithMessage(reason);
                    }
                    if (core.Connector != null)
                    {
                        UpdateConnection(core.Connector.Connection);
                    }
                    if (!allowed)
                    {
                        // The reason is assigned after `UpdateConnection`, so any detail text that
                        // call writes is replaced by the reason.
                        connectionDetail.Text = reason;
                    }
                    UpdateWebStatusTone();
                    AddEventFrom(allowed ? "INFO" : "WARN", reason, "Account");
                });
            };
            webStatus.Text = "No viewer session running.";
            webStatus.AccessibleName = "Viewer session status";
            RalmevelButton copyLink = new RalmevelButton("Copy viewer link", RalmevelButton.Kind.Ghost, null);
            RalmevelButton openPage = new RalmevelButton("Open viewer page", RalmevelButton.Kind.Ghost, null);
            RalmevelButton qrCode = new RalmevelButton("Show QR code", RalmevelButton.Kind.Ghost, null);
            RalmevelButton pause = new RalmevelButton("Pause viewer effects", RalmevelButton.Kind.Ghost, null);
            copyLink.Text = "Copy link";
            copyLink.AccessibleName = "Copy viewer link";
            openPage.Text = "Open page";
            openPage.AccessibleName = "Open viewer page";
            qrCode.Text = "QR code";
            qrCode.AccessibleName = "Show QR code";
            pause.AccessibleName = "Pause viewer effects";
            clearSpawns.AccessibleName = "Clear viewer spawns";
            // The four session buttons share one sizing: 13-pixel text, wrapping, a 36-pixel face
            // and a 40-pixel height.
            foreach (RalmevelButton button in new[] { copyLink, openPage, qrCode, pause })
            {
                button.TextPx = 13f;
                button.Tracking = 0f;
                button.Wrap = true;
                button.FaceHeight = 36;
                button.Height = 40;
            }
            foreach (RalmevelButton sessionButton in new[] { webStart, webStop })
            {
                sessionButton.TextPx = 13f;
                sessionButton.Tracking = 0f;
                sessionButton.Wrap = true;
            }
            // The local button references are also stored in fields so other members can reach
            // these buttons.
            copyLinkButton = copyLink;
            openPageButton = openPage;
            qrButton = qrCode;
            pauseButton = pause;
            sessionCard.Controls.AddRange(new Control[]
            {
                sessionPill,
                webStatus,
                webStart,
                webStop,
                copyLink,
                openPage,
                qrCode,
                safetyDivider,
                safetyHeading,
                connectionGlow,
                safetyStatus,
                pause,
                clearSpawns
            });
            sessionCard.Arrange += (s, a) => ArrangeSession(sessionCard);
            BuildGameOwnerControls(brandTools);
            BuildSidebar();
            webStart.Click += (s, e) => StartSession();
            webStop.Click += (s, e) => StopSession();
            copyLink.Click += delegate
            {
                // The link is copied only when a viewer URL exists. With no URL the click does
                // nothing and `webStatus` stays as it was.
                if (!string.IsNullOrEmpty(webViewer.ViewerUrl))
                {
                    Clipboard.SetText(webViewer.ViewerUrl);
                    webStatus.Text = "Viewer link copied.";
                }
            };
            openPage.Click += OpenViewerPage;
            qrCode.Click += delegate {
                if (!string.IsNullOrEmpty(webViewer.QrUrl))
                {
                    System.Diagnostics.Process.Start(webViewer.QrUrl);
                }
            };
            // Pause has three subscriptions that run in this order: toggle the pause, recolour the
            // status, then rewrite the status line unless `webViewer` reports OFFLINE.
            pause.Click += delegate
            {
                TogglePause();
            };
            pause.Click += delegate
            {
                UpdateWebStatusTone();
            };
            pause.Click += delegate
            {
                if (webViewer.Status != "OFFLINE")
                {
                    webStatus.Text = SessionLine();
                }
            };
            // Any `webViewer` change resyncs the session connection, the status tone and the
            // synced settings views inside a single `Ui` callback.
            webViewer.Changed += delegate
            {
                Ui(new Action(() => {
                    SyncSessionConnection();
                    UpdateWebStatusTone();
                    RefreshSyncedSettingsViews();
                }));
            };
            webViewer.Activity += delegate (string message)
            {
                Ui(new Action(() => AddEventFrom("WEB", message, "Web")));
            };
            tabs.SelectedTab = performanceTab;
            // Effect is 220 pixels wide, Viewer 160 and every other column 130. Status sits at
            // index 5, which `StatusChanged` relies on when it rewrites `SubItems[5]`.
            string[] redemptionColumns = { "Time", "Viewer", "Effect", "Game", "Source", "Status", "Price / charged" };
            foreach (string redemptionColumn in redemptionColumns)
            {
                redemptions.Columns.Add(redemptionColumn, redemptionColumn == "Effect" ? 220 : (redemptionColumn == "Viewer" ? 160 : 130));
            }
            performanceTab.Controls.Add(redemptions);
            redemptions.AccessibleName = "Requests and redemptions";
            // Each batch of rows is handled in one `Ui` callback. Each row is read by indexer for
            // viewer, id, name, gameId, status and created, and the viewer for displayName, so a
            // missing key throws. Payment values go through `PaymentNumber`, and quantity is
            // raised to at least 1, so 0 shows as 1.
            webViewer.Redemptions += (Action<Dictionary<string, object>[]>)(delegate (Dictionary<string, object>[] rows)
            {
                Ui(new Action(delegate
                {
                    foreach (Dictionary<string, object> row in rows)
                    {
                        Dictionary<string, object> viewer = (Dictionary<string, object>)row["viewer"];
                        NotePayment(row);
                        // The price column reads "price / charged", for example "5 / 5" for a
                        // price and charge of 5.
                        ShowEffectRedemption(Convert.ToString(row["id"]), Convert.ToString(viewer["displayName"]), Convert.ToString(row["name"]), Convert.ToString(row["gameId"]), RowSourceLabel(row, viewer), Convert.ToString(row["status"]), PaymentNumber(row, "price") + " / " + PaymentNumber(row, "charged"), Convert.ToDouble(row["created"]), Math.Max(1, PaymentNumber(row, "quantity")), RowText(row, "effectId"));
                        SetViewerAvatar(Convert.ToString(row["id"]), viewer);
                    }
                }));
            });
            sendEffect.Visible = true;
            sendEffect.Text = "Test locally";
            // These builders run after the shared controls above exist, because they receive those
            // controls and place them.
            BuildSessionDashboard(testCard, deck, tabs, performanceTab, hiddenActions);
            BuildGameLaunchControls(gameCard, hiddenActions);
            BuildLogTabs(tabBar, tabs);
            // This handler and the `endAllTimed` one below make the same call. On failure the
            // error goes to the status line, the response tab and the event log, and the returned
            // id is discarded.
            cancelTimed.Click += delegate {
                string id, error;
                if (!core.CancelAllTimedEffects(out id, out error))
                {
                    requestState.Text = "CANCEL NOT AVAILABLE";
                    response.Text = error;
                    AddEvent("INFO", error);
                }
            };
            endAllTimed.Click += delegate {
                string id, error;
                if (!core.CancelAllTimedEffects(out id, out error))
                {
                    requestState.Text = "CANCEL NOT AVAILABLE";
                    response.Text = error;
                    AddEvent("INFO", error);
                }
            };
            // The connector, the session generation and the lost-connection flag are captured when
            // the event is raised, not when the `Ui` callback runs. The guards below therefore
            // compare raise-time state with run-time state. `Volatile.Read` takes a fresh read of
            // the generation fields instead of a value the compiler or CPU could reuse.
            core.ConnectionChanged += delegate (object sender, ConnectionInfo e) {
                IGameConnector owner = core.Connector;
                int generation = System.Threading.Volatile.Read(ref sessionGeneration);
                string gameId = e.GameId;
                // The flag is true when the phase is anything but Connected and
                // `establishedSessionGeneration` equals the captured generation. For example,
                // generation 4 with `establishedSessionGeneration` 4 and phase Disconnected gives
                // true. If the established generation is still 3, the flag is false and only the
                // display updates.
                bool lostEstablishedConnection = e.Phase != ConnectionPhase.Connected && System.Threading.Volatile.Read(ref establishedSessionGeneration) == generation;
                Ui(delegate {
                    // These three guards discard stale events: from a replaced or cleared connector,
                    // from a game that is no longer selected, or from an older session generation.
                    if (owner == null || !ReferenceEquals(owner, core.Connector))
                    {
                        return;
                    }
                    if (gameId != selectedGameId)
                    {
                        return;
                    }
                    if (generation != sessionGeneration)
                    {
                        return;
                    }
                    // The session ends only when an established connection drops while a session
                    // is requested on the same connector it was started with. Other phase changes
                    // just refresh the connection display.
                    if (lostEstablishedConnection && sessionRequested && ReferenceEquals(owner, sessionConnector))
                    {
                        StopSessionWithMessage("Game disconnected. Session stopped; start it again when the game is ready.");
                        return;
                    }
                    UpdateConnection(owner.Connection);
                });
            };
            // Adds a dashboard row for each new request on the current connector for the selected
            // game, skipping the cancel_timed_effects request. Without a displayName the viewer
            // shows as "Streamer (local test)". The row starts as QUEUED with "0 / 0" payment and
            // a created time of 0, and the amount parameter, raised to at least 1, fills the
            // quantity.
            core.RequestCreated += delegate (object sender, RequestEvent e) {
                IGameConnector owner = core.Connector;
                Ui(delegate {
                    if (owner == null || !ReferenceEquals(owner, core.Connector) || e.Request.GameId != selectedGameId)
                    {
                        return;
                    }
                    if (e.Request.EffectId == "cancel_timed_effects")
                    {
                        return;
                    }
                    string name = "Streamer (local test)";
                    object v;
                    if (e.Request.Viewer != null && e.Request.Viewer.TryGetValue("displayName", out v))
                    {
                        name = Convert.ToString(v);
                    }
                    ShowEffectRedemption(e.Request.RequestId, name, e.Request.EffectId, e.Request.GameId, RequestSourceLabel(e.Request.Source, e.Request.DeliverySource), "QUEUED", "0 / 0", (0), Math.Max(1, PaymentNumber(e.Request.Parameters, "amount")), e.Request.EffectId);
                    SetViewerAvatar(e.Request.RequestId, e.Request.Viewer);
                    // The Last command tab lists the effect id, the request id, the parameters
                    // serialised as JSON, the target only when one is set, the source and the
                    // timestamp.
                    command.Text = e.Request.EffectId + Environment.NewLine +
                        "ID: " + e.Request.RequestId + Environment.NewLine +
                        "Parameters: " + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(e.Request.Parameters) +
                        (string.IsNullOrEmpty(e.Request.TargetPlayer) ? "" : Environment.NewLine + "Target: " + e.Request.TargetPlayer) +
                        Environment.NewLine + "Source: " + e.Request.Source + Environment.NewLine + e.Request.Timestamp;
                    // Only requests from the manual_button source flash the buddy, with a
                    // test-sent message and a duration argument of 2800.
                    if (e.Request.Source == "manual_button")
                    {
                        FlashRalmevel("wink", "Test sent", EffectDisplayName(e.Request.EffectId) + " sent as a local test. Watch it on the dashboard.", 2800);
                    }
                });
            };
            // This runs in two stages. The dashboard row, the live timer and the per-game history
            // are updated for any game. Only then does the handler return for games that are not
            // selected, so the status line and response tab show the selected game only.
            core.StatusChanged += delegate (object sender, EffectStatus e) {
                IGameConnector owner = core.Connector;
                Ui(delegate {
                    if (e.EffectId == "cancel_timed_effects")
                    {
                        return;
                    }
                    ListViewItem row;
                    if (redemptionRows.TryGetValue(e.RequestId, out row))
                    {
                        // SUCCESS and FINISHED both display as COMPLETED. Any other state, such as
                        // FAILED or QUEUED, is shown as it arrives.
                        row.SubItems[5].Text = e.State == "SUCCESS" || e.State == "FINISHED" ? "COMPLETED" : e.State;
                        TouchDashboard();
                    }
                    RecordLiveTimer(e);
                    GameHistory h = History(e.GameId);
                    h.State = e.State + " · " + e.Code;
                    h.Response = e.State + " [" + e.Code + "]" + Environment.NewLine +
                        "ID: " + e.RequestId + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        ViewerControl.Core.JsonDisplay.Pretty(e.Data ?? new Dictionary<string, object>());
                    // History colours are red for FAILED, amber for UNKNOWN or BLOCKED, and plain
                    // ink for anything else. Unlike the status line below, success gets no green
                    // here.
                    h.Color = e.State == "FAILED" ? Theme.RedText :
                        e.State == "UNKNOWN" || e.State == "BLOCKED" ? Theme.Amber :
                        Theme.Ink2;
                    if (e.GameId != selectedGameId)
                    {
                        return;
                    }
                    requestState.Text = e.State + " · " + e.Code;
                    double delayMilliseconds;
                    // A remaining delay is shown in whole seconds, rounded up. For example, 2300
                    // ms gives 2.3, which rounds up to 3, so the line ends in " | 3s".
                    // `delayMilliseconds` is a double, so dividing by 1000 keeps the fraction that
                    // `Ceiling` needs.
                    if (TryGetRemainingMilliseconds(e.Data, out delayMilliseconds))
                    {
                        requestState.Text += " | " + Math.Ceiling((delayMilliseconds / 1000)) + "s";
                    }
                    requestState.ForeColor = e.State == "SUCCESS" || e.State == "FINISHED" || e.State == "COMPLETED" ? Theme.JadeStrong :
                        e.State == "FAILED" ? Theme.RedText :
                        e.State == "UNKNOWN" || e.State == "BLOCKED" ? Theme.Amber :
                        Theme.Ink2;
                    response.Text = e.State + " [" + e.Code + "]" + Environment.NewLine +
                        "ID: " + e.RequestId + Environment.NewLine +
                        e.Message + Environment.NewLine +
                        ViewerControl.Core.JsonDisplay.Pretty(e.Data ?? new Dictionary<string, object>());
                });
            };
            // The game id is taken when the event is raised. With no connector it falls back to
            // `selectedGameId`, so such diagnostics always pass the filter. Otherwise only
            // messages from the selected game's connector reach the log.
            core.Diagnostic += delegate (object sender, DiagnosticEvent e) {
                IGameConnector owner = core.Connector;
                string gameId = owner == null ? selectedGameId : owner.Descriptor.GameId;
                Ui(delegate {
                    if (gameId != selectedGameId)
                    {
                        return;
                    }
                    AddEventFrom(e.Level, e.Message, "Game");
                });
            };
            // Switching games first ends any session that is requested, connected or running.
            // `SaveHistory` runs while `selectedGameId` still names the previous game, and
            // `RestoreHistory` runs after it names the new one, with `ResetGamePanel` in between.
            games.SelectedIndexChanged += delegate {
                ConnectorEntry entry = games.SelectedItem as ConnectorEntry;
                if (entry == null)
                {
                    return;
                }
                if (sessionRequested || core.ConnectionEnabled || webViewer.SessionActive || webViewer.IsRunning)
                {
                    StopSessionWithMessage("Game changed. Start session to connect the selected game.");
                }
                SaveHistory();
                selectedGameId = entry.Descriptor.GameId;
                connectionGlow.Connected = false;
                connection.ForeColor = Theme.RedText;
                hadGameConnection = false;
                ResetGamePanel();
                RestoreHistory();
                gameHeader.Text = entry.Descriptor.DisplayName + "  /  " + entry.Descriptor.Implementation;
                try
                {
                    // `Activator.CreateInstance` needs a public parameterless constructor on
                    // `entry.Type` and builds a fresh connector on every selection. The catalog is
                    // loaded before the connector is handed to `core`.
                    IGameConnector connector = (IGameConnector)Activator.CreateInstance(entry.Type);
                    LoadCatalog(connector);
                    core.SelectConnector(connector, false);
                    // `playerRefresh` runs only while the web viewer is running.
                    if (webViewer.IsRunning)
                    {
                        playerRefresh.Start();
                    }
                    else
                    {
                        playerRefresh.Stop();
                    }
                    RenderParameters();
                    UpdateConnection(core.Connector.Connection);
                }
                catch (Exception error)
                {
                    // Any failure disables sending and records the base exception's message. The
                    // catalog-unavailable text appears only if no effects are loaded. Clearing the
                    // connector has its own try, so a second failure is logged instead of escaping
                    // the handler.
                    AddEvent("ERROR", "Cannot start connector: " + error.GetBaseException().Message);
                    sendEffect.Enabled = false;
                    connectionDetail.Text = "Could not start this connector: " + error.GetBaseException().Message;
                    if (allEffects.Count == 0)
                    {
                        selectionDescription.Text = "Failed to load " + entry.Descriptor.DisplayName + " effects.";
                        effectCount.Text = "Catalog unavailable";
                    }
                    try
                    {
                        core.SelectConnector(null);
                    }
                    catch (Exception connectorError)
                    {
                        AddEvent("ERROR", connectorError.Message);
                    }
                }
            };
            // This second subscription runs after the one above. It refreshes the game card and
            // the buddy for every selection change, including one the first handler ignored
            // because it held no `ConnectorEntry`, or one whose connector failed.
            games.SelectedIndexChanged += delegate {
                RefreshGameCard();
                RefreshRalmevel();
            };
            // Three Shown handlers run in subscription order. The first hands the startup work
            // (profile sync, TikTok status, connector discovery) to `BeginDesktopStartup`. The
            // second jumps to the settings page when no streamer credentials exist. The third
            // minimises the window when that preference is set.
            Shown += delegate {
                BeginDesktopStartup(() =>
                {
                    if (webViewer.ProfileSync != null)
                    {
                        webViewer.ProfileSync.Start();
                    }
                    StartTikTokStatus();
                    DiscoverConnectors();
                });
            };
            Shown += delegate {
                if (!webViewer.HasStreamerCredentials)
                {
                    // `BeginInvoke` posts the page switch to run after the current Shown
                    // processing, not inside it.
                    BeginInvoke(new Action(() => ShowPage("settings")));
                }
            };
            // On each tick: resync the session, and refresh player targets and effect availability
            // only while `core`'s connection is enabled. Then recolour the status and stop the
            // timer once no session is requested, `webViewer` is not running and the connection is
            // off.
            playerRefresh.Tick += delegate {
                SyncSessionConnection();
                if (core.ConnectionEnabled)
                {
                    RefreshPlayerTargets();
                    RefreshEffectAvailability();
                }
                UpdateWebStatusTone();
                if (!sessionRequested && !webViewer.IsRunning && !core.ConnectionEnabled)
                {
                    playerRefresh.Stop();
                }
            };
            Shown += (object sender, EventArgs e) =>
            {
                var preferences = LoadDesktopPreferences();
                // The key is checked first because the dictionary indexer throws on a missing key.
                // Starting minimised also needs streamer credentials, so a run without them stays
                // visible for the settings page opened by the previous handler.
                if (webViewer.HasStreamerCredentials && preferences.ContainsKey("startMinimized") && preferences["startMinimized"])
                {
                    WindowState = FormWindowState.Minimized;
                }
            };
            // `closing` is set first, so the `OnlineAccessChanged` callback ignores events raised
            // during shutdown. The session stops before the services are disposed. `core` is
            // disposed last, after `desktopAccess` and `webViewer`, which were both built from it.
            FormClosing += delegate {
                closing = true;
                StopSessionWithMessage("Viewer Link is closing.");
                desktopAccess.Dispose();
                StopTikTokStatus();
                webViewer.Dispose();
                playerRefresh.Stop();
                playerRefresh.Dispose();
                core.Dispose();
            };
            // The timer is one-shot. The first tick stops it and clears the flash, and the buddy
            // is redrawn unless the form is already disposed.
            ralmevelFlashTimer.Tick += delegate
            {
                ralmevelFlashTimer.Stop();
                ralmevelFlash = null;
                if (!IsDisposed)
                {
                    RefreshRalmevel();
                }
            };
            // After the form has closed, the flash timer is disposed and
            // `FinishDesktopAccountClose` runs. These are separate from the `FormClosing` teardown
            // above.
            FormClosed += (s, e) => ralmevelFlashTimer.Dispose();
            FormClosed += (s, e) => FinishDesktopAccountClose();
            // Themes `mainLayout` and `deck`, then refreshes the status tone, the last request,
            // the game card and the buddy once. They show their initial state before any game is
            // selected or any event arrives.
            ApplyDarkTheme(mainLayout);
            ApplyDarkTheme(deck);
            UpdateWebStatusTone();
            SyncLastRequest();
            RefreshGameCard();
            RefreshRalmevel();
        }
    }
}
