/*
 * Builds, shows, hides and tears down the stream overlay editor page inside the main window, and
 * keeps its buttons, tabs and status pill in step with the overlay state. The page is built once
 * on first open and reused after that. Hiding it parks it, and closing it caches the draft and
 * then disposes it. The editor state lives in window fields such as overlayDraft, overlayDirty,
 * overlayLoaded, overlayBusy, overlayContext and overlayGeneration. Those fields are read and
 * changed here and by RunOverlayAction, which does the "setup", "settings", "test" and
 * "editor-session" actions. Control updates run through the overlayBind and overlayLive action
 * lists, and a binding flag stops programmatic updates from counting as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Shows the overlay editor. A parked page is reused as is, and a page is built only when
        /// none exists yet.
        /// </summary>
        private void OpenOverlayPage()
        {
            // Reuse path: un-park the page and restart the canvas preview, then re-check whether
            // the loaded overlay still matches the current account and inputs.
            if (overlayPage != null)
            {
                overlayParked = false;
                overlayPage.Show();
                overlayCanvas.SetPreviewActive(true);
                overlayPage.BringToFront();
                SyncNav();
                RefreshOverlayOnShow();
                return;
            }
            // The profile is read once at build time. It sets the canvas orientation, whether the
            // gift-page controls show, and which editor sections are offered.
            bool tiktok = overlayProfile == "tiktok";

            Panel page = new Panel
            {
                Visible = false,
                Dock = DockStyle.Fill,
                BackColor = RalmevelUi.Ink,
                Padding = new Padding(24, 18, 24, 10),
                AccessibleName = "Stream overlay page"
            };
            // The field is set before any child is built, because UpdateOverlayActions returns
            // early while overlayPage is null.
            overlayPage = page;
            Controls.Add(page);
            // Copying the dot-grid bounds gives the page its final size before the first layout
            // pass, so the docked children don't lay out twice.
            DotGridLayout dotGrid = Controls.OfType<DotGridLayout>().FirstOrDefault();
            if (dotGrid != null) page.Bounds = dotGrid.Bounds;
            page.SuspendLayout();

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = RalmevelUi.Ink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty
            };
            RalmevelUi.Buffered(root);
            page.Controls.Add(root);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Root rows from top to bottom: a 74 px header, a 72 px toolbar, the content area that
            // takes the rest, and a 38 px status line.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

            overlayHeader = new PageHeader(
                "Stream overlays",
                "Design what viewers see on stream. Each overlay keeps its own settings and OBS link.")
            { Dock = DockStyle.Fill };
            root.Controls.Add(overlayHeader, 0, 0);

            TableLayoutPanel toolbar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                BackColor = RalmevelUi.Ink
            };
            // The left column is a fixed 478 px for the two profile tabs, and the action buttons
            // fill what remains.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 478));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel profileTabs = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 0),
                BackColor = RalmevelUi.Ink,
                AccessibleName = "Overlay profiles",
                AccessibleRole = AccessibleRole.PageTabList
            };
            overlayStandardTab = OverlayTab(profileTabs, "Regular stream", "1920 × 1080 landscape", false, "standard");
            overlayTikTokTab = OverlayTab(profileTabs, "TikTok mobile", "1080 × 1920 portrait", true, "tiktok");
            toolbar.Controls.Add(profileTabs, 0, 0);
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = Padding.Empty,
                Padding = new Padding(0, 12, 0, 0),
                BackColor = RalmevelUi.Ink,
                AccessibleName = "Overlay actions"
            };
            // Save sends a clone of the draft, so later edits to overlayDraft cannot change the
            // payload while the request is in flight. The revision goes with it.
            overlaySave = OverlayButton(actions, "Save overlay",
                RalmevelButton.Kind.Primary, "check", delegate
                {
                    RunOverlayAction("settings", new Dictionary<string, object>
                    {
                        { "settings", OverlayDesign.Clone(overlayDraft) },
                        { "revision", overlayRevision }
                    });
                });
            overlayCopy = OverlayButton(actions, "Copy OBS link", RalmevelButton.Kind.Ghost, "link", delegate
            {
                // The link is only copied while the loaded overlay still belongs to the current
                // account. Otherwise OverlayOwnerCurrent clears the URL and shows an error
                // instead.
                if (!OverlayOwnerCurrent()) return;
                // Clipboard.SetText can throw when another process holds the clipboard. That
                // failure is turned into a retry message instead of escaping the click handler.
                try
                {
                    Clipboard.SetText(overlayUrl);
                    OverlayFeedback("Copied. In OBS, add a Browser Source and paste this link.", false);
                }
                catch
                {
                    OverlayFeedback("Clipboard unavailable. Try copying the link again.", true);
                }
            });
            overlaySend = OverlayButton(actions, "Send test alert", RalmevelButton.Kind.Ghost, "play",
                delegate { RunOverlayAction("test", null); });
            toolbar.Controls.Add(actions, 1, 0);
            root.Controls.Add(toolbar, 0, 1);

            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 4, 0, 0),
                BackColor = RalmevelUi.Ink
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The preview takes all the width except a fixed 344 px column for the settings panel.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 344));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            OverlayCard previewCard = new OverlayCard
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 16, 0),
                Padding = new Padding(16, 10, 16, 8)
            };
            TableLayoutPanel preview = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                BackColor = RalmevelUi.Card
            };
            preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            TableLayoutPanel previewHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                BackColor = RalmevelUi.Card
            };
            previewHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The page-control column is 300 px wide for the TikTok profile and 0 px otherwise, so
            // the standard profile's label row uses the full width.
            previewHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, tiktok ? 300 : 0));
            previewHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            FlowLayoutPanel previewLabel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 6, 0, 0),
                BackColor = RalmevelUi.Card
            };
            OverlayChip previewChip = new OverlayChip("Example preview");
            previewChip.Margin = new Padding(0, 0, 10, 0);
            previewLabel.Controls.Add(previewChip);
            Label previewNotice = PageKit.Text("Nothing here is sent to your game.", RalmevelUi.Muted, 12.5f);
            previewNotice.Size = new Size(260, 28);
            previewNotice.TextAlign = ContentAlignment.MiddleLeft;
            previewLabel.Controls.Add(previewNotice);
            previewHeader.Controls.Add(previewLabel, 0, 0);
            // The panel flows right to left. Adding autoPages, next, label and previous in that
            // order shows them from left to right as previous, "Page x of y", next, Auto pages.
            FlowLayoutPanel pageControls = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = Padding.Empty,
                Padding = new Padding(0, 4, 0, 0),
                BackColor = RalmevelUi.Card,
                Visible = tiktok
            };
            OverlaySwitch autoPages = new OverlaySwitch
            {
                Text = "Auto pages",
                Checked = true,
                Size = new Size(112, 32),
                Margin = new Padding(10, 2, 0, 0),
                AccessibleName = "Auto-cycle gift preview"
            };
            overlayPageLabel = PageKit.Text("Page 1 of 1", RalmevelUi.Soft, 12.5f);
            overlayPageLabel.TextAlign = ContentAlignment.MiddleCenter;
            overlayPageLabel.Size = new Size(92, 36);
            overlayPageLabel.AccessibleName = "Gift board preview page";
            RalmevelButton previousPage = OverlayStepButton(false);
            RalmevelButton nextPage = OverlayStepButton(true);
            pageControls.Controls.Add(autoPages);
            pageControls.Controls.Add(nextPage);
            pageControls.Controls.Add(overlayPageLabel);
            pageControls.Controls.Add(previousPage);
            previewHeader.Controls.Add(pageControls, 1, 0);
            preview.Controls.Add(previewHeader, 0, 0);
            overlayCanvas = new OverlayCanvas
            {
                Dock = DockStyle.Fill,
                AccessibleName = "Draggable overlay example preview",
                Design = overlayDraft,
                Portrait = tiktok,
                BackColor = RalmevelUi.Card,
                Margin = new Padding(0, 4, 0, 4)
            };
            // Dragging a group on the canvas counts as an edit. The controls are then re-bound so
            // the position fields show the new coordinates.
            overlayCanvas.Moved += delegate
            {
                MarkOverlayDirty();
                BindOverlayControls();
            };
            overlayCanvas.PageChanged += delegate { UpdateOverlayPageLabel(); };
            autoPages.CheckedChanged += delegate
            {
                // The null check covers a toggle that arrives after CloseOverlayPage has cleared
                // overlayCanvas.
                if (overlayCanvas != null) overlayCanvas.AutoCycle = autoPages.Checked;
            };
            preview.Controls.Add(overlayCanvas, 0, 1);
            Label helper = PageKit.Text(
                tiktok
                    ? "Drag any group to move it. OBS Browser Source: 1080 × 1920, transparent background."
                    : "Drag any group to move it. OBS Browser Source: 1920 × 1080, transparent background.",
                RalmevelUi.Muted,
                12.5f);
            helper.Dock = DockStyle.Fill;
            helper.TextAlign = ContentAlignment.MiddleLeft;
            helper.AccessibleName = "Overlay canvas size";
            preview.Controls.Add(helper, 0, 2);
            previewCard.Controls.Add(preview);
            content.Controls.Add(previewCard, 0, 0);

            OverlayCard panel = new OverlayCard
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(16, 14, 6, 10)
            };
            TableLayoutPanel rightPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = RalmevelUi.Card,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty
            };
            rightPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            OverlaySegmentBar sectionBar = new OverlaySegmentBar
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 10, 0),
                AccessibleName = "Overlay editor sections",
                AccessibleRole = AccessibleRole.PageTabList
            };
            // The TikTok profile offers five sections and the standard profile offers three.
            string[] sections = tiktok
                ? new[] { "Layout", "Appearance", "Alerts", "TikTok gift board", "Goals" }
                : new[] { "Layout", "Appearance", "Alerts" };
            // A remembered section that this profile doesn't offer, such as "TikTok gift board"
            // after switching to standard, falls back to "Layout".
            if (Array.IndexOf(sections, overlaySection) < 0) overlaySection = "Layout";
            overlaySectionTitle = new OverlayTitle { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 10, 0) };
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = RalmevelUi.Card, Margin = Padding.Empty };
            RalmevelUi.DarkScrollbars(scroll);
            Action<string> buildSection = null;
            // Rebuilds the scroll area for one section. The registries are cleared first, so
            // actions and controls from the previous section don't outlive their disposed
            // controls.
            buildSection = delegate(string key)
            {
                overlaySection = key;
                overlayBind.Clear();
                overlayLive.Clear();
                overlaySettingsControls.Clear();
                overlayResetButtons.Clear();
                overlayPresetTiles.Clear();
                foreach (OverlaySegment tab in overlaySectionTabs) tab.Selected = tab.Key == key;
                overlaySectionTitle.Set(OverlaySectionHeading(key), OverlaySectionDetail(key));
                scroll.SuspendLayout();
                // The controls are copied to an array before removing, because removing from
                // scroll.Controls while enumerating it would change the collection mid-loop. Each
                // one is disposed so its handles are released.
                foreach (Control old in scroll.Controls.Cast<Control>().ToArray())
                {
                    scroll.Controls.Remove(old);
                    old.Dispose();
                }
                FlowLayoutPanel stack = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    BackColor = RalmevelUi.Card,
                    Padding = new Padding(0, 0, 8, 18)
                };
                scroll.Controls.Add(stack);
                // BuildOverlayControls fills the new stack. Binding and action state are then
                // applied to whatever it created.
                BuildOverlayControls(stack);
                scroll.ResumeLayout(true);
                // A new section always opens scrolled to the top.
                scroll.AutoScrollPosition = Point.Empty;
                BindOverlayControls();
                UpdateOverlayActions();
            };
            overlaySectionTabs.Clear();
            foreach (string section in sections)
            {
                // Each click handler captures its own copy of the section key.
                string capturedSection = section;
                OverlaySegment tab = new OverlaySegment(OverlaySectionLabel(section), section)
                {
                    AccessibleName = "Overlay section " + OverlaySectionHeading(section)
                };
                // Clicking the section that is already shown does nothing, so the controls are not
                // rebuilt and their state is not reset.
                tab.Click += delegate { if (overlaySection != capturedSection) buildSection(capturedSection); };
                sectionBar.Controls.Add(tab);
                overlaySectionTabs.Add(tab);
            }
            rightPanel.Controls.Add(sectionBar, 0, 0);
            rightPanel.Controls.Add(overlaySectionTitle, 0, 1);
            rightPanel.Controls.Add(scroll, 0, 2);
            FlowLayoutPanel resetRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = new Padding(0, 10, 0, 0),
                BackColor = RalmevelUi.Card
            };
            overlayBrowser = OverlayButton(resetRow, "Open browser editor", RalmevelButton.Kind.Ghost, "external",
                delegate { RunOverlayAction("editor-session", null); });
            overlayReload = OverlayButton(resetRow, "Reload saved", RalmevelButton.Kind.Ghost, null, delegate
            {
                // The confirmation only appears when there are unsaved edits. Answering anything
                // but Yes keeps the draft.
                if (overlayDirty && MessageBox.Show(this, "Replace this unsaved draft with your saved overlay?",
                    "Reload overlay", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                LoadOverlaySettings();
            });
            // Both buttons are shrunk to 12.5 px text and then resized to fit, so they fit side by
            // side in the 48 px bottom row.
            overlayBrowser.TextPx = overlayReload.TextPx = 12.5f;
            overlayBrowser.Size = overlayBrowser.GetPreferredSize(Size.Empty);
            overlayReload.Size = overlayReload.GetPreferredSize(Size.Empty);
            overlayBrowser.Margin = new Padding(0, 0, 8, 0);
            overlayReload.Margin = Padding.Empty;
            rightPanel.Controls.Add(resetRow, 0, 3);
            panel.Controls.Add(rightPanel);
            content.Controls.Add(panel, 1, 0);
            root.Controls.Add(content, 0, 2);

            overlayStatus = PageKit.Text("Loading your saved overlay…", RalmevelUi.Muted, 13f);
            overlayStatus.Dock = DockStyle.Fill;
            overlayStatus.BackColor = RalmevelUi.Ink;
            overlayStatus.Padding = new Padding(2, 10, 0, 0);
            overlayStatus.AccessibleName = "Overlay save status";
            root.Controls.Add(overlayStatus, 0, 3);

            // Order matters here. The section controls have to exist before binding.
            // RefreshOverlayOnShow may then reset the draft and start a load. The page label is
            // set last, from the canvas.
            buildSection(overlaySection);
            overlayCanvas.SetMappings(overlayMappings);
            BindOverlayControls();
            RefreshOverlayOnShow();
            UpdateOverlayPageLabel();

            // Layout is resumed only once the whole tree is built, and the page becomes visible
            // after that, so it never shows half-built.
            page.ResumeLayout(true);
            page.PerformLayout();
            page.Visible = true;
            page.BringToFront();
            SyncNav();
        }

        /// <summary>
        /// Hides the page without disposing it and stops the canvas preview. Calling it twice, or
        /// with no page, does nothing.
        /// </summary>
        private void ParkOverlayPage()
        {
            if (overlayPage == null || overlayParked) return;
            overlayParked = true;
            overlayCanvas.SetPreviewActive(false);
            overlayPage.Hide();
        }

        /// <summary>
        /// Builds a key from every input the saved overlay depends on: profile, selected game,
        /// viewer settings revision and the TikTok rules as JSON. RefreshOverlayOnShow compares it
        /// with overlayInputs to spot a change since the last check.
        /// </summary>
        private string OverlayInputStamp()
        {
            return
                overlayProfile + "|" + selectedGameId + "|" + webViewer.Settings.Revision + "|" +
                new JavaScriptSerializer().Serialize(OverlayDesign.Value(currentTikTokStatus, "rules"));
        }

        /// <summary>
        /// Decides what to do when the page comes into view: keep a request that is in flight,
        /// reset and reload, keep an unsaved draft, or refresh stale data.
        /// </summary>
        private void RefreshOverlayOnShow()
        {
            string context = null;
            // A failure to read the context is treated as no context, which forces the reset path
            // below.
            try { context = webViewer.OverlayContext; } catch { }
            // When a request for this same context is already running, nothing is done, so a
            // second load does not start.
            if (overlayBusy && context != null && context == overlayRequestContext) return;
            // The state counts as settled only if a load finished for the context that is current
            // now. A null context is never settled.
            bool settled = overlayLoaded && context != null && overlayContext == context;
            if (!settled)
            {
                // The generation is bumped, the draft goes back to the profile defaults and the
                // mappings are emptied, so nothing from another account or context stays on screen
                // while the new load runs.
                overlayGeneration++;
                overlayBusy = false;
                overlayLoaded = false;
                overlayUrl = null;
                overlayContext = null;
                overlayDraft = OverlayDesign.Defaults(overlayProfile);
                overlayDirty = false;
                overlayMappings = new List<Dictionary<string, object>>();
                overlayCanvas.SetMappings(overlayMappings);
                BindOverlayControls();
                UpdateOverlayActions();
                LoadOverlaySettings();
            }
            else if (overlayDirty)
            {
                UpdateOverlayActions();
                OverlayFeedback("Your unsaved draft is still here. Save overlay to put it on stream.", false);
            }
            else if ((DateTime.UtcNow - overlayChecked).TotalSeconds >= 30 ||
                     overlayInputs != OverlayInputStamp()) LoadOverlaySettings();
            else UpdateOverlayActions();
        }

        /// <summary>
        /// Creates one profile tab, selected when it matches the current profile. Its click passes
        /// the tab's profile key to SwitchOverlayProfile.
        /// </summary>
        private OverlayProfileTab OverlayTab(
            FlowLayoutPanel parent, string title, string detail, bool portrait, string profile)
        {
            OverlayProfileTab tab = new OverlayProfileTab(title, detail, portrait)
            {
                Selected = overlayProfile == profile
            };
            tab.Click += delegate { SwitchOverlayProfile(profile); };
            parent.Controls.Add(tab);
            return tab;
        }

        private RalmevelButton OverlayStepButton(bool next)
        {
            RalmevelButton button = new RalmevelButton(next ? "›" : "‹", RalmevelButton.Kind.Ghost, null)
            {
                TextPx = 18f,
                Tracking = 0f,
                FaceHeight = 32,
                Size = new Size(36, 36),
                Margin = new Padding(0, 0, 0, 0),
                AccessibleName = next ? "Next gift page" : "Previous gift page"
            };
            // Steps the gift board preview by one page forward or back. The null check covers
            // clicks that arrive after the page was closed.
            button.Click += delegate { if (overlayCanvas != null) overlayCanvas.StepPage(next ? 1 : -1); };
            return button;
        }

        /// <summary>
        /// Creates an action button and adds it to the given row. The primary button gets a taller
        /// 40 px face and is resized to fit.
        /// </summary>
        private RalmevelButton OverlayButton(
            FlowLayoutPanel parent, string text, RalmevelButton.Kind kind, string icon, Action action)
        {
            RalmevelButton button = PageKit.Button(text, kind, icon);
            if (kind == RalmevelButton.Kind.Primary)
            {
                button.FaceHeight = 40;
                button.Size = button.GetPreferredSize(Size.Empty);
            }
            button.AccessibleName = text;
            // The 8 px gap goes on the side that faces the next button. That is the left side in a
            // right-to-left row and the right side otherwise.
            button.Margin = parent.FlowDirection == FlowDirection.RightToLeft
                ? new Padding(8, 0, 0, 0)
                : new Padding(0, 0, 8, 0);
            button.Click += delegate { action(); };
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Disposes the page and resets every reference to it, so the next OpenOverlayPage builds a
        /// new one.
        /// </summary>
        private void CloseOverlayPage()
        {
            Panel page = overlayPage;
            if (page == null) return;
            // The draft is cached before any field is cleared, while overlayDraft and the dirty
            // state still describe this page.
            CacheOverlayDraft();
            // Bumping the generation lets results that arrive after the close be told apart from
            // the new page's. The busy flag and request context are cleared so a reopen can start
            // a load.
            overlayGeneration++;
            overlayPage = null;
            overlayParked = false;
            overlayCanvas = null;
            overlayStatus = null;
            overlayHeader = null;
            overlayPageLabel = null;
            overlaySectionTitle = null;
            overlayBind.Clear();
            overlayLive.Clear();
            overlaySettingsControls.Clear();
            overlayResetButtons.Clear();
            overlaySectionTabs.Clear();
            overlayPresetTiles.Clear();
            overlayBusy = false;
            overlayRequestContext = null;
            Controls.Remove(page);
            page.Dispose();
        }

        /// <summary>
        /// Writes the status line in red for errors and muted for notes. It does nothing once the
        /// page is closed or its label is disposed.
        /// </summary>
        private void OverlayFeedback(string text, bool error)
        {
            if (overlayStatus == null || overlayStatus.IsDisposed) return;
            overlayStatus.Text = text;
            overlayStatus.ForeColor = error ? RalmevelUi.CoralText : RalmevelUi.Muted;
        }

        /// <summary>
        /// Returns true only if an overlay was loaded for the context that is current now. A
        /// mismatch, or a failure to read the context, drops the loaded state and URL so they can't
        /// be used with another account.
        /// </summary>
        private bool OverlayOwnerCurrent()
        {
            try
            {
                if (overlayLoaded && overlayContext == webViewer.OverlayContext) return true;
            }
            catch { }
            overlayLoaded = false;
            overlayUrl = null;
            OverlayFeedback("The streamer account changed. Reload the saved overlay before continuing.", true);
            UpdateOverlayActions();
            return false;
        }

        /// <summary>
        /// The current profile uses the live dirty flag. Any other profile uses its cached draft
        /// state, and a profile with no cached draft counts as clean.
        /// </summary>
        private bool OverlayProfileDirty(string profile)
        {
            OverlayDraftState state;
            return profile == overlayProfile
                ? overlayDirty
                : overlayDrafts.TryGetValue(profile, out state) && state.Dirty;
        }

        /// <summary>
        /// Applies the current state to every control. It returns early while no page exists,
        /// because the button fields belong to the page.
        /// </summary>
        private void UpdateOverlayActions()
        {
            if (overlayPage == null) return;
            // Editing needs a finished load and no request in flight. Save also needs unsaved
            // changes, and Copy needs a URL.
            bool editable = overlayLoaded && !overlayBusy;
            overlaySave.Enabled = editable && overlayDirty;
            overlayCopy.Enabled = editable && !string.IsNullOrEmpty(overlayUrl);
            overlayBrowser.Enabled = overlaySend.Enabled = editable;
            // Reload stays enabled when nothing is loaded, because it is the way to recover from a
            // failed or invalidated load.
            overlayReload.Enabled = !overlayBusy;
            overlayStandardTab.Enabled = overlayTikTokTab.Enabled = !overlayBusy;
            string testText = overlayDirty ? "Save & test overlay" : "Test overlay examples";
            // The test button is only resized when its label actually changes, so a call that
            // keeps the same label does not resize it.
            if (overlaySend.Text != testText)
            {
                overlaySend.Text = testText;
                overlaySend.AccessibleName = testText;
                overlaySend.Size = overlaySend.GetPreferredSize(Size.Empty);
            }
            overlayStandardTab.Draft = OverlayProfileDirty("standard");
            overlayTikTokTab.Draft = OverlayProfileDirty("tiktok");
            if (overlayCanvas != null) overlayCanvas.Enabled = !overlayBusy;
            foreach (Control control in overlaySettingsControls) control.Enabled = !overlayBusy;
            foreach (Control control in overlayResetButtons) control.Enabled = editable;
            // The preset tile that matches the draft's "preset" value is highlighted. A draft with
            // no preset matches a tile only if that tile's key is empty.
            string preset = OverlayDesign.Text(overlayDraft, "preset", "");
            foreach (OverlayPresetTile tile in overlayPresetTiles) tile.Selected = tile.Key == preset;
            if (overlayHeader != null)
            {
                // The pill shows the first of these that holds: busy, then not loaded, then
                // unsaved, then saved. A busy request with no text of its own shows "Working…".
                if (overlayBusy) overlayHeader.SetPill(
                    overlayBusyText ?? "Working…", RalmevelUi.InsetAlt, RalmevelUi.Soft);
                else if (!overlayLoaded) overlayHeader.SetPill(
                    "Not loaded", RalmevelUi.InsetAlt, RalmevelUi.Muted);
                else if (overlayDirty) overlayHeader.SetPill(
                    "Unsaved changes", RalmevelUi.YellowChip, RalmevelUi.Yellow);
                else overlayHeader.SetPill(
                    "All changes saved", RalmevelUi.DeepGreen, RalmevelUi.SelectText);
            }
        }

        /// <summary>
        /// PageIndex is zero-based, so it is shown plus one. Index 0 of 3 pages reads "Page 1 of
        /// 3".
        /// </summary>
        private void UpdateOverlayPageLabel()
        {
            if (overlayPageLabel == null || overlayCanvas == null || overlayPageLabel.IsDisposed) return;
            overlayPageLabel.Text = "Page " + (overlayCanvas.PageIndex + 1) + " of " +
                                    overlayCanvas.PageCount;
        }

        /// <summary>
        /// Runs every live-preview action registered for the current section, then syncs the page
        /// label, which may have changed with the design.
        /// </summary>
        private void RefreshOverlayLive()
        {
            foreach (Action action in overlayLive) action();
            UpdateOverlayPageLabel();
        }

        private void MarkOverlayDirty()
        {
            // Changes made while BindOverlayControls pushes values into the controls are ignored,
            // so loading or re-binding never marks the draft dirty.
            if (overlayBinding) return;
            // Any manual edit moves the draft off its named preset, so no preset tile stays
            // highlighted.
            overlayDraft["preset"] = "custom";
            overlayDirty = true;
            if (overlayCanvas != null)
            {
                overlayCanvas.Design = overlayDraft;
                overlayCanvas.Invalidate();
            }
            OverlayFeedback("Unsaved changes. Save overlay to update your OBS browser source.", false);
            RefreshOverlayLive();
            UpdateOverlayActions();
        }

        /// <summary>
        /// Pushes the draft into every bound control, then gives the canvas the current draft
        /// object and repaints it.
        /// </summary>
        private void BindOverlayControls()
        {
            overlayBinding = true;
            // The flag is cleared in finally, so an exception in one binder doesn't leave
            // MarkOverlayDirty switched off for good.
            try { foreach (Action action in overlayBind) action(); }
            finally { overlayBinding = false; }
            if (overlayCanvas != null)
            {
                overlayCanvas.Design = overlayDraft;
                overlayCanvas.Invalidate();
            }
            RefreshOverlayLive();
        }

        /// <summary>
        /// Loading is the "setup" overlay action with no payload.
        /// </summary>
        private void LoadOverlaySettings()
        {
            RunOverlayAction("setup", null);
        }
    }
}
