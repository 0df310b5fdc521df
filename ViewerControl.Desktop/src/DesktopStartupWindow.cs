/*
 * Runs the startup update flow in a small window and decides whether the app may open. It first
 * verifies the installed files on a thread-pool thread. It then drives a DesktopUpdateClient
 * check, and each Changed event re-renders the window through Post on the UI thread. The flow ends
 * in one of three ways: the window closes with OpenApplication set, the window launches the
 * installer, or it shows a failure with Retry. The client and the verified lease pass to the
 * caller through TakeClient and TakeVerifiedLease only after OpenApplication is true; otherwise
 * closing or disposing releases them. The lifetime lock orders the stopped flag against storing,
 * handing off or disposing the lease.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ViewerControl.Updates;

namespace ViewerControl.Desktop
{
    internal sealed class DesktopStartupWindow : Form
    {
        private readonly DesktopUpdateClient client;
        private readonly Func<IDisposable> verifyInstalled;
        private readonly Action<string> launchInstaller;
        private readonly Label heading;
        private readonly Label detail;
        private readonly Label download;
        private readonly ProgressBar progress;
        private readonly Button retry;
        private readonly Button quit;
        /// <summary>
        /// Handle returned by the verification delegate; non-null means the installed files passed
        /// verification. It is owned here until TakeVerifiedLease hands it off.
        /// </summary>
        private IDisposable verifiedLease;
        /// <summary>
        /// Written under the lifetime lock but read without it, from both the worker thread and the
        /// UI thread.
        /// </summary>
        private volatile bool stopped;
        private bool verifying;
        private bool installerStarted;
        private bool launchFailed;
        private bool clientTaken;
        private bool leaseTaken;
        private readonly object lifetime = new object();
        public bool OpenApplication { get; private set; }

        /// <summary>
        /// Wires the real collaborators: verifying the base directory, and launching the updater in
        /// a work directory only after that helper is re-verified.
        /// </summary>
        public DesktopStartupWindow() : this(
            new DesktopUpdateClient(AppDomain.CurrentDomain.BaseDirectory, "2.17.86"),
            () => DesktopUpdateBootstrap.VerifyStartup(AppDomain.CurrentDomain.BaseDirectory, "2.17.86"),
            work =>
            {
                // Runs before Process.Start so an unverified helper is never started; an exception
                // here reaches RefreshState's catch and shows "Update could not start".
                DesktopUpdateBootstrap.VerifyApplyHelper(work);
                string helper = UpdateProtocol.SafePath(work, "ViewerLink.Updater.exe");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper, "--apply") { WorkingDirectory = work, UseShellExecute = false, CreateNoWindow = true });
            })
        {
            // Runs after the chained constructor has stored the client; the "--update-failed"
            // argument marks the previous install as failed.
            client.InstallationFailed = Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--update-failed");
        }

        /// <summary>
        /// Takes the update client, the verification delegate and the installer delegate directly,
        /// so the window logic does not depend on the default wiring.
        /// </summary>
        internal DesktopStartupWindow(DesktopUpdateClient updates, Func<IDisposable> verify, Action<string> install)
        {
            client = updates;
            verifyInstalled = verify;
            launchInstaller = install;
            Text = "Viewer Link — starting";
            AccessibleName = "Viewer Link startup update";
            ClientSize = new System.Drawing.Size(560, 310);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(17, 21, 29);
            ForeColor = Color.FromArgb(246, 242, 230);
            Font = new Font("Segoe UI", 10F);

            // With no icon resource the stream is null and the form keeps its default icon.
            using (Stream iconStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VL.ralmevel-app.ico")) if (iconStream != null) Icon = new Icon(iconStream);
            DesktopTaskbar.Attach(this, DesktopTaskbar.InstalledMainExecutable(AppDomain.CurrentDomain.BaseDirectory));
            PictureBox mark = new PictureBox { Location = new System.Drawing.Point(28, 25), Size = new System.Drawing.Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom };
            // Copies into a new Bitmap because an Image from Image.FromStream needs its stream
            // kept open, and this stream is disposed at the end of the statement.
            using (Stream artStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VL.ralmevel.ralmevel-mark.png")) if (artStream != null) using (Image art = Image.FromStream(artStream)) mark.Image = new Bitmap(art);
            Label product = new Label { Text = "Viewer Link", Location = new System.Drawing.Point(90, 25), Size = new System.Drawing.Size(430, 33), Font = new Font("Segoe UI", 20F, FontStyle.Bold) };
            Label version = new Label { Text = "Starting version 2.17.86", Location = new System.Drawing.Point(92, 59), Size = new System.Drawing.Size(430, 24), ForeColor = Color.FromArgb(162, 175, 188) };
            heading = new Label { Text = "Checking for updates", Location = new System.Drawing.Point(28, 103), Size = new System.Drawing.Size(504, 31), Font = new Font("Segoe UI", 14F, FontStyle.Bold), AccessibleName = "Startup update heading" };
            detail = new Label { Text = "Checking Viewer Link's installed files…", Location = new System.Drawing.Point(28, 139), Size = new System.Drawing.Size(504, 48), AccessibleName = "Startup update status" };
            progress = new ProgressBar { Location = new System.Drawing.Point(28, 194), Size = new System.Drawing.Size(504, 12), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 22, AccessibleName = "Update download progress" };
            download = new Label { Text = "The app will open when it is ready.", Location = new System.Drawing.Point(28, 215), Size = new System.Drawing.Size(504, 25), ForeColor = Color.FromArgb(162, 175, 188), AccessibleName = "Update download amount" };
            retry = new Button { Text = "Retry", AccessibleName = "Retry startup update", Location = new System.Drawing.Point(310, 260), Size = new System.Drawing.Size(106, 32), Visible = false, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(47, 210, 126), ForeColor = Color.FromArgb(17, 21, 29) };
            quit = new Button { Text = "Close", AccessibleName = "Close startup update", Location = new System.Drawing.Point(428, 260), Size = new System.Drawing.Size(104, 32), FlatStyle = FlatStyle.Flat };
            // Clears the failed-install flag before the new check, so the retry is not reported as
            // following a failed installation.
            retry.Click += (s, e) => { client.InstallationFailed = false; StartCheck(); };
            quit.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { mark, product, version, heading, detail, progress, download, retry, quit });
            client.Changed += ClientChanged;
            // Starts on Shown, so the window handle exists for Post's BeginInvoke.
            Shown += (s, e) => StartCheck();
            FormClosed += (s, e) =>
            {
                // Setting stopped under the lock means the worker thread either sees stopped and
                // disposes its own lease, or has already stored it for ReleaseLease below.
                lock (lifetime) stopped = true;
                client.Changed -= ClientChanged;
                // When OpenApplication is true, the client and the lease are left for TakeClient
                // and TakeVerifiedLease.
                if (!OpenApplication) { client.Dispose(); ReleaseLease(); }
            };
            Disposed += (s, e) => { if (mark.Image != null) mark.Image.Dispose(); };
        }

        /// <summary>
        /// Checks stopped both before queuing and again when the action runs on the UI thread, so
        /// work queued before closing is dropped. BeginInvoke throws InvalidOperationException when
        /// the handle is missing or destroyed, and that exception is ignored.
        /// </summary>
        private void Post(Action action)
        {
            if (stopped) return;
            Action invocation = () => { if (!stopped && !IsDisposed) action(); };
            try { BeginInvoke(invocation); } catch (InvalidOperationException) { }
        }

        private void StartCheck()
        {
            // Keeps runs from overlapping, so a click during verification, installer launch or a
            // running check does nothing.
            if (stopped || installerStarted || verifying || client.IsChecking) return;
            launchFailed = false;
            Text = "Viewer Link — starting";
            retry.Visible = false; progress.Visible = true; progress.Style = ProgressBarStyle.Marquee;
            heading.Text = "Checking for updates"; download.Text = "The app will open when it is ready."; detail.Text = "Checking Viewer Link's installed files…";

            // File reads and hashing are local, but a slow disk must not freeze
            // or darken the window. State changes happen on the UI thread.
            if (verifiedLease != null) { client.Check(); return; }

            // Set on the UI thread before queuing and cleared only in posted callbacks, so
            // RefreshState ignores client events until verification settles.
            verifying = true;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    IDisposable lease = verifyInstalled();
                    // A null lease is treated like a thrown failure and leads to the "Could not
                    // verify" screen.
                    if (lease == null) throw new InvalidDataException("File verification did not complete.");
                    lock (lifetime)
                    {
                        // The window closed during verification: FormClosed has already run
                        // ReleaseLease with nothing to release, so this thread disposes the lease.
                        if (stopped) { lease.Dispose(); return; }
                        verifiedLease = lease;
                    }
                    // If the window stops after the lease is stored, Post drops this action and
                    // the close path disposes the stored lease.
                    Post(() => { verifying = false; client.Check(); });
                }
                catch { Post(() => { verifying = false; ShowFailure("Could not verify Viewer Link", "Check your internet connection and retry. If this continues, reinstall the verified release or contact help@support.example."); }); }
            });
        }

        private void ClientChanged()
        {
            // Routes every client notification through Post, so RefreshState only touches controls
            // on the UI thread.
            Post(RefreshState);
        }

        private void RefreshState()
        {
            if (stopped || installerStarted || verifying) return;
            // After an installer launch failure, the failure screen stays, and only Retry's
            // enabled state follows IsChecking.
            if (launchFailed)
            {
                retry.Enabled = !client.IsChecking;
                return;
            }
            var state = client.State;
            detail.Text = state.Message; retry.Visible = false;

            if (state.Phase == "current")
            {
                // The app opens only with a verified lease in hand; otherwise the window stays as
                // it is.
                if (verifiedLease == null) return;
                // OpenApplication is set before Close so that FormClosed keeps the client and the
                // lease for the caller.
                OpenApplication = true; Close(); return;
            }

            if (state.Phase == "ready")
            {
                if (verifiedLease == null) return;
                heading.Text = "Installing update";
                detail.Text = "Your settings and saved mappings will be kept.";
                download.Text = "Viewer Link will reopen when installation finishes.";
                progress.Style = ProgressBarStyle.Marquee;
                // installerStarted makes later StartCheck and RefreshState calls return early.
                // Disabling Close and the control box stops the user from closing the window
                // during the launch.
                installerStarted = true; quit.Enabled = false; ControlBox = false;
                try { launchInstaller(state.WorkDirectory); Close(); }
                catch { installerStarted = false; launchFailed = true; quit.Enabled = true; ControlBox = true; client.InstallationFailed = true; ShowFailure("Update could not start", "Close any other Viewer Link windows, then retry."); }
                return;
            }

            if (state.Phase == "failed" || state.Phase == "unavailable") { ShowFailure("Update needs attention", state.Message); return; }

            if (state.Phase == "downloading")
            {
                Text = "Updating Viewer Link";
                heading.Text = "Updating Viewer Link";
                progress.Style = ProgressBarStyle.Continuous;
                // Clamps received into the range 0 to total. For example, total 20971520 and
                // received 5242880 give 25 and "25%  ·  5.0 MB of 20.0 MB". A total of 0 shows 0%.
                long total = state.TotalBytes, received = Math.Max(0, Math.Min(state.BytesReceived, total));
                int percentage = total > 0 ? (int)((received * 100) / total) : 0;
                progress.Value = percentage;
                download.Text = percentage + "%  ·  " + (received / 1048576.0).ToString("0.0") + " MB of " + (total / 1048576.0).ToString("0.0") + " MB";
                progress.AccessibleDescription = download.Text;
                return;
            }

            // "verifying" and any other phase not handled above show the marquee with generic
            // checking text.
            Text = "Viewer Link — starting";
            heading.Text = state.Phase == "verifying" ? "Verifying update" : "Checking for updates";
            progress.Style = ProgressBarStyle.Marquee;
            download.Text = state.Phase == "verifying" ? "Download complete. Checking files before installation." : "The app will open when it is ready.";
        }

        private void ShowFailure(string title, string message)
        {
            heading.Text = title;
            detail.Text = message;
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = 0;
            download.Text = "Viewer Link will stay closed until the check succeeds.";
            // Retry stays disabled while the client is still checking, and RefreshState re-enables
            // it later.
            retry.Visible = true; retry.Enabled = !client.IsChecking;
        }

        /// <summary>
        /// One-time handoff, allowed only after the window closed to open the app.
        /// </summary>
        public DesktopUpdateClient TakeClient()
        {
            if (!OpenApplication || clientTaken) throw new InvalidOperationException("Startup update check is not complete.");
            clientTaken = true;
            return client;
        }

        /// <summary>
        /// Takes the lock so the handoff cannot race ReleaseLease. Setting leaseTaken means the
        /// close and dispose paths no longer dispose the lease.
        /// </summary>
        public IDisposable TakeVerifiedLease()
        {
            lock (lifetime)
            {
                if (!OpenApplication || leaseTaken || verifiedLease == null) throw new InvalidOperationException("Installed files have not been verified.");
                leaseTaken = true;
                return verifiedLease;
            }
        }

        private void ReleaseLease()
        {
            // Clearing the field makes repeated calls harmless, and a lease already handed off is
            // never disposed here.
            lock (lifetime) if (!leaseTaken && verifiedLease != null) { verifiedLease.Dispose(); verifiedLease = null; }
        }

        /// <summary>
        /// Repeats the FormClosed cleanup for a window that is disposed without passing through
        /// FormClosed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (lifetime) stopped = true;
                client.Changed -= ClientChanged;
                if (!OpenApplication) { if (!clientTaken) client.Dispose(); ReleaseLease(); }
            }
            base.Dispose(disposing);
        }
    }
}
