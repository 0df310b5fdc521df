/*
 * Holds two kinds of account checks. StreamerIdentity tests a credentials file for well-formed
 * values and narrows avatar addresses down to HTTPS URLs on hosts allowed for each provider.
 * DesktopAccessMonitor runs a background thread that repeatedly asks the server whether the
 * signed-in account may use effects, and passes each verdict to the controller through
 * ApplyOnlineAccess. A change of account context between checks withdraws access at once until the
 * new account has been checked, and disposing the monitor leaves access off.
 */
using System.Linq;
using System.Web.Script.Serialization;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
    public static class StreamerIdentity
    {
        /// <summary>
        /// Returns false instead of throwing for any problem: a missing file, a file over 16 KiB,
        /// unreadable JSON, a missing key, a service address that ValidateDesktopAccessService
        /// rejects by throwing, or an id or key in the wrong form. The id must be 32 lowercase hex
        /// characters and the key 32 to 256 characters drawn from letters, digits, '_' and '-'.
        /// </summary>
        public static bool HasCredentials(string directory)
        {
            try
            {
                string path = System.IO.Path.Combine(directory, "web-viewer.json");
                if (!System.IO.File.Exists(path) ||
                    new System.IO.FileInfo(path).Length > 16384) return false;
                var values = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                    System.IO.File.ReadAllText(path));
                string serviceUrl;
                string streamerId;
                string streamerKey;
                if (values == null ||
                    !values.TryGetValue("serviceUrl", out serviceUrl) ||
                    !values.TryGetValue("streamerId", out streamerId) ||
                    !values.TryGetValue("streamerKey", out streamerKey)) return false;
                WebViewerClient.ValidateDesktopAccessService(serviceUrl);
                return System.Text.RegularExpressions.Regex.IsMatch(
                        streamerId ?? "", @"\A[a-f0-9]{32}\z") &&
                    System.Text.RegularExpressions.Regex.IsMatch(
                        streamerKey ?? "", @"\A[A-Za-z0-9_-]{32,256}\z");
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null unless the value is an absolute https URL of at most 2048 characters with
        /// no whitespace, control characters or backslashes, no user info, no fragment and the
        /// default port, and its host matches the list for the given provider. Any other provider
        /// string returns null.
        /// </summary>
        public static System.Uri TrustedAvatar(string provider, string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 2048 ||
                value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\')) return null;
            System.Uri uri;
            if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Fragment)) return null;
            // The host is lowercased before matching, so case variations compare equal. Each
            // suffix check includes the leading dot, so a host that only ends in the same letters
            // without the dot does not match.
            string host = uri.DnsSafeHost.ToLowerInvariant();
            bool trusted = provider == "twitch" ? host == "static-cdn.jtvnw.net" :
                provider == "youtube" ? host.EndsWith(".googleusercontent.com", System.StringComparison.Ordinal) ||
                    host == "yt3.ggpht.com" :
                provider == "tiktok" && (host.EndsWith(".tiktokcdn.com", System.StringComparison.Ordinal) ||
                    host.EndsWith(".tiktokcdn-us.com", System.StringComparison.Ordinal));
            return trusted ? uri : null;
        }
    }

    /// <summary>
    /// Owns one background thread. Start may be called more than once but creates the thread only
    /// the first time, and never after Dispose.
    /// </summary>
    internal sealed class DesktopAccessMonitor : System.IDisposable
    {
        private readonly EffectController core;
        private readonly System.Func<System.Collections.Generic.Dictionary<string, object>> fetch;
        private readonly System.Func<string> context;
        /// <summary>
        /// Set once by Dispose. Run polls it to stop, and CheckOnce reads it so that a result
        /// arriving after shutdown is dropped.
        /// </summary>
        private readonly System.Threading.ManualResetEvent stop = new System.Threading.ManualResetEvent(false);
        private readonly object sync = new object();
        private System.Threading.Thread worker;
        private bool disposed;
        /// <summary>
        /// Holds the context used by the most recent check. A new context triggers an immediate
        /// "checking" state, and Run compares against it to detect later changes.
        /// </summary>
        private string lastCheckedContext;

        public DesktopAccessMonitor(
            EffectController controller,
            System.Func<System.Collections.Generic.Dictionary<string, object>> request,
            System.Func<string> binding)
        {
            core = controller;
            fetch = request;
            context = binding;
        }

        public void Start()
        {
            lock (sync)
            {
                if (disposed || worker != null) return;
                worker = new System.Threading.Thread(Run)
                {
                    IsBackground = true,
                    Name = "Viewer Link online account check"
                };
                worker.Start();
            }
        }

        /// <summary>
        /// Runs one check and ends by reporting to the controller unless stop is set. Access is
        /// granted only when the response has allowed true, leaseSeconds from 1 to 30, a
        /// minClientVersion no higher than the built-in client version, and a moderation object
        /// with banned false. Each failed rule throws an InvalidOperationException whose message is
        /// shown to the user; other exceptions, such as network errors, produce a generic offline
        /// message.
        /// </summary>
        internal void CheckOnce()
        {
            try
            {
                string requestContext = context();
                if (string.IsNullOrEmpty(requestContext))
                    throw new System.InvalidOperationException(
                        "Sign in to your streamer account to connect Viewer Link.");
                // When the context differs from the last check, access is withdrawn before the
                // network call, so effects do not run on the previous account's grant.
                if (requestContext != lastCheckedContext)
                    core.ApplyOnlineAccess(false, 0, "Checking this streamer account before allowing effects.");
                lastCheckedContext = requestContext;
                var response = fetch();
                if (stop.WaitOne(0)) return;
                // The context is read again after the fetch. If the account changed in the
                // meantime, the response belongs to the old account and is rejected.
                if (requestContext != context())
                    throw new System.InvalidOperationException(
                        "The streamer account changed. Checking the new account before allowing effects.");
                object value;
                if (response == null || !response.TryGetValue("allowed", out value) || !(value is bool))
                    throw new System.InvalidOperationException(
                        "The server returned an invalid account check.");
                bool allowed = (bool)value;
                string reason = response.TryGetValue("reason", out value)
                    ? System.Convert.ToString(value)
                    : "Viewer Link account access is unavailable.";
                if (!allowed)
                {
                    core.ApplyOnlineAccess(false, 0, reason);
                    return;
                }
                // The value must be a boxed int from 1 to 30. For example, 45 or the string "10"
                // is refused.
                if (!response.TryGetValue("leaseSeconds", out value) ||
                    !(value is int) || (int)value < 1 || (int)value > 30)
                    throw new System.InvalidOperationException(
                        "The server returned an invalid online lease.");
                int lease = (int)value;
                System.Version minimumClient;
                System.Version currentClient;
                // A minimum of 2.18.0, for example, is higher than the built-in version and
                // refuses access. A missing or unparsable minimum also refuses.
                if (!response.TryGetValue("minClientVersion", out value) ||
                    !System.Version.TryParse(value as string, out minimumClient) ||
                    !System.Version.TryParse("2.17.86", out currentClient) ||
                    currentClient < minimumClient)
                    throw new System.InvalidOperationException(
                        "A Viewer Link update is required before connecting.");
                var moderation = response.TryGetValue("moderation", out value) ?
                    value as System.Collections.Generic.Dictionary<string, object> : null;
                // A missing moderation object or a missing banned flag counts as unverified, not
                // as unbanned.
                if (moderation == null || !moderation.TryGetValue("banned", out value) ||
                    !(value is bool) || (bool)value)
                    throw new System.InvalidOperationException(
                        "Account access could not be verified. Effects remain paused.");
                core.ApplyOnlineAccess(true, lease, null);
            }
            catch (System.Exception ex)
            {
                if (!stop.WaitOne(0))
                    core.ApplyOnlineAccess(
                        false,
                        0,
                        ex is System.InvalidOperationException
                            ? ex.Message
                            : "Viewer Link needs an online connection. Effects are paused; reconnecting automatically.");
            }
        }

        /// <summary>
        /// Between checks it waits in 60 slices of 250 ms, about 15 seconds, reading the context in
        /// each slice. A change withdraws access and breaks out to check again at once; a context
        /// call that throws is read as null. WaitOne(250) returning true means Dispose has
        /// signalled stop.
        /// </summary>
        private void Run()
        {
            string lastContext = null;
            while (!stop.WaitOne(0))
            {
                CheckOnce();
                lastContext = lastCheckedContext;
                for (int elapsed = 0; elapsed < 60 && !stop.WaitOne(250); elapsed++)
                {
                    string currentContext = null;
                    try { currentContext = context(); } catch { }
                    if (currentContext != lastContext)
                    {
                        core.ApplyOnlineAccess(
                            false,
                            0,
                            "The streamer account changed. Checking access before allowing effects.");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets stop under the lock so Start cannot create a thread afterwards. It then waits up to
        /// 8 seconds for the worker, skipping the wait when called from the worker itself, which
        /// could never finish joining. The final call leaves the controller with access off.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                stop.Set();
            }
            if (worker != null && !System.Threading.Thread.CurrentThread.Equals(worker))
                worker.Join(8000);
            core.ApplyOnlineAccess(false, 0, "Viewer Link is closing.");
        }
    }
}
