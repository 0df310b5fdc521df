/*
 * Runs the launch card, desktop account sign-in, sign-out and account switching, settings-backup
 * restore, and the desktop self-update flow for the main window. The saved path for each game
 * comes from launchPaths, is shown on the card, and is then either opened as a process or passed
 * to the connector's own LaunchGame method. Browser sign-in runs on a pool thread that polls every
 * two seconds. It hands results to the UI thread through BeginInvoke, and a generation counter
 * discards callbacks from a canceled or replaced attempt. A finished sign-in or a sign-out only
 * records what is pending and closes the window; FinishDesktopAccountClose then saves or clears
 * the account and starts a new copy of the app. Updater events and a retry timer feed
 * DesktopUpdateStateChanged. It runs the startup continuation once, on the "current" phase, and
 * installs a "ready" update only when PendingDesktopUpdateReason finds nothing blocking.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Contracts;
using System.Linq;
namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Rebuilds every launch-card field from the current game selection. With nothing selected,
        /// gameId is null, so the card shows the executable wording, an empty saved path, and a
        /// disabled launch button. Call it after a selection change or a path save; it ends by
        /// refreshing the styled UI through RefreshRalmevel.
        /// </summary>
        void RefreshGameLaunchPath()
        {
            var selected = games.SelectedItem as ConnectorEntry;
            string gameId = selected == null ? null : selected.Descriptor.GameId;
            // The pokemon_hgss id is the one ROM-based game; every other id is treated as a
            // Windows executable.
            bool hgss = gameId == "pokemon_hgss";
            gameFileCaption.Text = hgss ? "GAME ROM (.NDS)" : "GAME EXECUTABLE";
            gameLaunchPath.AccessibleName = hgss
                ? "SoulSilver or HeartGold ROM path"
                : "Game executable path";
            // Paths are stored per game id, so switching games shows that game's own remembered
            // path.
            gameLaunchPath.Text = launchPaths.Read(gameId);
            // Launching needs both a selected game and online access; LaunchSelectedGame checks
            // the same two conditions again.
            launchGame.Enabled = gameId != null && core.OnlineAccessAllowed;
            // The tooltip repeats the full path, which the text box may be too narrow to show.
            hints.SetToolTip(gameLaunchPath, gameLaunchPath.Text);
            // The styled path field and Browse button may not exist yet, so each is updated only
            // when present.
            if (pathField != null)
            {
                pathField.Chip = hgss ? "ROM" : "EXE";
                RalmevelUi.Cue(gameLaunchPath,
                    hgss ? "No ROM chosen yet" : "No executable chosen yet");
            }
            if (chooseGame != null)
            {
                chooseGame.Text = "Browse…";
                chooseGame.AccessibleName = hgss
                    ? "Choose ROM" : "Choose game executable";
                if (gameCard != null) gameCard.PerformLayout();
            }
            // LoadError from the path store always takes priority. Otherwise the ROM game has two
            // states, file found or not. Executables have three: empty, found, or saved but
            // missing. For example, a saved path whose file was deleted shows the "Saved
            // executable is missing" text.
            if (gameId == "pokemon_hgss")
                launchMessage.Text = launchPaths.LoadError ??
                    (File.Exists(gameLaunchPath.Text)
                        ? "SoulSilver ROM ready. Launch game opens BizHawk; Start session connects viewer effects."
                        : "Choose your own .nds ROM. SoulSilver EU revision 10 is the tested profile; HeartGold effects are locked.");
            else launchMessage.Text = launchPaths.LoadError ?? (string.IsNullOrEmpty(gameLaunchPath.Text)
                ? "Choose this game's executable once. Viewer Link remembers each game's path."
                : File.Exists(gameLaunchPath.Text)
                    ? "Path saved. Launch game opens it; Start session connects the game and viewers."
                    : "Saved executable is missing. Press Browse… to update its path.");
            RefreshRalmevel();
        }

        /// <summary>
        /// Does nothing without a selected game. The dialog filter matches the game kind. The
        /// current saved file is preselected only if it still exists, and canceling the dialog
        /// leaves the saved path unchanged.
        /// </summary>
        void ChooseGameExecutable()
        {
            var selected = games.SelectedItem as ConnectorEntry;
            if (selected == null) return;
            string gameId = selected.Descriptor.GameId;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose " + selected.Descriptor.DisplayName +
                    (gameId == "pokemon_hgss" ? " ROM" : " executable");
                dialog.Filter = gameId == "pokemon_hgss"
                    ? "Nintendo DS ROM (*.nds)|*.nds"
                    : "Game executable (*.exe)|*.exe";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                dialog.RestoreDirectory = true;
                string current = launchPaths.Read(gameId);
                if (File.Exists(current))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(current);
                    dialog.FileName = Path.GetFileName(current);
                }
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Full paths are compared case-insensitively, as Windows paths are, so
                    // choosing this app's own executable is rejected. The message then reaches
                    // launchMessage through the catch below.
                    if (string.Equals(Path.GetFullPath(dialog.FileName), Application.ExecutablePath,
                        StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(
                            "Choose the game executable, not Viewer Link.");
                    // ROM ids save through SaveRom, other ids through Save. If either throws, its
                    // message is shown and the card is not refreshed.
                    if (gameId == "pokemon_hgss")
                        launchPaths.SaveRom(gameId, dialog.FileName);
                    else launchPaths.Save(gameId, dialog.FileName);
                    RefreshGameLaunchPath();
                }
                catch (Exception e)
                {
                    launchMessage.Text = e.Message;
                }
            }
        }

        /// <summary>
        /// The checks run in order: online access, a selected connector, then a saved path. With no
        /// saved path the file chooser opens instead, so the user presses Launch again after
        /// choosing.
        /// </summary>
        void LaunchSelectedGame()
        {
            if (!core.OnlineAccessAllowed)
            {
                launchMessage.Text = core.OnlineAccessReason;
                return;
            }
            if (core.Connector == null)
            {
                launchMessage.Text = "Select a game first.";
                return;
            }
            string path = launchPaths.Read(selectedGameId);
            if (string.IsNullOrEmpty(path))
            {
                ChooseGameExecutable();
                return;
            }
            // The button stays disabled during the attempt. The finally block re-enables it from
            // online access alone, even after the early return in the ROM branch.
            launchGame.Enabled = false;
            try
            {
                if (selectedGameId == "pokemon_hgss")
                {
                    // The ROM path is normalised by RomPath and handed to the connector's public
                    // LaunchGame(string), found by reflection. A connector without that method
                    // produces the "unavailable" error. The returned bool tells a fresh launch
                    // apart from an already running game.
                    path = GameLaunchStore.RomPath(path);
                    var method = core.Connector.GetType().GetMethod("LaunchGame");
                    if (method == null) throw new InvalidOperationException("HGSS launcher is unavailable.");
                    bool launched = (bool)method.Invoke(core.Connector, new object[] { path });
                    launchMessage.Text = launched
                        ? "SoulSilver launched. Press Start session when the game is ready."
                        : "SoulSilver is already running. Press Start session to connect.";
                    return;
                }
                var startInfo = GameLaunchStore.StartInfo(path);
                // This game id needs the bridge file beside the app, holding a "port" value that
                // parses as an int from 1024 to 65535. For example, "27016" passes, while 80 or a
                // missing key throws. The arguments set here replace any arguments StartInfo
                // produced.
                if (selectedGameId == "left_4_dead_2")
                {
                    string bridgePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "l4d2-bridge.json");
                    if (!File.Exists(bridgePath))
                        throw new InvalidDataException(
                            "Complete the Left 4 Dead 2 setup and pairing before launching.");
                    // The serializer yields plain objects, so Convert.ToString lets the port be
                    // stored as either a JSON number or a string.
                    var bridge = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(File.ReadAllText(bridgePath));
                    int port;
                    object rawPort;
                    if (!bridge.TryGetValue("port", out rawPort) ||
                        !int.TryParse(Convert.ToString(rawPort), out port) || port < 1024 || port > 65535)
                        throw new InvalidDataException(
                            "Invalid L4D2 port. Check l4d2-bridge.json.");
                    startInfo.Arguments =
                        "-insecure -console -usercon -port " +
                        port + " +sv_lan 1 +mp_gamemode coop" +
                        " +map c1m1_hotel";
                }
                // The running check uses the executable path, so a second copy is not started. The
                // using only disposes the process handle; the game keeps running.
                bool alreadyRunning = GameLaunchStore.IsRunning(startInfo.FileName);
                if (!alreadyRunning)
                {
                    using (Process started = Process.Start(startInfo))
                        if (started == null)
                            throw new InvalidOperationException(
                                "Windows did not return a game process.");
                }
                launchMessage.Text = alreadyRunning
                    ? "Game is already running. Press Start session to connect."
                    : "Game launched. Enter the game, then press Start session.";
                // When the game is already connected, the connected text replaces either launch
                // message.
                if (connectionGlow.Connected)
                    launchMessage.Text = "Game connected. Session is running.";
            }
            catch (Exception e)
            {
                // GetBaseException reports the innermost exception, so a failure thrown inside the
                // reflectively invoked LaunchGame shows its own message rather than the invocation
                // wrapper's. The text is also logged as an ERROR event.
                launchMessage.Text =
                    "Could not launch the game: " +
                    e.GetBaseException().Message;
                AddEvent("ERROR", launchMessage.Text);
            }
            finally
            {
                launchGame.Enabled = core.OnlineAccessAllowed;
            }
        }

        /// <summary>
        /// The connection counts as connected only when connections are enabled, value is non-null,
        /// and its phase is Connected; a null value counts as disconnected. launchMessage changes
        /// only on connecting or when a live connection drops, so routine idle updates keep the
        /// last launch message.
        /// </summary>
        void UpdateConnectionGlow(ConnectionInfo value)
        {
            bool connected = core.ConnectionEnabled && value != null &&
                value.Phase == ConnectionPhase.Connected;
            bool wasConnected = connectionGlow.Connected;
            connectionGlow.Connected = connected;
            // The dot is green while connected, as its accessible name says, and coral otherwise.
            connectionGlow.Tone = connected ? RalmevelUi.Green : RalmevelUi.Coral;
            if (connected)
                launchMessage.Text =
                    "Game connected. Viewer session is starting or running.";
            else if (wasConnected)
                launchMessage.Text =
                    "Game connection stopped. Press Start session to connect again.";
            connection.ForeColor = connected ? Theme.JadeStrong : Theme.RedText;
            // The session card's shown status follows the same state, in the effect manager
            // header's words and colours; the card is arranged again to fit the new text.
            string status = connected ? "Game connected" : core.ConnectionEnabled ? "Waiting for game" : "Connection off";
            safetyStatus.ForeColor = connected ? RalmevelUi.SelectText : core.ConnectionEnabled ? RalmevelUi.Yellow : RalmevelUi.CoralText;
            // The card is laid out again only when the text actually changes, so repeated updates
            // with the same state cost nothing.
            if (safetyStatus.Text != status) { safetyStatus.Text = status; safetyStatus.Parent.PerformLayout(); }
        }
        /// <summary>
        /// Incrementing the generation makes every queued UI callback of the running attempt a
        /// no-op when it runs. The field is detached before Cancel. ObjectDisposedException is
        /// ignored because the worker's finally may already have disposed the source. The canceled
        /// notice is set even when no attempt was running.
        /// </summary>
        void CancelDesktopSignIn()
        {
            desktopSignInGeneration++;
            var cancellation = desktopSignInCancellation;
            desktopSignInCancellation = null;
            if (cancellation != null)
            {
                try { cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            desktopSignInBusy = false;
            desktopSignInNotice = "Sign-in canceled. Your existing account is unchanged.";
            if (refreshDesktopSignIn != null) refreshDesktopSignIn();
        }

        /// <summary>
        /// Ignored while another attempt is busy or the window is closing. The account context is
        /// captured now, so a result arriving after the account changed can be rejected.
        /// </summary>
        void BeginDesktopSignIn(string provider, bool link)
        {
            if (desktopSignInBusy || closing) return;
            var context = CurrentPageAccountContext();
            int generation = ++desktopSignInGeneration;
            var cancellation = new CancellationTokenSource();
            desktopSignInCancellation = cancellation;
            desktopSignInBusy = true;
            desktopSignInNotice = link
                ? "Opening a secure account link in your browser..."
                : "Opening secure sign-in in your browser...";
            if (refreshDesktopSignIn != null) refreshDesktopSignIn();
            // Marshals a step onto the UI thread. It is dropped if the form is disposed, closing,
            // or has no handle. The wrapper checks the generation again when it actually runs, so
            // a cancel or newer attempt in between discards it. InvalidOperationException from
            // BeginInvoke, raised when the handle goes away in between, is ignored.
            Action<Action> onUi = action => {
                if (IsDisposed || closing || !IsHandleCreated) return;
                Action wrapped = null;
                try
                {
                    wrapped = () => {
                        if (generation == desktopSignInGeneration && !closing && !IsDisposed) action();
                    };
                    BeginInvoke((Delegate)wrapped);
                }
                catch (InvalidOperationException) { }
            };
            // On the worker: start the sign-in, stop if canceled meanwhile, and open the returned
            // URL in the default browser. WaitOne(2000) returns true as soon as cancellation is
            // signalled, which ends the loop. A timeout returns false and leads to another Poll,
            // where null means the browser step is not finished yet.
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    var pending = DesktopSignIn.Start(provider, link, AppDomain.CurrentDomain.BaseDirectory,
                        cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    Process.Start(new ProcessStartInfo(pending.BrowserUrl) { UseShellExecute = true });
                    onUi(delegate {
                        desktopSignInNotice =
                            "Finish sign-in in your browser. Viewer Link will continue automatically.";
                        if (refreshDesktopSignIn != null) refreshDesktopSignIn();
                    });
                    while (!cancellation.Token.WaitHandle.WaitOne(2000))
                    {
                        var result = DesktopSignIn.Poll(pending, cancellation.Token);
                        if (result == null) continue;
                        // One result is applied on the UI thread and the loop breaks. A linked
                        // account refreshes the account view and resumes setup. A new account goes
                        // to CompleteDesktopSignIn, which may ask for confirmation and then close
                        // the window.
                        onUi(delegate {
                            desktopSignInBusy = false;
                            if (context != CurrentPageAccountContext()) {
                                desktopSignInNotice = "Your account changed during sign-in. Please try again.";
                                if (refreshDesktopSignIn != null) refreshDesktopSignIn();
                                return;
                            }
                            if (result.Linked) {
                                desktopSignInNotice = "Account linked to your existing Viewer Link profile.";
                                webViewer.RefreshStreamerAccount(true);
                                if (setupResume != null) setupResume();
                                if (refreshDesktopSignIn != null) refreshDesktopSignIn();
                            }
                            else {
                                desktopSignInNotice = "Account verified. Restarting Viewer Link to load your saved settings...";
                                if (refreshDesktopSignIn != null) refreshDesktopSignIn();
                                CompleteDesktopSignIn(result);
                            }
                        });
                        break;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // Only the two expected exception types show their own message; anything else
                    // gets the generic connection text.
                    string notice = e is InvalidOperationException || e is InvalidDataException
                        ? e.Message
                        : "Sign-in could not finish. Check your connection and try again.";
                    onUi(delegate {
                        desktopSignInBusy = false;
                        desktopSignInNotice = notice;
                        if (refreshDesktopSignIn != null) refreshDesktopSignIn();
                    });
                }
                finally
                {
                    onUi(delegate {
                        // The field is cleared only if it still holds this attempt's source, so a
                        // newer attempt's source survives. The worker disposes its own source
                        // afterwards.
                        if (ReferenceEquals(desktopSignInCancellation, cancellation))
                            desktopSignInCancellation = null;
                    });
                    cancellation.Dispose();
                }
            });
        }

        /// <summary>
        /// True when any overlay is busy or dirty, a draft is dirty, Sparks reports a draft, an
        /// effect edit or grid cell edit is open, or a trigger editor exists anywhere in the
        /// window's control tree.
        /// </summary>
        bool HasUnsavedAccountDrafts()
        {
            return overlayBusy || overlayDirty ||
                overlayDrafts.Values.Any(d => d.Dirty) ||
                (sparksHasDraft != null && sparksHasDraft()) ||
                managerEditing || (managerGrid != null && managerGrid.IsCurrentCellInEditMode) ||
                ContainsTriggerEditor(this);
        }

        /// <summary>
        /// Ignored while closing, disposed, installing an update, already signing out, or when no
        /// streamer credentials exist. The confirmation adds one paragraph per risk found and
        /// defaults to No. After Yes, any pending sign-in is dropped so sign-out takes precedence;
        /// FinishDesktopAccountClose does the actual clearing.
        /// </summary>
        void SignOutDesktopAccount()
        {
            if (closing || IsDisposed || desktopInstalling || pendingDesktopSignOut || !webViewer.HasStreamerCredentials) return;
            // A missing profile sync means there is nothing unsynced to warn about.
            bool needsSync = webViewer.ProfileSync != null &&
                (!webViewer.ProfileSync.Ready || webViewer.ProfileSync.HasPendingChanges);
            bool desktopDrafts = HasUnsavedAccountDrafts();
            bool activeSession = core.ConnectionEnabled || sessionRequested || webViewer.IsRunning;
            string message = "Sign out of Viewer Link on this PC? Viewer Link will restart at sign-in. Your cloud profile, Sparks, linked accounts and subscription stay unchanged. This does not sign your browser out." +
                (activeSession ? "\n\nYour current game/viewer session will stop." : "") +
                (needsSync ? "\n\nSettings that have not synced stay saved on this PC under this profile. Sign back into this profile on this PC to finish syncing them." : "") +
                (desktopDrafts ? "\n\nUnsaved edits will be discarded. Choose No if you want to save them first." : "");
            if (MessageBox.Show(this, message, "Sign out of this PC",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;
            CancelDesktopSignIn();
            pendingDesktopSignIn = null;
            pendingDesktopSignOut = true;
            Close();
        }
        /// <summary>
        /// Asks for confirmation only when edits, a session, or unsynced settings would be lost;
        /// otherwise it switches without asking. A pending sign-out or a null result is ignored.
        /// </summary>
        void CompleteDesktopSignIn(DesktopSignInResult result)
        {
            if (closing || IsDisposed || pendingDesktopSignOut || result == null) return;
            bool needsSync = webViewer.ProfileSync != null &&
                (!webViewer.ProfileSync.Ready || webViewer.ProfileSync.HasPendingChanges);
            bool desktopDrafts = HasUnsavedAccountDrafts();
            bool activeSession = core.ConnectionEnabled ||
                sessionRequested || webViewer.IsRunning;
            if (desktopDrafts || activeSession || needsSync)
            {
                if (MessageBox.Show(this,
                    "Switching accounts restarts Viewer Link." +
                        (activeSession ? " Your current session will stop." : "") +
                        (needsSync ? " Settings that have not synced will remain saved on this PC under your old profile. Sign in to that profile on this PC again to finish syncing them." : "") +
                        (desktopDrafts ? " Unsaved edits will be discarded." : "") +
                    " Continue?", "Switch Viewer Link account",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                {
                    desktopSignInNotice = "Account switch canceled. Your current profile is unchanged.";
                    if (refreshDesktopSignIn != null) refreshDesktopSignIn();
                    return;
                }
            }
            pendingDesktopSignIn = result;
            Close();
        }
        /// <summary>
        /// Consumes both pending requests exactly once; clearing them first makes a repeated call a
        /// no-op. Sign-out takes precedence over a stored result. The account file is cleared or
        /// saved before a new copy of the app is started, so if the save fails, no restart happens
        /// and the error box appears instead.
        /// </summary>
        void FinishDesktopAccountClose()
        {
            CancelDesktopSignIn();
            bool signingOut = pendingDesktopSignOut;
            pendingDesktopSignOut = false;
            var result = pendingDesktopSignIn;
            pendingDesktopSignIn = null;
            if (!signingOut && result == null) return;
            try
            {
                if (signingOut)
                    DesktopSignIn.ClearSavedAccount(AppDomain.CurrentDomain.BaseDirectory);
                else DesktopSignIn.Save(AppDomain.CurrentDomain.BaseDirectory, result);
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                MessageBox.Show(
                    signingOut
                        ? "Viewer Link could not finish signing out or reopening. Reopen Viewer Link and check Settings; if your account is still shown, try Sign out of this PC again. Your cloud profile is unchanged."
                        : "Viewer Link could not finish switching accounts. Open Viewer Link and try signing in again.",
                    "Viewer Link sign-in", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Each failed precondition throws InvalidOperationException, whose message reaches
        /// SetupFeedback through the catch. A backup of the current settings is captured before the
        /// file dialog opens.
        /// </summary>
        void RestoreSetupBackup()
        {
            try
            {
                var sync = webViewer.ProfileSync;
                var account = webViewer.StreamerAccount;
                string context = CurrentPageAccountContext();
                if (!webViewer.HasStreamerCredentials || sync == null || !account.Verified ||
                    !account.Available || string.IsNullOrEmpty(context))
                    throw new InvalidOperationException("Sign in and wait for your account settings to sync before restoring a backup.");
                if (core.ConnectionEnabled || sessionRequested || webViewer.IsRunning)
                    throw new InvalidOperationException("Stop your session before restoring settings. Your current settings have not changed.");
                if (desktopSignInBusy || HasUnsavedAccountDrafts())
                    throw new InvalidOperationException("Finish account sign-in and save or discard your open edits before restoring settings.");
                sync.CaptureBackup(account.StreamerId);
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "Restore Viewer Link settings";
                    dialog.Filter = "Viewer Link backup (*.json)|*.json";
                    dialog.CheckFileExists = true;
                    dialog.Multiselect = false;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    var backup = SettingsBackupDocument.ReadFile(dialog.FileName);
                    // Runs before and again after the confirmation box, because the account,
                    // session or edits can change while the modal box is open. Each run
                    // re-captures a backup and checks that the backup's plan fits the current
                    // Sparks data and cached plan.
                    Action verifyAccount = delegate {
                        if (closing || context != CurrentPageAccountContext() ||
                            !ReferenceEquals(webViewer.ProfileSync, sync) ||
                            !webViewer.StreamerAccount.Verified ||
                            !webViewer.StreamerAccount.Available ||
                            webViewer.StreamerAccount.StreamerId != account.StreamerId)
                            throw new InvalidOperationException("Your account connection changed. Open Settings again before restoring.");
                        if (core.ConnectionEnabled || sessionRequested || webViewer.IsRunning || desktopSignInBusy || HasUnsavedAccountDrafts())
                            throw new InvalidOperationException("Stop your session and finish your open edits before restoring settings.");
                        sync.CaptureBackup(account.StreamerId);
                        object planValue;
                        // The cached status is used only when it belongs to this account context,
                        // is available, and holds a "plan" dictionary; otherwise ValidatePlan
                        // receives null.
                        var planStatus = currentTikTokStatusContext == context &&
                            currentTikTokStatusAvailable && currentTikTokStatus != null &&
                            currentTikTokStatus.TryGetValue("plan", out planValue)
                                ? planValue as Dictionary<string, object> : null;
                        backup.ValidatePlan(webViewer.Sparks.Read(), planStatus);
                    };
                    verifyAccount();
                    string confirm = "Restore this backup into " + account.DisplayName + "'s current Viewer Link profile?\n\n" +
                        "Included effect and Sparks settings replace this profile's saved choices and sync to your other PCs. " +
                        "App preferences apply only to this PC. A backup of the previous settings is saved first.\n\n" +
                        "Accounts, balances, subscriptions, TikTok triggers, overlays and game paths stay unchanged.";
                    if (MessageBox.Show(this, confirm, "Restore settings backup", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    verifyAccount();
                    // After the restore, synced views are refreshed and the setup page is
                    // discarded, so no stale values remain, before Settings is shown.
                    sync.RestoreBackup(backup, account.StreamerId);
                    RefreshSyncedSettingsViews();
                    DiscardSetupPage();
                    ShowPage("settings");
                    SetupFeedback("Settings restored. Account preferences are syncing; app preferences apply on your next launch. The previous settings backup is in data / settings-backups.");
                }
            }
            catch (Exception e)
            {
                // Out-of-memory and stack overflow are rethrown. Every other failure becomes
                // feedback, showing the message only for the two expected exception types.
                if (e is OutOfMemoryException || e is StackOverflowException) throw;
                SetupFeedback(
                    e is InvalidOperationException || e is InvalidDataException
                        ? e.Message
                        : "Settings could not be restored. Your previous settings were kept or will be recovered when Viewer Link reopens. Check Logs if this continues.");
            }
        }

        /// <summary>
        /// Raised only from NotifyDesktopUpdateChanged, and only when the visible update state
        /// actually differs.
        /// </summary>
        public event Action DesktopUpdateChanged;
        /// <summary>
        /// The text is chosen in priority order: installing, launch failed, deferral reason, no
        /// client yet, download progress, then the updater's own message. For example, 52428800 of
        /// 104857600 bytes gives "50% · 50.0 MB of 100.0 MB". The received count is clamped to
        /// 0..TotalBytes, and integer division truncates, so 99.9% shows as 99%.
        /// </summary>
        public string DesktopUpdateMessage
        {
            get
            {
                if (desktopInstalling) return "Installing update. Viewer Link will close and reopen automatically; your saved settings are kept.";
                if (desktopUpdateLaunchFailed) return "The update could not start. Close any other Viewer Link windows, then choose Retry update.";
                if (desktopUpdateDeferredReason != null) return desktopUpdateDeferredReason;
                if (desktopUpdates == null) return "Waiting for the desktop update check…";
                var state = desktopUpdates.State;
                if (state.Phase == "downloading" && state.TotalBytes > 0)
                {
                    long received = Math.Max(0, Math.Min(state.BytesReceived, state.TotalBytes));
                    return state.Message + "  " + received * 100 / state.TotalBytes + "% · " +
                        (received / 1048576.0).ToString("0.0") + " MB of " +
                        (state.TotalBytes / 1048576.0).ToString("0.0") + " MB";
                }
                return state.Message;
            }
        }

        /// <summary>
        /// Ignored without a client, while closing, installing or already checking. After clearing
        /// the failure and deferral flags, a download that is already ready is reprocessed
        /// directly; otherwise a new check starts.
        /// </summary>
        public void RetryDesktopUpdate()
        {
            if (desktopUpdates == null || closing || IsDisposed || desktopInstalling || desktopUpdates.IsChecking)
                return;
            desktopUpdateLaunchFailed = false;
            desktopUpdates.InstallationFailed = false;
            desktopUpdateDeferredReason = null;
            if (desktopUpdates.State.Phase == "ready") DesktopUpdateStateChanged();
            else desktopUpdates.Check();
        }
        /// <summary>
        /// Accepts a client only once, before BeginDesktopStartup creates its own, and only after
        /// its check has reached "current".
        /// </summary>
        internal void AcceptStartupUpdates(ViewerControl.Updates.DesktopUpdateClient updates)
        {
            if (desktopUpdates != null || updates == null ||
                updates.State.Phase != "current")
                throw new InvalidOperationException(
                    "The startup update check must finish before opening Viewer Link.");
            desktopUpdates = updates;
        }

        /// <summary>
        /// The continuation runs when the state first reaches "current". The --update-failed
        /// argument marks the previous installation as failed. Updater changes are marshalled to
        /// the UI thread, and a vanished handle is ignored. The timer and client are disposed when
        /// the form closes. A supplied client is already current, so its state is handled at once
        /// instead of checking again.
        /// </summary>
        void BeginDesktopStartup(Action continuation)
        {
            desktopStartupContinuation = continuation;
            bool supplied = desktopUpdates != null;
            if (!supplied)
                desktopUpdates = new ViewerControl.Updates.DesktopUpdateClient(
                    AppDomain.CurrentDomain.BaseDirectory, "2.17.86");
            desktopUpdates.InstallationFailed = Array.Exists(
                Environment.GetCommandLineArgs(), x => x == "--update-failed");
            desktopUpdates.Changed += delegate {
                if (closing || IsDisposed) return;
                try { BeginInvoke((Delegate)(Action)DesktopUpdateStateChanged); }
                catch (InvalidOperationException) { }
            };
            desktopUpdateRetry.Tick += (s, e) => DesktopUpdateRetryTick();
            desktopUpdateRetry.Start();
            FormClosed += delegate {
                desktopUpdateRetry.Stop();
                desktopUpdateRetry.Dispose();
                desktopUpdates.Dispose();
            };
            if (supplied) DesktopUpdateStateChanged(); else desktopUpdates.Check();
        }

        /// <summary>
        /// On each tick, a ready update is reprocessed, because a deferral may have cleared. Before
        /// startup finishes, a not-ready state triggers another check. After startup, the timer
        /// stops.
        /// </summary>
        void DesktopUpdateRetryTick()
        {
            if (closing || IsDisposed || desktopInstalling || desktopUpdates == null) return;
            if (desktopUpdates.State.Phase == "ready") DesktopUpdateStateChanged();
            else if (!desktopStartupFinished) desktopUpdates.Check();
            else desktopUpdateRetry.Stop();
        }

        /// <summary>
        /// The key joins every input of the visible message, so identical repeated updates, such as
        /// those from timer ticks, raise no event. The handler is copied to a local before it is
        /// invoked.
        /// </summary>
        void NotifyDesktopUpdateChanged()
        {
            if (closing || IsDisposed || desktopUpdates == null) return;
            var state = desktopUpdates.State;
            string key = state.Phase + "|" + DesktopUpdateMessage + "|" + desktopUpdates.IsChecking
                + "|" + desktopInstalling + "|" + desktopUpdateLaunchFailed;
            if (key == desktopUpdateNoticeKey) return;
            desktopUpdateNoticeKey = key;
            var changed = DesktopUpdateChanged;
            if (changed != null) changed();
        }

        void DesktopUpdateStateChanged()
        {
            if (closing || IsDisposed || desktopUpdates == null) return;
            var state = desktopUpdates.State;
            // A deferral reason is computed only for a downloaded update; every other phase clears
            // it.
            desktopUpdateDeferredReason = state.Phase == "ready" ? PendingDesktopUpdateReason() : null;
            // Multiple updater events can arrive back-to-back. Handle the
            // startup continuation once; later events only have to refresh the
            // Settings panel and finish an ordinary update installation.
            if (state.Phase == "current" && !desktopStartupFinished)
            {
                desktopStartupFinished = true;
                desktopUpdateRetry.Stop();
                NotifyDesktopUpdateChanged();
                desktopAccess.Start();
                desktopStartupContinuation();
                return;
            }
            // Phases other than "ready", or an installation already under way, only refresh
            // listeners.
            if (state.Phase != "ready" || desktopInstalling)
            {
                NotifyDesktopUpdateChanged();
                return;
            }
            // After a failed launch, nothing more happens until RetryDesktopUpdate clears the
            // flag.
            if (desktopUpdateLaunchFailed)
            {
                desktopUpdateRetry.Stop();
                NotifyDesktopUpdateChanged();
                return;
            }
            // A blocker or a running check polls once a second. Each tick re-enters here, so the
            // install starts by itself as soon as the reason clears, for example right after the
            // session stops.
            if (desktopUpdateDeferredReason != null || desktopUpdates.IsChecking)
            {
                desktopUpdateRetry.Interval = 1000;
                desktopUpdateRetry.Start();
                NotifyDesktopUpdateChanged();
                return;
            }

            // The installing flag is set before the helper starts, so the message and the sign-out
            // guard reflect it. Any failure resets the flag, marks the launch failed, and leaves
            // the window open.
            desktopInstalling = true;
            desktopUpdateRetry.Stop();
            NotifyDesktopUpdateChanged();
            try
            {
                // The helper path is resolved inside the work directory and verified before
                // anything runs. A desktopUpdateInstaller delegate, when set, replaces starting
                // the helper with "--apply".
                string helper = ViewerControl.Updates.UpdateProtocol.SafePath(
                    state.WorkDirectory, "ViewerLink.Updater.exe");
                ViewerControl.Updates.DesktopUpdateBootstrap.VerifyApplyHelper(
                    state.WorkDirectory);
                if (desktopUpdateInstaller != null)
                    desktopUpdateInstaller(state.WorkDirectory);
                else
                {
                    var startup = new ProcessStartInfo(
                        helper, "--apply") {
                        WorkingDirectory = state.WorkDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var process = Process.Start(startup))
                        if (process == null)
                            throw new IOException(
                                "The update installer did not start.");
                }
                Close();
            }
            catch
            {
                desktopInstalling = false;
                desktopUpdateLaunchFailed = true;
                desktopUpdateRetry.Stop();
                NotifyDesktopUpdateChanged();
                ShowNotice("Update waiting", "Update could not start",
                    "Close other Viewer Link windows, then retry from Settings.",
                    RalmevelUi.CoralText);
            }
        }

        /// <summary>
        /// Returns the first blocker in a fixed order, or null when installing may proceed. For
        /// example, with both a running session and a Sparks draft, only the session message is
        /// shown.
        /// </summary>
        string PendingDesktopUpdateReason()
        {
            if (core.ConnectionEnabled || sessionRequested || webViewer.IsRunning ||
                (webViewer.SessionActive && !string.IsNullOrEmpty(webViewer.Code)))
                return "Stop your active session when you are ready to update. The update will install and reopen Viewer Link automatically when this is finished.";
            if (desktopSignInBusy || pendingDesktopSignIn != null || pendingDesktopSignOut)
                return "Finish or cancel the account change before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            if (overlayBusy || overlayDirty ||
                overlayDrafts.Values.Any(draft => draft.Dirty))
                return "Save or discard your overlay changes before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            if (sparksHasDraft != null && sparksHasDraft())
                return "Save your Sparks settings or restore the saved values before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            if (managerEditing || (managerGrid != null && managerGrid.IsCurrentCellInEditMode) ||
                (parkedManagerGrid != null && parkedManagerGrid.IsCurrentCellInEditMode))
                return "Finish your effect edit before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            if (ContainsTriggerEditor(this))
                return "Save or cancel your TikTok trigger edit before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            if (setupPendingUpdateReason != null)
            {
                // The setup page can add its own blocker; when it returns null, checking continues
                // with sync state.
                string gift = setupPendingUpdateReason();
                if (gift != null) return gift + " The update will install and reopen Viewer Link automatically when this is finished.";
            }
            var sync = webViewer.ProfileSync;
            if (sync != null && sync.HasConflict)
                return "Resolve the settings sync conflict in Settings before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            if (sync != null && (!sync.Ready || sync.HasPendingChanges))
                return "Waiting for your account settings to finish syncing. The update will install and reopen Viewer Link automatically when this is finished.";
            // Any visible owned form, the plan popup, a busy plan action, or the picker overlay
            // also defers the update.
            if (planPopup != null || planBusy || OwnedForms.Any(form => !form.IsDisposed && form.Visible) || pickerOverlay != null)
                return "Finish or close the open dialog before updating. The update will install and reopen Viewer Link automatically when this is finished.";
            return null;
        }

        /// <summary>
        /// Searches depth-first for a control with the trigger editor's accessible name, skipping
        /// disposed subtrees.
        /// </summary>
        static bool ContainsTriggerEditor(Control control)
        {
            if (control.IsDisposed) return false;
            if (control.AccessibleName == "TikTok gift trigger editor") return true;
            foreach (Control child in control.Controls)
                if (ContainsTriggerEditor(child)) return true;
            return false;
        }
    }
}
