/*
 * Builds, reuses and tears down the settings page that the main window shows in place of its other
 * pages. OpenSetupPage first checks whether an existing page still matches the current account
 * context. It then raises the live page, restores a parked one and runs setupResume, or builds a
 * new scrolling panel of cards. Buttons run through SetupAction, while account, listing and owner
 * checks run on thread-pool workers and post results back to the UI thread, where OwnsSetupPage
 * drops results for a page that has since been replaced. Closures stored in window fields point at
 * the newest page, and handlers attached to window-wide events and to the profile sync object are
 * detached when the panel is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;
namespace ViewerControl.Desktop {
internal sealed partial class MainWindow : Form {
    void OpenSetupPage() {
        // The context is read before any reuse check so that a page built under a different
        // account context can be discarded below.
        var context = CurrentPageAccountContext();
        if (setupPage != null || parkedSetupPage != null) {
            // A page is discarded when no context is available while streamer credentials exist,
            // or when the context differs from the one the page was built with.
            if ((context == null && webViewer.HasStreamerCredentials) || context != setupPageContext) {
                DiscardSetupPage();
            }
        }
        // A live page is only raised; nothing on it is refreshed.
        if (setupPage != null) { setupPage.BringToFront(); return; }
        // A parked page is reused only if its controls still exist. Restoring it runs setupResume
        // so its account and update views catch up with changes made while it was hidden.
        if (parkedSetupPage != null && !parkedSetupPage.IsDisposed) {
            setupPage = parkedSetupPage;
            parkedSetupPage = null;
            setupPage.Visible = true;
            setupPage.BringToFront();
            if (setupResume != null) { setupResume(); }
            SyncNav();
            return;
        }
        setupPageContext = context;
        // The page is one auto-scrolling panel. Its children are placed by hand in fitPage rather
        // than docked, so the scroll range is set explicitly from the body height below.
        Panel scroll = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, Padding = new Padding(24, 18, 24, 24), AutoScroll = true, AccessibleName = "Settings page" };
        setupPage = scroll;
        RalmevelUi.Buffered(scroll);
        RalmevelUi.DarkScrollbars(scroll);
        PageHeader heading = new PageHeader("Settings", "Accounts, preferences and support.") { Height = 78 };
        SettingsBody content = new SettingsBody();
        scroll.Controls.Add(content);
        scroll.Controls.Add(heading);
        // AutoScrollPosition is zero or negative, so adding it keeps the header and body in
        // content coordinates while scrolled. Example: a client width of 1000 with padding 24+24
        // gives a width of 952, while a client width of 300 gives 252, which is raised to the 320
        // minimum. The body sits 84 pixels down: the 78-pixel header plus a 6-pixel gap.
        Action fitPage = delegate {
            int width = Math.Max(320, scroll.ClientSize.Width - scroll.Padding.Horizontal);
            Point origin = scroll.AutoScrollPosition;
            heading.SetBounds(scroll.Padding.Left + origin.X, scroll.Padding.Top + origin.Y, width, 78);
            content.SetBounds(scroll.Padding.Left + origin.X, scroll.Padding.Top + origin.Y + 84, width, content.Height); };
        scroll.Resize += delegate { fitPage(); };
        // The scroll range follows the body height: top and bottom padding 18+24, plus the
        // 84-pixel header band, plus the body. A body 1200 pixels high gives a minimum of 1326. A
        // zero height is ignored so that an unmeasured body does not collapse the range.
        content.Resize += delegate { if (content.Height > 0) scroll.AutoScrollMinSize = new Size(0, scroll.Padding.Vertical + 84 + content.Height); };
        Func<string, Color, float, Label> text = delegate(string value, Color ink, float px) { return PageKit.Text(value, ink, px); };
        // Each button made by this helper is a ghost button whose click goes through SetupAction
        // instead of calling the action directly.
        Func<string, Action, RalmevelButton> button = delegate(string title, Action run) {
            RalmevelButton b = PageKit.Button(title, RalmevelButton.Kind.Ghost, null);
            b.Click += delegate { SetupAction(run); };
            return b; };
        Func<CheckBox, CheckBox> check = delegate(CheckBox box) { PageKit.Check(box); box.AutoSize = true; return box; };
        // Sign-in state is captured once. Labels, button sets and card visibility on this page
        // follow that snapshot, and a later change of account context leads to a rebuild through
        // the check at the top.
        bool signedIn = webViewer.HasStreamerCredentials;
        var profileCard = new SettingsCard(signedIn ? "Your Viewer Link profile" : "Welcome to Viewer Link");
        setupMainProfile = SetupProfile(scroll, signedIn ? webViewer.StreamerAccount.Provider : "viewerlink");
        // While signed in, the name is left empty and a checking caption is shown until the
        // account refresh fills in the identity.
        setupMainProfile.SetIdentity(signedIn ? null : "Your profile", signedIn ? "Checking main account..." : "Sign in below to get started", false, null, null);
        profileCard.AddFixed(setupMainProfile, 0, 68);
        setupAccountStatus = text(SetupAccountDescription(), RalmevelUi.Body, 13.5f);
        setupAccountStatus.AccessibleName = "Main streamer account details";
        profileCard.AddText(setupAccountStatus, 6, true);
        profileCard.AddText(text(signedIn
            ? "Switch profile below, or link another account in Connected accounts. Switching stops your session and restarts Viewer Link; an unlinked account opens a separate profile."
            : "The first account you use becomes your main profile. Link your other platforms afterward to share your settings and plan. Sign-in opens securely in your browser.", RalmevelUi.Muted, 12.5f), 10, true);
        RalmevelButton directLogin = button(signedIn ? "Switch with Twitch" : "Sign in with Twitch", delegate { BeginDesktopSignIn("twitch", false); });
        directLogin.AccessibleName = "Sign in to Viewer Link with Twitch";
        RalmevelButton directYoutubeLogin = button(signedIn ? "Switch with YouTube" : "Sign in with YouTube", delegate { BeginDesktopSignIn("youtube", false); });
        directYoutubeLogin.AccessibleName = "Sign in to Viewer Link with YouTube";
        RalmevelButton directTikTokLogin = button(signedIn ? "Switch with TikTok" : "Sign in with TikTok", delegate { BeginDesktopSignIn("tiktok", false); });
        directTikTokLogin.AccessibleName = "Sign in to Viewer Link with TikTok";
        profileCard.AddButtons(10, directLogin, directYoutubeLogin, directTikTokLogin);
        if (signedIn) {
            RalmevelButton accountOut = button("Sign out of this PC", SignOutDesktopAccount);
            accountOut.AccessibleName = "Sign out of this PC";
            profileCard.AddButtons(8, accountOut);
        }
        // The notice text and the enabled state of the three sign-in buttons are kept current by
        // refreshDesktopSignIn.
        Label loginNotice = text(desktopSignInNotice, RalmevelUi.Body, 12.5f);
        loginNotice.AccessibleName = "Desktop sign-in status";
        profileCard.AddText(loginNotice, 8, true);
        RalmevelButton loginCancel = button("Cancel sign-in", CancelDesktopSignIn);
        loginCancel.AccessibleName = "Cancel desktop sign-in";
        // The cancel row appears only while a desktop sign-in is in progress; refreshDesktopSignIn
        // lays the card out again when that flag changes.
        profileCard.AddButtonsWhen(6, delegate { return desktopSignInBusy; }, loginCancel);
        Label syncStatus = text("", RalmevelUi.Muted, 12.5f);
        syncStatus.AccessibleName = "Cloud settings sync status";
        profileCard.AddText(syncStatus, 10, true);
        // Each sync action does nothing when no ProfileSync object exists. The two conflict
        // choices also ask for confirmation, because each one replaces one side's settings with
        // the other's.
        RalmevelButton syncRetry = button("Retry sync", delegate { if (webViewer.ProfileSync != null) webViewer.ProfileSync.Retry(); });
        RalmevelButton syncReload = button("Reload saved settings", delegate { if (webViewer.ProfileSync != null && MessageBox.Show(this, "Reload the settings saved to your profile? Unsynced changes on this PC will be replaced.", "Settings conflict", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) webViewer.ProfileSync.ReloadCloud(); });
        RalmevelButton syncKeep = button("Use this PC's settings", delegate { if (webViewer.ProfileSync != null && MessageBox.Show(this, "Replace the saved profile settings with this PC's settings? Changes from your other PC may be overwritten.", "Settings conflict", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) webViewer.ProfileSync.KeepLocal(); });
        // At most one sync row is visible: Retry when sync is not ready and no conflict is
        // recorded, or the two conflict choices when a conflict is recorded.
        profileCard.AddButtonsWhen(6, delegate { return webViewer.ProfileSync != null && !webViewer.ProfileSync.Ready && !webViewer.ProfileSync.HasConflict; }, syncRetry);
        profileCard.AddButtonsWhen(6, delegate { return webViewer.ProfileSync != null && webViewer.ProfileSync.HasConflict; }, syncReload, syncKeep);
        // The owner dashboard is asked for once per page, when the account is verified; its
        // button shows only when the service offers it to this account.
        Dictionary<string, object> ownerAdmin = null;
        // This flag is set before the worker is queued, so the check runs at most once per page,
        // even if the request fails and the button stays hidden.
        bool ownerAdminAsked = false;
        RalmevelButton ownerDashboard = button("Open owner dashboard", delegate {
            string url;
            // An InvalidOperationException from OwnerAdminUrl is shown as page feedback, and no
            // link is opened.
            try { url = webViewer.OwnerAdminUrl(ownerAdmin); } catch (InvalidOperationException e) { SetupFeedback(e.Message); return; }
            SetupLink(url); });
        ownerDashboard.AccessibleName = "Open owner dashboard";
        profileCard.AddButtonsWhen(6, delegate { return ownerAdmin != null; }, ownerDashboard);
        Action ownerAdminCheck = delegate {
            // The check is skipped unless the page was built signed in, the streamer account is
            // verified and this panel is still the window's settings page. Because
            // refreshDesktopSignIn calls this on each refresh, a verification that arrives later
            // still triggers the single request.
            if (ownerAdminAsked || !signedIn || !webViewer.StreamerAccount.Verified || !OwnsSetupPage(scroll)) return;
            ownerAdminAsked = true;
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> result = null;
                // Only a literal true in the available entry keeps the result. A missing key, any
                // other value or any exception leaves it null, so the dashboard button stays
                // hidden.
                try { result = webViewer.OwnerAdminAvailability(); if (!true.Equals(result["available"])) result = null; } catch { }
                // The result is applied on the UI thread and dropped if the page was replaced in
                // the meantime. refreshDesktopSignIn then redoes the layout, because the owner
                // flag in its key changed.
                Ui(delegate { if (!OwnsSetupPage(scroll)) return; ownerAdmin = result; refreshDesktopSignIn(); }); }); };
        string lastProfileActions = null;
        // This delegate is stored in a window field, so it always refers to the newest page. The
        // disposed check makes a call that reaches an old, disposed panel return at once.
        refreshDesktopSignIn = delegate {
            if (scroll.IsDisposed) return;
            ownerAdminCheck();
            directLogin.Enabled = directYoutubeLogin.Enabled = directTikTokLogin.Enabled = !desktopSignInBusy;
            loginNotice.Text = desktopSignInNotice;
            syncStatus.Text = webViewer.ProfileSync == null ? "" : webViewer.ProfileSync.Status;
            // The key combines the four flags that decide which conditional button rows are
            // shown. Layout is redone only when the key changes, not on every status text update.
            string actions = desktopSignInBusy + ":" + (webViewer.ProfileSync != null && !webViewer.ProfileSync.Ready) + ":" + (webViewer.ProfileSync != null && webViewer.ProfileSync.HasConflict) + ":" + (ownerAdmin != null);
            // Example: the key False:True:False:False means sync is not ready. Once sync becomes
            // ready the key reads False:False:False:False, so the Retry row is dropped and both
            // the card and the body are laid out again.
            if (actions != lastProfileActions) {
                lastProfileActions = actions;
                profileCard.PerformLayout();
                content.PerformLayout();
            } };
        Action syncChanged = delegate {
            // The refresh is posted with BeginInvoke so it runs on the UI thread whichever thread
            // raises Changed. It is skipped while the window closes or has no handle, and an
            // InvalidOperationException from a handle lost in between is ignored.
            if (closing || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)delegate { if (!scroll.IsDisposed && refreshDesktopSignIn != null) refreshDesktopSignIn(); }); }
            catch (InvalidOperationException) { }
        };
        // The sync object is captured once, so the Disposed handler unsubscribes from the same
        // instance that was subscribed, even if webViewer.ProfileSync is replaced later.
        ProfileSettingsSync pageSync = webViewer.ProfileSync;
        if (pageSync != null) pageSync.Changed += syncChanged;
        scroll.Disposed += delegate { if (pageSync != null) pageSync.Changed -= syncChanged; };
        SettingsCard accountsCard = new SettingsCard("Connected accounts");
        setupTwitchProfile = SetupProfile(scroll, "twitch");
        accountsCard.AddFixed(setupTwitchProfile, 0, 68);
        accountsCard.AddText(text("Link another account you own to share this profile's settings and plan. Your main account stays the same.", RalmevelUi.Muted, 12.5f), 6, true);
        RalmevelButton linkedRefresh = button("Refresh account", delegate { webViewer.RefreshStreamerAccount(true); });
        RalmevelButton linkTwitch = button("Link Twitch", delegate { BeginDesktopSignIn("twitch", true); });
        linkTwitch.AccessibleName = "Link Twitch to this Viewer Link profile";
        RalmevelButton twitchPairing = button("Manage Twitch pairing", delegate { SetupLink("https://dashboard.twitch.tv/extensions"); });
        accountsCard.AddButtons(10, linkTwitch, linkedRefresh, twitchPairing);
        accountsCard.AddDivider();
        setupYoutubeProfile = SetupProfile(scroll, "youtube");
        setupYoutubeProfile.SetIdentity(null, "Checking account...", false, null, null);
        accountsCard.AddFixed(setupYoutubeProfile, 0, 68);
        Label youtubeStatus = text("Checking your linked YouTube channel...", RalmevelUi.Body, 13.5f);
        youtubeStatus.AccessibleName = "YouTube streamer account status";
        accountsCard.AddText(youtubeStatus, 6, true);
        Label youtubeNotice = text("Link your channel for profile sign-in and read-only live-broadcast checks. Listing still needs your opt-in and an active game session.", RalmevelUi.Muted, 12.5f);
        accountsCard.AddText(youtubeNotice, 4, true);
        RalmevelButton youtubeLink = PageKit.Button("Link YouTube", RalmevelButton.Kind.Ghost, null);
        youtubeLink.AccessibleName = "Link YouTube streamer account";
        RalmevelButton youtubeUnlink = PageKit.Button("Unlink YouTube", RalmevelButton.Kind.Ghost, null);
        youtubeUnlink.AccessibleName = "Unlink YouTube streamer account";
        RalmevelButton youtubeRefresh = PageKit.Button("Refresh YouTube", RalmevelButton.Kind.Ghost, null);
        youtubeRefresh.AccessibleName = "Refresh YouTube streamer account";
        accountsCard.AddButtons(10, youtubeLink, youtubeUnlink, youtubeRefresh);
        accountsCard.AddDivider();
        setupTikTokProfile = SetupProfile(scroll, "tiktok");
        accountsCard.AddFixed(setupTikTokProfile, 0, 68);
        accountsCard.AddText(text("Manage sign-in and LIVE connection on the TikTok account page. Configure effects on the TikTok triggers page.", RalmevelUi.Muted, 12.5f), 6, true);
        RalmevelButton tiktokOpen = button("Open TikTok account", delegate { ShowPage("tiktok-account"); });
        tiktokOpen.AccessibleName = "TikTok account";
        RalmevelButton linkTikTok = button("Link TikTok", delegate { BeginDesktopSignIn("tiktok", true); });
        linkTikTok.AccessibleName = "Link TikTok to this Viewer Link profile";
        accountsCard.AddButtons(10, linkTikTok, tiktokOpen);

        // YouTube state lives in these locals and is changed only on the UI thread; the worker
        // hands its results back through BeginInvoke. youtubeChecked starts at MinValue, so the
        // first staleness test passes.
        bool youtubeBusy = false, youtubeConfigured = false, youtubeLinked = false;
        DateTime youtubeChecked = DateTime.MinValue;
        Action youtubeControls = delegate {
            // Link needs a configured provider and Unlink needs a linked channel; all three
            // buttons wait while a request is in flight. A failed check clears both flags, which
            // leaves only Refresh usable.
            youtubeLink.Enabled = !youtubeBusy && youtubeConfigured != false;
            youtubeUnlink.Enabled = !youtubeBusy && youtubeLinked != false;
            youtubeRefresh.Enabled = !youtubeBusy; };
        Action<string> youtubeCommand = delegate(string command) {
            // The busy flag blocks overlapping requests from clicks, window activation and page
            // resume.
            if (youtubeBusy) return;
            youtubeBusy = true;
            youtubeControls();
            youtubeStatus.ForeColor = RalmevelUi.Muted;
            youtubeStatus.Text = "Checking YouTube account...";
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> result = null;
                Dictionary<string, object> linkedAccount = null;
                string authorizationUrl = null;
                string error = null;
                try {
                    result = webViewer.AccountsCommand(command);
                    if (command == "link") authorizationUrl = webViewer.AccountLinkUrl(result);
                    else {
                        // The reply must carry an accounts list with exactly one youtube entry
                        // whose configured and linked values are booleans. A missing list, a
                        // second youtube entry, no entry or a non-boolean flag throws, and the
                        // catch turns every failure into one generic message.
                        object accounts; if (!result.TryGetValue("accounts", out accounts) || !(accounts is IEnumerable)) throw new InvalidDataException();
                        foreach (object item in (IEnumerable)accounts) { var entry = item as Dictionary<string,object>; if (entry != null && Convert.ToString(PlanValue(entry, "provider")) == "youtube") { if (linkedAccount != null) throw new InvalidDataException(); linkedAccount = entry; } }
                        if (linkedAccount == null || !(PlanValue(linkedAccount, "configured") is bool) || !(PlanValue(linkedAccount, "linked") is bool)) throw new InvalidDataException();
                    }
                } catch { error = "YouTube account status is unavailable. Check the account service and try again."; }
                // If the window is closing or disposed when the worker finishes, the result is
                // dropped rather than posted.
                if (closing || IsDisposed) return;
                try {
                    // The check time is stamped on success and on failure, so the five-second
                    // spacing also applies to retries after errors. The identity counts as
                    // verified only when the channel is linked and both a display name and a
                    // channel id are present. Only then are the avatar and photo key passed on.
                    BeginInvoke((Action)delegate { if (!OwnsSetupPage(scroll)) return; youtubeBusy = false; youtubeChecked = DateTime.UtcNow; youtubeStatus.ForeColor = error != null ? RalmevelUi.CoralText : RalmevelUi.Body;
                        if (error != null) { youtubeConfigured = youtubeLinked = false; youtubeStatus.Text = error; setupYoutubeProfile.SetIdentity(null, "Status unavailable", false, null, null); }
                        else if (command == "link") { try { SetupLink(authorizationUrl); youtubeStatus.Text = "Complete channel sign-in in your browser, then return here or click Refresh YouTube."; } catch { youtubeStatus.Text = "The browser could not open. Click Link YouTube to try again."; } }
                        else { youtubeConfigured = TikFlag(linkedAccount, "configured"); youtubeLinked = TikFlag(linkedAccount, "linked"); string name=AccountText(PlanValue(linkedAccount, "displayName")), channel=AccountText(PlanValue(linkedAccount, "channelId")); bool verified=youtubeLinked&&name!=null&&channel!=null; setupYoutubeProfile.SetIdentity(verified?name:null, youtubeLinked?"Account linked · broadcast checked separately":"Not linked", youtubeLinked, verified?Convert.ToString(PlanValue(linkedAccount,"avatar")):null, verified?SetupProfilePhotoKey(webViewer.StreamerAccount,"youtube",channel):null); youtubeStatus.Text = youtubeLinked ? "YouTube channel linked: " + (name ?? "Name unavailable") + ". Live status is checked separately." : youtubeConfigured ? "No YouTube streamer channel linked. Viewer sign-in does not link your stream." : "YouTube sign-in is currently unavailable. Contact Viewer Link support if this continues."; }
                        youtubeControls(); }); }
                catch (InvalidOperationException) { } }); };
        // Linking YouTube uses the browser sign-in flow in link mode; unlink and refresh go
        // through youtubeCommand.
        youtubeLink.Click += delegate { BeginDesktopSignIn("youtube", true); };
        youtubeUnlink.Click += delegate { youtubeCommand("unlink"); };
        youtubeRefresh.Click += delegate { youtubeCommand("status"); };
        youtubeControls();
        // Coming back to the window rechecks YouTube, which picks up a channel linked in the
        // browser. This runs only for the live page (not a parked one), only when no request is in
        // flight, and only at least five seconds after the last check. A window activated 3
        // seconds after a check is skipped; one activated 6 seconds after sends a status request.
        EventHandler youtubeReturn = delegate { if (signedIn && object.ReferenceEquals(setupPage, scroll) && !scroll.IsDisposed && !youtubeBusy && (DateTime.UtcNow - youtubeChecked).TotalSeconds >= 5) youtubeCommand("status"); };
        Activated += youtubeReturn;
        // Activated belongs to the form, which outlives this panel, so the handler is removed when
        // the panel is disposed.
        scroll.Disposed += delegate { Activated -= youtubeReturn; };
        SettingsCard directoryCard = new SettingsCard("Live Streamers");
        // The checkbox starts unchecked and disabled, and becomes usable only after a status
        // request succeeds.
        CheckBox directoryListed = check(new CheckBox { Text = "Show my stream in Live Streamers", AccessibleName = "Show my stream in Live Streamers", Checked = false, Enabled = false });
        directoryCard.AddCheck(directoryListed, 0);
        directoryCard.AddText(text("You appear only while your verified Twitch, YouTube or TikTok broadcast is live and your game is connected. Link your own platform account first; viewer sign-in alone does not list a stream.", RalmevelUi.Muted, 12.5f), 6, true);
        Label directoryStatus = text("Checking Live Streamers status...", RalmevelUi.Body, 13.5f);
        directoryStatus.AccessibleName = "Live Streamers status";
        directoryCard.AddText(directoryStatus, 10, true);
        RalmevelButton directorySave = PageKit.Button("Save listing preference", RalmevelButton.Kind.Primary, null);
        directorySave.AccessibleName = "Save listing preference";
        RalmevelButton directoryRefresh = PageKit.Button("Refresh listing status", RalmevelButton.Kind.Ghost, null);
        directoryRefresh.AccessibleName = "Refresh listing status";
        RalmevelButton directoryOpen = PageKit.Button("Open Live Streamers", RalmevelButton.Kind.Ghost, null);
        directoryOpen.AccessibleName = "Open Live Streamers";
        directoryCard.AddButtons(12, directorySave, directoryRefresh, directoryOpen);
        // directoryKnown holds the last status read or saved successfully. directoryVerified
        // records whether the latest request succeeded, and saving is allowed only when it did.
        DirectoryListingStatus directoryKnown = null;
        bool directoryBusy = false, directoryVerified = false;
        Action directoryControls = delegate {
            directoryListed.Enabled = directorySave.Enabled = directoryVerified && !directoryBusy;
            directoryRefresh.Enabled = !directoryBusy;
            directoryOpen.Enabled = directoryKnown != null && !directoryBusy; };
        Action<bool> directoryRequest = delegate(bool save) {
            if (directoryBusy || (save && !directoryVerified)) return;
            // The choice and the previous status are read on the UI thread before the worker
            // starts. SetDirectoryListing receives the previous status together with the new
            // choice.
            bool choice = directoryListed.Checked;
            DirectoryListingStatus previous = directoryKnown;
            directoryBusy = true;
            directoryControls();
            directoryStatus.ForeColor = RalmevelUi.Muted;
            directoryStatus.Text = save ? "Saving your listing preference..." : "Checking Live Streamers status...";
            ThreadPool.QueueUserWorkItem(delegate {
                DirectoryListingStatus status = null; bool failed = false;
                try { status = save ? webViewer.SetDirectoryListing(previous, choice) : webViewer.ReadDirectoryStatus(); } catch { failed = true; }
                if (closing || IsDisposed) return;
                try { BeginInvoke((Action)delegate {
                    if (!OwnsSetupPage(scroll)) return;
                    directoryBusy = false; directoryVerified = !failed; directoryStatus.ForeColor = failed ? RalmevelUi.CoralText : RalmevelUi.Body;
                    // On failure, the box returns to the last known listed value, or to unchecked
                    // when none is known, and saving stays disabled until a refresh succeeds;
                    // directoryKnown is kept, so Open remains available. On success, the text is
                    // chosen in this order: eligible, then opted in but not yet eligible, then not
                    // listed, with the service's reason appended.
                    if (failed) { directoryListed.Checked = previous != null && previous.Listed; directoryStatus.Text = save ? "Could not confirm the change. Refresh to check your saved preference before trying again." : "Listing status is unavailable. Refresh when the service is connected to verify your saved preference."; }
                    else { directoryKnown = status; directoryListed.Checked = status.Listed; directoryStatus.Text = (save ? "Saved. " : "") + (status.Eligible ? "Visible in Live Streamers. " : status.Listed ? "Opted in; waiting to appear. " : "Not listed. ") + status.Reason; }
                    directoryControls(); }); }
                catch (InvalidOperationException) { } }); };
        directorySave.Click += delegate { directoryRequest(true); };
        directoryRefresh.Click += delegate { directoryRequest(false); };
        // The link is read at click time, so it follows the latest successful status.
        directoryOpen.Click += delegate { if (directoryKnown != null) SetupAction(delegate { SetupLink(directoryKnown.DirectoryUrl); }); };
        directoryControls();
        // Returns the reason an update must wait for this page, or null when nothing is pending or
        // the page has been replaced. A checkbox state that differs from the last known listing
        // counts as pending.
        Func<string> pendingSettingsUpdate = delegate { if (!OwnsSetupPage(scroll)) return null; if (youtubeBusy) return "Waiting for the account request to finish."; if (directoryBusy) return "Waiting for your Live Streamers preference to finish loading or saving."; if (directoryKnown != null && directoryListed.Checked != directoryKnown.Listed) return "Save your Live Streamers preference or refresh it to discard the change."; return null; };
        setupPendingUpdateReason = pendingSettingsUpdate;
        // The field is cleared only if it still holds this page's delegate, so disposing an older
        // page does not remove a newer page's check.
        scroll.Disposed += delegate { if (setupPendingUpdateReason == pendingSettingsUpdate) setupPendingUpdateReason = null; };
        SettingsCard updatesCard = new SettingsCard("Updates");
        updatesCard.AddFixed(new SettingsVersionBadge("Viewer Link 2.17.86"), 0, 52);
        Label updateStatus = text(DesktopUpdateMessage, RalmevelUi.Body, 13.5f);
        updateStatus.AccessibleName = "Desktop update status";
        updatesCard.AddText(updateStatus, 10, true);
        bool showUpdateProgress = false;
        ProgressBar updateProgress = new ProgressBar { Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Marquee, AccessibleName = "Desktop update download progress" };
        updatesCard.AddFixedWhen(updateProgress, 10, 12, delegate { return showUpdateProgress; });
        RalmevelButton updateRetry = PageKit.Button("Check for updates", RalmevelButton.Kind.Ghost, null);
        updateRetry.AccessibleName = "Check for desktop updates";
        updatesCard.AddButtons(12, updateRetry);
        // Recomputes the whole update section from the update state; with no updater or no state
        // yet, the phase reads as waiting. Text, colour, style and value are written only when
        // they change, and the two layouts run only when the progress bar's visibility flips.
        Action updateNotice = delegate {
            if (!OwnsSetupPage(scroll)) return;
            string message = DesktopUpdateMessage;
            if (updateStatus.Text != message) updateStatus.Text = message;
            ViewerControl.Updates.DesktopUpdateState updateState = desktopUpdates == null ? null : desktopUpdates.State;
            string phase = updateState == null ? "waiting" : updateState.Phase;
            bool updateFailed = desktopUpdateLaunchFailed || phase == "failed" || phase == "unavailable";
            // The label is chosen in this order: failure (a failed launch, or a failed or
            // unavailable phase), then installing, then ready, then the default check label.
            string retryText = updateFailed ? "Retry update" : desktopInstalling ? "Installing update…" : phase == "ready" ? "Update ready" : "Check for updates";
            if (updateRetry.Text != retryText) updateRetry.Text = retryText;
            updateRetry.AccessibleName = updateFailed ? "Retry desktop update" : phase == "ready" ? "Verified desktop update ready" : "Check for desktop updates";
            // The button is usable only when an updater exists and nothing is checking,
            // downloading, verifying or installing. A ready update disables it, unless launching
            // that update failed, which re-enables it as a retry.
            updateRetry.Enabled = desktopUpdates != null && !desktopUpdates.IsChecking && !desktopInstalling && phase != "checking" && phase != "downloading" && phase != "verifying" && (phase != "ready" || desktopUpdateLaunchFailed);
            Color updateColour = updateFailed ? RalmevelUi.CoralText : RalmevelUi.Body;
            if (updateStatus.ForeColor != updateColour) updateStatus.ForeColor = updateColour;
            bool updateBusy = !updateFailed && (desktopInstalling || phase == "checking" || phase == "downloading" || phase == "verifying" || phase == "ready");
            ProgressBarStyle progressStyle = phase == "downloading" || phase == "ready" ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (updateProgress.Style != progressStyle) updateProgress.Style = progressStyle;
            // Ready always shows 100. Otherwise, received bytes are clamped to the range from zero
            // to the total before scaling: 3,000,000 of 12,000,000 bytes shows 25, a count above
            // the total shows 100, and a zero or unknown total shows 0.
            int progressValue = phase == "ready" ? 100 : updateState != null && updateState.TotalBytes > 0 ? (int)(Math.Max(0, Math.Min(updateState.BytesReceived, updateState.TotalBytes)) * 100 / updateState.TotalBytes) : 0;
            if (updateProgress.Value != progressValue) updateProgress.Value = progressValue;
            updateProgress.AccessibleDescription = message;
            if (showUpdateProgress != updateBusy) { showUpdateProgress = updateBusy; updatesCard.PerformLayout(); content.PerformLayout(); }
        };
        updateRetry.Click += delegate { SetupAction(RetryDesktopUpdate); };
        // DesktopUpdateChanged is a window event, so the handler is detached when the panel is
        // disposed; the direct call below sets the initial state.
        DesktopUpdateChanged += updateNotice;
        scroll.Disposed += delegate { DesktopUpdateChanged -= updateNotice; };
        updateNotice();
        SettingsCard preferencesCard = new SettingsCard("App preferences");
        Dictionary<string, bool> desktopPrefs = LoadDesktopPreferences();
        // A missing startMinimized entry reads as unchecked.
        CheckBox minimize = check(new CheckBox { Text = "Start Viewer Link minimized", Checked = (desktopPrefs.ContainsKey("startMinimized") && desktopPrefs["startMinimized"]) });
        preferencesCard.AddCheck(minimize, 0);
        // Each change rewrites the whole preference dictionary as JSON in the data folder under
        // the application directory, creating the folder first; the write runs through
        // SetupAction.
        minimize.CheckedChanged += delegate { SetupAction(delegate { desktopPrefs["startMinimized"] = minimize.Checked; string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); Directory.CreateDirectory(file); File.WriteAllText(Path.Combine(file, "desktop-preferences.json"), new JavaScriptSerializer().Serialize(desktopPrefs)); }); };
        preferencesCard.AddText(text("Open Viewer Link minimized when you launch it.", RalmevelUi.Muted, 12.5f), 4, true);
        SettingsCard dataCard = new SettingsCard("Support and backups");
        // The copied report is the fixed version header followed by the current setupReport text.
        dataCard.AddButtons(0, button("Check connection", RefreshSetupStatus), button("Copy support report", delegate { Clipboard.SetText("Viewer Link 2.17.86\r\n" + setupReport); }), button("Open logs", delegate { ShowPage("logs"); }));
        setupStatus = text(setupReport, RalmevelUi.Body, 13f);
        setupStatus.AccessibleName = "Connection checks";
        dataCard.AddText(setupStatus, 12, true);
        dataCard.AddDivider();
        dataCard.AddText(text("Backups contain effect, Sparks and app preferences only: no accounts, tokens, wallets or game paths.", RalmevelUi.Muted, 12.5f), 0, true);
        RalmevelButton restoreBackup = button("Restore settings backup", RestoreSetupBackup);
        restoreBackup.AccessibleName = "Restore settings backup";
        // Restore is enabled only when the page was built signed in, while export is enabled in
        // both states.
        restoreBackup.Enabled = signedIn;
        dataCard.AddButtons(10, button("Export settings backup", ExportSetupBackup), restoreBackup);
        dataCard.AddButtons(8, button("Open data folder", delegate { SetupLink(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")); }));
        dataCard.AddDivider();
        dataCard.AddButtons(0, button("Getting started", delegate { SetupLink("https://product-site.example/guide"); }), button("Help & support", delegate { SetupLink("https://product-site.example/support"); }), button("Contact support", delegate { SetupLink("mailto:support@product-site.example"); }));
        dataCard.AddButtons(8, button("Privacy", delegate { SetupLink("https://product-site.example/privacy"); }), button("Terms", delegate { SetupLink("https://product-site.example/terms"); }));
        // The Connected accounts and Live Streamers cards are hidden on a signed-out page, while
        // the profile card remains.
        accountsCard.Shown = signedIn; directoryCard.Shown = signedIn;
        content.Add(profileCard, 0); content.Add(updatesCard, 1); content.Add(accountsCard, 0); content.Add(preferencesCard, 0); content.Add(directoryCard, 1); content.Add(dataCard, 1);
        // Runs when a parked page is brought back. Accounts and update state are refreshed each
        // time, while YouTube is rechecked only for a signed-in page whose last check is at least
        // five seconds old. The listing status is not reloaded here.
        setupResume = delegate { RefreshSetupAccounts(); updateNotice(); if (signedIn && (DateTime.UtcNow - youtubeChecked).TotalSeconds >= 5) youtubeCommand("status"); };
        // WinForms docks controls from the back of the z-order forward, so sending the sidebar
        // back lets it take its area before this fill panel takes the rest.
        Controls.Add(scroll);
        // fitPage runs once here because the Resize handler fires only on later size changes.
        fitPage();
        scroll.BringToFront();
        sidebar.SendToBack();
        SyncNav();
        RefreshSetupAccounts();
        refreshDesktopSignIn();
        // The status, listing and YouTube requests start only for a signed-in page; a signed-out
        // page sends none of them here.
        if (signedIn) { RefreshSetupStatus(); directoryRequest(false); youtubeCommand("status"); }
    }
}
}
