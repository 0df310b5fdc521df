/*
 * Drives the TikTok side of the main window and the owner and launch controls of the games page. A
 * two-second timer polls a status command off the UI thread. ApplyTikTokStatus checks each reply
 * against the current account context, normalizes it and pushes presence text and colors to the
 * account button, presence labels, page headers, the account page and the plan-block dialog. The
 * account page is built once per account context and is hidden rather than destroyed when left.
 * Its buttons run commands on the thread pool and marshal results back, sharing
 * currentTikTokStatus, its availability flag and tiktokConnected with the rest of the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ViewerControl.Desktop { internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Returns one user-facing sentence, testing conditions in a fixed priority: missing data
        /// or service, plan block, configuration, link, then connected sub-states matched on
        /// prefixes of the server's state text, then disconnected states. The order matters because
        /// a blocked plan wins even when the account is linked and running. Example: with running
        /// and connected both true and state "TikTok trigger saved; …", the queued-trigger sentence
        /// is returned.
        /// </summary>
        private static string TikTokConnectionDescription(Dictionary<string, object> data, bool serviceAvailable) {
            if (data == null || !serviceAvailable) return "Viewer Link cannot check your TikTok connection. Check your internet connection; we will retry automatically.";
            if (TikFlag(TikTokPlan(data), "connectionBlocked")) return "LIVE connection paused. Review your plan or enabled triggers, then connect again.";
            if (!TikFlag(data, "configured")) return "TikTok sign-in is currently unavailable. Contact Viewer Link support if this continues.";
            if (!TikFlag(data, "linked")) return "Log in to TikTok to link your account, then connect when you are LIVE.";
            // Convert.ToString turns a null object into an empty string, so the prefix tests below
            // never run on null.
            string state = Convert.ToString(PlanValue(data, "state"));
            bool running = TikFlag(data, "running");
            // Connected counts only while running, so a leftover connected flag with running false
            // falls through to the disconnected texts.
            bool connected = running && TikFlag(data, "connected");
            if (connected) {
                if (state.StartsWith("TikTok effect not admitted:", StringComparison.OrdinalIgnoreCase))
                    return "LIVE connected. An effect could not run; open Logs for details.";
                if (state.StartsWith("Receiving TikTok; effects wait", StringComparison.OrdinalIgnoreCase))
                    return "LIVE connected. Start your Viewer Link game session to send effects.";
                if (state.StartsWith("TikTok trigger saved;", StringComparison.OrdinalIgnoreCase))
                    return "LIVE connected. A queued trigger is waiting for your game session to reconnect.";
                // Both words may appear anywhere and in any case, so a state such as "Pending
                // trigger stopped" matches.
                if (state.IndexOf("pending", StringComparison.OrdinalIgnoreCase) >= 0 && state.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "LIVE connected. A queued trigger was stopped because your account, session or effects changed.";
                if (state == "Event processing error.") return "LIVE connected. An event could not be processed; open Logs for details.";
                return "LIVE connected. Gifts and supported events can trigger your configured effects.";
            }
            // The ended check comes before the running checks, so it applies whether or not
            // running is still set.
            if (state == "TikTok reported LIVE ended.") return "Your TikTok LIVE has ended. Go LIVE again, then reconnect if needed.";
            if (running && state.StartsWith("Connection interrupted.", StringComparison.OrdinalIgnoreCase))
                return "The LIVE connection was interrupted. Reconnecting automatically...";
            if (running && (state.StartsWith("Connecting to @", StringComparison.OrdinalIgnoreCase) || state.StartsWith("LIVE room found.", StringComparison.OrdinalIgnoreCase)))
                return "Connecting to your TikTok LIVE. Keep your broadcast running.";
            if (!running) return "LIVE disconnected. Go LIVE on TikTok, then choose Connect LIVE.";
            // Reached only while running with a state that matches none of the known prefixes.
            return "Not connected to TikTok LIVE yet. Check that your account is LIVE; Viewer Link is still trying to connect.";
        }
        /// <summary>
        /// Builds the warning body from plan fields. It uses triggerLimit and activeTriggers when
        /// those keys exist and falls back to giftMappingLimit and activeGiftMappings otherwise. A
        /// null limit reads as unlimited, and any tier other than "ultimate" or "pro" is labelled
        /// Free. Example: tier "pro", triggerLimit 5 and activeTriggers 7 give "Your Pro plan
        /// allows 5 enabled triggers … You currently have 7."
        /// </summary>
        private static string TikTokPlanBlockText(Dictionary<string, object> plan) {
            string tierName = Convert.ToString(PlanValue(plan, "tier"));
            string tierLabel = tierName == "ultimate" ? "Ultimate" : tierName == "pro" ? "Pro" : "Free";
            // ContainsKey picks the key, so a triggerLimit that is present but null means
            // unlimited instead of falling back.
            object triggerLimit = plan != null && plan.ContainsKey("triggerLimit") ? PlanValue(plan, "triggerLimit") : PlanValue(plan, "giftMappingLimit");
            int enabledCount = plan != null && plan.ContainsKey("activeTriggers") ? PlanNumber(plan, "activeTriggers") : PlanNumber(plan, "activeGiftMappings");
            string desc = triggerLimit == null
                ? "Your " + tierLabel + " plan includes unlimited triggers."
                : "Your " + tierLabel + " plan allows " + Convert.ToString(triggerLimit) + " enabled triggers across all games, gifts and likes together. You currently have " + enabledCount + ".";
            if (PlanNumber(plan, "multiEffectEnabledTriggers") > 0)
                desc += " " + PlanNumber(plan, "multiEffectEnabledTriggers") + " enabled trigger(s) send more than one effect, which needs Ultimate.";
            int unsupported = PlanNumber(plan, "unsupportedEnabledMappings");
            if (unsupported > 0) {
                List<string> kinds = new List<string>();
                object rawUnsupported = PlanValue(plan, "unsupportedEnabledKinds");
                // Strings are themselves enumerable, so they are excluded here to avoid walking
                // characters. Only kinds found in TikTokTriggerKinds are named, and the others
                // still count toward the number shown.
                if (rawUnsupported is System.Collections.IEnumerable && !(rawUnsupported is string))
                    foreach (object rawKind in (System.Collections.IEnumerable)rawUnsupported) {
                        string kind = rawKind as string;
                        if (Array.IndexOf(TikTokTriggerKinds, kind) >= 0) kinds.Add(TikTokTriggerName(kind));
                    }
                // The count comes from a separate field, so it can exceed the number of kinds
                // listed after the colon.
                desc += "\n\n" + unsupported + " enabled mapping(s) use events outside this plan" + (kinds.Count > 0 ? ": " + string.Join(", ", kinds.ToArray()) : "") + ". Turn those mappings off too.";
            }
            return desc + "\n\nUpdate your payment or plan, or edit your TikTok mappings to fit this allowance. Your saved choices stay unchanged. Then click Connect LIVE again.";
        }
        /// <summary>
        /// Shows or refreshes a modeless warning while the plan reports connectionBlocked. When
        /// explicitAttempt is true (the Connect LIVE click), an open dialog is brought forward and
        /// a dismissed one reappears. Poll-driven calls pass false and show it once, until
        /// ApplyTikTokStatus sees the block clear and resets tiktokPlanBlockNotified.
        /// </summary>
        private void ShowTikTokPlanBlock(bool explicitAttempt) {
            Dictionary<string, object> plan = TikTokPlan(currentTikTokStatus);
            // Nothing is shown while status is unavailable, because currentTikTokStatus may then
            // be a fallback copy.
            if (!currentTikTokStatusAvailable || !TikFlag(plan, "connectionBlocked") || closing) return;
            if (tiktokPlanBlockDialog != null && !tiktokPlanBlockDialog.IsDisposed) {
                UpdateTikTokPlanBlockMessage(plan);
                if (explicitAttempt) tiktokPlanBlockDialog.Activate();
                return;
            }
            // Keeps background polls from reopening a dialog the user already dismissed.
            if (tiktokPlanBlockNotified && !explicitAttempt) return;
            tiktokPlanBlockNotified = true;
            Form dialog = new Form {
                Text = "TikTok connection needs attention", AccessibleName = "TikTok plan connection warning",
                ClientSize = new Size(620, 300), StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, AutoScaleMode = AutoScaleMode.None
            };
            Label title = PageKit.Text("Update your plan or adjust your mappings", RalmevelUi.Cream, 17f);
            title.SetBounds(22, 20, 576, 32);
            Label body = PageKit.Text(TikTokPlanBlockText(plan), RalmevelUi.Body, 13.5f);
            body.AccessibleName = "TikTok plan connection explanation"; body.SetBounds(22, 66, 576, 170);
            // Measures the wrapped text at 576 px with unbounded height and adds 8 px of slack.
            // The dialog is 66 px above the text plus 76 px for the button row. Example: text
            // measuring 112 px gives a 120 px body and a client height of 262.
            int height = TextRenderer.MeasureText(body.Text, body.Font, new Size(576, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 8;
            body.Height = height;
            dialog.ClientSize = new Size(620, 66 + height + 76);
            RalmevelButton billing = PageKit.Button("Manage payment", RalmevelButton.Kind.Primary); billing.AccessibleName = "Manage payment";
            RalmevelButton mappings = PageKit.Button("Edit TikTok mappings", RalmevelButton.Kind.Ghost); mappings.AccessibleName = "Edit TikTok mappings";
            RalmevelButton close = PageKit.Button("Dismiss", RalmevelButton.Kind.Ghost); close.AccessibleName = "Dismiss TikTok plan warning";
            billing.SetBounds(22, body.Bottom + 18, 170, 40); mappings.SetBounds(204, body.Bottom + 18, 225, 40); close.SetBounds(441, body.Bottom + 18, 157, 40);
            dialog.Controls.AddRange(new Control[] { title, body, billing, mappings, close });
            dialog.CancelButton = close;
            // With StartPosition set to Manual, this centers the dialog over the main window's
            // current bounds.
            dialog.Location = new Point(Left + (Width - dialog.Width) / 2, Top + (Height - dialog.Height) / 2);
            tiktokPlanBlockDialog = dialog; tiktokPlanBlockMessage = body;
            // Clears the shared fields only if they still point to this dialog, so an older dialog
            // closing late cannot detach a newer one.
            dialog.FormClosed += delegate { if (tiktokPlanBlockDialog == dialog) { tiktokPlanBlockDialog = null; tiktokPlanBlockMessage = null; } dialog.Dispose(); };
            // Each action closes the dialog before opening its target, so the FormClosed cleanup
            // runs first.
            billing.Click += delegate { dialog.Close(); OpenPlanPopup(); };
            mappings.Click += delegate { dialog.Close(); ShowPage("tiktok"); };
            close.Click += delegate { dialog.Close(); };
            dialog.Show(this);
        }
        /// <summary>
        /// Updates an open warning in place and returns early when the text is unchanged, which
        /// skips re-layout on polls that bring nothing new. It resizes with the same formula as at
        /// creation, using the label's current width.
        /// </summary>
        private void UpdateTikTokPlanBlockMessage(Dictionary<string, object> plan) {
            Form dialog = tiktokPlanBlockDialog; Label body = tiktokPlanBlockMessage; if (dialog == null || body == null) return;
            string text = TikTokPlanBlockText(plan); if (body.Text == text) return; body.Text = text;
            int height = TextRenderer.MeasureText(text, body.Font, new Size(body.Width, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 8;
            body.Height = height; dialog.ClientSize = new Size(620, 66 + height + 76);
            // Moves the controls that are Buttons down to sit 18 px below the resized text.
            foreach (Control child in dialog.Controls) if (child is Button) child.Top = body.Bottom + 18;
        }
        /// <summary>
        /// Checks a raw status reply and returns null to mean unavailable. That happens for empty
        /// data, a non-bool flag, a linked account without a usable username (blank, over 120
        /// characters, or containing CR, LF or NUL), or a state that is not a string or runs past
        /// 2000 characters. Otherwise it returns a copy in which all four flags exist as bools,
        /// username is non-null and state has a default. Example: {"linked": "true"} returns null
        /// because the value is a string.
        /// </summary>
        private static Dictionary<string, object> NormalizeTikTokStatus(Dictionary<string, object> data) {
            if (data == null || data.Count == 0) return null;
            Dictionary<string, object> valid = new Dictionary<string, object>(data); object raw;
            string[] booleans = new string[] { "configured", "linked", "running", "connected" };
            for (int i = 0; i < booleans.Length; i++) {
                string name = booleans[i];
                if (data.TryGetValue(name, out raw) && !(raw is bool)) return null;
                // A missing flag leaves raw at null after TryGetValue fails, so it is stored as
                // false.
                valid[name] = raw is bool && (bool)raw;
            }
            string username = data.TryGetValue("username", out raw) ? raw as string : null;
            // The username is only checked when linked. An unlinked reply with a non-string
            // username is stored as "".
            if (TikFlag(valid, "linked") && (string.IsNullOrWhiteSpace(username) || username.Length > 120 || username.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0)) return null;
            valid["username"] = username ?? "";
            // raw is null when state is absent, which selects the default text on the next line.
            if (data.TryGetValue("state", out raw) && (!(raw is string) || ((string)raw).Length > 2000)) return null;
            valid["state"] = raw as string ?? "Checking TikTok connection…";
            return valid;
        }
        /// <summary>
        /// Applies one status reply and fans it out to every TikTok view, touching controls
        /// directly, so callers marshal onto the UI thread first. Data tagged for another account
        /// is discarded. When a reply is unusable, the last good status is kept with its connection
        /// flags forced off, and tiktokConnected is then recomputed.
        /// </summary>
        private void ApplyTikTokStatus(Dictionary<string, object> data) {
            string account = CurrentPageAccountContext();
            // Switching accounts drops the cached status so the previous account's data cannot
            // serve as the fallback below.
            if (account == null || currentTikTokStatusContext != account) currentTikTokStatus = null;
            string dataAccount = PlanValue(data, "_tiktokProfileContext") as string;
            if (dataAccount != null && dataAccount != account) data = null; // An older request cannot update state for a different account.
            // The stored context follows whatever data was accepted, so later replies are compared
            // against it.
            if (data != null) currentTikTokStatusContext = dataAccount;
            else if (currentTikTokStatus == null) currentTikTokStatusContext = null;
            data = NormalizeTikTokStatus(data);
            currentTikTokStatusAvailable = data != null;
            // Example: a poll succeeds and the next one fails. The copy keeps linked and username,
            // so the button still shows the handle, but it reads DISCONNECTED and the state says
            // it is rechecking. With no earlier status, data stays null.
            if (data == null && currentTikTokStatus != null) {
                data = new Dictionary<string, object>(currentTikTokStatus);
                data["connected"] = false;
                data["running"] = false;
                data["state"] = "Viewer Link is unavailable. Rechecking automatically.";
            }
            currentTikTokStatus = data;
            // A block only counts when it comes from a fresh reply, not from the fallback copy.
            bool blocked = currentTikTokStatusAvailable && TikFlag(TikTokPlan(data), "connectionBlocked");
            bool previousConnected = tiktokConnected;
            tiktokConnected = !blocked && TikFlag(data, "connected") && TikFlag(data, "running") && TikFlag(data, "linked");
            // The disconnect notice fires only on a connected-to-disconnected transition that was
            // not caused by a plan block, since the plan dialog covers that case. Reconnecting
            // hides a notice only when the visible one is this TikTok notice.
            if (previousConnected && !tiktokConnected && !blocked)
                ShowNotice("TikTok LIVE", "TikTok disconnected", "LIVE event triggers stop until it reconnects.", RalmevelUi.CoralText);
            else if (tiktokConnected && !previousConnected && noticeShown && noticeCard != null && noticeCard.Caption == "TikTok LIVE")
                HideNotice();
            // Indexing username directly relies on normalized status, which always carries that
            // key.
            string user = TikFlag(data, "linked") ? "@" + Convert.ToString(data["username"]) : "TIKTOK";
            tiktokPresence = user + " · " + (tiktokConnected ? "CONNECTED" : "DISCONNECTED");
            if (tiktokAccountButton != null) {
                tiktokAccountButton.Text = tiktokPresence;
                tiktokAccountButton.AccessibleName = tiktokPresence;
                tiktokAccountButton.Variant = tiktokConnected ? RalmevelButton.Kind.Primary : RalmevelButton.Kind.Ghost;
            }
            foreach (Label presenceLabel in tiktokPresenceLabels) {
                presenceLabel.Text = tiktokPresence;
                presenceLabel.ForeColor = tiktokConnected ? RalmevelUi.Green : RalmevelUi.Coral;
            }
            // Iterates a copy so a header that leaves the list through its Disposed handler cannot
            // break the loop.
            foreach (PageHeader header in tiktokHeaders.ToArray()) UpdateTikTokHeader(header);
            if (tiktokAccountUpdate != null) tiktokAccountUpdate(data);
            if (sparksPlanChanged != null) sparksPlanChanged();
            RefreshShellStatus();
            RefreshSetupAccounts();
            // With a fresh plan that is not blocked, the notify flag resets and any open warning
            // closes. If the plan is missing or status is unavailable, neither happens and an open
            // dialog stays.
            if (blocked) ShowTikTokPlanBlock(false);
            else if (currentTikTokStatusAvailable && TikTokPlan(data) != null) { tiktokPlanBlockNotified = false; if (tiktokPlanBlockDialog != null) tiktokPlanBlockDialog.Close(); }
        }
        /// <summary>
        /// Calling it again has no effect while the timer exists. It polls once immediately, then
        /// every 2000 ms on the UI thread.
        /// </summary>
        private void StartTikTokStatus() {
            if (tiktokStatusTimer != null) return;
            tiktokStatusTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            tiktokStatusTimer.Tick += delegate { PollTikTokStatus(); };
            tiktokStatusTimer.Start(); PollTikTokStatus();
        }
        private void StopTikTokStatus() {
            if (tiktokStatusTimer != null) { tiktokStatusTimer.Stop(); tiktokStatusTimer.Dispose(); tiktokStatusTimer = null; }
        }
        /// <summary>
        /// RefreshSetupAccounts runs on every tick. tiktokStatusBusy allows only one request in
        /// flight, and a tick during a request does nothing more. The captured context is compared
        /// when the reply lands. If the account changed meanwhile, null is applied, which
        /// ApplyTikTokStatus treats as unavailable.
        /// </summary>
        private void PollTikTokStatus() {
            RefreshSetupAccounts();
            if (tiktokStatusBusy || closing) return;
            tiktokStatusBusy = true;
            string context = CurrentPageAccountContext();
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> data = null;
                // Any exception from the command becomes null data, which later reads as
                // unavailable.
                try { data = webViewer.TikTokCommand("status"); } catch { data = null; }
                if (IsDisposed || closing) return;
                // BeginInvoke throws InvalidOperationException when the window handle is gone;
                // that case is ignored.
                try { BeginInvoke((Action)delegate { tiktokStatusBusy = false; if (context == null || context != CurrentPageAccountContext()) ApplyTikTokStatus(null); else ApplyTikTokStatus(data); }); }
                catch (InvalidOperationException) { }
            });
        }
        /// <summary>
        /// Shows the account page for the current account context. A page built for another
        /// context, or any page when the context is null, is removed and disposed. A visible page
        /// is brought forward, a parked page is reattached, and otherwise a new page is built.
        /// </summary>
        private void OpenTikTokAccount() {
            string context = CurrentPageAccountContext();
            if ((tiktokAccountPage != null || parkedTikTokAccountPage != null) && (context == null || context != tiktokAccountPageContext)) { Panel oldPanel = tiktokAccountPage ?? parkedTikTokAccountPage; tiktokAccountPage = parkedTikTokAccountPage = null; Controls.Remove(oldPanel); oldPanel.Dispose(); }
            if (tiktokAccountPage != null) { tiktokAccountPage.BringToFront(); SyncNav(); return; }
            if (parkedTikTokAccountPage != null && !parkedTikTokAccountPage.IsDisposed) {
                tiktokAccountPage = parkedTikTokAccountPage; parkedTikTokAccountPage = null; tiktokAccountPage.Visible = true;
                // A reattached page is first filled from cached status and then polled for a fresh
                // reply.
                tiktokAccountPage.BringToFront(); if (tiktokAccountUpdate != null) tiktokAccountUpdate(currentTikTokStatus); PollTikTokStatus(); SyncNav(); return;
            }
            tiktokAccountPageContext = context;
            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, Padding = new Padding(24), AccessibleName = "TikTok account connection" };
            tiktokAccountPage = page;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = RalmevelUi.Ink, Margin = Padding.Empty, Padding = Padding.Empty };
            // Rows: a 76 px header, a 340 px connection card, and the remainder for empty space.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 340));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(root);
            PageHeader header = new PageHeader("TikTok account", "Sign in with TikTok and connect your LIVE so supported events can trigger effects.") { Dock = DockStyle.Fill };
            RegisterTikTokHeader(header);
            root.Controls.Add(header, 0, 0);
            RoundCard connection = new RoundCard { Dock = DockStyle.Fill, Margin = Padding.Empty, Heading = "Connection" };
            root.Controls.Add(connection, 0, 1);
            Label details = PageKit.Text("", RalmevelUi.Body, 13.5f);
            details.AccessibleName = "TikTok connection status";
            FlowLayoutPanel actions = new FlowLayoutPanel { WrapContents = true, BackColor = RalmevelUi.Card, Margin = Padding.Empty, Padding = Padding.Empty };
            Theme.Lock(actions);
            Func<string, RalmevelButton.Kind, Button> addAction = delegate(string text, RalmevelButton.Kind kind) {
                RalmevelButton button = PageKit.Button(text, kind);
                button.Margin = new Padding(0, 0, 8, 8);
                actions.Controls.Add(button);
                return button;
            };
            Button login = addAction("Log in to TikTok", RalmevelButton.Kind.Primary);
            Button connect = addAction("Connect LIVE", RalmevelButton.Kind.Primary);
            Button disconnect = addAction("Disconnect", RalmevelButton.Kind.Ghost);
            Button unlink = addAction("Unlink account", RalmevelButton.Kind.Ghost);
            Label result = PageKit.Text("", RalmevelUi.Muted, 13f);
            result.AccessibleName = "TikTok account action result";
            connection.Controls.AddRange(new Control[] { details, actions, result });
            // Lays out from the bottom up: result at the bottom, actions above it with an 8 px
            // gap, and details filling from y 56. Example: a 700×340 card gives width 660, details
            // height 164, actions at y 228 and result at y 284.
            connection.Arrange += delegate {
                int width = Math.Max(60, connection.Width - 40);
                int height = connection.Height;
                details.SetBounds(20, 56, width, Math.Max(20, height - 56 - 60 - 44 - 16));
                actions.SetBounds(20, height - 60 - 44 - 8, width, 52);
                result.SetBounds(20, height - 56, width, 44);
            };
            // busy belongs to this page instance and is shared by the update hook and the command
            // closure.
            bool busy = false;
            // This delegate is the hook ApplyTikTokStatus calls. It ignores calls after the page
            // is disposed or the account context changes. Connect needs linked, configured and not
            // running, and every button except login also depends on the link or run state.
            tiktokAccountUpdate = delegate(Dictionary<string, object> data) {
                if (page.IsDisposed || context != CurrentPageAccountContext()) return;
                bool linked = TikFlag(data, "linked");
                bool configured = TikFlag(data, "configured");
                bool running = TikFlag(data, "running");
                details.Text = (linked ? "Signed in as @" + data["username"] + "\n" : "") + TikTokConnectionDescription(data, currentTikTokStatusAvailable) + "\n\nGreen means LIVE is connected; red means disconnected.\nChoose your gift and event effects on the TikTok triggers page.";
                login.Enabled = !busy;
                connect.Enabled = !busy && linked && configured && !running;
                disconnect.Enabled = !busy && running;
                unlink.Enabled = !busy && linked;
            };
            // Runs one command at a time off the UI thread. A start while a fresh plan is blocked
            // opens the warning instead of calling the service.
            Action<string> command = delegate(string action) {
                if (busy || context != CurrentPageAccountContext()) return;
                if (action == "start" && currentTikTokStatusAvailable && TikFlag(TikTokPlan(currentTikTokStatus), "connectionBlocked")) { ShowTikTokPlanBlock(true); return; }
                busy = true; result.Text = "Working..."; tiktokAccountUpdate(currentTikTokStatus);
                ThreadPool.QueueUserWorkItem(delegate {
                    Dictionary<string, object> data = null; string error = null;
                    try { data = webViewer.TikTokCommand(action); }
                    catch (Exception ex) { error = ex.Message; }
                    // After a failed start, a status fetch lets the block state be applied and the
                    // warning shown below.
                    if (error != null && action == "start") try { data = webViewer.TikTokCommand("status"); } catch { }
                    if (page.IsDisposed || closing) return;
                    try {
                        page.BeginInvoke((Action)delegate {
                            if (page.IsDisposed || context != CurrentPageAccountContext()) return;
                            busy = false;
                            result.Text = error ?? "";
                            // A link reply carries a sign-in address. Only an absolute http or
                            // https address is opened, and Process.Start hands it to the default
                            // browser. Status is not applied here; the poll below picks up the
                            // finished sign-in.
                            if (error == null && action == "link") {
                                try {
                                    Uri linkUri;
                                    if (!Uri.TryCreate(webViewer.TikTokLinkUrl(data), UriKind.Absolute, out linkUri) || (linkUri.Scheme != Uri.UriSchemeHttps && linkUri.Scheme != Uri.UriSchemeHttp))
                                        throw new InvalidOperationException("The TikTok sign-in link is not a web address.");
                                    Process.Start(linkUri.AbsoluteUri); result.Text = "Complete TikTok sign-in in your browser. This page updates automatically.";
                                }
                                catch (Exception ex) { result.Text = ex.Message; }
                            } else if (error == null) ApplyTikTokStatus(data);
                            else if (action == "start" && data != null) { ApplyTikTokStatus(data); ShowTikTokPlanBlock(true); }
                            // Refreshes the buttons now that busy is false.
                            if (tiktokAccountUpdate != null) tiktokAccountUpdate(currentTikTokStatus);
                            PollTikTokStatus();
                        });
                    }
                    catch (InvalidOperationException) { }
                });
            };
            login.Click += delegate { command("link"); };
            connect.Click += delegate { command("start"); };
            disconnect.Click += delegate { command("stop"); };
            unlink.Click += delegate { command("unlink"); };
            // Disposal clears whichever field still holds this page, and the update hook, so later
            // status applies skip it.
            page.Disposed += delegate { if (tiktokAccountPage == page) tiktokAccountPage = null; if (parkedTikTokAccountPage == page) parkedTikTokAccountPage = null; tiktokAccountUpdate = null; };
            // The page is added before the first update, and the poll then replaces the cached
            // text.
            Controls.Add(page); page.BringToFront(); tiktokAccountUpdate(currentTikTokStatus); PollTikTokStatus(); SyncNav();
        }
        private void CloseTikTokAccount() {
            Panel page = tiktokAccountPage;
            if (page == null) return;
            // Leaving hides the page instead of destroying it. A later return
            // moves that exact instance back on screen.
            tiktokAccountPage = null; parkedTikTokAccountPage = page; page.Visible = false; SyncNav();
        }
        /// <summary>
        /// A TikTok page header shows the account's LIVE presence as its pill, kept current by
        /// ApplyTikTokStatus. A disposed header leaves the list.
        /// </summary>
        private void RegisterTikTokHeader(PageHeader header) {
            tiktokHeaders.Add(header);
            header.Disposed += delegate { tiktokHeaders.Remove(header); };
            // Paints the current presence right away so a new header does not wait for the next
            // status.
            UpdateTikTokHeader(header);
        }
        private void UpdateTikTokHeader(PageHeader header) {
            // Connected uses the select fill and text colors; any other state uses the danger fill
            // with coral text.
            header.SetPill(tiktokPresence, tiktokConnected ? RalmevelUi.SelectFill : RalmevelUi.DangerFill, tiktokConnected ? RalmevelUi.SelectText : RalmevelUi.CoralText);
            header.AccessibleDescription = "TikTok " + tiktokPresence;
        }
        /// <summary>
        /// Loads the linked TikTok account's avatar into the sidebar's TikTok card. Only an address on
        /// TikTok's image hosts is fetched. A new account or address starts a new generation, so a load
        /// still in flight for the old one is dropped when it returns; a finished load, even a failed
        /// one, is not asked for again for a minute.
        /// </summary>
        private void RefreshTikTokAccountPhoto() {
            if (tiktokStatusCard == null) return;
            Dictionary<string, object> status = currentTikTokStatus;
            Uri uri = TikFlag(status, "linked") ? StreamerIdentity.TrustedAvatar("tiktok", Convert.ToString(PlanValue(status, "avatar"))) : null;
            // The key joins username and address with a newline, so a change to either resets the
            // photo. It is null when unlinked or when no avatar address is accepted.
            string key = uri == null ? null : Convert.ToString(PlanValue(status, "username")) + "\n" + uri.AbsoluteUri;
            if (key != tiktokPhotoKey) {
                // Bumping the generation makes any load still running for the previous key discard
                // its result.
                tiktokPhotoKey = key; tiktokPhotoGeneration++; tiktokPhotoPending = false; tiktokPhotoRetry = DateTime.MinValue;
                tiktokStatusCard.Photo = null;
                if (tiktokAccountPhoto != null) { tiktokAccountPhoto.Dispose(); tiktokAccountPhoto = null; }
            }
            // Stops if there is no address, a photo is already shown, a load is in flight, the
            // retry time has not passed or the window is closing.
            if (uri == null || tiktokAccountPhoto != null || tiktokPhotoPending || DateTime.UtcNow < tiktokPhotoRetry || closing) return;
            tiktokPhotoPending = true;
            int requested = tiktokPhotoGeneration;
            LoadAvatar(uri, delegate(Bitmap image) {
                // A stale result is disposed. Pending is cleared only when the generation still
                // matches, that is, when the card is gone, because a newer key already reset it
                // otherwise.
                if (requested != tiktokPhotoGeneration || tiktokStatusCard == null) {
                    if (image != null) image.Dispose();
                    if (requested == tiktokPhotoGeneration) tiktokPhotoPending = false;
                    return;
                }
                tiktokPhotoPending = false;
                tiktokPhotoRetry = DateTime.UtcNow.AddSeconds(60);
                tiktokAccountPhoto = image;
                tiktokStatusCard.Photo = image;
            });
        }
        /// <summary>
        /// Adds a footer button shown only for the five listed game ids. It rebuilds its menu on
        /// each click from selectedGameId. One id gets three admin items sent through core.Enqueue,
        /// and each other id gets one item that calls a connector method chosen by name through
        /// reflection.
        /// </summary>
        private void BuildGameOwnerControls(FlowLayoutPanel footer) {
            RalmevelButton controls = new RalmevelButton("GAME CONTROLS", RalmevelButton.Kind.Ghost, "pad") { AutoSize = true, FaceHeight = 40, Height = 44, IconSize = 18, Margin = new Padding(12, 0, 0, 0), Visible = false, Surface = RalmevelUi.Ink };
            ContextMenuStrip menu = new ContextMenuStrip();
            RalmevelUi.StyleMenu(menu);
            Action refresh = delegate {
                ConnectorEntry selected = games.SelectedItem as ConnectorEntry;
                string visibleGameId = selected == null ? "" : selected.Descriptor.GameId;
                // Visibility and label follow the list selection each time it changes.
                controls.Visible = new[] { "bo3_zombies", "gta_v_story", "lethal_company", "happy_wheels_steam", "pokemon_hgss" }.Contains(visibleGameId);
                controls.Text = visibleGameId == "bo3_zombies" ? "BO3 CONTROLS" : "GAME CONTROLS";
                controls.AccessibleName = visibleGameId == "bo3_zombies" ? "BO3 streamer controls" : "Selected game owner controls";
            };
            games.SelectedIndexChanged += delegate { refresh(); };
            controls.Click += delegate {
                menu.Items.Clear();
                var connector = core.Connector;
                if (connector == null) return;
                if (selectedGameId == "bo3_zombies") {
                    // Each item captures its own effect id. The quick-restart item asks for Yes
                    // before queueing, and a refused enqueue shows its reason.
                    foreach (string[] action in new[] { new[] { "PANIC RESET", "panic" }, new[] { "TOGGLE SAFETY MODE", "safety" }, new[] { "QUICK RESTART", "quick_restart" } }) {
                        string effectId = action[1]; ToolStripMenuItem item = new ToolStripMenuItem(action[0]); menu.Items.Add(item);
                        item.Click += delegate {
                            // Checks the selection again at click time, since it may have changed
                            // after the menu was built.
                            if (selectedGameId != "bo3_zombies") return;
                            if (effectId == "quick_restart" && MessageBox.Show(this, "Restart the current BO3 match?", "Quick Restart", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                            string consequence, reason;
                            if (!core.Enqueue(effectId, new Dictionary<string, object>(), "manual_bo3_admin", null, out consequence, out reason)) { requestState.Text = "BO3 CONTROL UNAVAILABLE"; response.Text = reason; }
                        };
                    }
                } else {
                    // Maps the selected id to a method name. Any id not named here falls to
                    // ShowOwnerControls.
                    string method = selectedGameId == "pokemon_hgss" ? "EmergencyStop" : selectedGameId == "gta_v_story" ? "Resume" : selectedGameId == "lethal_company" ? "Arm" : "ShowOwnerControls";
                    ToolStripMenuItem item = new ToolStripMenuItem(selectedGameId == "pokemon_hgss" ? "EMERGENCY STOP: PENDING EFFECTS / MOVEMENT" : selectedGameId == "gta_v_story" ? "RESUME AFTER EMERGENCY STOP" : selectedGameId == "lethal_company" ? "ARM PRIVATE HOST" : "HAPPY WHEELS PLAY / PAUSE / OVERLAY"); menu.Items.Add(item);
                    item.Click += delegate {
                        // Ignores the click if the connector was replaced after the menu was
                        // built.
                        if (!ReferenceEquals(connector, core.Connector)) return;
                        // EmergencyStop skips the online-access check; every other method needs
                        // it.
                        if (method != "EmergencyStop" && !core.OnlineAccessAllowed) { response.Text = core.OnlineAccessReason; return; }
                        // GetMethod finds a public method by name on the runtime type. Arm gets
                        // one null argument; if it returns false, args[0] is shown, which
                        // reflection fills in when that parameter is by-reference.
                        // GetBaseException reveals the inner error rather than the reflection
                        // wrapper.
                        try { var methodInfo = connector.GetType().GetMethod(method); if (methodInfo == null) throw new InvalidOperationException("Owner control is unavailable in this connector."); object[] args = method == "Arm" ? new object[] { null } : new object[0]; object output = methodInfo.Invoke(connector, args); response.Text = output is bool && !(bool)output ? (method == "Arm" ? Convert.ToString(args[0]) : "Connect the game before requesting resume.") : "Owner control requested. Check the game's status for acknowledgment."; } catch (Exception exc) { response.Text = exc.GetBaseException().Message; }
                    };
                }
                // Opens the menu directly below the button.
                menu.Show(controls, 0, controls.Height);
            };
            footer.Controls.Add(controls);
            refresh();
            // The menu is not a child control, so it is disposed when the window closes.
            FormClosed += delegate { menu.Dispose(); };
        }
        /// <summary>
        /// Wires the launch row: a monospaced path field, browse and launch buttons, a path that
        /// follows the game selection, and a tooltip that mirrors the launch message.
        /// </summary>
        private void BuildGameLaunchControls(GameCard card, Panel models) {
            models.Controls.Add(gameFileCaption);
            gameLaunchPath.Font = new Font("Consolas", 9.5f); pathField = new RalmevelField(gameLaunchPath, null, "EXE", false);
            chooseGame = new RalmevelButton("Browse…", RalmevelButton.Kind.Ghost, "folder") { AccessibleName = "Choose game executable" };
            card.AttachLaunchRow(pathField, chooseGame, launchGame, launchMessage);
            chooseGame.Click += delegate { ChooseGameExecutable(); };
            launchGame.Click += delegate { LaunchSelectedGame(); };
            games.SelectedIndexChanged += delegate { RefreshGameLaunchPath(); };
            launchMessage.TextChanged += delegate { hints.SetToolTip(launchMessage, launchMessage.Text); };
            // Fills the path for the game already selected.
            RefreshGameLaunchPath();
     }
}}
