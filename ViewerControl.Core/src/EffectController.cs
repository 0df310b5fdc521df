using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using ViewerControl.Contracts;

namespace ViewerControl.Core {
    /// <summary>
    /// Holds the selected game connector and hands it the effects the app and web viewers ask for.
    /// A request is admitted only while online access is leased, no storage fault is latched, the
    /// game is connected and knows the effect, and (for viewers) effects are not paused. Admitted
    /// requests wait in a durable queue under pending/&lt;run&gt;/ until the dispatcher thread sends
    /// them in order; the gates are checked again at that point. Requests, statuses and connection
    /// changes are journaled to LogFile, with viewer profiles left out.
    /// </summary>
    public sealed class EffectController : IDisposable {
        private const string CancelTimedEffectsId = "cancel_timed_effects";
        private const string LapsedReason = "Viewer Link could not renew its online access. Effects are paused; reconnecting automatically.";

        // One queued record: {"Request":{…},"FromViewer":…}, the shape ControllerDiagnosticPrivacy reads.
        internal sealed class PendingRequest { public EffectRequest Request { get; set; } public bool FromViewer { get; set; } }
        private sealed class LocalRequest { public EffectRequest Request; public string State; }

        private readonly object gate = new object(), journalGate = new object();
        private readonly string logDirectory, runFolder;
        private readonly FileStream lease;
        private readonly Thread dispatcher;
        private readonly Timer leaseTimer;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly HashSet<string> announced = new HashSet<string>(), skipped = new HashSet<string>();
        private readonly Dictionary<string, LocalRequest> local = new Dictionary<string, LocalRequest>();
        private DurableFifo<PendingRequest> queue;
        private int queueNumber;
        private volatile IGameConnector current;
        private volatile bool enabled, disposed;
        private bool accessAllowed;
        private string accessReason = "Checking Viewer Link access before allowing effects.";
        private TimeSpan leaseEnd;
        private volatile string storageFault;
        private long faultGeneration;
        private StreamWriter journal;

        public event EventHandler<ConnectionInfo> ConnectionChanged;
        public event EventHandler<EffectStatus> StatusChanged;
        public event EventHandler<DiagnosticEvent> Diagnostic;
        public event EventHandler<RequestEvent> RequestCreated;
        public event Action<bool, string> OnlineAccessChanged;

        public IGameConnector Connector { get { return current; } }
        public bool ConnectionEnabled { get { return enabled; } }
        public bool ViewerEffectsPaused { get; set; }
        public string StorageFault { get { return storageFault; } }
        public long StorageFaultGeneration { get { lock (gate) return faultGeneration; } }
        /// <summary>The session journal: logs/controller-YYYYMMDD-HHMMSS-fff.jsonl.</summary>
        public string LogFile { get; private set; }

        /// <summary>
        /// With cleanPrivateData set, a background pass redacts viewer profiles from earlier
        /// journals and from the pending queues that earlier runs left behind.
        /// </summary>
        public EffectController(string logDirectory, bool cleanPrivateData) {
            this.logDirectory = Path.GetFullPath(logDirectory);
            Directory.CreateDirectory(this.logDirectory);
            LogFile = Path.Combine(this.logDirectory, "controller-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".jsonl");
            runFolder = Path.Combine(this.logDirectory, "pending", Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(runFolder);
            // Held open without sharing for the whole run, so another run's cleaner leaves this
            // queue alone.
            lease = new FileStream(Path.Combine(runFolder, ControllerDiagnosticPrivacy.QueueLeaseName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            queue = NewQueue();
            leaseTimer = new Timer(LeaseTick, null, Timeout.Infinite, Timeout.Infinite);
            dispatcher = new Thread(DispatchLoop) { IsBackground = true, Name = "Viewer Link effect dispatch" };
            dispatcher.Start();
            if (cleanPrivateData) new Thread(CleanPrivateData) { IsBackground = true, Name = "Viewer Link diagnostic privacy" }.Start();
        }

        // Each connector selection gets its own queue folder, pending/<run>/000001, 000002, ….
        private DurableFifo<PendingRequest> NewQueue() {
            return new DurableFifo<PendingRequest>(Path.Combine(runFolder, (++queueNumber).ToString("D6")), true);
        }

        private void CleanPrivateData() {
            Func<bool> keepGoing = () => !disposed;
            try {
                // A queue without a lease comes from an older version; it is only touched when no
                // other copy of the app is running.
                int failed = ControllerDiagnosticPrivacy.CleanLegacy(logDirectory, LogFile, keepGoing)
                    + ControllerDiagnosticPrivacy.CleanOrphanedQueues(logDirectory, runFolder, keepGoing,
                        () => Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length <= 1);
                if (failed > 0) Journal("privacy", new Dictionary<string, object> { { "failed", failed } });
            } catch (Exception ex) { Journal("privacy", ex.GetBaseException().Message); }
        }

        public void SelectConnector(IGameConnector connector, bool connect = false) {
            IGameConnector old;
            bool wasEnabled;
            List<EffectRequest> dropped;
            lock (gate) {
                old = current; wasEnabled = enabled;
                current = connector; enabled = false;
                // Requests queued for the previous game are never sent to the new one.
                dropped = Drain(false);
                try { queue.Clear(); Directory.Delete(Path.Combine(runFolder, queueNumber.ToString("D6"))); } catch (IOException) { }
                queue = NewQueue();
                announced.Clear(); skipped.Clear(); local.Clear();
            }
            if (old != null) { old.ConnectionChanged -= OnConnection; old.StatusReceived -= OnStatus; old.Diagnostic -= OnDiagnostic; }
            if (connector != null) { connector.ConnectionChanged += OnConnection; connector.StatusReceived += OnStatus; connector.Diagnostic += OnDiagnostic; }
            Journal("connector", connector == null ? null : connector.Descriptor);
            foreach (EffectRequest request in dropped) Cancelled(request, "The game was changed before this effect was sent.");
            if (old != null && !ReferenceEquals(old, connector)) {
                try { if (wasEnabled) old.Stop(); } finally { old.Dispose(); }
            }
            if (connect) StartConnection();
        }

        public void StartConnection() {
            IGameConnector connector = current;
            if (connector == null) throw new InvalidOperationException("Choose a game before starting the session.");
            enabled = true;
            Journal("connection", "start");
            try { connector.Start(); } catch { enabled = false; throw; }
        }

        public void StopConnection() {
            enabled = false;
            Journal("connection", "stop");
            IGameConnector connector = current;
            if (connector != null) connector.Stop();
        }

        public bool OnlineAccessAllowed { get { lock (gate) return accessAllowed && clock.Elapsed < leaseEnd; } }
        public string OnlineAccessReason { get { lock (gate) return accessAllowed && clock.Elapsed >= leaseEnd ? LapsedReason : accessReason; } }

        /// <summary>
        /// Access holds for leaseSeconds from now; it lapses unless the next check renews it.
        /// OnlineAccessChanged is raised only when the allowed state or its reason changes.
        /// </summary>
        public void ApplyOnlineAccess(bool allowed, int leaseSeconds, string reason) {
            allowed = allowed && leaseSeconds > 0;
            reason = reason ?? (allowed ? "Viewer Link account access confirmed." : "Viewer Link account access is unavailable.");
            bool changed;
            lock (gate) {
                bool wasAllowed = accessAllowed && clock.Elapsed < leaseEnd;
                string wasReason = accessAllowed && !wasAllowed ? LapsedReason : accessReason;
                accessAllowed = allowed; accessReason = reason;
                leaseEnd = clock.Elapsed + TimeSpan.FromSeconds(Math.Max(0, leaseSeconds));
                if (allowed && !disposed) leaseTimer.Change(leaseSeconds * 1000L + 20, Timeout.Infinite);
                changed = wasAllowed != allowed || wasReason != reason;
            }
            if (changed) AccessChanged(allowed, reason);
        }

        private void LeaseTick(object state) {
            lock (gate) {
                if (!accessAllowed || disposed) return;
                TimeSpan left = leaseEnd - clock.Elapsed;
                // A renewal moved the end while this tick was due; wait for the new end.
                if (left > TimeSpan.Zero) { leaseTimer.Change((long)left.TotalMilliseconds + 20, Timeout.Infinite); return; }
                accessAllowed = false; accessReason = LapsedReason;
            }
            AccessChanged(false, LapsedReason);
        }

        private void AccessChanged(bool allowed, string reason) {
            Journal("access", new Dictionary<string, object> { { "allowed", allowed }, { "reason", reason } });
            Action<bool, string> handler = OnlineAccessChanged;
            if (handler != null) handler(allowed, reason);
        }

        public void ReportStorageFault(string message) {
            lock (gate) { storageFault = message; faultGeneration++; }
            Journal("storage", message);
        }

        /// <summary>Clears the fault only if no newer fault was reported since observedGeneration was read.</summary>
        public void ClearStorageFault(long observedGeneration) {
            lock (gate) {
                if (storageFault == null || observedGeneration != faultGeneration) return;
                storageFault = null;
            }
            Journal("storage", null);
        }

        public bool Enqueue(string effectId, Dictionary<string, object> parameters, string source, Dictionary<string, object> viewer, out string requestId, out string reason, string targetPlayer = "host") {
            IGameConnector connector = current;
            EffectRequest request = new EffectRequest { RequestId = Guid.NewGuid().ToString("N"), GameId = connector == null ? null : connector.Descriptor.GameId,
                EffectId = effectId, Parameters = parameters ?? new Dictionary<string, object>(), Source = source, Viewer = viewer,
                Timestamp = DateTime.UtcNow.ToString("o"), TargetPlayer = targetPlayer };
            bool admitted = Admit(request, false, out reason);
            requestId = admitted ? request.RequestId : null;
            return admitted;
        }

        public bool EnqueueRequest(EffectRequest request, out string reason) { return Admit(request, true, out reason); }

        /// <summary>The reason a request cannot go to the game now, or null when it can.</summary>
        private string Refusal(IGameConnector connector, bool fromViewer, string gameId, string effectId, out EffectDefinition effect) {
            effect = null;
            if (!OnlineAccessAllowed) return OnlineAccessReason;
            string fault = storageFault;
            if (fault != null) return fault;
            if (fromViewer && ViewerEffectsPaused) return "Viewer effects are paused.";
            if (connector == null) return "Choose a game before sending effects.";
            if (!Connected(connector)) return "The game is not connected. Start the session and wait for the game to connect.";
            if (gameId != connector.Descriptor.GameId) return "This request is for a different game.";
            effect = connector.GetAvailableEffects().FirstOrDefault(x => x != null && x.EffectId == effectId);
            // Viewers never reach admin- or developer-only effects, which their page does not list.
            if (effect == null || fromViewer && (effect.AdminOnly || effect.DeveloperOnly)) { effect = null; return "Unknown effect: " + effectId + "."; }
            if (!effect.Available) return string.IsNullOrEmpty(effect.UnavailableReason) ? effect.DisplayName + " is not available right now." : effect.UnavailableReason;
            return null;
        }

        /// <summary>True while the session is started and the game reports itself connected.</summary>
        private bool Connected(IGameConnector connector) {
            ConnectionInfo connection = connector == null ? null : connector.Connection;
            return enabled && connection != null && connection.Phase == ConnectionPhase.Connected;
        }

        private bool Admit(EffectRequest request, bool fromViewer, out string reason) {
            IGameConnector connector = current;
            EffectDefinition effect;
            reason = Refusal(connector, fromViewer, request.GameId, request.EffectId, out effect);
            if (reason == null) {
                lock (gate) {
                    if (!ReferenceEquals(connector, current)) reason = "The game changed. Send the effect again.";
                    else {
                        try { queue.Enqueue(new PendingRequest { Request = request, FromViewer = fromViewer }); }
                        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) { reason = ex.Message; }
                        if (reason == null && !fromViewer) local[request.RequestId] = new LocalRequest { Request = request, State = "QUEUED" };
                    }
                }
            }
            if (reason != null) {
                Journal("refused", new Dictionary<string, object> { { "RequestId", request.RequestId }, { "EffectId", request.EffectId }, { "reason", reason } });
                return false;
            }
            Journal("request", request);
            // The dispatcher sends a request only after RequestCreated has been raised for it, so
            // its statuses never arrive before it was announced.
            try {
                EventHandler<RequestEvent> handler = RequestCreated;
                if (handler != null) handler(this, new RequestEvent { Request = request });
            } finally {
                lock (gate) { announced.Add(request.RequestId); Monitor.PulseAll(gate); }
            }
            return true;
        }

        private void DispatchLoop() {
            while (true) {
                PendingRequest item;
                bool skip;
                lock (gate) {
                    try {
                        while (!disposed && (queue.Count == 0 || !announced.Contains(queue.Peek().Request.RequestId))) Monitor.Wait(gate);
                        if (disposed) return;
                        item = queue.Dequeue();
                    } catch (Exception ex) when (ex is IOException || ex is InvalidDataException) {
                        // A damaged queue is never replayed: it is dropped and effects pause.
                        try { queue.Clear(); } catch (IOException) { }
                        announced.Clear(); skipped.Clear();
                        ReportStorageFault("Viewer Link could not read its pending effects (" + ex.Message + "). Effects are paused.");
                        continue;
                    }
                    announced.Remove(item.Request.RequestId);
                    skip = skipped.Remove(item.Request.RequestId);
                }
                try { if (!skip) Dispatch(item); }
                catch (Exception ex) { Journal("error", ex.GetBaseException().Message); }
            }
        }

        private void Dispatch(PendingRequest item) {
            EffectRequest request = item.Request;
            IGameConnector connector = current;
            EffectDefinition effect;
            string reason = Refusal(connector, item.FromViewer, request.GameId, request.EffectId, out effect);
            if (reason == null) {
                string refusal;
                try { if (!connector.TrySendEffect(request, out refusal)) reason = refusal ?? "The game did not accept the effect."; }
                catch (Exception ex) { reason = ex.GetBaseException().Message; }
            }
            if (reason != null) Report(new EffectStatus { RequestId = request.RequestId, EffectId = request.EffectId, GameId = request.GameId, State = "BLOCKED", Code = "not_sent", Message = reason });
        }

        /// <summary>
        /// Takes the queued requests (with viewersOnly, the viewers' ones) out of the dispatcher's
        /// way and returns those not taken before; caller holds gate.
        /// </summary>
        private List<EffectRequest> Drain(bool viewersOnly) {
            List<EffectRequest> result = new List<EffectRequest>();
            try { foreach (PendingRequest item in queue) if ((item.FromViewer || !viewersOnly) && skipped.Add(item.Request.RequestId)) result.Add(item.Request); }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException) { }
            return result;
        }

        /// <summary>
        /// Viewer requests still waiting in the queue are cancelled (the session ended); local ones
        /// stay queued.
        /// </summary>
        public void CancelQueuedViewerRequests() {
            List<EffectRequest> cancelled;
            lock (gate) cancelled = Drain(true);
            foreach (EffectRequest request in cancelled) Cancelled(request, "The viewer session ended before this effect was sent.");
        }

        private void Cancelled(EffectRequest request, string message) {
            Report(new EffectStatus { RequestId = request.RequestId, EffectId = request.EffectId, GameId = request.GameId, State = "CANCELLED", Code = "not_sent", Message = message });
        }

        /// <summary>
        /// Asks the game to end every running timed effect. The request is raised with the effect
        /// id cancel_timed_effects and is sent at once, ahead of the queue.
        /// </summary>
        public bool CancelAllTimedEffects(out string requestId, out string reason) {
            requestId = null;
            IGameConnector connector = current;
            ITimedEffectCancellation cancellation = connector as ITimedEffectCancellation;
            if (!Connected(connector)) {
                reason = "The game is not connected."; return false;
            }
            if (cancellation == null) { reason = connector.Descriptor.DisplayName + " cannot end timed effects."; return false; }
            EffectRequest request = new EffectRequest { RequestId = Guid.NewGuid().ToString("N"), GameId = connector.Descriptor.GameId, EffectId = CancelTimedEffectsId,
                Parameters = new Dictionary<string, object>(), Source = "manual_cancel", Timestamp = DateTime.UtcNow.ToString("o"), TargetPlayer = "host" };
            Journal("request", request);
            EventHandler<RequestEvent> handler = RequestCreated;
            if (handler != null) handler(this, new RequestEvent { Request = request });
            if (!cancellation.TryCancelAllTimedEffects(request, out reason)) {
                reason = reason ?? "The game could not end its timed effects.";
                return false;
            }
            requestId = request.RequestId;
            return true;
        }

        /// <summary>
        /// A local request can be retried once, when the game did not carry it out (BLOCKED,
        /// FAILED or UNKNOWN), its effect is retryable and it would be admitted now.
        /// </summary>
        public bool CanRetryLocal(string requestId) { string note; return RetryCandidate(requestId, out note) != null; }

        private EffectRequest RetryCandidate(string requestId, out string note) {
            LocalRequest entry;
            lock (gate) {
                if (requestId == null || !local.TryGetValue(requestId, out entry) || !new[] { "BLOCKED", "FAILED", "UNKNOWN" }.Contains(entry.State)) {
                    note = "This effect cannot be retried."; return null;
                }
            }
            EffectDefinition effect;
            note = Refusal(current, false, entry.Request.GameId, entry.Request.EffectId, out effect);
            if (note == null && !effect.Retryable) note = effect.DisplayName + " cannot be retried.";
            return note == null ? entry.Request : null;
        }

        public bool TryRetryLocal(string requestId, out string newRequestId, out string note) {
            newRequestId = null;
            EffectRequest original = RetryCandidate(requestId, out note);
            if (original == null) return false;
            LocalRequest entry;
            string state;
            lock (gate) {
                // Marked first, so a second click cannot send the same retry twice.
                if (!local.TryGetValue(requestId, out entry) || entry.State == "RETRIED") { note = "This effect was already retried."; return false; }
                state = entry.State; entry.State = "RETRIED";
            }
            if (!Enqueue(original.EffectId, new Dictionary<string, object>(original.Parameters), original.Source, original.Viewer, out newRequestId, out note)) {
                lock (gate) entry.State = state;
                return false;
            }
            note = "Retry sent as " + newRequestId + ".";
            return true;
        }

        private void OnConnection(object sender, ConnectionInfo e) {
            Journal("connection", e);
            EventHandler<ConnectionInfo> handler = ConnectionChanged;
            if (handler != null) handler(this, e);
        }

        private void OnStatus(object sender, EffectStatus e) { Report(e); }

        private void OnDiagnostic(object sender, DiagnosticEvent e) {
            Journal("diagnostic", e);
            EventHandler<DiagnosticEvent> handler = Diagnostic;
            if (handler != null) handler(this, e);
        }

        private void Report(EffectStatus status) {
            lock (gate) {
                LocalRequest entry;
                if (status.RequestId != null && local.TryGetValue(status.RequestId, out entry) && entry.State != "RETRIED") entry.State = status.State;
            }
            Journal("status", status);
            EventHandler<EffectStatus> handler = StatusChanged;
            if (handler != null) handler(this, status);
        }

        /// <summary>
        /// Appends one {"time","type","value"} line. Request records carry no viewer profile. A
        /// journal that cannot be written never stops an effect.
        /// </summary>
        private void Journal(string type, object value) {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
            lock (journalGate) {
                if (disposed && journal == null) return;
                try {
                    if (value is EffectRequest) {
                        Dictionary<string, object> request = json.Deserialize<Dictionary<string, object>>(json.Serialize(value));
                        request.Remove("Viewer");
                        value = request;
                    }
                    if (journal == null) journal = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
                    journal.WriteLine(json.Serialize(new Dictionary<string, object> { { "time", DateTime.UtcNow.ToString("o") }, { "type", type }, { "value", value } }));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
            }
        }

        public void Dispose() {
            lock (gate) {
                if (disposed) return;
                disposed = true;
                Monitor.PulseAll(gate);
            }
            leaseTimer.Dispose();
            IGameConnector connector = current;
            current = null; enabled = false;
            try {
                if (connector != null) {
                    connector.ConnectionChanged -= OnConnection; connector.StatusReceived -= OnStatus; connector.Diagnostic -= OnDiagnostic;
                    connector.Dispose();
                }
            } finally {
                if (!Thread.CurrentThread.Equals(dispatcher)) dispatcher.Join(2000);
                lock (journalGate) { if (journal != null) journal.Dispose(); journal = null; }
                lease.Dispose();
                // Requests that were never sent stay on disk for the next run's privacy pass;
                // an empty run folder goes.
                try { if (queue.Count == 0) Directory.Delete(runFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
