/*
 * Builds the session dashboard, lends the effect parameters panel to a modal dialog, and hides and
 * restores the effect manager page. BuildSessionDashboard styles and wires the amount row, the
 * owner-drawn live timer list, the redemption list and the effect selector's menu.
 * CloseEffectManager hides the manager page instead of destroying it, and records a snapshot of
 * the selected game, the effect list, the settings object and its revision. ReopenParkedManager
 * brings that page back only if the snapshot still matches the current state; otherwise it
 * disposes the page. At most one page is parked at a time, because parking always discards the
 * previous one first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        private void BuildSessionDashboard(RoundCard browser, TableLayoutPanel oldSettings, TabControl diagnostics,
            TabPage redemptionTab, Panel models)
        {
            // Moves the old settings layout onto the form and keeps it hidden, so it stays in the
            // control tree without being shown.
            oldSettings.Visible = false;
            oldSettings.Parent = this;
            oldSettings.Hide();

            localAmountRow.Dock = DockStyle.None;
            localAmountRow.WrapContents = false;
            localAmountRow.Visible = true;
            localAmountRow.BackColor = RalmevelUi.Card;
            localAmountRow.Margin = Padding.Empty;
            localAmountRow.Padding = Padding.Empty;
            Theme.Lock(localAmountRow);
            Label amountLabel = new Label { Text = "Amount", AutoSize = true, UseMnemonic = false,
                ForeColor = RalmevelUi.Muted, BackColor = RalmevelUi.Card,
                Font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13f), Margin = new Padding(0, 10, 8, 0) };
            localAmount.Width = 82; localAmount.Margin = new Padding(0, 7, 0, 0);
            localAmount.BackColor = RalmevelUi.Inset; localAmount.ForeColor = RalmevelUi.Cream; localAmount.BorderStyle = BorderStyle.FixedSingle;
            Theme.Lock(localAmount);
            PageKit.DarkArrows(localAmount);
            localAmount.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13f);
            localAmountRow.Controls.Add(amountLabel);
            localAmountRow.Controls.Add(localAmount);
            browser.Controls.Add(localAmountRow);
            // Copies the local amount into the editor registered under "amount". The syncingAmount
            // flag blocks the copy while a sync is running, so a value being synced in is not
            // written straight back.
            localAmount.ValueChanged += (s, e) =>
            {
                NumericUpDown editor;
                if (!syncingAmount && integerEditors.TryGetValue("amount", out editor))
                {
                    editor.Value = localAmount.Value;
                }
            };

            liveTimerList.BackColor = RalmevelUi.Card;
            liveTimerList.ForeColor = RalmevelUi.Cream;
            liveTimerList.BorderStyle = BorderStyle.None;
            liveTimerList.IntegralHeight = false;
            // Each row is painted by DrawLiveTimer at a fixed 79 px height; IntegralHeight is off
            // so the list can stop partway through a row.
            liveTimerList.DrawMode = DrawMode.OwnerDrawFixed;
            liveTimerList.ItemHeight = 79;
            liveTimerList.DrawItem += DrawLiveTimer;
            Theme.Lock(liveTimerList);
            RalmevelUi.DarkScrollbars(liveTimerList);
            // A resize can change how rows fit, so the rows are refitted before the list repaints.
            liveTimerList.Resize += (s, e) => { FitLiveTimerRows(); liveTimerList.Invalidate(); };
            liveTimerRefresh.Tick += (s, e) => RenderLiveTimers();
            liveTimerRefresh.Start();
            FormClosed += (s, e) => liveTimerRefresh.Dispose();
            // Renders once now so the list is filled before the refresh timer first ticks.
            RenderLiveTimers();

            // The list must be moved into the models panel before the tab is disposed. Disposing a
            // control also disposes its children, so the redemption list would be destroyed if it
            // were still inside the tab.
            diagnostics.TabPages.Remove(redemptionTab);
            models.Controls.Add(redemptions);
            redemptionTab.Dispose();
            redemptions.BackColor = Theme.Panel;
            redemptions.ForeColor = Theme.Ink;
            redemptions.BorderStyle = BorderStyle.None;
            redemptions.SmallImageList = viewerImages;
            // Columns 3 and 6 get zero width, which hides them; column 4 is relabelled "Platform".
            redemptions.Columns[0].Width = 76; redemptions.Columns[1].Width = 150; redemptions.Columns[2].Width = 200;
            redemptions.Columns[3].Width = 0; redemptions.Columns[4].Text = "Platform"; redemptions.Columns[4].Width = 90;
            redemptions.Columns[5].Width = 120; redemptions.Columns[6].Width = 0;
            Theme.DarkList(redemptions, 2);
            // Reading Handle makes the image list create its native handle at this point.
            IntPtr imageListHandle = viewerImages.Handle;
            avatarRetryTimer.Tick += (s, e) => RetryViewerAvatars();
            FormClosed += (s, e) => avatarRetryTimer.Dispose();
            // Draws a 32x32 placeholder avatar: a 10 px head at (11,6) and a body ellipse at
            // (6,18) that runs to y=35, so the bitmap edge cuts it off. It is stored under the key
            // "default".
            using (Bitmap placeholder = new Bitmap(32, 32))
            {
                using (Graphics graphics = Graphics.FromImage(placeholder))
                {
                    graphics.Clear(Theme.JadeDeep);
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush fill = new SolidBrush(Theme.Jade))
                    {
                        graphics.FillEllipse(fill, 11, 6, 10, 10);
                        graphics.FillEllipse(fill, 6, 18, 20, 17);
                    }
                }
                viewerImages.Images.Add("default", placeholder);
            }

            ContextMenuStrip effectActions = new ContextMenuStrip { BackColor = Theme.Panel2, ForeColor = Theme.Ink, ShowImageMargin = false };
            RalmevelUi.StyleMenu(effectActions);
            effectActions.Items.Add("Local test parameters", null, (s, e) => OpenLocalParameters());
            effectSelector.ContextMenuStrip = effectActions;
            effectSelector.DoubleClick += (s, e) => OpenLocalParameters();
            hints.SetToolTip(effectSelector, "Select an effect to test. Double-click for effect options.");
        }

        /// <summary>
        /// Does nothing when no effect is selected. The shared parametersPanel is moved into the
        /// dialog's middle row, between a 110 px description row and a 42 px button row, then
        /// returned to its previous parent.
        /// </summary>
        private void OpenLocalParameters()
        {
            if (effectSelector.SelectedItem == null)
            {
                return;
            }
            using (Form dialog = new Form { Text = "Local test parameters", ClientSize = new Size(560, 420),
                StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = Theme.Shell, ForeColor = ForeColor })
            {
                dialog.HandleCreated += (s, e) => Theme.DarkTitleBar(dialog.Handle);
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 3, ColumnCount = 1 };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                Control originalParent = parametersPanel.Parent;
                layout.Controls.Add(new Label { Text = selectionDescription.Text, Dock = DockStyle.Fill }, 0, 0);
                layout.Controls.Add(parametersPanel, 0, 1);
                Button done = new Button { Text = "DONE", Dock = DockStyle.Right, Width = 120 };
                done.Click += (s, e) => dialog.Close();
                layout.Controls.Add(done, 0, 2);
                dialog.Controls.Add(layout);
                ApplyDarkTheme(layout);
                dialog.ShowDialog(this);
                // This runs inside the using block, before the dialog is disposed; a panel still
                // inside the dialog would be disposed along with it.
                originalParent.Controls.Add(parametersPanel);
            }
        }

        /// <summary>
        /// Clears every parked reference before disposing, so nothing still points at the page
        /// afterwards. parkedManagerGame and parkedManagerRevision are left as they are, but they
        /// are only read while a page is parked.
        /// </summary>
        private void DiscardParkedManager()
        {
            Panel page = parkedManager;
            EffectManagerGrid grid = parkedManagerGrid;
            parkedManager = null;
            parkedManagerGrid = null;
            parkedManagerTabs = null;
            parkedManagerEffects = null;
            parkedManagerSettings = null;
            if (page == null || page.IsDisposed)
            {
                return;
            }
            // If no manager grid is active, the parked grid is put into managerGrid while the page
            // is removed and disposed. Any code run during that disposal which reads managerGrid
            // then sees this grid. The finally block resets the field to null even if removal or
            // disposal throws.
            bool ownsGrid = managerGrid == null;
            if (ownsGrid)
            {
                managerGrid = grid;
            }
            try
            {
                Controls.Remove(page);
                page.Dispose();
            }
            finally
            {
                if (ownsGrid)
                {
                    managerGrid = null;
                }
            }
        }

        /// <summary>
        /// Returns false when nothing is parked. A parked page is reusable only if the page and its
        /// grid are still alive, the selected game is the same, and allEffects holds the same
        /// objects in the same order. For example, a list rebuilt with three equal effects that are
        /// new instances fails the reference check, and the page is discarded.
        /// </summary>
        private bool ReopenParkedManager(int tabIndex)
        {
            Panel page = parkedManager;
            if (page == null)
            {
                return false;
            }
            bool compatible = !page.IsDisposed && parkedManagerGrid != null && !parkedManagerGrid.IsDisposed &&
                parkedManagerGame == selectedGameId && parkedManagerEffects != null &&
                parkedManagerEffects.Length == allEffects.Count;
            for (int index = 0; compatible && index < parkedManagerEffects.Length; index++)
            {
                if (!object.ReferenceEquals(parkedManagerEffects[index], allEffects[index]))
                {
                    compatible = false;
                }
            }
            if (!compatible)
            {
                DiscardParkedManager();
                return false;
            }

            // Settings count as changed if the settings object was replaced or its Revision moved
            // since the page was parked.
            bool settingsChanged = !object.ReferenceEquals(parkedManagerSettings, webViewer.Settings) ||
                parkedManagerRevision != webViewer.Settings.Revision;
            managerPage = page;
            managerGrid = parkedManagerGrid;
            managerTabs = parkedManagerTabs;
            parkedManager = null;
            parkedManagerGrid = null;
            parkedManagerTabs = null;
            parkedManagerEffects = null;
            parkedManagerSettings = null;
            // Clears any edit state left from before parking, so the reopened grid starts with no
            // edit in progress.
            managerEditing = false;
            managerEditTargets = null;
            managerAppliedValue = null;

            if (settingsChanged)
            {
                RefreshSyncedSettingsViews();
            }
            // The entry snapshot is taken after any refresh. CloseEffectManager compares against
            // it to decide whether parameters need re-rendering.
            managerEntrySettings = webViewer.Settings;
            managerEntryRevision = webViewer.Settings.Revision;

            // The tab is prepared before it is selected, so lazily built contents exist and are
            // laid out before they are shown. Layout is then forced across the still-hidden page
            // before it is made visible.
            PrepareManagerTab(tabIndex);
            managerTabs.SelectedIndex = tabIndex;
            PrepareManagerControls(page);
            page.Visible = true;
            page.BringToFront();
            SyncNav();
            return true;
        }

        private void CloseEffectManager()
        {
            // A grid edit that cannot be committed cancels the close, and the manager stays open.
            if (managerGrid != null && !managerGrid.EndEdit())
            {
                return;
            }
            Panel page = managerPage;
            // Only one page can be parked, so any older parked page is disposed before this one
            // takes its place. allEffects is copied to an array so that later changes to the list
            // show up in the reference comparison.
            DiscardParkedManager();
            parkedManager = page;
            parkedManagerGrid = managerGrid;
            parkedManagerTabs = managerTabs;
            parkedManagerGame = selectedGameId;
            parkedManagerEffects = allEffects.ToArray();
            parkedManagerSettings = webViewer.Settings;
            parkedManagerRevision = webViewer.Settings.Revision;
            page.Visible = false;
            managerPage = null;
            managerGrid = null;
            managerTabs = null;
            // Only re-renders the main parameters and the effect selector if the settings object
            // or its revision changed while the manager was open.
            if (!object.ReferenceEquals(managerEntrySettings, webViewer.Settings) || managerEntryRevision != webViewer.Settings.Revision)
            {
                RenderParameters();
                effectSelector.Invalidate();
            }
            SyncNav();
        }

        /// <summary>
        /// Lays out each control both before and after recursing into its children. Reading Handle
        /// creates the native handle for a control that has none yet, so the walk also creates
        /// handles down the tree. It skips disposed controls and any control whose handle comes
        /// back zero.
        /// </summary>
        private static void PrepareManagerControls(Control control)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }
            if (control.Handle == IntPtr.Zero)
            {
                return;
            }
            control.PerformLayout();
            foreach (Control child in control.Controls)
            {
                PrepareManagerControls(child);
            }
            control.PerformLayout();
        }

        /// <summary>
        /// The TikTok tab's contents are built lazily on first visit.
        /// </summary>
        private void PrepareManagerTab(int index)
        {
            // Only index 1 is handled, and only when the tab control has at least two pages; every
            // other index returns at once.
            if (index != 1 || managerTabs == null || managerTabs.TabPages.Count < 2)
            {
                return;
            }
            TabPage tikTok = managerTabs.TabPages[1];
            if (tikTok.Controls.Count == 0)
            {
                // The page is built only while the tab is empty, so later calls reuse what was
                // built the first time.
                tikTok.Controls.Add(new TikTokTriggersPage { owner = this }.Build());
            }
            // Sizes the tab to the tab control's display area, then forces layout on its contents.
            tikTok.Bounds = managerTabs.DisplayRectangle;
            PrepareManagerControls(tikTok);
        }

        private void OpenEffectManager()
        {
            // Opens the manager on the first tab.
            OpenEffectManagerTab(0);
        }
    }
}
