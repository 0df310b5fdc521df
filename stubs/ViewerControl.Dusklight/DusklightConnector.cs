// Stand-in for the game's mod host: the Twilight Princess connector plug-in
// (ViewerControl.Dusklight.dll, game id twilight_princess_dusklight). The real plug-in talks to a
// mod inside the running game, which can't be had here; this one keeps a small game in memory.
// Start connects after one step with a new session id; effects report STARTED and then COMPLETED,
// a timed effect reports ACTIVE with remaining_ms until it ends or is cancelled. StepMs (internal)
// sets the pace so tests stay quick.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ViewerControl.Contracts;

namespace ViewerControl.Dusklight {
    public sealed class DusklightConnector : IGameConnector, IEffectCatalogProvider, ITimedEffectCancellation {
        private const string Game = "twilight_princess_dusklight";

        private sealed class Run { public EffectRequest Request; public EffectDefinition Effect; public bool Started; public int RemainingMs; }

        /// <summary>Real milliseconds between two steps of the game: connecting, starting, completing.</summary>
        internal int StepMs = 250;
        private readonly object gate = new object(), tickGate = new object();
        private readonly List<Run> runs = new List<Run>();
        private Timer timer;
        private ConnectionInfo connection = Disconnected();
        private int spawned;

        public GameDescriptor Descriptor { get; } = new GameDescriptor { GameId = Game, DisplayName = "Twilight Princess", Implementation = "Local stand-in" };
        public ConnectionInfo Connection { get { lock (gate) return connection; } }
        public event EventHandler<ConnectionInfo> ConnectionChanged;
        public event EventHandler<EffectStatus> StatusReceived;
        public event EventHandler<DiagnosticEvent> Diagnostic;

        private static ConnectionInfo Disconnected() {
            return new ConnectionInfo { Phase = ConnectionPhase.Disconnected, GameId = Game, Message = "The game is not connected." };
        }

        private static Dictionary<string, object> Schema(Dictionary<string, object> properties) {
            return new Dictionary<string, object> { { "type", "object" }, { "properties", properties } };
        }

        private static EffectDefinition Effect(string id, string name, string description, string category, int durationMs, Dictionary<string, object> properties) {
            return new EffectDefinition { EffectId = id, DisplayName = name, Description = description, Category = category, DurationMs = durationMs,
                ExecutionKind = durationMs > 0 ? "timed" : "instant", StackingBehavior = durationMs > 0 ? "reject" : "stack",
                ParameterSchema = Schema(properties), Queueable = true, Retryable = true, Available = true, AvailabilityStatus = "available" };
        }

        /// <summary>The static catalogue; new objects on every call, so callers may change them.</summary>
        public IList<EffectDefinition> GetEffectCatalog() {
            return new List<EffectDefinition> {
                Effect("tp_clear_all_spawns", "Clear viewer spawns", "Removes every enemy that viewers spawned.", "Safety", 0, new Dictionary<string, object>()),
                Effect("tp_spawn_keese", "Spawn Keese", "A flock of Keese swoops in around Link.", "Enemies", 0, new Dictionary<string, object> {
                    { "amount", new Dictionary<string, object> { { "type", "integer" }, { "title", "Keese" }, { "minimum", 1 }, { "maximum", 10 }, { "default", 1 } } } }),
                Effect("tp_iron_boots", "Iron Boots", "Link is stuck in heavy Iron Boots for a while.", "Movement", 10000, new Dictionary<string, object>()),
            };
        }

        /// <summary>The catalogue with live availability: everything while connected, nothing otherwise.</summary>
        public IList<EffectDefinition> GetAvailableEffects() {
            bool connected = Connection.Phase == ConnectionPhase.Connected;
            IList<EffectDefinition> effects = GetEffectCatalog();
            foreach (EffectDefinition effect in effects) {
                effect.Available = connected;
                effect.AvailabilityStatus = connected ? "available" : "unavailable";
                effect.UnavailableReason = connected ? null : "The game is not connected.";
            }
            return effects;
        }

        public void Start() {
            ConnectionInfo changed;
            lock (gate) {
                if (connection.Phase != ConnectionPhase.Disconnected) return;
                changed = connection = new ConnectionInfo { Phase = ConnectionPhase.Connecting, GameId = Game, Message = "Waiting for the game's mod..." };
                timer = new Timer(Tick, null, StepMs, StepMs);
            }
            Raise(changed);
        }

        public void Stop() {
            ConnectionInfo changed;
            lock (gate) {
                if (connection.Phase == ConnectionPhase.Disconnected) return;
                Halt();
                changed = connection;
            }
            Raise(changed);
            Log("INFO", "Disconnected from the game.");
        }

        // Caller holds gate.
        private void Halt() {
            if (timer != null) timer.Dispose();
            timer = null;
            runs.Clear();
            connection = Disconnected();
        }

        public bool TrySendEffect(EffectRequest request, out string reason) {
            reason = null;
            EffectDefinition effect = GetEffectCatalog().FirstOrDefault(x => x.EffectId == request.EffectId);
            lock (gate) {
                if (connection.Phase != ConnectionPhase.Connected) reason = "The game is not connected.";
                else if (effect == null) reason = "Unknown effect: " + request.EffectId + ".";
                else if (effect.EffectId == "tp_spawn_keese" && Amount(request) == 0) reason = "Keese must be a whole number from 1 to 10.";
                else if (effect.DurationMs > 0 && runs.Any(x => x.Effect.EffectId == effect.EffectId)) reason = effect.DisplayName + " are already on.";
                else runs.Add(new Run { Request = request, Effect = effect, RemainingMs = effect.DurationMs });
            }
            return reason == null;
        }

        /// <summary>The "amount" parameter (1 when absent), or 0 when it is not a whole number from 1 to 10.</summary>
        private static int Amount(EffectRequest request) {
            object value;
            if (request.Parameters == null || !request.Parameters.TryGetValue("amount", out value)) return 1;
            if (!(value is int || value is long || value is decimal || value is double)) return 0;
            decimal amount = Convert.ToDecimal(value);
            return amount == decimal.Truncate(amount) && amount >= 1 && amount <= 10 ? (int)amount : 0;
        }

        public bool QueryStatus(string requestId) {
            EffectStatus status;
            lock (gate) {
                Run run = runs.FirstOrDefault(x => x.Request.RequestId == requestId);
                if (run == null) return false;
                status = !run.Started ? Status(run, "QUEUED", "queued", "Waiting for the game.") : run.Effect.DurationMs > 0 ? Active(run) : Status(run, "STARTED", "started", "Running in the game.");
            }
            Raise(status);
            return true;
        }

        public bool TryCancelAllTimedEffects(EffectRequest request, out string reason) {
            List<EffectStatus> statuses = new List<EffectStatus>();
            lock (gate) {
                if (connection.Phase != ConnectionPhase.Connected) { reason = "The game is not connected."; return false; }
                foreach (Run run in runs.Where(x => x.Effect.DurationMs > 0).ToList()) {
                    runs.Remove(run);
                    statuses.Add(Status(run, "CANCELLED", "cancelled", run.Effect.DisplayName + " ended early.", new Dictionary<string, object> { { "remaining_ms", 0 } }));
                }
                statuses.Add(new EffectStatus { RequestId = request.RequestId, EffectId = request.EffectId, GameId = Game, State = "COMPLETED", Code = "ok",
                    Message = "Ended " + statuses.Count + " timed effect(s).", Data = new Dictionary<string, object> { { "cancelled", statuses.Count } } });
            }
            foreach (EffectStatus status in statuses) Raise(status);
            reason = null;
            return true;
        }

        private void Tick(object state) {
            // A slow handler must not let two steps run at once.
            if (!Monitor.TryEnter(tickGate)) return;
            try {
                ConnectionInfo connected = null;
                List<EffectStatus> statuses = new List<EffectStatus>();
                lock (gate) {
                    if (timer == null) return;
                    if (connection.Phase == ConnectionPhase.Connecting)
                        connected = connection = new ConnectionInfo { Phase = ConnectionPhase.Connected, GameId = Game, SessionId = Guid.NewGuid().ToString("N"),
                            ModVersion = "1.0.0-stand-in", Message = "Mod handshake complete." };
                    foreach (Run run in runs.ToList()) Step(run, statuses);
                }
                if (connected != null) { Raise(connected); Log("INFO", "Connected to the game (session " + connected.SessionId + ")."); }
                foreach (EffectStatus status in statuses) Raise(status);
            } finally { Monitor.Exit(tickGate); }
        }

        // Caller holds gate.
        private void Step(Run run, List<EffectStatus> statuses) {
            if (!run.Started) {
                run.Started = true;
                statuses.Add(Status(run, "STARTED", "started", run.Effect.DisplayName + " started."));
                if (run.Effect.DurationMs > 0) statuses.Add(Active(run));
                return;
            }
            if (run.Effect.DurationMs > 0) {
                int before = run.RemainingMs;
                run.RemainingMs = Math.Max(0, run.RemainingMs - StepMs);
                if (run.RemainingMs > 0) {
                    // Reported about once a second, as the game's own timer would.
                    if ((before + 999) / 1000 != (run.RemainingMs + 999) / 1000) statuses.Add(Active(run));
                    return;
                }
            }
            runs.Remove(run);
            Dictionary<string, object> data = new Dictionary<string, object>();
            if (run.Effect.EffectId == "tp_spawn_keese") { spawned += Amount(run.Request); data["spawned"] = Amount(run.Request); }
            if (run.Effect.EffectId == "tp_clear_all_spawns") { data["cleared"] = spawned; spawned = 0; }
            statuses.Add(Status(run, "COMPLETED", "ok", run.Effect.DisplayName + " completed.", data));
        }

        private EffectStatus Active(Run run) {
            return Status(run, "ACTIVE", "active", run.Effect.DisplayName + " active.", new Dictionary<string, object> { { "remaining_ms", run.RemainingMs } });
        }

        private static EffectStatus Status(Run run, string state, string code, string message, Dictionary<string, object> data = null) {
            return new EffectStatus { RequestId = run.Request.RequestId, EffectId = run.Effect.EffectId, GameId = Game, State = state, Code = code, Message = message,
                Data = data ?? new Dictionary<string, object>() };
        }

        private void Raise(ConnectionInfo info) { EventHandler<ConnectionInfo> handler = ConnectionChanged; if (handler != null) handler(this, info); }
        private void Raise(EffectStatus status) { EventHandler<EffectStatus> handler = StatusReceived; if (handler != null) handler(this, status); }
        private void Log(string level, string message) { EventHandler<DiagnosticEvent> handler = Diagnostic; if (handler != null) handler(this, new DiagnosticEvent { Level = level, Message = message }); }

        public void Dispose() { lock (gate) Halt(); }
    }
}
