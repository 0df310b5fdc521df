/*
 * Checks for, downloads and stages a signed desktop release. Check claims a busy flag and, on a
 * pool thread, fetches and verifies the release manifest, compares versions, checks free disk
 * space, downloads and hashes the package, extracts it into a preflight folder, and copies the
 * updater helper and the installed release's signed record into a staging folder. Each step is
 * published as an immutable DesktopUpdateState through State and the Changed event. Downloads go
 * through Transport, which by default accepts HTTPS from one fixed origin only, with limits on
 * size and time. A staging folder is kept only when the ready phase is reached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace ViewerControl.Updates
{
    /// <summary>
    /// An immutable snapshot. The client swaps in a new instance for each change, so readers of
    /// State never see half-updated fields. The phases used are waiting, checking, downloading,
    /// verifying, current, failed, ready and unavailable.
    /// </summary>
    public sealed class DesktopUpdateState
    {
        public readonly string Phase;
        public readonly string Message;
        public readonly string LatestVersion;
        public readonly string WorkDirectory;
        public readonly long BytesReceived;
        public readonly long TotalBytes;
        public DesktopUpdateState(string phase, string message, string latest = null,
            string work = null, long bytesReceived = 0, long totalBytes = 0)
        { Phase = phase; Message = message; LatestVersion = latest; WorkDirectory = work;
          BytesReceived = bytesReceived; TotalBytes = totalBytes; }
    }

    public sealed class DesktopUpdateClient : IDisposable
    {
        private readonly string root;
        private readonly string current;
        private int busy;
        private int disposed;
        private Action notified;
        /// <summary>
        /// When true, a newer release stops at the failed phase instead of being downloaded again.
        /// </summary>
        public bool InstallationFailed;
        /// <summary>
        /// Takes a URL and a byte limit and returns the body. It defaults to Download and can be
        /// replaced from inside the assembly.
        /// </summary>
        internal Func<string,long,byte[]> Transport;
        /// <summary>
        /// Add and remove use a compare-exchange loop: each builds the combined delegate from the
        /// value it last saw and retries if another thread changed notified in the meantime, so
        /// concurrent subscriptions are not lost.
        /// </summary>
        public event Action Changed {
            add { Action original, seen; seen = notified; do { original = seen;
                      seen = Interlocked.CompareExchange(ref notified,
                          (Action)Delegate.Combine(original,value), original); }
                  while (seen != original); }
            remove { Action original, seen; seen = notified; do { original = seen;
                         seen = Interlocked.CompareExchange(ref notified,
                             (Action)Delegate.Remove(original,value), original); }
                  while (seen != original); }
        }
        /// <summary>
        /// CompareExchange with equal comparand and value is an atomic read of busy.
        /// </summary>
        public bool IsChecking { get { return Interlocked.CompareExchange(ref busy,0,0)!=0; } }
        /// <summary>
        /// Declared volatile so that other threads read the latest snapshot reference.
        /// </summary>
        public volatile DesktopUpdateState State = new DesktopUpdateState(
            "waiting", "Waiting to check desktop updates…");

        public DesktopUpdateClient(string installRoot, string version)
        {
            root = installRoot; current = version;
            Transport = Download;
        }
        /// <summary>
        /// Copies notified into a local, so a handler removed concurrently cannot cause a null
        /// call. No event is raised after Dispose.
        /// </summary>
        private void Set(DesktopUpdateState state)
        {
            State = state; var changed = notified;
            if (changed != null && disposed==0) changed();
        }
        /// <summary>
        /// Progress is reported only while the phase is downloading, so the manifest fetch during
        /// checking shows no progress. The closure reuses the message and version from the state
        /// captured at the start.
        /// </summary>
        private byte[] Download(string url, long maximum)
        {
            var state = State;
            Action<long,long> progress = state.Phase=="downloading" ? (received,total)=>
                Set(new DesktopUpdateState("downloading",state.Message,state.LatestVersion,null,received,total)) : null;
            return DownloadTrusted(url, maximum, current, ()=>disposed!=0, progress);
        }

        /// <summary>
        /// Rejects anything but HTTPS to the single allowed origin. GetLeftPart(Authority) must
        /// match exactly, so another port fails. Redirects, proxies and credentials are all turned
        /// off. A non-200 status or a declared length above maximum throws before any reading. The
        /// limit is enforced again while copying, because ContentLength is -1 when unknown.
        /// </summary>
        internal static byte[] DownloadTrusted(string url, long maximum, string version,
            Func<bool> stopped = null, Action<long,long> progress = null)
        {
            Uri uri = new Uri(url);
            if (uri.Scheme != Uri.UriSchemeHttps ||
                uri.GetLeftPart(UriPartial.Authority) != "https://downloads.example")
                throw new InvalidDataException("Untrusted update server.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            request.Credentials = null;
            request.UseDefaultCredentials = false;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.UserAgent = "ViewerLink/" + version;
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum)
                    throw new InvalidDataException("Unexpected update response.");
                using (Stream input = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream())
                {
                    CopyDownload(input, output, maximum, stopped, progress);
                    return output.ToArray();
                }
            }
        }

        internal static void CopyDownload(Stream input, Stream output, long maximum,
            Func<bool> stopped, Action<long,long> progress)
        {
            // Copies in 64 KiB chunks. Before each read it throws if stopped returns true or if
            // three minutes have passed in total; a single blocked read is bounded separately by
            // the request's ReadWriteTimeout.
            byte[] buffer = new byte[65536];
            long total = 0; int read;
            Stopwatch clock = Stopwatch.StartNew();
            long lastProgress = 0;
            if (progress != null) progress(0, maximum);
            while (true)
            {
                if ((stopped!=null && stopped()) || clock.Elapsed > TimeSpan.FromMinutes(3))
                    throw new IOException("Update download stopped.");
                read = input.Read(buffer,0,buffer.Length);
                if (read == 0) break;
                // The limit is checked before writing, so output never exceeds maximum. For
                // example, with a 1048576-byte limit, a 65536-byte read at a total of 1000000
                // throws.
                if (total + read > maximum) throw new InvalidDataException("Update response is too large.");
                output.Write(buffer,0,read); total += read;
                // Progress is throttled to one call per 100 ms, plus one when the total reaches
                // maximum. The call after the loop reports the final total in every other case, so
                // the last value shown is the real size.
                if (progress != null && (clock.ElapsedMilliseconds - lastProgress >= 100 || total == maximum))
                { progress(total, maximum); lastProgress = clock.ElapsedMilliseconds; }
            }
            if (progress != null && total != maximum) progress(total, maximum);
        }

        /// <summary>
        /// Returns at once if disposed or if a check is already running; busy is claimed with a
        /// compare-exchange, so two callers cannot both start. The finally releases busy and raises
        /// Changed.
        /// </summary>
        public void Check()
        {
            if (disposed!=0 || Interlocked.CompareExchange(ref busy,1,0)!=0) return;
            Set(new DesktopUpdateState("checking","Checking the signed Viewer Link release…"));
            ThreadPool.QueueUserWorkItem(delegate
            {
                string staging = null; bool ready = false;
                try
                {
                    byte[] manifestBytes = Transport("https://downloads.example/assets/desktop-release.json", 1048576);
                    DesktopRelease release = UpdateProtocol.Verify(manifestBytes,
                        "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", DateTime.UtcNow);
                    // A version equal to or lower than the running one is reported as current, so
                    // a manifest cannot trigger a downgrade.
                    if (UpdateProtocol.ParseVersion(release.Version) <= UpdateProtocol.ParseVersion(current))
                    {
                        Set(new DesktopUpdateState("current","Viewer Link " + current + " is up to date.", release.Version));
                        return;
                    }
                    if (InstallationFailed)
                    {
                        Set(new DesktopUpdateState("failed","The last update could not finish. Close other Viewer Link windows, then choose Retry update.", release.Version));
                        return;
                    }
                    Set(new DesktopUpdateState("downloading","Downloading Viewer Link " + release.Version + "…", release.Version, null, 0, release.PackageSize));
                    // Free space needed is the package, plus twice the new files, plus the
                    // existing files they replace, plus the largest new file, plus 64 MiB. For
                    // example, a 50 MiB package and 100 MiB of files, the largest 20 MiB,
                    // replacing 90 MiB, needs 50 + 200 + 90 + 20 + 64 = 424 MiB.
                    long accepted = release.Files.Sum(file => file.Size);
                    long replaced = release.Files.Sum(delegate (ReleaseFile file) {
                        string existing = UpdateProtocol.SafePath(root, file.Path);
                        return File.Exists(existing) ? new FileInfo(existing).Length : 0;
                    });
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));
                    if (drive.AvailableFreeSpace < release.PackageSize + accepted*2 + replaced + release.Files.Max(file=>file.Size) + 64L*1048576)
                        throw new IOException("Not enough free disk space for a safe update and backup.");
                    // Each check gets a new random folder name, so leftovers from earlier runs
                    // cannot clash with it.
                    staging = UpdateProtocol.SafePath(root, "updates/apply-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(staging);
                    // The package size from the manifest serves as the byte limit, so a larger
                    // body fails during the download.
                    byte[] package = Transport("https://downloads.example" + release.PackagePath, release.PackageSize);
                    Set(new DesktopUpdateState("verifying", "Checking the downloaded update…", release.Version));
                    // Both the length and the SHA-256 must equal the signed manifest values before
                    // anything from the package is written to staging.
                    if (package.LongLength != release.PackageSize ||
                        UpdateProtocol.Sha256(package) != release.PackageSha256)
                        throw new InvalidDataException("Update checksum did not match its signed manifest.");
                    string packagePath = UpdateProtocol.SafePath(staging, "package.zip");
                    File.WriteAllBytes(packagePath,package);
                    File.WriteAllBytes(UpdateProtocol.SafePath(staging,"release.json"),manifestBytes);
                    UpdateProtocol.VerifyAndExtract(release, packagePath,
                        UpdateProtocol.SafePath(staging,"preflight"));
                    // The installed release record is read with the same key and checked against
                    // the running version, and its signed envelope is saved beside the new
                    // manifest.
                    DesktopRelease installed = InstalledReleaseTrust.Read(root,
                        "<RSAKeyValue><Modulus>tDplcusady6X1JpzhCTx6CipJX9gxDz2FeDvnR31Wx8sbe7tSR7uIN3SXQBKrRLTFrE1HqVlarXVcvt9cnRWkb5ifpl20M6vpGFPpemikOokM+XvEEOJdIcykOHaciPfutVKzRLMk5in82lKLqPci/nHxFjSTjbOkF4tURGbC2zBv671Zdmf7knPbgWgfv28RZF70HDSKL+MdW9ZiAuUv2Pn+8Ukl7tJ3wSEga0KamrTpA29r1g9EBgx4dA6Fjbs02VOq9ZipyIOL/rrSqreUqFaNsxRpH5pq4Uk0kDMgsLwRJ9JQauE5b2aMAcHY/5xAHJ41rgGRuByqY818sw4/KM76sp6Jh4XZr0Nh3t9JkxuMUN8x19xR7KY4IM0DUNCrYF1aPbTNX54QrNJF4YwoPJBUGKnSHy0odatCV/0o/3JOAdVmdbP9T+8/YAjuFmvVeKhw0bk4P/prstQicACCWMcBG1VzE1KXJLrscA++SuyBve2Jba7dtoT079i8DHl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    InstalledReleaseTrust.VerifyInstalled(root,installed,current);
                    File.WriteAllBytes(UpdateProtocol.SafePath(staging,"previous-release.json"),installed.SignedEnvelope);
                    string updaterSource = UpdateProtocol.SafePath(root,"ViewerLink.Updater.exe");
                    // The updater and its optional config are copied into staging with overwrite
                    // off, and VerifyPreparedHelper then checks the staged helper against the
                    // installed release.
                    File.Copy(updaterSource,UpdateProtocol.SafePath(staging,"ViewerLink.Updater.exe"),false);
                    string sourceConfiguration = updaterSource + ".config";
                    if (File.Exists(sourceConfiguration))
                        File.Copy(sourceConfiguration,
                            UpdateProtocol.SafePath(staging,"ViewerLink.Updater.exe.config"),false);
                    InstalledReleaseTrust.VerifyPreparedHelper(staging,installed);
                    // If the client is disposed during preparation, ready stays false and the
                    // finally removes the staging folder.
                    if (disposed!=0) return;
                    ready = true;
                    Set(new DesktopUpdateState("ready","Viewer Link " + release.Version + " is verified and ready to install.", release.Version, staging));
                }
                catch(Exception ex)
                {
                    // Only InvalidDataException and IOException messages are shown to the user.
                    // Anything else, such as a web exception, gets a generic connection message.
                    string message = ex is InvalidDataException || ex is IOException ? ex.Message : "Cannot reach the update service. Check your internet connection, then retry.";
                    Set(new DesktopUpdateState("unavailable", message));
                }
                finally
                {
                    // Staging is removed on every path except ready, where the folder is handed on
                    // through WorkDirectory. Cleanup errors are ignored so that busy is still
                    // cleared.
                    if (staging != null && !ready)
                    {
                        try { UpdateInstaller.RemovePreparedDirectory(root, staging); } catch { }
                    }
                    Interlocked.Exchange(ref busy,0);
                    // Raises Changed once more after busy is cleared, so listeners can see
                    // IsChecking turn false.
                    var changed = notified; if (changed!=null && disposed==0) changed();
                }
            });
        }
        /// <summary>
        /// Marks the client disposed and drops its handlers. A running check keeps going but
        /// publishes no further events, and its download stops at the next chunk.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref disposed,1); notified=null; }
    }

}
