/*
 * Installs or rolls back a signed desktop release from an `updates/apply-<32 hex>` work directory
 * that sits under the install root. The entry point runs its work on a thread-pool worker while a
 * progress window stays open. `Run` checks where the updater is running from and verifies the
 * previous release. It then takes a mutex for the install root and waits for the application to
 * exit. Next it either verifies, extracts and applies the new release, or recovers from the work
 * directory. `Apply` records a backup journal and a pending marker before it overwrites anything,
 * and any failure hands off to `Recover`, which restores files from that journal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using ViewerControl.Desktop;

namespace ViewerControl.Updates {
    /// <summary>
    /// Helpers shared by the apply and recovery paths, all working on an install root and one
    /// prepared work directory beneath it.
    /// </summary>
    public static class UpdateInstaller {
        /// <summary>
        /// Deletes a work directory only when its name is "apply-" plus 32 lowercase hex digits and
        /// it resolves, ignoring case, to `root/updates/&lt;name&gt;`. A work directory that still
        /// holds `journal.json` is refused, so recovery data is never removed.
        /// </summary>
        public static void RemovePreparedDirectory(string root, string work) {
            string id = Path.GetFileName(work.TrimEnd(Path.DirectorySeparatorChar));
            if (!Regex.IsMatch(id, "^apply-[a-f0-9]{32}$")
                || !string.Equals(UpdateProtocol.SafePath(root, "updates/" + id), Path.GetFullPath(work), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Unsafe update cleanup directory.");
            }
            if (!Directory.Exists(work)) return;
            if (File.Exists(UpdateProtocol.SafePath(work, "journal.json")))
                throw new InvalidDataException("Keep the update recovery journal.");
            // Each nested entry's relative path goes through `SafePath` before the recursive
            // delete. The returned value is unused, so anything that call rejects ends the cleanup
            // before anything is deleted.
            foreach (string entry in Directory.EnumerateFileSystemEntries(work, "*", SearchOption.AllDirectories)) {
                UpdateProtocol.SafePath(work, entry.Substring(work.Length + 1).Replace('\\', '/'));
            }
            Directory.Delete(work, true);
        }
        /// <summary>
        /// Builds a session-local mutex name from the first 24 characters of the hash of the
        /// lowercased full root path. Two updaters for the same install therefore contend on one
        /// name, even when the root is spelled with different case.
        /// </summary>
        public static string LockName(string root) {
            return @"Local\ViewerLink.Update." + UpdateProtocol.Sha256(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant())).Substring(0, 24);
        }
        /// <summary>
        /// Writes JSON to a `.new` sibling first and then swaps it in, so the destination holds
        /// either the old or the new complete document. A leftover `.new` file from an earlier run
        /// is simply overwritten.
        /// </summary>
        public static void WriteJson(string path, object value) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".new";
            File.WriteAllText(temp, UpdateProtocol.Json().Serialize(value));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        /// <summary>
        /// Copies `source` to a `.vl-update` sibling and swaps it over `target`. A stale sibling is
        /// deleted first because `File.Copy` with overwrite false would otherwise throw. `Recover`
        /// removes any such sibling left behind by an interrupted copy.
        /// </summary>
        public static void Replace(string source, string target) {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string temp = target + ".vl-update";
            if (File.Exists(temp)) File.Delete(temp);
            File.Copy(source, temp, false);
            if (File.Exists(target)) File.Replace(temp, target, null);
            else File.Move(temp, target);
        }
        /// <summary>
        /// Exceptions thrown by the callback are swallowed, so a failing display can never abort an
        /// install or a rollback.
        /// </summary>
        internal static void Report(Action<string, int, int> progress, string phase, int completed = 0, int total = 0) {
            if (progress != null) {
                try { progress(phase, completed, total); } catch { }
            }
        }
        /// <summary>
        /// When `failAfter` equals the count of files replaced so far, `Apply` throws and the
        /// recovery path runs. Because the count starts at 1 after the first copy, the default of
        /// -1 never triggers this.
        /// </summary>
        public static void Apply(string root, string work, DesktopRelease release, int failAfter = -1, Action<string, int, int> progress = null) {
            Report(progress, "Verifying your update…");
            if (release.SignedEnvelope == null || release.VerificationKey == null)
                throw new InvalidDataException("A verified incoming release is required.");
            // The incoming envelope is re-verified here and `release` is replaced with the
            // verified result, so every later step uses the signed file list.
            release = UpdateProtocol.Verify(release.SignedEnvelope, release.VerificationKey, DateTime.UtcNow);
            DesktopRelease previous = UpdateProtocol.Verify(InstalledReleaseTrust.ReadEnvelope(
                UpdateProtocol.SafePath(work, "previous-release.json")),
                release.VerificationKey, DateTime.UtcNow);
            // The current install must match the signed previous release before anything is
            // touched.
            InstalledReleaseTrust.VerifyInstalled(root, previous, previous.Version);
            var nextNames = new System.Collections.Generic.HashSet<string>(release.Files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
            // Retired files are executables the previous release listed and the new one drops.
            // They are backed up and journaled like replaced files, then deleted after
            // installation.
            var retired = previous.Files.Where(file => InstalledReleaseTrust.ExecutablePath(file.Path)
                && !nextNames.Contains(file.Path)).ToArray();
            string backup = UpdateProtocol.SafePath(work, "backup");
            Directory.CreateDirectory(backup);
            var journal = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            int total = release.Files.Count + retired.Length;
            Report(progress, "Backing up the current version…", 0, total);
            // Retired files have no staged copy, which is why the staged check is limited to paths
            // in `nextNames`. Each target that exists is hashed and copied into `backup` under the
            // same relative path. Targets that do not exist are journaled with `existed` false and
            // a null hash, so a rollback deletes them.
            foreach (ReleaseFile file in release.Files.Concat(retired)) {
                string staged = UpdateProtocol.SafePath(work, "files/" + file.Path);
                if (nextNames.Contains(file.Path) &&
                    (!File.Exists(staged) || new FileInfo(staged).Length != file.Size
                     || UpdateProtocol.HashFile(staged) != file.Sha256))
                    throw new InvalidDataException("Staged update changed after verification.");
                string target = UpdateProtocol.SafePath(root, file.Path);
                bool existed = File.Exists(target);
                string priorHash = null;
                if (existed) {
                    priorHash = UpdateProtocol.HashFile(target);
                    string copy = UpdateProtocol.SafePath(backup, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(target, copy, false);
                }
                journal.Add(new System.Collections.Generic.Dictionary<string, object>{{"path",file.Path},
                    {"existed",existed},{"sha256",priorHash}});
                Report(progress, "Backing up the current version…", journal.Count, total);
            }
            string journalPath = UpdateProtocol.SafePath(work, "journal.json");
            // The journal is written first and the pending marker second, both before any file is
            // replaced. A crash after this point leaves everything `Recover` needs to restore the
            // previous state.
            WriteJson(journalPath, new { files = journal });
            string pending = UpdateProtocol.SafePath(root, "updates/pending-install.json");
            WriteJson(pending, new { work = Path.GetFileName(work), target = release.Version });
            try {
                int installed = 0;
                Report(progress, "Installing Viewer Link " + release.Version + "…", 0, release.Files.Count);
                foreach (ReleaseFile file in release.Files) {
                    Replace(UpdateProtocol.SafePath(work, "files/" + file.Path), UpdateProtocol.SafePath(root, file.Path));
                    installed++;
                    Report(progress, "Installing Viewer Link " + release.Version + "…", installed, release.Files.Count);
                    if (failAfter == installed) throw new IOException("Fixture interrupted installation.");
                }
                // Deletion of retired executables happens only after every new file has been
                // copied in.
                foreach (ReleaseFile obsolete in retired) File.Delete(UpdateProtocol.SafePath(root, obsolete.Path));
                installed = 0;
                Report(progress, "Checking the installed files…", 0, release.Files.Count);
                // Each installed file is hashed again against the signed hash before the trust
                // record is rewritten for the new release.
                foreach (ReleaseFile file in release.Files) {
                    if (UpdateProtocol.HashFile(UpdateProtocol.SafePath(root, file.Path)) != file.Sha256)
                        throw new InvalidDataException("Installed update verification failed.");
                    Report(progress, "Checking the installed files…", ++installed, release.Files.Count);
                }
                InstalledReleaseTrust.VerifyInstalled(root, release, release.Version);
                InstalledReleaseTrust.Write(root, release);
                // Removing the pending marker is what tells `Run` that the install finished, so it
                // must come after all verification.
                File.Delete(pending);
                WriteJson(UpdateProtocol.SafePath(root, "updates/last-result.json"), new { result = "installed", version = release.Version, completedUtc = DateTime.UtcNow.ToString("o") });
            } catch {
                Recover(root, work, release.VerificationKey, progress);
                throw;
            }
        }
        /// <summary>
        /// Runs every rollback check without changing any files.
        /// </summary>
        public static void ValidateRecovery(string root, string work, string publicKey) {
            RecoveryRecords(root, work, publicKey);
        }
        /// <summary>
        /// Re-verifies both signed releases, requires that the target version is not below the
        /// previous one, and then checks the journal against them. The journal must contain exactly
        /// one entry per path in the target file list, plus each executable from the previous
        /// release. For example, with 10 target files and 3 previous executables, 2 of which appear
        /// in the target list, `managed` holds 11 paths and the journal must hold 11 records.
        /// </summary>
        private static object[] RecoveryRecords(string root, string work, string publicKey) {
            DesktopRelease previous = UpdateProtocol.Verify(InstalledReleaseTrust.ReadEnvelope(
                UpdateProtocol.SafePath(work, "previous-release.json")), publicKey, DateTime.UtcNow);
            DesktopRelease target = UpdateProtocol.Verify(InstalledReleaseTrust.ReadEnvelope(
                UpdateProtocol.SafePath(work, "release.json")), publicKey, DateTime.UtcNow);
            if (UpdateProtocol.ParseVersion(target.Version) < UpdateProtocol.ParseVersion(previous.Version))
                throw new InvalidDataException("Invalid recovery release order.");
            var priorRecords = previous.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
            var managed = new System.Collections.Generic.HashSet<string>(target.Files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseFile executable in previous.Files.Where(file => InstalledReleaseTrust.ExecutablePath(file.Path))) managed.Add(executable.Path);
            var root0 = UpdateProtocol.Json().DeserializeObject(File.ReadAllText(UpdateProtocol.SafePath(work, "journal.json"))) as System.Collections.Generic.Dictionary<string, object>;
            object recordsValue;
            if (root0 == null || !root0.TryGetValue("files", out recordsValue) || !(recordsValue is object[]))
                throw new InvalidDataException("Invalid update rollback journal.");
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var records = (object[])recordsValue;
            // A cap of 5000 records bounds the work, and the count must equal `managed` exactly.
            if (records.Length > 5000 || records.Length != managed.Count)
                throw new InvalidDataException("Invalid rollback file count.");
            foreach (object item in records) {
                var record = item as System.Collections.Generic.Dictionary<string, object>;
                if (record == null) throw new InvalidDataException("Invalid rollback entry.");
                string recordPath = Convert.ToString(record["path"]);
                // A duplicate path fails `seen.Add`, so no file can be restored twice.
                if (!UpdateProtocol.ManagedPath(recordPath) || !managed.Contains(recordPath) || !seen.Add(recordPath) || !(record["existed"] is bool))
                    throw new InvalidDataException("Unsafe rollback path.");
                UpdateProtocol.SafePath(root, recordPath);
                ReleaseFile priorRecord;
                priorRecords.TryGetValue(recordPath, out priorRecord);
                // For executables, the journal's `existed` flag and its hash must match what the
                // signed previous release lists. A backed-up executable is therefore one the
                // previous release signed.
                if (InstalledReleaseTrust.ExecutablePath(recordPath)) {
                    if ((bool)record["existed"] != (priorRecord != null))
                        throw new InvalidDataException("Rollback executable history does not match the signed release.");
                    if (priorRecord != null && Convert.ToString(record["sha256"]) != priorRecord.Sha256)
                        throw new InvalidDataException("Rollback executable hash is not signed by Viewer Link.");
                }
                // Every record with a backup must still hash to the value journaled at backup
                // time.
                if ((bool)record["existed"] && UpdateProtocol.HashFile(UpdateProtocol.SafePath(work, "backup/" + recordPath)) != Convert.ToString(record["sha256"]))
                    throw new InvalidDataException("Original update backup is damaged.");
            }
            return records;
        }
        /// <summary>
        /// Uses the release verification key embedded in the program, the same value `Run` passes
        /// as `trustedRelease`.
        /// </summary>
        public static void Recover(string root, string work, Action<string, int, int> progress = null) {
            Recover(root, work, "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", progress);
        }
        internal static void Recover(string root, string work, string publicKey, Action<string, int, int> progress = null) {
            Report(progress, "Checking the recovery backup…");
            var records = RecoveryRecords(root, work, publicKey);
            int restored = 0;
            Report(progress, "Restoring the previous version…", 0, records.Length);
            // Restores in reverse journal order. Files that existed come back from `backup`, and
            // files the update created are deleted. Any half-written `.vl-update` sibling is also
            // removed.
            foreach (System.Collections.Generic.Dictionary<string, object> record in records.Reverse()) {
                string path = Convert.ToString(record["path"]);
                string target = UpdateProtocol.SafePath(root, path);
                if ((bool)record["existed"]) Replace(UpdateProtocol.SafePath(work, "backup/" + path), target);
                else if (File.Exists(target)) File.Delete(target);
                if (File.Exists(target + ".vl-update")) File.Delete(target + ".vl-update");
                Report(progress, "Restoring the previous version…", ++restored, records.Length);
            }
            // The restored tree must match the signed previous release before its trust record is
            // rewritten and the pending marker removed.
            DesktopRelease previous = UpdateProtocol.Verify(InstalledReleaseTrust.ReadEnvelope(
                UpdateProtocol.SafePath(work, "previous-release.json")), publicKey, DateTime.UtcNow);
            InstalledReleaseTrust.VerifyInstalled(root, previous, previous.Version);
            InstalledReleaseTrust.Write(root, previous);
            string pending = UpdateProtocol.SafePath(root, "updates/pending-install.json");
            if (File.Exists(pending)) File.Delete(pending);
            WriteJson(UpdateProtocol.SafePath(root, "updates/last-result.json"), new { result = "rolled_back", completedUtc = DateTime.UtcNow.ToString("o") });
        }
    }

    /// <summary>
    /// Fixed-size progress window that cannot be closed by the user until `Complete` runs. It is
    /// updated from a worker thread through `Progress`.
    /// </summary>
    internal sealed class DesktopInstallWindow : Form {
        private readonly Label status = new Label();
        private readonly Label detail = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Font titleFont = new Font("Segoe UI", 20, FontStyle.Bold);
        private readonly Font bodyFont = new Font("Segoe UI", 10);
        private readonly object progressGate = new object();
        private string phase = "Preparing your update…", lastPhase;
        /// <summary>
        /// `lastPercent` starts at -2, which no computed percent can equal, so the first report is
        /// never skipped as a duplicate.
        /// </summary>
        private int completed, total, lastPercent = -2, paintPending;
        private bool finished;
        public DesktopInstallWindow() {
            Text = "Updating Viewer Link";
            AccessibleName = "Viewer Link installation";
            ClientSize = new Size(520, 260);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = MinimizeBox = ControlBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(18, 22, 29);
            ForeColor = Color.FromArgb(243, 245, 237);
            Font = bodyFont;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            DesktopTaskbar.Attach(this, DesktopTaskbar.UpdaterMainExecutable(AppDomain.CurrentDomain.BaseDirectory));
            var title = new Label { Text = "Updating Viewer Link", Font = titleFont, ForeColor = ForeColor, AutoSize = false, Location = new Point(28,25), Size = new Size(464,42) };
            status.SetBounds(30,87,460,40); status.Text = phase; status.ForeColor = ForeColor;
            bar.SetBounds(30,139,460,16); bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 25; bar.AccessibleName = "Installation progress";
            detail.SetBounds(30,168,460,30); detail.ForeColor = Color.FromArgb(171,185,174); detail.Text = "Viewer Link will open when the update is ready.";
            var note = new Label { Text = "Your settings and effect mappings are kept.", AutoSize = false, ForeColor = Color.FromArgb(137,155,145), Location = new Point(30,217), Size = new Size(460,22) };
            Controls.AddRange(new Control[]{title,status,bar,detail,note});
            // Closing is cancelled until `finished` is set on the UI thread by `Complete`.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (!finished) e.Cancel = true; };
        }
        /// <summary>
        /// Called from the worker thread. With a count of 0 the percent is -1, which selects the
        /// marquee style. Otherwise the percent is `done*100/count`, computed in long and clamped
        /// to 0–100. For example, 3 of 7 gives 42. A report whose phase and percent both match the
        /// previous one is dropped.
        /// </summary>
        public void Progress(string text, int done, int count) {
            int percent = count > 0 ? (int)Math.Min(100L, Math.Max(0L, (long)done * 100 / count)) : -1;
            lock (progressGate) {
                if (text == lastPhase && percent == lastPercent) return;
                phase = text; completed = done; total = count; lastPhase = text; lastPercent = percent;
            }
            // Only one repaint is queued at a time. Reports that arrive while one is pending only
            // update the shared fields, and the queued repaint shows the latest values.
            if (Interlocked.Exchange(ref paintPending, 1) != 0) return;
            try { BeginInvoke(new Action(() => {
                // The flag is cleared before the snapshot is read, so a report arriving during the
                // repaint queues another one instead of being lost.
                Interlocked.Exchange(ref paintPending, 0);
                if (IsDisposed || finished) return;
                string phaseSnapshot; int doneSnapshot, countSnapshot;
                lock (progressGate) { phaseSnapshot = phase; doneSnapshot = completed; countSnapshot = total; }
                status.Text = phaseSnapshot;
                if (countSnapshot > 0) {
                    bar.Style = ProgressBarStyle.Continuous;
                    bar.Value = (int)Math.Min(100L, Math.Max(0L, (long)doneSnapshot * 100 / countSnapshot));
                    detail.Text = bar.Value + "% · " + doneSnapshot.ToString("N0") + " of " + countSnapshot.ToString("N0") + " files";
                } else { bar.Style = ProgressBarStyle.Marquee; detail.Text = "Viewer Link will open when the update is ready."; }
            })); } catch (InvalidOperationException) { Interlocked.Exchange(ref paintPending, 0); }
        }
        /// <summary>
        /// Sets `finished` on the UI thread before closing, so the `FormClosing` handler lets the
        /// close through and `Application.Run` in `Main` returns.
        /// </summary>
        public void Complete() {
            try { BeginInvoke(new Action(delegate { finished = true; Close(); })); }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// The two fonts are owned by this window and are disposed with it.
        /// </summary>
        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) { titleFont.Dispose(); bodyFont.Dispose(); } }
    }

    internal static class DesktopUpdaterProgram {
        /// <summary>
        /// Compares each process's main module path with the root's executable. Processes whose
        /// module cannot be read are skipped, and every `Process` is disposed.
        /// </summary>
        private static bool AppRunning(string root) {
            string app = Path.Combine(root, "ViewerControl.exe");
            foreach (Process p in Process.GetProcessesByName("ViewerControl")) using (p) {
                try { if (string.Equals(p.MainModule.FileName, app, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// The entry point stays on the STA UI thread. `Run` executes on a pool thread once the
        /// window is shown, and `window.Complete` always closes the window afterwards. The exit
        /// code is 0 on success, 2 when another updater holds the lock, and 1 on failure.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            DesktopTaskbar.InitializeProcess();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            int result = 1;
            using (var window = new DesktopInstallWindow()) {
                window.Shown += delegate(object sender, EventArgs e) {
                    ThreadPool.QueueUserWorkItem(delegate(object state) {
                        try { result = Run(args, window.Progress); }
                        finally { window.Complete(); }
                    });
                };
                Application.Run(window);
            }
            return result;
        }
        /// <summary>
        /// Returns 0 after launching the application, 2 if the root's mutex is held elsewhere, and
        /// 1 after any exception.
        /// </summary>
        private static int Run(string[] args, Action<string, int, int> progress) {
            string root = null; string work = null;
            try {
                UpdateInstaller.Report(progress, "Verifying the update installer…");
                // The updater must run from `<root>/updates/apply-<32 hex>`. The root is taken as
                // the grandparent of that directory.
                work = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                DirectoryInfo d = new DirectoryInfo(work);
                if (!Regex.IsMatch(d.Name, "^apply-[a-f0-9]{32}$") || d.Parent == null || d.Parent.Name != "updates")
                    throw new InvalidDataException("Updater must run from its prepared directory.");
                root = d.Parent.Parent.FullName;
                UpdateProtocol.SafePath(root, "updates/" + d.Name + "/ViewerLink.Updater.exe");
                // Exactly one argument is accepted, either "--apply" or "--recover".
                if (args.Length != 1 || (args[0] != "--apply" && args[0] != "--recover")) throw new InvalidDataException("Invalid updater operation.");
                const string trustedRelease = "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                // The previous release must verify against the embedded key, and the prepared
                // helper files must match it, before the lock is taken.
                DesktopRelease installedRelease = UpdateProtocol.Verify(InstalledReleaseTrust.ReadEnvelope(UpdateProtocol.SafePath(work, "previous-release.json")), trustedRelease, DateTime.UtcNow);
                InstalledReleaseTrust.VerifyPreparedHelper(work, installedRelease);
                using (Mutex guard = new Mutex(false, UpdateInstaller.LockName(root))) {
                    bool owned;
                    // A zero timeout makes this a non-blocking try. An abandoned mutex counts as
                    // acquired, since its owner exited.
                    try { owned = guard.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return 2;
                    try {
                        UpdateInstaller.Report(progress, "Waiting for Viewer Link to close…");
                        // Polls every 200 ms for up to 60 seconds for the application to exit, and
                        // defers the update if it is still running.
                        DateTime quitDeadline = DateTime.UtcNow.AddSeconds(60);
                        while (AppRunning(root) && DateTime.UtcNow < quitDeadline) Thread.Sleep(200);
                        if (AppRunning(root)) throw new IOException("Viewer Link is still open; update deferred.");
                        if (args[0] == "--recover") UpdateInstaller.Recover(root, work, progress);
                        else {
                            UpdateInstaller.Report(progress, "Verifying the downloaded update…");
                            DesktopRelease release = UpdateProtocol.Verify(File.ReadAllBytes(UpdateProtocol.SafePath(work, "release.json")), trustedRelease, DateTime.UtcNow);
                            string currentVersion = FileVersionInfo.GetVersionInfo(UpdateProtocol.SafePath(root, "ViewerControl.exe")).FileVersion;
                            if (new Version(release.Version + ".0") <= new Version(currentVersion)) throw new InvalidDataException("Update is not newer than the installed application.");
                            UpdateProtocol.VerifyAndExtract(release, UpdateProtocol.SafePath(work, "package.zip"), UpdateProtocol.SafePath(work, "files"));
                            UpdateInstaller.Apply(root, work, release, -1, progress);
                        }
                    } finally { guard.ReleaseMutex(); }
                }
                UpdateInstaller.Report(progress, "Opening Viewer Link…");
                ProcessStartInfo app = new ProcessStartInfo(Path.Combine(root, "ViewerControl.exe")) { WorkingDirectory = root, UseShellExecute = false };
                Process.Start(app);
                return 0;
            } catch (Exception ex) {
                if (root != null) {
                    try { UpdateInstaller.WriteJson(UpdateProtocol.SafePath(root, "updates/last-result.json"), new { result = "failed", error = ex.GetType().Name, completedUtc = DateTime.UtcNow.ToString("o") }); }
                    catch { }
                }
                if (root != null && !File.Exists(Path.Combine(root, "updates", "pending-install.json"))) {
                    try {
                        Process.Start(new ProcessStartInfo(Path.Combine(root, "ViewerControl.exe")) { WorkingDirectory = root, UseShellExecute = false, Arguments = "--update-failed" });
                    } catch { }
                } else {
                    MessageBox.Show("Viewer Link could not restore an interrupted update. Keep the updates folder and contact help@support.example before reopening it.", "Viewer Link update recovery", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }
    }
}
