/*
 * Connects the desktop effect controller to a Viewer Link web service and to the account, overlay,
 * billing and directory endpoints of that service. Start runs a background thread that creates a
 * viewer session over HTTP and then keeps a WebSocket open, with reconnects. Over that socket it
 * sends state snapshots, heartbeats, queued messages and stored outcomes, and it receives effect
 * requests, retry results and session snapshots. Before an incoming effect is handed to the
 * controller, a durable receipt is saved for it. Controller status events are mapped to protocol
 * states, committed to those receipts and queued for sending, and a one-second timer retries
 * commits that failed. Account calls re-read web-viewer.json and compare the account context
 * before and after each request, so a response that belongs to a different signed-in account is
 * rejected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using ViewerControl.Contracts;
using ViewerControl.Core;
namespace ViewerControl.Desktop
{
    /// <summary>
    /// Shared by the GUI, the socket worker thread, thread-pool work items and the receipt timer.
    /// The fields are guarded by sessionGate and accountGate, by concurrent collections, or by
    /// volatile and Interlocked access.
    /// </summary>
    public sealed class WebViewerClient : IDisposable
    {
        /// <summary>
        /// Its StatusChanged and RequestCreated events are subscribed in the constructor and
        /// removed in Dispose. It also receives queued viewer requests and storage-fault reports.
        /// </summary>
        private readonly EffectController core;
        public readonly StreamerSettings Settings;
        public readonly SparksSettings Sparks;
        public readonly ProfileSettingsSync ProfileSync;
        /// <summary>
        /// Holds messages waiting to be sent over the socket. It lives in this run's own transport
        /// folder, and every successful connect empties it before pending retries are queued again.
        /// </summary>
        private readonly DurableFifo<object> outgoing;
        /// <summary>
        /// Keyed by viewer request id. Each receipt carries the run, the session and the last
        /// outcome.
        /// </summary>
        private readonly DurableReceiptStore receipts;
        /// <summary>
        /// Identifies this process run. TryOutcome replaces an outcome stamped with a different run
        /// by an UNKNOWN restart message, and its first 12 characters name the transport folder.
        /// </summary>
        private readonly string receiptRun = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Replaced with a new queue on every Start. Handle appends each accepted request id, and
        /// the socket loop enumerates the queue to send stored outcomes.
        /// </summary>
        private DurableFifo<string> sessionRequests;
        /// <summary>
        /// Written into each new receipt. CommitOutcome sends an outcome over the socket only when
        /// the receipt's session equals this value.
        /// </summary>
        private string receiptSession;
        private readonly string journal;
        private readonly string transportFolder;
        private readonly string streamerId;
        /// <summary>
        /// Holds outcomes whose commit threw, keyed by request id, until the timer stores them. It
        /// accepts new ids only while it has fewer than 512 entries, but an id already present can
        /// always be updated.
        /// </summary>
        private readonly Dictionary<string, object> failedStatuses = new Dictionary<string, object>();
        /// <summary>
        /// Serializes Start, IsRunning, receipt creation with its session-queue entry, and every
        /// access to failedStatuses.
        /// </summary>
        private readonly object sessionGate = new object();
        /// <summary>
        /// Fires RetryFailedStatuses every second, starting one second after construction.
        /// </summary>
        private readonly Timer receiptRetryTimer;
        /// <summary>
        /// Set to 1 with Interlocked.Exchange while a retry pass runs, so a timer tick that
        /// overlaps a slow pass returns at once.
        /// </summary>
        private int receiptRetryBusy;
        /// <summary>
        /// Manual-button requests waiting for their ACTIVE or terminal status, keyed by request id.
        /// Keys that start with an underscore are internal and are stripped before publishing.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, object>> localAlerts =
            new ConcurrentDictionary<string, Dictionary<string, object>>();
        private readonly object settingsGate = new object();
        /// <summary>
        /// Guards accountBusy, nextAccountCheck, accountContext, and the swap of streamerAccount
        /// when the account context changes.
        /// </summary>
        private readonly object accountGate = new object();
        /// <summary>
        /// Is 1 while a refresh work item is running. RefreshStreamerAccount returns early while it
        /// is set.
        /// </summary>
        private int accountBusy;
        /// <summary>
        /// Set once by Dispose. Background work reads it to stop notifications and requests after
        /// disposal.
        /// </summary>
        private int accountDisposed;
        /// <summary>
        /// Starts as an empty profile whose provider is "twitch". It is replaced wholesale on each
        /// refresh and is never mutated.
        /// </summary>
        private volatile StreamerAccountProfile streamerAccount = new StreamerAccountProfile(null, null, null, null, false, false, false, false, false, "twitch", null);
        /// <summary>
        /// Refreshes that are not forced are skipped before this time, which allows at most one
        /// every 30 seconds.
        /// </summary>
        private DateTime nextAccountCheck;
        /// <summary>
        /// The context string that the cached streamerAccount was loaded for. StreamerAccount
        /// returns the cache only while the current configuration produces the same string.
        /// </summary>
        private string accountContext;
        /// <summary>
        /// Reads web-viewer.json on each call. As a result, account checks see edits made to the
        /// file while the client is running.
        /// </summary>
        private readonly Func<Dictionary<string, string>> streamerAccountConfig;
        private readonly Func<Dictionary<string, string>, Dictionary<string, object>> streamerAccountLoader;
        private Thread worker;
        private volatile bool running;
        /// <summary>
        /// Set by End and by Dispose. The socket loop then flushes outgoing messages, sends an end
        /// message and stops instead of reconnecting.
        /// </summary>
        private volatile bool endRequested;
        /// <summary>
        /// The JSON of the last redemption list received, used so that Redemptions fires only when
        /// the list changes.
        /// </summary>
        private string lastRedemptions;
        /// <summary>
        /// Cleared by End. Retry needs it, incoming effects are rejected without it, and the
        /// snapshot reports it.
        /// </summary>
        public volatile bool SessionActive = true;
        /// <summary>
        /// Maps an original request id to the retry id sent for it. Entries are sent again after
        /// each reconnect, removed by a matching retry_result, and failed when Run finishes.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> pendingRetries = new ConcurrentDictionary<string, string>();
        public bool HasStreamerCredentials { get { return StreamerIdentity.HasCredentials(AppDomain.CurrentDomain.BaseDirectory); } }
        public event Action<Dictionary<string, object>[]> Redemptions;
        /// <summary>
        /// Hands out the cached profile only while the current configuration still has the context
        /// it was fetched under. A config that cannot be read or validated yields an empty profile
        /// instead of throwing.
        /// </summary>
        public StreamerAccountProfile StreamerAccount
        {
            get
            {
                string context;
                try { context = AccountContext(streamerAccountConfig()); }
                catch { return new StreamerAccountProfile(null, null, null, null, false, false, false, false, false, "twitch", null); }
                lock (accountGate)
                    return string.Equals(accountContext, context, StringComparison.Ordinal) ? streamerAccount :
                        new StreamerAccountProfile(null, null, null, null, false, false, false, false, false, "twitch", null);
            }
        }
        public string QrUrl { get; private set; }
        public bool Paused { get { return core.ViewerEffectsPaused; } set { core.ViewerEffectsPaused = value; } }
        public string ViewerUrl { get; private set; }
        public string Code { get; private set; }
        public string Status { get; private set; }
        public int ViewerCount { get; private set; }
        public bool RefundsSupported { get; private set; }
        public bool RetriesSupported { get; private set; }
        public event Action<string, bool, string> RetryCompleted;
        /// <summary>
        /// A null id counts as not pending instead of throwing.
        /// </summary>
        public bool IsRetryPending(string requestId) { return requestId != null && pendingRetries.ContainsKey(requestId); }
        /// <summary>
        /// A request can have at most one retry in flight, because TryAdd fails for an id that is
        /// already pending. The new retry id lets Handle accept only the result that answers this
        /// attempt. The request is only queued here; the socket loop sends it.
        /// </summary>
        public bool Retry(string requestId)
        {
            // Retries need a live socket, an active session and the "retry" feature advertised in
            // the latest service snapshot.
            if (string.IsNullOrEmpty(requestId) || Status != "ONLINE" || !SessionActive || !RetriesSupported) return false;
            string retryId = Guid.NewGuid().ToString("N");
            if (!pendingRetries.TryAdd(requestId, retryId)) return false;
            outgoing.Enqueue(new { type = "retry", protocolVersion = 1, requestId = requestId, retryId = retryId });
            return true;
        }
        /// <summary>
        /// Unlike Retry, this does not require SessionActive and keeps no pending record, so
        /// calling it twice queues two refund messages.
        /// </summary>
        public bool Refund(string requestId)
        {
            if (string.IsNullOrEmpty(requestId) || Status != "ONLINE" || !RefundsSupported) return false;
            outgoing.Enqueue(new { type = "refund", protocolVersion = 1, requestId = requestId });
            Log("Sparks refund requested [" + requestId + "]");
            return true;
        }
        public WebViewerClient(EffectController controller, string journalDirectory = null)
        {
            core = controller;
            Status = "OFFLINE";
            string appBase = AppDomain.CurrentDomain.BaseDirectory;
            string dir = journalDirectory ?? System.IO.Path.Combine(appBase, "data");
            if (journalDirectory == null && StreamerIdentity.HasCredentials(AppDomain.CurrentDomain.BaseDirectory))
            {
                // Missing serviceUrl or streamerId keys throw KeyNotFoundException here, and the
                // constructor fails.
                Dictionary<string, string> saved = Json().Deserialize<Dictionary<string, string>>(
                    System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json")));
                // When the configured service is not the expected official address, this throws
                // and no client is created.
                ValidateDesktopAccessService(saved["serviceUrl"]);
                // The sync's commands go through OwnerCommand to the profile-settings area with a
                // 15-second timeout. They use the config captured at construction, not a fresh
                // read of the file. The flag argument is true when the config has no
                // profileEnrolled key.
                ProfileSync = new ProfileSettingsSync(dir, saved["streamerId"],
                    delegate (string command, Dictionary<string, object> data) { return OwnerCommand("profile-settings", command, data, 15000, saved); },
                    !saved.ContainsKey("profileEnrolled"));
                Settings = ProfileSync.Settings; Sparks = ProfileSync.Sparks;
                // Profile changes are forwarded as this client's Changed event, which is
                // suppressed after disposal.
                ProfileSync.Changed += RaiseAccountChanged;
            }
            else
            {
                Settings = new StreamerSettings(System.IO.Path.Combine(dir,
                    journalDirectory == null ? "signed-out-effects.json" : "streamer-settings.json"));
                Sparks = new SparksSettings(System.IO.Path.Combine(dir,
                    journalDirectory == null ? "signed-out-sparks.json" : "sparks-settings.json"));
            }
            // Creates the data folder before the receipt store and the transport queue open paths
            // inside it.
            System.IO.Directory.CreateDirectory(dir);
            journal = System.IO.Path.Combine(dir, "web-receipts.jsonl");
            transportFolder = System.IO.Path.Combine(dir, "transport", receiptRun.Substring(0, 12));
            outgoing = new DurableFifo<object>(System.IO.Path.Combine(transportFolder, "outgoing"), false);
            receipts = new DurableReceiptStore(System.IO.Path.Combine(dir, "web-receipts"));
            // The store receives the path of the web-receipts.jsonl journal to migrate before any
            // receipt is read.
            receipts.Migrate(journal);
            string path = System.IO.Path.Combine(dir, "streamer-id.txt");
            // The id is created once as 32 lowercase hex characters (Guid "N"), which matches the
            // identity pattern ViewerPageUrl requires, and is reused on later runs.
            streamerId = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : Guid.NewGuid().ToString("N");
            if (!System.IO.File.Exists(path)) { System.IO.File.WriteAllText(path, streamerId); }
            string configPath = System.IO.Path.Combine(appBase, "web-viewer.json");
            streamerAccountConfig = delegate
            {
                return Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(configPath));
            };
            streamerAccountLoader = delegate (Dictionary<string, string> config)
            {
                return DownloadStreamerAccount(config);
            };
            // Best effort only. A missing or invalid config leaves ViewerUrl null until Run sets
            // it.
            try
            {
                ViewerUrl = ViewerPageUrl(
                    Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json"))),
                    streamerId);
            }
            catch (Exception) { }
            core.StatusChanged += OnStatus;
            core.RequestCreated += OnLocalRequest;
            // The timer is created last so that its first tick finds the receipt store and the
            // failed-status map already initialized.
            receiptRetryTimer = new Timer(delegate { RetryFailedStatuses(); }, null, 1000, 1000);
        }
        private string AccountContext(Dictionary<string, string> config)
        {
            ViewerPageUrl(config, streamerId);
            return config["serviceUrl"].TrimEnd('/') + "\n" +
                   (config.ContainsKey("streamerId") ? config["streamerId"] : streamerId) +
                   "\n" + config["streamerKey"];
        }
        /// <summary>
        /// Only a real boolean true counts; the string "true" or 1 is treated as false.
        /// </summary>
        private static bool AccountFlag(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) && Equals(value, true);
        }
        /// <summary>
        /// Turns the service's account JSON into a profile. It throws InvalidDataException unless
        /// the echoed streamerId equals the identity. Display name, channel id and avatar are kept
        /// only when the account is verified. Verified means linked, not ambiguous, flagged
        /// verified, a non-blank display name of at most 120 characters, and a provider identity of
        /// the right shape.
        /// </summary>
        internal static StreamerAccountProfile ReadStreamerAccount(Dictionary<string, object> data, string identity)
        {
            object value;
            if (data == null || !data.TryGetValue("streamerId", out value) ||
                !string.Equals(value as string, identity, StringComparison.Ordinal))
                throw new System.IO.InvalidDataException("Account scope mismatch.");
            bool linked = AccountFlag(data, "linked"), ambiguous = AccountFlag(data, "ambiguous");
            string displayName = data.TryGetValue("displayName", out value) ? value as string : null;
            string channelId = data.TryGetValue("channelId", out value) ? value as string : null;
            // A missing provider defaults to "twitch". A provider that is not a string becomes
            // null and matches none of the shapes, so the account cannot be verified.
            string provider = data.TryGetValue("provider", out value) ? value as string : "twitch";
            string subject = data.TryGetValue("subject", out value) ? value as string : channelId;
            // Twitch needs a 1–25 digit subject, which falls back to channelId when absent.
            // YouTube needs a channel id of "UC" plus 22 URL-safe characters. TikTok needs a
            // non-blank subject of at most 256 characters. Any other provider fails.
            bool providerIdentityValid = provider == "twitch" ? subject != null && System.Text.RegularExpressions.Regex.IsMatch(subject, "\\A[0-9]{1,25}\\z") :
                provider == "youtube" ? channelId != null && System.Text.RegularExpressions.Regex.IsMatch(channelId, "\\AUC[A-Za-z0-9_-]{22}\\z") :
                provider == "tiktok" && !string.IsNullOrWhiteSpace(subject) && subject.Length <= 256;
            bool verified = linked && !ambiguous && AccountFlag(data, "verified") &&
                !string.IsNullOrWhiteSpace(displayName) && displayName.Length <= 120 && providerIdentityValid;
            string avatar = data.TryGetValue("avatar", out value) ? value as string : null;
            // Even on a verified account, the avatar is dropped unless
            // StreamerIdentity.TrustedAvatar accepts it for that provider.
            if (!verified || StreamerIdentity.TrustedAvatar(provider, avatar) == null) avatar = null;
            var providers = data.TryGetValue("accounts", out value) ? value as System.Collections.IEnumerable : null;
            // Keeps at most the first three dictionary entries of "accounts". Items that are not
            // dictionaries are skipped, and a missing or non-list value gives an empty array.
            var summaries = providers == null ? new Dictionary<string, object>[0] : providers.Cast<object>()
                .OfType<Dictionary<string, object>>().Take(3).ToArray();
            return new StreamerAccountProfile(identity, verified ? displayName : null, avatar,
                verified ? channelId : null, linked, verified, ambiguous, true, true, provider, summaries);
        }
        /// <summary>
        /// Blocking POST of the streamer id to the profile endpoint. It does not follow redirects
        /// and uses 5-second timeouts, and the reply is limited to 64 KiB and a 5-second read
        /// deadline. Callers run it on the thread pool.
        /// </summary>
        private Dictionary<string, object> DownloadStreamerAccount(Dictionary<string, string> config)
        {
            // Called only for its validation, so a bad config throws before any request is sent
            // with the key.
            AccountContext(config);
            Uri uri = new Uri(config["serviceUrl"].TrimEnd('/') + "/api/v1/desktop-account/profile");
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = 5000; request.ReadWriteTimeout = 5000;
            // Loopback addresses skip the system proxy so that a local service is reached
            // directly.
            if (uri.IsLoopback) request.Proxy = null;
            request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + config["streamerKey"];
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(new
            {
                streamerId = config.ContainsKey("streamerId") ? config["streamerId"] : streamerId
            }));
            request.ContentLength = payload.Length;
            using (System.IO.Stream body = request.GetRequestStream()) { body.Write(payload, 0, payload.Length); }
            using (System.Net.WebResponse response = request.GetResponse())
            using (System.IO.Stream body = response.GetResponseStream())
            using (var buffer = new System.IO.MemoryStream())
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                byte[] chunk = new byte[4096];
                int read;
                while ((read = body.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // The limit allows exactly 65536 bytes: sixteen full 4096-byte chunks pass,
                    // and a seventeenth throws. The deadline adds an overall bound on top of the
                    // per-read timeout.
                    if (buffer.Length + read > 65536 || DateTime.UtcNow > deadline)
                        throw new System.IO.InvalidDataException("Account response exceeds limits.");
                    buffer.Write(chunk, 0, read);
                }
                return Json().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
            }
        }
        /// <summary>
        /// Starts one background lookup at a time. A call is ignored after disposal, while a lookup
        /// is in flight, or within 30 seconds of the last start unless forced. The next-check time
        /// is moved before the work starts, so a failed lookup is not retried at once.
        /// </summary>
        public void RefreshStreamerAccount(bool force = false)
        {
            lock (accountGate)
            {
                if (Volatile.Read(ref accountDisposed) != 0 || accountBusy != 0 || (!force && DateTime.UtcNow < nextAccountCheck)) return;
                accountBusy = 1; nextAccountCheck = DateTime.UtcNow.AddSeconds(30);
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                StreamerAccountProfile refreshed = null;
                string context = null;
                try
                {
                    var config = streamerAccountConfig();
                    context = AccountContext(config); bool changed = false;
                    // When the account context differs from the cached one, the old profile is
                    // cleared and Changed fires before the network call, so the previous account
                    // is not shown during the lookup.
                    lock (accountGate) { changed = accountContext != context; if (changed) { streamerAccount = new StreamerAccountProfile(null, null, null, null, false, false, false, false, false, "twitch", null); accountContext = context; } }
                    if (changed) RaiseAccountChanged();
                    string identity = config.ContainsKey("streamerId") ? config["streamerId"] : streamerId;
                    // The identity passed for the scope check is the same one the request sent, so
                    // a reply about another streamer throws InvalidDataException.
                    refreshed = ReadStreamerAccount(streamerAccountLoader(config), identity);
                    if (context != AccountContext(streamerAccountConfig())) // Configuration can change while the account lookup is already in flight.
                        refreshed = new StreamerAccountProfile(null, null, null, null, false, false, false, false, true, "twitch", null);
                }
                catch (Exception writeFailure)
                {
                    var web = writeFailure as System.Net.WebException;
                    var response = web == null ? null : web.Response as System.Net.HttpWebResponse;
                    bool terminal = writeFailure is System.IO.InvalidDataException || (response != null && (int)response.StatusCode >= 400 &&
                        (int)response.StatusCode < 500 && response.StatusCode != (System.Net.HttpStatusCode)429);
                    // Only the response is disposed here. Nothing is read from its body.
                    if (response != null) response.Dispose();
                    try { if (context != AccountContext(streamerAccountConfig())) terminal = true; } catch { terminal = true; }
                    // Keep the last known server-backed state only when the configured account remains the same and
                    // the failure is transient. Malformed or out-of-scope responses display only OFFLINE.
                    refreshed = context != null && context == accountContext && !terminal ? streamerAccount.Offline() :
                        new StreamerAccountProfile(null, null, null, null, false, false, false, false, true, "twitch", null);
                }
                finally
                {
                    // Publishes the result unless disposed, then clears the busy flag last, so a
                    // new refresh cannot start while this result is still being stored.
                    if (Volatile.Read(ref accountDisposed) == 0 && refreshed != null) { streamerAccount = refreshed; RaiseAccountChanged(); }
                    lock (accountGate) accountBusy = 0;
                }
            });
        }
        /// <summary>
        /// Both the account refresh and ProfileSync changes come through here, so both are silenced
        /// by disposal.
        /// </summary>
        private void RaiseAccountChanged()
        {
            // No notifications after disposal, preventing callbacks into a closed form or window handle.
            if (Volatile.Read(ref accountDisposed) != 0) return;
            Action action = Changed;
            if (action != null) action();
        }
        /// <summary>
        /// Passing null for listed selects the read-only status endpoint.
        /// </summary>
        public DirectoryListingStatus ReadDirectoryStatus() { return DirectoryCommand(null, null); }
        /// <summary>
        /// Requires a status read before saving, so that the save is tied to the account that
        /// status was read for.
        /// </summary>
        public DirectoryListingStatus SetDirectoryListing(DirectoryListingStatus current, bool listed)
        {
            if (current == null) throw new InvalidOperationException("Refresh Live Streamers status before saving.");
            return DirectoryCommand(current, listed);
        }
        /// <summary>
        /// POSTs the streamer id, and listed when saving, to the directory status or settings
        /// endpoint. The reply must echo the identity and contain boolean listed and eligible
        /// values and a reason string of at most 500 characters. It throws when the account changed
        /// before the call or during it.
        /// </summary>
        private DirectoryListingStatus DirectoryCommand(DirectoryListingStatus current, bool? listed)
        {
            Dictionary<string, string> config = streamerAccountConfig();
            string context = AccountContext(config);
            if (current != null && current.Context != context)
                throw new InvalidOperationException("The streamer account changed. Refresh Live Streamers status before saving.");
            string identity = config.ContainsKey("streamerId") ? config["streamerId"] : streamerId;
            string service = config["serviceUrl"].TrimEnd('/');
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(service +
                (listed.HasValue ? "/api/v1/directory/settings" : "/api/v1/directory/status"));
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = 5000; request.ReadWriteTimeout = 5000;
            if (request.RequestUri.IsLoopback) request.Proxy = null;
            request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + config["streamerKey"];
            var body = new Dictionary<string, object> { { "streamerId", identity } }; if (listed.HasValue) body["listed"] = listed.Value;
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(body));
            request.ContentLength = payload.Length;
            Dictionary<string, object> result;
            try
            {
                using (System.IO.Stream write = request.GetRequestStream()) write.Write(payload, 0, payload.Length);
                using (System.Net.WebResponse response = request.GetResponse())
                using (System.IO.Stream stream = response.GetResponseStream())
                using (var buffer = new System.IO.MemoryStream())
                {
                    DateTime deadline = DateTime.UtcNow.AddSeconds(5); byte[] chunk = new byte[4096]; int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        if (buffer.Length + count > 65536 || DateTime.UtcNow > deadline)
                            throw new System.IO.InvalidDataException("Directory response exceeds limits.");
                        buffer.Write(chunk, 0, count);
                    }
                    result = Json().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
                }
            }
            catch (System.Net.WebException exception)
            {
                // Closes the error response so its connection is released before the exception
                // propagates unchanged.
                if (exception.Response != null) exception.Response.Close();
                throw;
            }
            object value, listedValue, eligibleValue, reasonValue;
            if (result == null || !result.TryGetValue("streamerId", out value) ||
                !string.Equals(value as string, identity, StringComparison.Ordinal) || !result.TryGetValue("listed", out listedValue) || !(listedValue is bool) ||
                !result.TryGetValue("eligible", out eligibleValue) || !(eligibleValue is bool) || !result.TryGetValue("reason", out reasonValue) ||
                !(reasonValue is string) || ((string)reasonValue).Length > 500)
                throw new System.IO.InvalidDataException("Invalid Live Streamers status.");
            // Checked again after the reply, because the config can be switched while the blocking
            // call waits.
            if (context != AccountContext(streamerAccountConfig()))
                throw new InvalidOperationException("The streamer account changed. Refresh Live Streamers status.");
            // The public page link is the trimmed service URL plus "/live". The context is stored
            // so that SetDirectoryListing can detect an account change.
            return new DirectoryListingStatus(identity, (bool)listedValue, (bool)eligibleValue, (string)reasonValue, service + "/live", context);
        }
        /// <summary>
        /// Base64 of the SHA-256 of the account context, a 44-character token. The result
        /// dictionaries carry this token instead of the raw context, which contains the key.
        /// </summary>
        private string OverlayConfigContext(Dictionary<string, string> config)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(AccountContext(config))));
        }
        public string OverlayContext { get { return OverlayConfigContext(streamerAccountConfig()); } }
        /// <summary>
        /// POSTs to one of six fixed overlay commands, with 10-second timeouts and a 1 MiB,
        /// 10-second read limit. The data is converted to a dictionary through a JSON round trip,
        /// so anonymous objects work, and the streamer id overwrites any supplied value. The result
        /// is stamped with the context token for later URL checks.
        /// </summary>
        public Dictionary<string, object> OverlayCommand(string command, object data = null, string expectedContext = null)
        {
            if (command != "setup" && command != "test" && command != "local" && command != "settings" && command != "goals/reset" && command != "editor-session") throw new ArgumentException("Invalid overlay command.");
            if (Volatile.Read(ref accountDisposed) != 0) throw new ObjectDisposedException("WebViewerClient");
            var config = new Dictionary<string, string>(streamerAccountConfig());
            string context = OverlayConfigContext(config);
            // A caller that holds a token from an earlier overlay load is refused when the
            // configured account has since changed.
            if (expectedContext != null && expectedContext != context) throw new InvalidOperationException("The streamer account changed. Reload your saved overlay.");
            Uri uri = new Uri(config["serviceUrl"].TrimEnd('/') + "/api/v1/overlay/" + command);
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) throw new InvalidOperationException("Overlay requires HTTPS outside localhost.");
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            if (uri.IsLoopback) request.Proxy = null;
            request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + config["streamerKey"];
            var body = data == null ? new Dictionary<string, object>() : Json().Deserialize<Dictionary<string, object>>(Json().Serialize(data));
            body["streamerId"] = config.ContainsKey("streamerId") ? config["streamerId"] : streamerId;
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(body));
            request.ContentLength = payload.Length;
            try
            {
                using (System.IO.Stream write = request.GetRequestStream()) write.Write(payload, 0, payload.Length);
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                using (System.IO.Stream stream = response.GetResponseStream())
                using (var buffer = new System.IO.MemoryStream())
                {
                    // Redirects are not followed, so a 3xx reply arrives here and is rejected
                    // along with any other non-2xx status.
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new InvalidOperationException("The overlay service returned an unexpected redirect.");
                    DateTime deadline = DateTime.UtcNow.AddSeconds(10); byte[] chunk = new byte[4096]; int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        if (buffer.Length + count > 1048576 || DateTime.UtcNow > deadline) throw new System.IO.InvalidDataException("Overlay response exceeds limits.");
                        buffer.Write(chunk, 0, count);
                    }
                    var result = Json().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
                    // Recomputed after the read, so a sign-in that happened during the request
                    // discards the reply.
                    if (context != OverlayContext) throw new InvalidOperationException("The streamer account changed. Reload your saved overlay.");
                    if (result == null) throw new System.IO.InvalidDataException("Invalid overlay response.");
                    result["_overlayContext"] = context;
                    return result;
                }
            }
            catch (System.Net.WebException exception)
            {
                // Maps failures to fixed messages by status: 409, 400, 401 or 403, and everything
                // else, including no response (status 0). The response is disposed without reading
                // its body.
                var response = exception.Response as System.Net.HttpWebResponse;
                int status = response == null ? 0 : (int)response.StatusCode;
                if (response != null) response.Dispose();
                // Server messages can include credential substrings. Never propagate remote detail into dialogs.
                throw new InvalidOperationException(status == 409 ? "This overlay changed in another editor. Your draft is kept. Reload saved settings before editing again." :
                    status == 400 ? "The overlay settings were not accepted. Check the values and try again." :
                    status == 401 || status == 403 ? "Sign in to your streamer account again, then reload the saved overlay." :
                    "The overlay service is unavailable. Your draft is still here; try again.");
            }
        }
        /// <summary>
        /// Accepts a link only from a result stamped with the current account's token. The link
        /// must share the service's scheme, host and port, have exactly /overlay or /overlay-editor
        /// as its path, and carry no query or user info. The fragment must be "#editor=" plus 43
        /// URL-safe characters for the editor, or "#" plus 40–100 such characters for the source.
        /// </summary>
        private string OverlayValidatedUrl(Dictionary<string, object> result, bool editor)
        {
            var config = new Dictionary<string, string>(streamerAccountConfig()); AccountContext(config);
            Uri serviceUri = new Uri(config["serviceUrl"]);
            // The web service returns a bearer-bearing fragment. Revalidate service and account scope before opening it.
            object resultUrl, resultContext;
            string fragmentPattern = editor ? "\\A#editor=[A-Za-z0-9_-]{43}\\z" : "\\A#[A-Za-z0-9_-]{40,100}\\z";
            // A result that was not produced by OverlayCommand, or was produced for another
            // account, lacks a matching _overlayContext and is rejected.
            if (result == null || !result.TryGetValue("_overlayContext", out resultContext) || !string.Equals(resultContext as string, OverlayConfigContext(config), StringComparison.Ordinal) ||
                !result.TryGetValue("url", out resultUrl) || !Uri.TryCreate(resultUrl as string, UriKind.Absolute, out Uri uri) ||
                uri.GetLeftPart(UriPartial.Authority) != serviceUri.GetLeftPart(UriPartial.Authority) || uri.AbsolutePath != (editor ? "/overlay-editor" : "/overlay") ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo) || !System.Text.RegularExpressions.Regex.IsMatch(uri.Fragment, fragmentPattern))
                throw new System.IO.InvalidDataException("The overlay service returned an invalid link.");
            return uri.AbsoluteUri;
        }
        public string OverlaySourceUrl(Dictionary<string, object> result) { return OverlayValidatedUrl(result, false); }
        public string OverlayEditorUrl(Dictionary<string, object> result) { return OverlayValidatedUrl(result, true); }
        /// <summary>
        /// Runs a TikTok owner command with a 30-second timeout under one config snapshot. The
        /// result is always stamped with the hex access token. For "link", the sign-in URL is also
        /// validated, which throws when it is bad, and the result is stamped with the base64 token
        /// that TikTokLinkUrl checks later.
        /// </summary>
        public Dictionary<string, object> TikTokCommand(string command, Dictionary<string, object> data = null)
        {
            var config = new Dictionary<string, string>(streamerAccountConfig());
            string context = OverlayConfigContext(config);
            var result = OwnerCommand("tiktok", command, data, 30000, config);
            // Another account may sign in while this GUI thread is waiting on HTTPS; reject that late response.
            if (context != OverlayConfigContext(new Dictionary<string, string>(streamerAccountConfig()))) throw new InvalidOperationException("The streamer account changed. Open TikTok again.");
            result["_tiktokProfileContext"] = HashedAccessContext(config);
            if (command == "link") ValidTikTokLinkUrl(config["serviceUrl"], result);
            if (command == "link") result["_tiktokContext"] = context;
            return result;
        }
        /// <summary>
        /// Asks the owner area whether the admin dashboard is available, with a 10-second timeout.
        /// Any URL is checked at once, and the raw context string is stored for OwnerAdminUrl to
        /// compare.
        /// </summary>
        public Dictionary<string, object> OwnerAdminAvailability()
        {
            var config = new Dictionary<string, string>(streamerAccountConfig());
            string context = AccountContext(config);
            var result = OwnerCommand("admin", "availability", null, 10000, config);
            if (!string.Equals(context, AccountContext(new Dictionary<string, string>(streamerAccountConfig())), StringComparison.Ordinal)) throw new InvalidOperationException("The streamer account changed. Open Settings again.");
            ValidOwnerAdminUrl(config["serviceUrl"], result);
            result["_ownerAdminContext"] = context; return result;
        }
        /// <summary>
        /// Returns null when "available" is false, without checking any URL. When it is true, the
        /// service URL must be HTTPS or loopback HTTP with no user info, query or fragment. The
        /// returned link must share its authority, have exactly /admin as its path, and carry no
        /// extras. A missing or non-boolean "available" throws.
        /// </summary>
        internal static string ValidOwnerAdminUrl(string serviceUrl, Dictionary<string, object> result)
        {
            object available; if (result == null || !result.TryGetValue("available", out available) || !(available is bool)) throw new System.IO.InvalidDataException("Owner dashboard availability could not be verified.");
            if (!(bool)available) return null;
            object value;
            if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out Uri service) || (service.Scheme != "https" && !(service.Scheme == "http" && service.IsLoopback)) ||
                !string.IsNullOrEmpty(service.UserInfo) || !string.IsNullOrEmpty(service.Query) || !string.IsNullOrEmpty(service.Fragment) ||
                !result.TryGetValue("url", out value) || !Uri.TryCreate(value as string, UriKind.Absolute, out Uri uri) || uri.GetLeftPart(UriPartial.Authority) != service.GetLeftPart(UriPartial.Authority) ||
                uri.AbsolutePath != "/admin" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new System.IO.InvalidDataException("The account service returned an invalid owner dashboard link.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// Accepts only a result stamped with the current context and turns an unavailable
        /// dashboard into an error.
        /// </summary>
        public string OwnerAdminUrl(Dictionary<string, object> result)
        {
            var config = new Dictionary<string, string>(streamerAccountConfig());
            object context; if (result == null || !result.TryGetValue("_ownerAdminContext", out context) || !string.Equals(context as string, AccountContext(config), StringComparison.Ordinal)) throw new InvalidOperationException("The streamer account changed. Open Settings again.");
            string url = ValidOwnerAdminUrl(config["serviceUrl"], result); if (url == null) throw new InvalidOperationException("The owner dashboard is not available for this account.");
            return url;
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the account context, 64 characters. It is not comparable with
        /// OverlayContext, which encodes the same hash in base64.
        /// </summary>
        public string AccessContext { get { return HashedAccessContext(new Dictionary<string, string>(streamerAccountConfig())); } }
        private string HashedAccessContext(Dictionary<string, string> config)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(AccountContext(config)))).Replace("-", "").ToLowerInvariant();
        }
        internal static void ValidateDesktopAccessService(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                !uri.Host.Equals("account-service.example", StringComparison.OrdinalIgnoreCase) ||
                !uri.IsDefaultPort || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidOperationException("Account access must be verified by the official Viewer Link service. Restore the official service address in your account configuration.");
        }
        /// <summary>
        /// Checks only that the identity is echoed and that "allowed" is a boolean. The caller
        /// reads its value.
        /// </summary>
        internal static void ValidateDesktopAccessResponse(Dictionary<string, object> result, string expected)
        {
            object identity, allowed;
            if (result == null || !result.TryGetValue("streamerId", out identity) || !string.Equals(identity as string, expected, StringComparison.Ordinal) ||
                !result.TryGetValue("allowed", out allowed) || !(allowed is bool))
                throw new System.IO.InvalidDataException("The account access response could not be verified.");
        }
        /// <summary>
        /// Before the network call, it needs saved credentials and, when profile sync is used, a
        /// ready sync; otherwise it throws with the sync's own status. The config snapshot is
        /// hashed first so that a sign-in during the 7-second call is detected afterwards.
        /// </summary>
        public Dictionary<string, object> DesktopAccessStatus()
        {
            if (!HasStreamerCredentials) throw new InvalidOperationException("Sign in to your streamer account in Settings.");
            if (ProfileSync != null && !ProfileSync.Ready) throw new InvalidOperationException(ProfileSync.Status);
            var config = new Dictionary<string, string>(streamerAccountConfig());
            string context = HashedAccessContext(config);
            ValidateDesktopAccessService(config["serviceUrl"]);
            var result = OwnerCommand("desktop", "access", new Dictionary<string, object> { { "clientVersion", "2.17.86" } }, 7000, config);
            if (context != AccessContext) throw new InvalidOperationException("The streamer account changed while verifying access.");
            ValidateDesktopAccessResponse(result, config.ContainsKey("streamerId") ? config["streamerId"] : streamerId); return result;
        }
        /// <summary>
        /// Only three actions are allowed. Link and unlink always send provider "youtube", and the
        /// call uses OwnerCommand's default 30-second timeout with a fresh config read.
        /// </summary>
        public Dictionary<string, object> AccountsCommand(string command)
        {
            if (command != "status" && command != "link" && command != "unlink") throw new ArgumentException("Invalid account action.");
            return OwnerCommand("accounts", command, command == "status"
                ? null : new Dictionary<string, object> { { "provider", "youtube" } });
        }
        /// <summary>
        /// The sign-in link must share the service's authority, have the path /auth/accounts/start
        /// and no fragment or user info. Its query must be exactly "?ticket=" plus 32–200 URL-safe
        /// characters, and the scheme HTTPS or loopback HTTP.
        /// </summary>
        public string AccountLinkUrl(Dictionary<string, object> result)
        {
            var config = Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json")));
            Uri service = new Uri(config["serviceUrl"]);
            Uri uri; object value;
            if (result == null || !result.TryGetValue("url", out value) || !Uri.TryCreate(value as string, UriKind.Absolute, out uri) ||
                uri.GetLeftPart(UriPartial.Authority) != service.GetLeftPart(UriPartial.Authority) || uri.AbsolutePath != "/auth/accounts/start" ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
                !System.Text.RegularExpressions.Regex.IsMatch(uri.Query, "\\A\\?ticket=[A-Za-z0-9_-]{32,200}\\z") ||
                (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
                throw new System.IO.InvalidDataException("The account service returned an invalid sign-in page.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// Same checks as AccountLinkUrl, with the path /auth/tiktok/start. The service URL itself
        /// must also carry no user info, query or fragment.
        /// </summary>
        internal static string ValidTikTokLinkUrl(string serviceUrl, Dictionary<string, object> result)
        {
            Uri service, uri; object value;
            if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out service) || !string.IsNullOrEmpty(service.UserInfo) ||
                !string.IsNullOrEmpty(service.Query) || !string.IsNullOrEmpty(service.Fragment) || result == null || !result.TryGetValue("url", out value) ||
                !Uri.TryCreate(value as string, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != service.GetLeftPart(UriPartial.Authority) ||
                uri.AbsolutePath != "/auth/tiktok/start" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
                !System.Text.RegularExpressions.Regex.IsMatch(uri.Query, "\\A\\?ticket=[A-Za-z0-9_-]{32,200}\\z") ||
                (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
                throw new System.IO.InvalidDataException("The TikTok service returned an invalid sign-in page.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// Equals on the boxed stamp compares string values, so only a link from TikTokCommand
        /// under the current account passes.
        /// </summary>
        public string TikTokLinkUrl(Dictionary<string, object> result)
        {
            var config = new Dictionary<string, string>(streamerAccountConfig());
            object context;
            if (result == null || !result.TryGetValue("_tiktokContext", out context) || !Equals(context, OverlayConfigContext(config))) throw new InvalidOperationException("The streamer account changed. Open TikTok again.");
            return ValidTikTokLinkUrl(config["serviceUrl"], result);
        }
        public Dictionary<string, object> BillingCommand(string command, string tier = null) { return ScopedBillingCommand(command, tier, null); }
        /// <summary>
        /// A tier is allowed only with "checkout" and only as "pro" or "ultimate"; checkout without
        /// a tier is passed through. expectedContext uses the hex AccessContext format, so a caller
        /// compares tokens taken from AccessContext.
        /// </summary>
        internal Dictionary<string, object> ScopedBillingCommand(string command, string tier, string expectedContext)
        {
            if (tier != null && (command != "checkout" || (tier != "pro" && tier != "ultimate")))
                throw new ArgumentException("Choose Pro or Ultimate for checkout.");
            var config = new Dictionary<string, string>(streamerAccountConfig());
            string requestContext = HashedAccessContext(config);
            if (expectedContext != null && requestContext != expectedContext)
                throw new InvalidOperationException("The streamer account changed. Reopen the plans page before continuing.");
            var result = OwnerCommand("billing", command, tier == null ? null :
                new Dictionary<string, object> { { "tier", tier } }, 30000, config);
            // A newer independent sign-in may occur while this call is blocked. Never present a checkout
            // or portal URL from an account other than the one that initiated the request.
            if (requestContext != AccessContext)
                throw new InvalidOperationException("The streamer account changed. Reopen the plans page before continuing.");
            return result;
        }
        /// <summary>
        /// The command selects the Stripe host: billing.stripe.com for "portal" and
        /// checkout.stripe.com for "checkout". The URL must use HTTPS on that host's default port
        /// with no user info. Path and query are not restricted.
        /// </summary>
        internal static string ValidStripeBillingUrl(string value, string command)
        {
            Uri uri; string host = command == "portal" ? "billing.stripe.com" : "checkout.stripe.com";
            if ((command != "portal" && command != "checkout") || !Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != "https" || !uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo)) throw new System.IO.InvalidDataException("The billing service returned an invalid page.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// The plan page must be on the service's own authority with the path /purchases and no
        /// query or user info. Its fragment must be "#billing=" plus 32–200 URL-safe characters.
        /// </summary>
        public string BillingBrowserUrl(Dictionary<string, object> result)
        {
            var config = Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json")));
            Uri service = new Uri(config["serviceUrl"]);
            Uri uri;
            if (!result.TryGetValue("url", out object value) || !Uri.TryCreate(value as string, UriKind.Absolute, out uri) ||
                uri.GetLeftPart(UriPartial.Authority) != service.GetLeftPart(UriPartial.Authority) || uri.AbsolutePath != "/purchases" ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !System.Text.RegularExpressions.Regex.IsMatch(uri.Fragment, "\\A#billing=[A-Za-z0-9_-]{32,200}\\z") ||
                (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
                throw new System.IO.InvalidDataException("The billing service returned an invalid plan page.");
            return uri.AbsoluteUri;
        }
        /// <summary>
        /// The shared POST used by the owner, account, TikTok, billing, desktop and session calls.
        /// The URL is "/api/v1/{area}/{command}", or "/api/v1/{area}" when the command is empty.
        /// The caller's data dictionary gets streamerId added in place. A watchdog aborts the
        /// request when the timeout passes, so a stalled call ends in a WebException that is
        /// reported as unavailable.
        /// </summary>
        private Dictionary<string, object> OwnerCommand(string area, string command, Dictionary<string, object> data,
            int timeout = 30000, Dictionary<string, string> scopedConfig = null)
        {
            var config = scopedConfig ?? Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json")));
            string service = config["serviceUrl"].TrimEnd('/');
            Uri uri = new Uri(service + "/api/v1/" + area + (string.IsNullOrEmpty(command) ? "" : "/" + command));
            // Also rejects URLs where the service address carries user info, a query or a
            // fragment, so the bearer key is not sent to a changed target.
            if ((uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidOperationException("Account actions require a valid HTTPS service outside localhost.");
            if (data == null) data = new Dictionary<string, object>();
            data["streamerId"] = config.ContainsKey("streamerId") ? config["streamerId"] : streamerId;
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
            request.Method = "POST"; request.ContentType = "application/json";
            request.Timeout = timeout; request.ReadWriteTimeout = timeout;
            request.AllowAutoRedirect = false;
            if (uri.IsLoopback) request.Proxy = null;
            request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + config["streamerKey"];
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(data));
            request.ContentLength = payload.Length;
            // Blocking request and response I/O can stall; abort the request once the timeout elapses.
            var watchdog = new Timer(delegate { request.Abort(); }, null, timeout, Timeout.Infinite);
            try
            {
                using (System.IO.Stream body = request.GetRequestStream()) body.Write(payload, 0, payload.Length);
                using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    // Redirects are not followed, so a 3xx reply is treated as an error here
                    // instead of being parsed.
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
                        throw new InvalidOperationException("The account service returned an unexpected redirect or response.");
                    return ReadBoundedJson(response);
                }
            }
            catch (System.Net.WebException exception)
            {
                // Error replies are read under the same JSON limits. A non-JSON error body throws
                // InvalidDataException, which passes through this catch unchanged.
                if (exception.Response != null)
                {
                    using (var response = exception.Response)
                    {
                        var error = ReadBoundedJson(response);
                        // In the profile-settings area, a 409 Conflict body is returned as a
                        // normal result for ProfileSync to handle instead of throwing.
                        if (area == "profile-settings" && response is System.Net.HttpWebResponse && ((System.Net.HttpWebResponse)response).StatusCode == System.Net.HttpStatusCode.Conflict) return error;
                        // Here the service's own "error" text becomes the exception message.
                        if (error.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(error["error"]));
                    }
                }
                throw new InvalidOperationException("Viewer Link web service is unavailable. Start the local service and try again.");
            }
            finally { if (watchdog != null) watchdog.Dispose(); }
        }
        /// <summary>
        /// The media type, with parameters stripped, must be application/json in any case. A
        /// declared length over 1 MiB is refused before reading, and the streamed body is capped at
        /// 1 MiB as well. The strict UTF-8 decoder throws on invalid bytes, and a JSON null is
        /// rejected.
        /// </summary>
        internal static Dictionary<string, object> ReadBoundedJson(System.Net.WebResponse response)
        {
            string type = (response.ContentType ?? "").Split(';')[0].Trim();
            if (!string.Equals(type, "application/json", StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("The service did not return JSON.");
            if (response.ContentLength > 1048576) throw new System.IO.InvalidDataException("Service response is too large.");
            using (System.IO.Stream stream = response.GetResponseStream())
            using (var buffer = new System.IO.MemoryStream())
            {
                byte[] chunk = new byte[4096]; int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (buffer.Length + count > 1048576) throw new System.IO.InvalidDataException("Service response is too large.");
                    buffer.Write(chunk, 0, count);
                }
                var result = Json().Deserialize<Dictionary<string, object>>(
                    new System.Text.UTF8Encoding(false, true).GetString(buffer.ToArray()));
                if (result == null) throw new System.IO.InvalidDataException("Service response must be a JSON object.");
                return result;
            }
        }
        /// <summary>
        /// Records a local overlay alert for a manual-button request, except for
        /// happy_wheels_steam. The effect must be in the connector's current list and not
        /// admin-only or developer-only. The alert is only stored here; PublishLocalAlert sends it
        /// when the effect becomes ACTIVE or finishes.
        /// </summary>
        private void OnLocalRequest(object sender, RequestEvent e)
        {
            if (e.Request.Source != "manual_button" || e.Request.GameId == "happy_wheels_steam") return;
            IGameConnector connector = core.Connector;
            if (connector == null) return;
            var effect = System.Linq.Enumerable.FirstOrDefault(connector.GetAvailableEffects(), x => x.EffectId == e.Request.EffectId);
            if (effect == null || effect.AdminOnly || effect.DeveloperOnly) return;
            object amountValue;
            // Without an "amount" parameter, the quantity defaults to 1.
            int amount = e.Request.Parameters.TryGetValue("amount", out amountValue) ? Convert.ToInt32(amountValue) : 1;
            // Capture the account context on the request events thread.
            string context;
            // A config that cannot be read or validated means no account to publish to, so the
            // request gets no alert.
            try { context = OverlayContext; }
            catch { return; }
            int duration = 0;
            try
            {
                // The duration is clamped to 0–86400000 ms (24 hours), and an overflow leaves it
                // at 0.
                duration = Math.Max(0, Math.Min(86400000, StreamerSettings.Duration(effect, e.Request.Parameters)));
            }
            catch (OverflowException) { }
            // At 2048 entries, alerts older than 24 hours are dropped. If the map is still full,
            // the new alert is skipped instead of growing the map.
            if (localAlerts.Count >= 2048)
            {
                Dictionary<string, object> removed;
                foreach (var old in localAlerts) if (old.Value.TryGetValue("_created", out object created) && (DateTime.UtcNow - (DateTime)created).TotalHours > 24) localAlerts.TryRemove(old.Key, out removed);
                if (localAlerts.Count >= 2048) return;
            }
            var request = new Dictionary<string, object> { { "requestId", e.Request.RequestId }, { "name", effect.DisplayName }, { "effectId", effect.EffectId },
                { "quantity", amount }, { "durationMs", duration }, { "_context", context }, { "_created", DateTime.UtcNow } };
            // The session code is attached only while a session is active and a code has been
            // received.
            if (SessionActive && !String.IsNullOrEmpty(Code)) request["code"] = Code;
            localAlerts[e.Request.RequestId] = request;
        }
        /// <summary>
        /// Sends only ACTIVE and terminal states, so QUEUED, HELD, EXECUTING and ACCEPTED are
        /// ignored. ACTIVE is sent once and keeps the entry. A terminal state removes the entry,
        /// and only the thread that wins the removal sends it. Sending runs on the thread pool with
        /// up to three attempts 500 ms apart.
        /// </summary>
        private void PublishLocalAlert(string id, string state, object remaining)
        {
            if (!Array.Exists(new[] { "ACTIVE", "COMPLETED", "FAILED", "REJECTED", "CANCELLED", "UNKNOWN" }, delegate (string allowed) { return allowed == state; }))
                return;
            Dictionary<string, object> request;
            if (!localAlerts.TryGetValue(id, out request)) return;
            Dictionary<string, object> alert;
            string context;
            // Locking the per-request dictionary serializes concurrent status events for one
            // request without blocking others.
            lock (request)
            {
                // Concurrent progress updates must neither duplicate an activation nor block a terminal alert.
                if (state == "ACTIVE" && request.ContainsKey("_active")) return;
                Dictionary<string, object> removed;
                if (state == "ACTIVE") request["_active"] = true; else if (!localAlerts.TryRemove(id, out removed)) return;
                context = (string)request["_context"];
                alert = request.Where(delegate (KeyValuePair<string, object> pair) { return !pair.Key.StartsWith("_", StringComparison.Ordinal); }).ToDictionary(
                    delegate (KeyValuePair<string, object> pair) { return pair.Key; }, delegate (KeyValuePair<string, object> pair) { return pair.Value; });
                alert["status"] = state;
                double value;
                // remaining is parsed with the invariant culture and kept only if it is finite and
                // within 0–86400000; "1500" gives 1500.0. A negative, NaN or larger value is left
                // out.
                if (remaining != null && double.TryParse(Convert.ToString(remaining, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                    !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 86400000) alert["remainingMs"] = value;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        // Stops retrying after disposal or once the account changed. Passing the
                        // captured context makes OverlayCommand reject a switch that happens
                        // during the call.
                        if (Volatile.Read(ref accountDisposed) != 0 || context != OverlayContext) return;
                        OverlayCommand("local", alert, context);
                        return;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(500);
                    }
                }
                Log("Local overlay alert could not reach the web service.");
            });
        }
        /// <summary>
        /// A new serializer each call, with a 1 MiB string limit and a nesting depth of 32.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer Json() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 }; }
        /// <summary>
        /// Looks in the full catalog when the connector offers one, so effects that are unavailable
        /// right now can still be toggled. An unknown id or a missing connector does nothing.
        /// </summary>
        public void SetEnabled(string id, bool enabled)
        {
            IGameConnector connector = core.Connector;
            if (connector == null) return;
            var effect = connector is IEffectCatalogProvider
                ? System.Linq.Enumerable.FirstOrDefault(((IEffectCatalogProvider)connector).GetEffectCatalog(), x => x.EffectId == id)
                : System.Linq.Enumerable.FirstOrDefault(connector.GetAvailableEffects(), x => x.EffectId == id);
            if (effect == null) return;
            EffectPreferences preferences = Settings.Read(connector.Descriptor.GameId, effect);
            preferences.Enabled = enabled; Settings.Save(connector.Descriptor.GameId, effect, preferences);
        }
        /// <summary>
        /// Checks the available list first and falls back to the catalog. Without a connector or a
        /// matching effect, the result is false.
        /// </summary>
        public bool IsEnabled(string id)
        {
            IGameConnector connector = core.Connector;
            if (connector == null) return false;
            var effect = System.Linq.Enumerable.FirstOrDefault(connector.GetAvailableEffects(), x => x.EffectId == id);
            if (effect == null && connector is IEffectCatalogProvider) effect = System.Linq.Enumerable.FirstOrDefault(((IEffectCatalogProvider)connector).GetEffectCatalog(), x => x.EffectId == id);
            return effect != null && Settings.Read(connector.Descriptor.GameId, effect).Enabled;
        }
        internal static string ViewerPageUrl(Dictionary<string, string> config, string fallbackIdentity)
        {
            Uri service = new Uri(config["serviceUrl"].TrimEnd('/'));
            if (service.Scheme != "https" && !(service.Scheme == "http" && service.IsLoopback))
                throw new InvalidOperationException("Viewer page requires HTTPS outside localhost.");
            if (!string.IsNullOrEmpty(service.UserInfo) || !string.IsNullOrEmpty(service.Query) || !string.IsNullOrEmpty(service.Fragment))
                throw new InvalidOperationException("Invalid viewer service URL.");
            string identity = config.ContainsKey("streamerId") ? config["streamerId"] : fallbackIdentity;
            if (identity == null || !System.Text.RegularExpressions.Regex.IsMatch(identity, "\\A[a-f0-9]{32}\\z"))
                throw new InvalidOperationException("Invalid streamer identity.");
            return service.AbsoluteUri.TrimEnd('/') + "/streamer/" + identity;
        }
        /// <summary>
        /// Validates the page URL first and then may start a local service. The call can block for
        /// up to 45 seconds.
        /// </summary>
        public string PrepareViewerPage()
        {
            string configPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json");
            var config = Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(configPath));
            string url = ViewerPageUrl(config, streamerId); Uri uri = new Uri(config["serviceUrl"]);
            // A local service is started only for a loopback HTTP address.
            EnsureLocalService(uri);
            return url;
        }
        /// <summary>
        /// Acts only for loopback HTTP addresses, and only when the venv Python,
        /// server/ensure_local.py and local-config.json exist under the folder above the app.
        /// Otherwise it returns quietly. It throws if the helper runs longer than 45 seconds or
        /// exits non-zero.
        /// </summary>
        private static void EnsureLocalService(Uri uri)
        {
            if (uri.Scheme != "http" || !uri.IsLoopback) return;
            string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            string python = System.IO.Path.Combine(root, ".venv", "Scripts", "python.exe");
            if (!System.IO.File.Exists(python) || !System.IO.File.Exists(System.IO.Path.Combine(root, "server", "ensure_local.py")) || !System.IO.File.Exists(System.IO.Path.Combine(root, "local-config.json"))) return;
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(python,
                "-m server.ensure_local --base-url \"" + uri.AbsoluteUri.TrimEnd('/') + "\"")
            { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true });
            using (process)
                if (!process.WaitForExit(45000) || process.ExitCode != 0) throw new InvalidOperationException("Local website could not start.");
        }
        /// <summary>
        /// Uses the same lock as Start, so it does not see a worker field that Start is still
        /// replacing.
        /// </summary>
        public bool IsRunning { get { bool taken = false; try { Monitor.Enter(sessionGate, ref taken); return worker != null && worker.IsAlive; } finally { if (taken) Monitor.Exit(sessionGate); } } }
        /// <summary>
        /// Does nothing while a worker is alive. Each start gets a new receipt session and its own
        /// request queue folder, so outcomes from an earlier session are no longer sent.
        /// SessionActive is not changed here.
        /// </summary>
        public void Start()
        {
            bool taken = false;
            try
            {
                Monitor.Enter(sessionGate, ref taken);
                if (worker != null && worker.IsAlive) return;
                receiptSession = Guid.NewGuid().ToString("N");
                sessionRequests = new DurableFifo<string>(System.IO.Path.Combine(transportFolder, receiptSession.Substring(0, 12)), true);
                running = true; endRequested = false;
                worker = new Thread(Run) { IsBackground = true, Name = "Viewer Link web connection" };
                worker.Start();
            }
            finally { if (taken) Monitor.Exit(sessionGate); }
        }
        /// <summary>
        /// Viewer requests already queued in the controller are cancelled at once. The worker sends
        /// the end message on its next loop pass.
        /// </summary>
        public void End() { SessionActive = false; endRequested = true; core.CancelQueuedViewerRequests(); }
        public event Action Changed;
        public event Action<string> Activity;
        /// <summary>
        /// Status is set before Changed fires, so handlers read the new value.
        /// </summary>
        private void Notify(string status) { Status = status; Action action = Changed; if (action != null) action(); }
        private void Log(string text) { Action<string> action = Activity; if (action != null) action(text); }
        /// <summary>
        /// Worker thread body. It validates the config, reports CONNECTING, ensures a local
        /// service, creates a session for the code, viewer URL and token, and then loops connecting
        /// the socket. Failures before the loop are logged only as exception type, web status and
        /// HTTP code, with no message text. The finally block always reports OFFLINE.
        /// </summary>
        private void Run()
        {
            try
            {
                var config = Json().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json")));
                string service = config["serviceUrl"].TrimEnd('/');
                Uri serviceUri = new Uri(service);
                ViewerUrl = ViewerPageUrl(config, streamerId);
                if (serviceUri.Scheme != "https" && !(serviceUri.Scheme == "http" && serviceUri.IsLoopback)) throw new InvalidOperationException("Web service requires HTTPS outside localhost.");
                Notify("CONNECTING");
                EnsureLocalService(serviceUri);
                // An empty command posts to "/api/v1/sessions". The streamer name defaults to
                // "Streamer" when the config has none.
                var session = OwnerCommand("sessions", "", new Dictionary<string, object> { { "protocolVersion", 1 }, { "streamer", config.ContainsKey("streamerName") ? config["streamerName"] : "Streamer" } }, 10000, config);
                Code = (string)session["code"];
                ViewerUrl = (string)session["viewerUrl"];
                string token = (string)session["token"];
                QrUrl = service + "/api/v1/sessions/" + Code + "/qr";
                int delay = 1; DateTime disconnectedAt = DateTime.MinValue;
                while (running)
                {
                    try
                    {
                        using (var ws = new ClientWebSocket())
                        {
                            ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
                            using (var connectCancellation = new CancellationTokenSource(10000)) ws.ConnectAsync(new Uri((serviceUri.Scheme == "https" ? "wss" : "ws") + service.Substring(serviceUri.Scheme.Length) + "/api/v1/desktop/" + Code), connectCancellation.Token).GetAwaiter().GetResult();
                            // A successful connect resets the backoff to 1 second and restarts the
                            // reconnect window.
                            Notify("ONLINE"); delay = 1; disconnectedAt = DateTime.MinValue;
                            object ignored;
                            // Drops everything queued before this connection, then queues the
                            // unconfirmed retries again so they are sent first.
                            while (outgoing.TryDequeue(out ignored)) { }
                            // Resend retry requests that have not been confirmed yet.
                            foreach (var pending in pendingRetries) outgoing.Enqueue(new { type = "retry", protocolVersion = 1, requestId = pending.Key, retryId = pending.Value });
                            // A new enumerator is taken for each connection. Each pass sends the
                            // stored outcome of up to 32 queued request ids.
                            using (var enumerator = sessionRequests.GetEnumerator())
                            {
                            var buffer = new byte[65536]; var message = new System.IO.MemoryStream();
                            Task<WebSocketReceiveResult> pendingReceive = null; DateTime nextUpdate = DateTime.MinValue, nextHeartbeat = DateTime.MinValue;
                            string lastSnapshot = null;
                            while (running && ws.State == WebSocketState.Open)
                            {
                                // After End, queued messages are flushed before the end message so
                                // that final outcomes reach the service. Stopping the loop here
                                // keeps the outer loop from reconnecting.
                                if (endRequested)
                                {
                                    // An explicit sign-out must cancel any work the game queued before the end.
                                    core.CancelQueuedViewerRequests();
                                    object stale; while (outgoing.TryDequeue(out stale)) Send(ws, stale);
                                    Send(ws, new { type = "end", protocolVersion = 1 }); running = false; break;
                                }
                                // Once a second a snapshot is built. It is sent only if its JSON
                                // changed; otherwise a heartbeat goes out when 2 seconds have
                                // passed since the last send.
                                if (DateTime.UtcNow >= nextUpdate)
                                {
                                    object snapshot = Snapshot();
                                    string snapshotJson = Json().Serialize(snapshot);
                                    if (snapshotJson != lastSnapshot)
                                    {
                                        Send(ws, snapshot);
                                        lastSnapshot = snapshotJson;
                                        nextHeartbeat = DateTime.UtcNow.AddSeconds(2);
                                    }
                                    else if (DateTime.UtcNow >= nextHeartbeat)
                                    {
                                        // Send a heartbeat while the state is unchanged.
                                        Send(ws, new { type = "heartbeat", protocolVersion = 1 });
                                        nextHeartbeat = DateTime.UtcNow.AddSeconds(2);
                                    }
                                    nextUpdate = DateTime.UtcNow.AddSeconds(1);
                                }
                                // Caps each pass at 64 outgoing messages and 32 receipt outcomes,
                                // so the loop keeps polling for receives under load.
                                for (int count = 0; count < 64; count++) { object outgoingMessage; if (!outgoing.TryDequeue(out outgoingMessage)) break; Send(ws, outgoingMessage); }
                                for (int count = 0; count < 32 && enumerator.MoveNext(); count++)
                                { object outcome; if (TryOutcome(enumerator.Current, out outcome)) Send(ws, outcome); }
                                // One receive is kept outstanding across passes and polled for 100
                                // ms, so a slow reply is not lost when the loop moves on.
                                if (pendingReceive == null) pendingReceive = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                                if (pendingReceive.Wait(100))
                                {
                                    WebSocketReceiveResult result = pendingReceive.GetAwaiter().GetResult();
                                    pendingReceive = null;
                                    if (result.MessageType == WebSocketMessageType.Close) throw new System.IO.IOException("Connection closed.");
                                    // Fragments are collected in the 64 KiB buffer until
                                    // EndOfMessage. A message larger than 1 MiB in total ends the
                                    // connection.
                                    message.Write(buffer, 0, result.Count);
                                    if (message.Length > 1048576) throw new System.IO.IOException("Service message too large.");
                                    if (result.EndOfMessage)
                                    {
                                        // Exceptions from Handle, such as a protocol mismatch or a
                                        // storage fault, leave the socket and go through the
                                        // reconnect path.
                                        Handle(System.Text.Encoding.UTF8.GetString(message.ToArray())); message.SetLength(0);
                                    }
                                }
                            }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Reconnects unless stopped or ending. The 60-second window is counted
                        // from the first failure, and the delays double as 1, 2, 4, 8, 15, 15
                        // seconds. Sleeping in 100 ms steps lets End cut a wait short.
                        if (!running || endRequested) { running = false; break; }
                        // Retry with exponential backoff until the reconnect window expires.
                        if (disconnectedAt == DateTime.MinValue) disconnectedAt = DateTime.UtcNow;
                        if ((DateTime.UtcNow - disconnectedAt).TotalSeconds > 60) { Log("Reconnect window expired. Start a new viewer session."); running = false; break; }
                        Notify("RECONNECTING");
                        for (int waited = 0; waited < delay * 10 && running && !endRequested; waited++) Thread.Sleep(100);
                        delay = Math.Min(15, delay * 2);
                    }
                }
            }
            catch (Exception exception)
            {
                System.Net.WebException web = exception as System.Net.WebException;
                var response = web == null ? null : web.Response as System.Net.HttpWebResponse;
                Log("Web connection unavailable: " + exception.GetType().Name + (web == null ? "" : " / " + web.Status) + (response == null ? "" : " / HTTP " + (int)response.StatusCode) + ". Check local service and web-viewer.json.");
            }
            finally
            {
                // Without a socket connection, cancel queued local work before showing the offline state.
                running = false; core.CancelQueuedViewerRequests(); Notify("OFFLINE");
                var nowOffline = new List<string>(pendingRetries.Keys);
                foreach (string id in nowOffline)
                {
                    string ignored;
                    if (pendingRetries.TryRemove(id, out ignored))
                    {
                        Action<string, bool, string> completed = RetryCompleted;
                        if (completed != null) completed(id, false, "The session ended before retry confirmation. Check Live Activity before trying again.");
                    }
                }
            }
        }
        /// <summary>
        /// Each send has 5 seconds. A timeout throws and drops the connection into the reconnect
        /// path.
        /// </summary>
        private static void Send(ClientWebSocket ws, object data)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(data));
            using (var timeout = new CancellationTokenSource(5000))
                ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, timeout.Token).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Describes the integer "amount" parameter with the effect's bounds and the current value
        /// as its default. Effects without such a parameter get null.
        /// </summary>
        private static object AmountSchema(EffectDefinition effect, Dictionary<string, object> values)
        {
            var field = System.Linq.Enumerable.FirstOrDefault(ParameterSchemaReader.Read(effect.ParameterSchema), f => f.Name == "amount" && f.Type == "integer");
            return field == null ? null : new { minimum = field.Minimum, maximum = field.Maximum, multipleOf = field.MultipleOf, @default = values["amount"] };
        }
        /// <summary>
        /// Builds the "state" message. While the game is not connected and the connector offers a
        /// catalog, the whole catalog is listed; otherwise only the available effects. An effect
        /// whose preferences cannot be read falls back to its own duration and cooldown, a price of
        /// 1 and no amount schema.
        /// </summary>
        private object Snapshot()
        {
            IGameConnector connector = core.Connector;
            var effects = new List<object>();
            bool readyForCatalogue = connector != null && core.ConnectionEnabled && connector.Connection != null && connector.Connection.Phase == ConnectionPhase.Connected;
            var catalog = connector == null ? new EffectDefinition[0] : !readyForCatalogue && connector is IEffectCatalogProvider ? ((IEffectCatalogProvider)connector).GetEffectCatalog() : connector.GetAvailableEffects();
            foreach (var effect in catalog.Where(x => !x.AdminOnly && !x.DeveloperOnly))
            {
                var parameters = new Dictionary<string, object>();
                bool valid = true;
                EffectPreferences preferences = null;
                try { preferences = Settings.Read(connector.Descriptor.GameId, effect); parameters = preferences.Parameters; }
                catch (Exception) { valid = false; }
                effects.Add(new { id = effect.EffectId, name = (connector.Descriptor.GameId == "happy_wheels_steam" ? (effect.ExecutionKind == "overlay_only" ? "Overlay cue · " : "Input action · ") : "") + effect.DisplayName, description = effect.Description, category = effect.Category,
                    durationMs = valid ? StreamerSettings.Duration(effect, parameters) : effect.DurationMs, cooldownMs = preferences == null ? effect.CooldownMs : preferences.CooldownMs, price = preferences == null ? 1 : preferences.Price,
                    enabled = true, amount = valid ? AmountSchema(effect, parameters) : null, isActive = readyForCatalogue && effect.Available && valid && preferences != null && preferences.Enabled, parameters = parameters, queueable = effect.Queueable, stackingBehavior = effect.StackingBehavior });
            }
            return new { type = "state", protocolVersion = 1, appVersion = "2.17.86", gameId = connector == null ? "" : connector.Descriptor.GameId, gameName = connector == null ? "" : connector.Descriptor.DisplayName, session = connector == null || connector.Connection == null ? "" : connector.Connection.SessionId,
                connected = readyForCatalogue, sessionActive = SessionActive, paused = Paused, sparks = Sparks.Read(), effects = effects };
        }
        /// <summary>
        /// Handles one service message. The protocol version must be 1, and any other value throws
        /// and reconnects. Retry results resolve pending retries, and snapshots update the viewer
        /// count, features and redemptions. Effect requests are given a durable receipt, then
        /// checked and passed to the controller.
        /// </summary>
        private void Handle(string raw)
        {
            var message = Json().Deserialize<Dictionary<string, object>>(raw);
            if (Convert.ToInt32(message["protocolVersion"]) != 1) throw new System.IO.IOException("Protocol mismatch.");
            if ((string)message["type"] == "retry_result")
            {
                object id, retryId, accepted, status;
                // Only a result whose retryId matches the pending one is accepted. Stale or
                // duplicate results are ignored, and TryRemove ensures RetryCompleted fires once.
                if (message.TryGetValue("requestId", out id) && message.TryGetValue("retryId", out retryId) &&
                    message.TryGetValue("accepted", out accepted) && accepted is bool &&
                    pendingRetries.TryGetValue(Convert.ToString(id), out string pending) && pending == Convert.ToString(retryId) &&
                    pendingRetries.TryRemove(Convert.ToString(id), out string removed))
                {
                    Action<string, bool, string> completed = RetryCompleted;
                    if (completed != null)
                        completed(Convert.ToString(id), (bool)accepted,
                            message.TryGetValue("message", out status) ? Convert.ToString(status) : "Retry response received.");
                }
                return;
            }
            if ((string)message["type"] == "snapshot")
            {
                var session = (Dictionary<string, object>)message["session"];
                int count = Convert.ToInt32(session["viewerCount"]);
                bool changed = count != ViewerCount;
                ViewerCount = count;
                object features;
                // Features are read from session.features. Refund support does not raise Changed,
                // while changes in viewer count or retry support do.
                RefundsSupported = session.TryGetValue("features", out features) && features is System.Collections.IEnumerable &&
                    ((System.Collections.IEnumerable)features).Cast<object>().Any(x => Convert.ToString(x) == "refund");
                bool retries = features is System.Collections.IEnumerable && ((System.Collections.IEnumerable)features).Cast<object>().Any(x => Convert.ToString(x) == "retry");
                changed |= retries != RetriesSupported; RetriesSupported = retries;
                if (session.TryGetValue("requests", out object changedRedemptions))
                {
                    string serialized = Json().Serialize(changedRedemptions);
                    // Redemptions fires only when the serialized request list differs from the
                    // last one seen.
                    if (serialized != lastRedemptions)
                    {
                        lastRedemptions = serialized;
                        var callback = Redemptions;
                        if (callback != null) callback(((System.Collections.IEnumerable)changedRedemptions).Cast<Dictionary<string, object>>().ToArray());
                    }
                }
                Action action = Changed; if (changed && action != null) action();
                return;
            }
            // Effect requests that arrive after End are ignored without a receipt or a reply.
            if ((string)message["type"] != "effect" || endRequested) return;
            var request = (Dictionary<string, object>)message["request"]; string requestId = (string)request["id"];
            object stored;
            // Once persisted, replay the same result after a crash/restart instead of requeueing the action.
            try
            {
                // A request id that already has a receipt gets its stored outcome again, or
                // UNKNOWN from an earlier run, and is never queued a second time.
                if (TryOutcome(requestId, out stored)) { outgoing.Enqueue(stored); return; }
                lock (sessionGate)
                {
                    // The receipt is stored with an UNKNOWN outcome before the game sees the
                    // request, so a crash after this point reports UNKNOWN instead of replaying.
                    // Saving the receipt and queueing its id share the lock, so the receipt
                    // session and the queue match.
                    receipts.Save(requestId, new Dictionary<string, object> { { "run", receiptRun }, { "session", receiptSession }, { "outcome", Result(requestId, "UNKNOWN",
                        "Receipt saved; game admission has not been confirmed. This request will not be replayed.", null) } });
                    sessionRequests.Enqueue(requestId);
                }
            }
            catch (System.IO.InvalidDataException)
            {
                // A storage failure pauses effects through the controller and is rethrown, which
                // drops the connection before the request reaches the game.
                core.ReportStorageFault("Saved viewer receipts need recovery. Effects are paused; requests will not be replayed.");
                throw;
            }
            catch (System.IO.IOException)
            {
                core.ReportStorageFault("Viewer Link cannot safely save new viewer requests. Effects are paused. Check disk space and the data folder.");
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                core.ReportStorageFault("Viewer Link cannot access its request data. Effects are paused until access is restored.");
                throw;
            }
            IGameConnector connector = core.Connector;
            string rejection = null;
            var viewer = (Dictionary<string, object>)request["viewer"];
            string source = ReceivedSource(request);
            string deliverySource = ReceivedDeliverySource(request);
            var req = new EffectRequest { RequestId = requestId, GameId = (string)request["gameId"], EffectId = (string)request["effectId"],
                Parameters = (Dictionary<string, object>)request["parameters"], Viewer = viewer, Source = source,
                DeliverySource = deliverySource, Timestamp = DateTime.UtcNow.ToString("o"), TargetPlayer = "host",
                ViewerCooldownMs = request.ContainsKey("cooldownMs") ? (int?)Convert.ToInt32(request["cooldownMs"]) : null };
            Log(Convert.ToString(viewer["displayName"]) + " requested " + req.EffectId + " [" + requestId + "]");
            // Rejects the request when the session has ended, no game is connected, the request's
            // game session differs from the current one, or the effect is disabled. Otherwise the
            // controller's own rejection reason, if any, is used.
            if (!SessionActive || connector == null || connector.Connection == null || Convert.ToString(request["gameSession"]) != connector.Connection.SessionId || !IsEnabled(req.EffectId)) rejection = "No active viewer session, game session changed or effect disabled.";
            if (rejection != null || !core.EnqueueRequest(req, out rejection)) Publish(requestId, "REJECTED", rejection, null);
        }
        /// <summary>
        /// Only the listed TikTok event sources pass through unchanged. Any other or missing value,
        /// such as "twitch", is recorded as authenticated_web.
        /// </summary>
        internal static string ReceivedSource(Dictionary<string, object> request)
        {
            object value; string source = request.TryGetValue("source", out value) ? value as string : null;
            switch (source)
            {
                case "tiktok_gift": case "tiktok_like": case "tiktok_follow": case "tiktok_share":
                case "tiktok_join": case "tiktok_comment": return source;
                default: return "authenticated_web";
            }
        }
        internal static string ReceivedDeliverySource(Dictionary<string, object> request)
        {
            object value; string source = request.TryGetValue("deliverySource", out value) ? value as string : null;
            // Anything other than twitch_extension or tiktok is recorded as "web".
            return source == "twitch_extension" || source == "tiktok" ? source : "web";
        }
        /// <summary>
        /// The status message shape that is stored in receipts and sent to the service.
        /// </summary>
        private static object Result(string id, string state, string message, object remaining) { return new { type = "status", protocolVersion = 1, id = id, state = state, message = message, remainingMs = remaining }; }
        /// <summary>
        /// Returns false only when no receipt exists. A receipt from this run with an outcome
        /// yields that outcome. Any other receipt, from an earlier run or without an outcome,
        /// yields an UNKNOWN restart message, so it is reported but not executed again.
        /// </summary>
        private bool TryOutcome(string id, out object result)
        {
            result = null; Dictionary<string, object> receipt;
            if (!receipts.TryRead(id, out receipt)) return false;
            object run;
            if (receipt.TryGetValue("run", out run) && Equals(run, receiptRun) && receipt.TryGetValue("outcome", out result)) return true;
            result = Result(id, "UNKNOWN", "Desktop restarted; request will not be replayed.", null); return true;
        }
        /// <summary>
        /// Stores and queues the outcome under the session lock. On a storage error, the outcome is
        /// kept for the timer to retry, effects are paused and the message is logged. On success,
        /// "id · state" is logged.
        /// </summary>
        private void Publish(string id, string state, string message, object remaining)
        {
            object result = Result(id, state, message, remaining);
            string faultMessage = null;
            lock (sessionGate)
            {
                try { CommitOutcome(id, result); failedStatuses.Remove(id); }
                catch (System.IO.InvalidDataException)
                {
                    faultMessage = "Saved effect receipts need recovery. New effects are paused; requests will not be replayed.";
                    // At 512 pending ids, a new id's outcome is not kept, but an id that is
                    // already pending still gets its latest state.
                    if (failedStatuses.Count < 512 || failedStatuses.ContainsKey(id)) failedStatuses[id] = result;
                }
                catch (System.IO.IOException)
                {
                    faultMessage = "Viewer Link cannot save effect outcomes. New effects are paused; existing outcomes will retry automatically. Check disk space and data-folder access.";
                    if (failedStatuses.Count < 512 || failedStatuses.ContainsKey(id)) failedStatuses[id] = result;
                }
                catch (UnauthorizedAccessException)
                {
                    faultMessage = "Viewer Link cannot access saved effect outcomes. New effects are paused until data-folder access is restored.";
                    if (failedStatuses.Count < 512 || failedStatuses.ContainsKey(id)) failedStatuses[id] = result;
                }
            }
            if (faultMessage != null) { core.ReportStorageFault(faultMessage); Log(faultMessage); }
            else Log(id + " · " + state);
        }
        /// <summary>
        /// Requests without a receipt, such as local manual-button requests, are skipped. The
        /// receipt is copied before it is changed and saved with this run, so TryOutcome later
        /// returns this outcome.
        /// </summary>
        private void CommitOutcome(string id, object value)
        {
            Dictionary<string, object> receipt;
            if (!receipts.TryRead(id, out receipt)) return;
            receipt = new Dictionary<string, object>(receipt); receipt["outcome"] = value; receipt["run"] = receiptRun; receipts.Save(id, receipt);
            // Only outcomes that belong to the running session are sent to the service.
            object targetSession; if (!running || !receipt.TryGetValue("session", out targetSession) || !Equals(targetSession, receiptSession)) return;
            outgoing.Enqueue(value);
        }
        /// <summary>
        /// Timer callback. It is skipped after disposal or while another pass runs. The first
        /// storage error ends the pass, leaving later entries for the next tick. The fault is
        /// cleared only when nothing is pending, using the fault generation read before the pass.
        /// </summary>
        private void RetryFailedStatuses()
        {
            if (Volatile.Read(ref accountDisposed) != 0 || Interlocked.Exchange(ref receiptRetryBusy, 1) != 0) return;
            try
            {
                long observedFault = core.StorageFaultGeneration; bool pending; lock (sessionGate)
                {
                    foreach (var entry in failedStatuses.ToArray())
                    {
                        try { CommitOutcome(entry.Key, entry.Value); failedStatuses.Remove(entry.Key); }
                        catch (System.IO.InvalidDataException) { break; }
                        catch (System.IO.IOException) { break; }
                        catch (UnauthorizedAccessException) { break; }
                    }
                    pending = failedStatuses.Count > 0;
                }
                if (!pending && core.StorageFault != null)
                {
                    core.ClearStorageFault(observedFault);
                    if (core.StorageFault == null)
                        Log("Effect storage recovered. Saved outcomes and pending cancellations have been retried.");
                }
            }
            catch (Exception)
            {
                // Keep this background thread alive. The durable store is retried again next tick.
            }
            finally { Interlocked.Exchange(ref receiptRetryBusy, 0); }
        }
        /// <summary>
        /// Maps controller states to protocol states. SUCCESS or FINISHED become COMPLETED, and
        /// BLOCKED or UNSUPPORTED become REJECTED. STARTED or RUNNING become EXECUTING for
        /// bo3_zombies and ACTIVE elsewhere, STARTING becomes EXECUTING, RESTORE_PENDING becomes
        /// HELD, and anything unlisted becomes UNKNOWN. The mapped state goes to both the local
        /// alert and the receipt.
        /// </summary>
        private void OnStatus(object sender, EffectStatus e)
        {
            string state = e.State; if (state == "SUCCESS" || state == "FINISHED") state = "COMPLETED";
            if (state == "BLOCKED" || state == "UNSUPPORTED") state = "REJECTED";
            if (state == "STARTED" || state == "RUNNING") state = e.GameId == "bo3_zombies" ? "EXECUTING" : "ACTIVE";
            if (state == "STARTING") state = "EXECUTING";
            if (state == "RESTORE_PENDING") state = "HELD";
            if (!Array.Exists(new[] { "ACCEPTED", "QUEUED", "HELD", "EXECUTING", "ACTIVE", "COMPLETED", "FAILED", "REJECTED", "CANCELLED", "UNKNOWN" }, delegate (string s) { return s == state; })) state = "UNKNOWN";
            object remaining = null; object remainingValue;
            if (e.Data != null && e.Data.TryGetValue("remaining_ms", out remainingValue)) remaining = remainingValue;
            PublishLocalAlert(e.RequestId, state, remaining);
            if (e.GameId == "happy_wheels_steam")
            {
                // Simulated effects are reported as unknown; others carry the input/overlay message.
                object simulated; bool isSimulated = e.Data != null && e.Data.TryGetValue("simulated", out simulated) && Equals(simulated, true);
                // For happy_wheels_steam, a simulated effect is stored as UNKNOWN with a
                // simulation note. Other states carry the controller's message.
                Publish(e.RequestId, isSimulated ? "UNKNOWN" : state, isSimulated ? "Simulation only; no game effect." : "Input/overlay: " + e.Message, remaining); return;
            }
            // Checks the raw e.State, because RESTORE_PENDING has already been mapped to HELD at
            // this point.
            Publish(e.RequestId, state, e.State == "RESTORE_PENDING" ? "Restoration pending: " + e.Message : "Effect " + state.ToLowerInvariant() + ".", remaining);
        }
        /// <summary>
        /// Order matters here. The disposed flag goes first, then the profile sync and the timer
        /// stop. The worker is asked to end and is given up to 2 seconds to send its end message
        /// before the controller events are unsubscribed.
        /// </summary>
        public void Dispose()
        {
            // Mark disposal first so in-flight account work no longer raises notifications.
            Interlocked.Exchange(ref accountDisposed, 1);
            if (ProfileSync != null) ProfileSync.Dispose();
            receiptRetryTimer.Dispose(); endRequested = true; if (worker != null) worker.Join(2000); running = false; core.StatusChanged -= OnStatus; core.RequestCreated -= OnLocalRequest;
        }
    }
}
