using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Linq;
using System.Threading;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Per-request payment bookkeeping: what was charged, reserved and refunded for one viewer's
    /// effect request in one game.
    /// </summary>
    private sealed class RequestPayment
    {
        public string State;
        public string Viewer;
        public string Effect;
        public string Game;
        public int Charged;
        public int Reserved;
        public int Refunded;
        public bool Asked;
        public bool Retryable;
        public bool RetryPending;
    }

    private sealed class OverlayDraftState
    {
        internal Dictionary<string, object> Design;
        internal string Context;
        internal string Url;
        internal string Section;
        internal int Revision;
        internal bool Dirty;
        internal bool Loaded;
        internal List<Dictionary<string, object>> Mappings;
    }

    private sealed partial class ManagerRowComparer : IComparer
    {
        /// <summary>
        /// Orders manager rows for a DataGridView sort. Mode 0 and 1 sort by effect name, 2 and 3
        /// by price; odd modes reverse the order. Equal keys fall back to an ordinal EffectId
        /// compare, so ties always land in a fixed order whatever the direction.
        /// </summary>
        public int Compare(object a, object b)
        {
            DataGridViewRow x = (DataGridViewRow)a, y = (DataGridViewRow)b;
            int result = mode >= 2
                ? Convert.ToInt32(x.Cells["price"].Value).CompareTo(Convert.ToInt32(y.Cells["price"].Value))
                : StringComparer.OrdinalIgnoreCase.Compare(Convert.ToString(x.Cells["effect"].Value), Convert.ToString(y.Cells["effect"].Value));
            // Only the primary key is negated. The EffectId tie-break below stays ascending in
            // every mode.
            if (mode == 1 || mode == 3) result = -result;
            return result == 0
                ? StringComparer.Ordinal.Compare(((EffectDefinition)x.Tag).EffectId, ((EffectDefinition)y.Tag).EffectId)
                : result;
        }
    }

    private sealed class HomePage
    {
        public TableLayoutPanel activityRow;
        public RoundCard dashboard;
        public RoundCard activeCard;
        public RoundCard testCard;
        public TrackLabel testLabel;
        public RoundCard buddy;
        public RoundCard sessionCard;
        public RoundCard logCard;
        public TabStrip tabBar;
        public Panel diagnosticsHost;
        public RalmevelButton openPage;
        public RalmevelButton pause;
        public MainWindow owner;

        public void SizeActivityRow(object s, LayoutEventArgs e)
        {
            // The side column takes 36% of the row width, kept between 220 and 282. For example a
            // 700px row gives 252, and a 1000px row gives 360, which is capped at 282.
            float side = Math.Max(220f, Math.Min(282f, (float)Math.Round(activityRow.Width * 0.36)));
            // Skipping an unchanged width stops this Layout handler from setting off another
            // layout pass that would call it again.
            if (activityRow.ColumnStyles[1].Width == side) return;
            activityRow.SuspendLayout();
            activityRow.ColumnStyles[1].Width = side;
            activityRow.ResumeLayout(false);
        }

        public void LayoutDashboard(object s, EventArgs e)
        {
            int width = dashboard.Width;
            // The long source labels are kept only while they fit within the card's 18px padding
            // on each side. Otherwise the shorter set is used.
            if (owner.activitySources.WidthFor(new[] { "All", "TikTok", "Viewer page", "Local tests" }) <= width - 36)
                owner.activitySources.SetLabels(new[] { "All", "TikTok", "Viewer page", "Local tests" });
            else
                owner.activitySources.SetLabels(new[] { "All", "TikTok", "Viewers", "Tests" });
            int tabs = owner.activitySources.PreferredWidth;
            // The tabs sit beside the heading only when at least 140px is left for it. Otherwise
            // they drop to a second line and the rows start 38px lower.
            bool beside = width - 36 - tabs >= 140;
            owner.activitySources.SetBounds(beside ? width - 18 - tabs : 18, beside ? 14 : 52, tabs, 36);
            int top = beside ? 60 : 98;
            owner.dashboardRows.SetBounds(14, top, Math.Max(20, width - 28), Math.Max(20, dashboard.Height - top - 14));
        }

        public void LayoutActiveCard(object s, EventArgs e)
        {
            int chip = owner.activeChip.PreferredWidth;
            int width = activeCard.Width, height = activeCard.Height;
            owner.activeChip.SetBounds(width - 18 - chip, 20, chip, 24);
            owner.endAllTimed.SetBounds(14, height - 14 - 44, Math.Max(20, width - 28), 44);
            // The list fills the space between the 58px header and the 44px button at the bottom,
            // with 14px margins and a 10px gap.
            owner.liveTimerList.SetBounds(14, 58, Math.Max(20, width - 28), Math.Max(20, height - 58 - 14 - 44 - 10));
        }

        public void LayoutTestCard(object s, EventArgs e)
        {
            int width = testCard.Width, height = testCard.Height;
            int labelWidth = testLabel.TextWidthNow + 4;
            testLabel.SetBounds(20, (height - 24) / 2, labelWidth, 24);
            int sendWidth = Math.Min(170, Math.Max(130, owner.sendEffect.GetPreferredSize(Size.Empty).Width + 8));
            owner.sendEffect.SetBounds(width - 20 - sendWidth, (height - 48) / 2, sendWidth, 48);
            int amountWidth = 148;
            // The amount box sits left of the send button, separated by TikTokGiftEffectLimit
            // pixels. That value is used here as a spacing constant.
            int amountLeft = owner.sendEffect.Left - TikTokGiftEffectLimit - amountWidth;
            owner.localAmountRow.SetBounds(amountLeft, (height - 40) / 2, amountWidth, 40);
            // The label is hidden when showing it would leave the effect picker less than 220px.
            testLabel.Visible = amountLeft - 14 - (testLabel.Right + 16) >= 220;
            int pickerLeft = testLabel.Visible ? testLabel.Right + 16 : 20;
            owner.effectPicker.SetBounds(pickerLeft, (height - 50) / 2, Math.Max(120, amountLeft - 14 - pickerLeft), 50);
            // The open drop panel follows the picker's new bounds.
            if (owner.effectDropPanel != null) owner.effectDropPanel.PerformLayout();
            owner.effectPicker.Invalidate();
        }

        public void LayoutBuddy(object s, EventArgs e)
        {
            owner.ralmevelStage.SetBounds(16, 16, Math.Max(10, buddy.Width - 32), Math.Max(10, buddy.Height - 32));
        }

        public void LayoutLogCard(object s, EventArgs e)
        {
            Size tabSize = tabBar.GetPreferredSize(Size.Empty);
            tabBar.SetBounds(18, 16, tabSize.Width, 36);
            int left = tabBar.Right + TikTokGiftEffectLimit;
            owner.lastRequest.SetBounds(left, 16, Math.Max(10, logCard.Width - 18 - left), 36);
            diagnosticsHost.SetBounds(18, 60, Math.Max(20, logCard.Width - 36), Math.Max(20, logCard.Height - 60 - 16));
        }

        public void LayoutSession(object s, EventArgs e)
        {
            owner.ArrangeSession(sessionCard);
        }

        public void OpenViewerPage(object s, EventArgs e)
        {
            // This flag blocks a second request while one is preparing. Both the success and the
            // error path clear it on the UI thread.
            if (owner.openingViewerPage) return;
            owner.openingViewerPage = true;
            openPage.Enabled = false;
            owner.webStatus.Text = "Opening your viewer page...";
            // PrepareViewerPage runs off the UI thread, so the window stays responsive while the
            // link is prepared.
            ThreadPool.QueueUserWorkItem(PrepareAndOpenViewerPage);
        }

        public void TogglePause(object s, EventArgs e)
        {
            owner.webViewer.Paused = !owner.webViewer.Paused;
            pause.Text = owner.webViewer.Paused ? "Resume viewer effects" : "Pause viewer effects";
        }

        private void PrepareAndOpenViewerPage(object state)
        {
            try
            {
                string url = owner.webViewer.PrepareViewerPage();
                // The flag, status and browser launch change UI state, so they are marshalled back
                // through Ui.
                owner.Ui((Action)(delegate()
                {
                    owner.openingViewerPage = false;
                    owner.UpdateWebStatusTone();
                    try
                    {
                        // The URL is opened with the shell's default handler. A failure here only
                        // changes the status text and keeps the link available for copying.
                        Process.Start(url);
                    }
                    catch (Exception)
                    {
                        owner.webStatus.Text = "Could not open your browser. Copy the viewer link and paste it into your browser.";
                    }
                }));
            }
            catch (Exception)
            {
                owner.Ui(new Action(ShowViewerPageError));
            }
        }

        private void ShowViewerPageError()
        {
            owner.openingViewerPage = false;
            owner.UpdateWebStatusTone();
            owner.webStatus.Text = "Couldn't open the viewer page. Check your internet connection and try again. See Logs if this continues.";
        }
    }
}
