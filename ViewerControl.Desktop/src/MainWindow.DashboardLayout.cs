/*
 * Positions the home page's child controls inside their cards from each card's current size, sorts
 * manager grid rows, and opens the viewer page in the browser. Each Arrange method reads its
 * card's width and height and places children at fixed margins, clamping sizes so none drops below
 * a small minimum. Opening the viewer page is split across threads: the click handler sets a guard
 * flag and queues the preparation on the thread pool, and the outcome returns to the UI thread
 * through Ui, where the flag is cleared whether preparation succeeded or failed.
 */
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

    private sealed partial class ManagerRowComparer : IComparer
    {
        /// <summary>
        /// Modes 0 and 1 sort by effect name, ignoring case; modes 2 and 3 sort by integer price;
        /// modes 1 and 3 reverse the order, so mode 3 is price high to low. Each row's Tag must be
        /// an EffectDefinition, because ties fall back to an ordinal EffectId comparison.
        /// </summary>
        public int Compare(object a, object b)
        {
            DataGridViewRow x = (DataGridViewRow)a, y = (DataGridViewRow)b;
            int result = mode >= 2
                ? Convert.ToInt32(x.Cells["price"].Value).CompareTo(Convert.ToInt32(y.Cells["price"].Value))
                : StringComparer.OrdinalIgnoreCase.Compare(Convert.ToString(x.Cells["effect"].Value), Convert.ToString(y.Cells["effect"].Value));
            if (mode == 1 || mode == 3) result = -result;
            // The tie-break is applied after the reversal, so rows with equal keys keep ascending
            // EffectId order in every mode and the order stays stable across sorts.
            return result == 0
                ? StringComparer.Ordinal.Compare(((EffectDefinition)x.Tag).EffectId, ((EffectDefinition)y.Tag).EffectId)
                : result;
        }
    }

    // The home page's cards: the constructor (MainWindow.Constructor.cs) builds them, the methods below lay
    // them out.
    private TableLayoutPanel activityRow;
    private RoundCard dashboard;
    private RoundCard activeCard;
    private TrackLabel testLabel;
    private RoundCard buddy;
    private RoundCard logCard;
    private TabStrip tabBar;
    private Panel diagnosticsHost;

    private void activityRow_Layout(object s, LayoutEventArgs e)
    {
        // The side column takes 36% of the row width, clamped to 220..282; a width of 700 gives
        // 252, and 1000 gives 360, which is cut to 282.
        float side = Math.Max(220f, Math.Min(282f, (float)Math.Round(activityRow.Width * 0.36)));
        // Setting a column width inside this Layout handler raises another layout, so returning
        // when the width is unchanged stops the handler from repeating.
        if (activityRow.ColumnStyles[1].Width == side) return;
        activityRow.SuspendLayout();
        activityRow.ColumnStyles[1].Width = side;
        activityRow.ResumeLayout(false);
    }

    private void ArrangeDashboard()
    {
        int width = dashboard.Width;
        // Full tab labels are used only if they fit between the card's 18-pixel side margins;
        // otherwise shorter labels are used.
        if (activitySources.WidthFor(new[] { "All", "TikTok", "Viewer page", "Local tests" }) <= width - 36)
            activitySources.SetLabels(new[] { "All", "TikTok", "Viewer page", "Local tests" });
        else
            activitySources.SetLabels(new[] { "All", "TikTok", "Viewers", "Tests" });
        int tabs = activitySources.PreferredWidth;
        // The tabs share the header row only if at least 140 pixels remain beside them. For
        // example, a card 600 wide with tabs 380 wide leaves 184, so the tabs sit at x 202;
        // otherwise they drop to y 52 and the rows start lower.
        bool beside = width - 36 - tabs >= 140;
        activitySources.SetBounds(beside ? width - 18 - tabs : 18, beside ? 14 : 52, tabs, 36);
        int top = beside ? 60 : 98;
        dashboardRows.SetBounds(14, top, Math.Max(20, width - 28), Math.Max(20, dashboard.Height - top - 14));
    }

    private void ArrangeActive()
    {
        int chip = activeChip.PreferredWidth;
        int width = activeCard.Width, height = activeCard.Height;
        activeChip.SetBounds(width - 18 - chip, 20, chip, 24);
        endAllTimed.SetBounds(14, height - 14 - 44, Math.Max(20, width - 28), 44);
        // The list fills the space between y 58 and the bottom button, leaving a 10-pixel gap; a
        // card 300 high gives a list 174 high.
        liveTimerList.SetBounds(14, 58, Math.Max(20, width - 28), Math.Max(20, height - 58 - 14 - 44 - 10));
    }

    private void ArrangeTest()
    {
        int width = effectsCard.Width, height = effectsCard.Height;
        int labelWidth = testLabel.TextWidthNow + 4;
        testLabel.SetBounds(20, (height - 24) / 2, labelWidth, 24);
        // The send button's width is its preferred width plus 8, clamped to 130..170.
        int sendWidth = Math.Min(170, Math.Max(130, sendEffect.GetPreferredSize(Size.Empty).Width + 8));
        sendEffect.SetBounds(width - 20 - sendWidth, (height - 48) / 2, sendWidth, 48);
        int amountWidth = 148;
        // The amount box sits left of the send button, separated by 12
        // pixels.
        int amountLeft = sendEffect.Left - 12 - amountWidth;
        localAmountRow.SetBounds(amountLeft, (height - 40) / 2, amountWidth, 40);
        // The label is shown only when the picker would still get at least 220 pixels. On a card
        // 800 wide with a 148-wide button, the amount box starts at 472; with a label ending at
        // 100, the picker gets 342, so the label stays.
        testLabel.Visible = amountLeft - 14 - (testLabel.Right + 16) >= 220;
        int pickerLeft = testLabel.Visible ? testLabel.Right + 16 : 20;
        // The picker keeps at least 120 pixels even when the space left for it is smaller.
        effectPicker.SetBounds(pickerLeft, (height - 50) / 2, Math.Max(120, amountLeft - 14 - pickerLeft), 50);
        if (effectDropPanel != null) effectDropPanel.PerformLayout();
        effectPicker.Invalidate();
    }

    private void ArrangeBuddy()
    {
        ralmevelStage.SetBounds(16, 16, Math.Max(10, buddy.Width - 32), Math.Max(10, buddy.Height - 32));
    }

    private void ArrangeLogCard()
    {
        Size tabSize = tabBar.GetPreferredSize(Size.Empty);
        tabBar.SetBounds(18, 16, tabSize.Width, 36);
        int left = tabBar.Right + 12;
        // The last-request text fills the rest of the tab row, starting 12 pixels right of the
        // tabs.
        lastRequest.SetBounds(left, 16, Math.Max(10, logCard.Width - 18 - left), 36);
        diagnosticsHost.SetBounds(18, 60, Math.Max(20, logCard.Width - 36), Math.Max(20, logCard.Height - 60 - 16));
    }

    private void OpenViewerPage(object s, EventArgs e)
    {
        // The flag and the disabled button stop a second click from queueing another preparation
        // while one is in progress.
        if (openingViewerPage) return;
        openingViewerPage = true;
        openPageButton.Enabled = false;
        webStatus.Text = "Opening your viewer page...";
        ThreadPool.QueueUserWorkItem(PrepareAndOpenViewerPage);
    }

    private void TogglePause()
    {
        webViewer.Paused = !webViewer.Paused;
        pauseButton.Text = webViewer.Paused ? "Resume viewer effects" : "Pause viewer effects";
    }

    private void PrepareAndOpenViewerPage(object state)
    {
        try
        {
            // This runs on a thread-pool thread; UI controls are only touched inside the delegate
            // passed to Ui.
            string url = webViewer.PrepareViewerPage();
            Ui((Action)(delegate()
            {
                openingViewerPage = false;
                UpdateWebStatusTone();
                try
                {
                    // Failing to launch the browser is reported separately from failing to prepare
                    // the page, so the user is told to copy the link by hand.
                    Process.Start(url);
                }
                catch (Exception)
                {
                    webStatus.Text = "Could not open your browser. Copy the viewer link and paste it into your browser.";
                }
            }));
        }
        catch (Exception)
        {
            // Any failure in preparation ends here, and ShowViewerPageError clears the guard flag
            // so the page can be opened again.
            Ui(new Action(ShowViewerPageError));
        }
    }

    private void ShowViewerPageError()
    {
        openingViewerPage = false;
        UpdateWebStatusTone();
        webStatus.Text = "Couldn't open the viewer page. Check your internet connection and try again. See Logs if this continues.";
    }
}
