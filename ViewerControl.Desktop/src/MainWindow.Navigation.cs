/*
 * Handles page navigation for the main window and everything behind its logs page. ShowPage checks
 * the page name and covers the client area with a screenshot frame through BeginPagePresentation.
 * It then runs SwitchPage with layout suspended, and SyncNav and EndPagePresentation repaint the
 * window and drop the frame. The presentationDepth and pageSwitchDepth counters keep nested calls
 * balanced. CurrentPage works out the active page from which page panel is in Controls, and
 * SyncNav and RefreshShellStatus redraw the sidebar highlight, status cards and plan badge from it
 * and from the cached TikTok status. The log half builds LogLine records from the events list,
 * with the user profile path masked, for the filtered view, the detail pane, clipboard copies and
 * file export.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Media;
using ViewerControl.Contracts;
using ViewerControl.Core;
namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Scans Controls in order and returns the first page panel it finds. A parked overlay is
        /// skipped, and a logs panel moved to parkedLogs no longer equals logsPage, so it is not
        /// matched either. The manager maps to "tiktok" when tab index 1 is selected and to
        /// "effects" otherwise.
        /// </summary>
        private string CurrentPage()
        {
            foreach (Control child in Controls)
            {
                if (child == null || child.IsDisposed)
                {
                    continue;
                }
                if (child == sparksPage)
                {
                    return "sparks";
                }
                if (child == overlayPage && !overlayParked)
                {
                    return "overlay";
                }
                if (child == tiktokAccountPage)
                {
                    return "tiktok-account";
                }
                if (child == logsPage)
                {
                    return "logs";
                }
                if (child == setupPage)
                {
                    return "settings";
                }
                if (child == managerPage)
                {
                    return managerTabs != null && managerTabs.SelectedIndex == 1 ? "tiktok" : "effects";
                }
            }
            // With no open page matched, for example when every page is closed or the overlay is
            // parked, the dashboard is the result.
            return "dashboard";
        }

        /// <summary>
        /// Every time the handle is created, one extra extended style bit is ORed onto whatever
        /// styles the base form asks for; it has no effect until the handle is created again.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= 0x02000000;
                return parameters;
            }
        }

        /// <summary>
        /// Forces a synchronous repaint of the window, then DwmFlush waits for the desktop
        /// compositor, so the new page is on screen before the cover frame is removed. It returns
        /// early while closing, disposed, hidden or without a handle, because reading Handle would
        /// otherwise create one.
        /// </summary>
        private void PresentPageFrame()
        {
            if (closing || IsDisposed || !IsHandleCreated || !Visible)
            {
                return;
            }
            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100);
            DwmFlush();
        }

        private void BeginPagePresentation()
        {
            // The depth goes up before any check, even when the method returns early, so every
            // call must be paired with EndPagePresentation. Only the outermost call, taking depth
            // from 0 to 1, captures a frame. Capture is skipped when the window is minimized,
            // empty, not in the foreground, or over 16777216 pixels; that is 4096 x 4096, which
            // keeps the 24-bit bitmap at about 48 MB at most.
            if (presentationDepth++ > 0 || closing || IsDisposed || !IsHandleCreated
                || !Visible || WindowState == FormWindowState.Minimized || ClientSize.Width < 1
                || ClientSize.Height < 1
                || (long)ClientSize.Width * ClientSize.Height > 16777216L
                || GetForegroundWindow() != Handle)
            {
                return;
            }
            // The bitmap belongs to this method until the frame is built; the finally block
            // disposes it on every early return or exception.
            Bitmap screenshot = null;
            try
            {
                screenshot = new Bitmap(ClientSize.Width, ClientSize.Height,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (Graphics graphics = Graphics.FromImage(screenshot))
                {
                    // Clearing first gives any area the copy cannot read a known background color.
                    graphics.Clear(RalmevelUi.Ink);
                    IntPtr windowDevice = GetDC(Handle);
                    // A missing window device context ends the capture without a frame; the
                    // finally still disposes the bitmap, and the depth stays raised for
                    // EndPagePresentation to lower.
                    if (windowDevice == IntPtr.Zero)
                    {
                        return;
                    }
                    IntPtr screenshotDevice = IntPtr.Zero;
                    try
                    {
                        // GetHdc locks the Graphics object. The finally block releases that handle
                        // and returns the window DC whether or not the copy works.
                        screenshotDevice = graphics.GetHdc();
                        const uint screenCopy = 0x00CC0020u;
                        // Copies the window's current client pixels one to one into the bitmap; if
                        // the copy fails, no frame is created.
                        if (!BitBlt(screenshotDevice, 0, 0, screenshot.Width, screenshot.Height,
                            windowDevice, 0, 0, screenCopy))
                        {
                            return;
                        }
                    }
                    finally
                    {
                        if (screenshotDevice != IntPtr.Zero)
                        {
                            graphics.ReleaseHdc(screenshotDevice);
                        }
                        ReleaseDC(Handle, windowDevice);
                    }
                }
                // The frame takes the client area's screen position and size, so it sits exactly
                // over the page being replaced.
                presentationFrame = new PagePresentationFrame(screenshot,
                    new Rectangle(PointToScreen(Point.Empty), ClientSize));
                // Nulling the local keeps the finally block from disposing the bitmap once the
                // frame has it.
                screenshot = null;
                presentationFrame.Show(this);
                // Update paints the frame at once, and DwmFlush makes sure the cover is visible
                // before any layout changes start.
                presentationFrame.Update();
                DwmFlush();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // For every listed capture or frame failure, any partial frame is removed and the
                // page switch goes on without a cover.
                ClearPagePresentation();
            }
            catch (ExternalException)
            {
                ClearPagePresentation();
            }
            catch (OutOfMemoryException)
            {
                ClearPagePresentation();
            }
            catch (ArgumentException)
            {
                ClearPagePresentation();
            }
            catch (InvalidOperationException)
            {
                ClearPagePresentation();
            }
            finally
            {
                if (screenshot != null)
                {
                    screenshot.Dispose();
                }
            }
        }

        /// <summary>
        /// The field is read and set to null before Hide and Dispose, so a re-entrant call during
        /// those finds nothing left to clear; with no frame the call does nothing.
        /// </summary>
        private void ClearPagePresentation()
        {
            PagePresentationFrame frame = presentationFrame;
            presentationFrame = null;
            if (frame != null)
            {
                frame.Hide();
                frame.Dispose();
            }
        }

        /// <summary>
        /// Undoes one BeginPagePresentation. Only the call that brings the depth back to zero
        /// repaints and removes the frame, and calls at depth zero are ignored so the counter never
        /// goes negative.
        /// </summary>
        private void EndPagePresentation()
        {
            if (presentationDepth <= 0)
            {
                return;
            }
            if (--presentationDepth > 0)
            {
                return;
            }
            try
            {
                // The repaint happens while the frame still covers the window, and the finally
                // removes the frame even if the repaint throws.
                PresentPageFrame();
            }
            finally
            {
                ClearPagePresentation();
            }
        }

        /// <summary>
        /// The screenshot frame must not stay on top once another window becomes active.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            ClearPagePresentation();
            base.OnDeactivate(e);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            ClearPagePresentation();
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // This runs before base processing, so the frame is gone before the window reacts to
            // the size, move, close or other listed message.
            if (presentationFrame != null && (m.Msg == 0x0005 || m.Msg == 0x0003
                || m.Msg == 0x02E0 || m.Msg == 0x0010))
            {
                // Resizing, moving or closing must never leave an older screenshot
                // layered above the window.
                ClearPagePresentation();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Names outside the eight known pages are ignored.
        /// </summary>
        private void ShowPage(string page)
        {
            if (page != "dashboard" && page != "effects" && page != "tiktok"
                && page != "sparks" && page != "overlay" && page != "tiktok-account"
                && page != "logs" && page != "settings")
            {
                return;
            }
            // Picking the page already shown does nothing, unless the game picker or plan popup is
            // open; then SwitchPage still runs so that it closes them.
            if (page == CurrentPage() && pickerOverlay == null && planPopup == null)
            {
                return;
            }
            // Leaving the manager first asks managerGrid to commit its edit. If the grid refuses,
            // nothing changes.
            if (page != "effects" && page != "tiktok"
                && managerGrid != null && !managerGrid.EndEdit())
            {
                // Resyncing moves the sidebar highlight back to the page that is still shown.
                SyncNav();
                return;
            }
            // Order matters here. The cover is captured before any control changes.
            // pageSwitchDepth then makes the SyncNav calls inside SwitchPage return early, so the
            // sidebar is updated once at the end.
            BeginPagePresentation();
            pageSwitchDepth++;
            // Suspending layout means adding, hiding and removing page panels does not lay out
            // after each step; ResumeLayout(true) in the finally does a single pass.
            SuspendLayout();
            try
            {
                SwitchPage(page);
            }
            finally
            {
                pageSwitchDepth--;
                try
                {
                    // A disposed form skips the sync and layout, but EndPagePresentation still
                    // runs so the presentation depth stays balanced.
                    if (!IsDisposed)
                    {
                        // Update every affected page and the sidebar while the
                        // old frame is still covering the client area.
                        if (pageSwitchDepth == 0)
                        {
                            SyncNav();
                        }
                        ResumeLayout(true);
                    }
                }
                finally
                {
                    EndPagePresentation();
                }
            }
        }

        /// <summary>
        /// Closes the picker and popup first, then opens the target page, then closes or parks
        /// every other open page. The dashboard opens nothing and appears once the others are gone.
        /// </summary>
        private void SwitchPage(string page)
        {
            if (pickerOverlay != null)
            {
                CloseGamePicker();
            }
            if (planPopup != null)
            {
                ClosePlanPopup();
            }
            // The first DotGridLayout child is shown only for the dashboard; it is turned on here,
            // and SyncNav turns it off for any other page.
            DotGridLayout dots = Controls.OfType<DotGridLayout>().FirstOrDefault();
            if (page == "dashboard" && dots != null)
            {
                dots.Visible = true;
            }
            bool manager = page == "effects" || page == "tiktok";
            if (page == "effects")
            {
                OpenEffectManager();
                // Index 0 is forced so that CurrentPage, which reads index 1 as "tiktok", reports
                // this page as "effects".
                if (managerTabs != null && managerTabs.SelectedIndex != 0)
                {
                    managerTabs.SelectedIndex = 0;
                }
            }
            else if (page == "tiktok")
            {
                OpenTikTokSettings();
            }
            else if (page == "sparks")
            {
                OpenSparksPage();
            }
            else if (page == "overlay")
            {
                OpenOverlayPage();
            }
            else if (page == "tiktok-account")
            {
                OpenTikTokAccount();
            }
            else if (page == "logs")
            {
                OpenLogsPage();
            }
            else if (page == "settings")
            {
                OpenSetupPage();
            }
            if (!manager && managerPage != null)
            {
                // If the manager refuses to close, stay on it and leave the
                // page change undone.
                CloseEffectManager();
                // If managerPage is still set after CloseEffectManager, the close was refused.
                // Returning here leaves all the remaining pages untouched.
                if (managerPage != null)
                {
                    SyncNav();
                    return;
                }
            }
            if (page != "sparks" && sparksPage != null)
            {
                CloseSparksSettings();
            }
            if (page != "overlay" && overlayPage != null)
            {
                // The overlay is parked, not closed; CurrentPage ignores it while overlayParked is
                // set.
                ParkOverlayPage();
            }
            if (page != "tiktok-account" && tiktokAccountPage != null)
            {
                CloseTikTokAccount();
            }
            if (page != "logs" && logsPage != null)
            {
                CloseLogsPage();
            }
            if (page != "settings" && setupPage != null)
            {
                CloseSetupPage();
            }
            // This does nothing while a ShowPage is running, because ShowPage syncs once after the
            // switch.
            SyncNav();
        }

        /// <summary>
        /// Recomputes the sidebar from CurrentPage, not from the page that was asked for, so after
        /// a refused switch the highlight matches what is really shown. It is skipped during a page
        /// switch.
        /// </summary>
        private void SyncNav()
        {
            if (sidebar == null || pageSwitchDepth > 0)
            {
                return;
            }
            string page = CurrentPage();
            DotGridLayout dots = Controls.OfType<DotGridLayout>().FirstOrDefault();
            if (dots != null && dots.Visible != (page == "dashboard"))
            {
                dots.Visible = page == "dashboard";
            }
            // Account is a detail page of TikTok, so TikTok stays highlighted.
            sidebar.SetActive(page == "tiktok-account" ? "tiktok" : page);
            RefreshShellStatus();
        }

        /// <summary>
        /// A null plan or a missing key both give null, so callers need no checks of their own.
        /// </summary>
        private static object PlanValue(Dictionary<string, object> plan, string name)
        {
            object value;
            return plan != null && plan.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Goes through invariant text so boxed numbers and numeric strings both parse. For
        /// example, 7, 7L or "7" give 7, while "7.5", "abc", null or a value beyond int range give
        /// 0.
        /// </summary>
        private static int PlanNumber(Dictionary<string, object> plan, string name)
        {
            object value = PlanValue(plan, name);
            int number;
            return value != null && int.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out number) ? number : 0;
        }

        /// <summary>
        /// Rebuilds the sidebar TikTok card, the manager game header, the plan card, the plan badge
        /// and the sidebar card list from cached fields; SyncNav calls it after every navigation.
        /// </summary>
        private void RefreshShellStatus()
        {
            if (sidebar == null || tiktokStatusCard == null)
            {
                return;
            }
            Dictionary<string, object> status = currentTikTokStatus;
            bool linked = TikFlag(status, "linked");
            object username;
            // The title is "@username" only when the status is linked and has a non-null username;
            // otherwise it is null.
            tiktokStatusCard.Title = linked && status.TryGetValue("username", out username)
                && username != null ? "@" + Convert.ToString(username) : null;
            // A live connection always wins. Without one, a connectionBlocked plan shows "Plan
            // needs attention", but only once the current status is known; anything else shows
            // "Disconnected".
            tiktokStatusCard.SetStatus(
                tiktokConnected ? "Connected" : currentTikTokStatusAvailable
                    && TikFlag(TikTokPlan(status), "connectionBlocked")
                    ? "Plan needs attention" : "Disconnected",
                tiktokConnected ? RalmevelUi.Green : RalmevelUi.Coral,
                tiktokConnected ? RalmevelUi.Green : RalmevelUi.CoralText);
            tiktokStatusCard.ActionText = tiktokConnected ? "Manage" : "Connect";
            RefreshTikTokAccountPhoto();
            // Show the live game connection status in the manager's page header.
            ConnectorEntry headerSelection = games.SelectedItem as ConnectorEntry;
            ConnectionInfo headerConnection = core == null || core.Connector == null
                ? null : core.Connector.Connection;
            bool headerEnabled = core != null && core.ConnectionEnabled;
            // Connected needs the connection enabled and the connector phase at Connected. When
            // enabled in any other phase, the header shows the yellow "Waiting for game" pill, and
            // when disabled it shows "Connection off".
            bool headerConnected = headerEnabled && headerConnection != null
                && headerConnection.Phase == ConnectionPhase.Connected;
            if (managerGameHeader != null && !managerGameHeader.IsDisposed)
            {
                string headerName = headerSelection == null || headerSelection.Descriptor == null
                    ? "No game selected" : headerSelection.Descriptor.DisplayName;
                string headerStatus = headerConnected ? "Game connected"
                    : headerEnabled ? "Waiting for game" : "Connection off";
                managerGameHeader.Subtitle = headerName;
                // SetGame runs only when there is a descriptor; with no game selected, only the
                // subtitle, pill and description change.
                if (headerSelection != null && headerSelection.Descriptor != null)
                {
                    managerGameHeader.SetGame(headerSelection.Descriptor.GameId,
                        headerSelection.Descriptor.DisplayName);
                }
                managerGameHeader.SetPill(headerStatus,
                    headerConnected ? RalmevelUi.SelectFill
                        : headerEnabled ? RalmevelUi.YellowChip : RalmevelUi.DangerFill,
                    headerConnected ? RalmevelUi.SelectText
                        : headerEnabled ? RalmevelUi.Yellow : RalmevelUi.CoralText);
                managerGameHeader.AccessibleDescription = headerName + ". "
                    + headerStatus + ".";
            }
            object planObject = null;
            // plan is null when status is null, has no "plan" key, or holds something other than a
            // string-keyed dictionary.
            Dictionary<string, object> plan = status != null && status.TryGetValue("plan", out planObject)
                ? planObject as Dictionary<string, object> : null;
            if (plan == null || !currentTikTokStatusAvailable)
            {
                // Never reuse the last known plan across accounts; show it as
                // unverified until the current status arrives.
                planStatusCard.Title = "Checking plan";
                planStatusCard.Detail = "Connect to verify your current allowance. Saved triggers are kept.";
                planStatusCard.Progress = -1;
            }
            else if (Convert.ToString(PlanValue(plan, "tier")) == "ultimate")
            {
                planStatusCard.Title = "Ultimate";
                planStatusCard.Detail = "Unlimited triggers · Up to 12 effects each";
                planStatusCard.Progress = -1;
            }
            else if (Convert.ToString(PlanValue(plan, "tier")) == "pro")
            {
                // activeTriggers is used whenever that key exists, even if its value cannot be
                // parsed, which gives 0. Progress is capped at 1: 4 active gives 0.4, and 13 gives
                // 1.
                int contributed = (plan.ContainsKey("activeTriggers")
                    ? PlanNumber(plan, "activeTriggers")
                    : PlanNumber(plan, "activeGiftMappings"));
                planStatusCard.Title = "Pro";
                planStatusCard.Detail = contributed + " of 10 triggers on · Gifts and likes";
                planStatusCard.Progress = Math.Min(1f, contributed / 10f);
            }
            else
            {
                // The Free tier allows 5, so 3 active gives 0.6 progress and 7 gives 1.
                int contributed = (plan.ContainsKey("activeTriggers")
                    ? PlanNumber(plan, "activeTriggers")
                    : PlanNumber(plan, "activeGiftMappings"));
                planStatusCard.Title = "Free";
                planStatusCard.Detail = contributed + " of 5 triggers on · Likes need Pro";
                planStatusCard.Progress = Math.Min(1f, contributed / 5f);
            }
            // This is added to whichever tier detail was set above, including the "Checking plan"
            // text.
            if (currentTikTokStatusAvailable && TikFlag(plan, "connectionBlocked"))
            {
                planStatusCard.Detail += " · LIVE blocked: switch triggers off or update payment";
            }
            // tier stays null until the status is current, so a plan that is not yet verified
            // counts as unpaid and the badge shows no tier.
            string tier = plan == null || !currentTikTokStatusAvailable
                ? null : Convert.ToString(PlanValue(plan, "tier"));
            bool paid = tier == "pro" || tier == "ultimate";
            // A subscriber manages an existing plan; offering to upgrade them
            // only confuses.
            string planLabel = paid ? "Manage plan" : "Upgrade plan";
            if (sidebar.Upgrade.Text != planLabel)
            {
                sidebar.Upgrade.Text = planLabel;
                sidebar.Upgrade.AccessibleName = planLabel;
            }
            sidebar.Upgrade.Variant = paid ? RalmevelButton.Kind.Secondary : RalmevelButton.Kind.Primary;
            // The billing state is read only for paid tiers; PlanStatusText uses it for "past_due"
            // and "canceling".
            string tierState = paid ? Convert.ToString(PlanValue(plan, "state")) : null;
            sidebar.SetPlan(tier, tierState, PlanStatusText(tier, tierState));
            planStatusCard.ActionText = paid ? "Manage plan" : "Compare plans";
            string shellPage = CurrentPage();
            // Opening the logs page counts as seeing the error notice, so the notice is dismissed
            // and its timer stopped.
            if (shellPage == "logs" && noticeShown)
            {
                noticeShown = false;
                noticeTimer.Stop();
            }
            // Cards are ordered notice first, then the streamer account card, then the TikTok
            // status card, which is always present.
            List<SideStatusCard> cards = new List<SideStatusCard>();
            if (noticeShown)
            {
                cards.Add(noticeCard);
            }
            if (streamerAccountCard != null)
            {
                cards.Add(streamerAccountCard);
            }
            cards.Add(tiktokStatusCard);
            sidebar.SetCards(cards.ToArray());
        }

        // The plan line of the sidebar badge and the plan popup; null for a tier that is not
        // verified.
        private static string PlanStatusText(string tier, string tierState)
        {
            // Worked cases: ("ultimate", "past_due") gives the Ultimate payment-failed line,
            // ("pro", null) gives "Pro plan active · renews monthly", "free" gives "Free plan",
            // and null or any other tier gives null.
            bool paid = tier == "pro" || tier == "ultimate";
            string paidName = tier == "ultimate" ? "Ultimate" : "Pro";
            return !paid
                ? (tier == "free" ? "Free plan" : null)
                : (tierState == "past_due"
                    ? paidName + " plan · payment failed, update your payment method"
                    : tierState == "canceling"
                        ? paidName + " plan active · canceled, ends at the end of this period"
                        : paidName + " plan active · renews monthly");
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, so " warning " maps to "warn". Null, empty or
        /// any unknown level, including WEB, maps to "info".
        /// </summary>
        private static string LogKind(string level)
        {
            switch ((level ?? "").Trim().ToUpperInvariant())
            {
                case "ERROR":
                case "FAIL":
                case "FAILED":
                    return "error";
                case "WARN":
                case "WARNING":
                    return "warn";
                case "SUCCESS":
                case "OK":
                    return "ok";
                default:
                    return "info";
            }
        }

        /// <summary>
        /// A WEB level wins over the message text; otherwise any message that mentions TikTok, in
        /// any case, is tagged TikTok. AllLogLines uses this only when an item has no string Tag.
        /// </summary>
        private static string LogSource(string level, string message)
        {
            if (string.Equals(level, "WEB", StringComparison.OrdinalIgnoreCase))
            {
                return "Web";
            }
            if ((message ?? "").IndexOf("TikTok", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "TikTok";
            }
            return "App";
        }

        /// <summary>
        /// Replaces every case-insensitive match of the user profile folder with %USERPROFILE%,
        /// searching again from just past each match so replacements never overlap. For example,
        /// with profile C:\Users\a, "C:\USERS\A\x.log" becomes "%USERPROFILE%\x.log". Null text
        /// becomes empty.
        /// </summary>
        private static string MaskPaths(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? "";
            }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // An empty profile would match at every index without moving the cursor, so the text
            // is returned unchanged instead.
            if (string.IsNullOrEmpty(profile))
            {
                return text;
            }
            StringBuilder masked = new StringBuilder();
            int cursor = 0;
            int found;
            while ((found = text.IndexOf(profile, cursor, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                masked.Append(text, cursor, found - cursor).Append("%USERPROFILE%");
                cursor = found + profile.Length;
            }
            return masked.Append(text, cursor, text.Length - cursor).ToString();
        }

        /// <summary>
        /// Reads columns by position: the item text is the time, subitem 1 the level and subitem 2
        /// the message, and a missing column becomes an empty string. A string Tag overrides the
        /// guessed source. Messages are masked here, so the view, the copies and the export all get
        /// masked text.
        /// </summary>
        private List<LogLine> AllLogLines()
        {
            List<LogLine> lines = new List<LogLine>(events.Items.Count);
            foreach (ListViewItem item in events.Items)
            {
                string level = item.SubItems.Count > 1 ? item.SubItems[1].Text ?? "" : "";
                string message = item.SubItems.Count > 2 ? item.SubItems[2].Text ?? "" : "";
                lines.Add(new LogLine
                {
                    Item = item,
                    Time = item.Text ?? "",
                    Level = level,
                    Kind = LogKind(level),
                    Source = item.Tag as string ?? LogSource(level, message),
                    Message = MaskPaths(message)
                });
            }
            return lines;
        }

        private void NoteLogEvent(string level, string message)
        {
            // On the logs page every new line refreshes the list; elsewhere
            // only errors earn the sidebar badge and a notice.
            if (logsPage != null)
            {
                RefreshLogsPage();
                return;
            }
            if (LogKind(level) != "error")
            {
                return;
            }
            // For example, the third unseen error gives the notice the title "3 errors"; the
            // message is masked before it is shown.
            unseenLogErrors++;
            if (logsNav != null)
            {
                logsNav.Badge = unseenLogErrors;
            }
            ShowNotice(unseenLogErrors > 1 ? unseenLogErrors + " errors" : "Error",
                "Something went wrong", MaskPaths(message), RalmevelUi.CoralText);
        }

        private string SelectedGameName()
        {
            ConnectorEntry entry = games.SelectedItem as ConnectorEntry;
            return entry != null && entry.Descriptor != null
                ? entry.Descriptor.DisplayName : "no game selected";
        }

        /// <summary>
        /// Does nothing unless the logs page and its view exist, which after CloseLogsPage they do
        /// not.
        /// </summary>
        private void RefreshLogsPage()
        {
            if (logsPage == null || logView == null)
            {
                return;
            }
            List<LogLine> all = AllLogLines();
            // The counts cover all lines before any filter, so the level tabs always show totals;
            // "ok" lines count as Info.
            int infoCount = all.Count(x => x.Kind == "info" || x.Kind == "ok");
            int warnCount = all.Count(x => x.Kind == "warn");
            int errorCount = all.Count(x => x.Kind == "error");
            logLevels.SetLabels("All " + all.Count, "Info " + infoCount,
                "Warn " + warnCount, "Error " + errorCount);

            string query = (logSearch.Text ?? "").Trim();
            int level = logLevels.SelectedIndex;
            // Level indexes 0 to 3 are All, Info, Warn and Error, matching the labels above. The
            // search is a case-insensitive substring check over time, level, source and message
            // joined by spaces, so "warn tik" matches a WARN line whose source is TikTok.
            List<LogLine> shown = all.Where(x =>
                (level == 0 || (level == 1 && (x.Kind == "info" || x.Kind == "ok"))
                    || (level == 2 && x.Kind == "warn") || (level == 3 && x.Kind == "error")) &&
                (query.Length == 0 || (x.Time + " " + x.Level + " " + x.Source + " " + x.Message)
                    .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // The empty text tells "no lines at all" apart from "a filter hides them all".
            logView.EmptyText = all.Count == 0
                ? "No log lines yet."
                : "No lines match. Clear the search or choose All.";
            logView.SetLines(shown);

            logSubtitle.Text = "Everything Viewer Link reports for " + SelectedGameName()
                + ". Copy or export it to send when something goes wrong.";

            // Mode 1 mirrors the last command and mode 2 the last response; any other mode leaves
            // logRaw as it is.
            if (logModes.SelectedIndex == 1)
            {
                SetRawLog(command.Text, "No effect has been sent for this game yet.");
            }
            else if (logModes.SelectedIndex == 2)
            {
                SetRawLog(response.Text, "No response from the game yet.");
            }
            ShowLogDetails();
        }

        /// <summary>
        /// CRLF is folded to LF first and every LF is then expanded, so mixed line endings all
        /// become CRLF without doubling existing pairs. Assigning only on change avoids resetting
        /// the text box's caret and scroll on every refresh.
        /// </summary>
        private void SetRawLog(string text, string empty)
        {
            string shown = string.IsNullOrEmpty(text)
                ? empty : MaskPaths(text).Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (logRaw.Text != shown)
            {
                logRaw.Text = shown;
            }
        }

        /// <summary>
        /// With no selection, the pane shows a hint and the copy button is disabled, since
        /// CopySelectedLogLine would have nothing to copy.
        /// </summary>
        private void ShowLogDetails()
        {
            LogLine line = logView == null ? null : logView.SelectedLine;
            if (line == null)
            {
                logDetailMeta.Text = "Select a line to see all of it.";
                logDetailText.Text = "";
                logCopyLine.Enabled = false;
                return;
            }
            string levelText;
            Color fore, back;
            LogView.LevelColors(line.Kind, out fore, out back, out levelText);
            // The raw level is added in parentheses, upper-cased, only when it differs from the
            // display label, so a level equal to the label is not repeated.
            logDetailMeta.Text = line.Time + "  ·  " + levelText
                + (line.Level.Length > 0 && !string.Equals(line.Level, levelText, StringComparison.OrdinalIgnoreCase)
                    ? " (" + line.Level.ToUpperInvariant() + ")" : "") + "  ·  " + line.Source;
            string text = line.Message.Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (logDetailText.Text != text)
            {
                logDetailText.Text = text;
            }
            logCopyLine.Enabled = true;
        }

        /// <summary>
        /// Pads the level to 5 and the source to 7 characters so the columns line up, and indents
        /// each later line of a multi-line message by the prefix width so it sits under the message
        /// column. Longer levels or sources are not cut.
        /// </summary>
        private static string LogLineText(LogLine line)
        {
            string levelText;
            Color fore, back;
            LogView.LevelColors(line.Kind, out fore, out back, out levelText);
            string prefix = line.Time + "  " + levelText.PadRight(5) + "  "
                + (line.Source ?? "").PadRight(7) + "  ";
            return prefix + line.Message.Replace("\r\n", "\n")
                .Replace("\n", "\r\n" + new string(' ', prefix.Length));
        }

        /// <summary>
        /// Builds the single text used by both copying and export: a header with game, connection,
        /// TikTok presence, session and line count, every line between 72-dash rules, then the last
        /// command and response, with paths masked.
        /// </summary>
        private string LogReport()
        {
            StringBuilder report = new StringBuilder();
            List<LogLine> all = AllLogLines();
            report.AppendLine("Viewer Link 2.17.86 log");
            report.AppendLine("Game: " + SelectedGameName()
                + (selectedGameId == null ? "" : " (" + selectedGameId + ")"));
            report.AppendLine("Connection: " + MaskPaths(connection.Text)
                + (string.IsNullOrEmpty(connectionDetail.Text) ? "" : " - " + MaskPaths(connectionDetail.Text)));
            report.AppendLine("TikTok: " + tiktokPresence);
            report.AppendLine("Viewer session: " + (webViewer == null ? "unknown" : MaskPaths(SessionLine())));
            // Local time formatted with the invariant culture gives the same timestamp layout on
            // every system locale.
            report.AppendLine("Copied: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + "  |  " + all.Count + " lines");
            report.AppendLine(new string('-', 72));
            foreach (LogLine line in all)
            {
                report.AppendLine(LogLineText(line));
            }
            report.AppendLine(new string('-', 72));
            report.AppendLine("Last command:");
            report.AppendLine(string.IsNullOrEmpty(command.Text) ? "(none)" : MaskPaths(command.Text));
            report.AppendLine();
            report.AppendLine("Last response:");
            report.AppendLine(string.IsNullOrEmpty(response.Text) ? "(none)" : MaskPaths(response.Text));
            return report.ToString();
        }

        /// <summary>
        /// When logStatus is null, the feedback is dropped.
        /// </summary>
        private void LogFeedback(string text, Color tone)
        {
            if (logStatus == null)
            {
                return;
            }
            logStatus.ForeColor = tone;
            logStatus.Text = text;
        }

        /// <summary>
        /// Any clipboard failure, for example another process holding the clipboard, becomes a
        /// retry hint instead of an exception.
        /// </summary>
        private void CopyToClipboard(string text, string done)
        {
            try
            {
                Clipboard.SetText(text);
                LogFeedback(done, RalmevelUi.Green);
            }
            catch (Exception)
            {
                LogFeedback("Couldn't reach the clipboard. Try again in a moment.", RalmevelUi.CoralText);
            }
        }

        private void CopyAllLogs()
        {
            // The count and LogReport both read events.Items, so the message matches the lines
            // that were copied.
            CopyToClipboard(LogReport(),
                "Copied " + events.Items.Count + " lines plus the last command and response. Paste them into a message.");
        }

        private void CopySelectedLogLine()
        {
            LogLine line = logView == null ? null : logView.SelectedLine;
            if (line != null)
            {
                CopyToClipboard(LogLineText(line), "Copied the selected line.");
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark. The saved path is masked in the status line so
        /// the profile folder does not show.
        /// </summary>
        private void ExportLogs()
        {
            using (SaveFileDialog save = new SaveFileDialog
            {
                Title = "Export Viewer Link log",
                Filter = "Text file (*.txt)|*.txt",
                FileName = "viewer-link-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss",
                    CultureInfo.InvariantCulture) + ".txt",
                OverwritePrompt = true,
                RestoreDirectory = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            })
            {
                // Cancelling leaves everything as it was and shows no feedback.
                if (save.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    File.WriteAllText(save.FileName, LogReport(), new UTF8Encoding(false));
                    LogFeedback("Saved " + MaskPaths(save.FileName) + ". Attach it to a message to send it.", RalmevelUi.Green);
                }
                catch (Exception ex)
                {
                    LogFeedback("Could not save the log: " + ex.Message, RalmevelUi.CoralText);
                }
            }
        }

        /// <summary>
        /// Uses the folder of core.LogFile when there is one. A missing core, an empty path or a
        /// path GetDirectoryName rejects falls back to a logs folder beside the executable.
        /// </summary>
        private void OpenLogFolder()
        {
            try
            {
                string folder = null;
                try
                {
                    if (core != null && !string.IsNullOrEmpty(core.LogFile))
                    {
                        folder = Path.GetDirectoryName(core.LogFile);
                    }
                }
                catch (Exception)
                {
                    folder = null;
                }
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                }
                // Creating the folder first means Explorer always has a folder to open; the quotes
                // keep paths with spaces together.
                Directory.CreateDirectory(folder);
                Process.Start("explorer.exe", "\"" + folder + "\"");
                LogFeedback("Opened the log folder.", RalmevelUi.Green);
            }
            catch (Exception ex)
            {
                LogFeedback("Could not open the log folder: " + ex.Message, RalmevelUi.CoralText);
            }
        }

        /// <summary>
        /// Does nothing when the logs page is not open.
        /// </summary>
        private void CloseLogsPage()
        {
            Panel panel = logsPage;
            if (panel == null)
            {
                return;
            }
            // Clearing logsPage first means CurrentPage no longer reports logs and NoteLogEvent
            // stops refreshing the list.
            logsPage = null;
            // Only one parked logs panel is kept. An older one, different from the panel being
            // parked, is removed from Controls and disposed.
            if (parkedLogs != null && parkedLogs != panel && !parkedLogs.IsDisposed)
            {
                Controls.Remove(parkedLogs);
                parkedLogs.Dispose();
            }
            // Hidden rather than disposed, so revisiting the page keeps its
            // filter, scroll position and any log lines that arrived since.
            panel.Visible = false;
            parkedLogs = panel;
            // The view moves to parkedLogView and logView becomes null, so RefreshLogsPage returns
            // early and ShowLogDetails sees no selection.
            parkedLogView = logView;
            logView = null;
            SyncNav();
        }
    }
}
