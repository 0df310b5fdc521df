/*
 * Builds and shows the window's Logs page and keeps per-profile overlay drafts so that switching
 * between overlay profiles can bring back unfinished edits. OpenLogsPage either brings an open
 * page forward, re-attaches a parked page whose controls are still alive, or builds the page from
 * scratch, wiring its controls so that filter and mode changes call RefreshLogsPage and selection
 * changes call ShowLogDetails. CacheOverlayDraft writes the current overlay fields into
 * overlayDrafts under the current profile, and SwitchOverlayProfile reads that entry back only
 * when the live overlay context still matches it. The static and instance section helpers turn
 * overlay section keys into display text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Snapshot of one profile's overlay editing state; CacheOverlayDraft clones Design but
        /// stores the same Mappings list object as the live field.
        /// </summary>
        sealed class OverlayDraftState {
            public Dictionary<string, object> Design;
            public string Context, Url, Section;
            public int Revision;
            public bool Dirty, Loaded;
            public List<Dictionary<string, object>> Mappings;
        }

        /// <summary>
        /// The unseen error count and the nav badge are cleared first, so every path through this
        /// method counts as acknowledging errors.
        /// </summary>
        void OpenLogsPage() {
            unseenLogErrors = 0;
            if (logsNav != null) logsNav.Badge = 0;
            if (logsPage != null) { logsPage.BringToFront(); RefreshLogsPage(); SyncNav(); return; }
            // A parked page is reused only if both the panel and its LogView are undisposed;
            // otherwise the method falls through and builds a new page.
            if (parkedLogs != null && !parkedLogs.IsDisposed && parkedLogView != null && !parkedLogView.IsDisposed) {
                logsPage = parkedLogs; logView = parkedLogView;
                // Parked fields are cleared so the same panel is never both parked and live.
                parkedLogs = null; parkedLogView = null;
                logsPage.Visible = true; logsPage.BringToFront();
                RefreshLogsPage();
                // Scrolls to the end when auto-scroll is on or when the toggle has not been
                // created yet.
                if (logFollow == null || logFollow.Checked) logView.ScrollToEnd();
                SyncNav(); return;
            }

            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, AccessibleName = "Logs page" };
            RalmevelUi.Buffered(page);
            Theme.Lock(page);
            TrackLabel title = new TrackLabel(RalmevelFace.DisplaySemi, 30, RalmevelUi.Cream, 0) { Text = "Logs" };
            logSubtitle = new TrackLabel(RalmevelFace.BodySemi, 14, RalmevelUi.Muted, 0);
            logStatus = new TrackLabel(RalmevelFace.BodyBold, 13, RalmevelUi.Green, 0) { AlignRight = true, AccessibleName = "Logs status" };
            RalmevelButton copyAll = new RalmevelButton("Copy all", RalmevelButton.Kind.Primary, null) { TextPx = 14, Tracking = 0, Surface = RalmevelUi.Ink, AccessibleName = "Copy all log lines" };
            RalmevelButton export = new RalmevelButton("Export…", RalmevelButton.Kind.Ghost, null) { TextPx = 14, Tracking = 0, Surface = RalmevelUi.Ink, AccessibleName = "Export log to a file" };
            RalmevelButton folder = new RalmevelButton("Open log folder", RalmevelButton.Kind.Ghost, "folder") { TextPx = 14, Tracking = 0, Surface = RalmevelUi.Ink };
            // Each header button gets a fixed height of 48 and its preferred width plus 4; the
            // page layout later places them using these widths.
            foreach (RalmevelButton b in new[]{copyAll, export, folder}) { b.Height = 48; b.Width = b.GetPreferredSize(Size.Empty).Width + 4; }

            logModes = new ChipBar { Segmented = true, AccessibleName = "Log view" };
            // Index 0 is the filtered line list with the detail card; indexes 1 and 2 show raw
            // text in logRaw instead.
            logModes.SetLabels("Log", "Last command", "Last response");
            logSearch = new TextBox { AccessibleName = "Search log" };
            RalmevelField searchField = new RalmevelField(logSearch, "search");
            RalmevelUi.Cue(logSearch, "Search the log");
            logLevels = new ChipBar { AccessibleName = "Log level filter" };
            // Every level chip starts with a zero count in its label.
            logLevels.SetLabels("All 0", "Info 0", "Warn 0", "Error 0");
            logFollow = new ToggleSwitch("Auto-scroll");

            // Log lines on one side, the selected line on the other. The
            // raw views share the left side so switching modes keeps the
            // layout still.
            logListCard = new RoundCard();
            logView = new LogView();
            logRaw = new TextBox { ReadOnly = true, Multiline = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                BorderStyle = BorderStyle.None, BackColor = RalmevelUi.Card, ForeColor = RalmevelUi.Body, Font = LogView.Mono, Visible = false, AccessibleName = "Last command or response" };
            Theme.Lock(logRaw); RalmevelUi.DarkScrollbars(logRaw);
            logListCard.Controls.AddRange(new Control[] { logView, logRaw });
            logListCard.Arrange += delegate {
                if (logView == null || logRaw == null) return;
                // The line list sits 2 px in from the sides and 8 px from top and bottom, while
                // the raw box uses 18 and 16 px insets. For a 600 by 400 card, logView gets (2, 8,
                // 596, 384) and logRaw gets (18, 16, 564, 368).
                Rectangle inner = new Rectangle(2, 8, Math.Max(10, logListCard.Width - 4), Math.Max(10, logListCard.Height - 16));
                logView.Bounds = inner; logRaw.SetBounds(18, 16, Math.Max(10, logListCard.Width - 36), Math.Max(10, logListCard.Height - 32));
            };
            logDetailCard = new RoundCard { Heading = "Line details" };
            logDetailMeta = new TrackLabel(RalmevelFace.BodyBold, 13, RalmevelUi.Soft, 0);
            logDetailText = new TextBox { ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, BackColor = RalmevelUi.Card, ForeColor = RalmevelUi.Body, Font = LogView.Mono, AccessibleName = "Selected log line" };
            Theme.Lock(logDetailText); RalmevelUi.DarkScrollbars(logDetailText);
            logCopyLine = new RalmevelButton("Copy line", RalmevelButton.Kind.Ghost, null) { TextPx = 14, Tracking = 0, Height = 48, Enabled = false, AccessibleName = "Copy selected log line" };
            logDetailCard.Controls.AddRange(new Control[] { logDetailMeta, logDetailText, logCopyLine });
            logDetailCard.Arrange += delegate {
                // The copy button is pinned 18 px above the bottom, and the text box fills the
                // space from y=84 down to 12 px above the button. For a card 500 px high, the
                // button is at y=434 and the text height is 500-84-18-48-12 = 338.
                int dw = Math.Max(20, logDetailCard.Width - 36);
                int dh = logDetailCard.Height;
                logDetailMeta.SetBounds(18, 52, dw, 20);
                logCopyLine.SetBounds(18, dh - 18 - 48, dw, 48);
                logDetailText.SetBounds(18, 84, dw, Math.Max(10, dh - 84 - 18 - 48 - 12));
            };
            page.Controls.AddRange(new Control[] { title, logSubtitle, logStatus, copyAll, export, folder, logModes, searchField, logLevels, logFollow, logListCard, logDetailCard });

            // Tab order starts at the header buttons; the title, subtitle and status labels get no
            // index.
            int tab = 0; foreach (Control c in new Control[] { copyAll, export, folder, logModes, searchField, logLevels, logFollow, logListCard, logDetailCard }) c.TabIndex = tab++;
            page.Layout += delegate {
                int contentLeft = 32, contentRight = page.Width - 32, wide = Math.Max(200, contentRight - contentLeft);
                int x = contentRight;
                // Buttons are placed right to left from contentRight with 10 px gaps, leaving x 10
                // px left of the leftmost button, which then bounds the title and subtitle widths.
                foreach (RalmevelButton b in new[]{copyAll, export, folder}) { x -= b.Width; b.SetBounds(x, 26, b.Width, 48); x -= 10; }
                title.SetBounds(contentLeft, 22, Math.Max(10, x - contentLeft), 44);
                logSubtitle.SetBounds(contentLeft, 68, Math.Max(10, x - contentLeft - 8), 20);
                logStatus.SetBounds(contentLeft, 92, wide, 18);
                int modeRowTop = 120;
                logModes.SetBounds(contentLeft, modeRowTop, logModes.PreferredWidth, 40);
                int searchLeft = logModes.Right + 12, levelsWidth = logLevels.PreferredWidth, followWidth = logFollow.PreferredWidth;
                // The search, level and auto-scroll controls share the mode row only if search can
                // still get at least 220 px. Otherwise levels and auto-scroll drop to a second row
                // 52 px lower, and search takes the rest of the first row with at least 160 px.
                // For example, with searchLeft=300, levelsWidth=400, followWidth=150 and
                // contentRight=1200: 300+220+12+400+16+150 = 1098, which fits, so
                // searchWidth = min(320, 1200-300-12-400-16-150) = 320.
                bool same = searchLeft + 220 + 12 + levelsWidth + 16 + followWidth <= contentRight;
                int searchWidth = same ? Math.Min(320, contentRight - searchLeft - 12 - levelsWidth - 16 - followWidth) : Math.Max(160, contentRight - searchLeft);
                searchField.SetBounds(searchLeft, modeRowTop, searchWidth, 40);
                // On a shared row, the 36 px level and auto-scroll controls are moved down 2 px to
                // center them in the 40 px mode row.
                int levelsTop = same ? modeRowTop + 2 : modeRowTop + 52;
                int levelsLeft = same ? searchField.Right + 12 : contentLeft;
                logLevels.SetBounds(levelsLeft, levelsTop, levelsWidth, 36);
                logFollow.SetBounds(contentRight - followWidth, levelsTop, followWidth, 36);
                // Cards start 16 px below whichever row ends lower, and cardsHeight keeps at least
                // 80 px above a 26 px bottom margin.
                int cardsTop = (same ? modeRowTop + 40 : levelsTop + 36) + 16;
                int cardsHeight = Math.Max(80, page.Height - 26 - cardsTop);
                // The 360 px detail card appears only in Log mode; the list then loses its width
                // plus a 16 px gap but keeps at least 100 px.
                bool showDetail = logModes.SelectedIndex == 0;
                int detailW = showDetail ? 360 : 0;
                logDetailCard.Visible = showDetail;
                logListCard.SetBounds(contentLeft, cardsTop, Math.Max(100, wide - (showDetail ? detailW + 16 : 0)), cardsHeight);
                if (showDetail) logDetailCard.SetBounds(contentRight - detailW, cardsTop, detailW, cardsHeight);
            };

            copyAll.Click += delegate { CopyAllLogs(); };
            export.Click += delegate { ExportLogs(); };
            folder.Click += delegate { OpenLogFolder(); };
            logCopyLine.Click += delegate { CopySelectedLogLine(); };
            logView.CopyRequested += delegate { CopySelectedLogLine(); };
            logView.SelectionChanged += delegate { ShowLogDetails(); };
            logSearch.TextChanged += delegate { RefreshLogsPage(); };
            logLevels.SelectionChanged += delegate { RefreshLogsPage(); };
            // Turning auto-scroll on also jumps to the end right away, not only for lines that
            // arrive later.
            logFollow.CheckedChanged += delegate { logView.Follow = logFollow.Checked; if (logFollow.Checked) logView.ScrollToEnd(); };
            logModes.SelectionChanged += delegate {
                bool rawMode = logModes.SelectedIndex != 0;
                logView.Visible = !rawMode; logRaw.Visible = rawMode;
                // Level filter, auto-scroll and search are disabled in raw modes because they act
                // only on the line list.
                logLevels.Enabled = logFollow.Enabled = !rawMode; logSearch.Enabled = !rawMode;
                // PerformLayout is needed because detail card visibility and the list width depend
                // on the selected mode.
                RefreshLogsPage(); page.PerformLayout();
            };
            // Raw views track the command and response boxes, but refresh only while this page is
            // open and a raw mode is selected.
            EventHandler rawChanged = delegate { if (logsPage != null && logModes.SelectedIndex != 0) RefreshLogsPage(); };
            command.TextChanged += rawChanged; response.TextChanged += rawChanged;
            // The handlers are removed when the page is disposed, so the command and response
            // boxes do not keep calling into a disposed page.
            page.Disposed += delegate { command.TextChanged -= rawChanged; response.TextChanged -= rawChanged; };

            // logsPage is set before RefreshLogsPage runs, and also before rawChanged can see it
            // as open.
            logsPage = page;
            Controls.Add(page); page.BringToFront(); RefreshLogsPage(); logView.ScrollToEnd(); SyncNav();
        }

        void CacheOverlayDraft() {
            // Any earlier entry for the same profile is replaced. The cloned design leaves the
            // cached snapshot untouched by later edits, but mapping changes go into the shared
            // list.
            overlayDrafts[overlayProfile] = new OverlayDraftState {
                Design = OverlayDesign.Clone(overlayDraft), Context = overlayContext, Url = overlayUrl, Section = overlaySection,
                Revision = overlayRevision, Dirty = overlayDirty, Loaded = overlayLoaded, Mappings = overlayMappings
            };
        }

        // Two overlay designs share the same form, so only one of
        // them is ever shown and the other one's draft comes back
        // as the person left it while the overlay context is unchanged.
        void SwitchOverlayProfile(string profile) {
            // Calls are ignored while the overlay is busy or when the profile is already active.
            if (overlayBusy || profile == overlayProfile) return;
            BeginPagePresentation();
            SuspendLayout();
            try {
                CloseOverlayPage();
                overlayProfile = profile;

                string liveContext = null;
                // Any exception from reading the live context leaves it null, which forces fresh
                // defaults.
                try { liveContext = webViewer.OverlayContext; } catch { }
                OverlayDraftState kept;
                // A cached draft is restored only when the live context is non-null and equal to
                // the cached one. Its design is cloned again, so edits after the restore do not
                // change the cache.
                if (overlayDrafts.TryGetValue(profile, out kept) && kept.Context == liveContext && liveContext != null) {
                    overlayDraft = OverlayDesign.Clone(kept.Design);
                    overlayContext = kept.Context; overlayUrl = kept.Url;
                    overlaySection = kept.Section; overlayRevision = kept.Revision;
                    overlayDirty = kept.Dirty; overlayLoaded = kept.Loaded;
                    overlayMappings = kept.Mappings;
                } else {
                    // Without a usable draft the profile starts from its defaults on the Layout
                    // section, with revision 0, clean, unloaded and with no mappings.
                    overlayDraft = OverlayDesign.Defaults(profile); overlayContext = null; overlayUrl = null;
                    overlaySection = "Layout"; overlayRevision = 0; overlayDirty = false; overlayLoaded = false;
                    overlayMappings = new List<Dictionary<string, object>>();
                }
                OpenOverlayPage();
            } finally {
                // ResumeLayout is skipped on a disposed form, and the inner finally still calls
                // EndPagePresentation if resuming throws.
                try { if (!IsDisposed) ResumeLayout(true); } finally { EndPagePresentation(); }
            }
        }

        /// <summary>
        /// Label and heading differ only for the gift board key, which gives "Gifts" here and "Gift
        /// board" in the heading; unknown keys pass through unchanged.
        /// </summary>
        static string OverlaySectionLabel(string key) {
            if (key == "Appearance") return "Look";
            if (key == "TikTok gift board") return "Gifts";
            return key;
        }

        static string OverlaySectionHeading(string key) {
            if (key == "Appearance") return "Look";
            if (key == "TikTok gift board") return "Gift board";
            return key;
        }

        /// <summary>
        /// Layout and Alerts get text specific to the tiktok profile. Any key not matched here, not
        /// only a progress section, gets the progress bar text.
        /// </summary>
        string OverlaySectionDetail(string key) {
            if (key == "Layout") return overlayProfile == "tiktok"
                ? "Pick a layout, then drag any group in the phone preview."
                : "Pick a layout, then drag any group in the preview.";
            if (key == "Appearance") return "Colors, size, corners and see-through cards.";
            if (key == "Alerts") return overlayProfile == "tiktok"
                ? "How long alerts stay and how gifts look."
                : "How long effect alerts stay on screen.";
            if (key == "TikTok gift board") return "Shows which gift triggers which effect.";
            return "Like, gift and follow progress bars.";
        }
    }
}
