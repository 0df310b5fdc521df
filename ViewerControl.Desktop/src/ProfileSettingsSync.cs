/*
 * Keeps one profile's effect and Sparks settings in step with an account service through a
 * caller-supplied transport. A timer ticks every 500 ms, and Tick runs Work when the due time has
 * passed, with a busy flag letting only one sync run at a time. Work either saves local edits made
 * since the last confirmed revision, or reads the cloud copy and adopts it, uploads a first copy,
 * or raises a conflict when both sides changed. The agreed state lives in cloud-sync.json, and a
 * cloud document being applied is first written to cloud-restore.json, so an interrupted apply is
 * replayed by the constructor or the next Work. All mutable fields are guarded by gate, which
 * Settings and Sparks also receive as their SyncGate, and no sync runs until Start or one of the
 * scheduling methods starts the timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    public sealed class ProfileSettingsSync : IDisposable
    {
        /// <summary>
        /// Property names are lowercase so the serializer reads and writes the same keys that
        /// ReadDocument checks and Send posts.
        /// </summary>
        sealed class Document
        {
            public int schema { get; set; }
            public string streamerId { get; set; }
            /// <summary>
            /// Zero means the cloud has no copy yet, and ReadDocument requires exists to equal
            /// revision &gt; 0; an accepted save must come back exactly one revision higher.
            /// </summary>
            public int revision { get; set; }
            public bool exists { get; set; }
            public Dictionary<string, EffectPreferences> effects { get; set; }
            public SparksPreferences sparks { get; set; }
        }

        /// <summary>
        /// Each call gets a fresh serializer limited to 1 MiB of JSON and 32 levels of nesting,
        /// used alike for restore files, state files and service replies.
        /// </summary>
        static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
        }

        readonly object gate = new object();
        readonly string identity;
        readonly string stateFile;
        readonly string restoreFile;
        readonly string dataFolder;
        /// <summary>
        /// Takes a command name ("read" or "save") and a body, and returns the parsed reply.
        /// </summary>
        readonly Func<string, Dictionary<string, object>, Dictionary<string, object>> request;
        readonly Timer timer;
        /// <summary>
        /// Set only when migrateLegacy was requested and no confirmed state existed; it is uploaded
        /// only on the first sync when the cloud has no copy.
        /// </summary>
        readonly Document legacy;
        /// <summary>
        /// The last document both sides agreed on, mirrored in cloud-sync.json; Dirty compares live
        /// settings against it and treats null as clean.
        /// </summary>
        Document confirmed;
        bool initialized;
        bool started;
        bool disposed;
        /// <summary>
        /// Earliest UTC time at which Tick may run Work; MinValue means the next tick.
        /// </summary>
        DateTime due = DateTime.MinValue;
        bool ready;
        bool conflict;
        /// <summary>
        /// Cloud revision seen when the conflict was raised; KeepLocal saves the local content on
        /// top of it.
        /// </summary>
        int conflictRevision;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, so an overlapping timer callback
        /// returns instead of running Work a second time.
        /// </summary>
        int busy;
        /// <summary>
        /// Counts local edits, so a finished save can compare the count it captured with the
        /// current one and tell whether edits arrived during the round trip.
        /// </summary>
        long localGeneration;
        /// <summary>
        /// One of "normal", "reload" or "keep"; Tick takes it and resets it to "normal".
        /// </summary>
        string nextAction = "normal";
        string status = "Restoring account settings…";

        public readonly StreamerSettings Settings;
        public readonly SparksSettings Sparks;

        public event Action Changed;
        public bool Ready { get { lock (gate) return ready && !disposed; } }
        public bool HasConflict { get { lock (gate) return conflict; } }
        /// <summary>
        /// Stays true until the first sync finishes, and afterwards while edits are unsent, a sync
        /// is running or a reload or keep is queued; CompareExchange(ref busy, 0, 0) only reads the
        /// flag.
        /// </summary>
        public bool HasPendingChanges
        {
            get
            {
                lock (gate)
                    return !initialized || Dirty() || Interlocked.CompareExchange(ref busy, 0, 0) != 0 ||
                        nextAction != "normal";
            }
        }
        public string Status { get { lock (gate) return status; } }

        public ProfileSettingsSync(
            string folder, string streamerId, Func<string, Dictionary<string, object>, Dictionary<string, object>> transport, bool migrateLegacy)
        {
            if (string.IsNullOrEmpty(folder) || !Regex.IsMatch(streamerId ?? "", "\\A[a-f0-9]{32}\\z") || transport == null)
                throw new ArgumentException("Choose a verified Viewer Link account.");
            identity = streamerId;
            request = transport;
            dataFolder = Path.GetFullPath(folder);
            var state = Path.Combine(folder, "profiles", identity);
            stateFile = Path.Combine(state, "cloud-sync.json");
            restoreFile = Path.Combine(state, "cloud-restore.json");
            // Recovery of an interrupted backup restore runs before any settings object is created
            // for this profile.
            SettingsBackupTransaction.Recover(dataFolder, identity);
            Settings = new StreamerSettings(Path.Combine(state, "streamer-settings.json"));
            Sparks = new SparksSettings(Path.Combine(state, "sparks-settings.json"));
            // Both settings objects share this lock and call RequireWritable before saving, so a
            // save throws while the profile is not ready or is in conflict.
            Settings.SyncGate = gate;
            Sparks.SyncGate = gate;
            Settings.BeforeSave = RequireWritable;
            Sparks.BeforeSave = RequireWritable;
            Settings.Changed += LocalChanged;
            Sparks.Changed += LocalChanged;
            // A leftover restore file means an earlier ApplyRemote stopped before deleting it;
            // applying it again completes that apply.
            if (File.Exists(restoreFile))
            {
                Document recovered = ReadDocument(Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(restoreFile)));
                ApplyRemote(recovered);
            }
            if (File.Exists(stateFile))
                confirmed = ReadDocument(Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(stateFile)));
            if (migrateLegacy && confirmed == null)
            {
                var effects = Path.Combine(folder, "streamer-settings.json");
                var sparks = Path.Combine(folder, "sparks-settings.json");
                if (File.Exists(effects) || File.Exists(sparks))
                    legacy = new Document {
                        schema = 1, streamerId = identity, revision = 0, exists = false,
                        effects = File.Exists(effects) ? NormalizeLegacy(new StreamerSettings(effects).ExportSnapshot()) : new Dictionary<string, EffectPreferences>(),
                        sparks = File.Exists(sparks) ? new SparksSettings(sparks).Read() : DefaultSparks()
                    };
            }
            // Created with infinite due time and period, so nothing runs until Start or Schedule
            // calls Change(0, 500).
            timer = new Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Catalog effects are keyed by a fixed prefix plus their effect_id, each with its
        /// parameter schema, for NormalizeLegacySnapshot; without the embedded catalog the old
        /// snapshot is only validated.
        /// </summary>
        static Dictionary<string, EffectPreferences> NormalizeLegacy(Dictionary<string, EffectPreferences> previous)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("ViewerLink.ProfileCatalog.json"))
            {
                if (input == null)
                    return StreamerSettings.ValidateSnapshot(previous);
                var catalog = Json().Deserialize<Dictionary<string, object>>(new StreamReader(input).ReadToEnd());
                var effects = new Dictionary<string, EffectDefinition>();
                foreach (Dictionary<string, object> effect in (IEnumerable)catalog["effects"])
                {
                    string id = (string)effect["effect_id"];
                    effects["twilight_princess_dusklight/" + id] = new EffectDefinition
                    {
                        EffectId = id,
                        ParameterSchema = (Dictionary<string, object>)effect["parameters"]
                    };
                }
                return StreamerSettings.NormalizeLegacySnapshot(previous, effects);
            }
        }

        static SparksPreferences DefaultSparks()
        {
            return new SparksPreferences { IntervalMinutes = 120 };
        }

        void RequireWritable()
        {
            // After disposal or while not ready the message asks the user to wait; during a
            // conflict it asks them to resolve it first.
            if (disposed || !ready || conflict) throw new InvalidOperationException(
                conflict ? "Resolve the account settings conflict in Settings before editing." : "Wait for your account settings to finish syncing before editing.");
        }

        /// <summary>
        /// Backup and restore need the caller's profile to still be this one and a fully settled
        /// sync: initialized, confirmed, no unsent edits, no sync running and no queued action.
        /// </summary>
        void RequireBackupReady(string expectedIdentity)
        {
            if (expectedIdentity != identity)
                throw new InvalidOperationException("Your profile changed. Open Settings again before continuing.");
            RequireWritable();
            if (!initialized || confirmed == null || Dirty() || Interlocked.CompareExchange(ref busy, 0, 0) != 0 || nextAction != "normal")
                throw new InvalidOperationException("Wait for your account settings to finish syncing, then try again.");
        }

        /// <summary>
        /// Returns the live effects snapshot and Sparks values keyed by the file names a backup
        /// uses.
        /// </summary>
        internal Dictionary<string, object> CaptureBackup(string expectedIdentity)
        {
            lock (gate)
            {
                RequireBackupReady(expectedIdentity);
                return new Dictionary<string, object>
                {
                    { "streamer-settings.json", Settings.ExportSnapshot() },
                    { "sparks-settings.json", Sparks.Read() }
                };
            }
        }

        /// <summary>
        /// The current files form the "before" image handed to SettingsBackupTransaction.Apply
        /// alongside a manifest of only the parts the backup contains. If Apply fails while its
        /// transaction is still pending, the profile is marked not ready and its status asks for a
        /// restart.
        /// </summary>
        internal string RestoreBackup(SettingsBackupDocument backup, string expectedIdentity)
        {
            if (backup == null) throw new ArgumentException("Choose a Viewer Link settings backup.");
            Dictionary<string, object> before;
            string desktopPath;
            lock (gate)
            {
                RequireBackupReady(expectedIdentity);
                before = CaptureBackup(expectedIdentity);
                desktopPath = Path.Combine(dataFolder, "desktop-preferences.json");
                SettingsBackupTransaction.EnsureSafe(desktopPath);
                if (File.Exists(desktopPath))
                    before["desktop-preferences.json"] =
                        SettingsBackupDocument.ReadPreferences(File.ReadAllText(desktopPath));

                var manifest = new Dictionary<string, string>();
                if (backup.Effects != null) manifest["streamer-settings.json"] = Settings.RestoreContent(backup.Effects);
                if (backup.Sparks != null) manifest["sparks-settings.json"] = Sparks.RestoreContent(backup.Sparks);
                if (backup.Desktop != null) manifest["desktop-preferences.json"] = Json().Serialize(backup.Desktop);
                string backupPath;
                try
                {
                    backupPath = SettingsBackupTransaction.Apply(
                        dataFolder, identity, manifest, Json().Serialize(new { schema = 1, files = before }));
                }
                catch
                {
                    if (SettingsBackupTransaction.Pending(dataFolder, identity))
                    {
                        ready = false;
                        status = "Settings recovery needs attention. Close and reopen Viewer Link before editing.";
                        due = DateTime.MinValue;
                    }
                    throw;
                }
                // The in-memory objects take the restored content only after Apply returned, and
                // LocalChanged then queues a cloud save; desktop preferences alone trigger no save
                // because they are not synced.
                if (backup.Effects != null) Settings.AcceptRestore(backup.Effects);
                if (backup.Sparks != null) Sparks.AcceptRestore(backup.Sparks);
                if (backup.Effects != null || backup.Sparks != null) LocalChanged();
                return backupPath;
            }
        }

        /// <summary>
        /// Debounces edits: each one pushes due 700 ms ahead, and with 500 ms ticks a burst of
        /// edits yields one save roughly 700 to 1200 ms after the last edit.
        /// </summary>
        void LocalChanged()
        {
            localGeneration++;
            due = DateTime.UtcNow.AddMilliseconds(700);
            status = "Saving account settings…";
            Notify();
        }

        /// <summary>
        /// The delegate is copied first so an unsubscribe on another thread cannot clear it between
        /// the null check and the call.
        /// </summary>
        void Notify()
        {
            var action = Changed;
            if (action != null) action();
        }

        /// <summary>
        /// Calling it twice does nothing; due is reset so the first tick, which fires at once, does
        /// a cloud read.
        /// </summary>
        public void Start()
        {
            lock (gate)
            {
                if (disposed || started) return;
                started = true;
                due = DateTime.MinValue;
                timer.Change(0, 500);
            }
        }

        public void Retry()
        {
            Schedule("normal");
        }

        public void ReloadCloud()
        {
            Schedule("reload");
        }

        public void KeepLocal()
        {
            Schedule("keep");
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, "keep" is ignored without a conflict and
        /// "normal" (Retry) is ignored during one. Reload and keep clear ready, which blocks edits
        /// until Work finishes them.
        /// </summary>
        void Schedule(string action)
        {
            lock (gate)
            {
                if (disposed) return;
                if (action == "keep" && !conflict || action == "normal" && conflict) return;
                nextAction = action;
                if (action != "normal")
                {
                    ready = false;
                    status = action == "reload" ? "Restoring cloud settings…" : "Saving your chosen settings…";
                }
                due = DateTime.MinValue;
                if (!started) { started = true; timer.Change(0, 500); }
            }
        }

        /// <summary>
        /// Checks timing and a conflict still awaiting a choice under the lock, then claims busy,
        /// then rechecks disposal and takes the queued action. Due moves 15 s ahead before Work, so
        /// without edits the cloud is read again about every 15 s.
        /// </summary>
        void Tick()
        {
            lock (gate) { if (disposed || !started || DateTime.UtcNow < due || conflict && nextAction == "normal") return; }
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            try
            {
                string action; lock (gate) { if (disposed) return; action = nextAction; nextAction = "normal"; due = DateTime.UtcNow.AddSeconds(15); }
                Work(action);
            }
            catch (Exception stateCandidate)
            {
                // Runtime-fatal exceptions are rethrown; any other failure marks the profile not
                // ready and schedules another attempt in 10 s.
                if (stateCandidate is OutOfMemoryException || stateCandidate is StackOverflowException ||
                    stateCandidate is ThreadAbortException) throw;
                lock (gate)
                    if (!disposed)
                    {
                        ready = false;
                        status = "Account settings could not sync. Your local changes are saved; retry in Settings.";
                        due = DateTime.UtcNow.AddSeconds(10);
                    }
                Notify();
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        /// <summary>
        /// exists follows revision &gt; 0 so the document passes the same rule ReadDocument
        /// enforces.
        /// </summary>
        Document Current(int revision)
        {
            return new Document { schema = 1, streamerId = identity, revision = revision, exists = revision > 0,
                effects = Settings.ExportSnapshot(), sparks = Sparks.Read() };
        }

        /// <summary>
        /// Both sides carry the confirmed revision, so only content can differ; with nothing
        /// confirmed yet this returns false.
        /// </summary>
        bool Dirty()
        {
            return confirmed != null && Signature(Current(confirmed.revision)) != Signature(confirmed);
        }

        /// <summary>
        /// A read posts only the profile id; a save adds schema 1, the revision it builds on,
        /// effects and Sparks, without the exists flag.
        /// </summary>
        Dictionary<string, object> Send(string action, Document document = null)
        {
            var body = document == null
                ? new Dictionary<string, object> { { "streamerId", identity } }
                : new Dictionary<string, object> { { "streamerId", identity }, { "schema", 1 },
                    { "revision", document.revision }, { "effects", document.effects }, { "sparks", document.sparks } };
            return request(action, body);
        }

        /// <summary>
        /// A first locked step finishes recovery and any pending restore, then sends keep or known
        /// edits straight to Save. Otherwise the cloud is read outside the lock, so edits are not
        /// blocked on the network, and a second locked step chooses to save, raise a conflict,
        /// upload a first copy or adopt the cloud copy.
        /// </summary>
        void Work(string action)
        {
            Document local = null;
            long generation = 0;
            bool firstAccount = false;
            lock (gate)
            {
                if (disposed) return;
                SettingsBackupTransaction.Recover(dataFolder, identity);
                if (File.Exists(restoreFile)) ApplyRemote(ReadDocument(Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(restoreFile))));
                firstAccount = !initialized;
                // Keep saves the current local content on the revision recorded at the conflict;
                // the service reports another conflict if the cloud has moved on since.
                if (action == "keep") { if (!conflict) return; local = Current(conflictRevision); generation = localGeneration; }
                else if (action != "reload" && initialized && Dirty()) { local = Current(confirmed.revision); generation = localGeneration; }
            }
            if (local != null) { Save(local, generation); return; }

            Document remote = ReadDocument(Send("read"));
            lock (gate)
            {
                if (disposed) return;
                // Example: confirmed revision 4 with local edits; a cloud read of 4 leads to a
                // save expected back as 5, while a read of 6 raises a conflict at 6.
                if (action != "reload" && confirmed != null && Dirty())
                {
                    if (remote.revision != confirmed.revision) { Conflict(remote.revision); return; }
                    local = Current(remote.revision); generation = localGeneration;
                }
                else if (!remote.exists)
                {
                    // On a profile's first sync with an empty cloud, legacy settings are uploaded
                    // when present; with neither legacy nor confirmed state, empty effects and
                    // default Sparks (120 minute interval) are uploaded instead of the live
                    // values.
                    local = firstAccount && legacy != null ? legacy : Current(0);
                    if (firstAccount && legacy == null && confirmed == null)
                    {
                        local.effects = new Dictionary<string, EffectPreferences>();
                        local.sparks = DefaultSparks();
                    }
                    local.revision = 0; generation = localGeneration;
                }
                else
                {
                    // Cloud content is applied when nothing is confirmed or it differs from the
                    // live content; when only the revision moved, the cloud document just becomes
                    // the confirmed one. Ready stays false if another action was queued meanwhile.
                    if (confirmed == null || Signature(Current(remote.revision)) != Signature(remote)) ApplyRemote(remote);
                    else
                    {
                        Settings.PersistPendingMigrations();
                        WriteAtomic(stateFile, Json().Serialize(remote));
                        confirmed = remote;
                    }
                    initialized = true; conflict = false; ready = nextAction == "normal";
                    status = ready ? "Account settings synced" : "Restoring cloud settings…";
                }
            }
            if (local != null) Save(local, generation);
            else Notify();
        }

        /// <summary>
        /// A conflict reply leads to a fresh read: matching content, as when an earlier identical
        /// save already landed, is accepted, and anything else becomes a conflict. A normal reply
        /// must echo the content at the next revision, so a save on 3 must return exists true and
        /// revision 4, or Tick's failure path takes over.
        /// </summary>
        void Save(Document local, long generation)
        {
            Dictionary<string, object> saved = Send("save", local);
            object isConflict;
            if (saved != null && saved.TryGetValue("conflict", out isConflict) && Equals(isConflict, true))
            {
                Document winning = ReadDocument(Send("read"));
                lock (gate)
                {
                    if (disposed) return;
                    if (Signature(winning) == Signature(local)) AcceptSaved(winning, generation);
                    else Conflict(winning.revision);
                }
                return;
            }
            Document acknowledged = ReadDocument(saved);
            if (!acknowledged.exists || acknowledged.revision != local.revision + 1 || Signature(acknowledged) != Signature(local))
                throw new InvalidDataException("Account settings save was not confirmed.");
            lock (gate) { if (!disposed) AcceptSaved(acknowledged, generation); }
        }

        /// <summary>
        /// The first successful sync goes through ApplyRemote so live objects and both files match;
        /// later ones update only the state file and confirmed. Edits made during the save, or
        /// content still differing, bring the next save 700 ms away, a queued action runs at once,
        /// and otherwise the next check is in 15 s.
        /// </summary>
        void AcceptSaved(Document saved, long generation)
        {
            if (!initialized) { ApplyRemote(saved); initialized = true; }
            else
            {
                Settings.PersistPendingMigrations();
                WriteAtomic(stateFile, Json().Serialize(saved));
                confirmed = saved;
            }
            conflict = false; ready = nextAction == "normal";
            bool changedAgain = generation != localGeneration || Dirty();
            status = changedAgain ? "Saving account settings…" : "Account settings synced";
            due = nextAction != "normal" ? DateTime.MinValue : DateTime.UtcNow.AddMilliseconds(changedAgain ? 700 : 15000);
            Notify();
        }

        /// <summary>
        /// Clearing ready blocks edits and Tick skips normal work until ReloadCloud or KeepLocal is
        /// chosen.
        /// </summary>
        void Conflict(int revision)
        {
            conflict = true; conflictRevision = revision; ready = false;
            status = "Settings changed on another PC. Choose Reload cloud or Keep local in Settings.";
            Notify();
        }

        /// <summary>
        /// The restore file is written before the live settings change and deleted only after the
        /// state file is written, so an interruption anywhere between leaves it in place for the
        /// replay that completes the apply.
        /// </summary>
        void ApplyRemote(Document remote)
        {
            WriteAtomic(restoreFile, Json().Serialize(remote));
            Settings.ReplaceSnapshot(remote.effects);
            Sparks.ReplaceSnapshot(remote.sparks);
            WriteAtomic(stateFile, Json().Serialize(remote));
            confirmed = remote; File.Delete(restoreFile);
        }

        /// <summary>
        /// The directory is created for a profile folder that does not exist yet; writing to .tmp
        /// and then replacing or moving it means the target holds either the old text or the new
        /// text, not a partial write.
        /// </summary>
        static void WriteAtomic(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, value);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        /// <summary>
        /// Rejects anything but exactly six keys with schema 1, this profile's id, an int revision
        /// and a matching exists flag, at most 1000 effects of four typed keys each and Sparks with
        /// five typed keys; a document for another profile therefore fails here.
        /// </summary>
        Document ReadDocument(Dictionary<string, object> raw)
        {
            if (raw == null || raw.Count != 6 || !raw.ContainsKey("schema") || !Equals(raw["schema"], 1) ||
                !raw.ContainsKey("streamerId") || !Equals(raw["streamerId"], identity) ||
                !raw.ContainsKey("revision") || !(raw["revision"] is int) || !raw.ContainsKey("exists") ||
                !(raw["exists"] is bool) || !raw.ContainsKey("effects") || !raw.ContainsKey("sparks"))
                throw new InvalidDataException("Account settings scope or format mismatch.");
            int revision = (int)raw["revision"];
            bool exists = (bool)raw["exists"];
            if (revision < 0 || revision > int.MaxValue || exists != (revision > 0))
                throw new InvalidDataException("Invalid account settings revision.");
            var effects = raw["effects"] as Dictionary<string, object>;
            var sparks = raw["sparks"] as Dictionary<string, object>;
            if (effects == null || effects.Count > 1000 || sparks == null || sparks.Count != 5 ||
                !sparks.ContainsKey("StartingSparks") || !(sparks["StartingSparks"] is int) ||
                !sparks.ContainsKey("RefillAmount") || !(sparks["RefillAmount"] is int) ||
                !sparks.ContainsKey("IntervalMinutes") || !(sparks["IntervalMinutes"] is int) ||
                !sparks.ContainsKey("RefillEnabled") || !(sparks["RefillEnabled"] is bool) ||
                !sparks.ContainsKey("Mode") || !(sparks["Mode"] is string))
                throw new InvalidDataException("Invalid account settings content.");
            foreach (KeyValuePair<string, object> entry in effects)
            {
                var effect = entry.Value as Dictionary<string, object>;
                if (effect == null || effect.Count != 4 || !effect.ContainsKey("Price") || !(effect["Price"] is int) ||
                    !effect.ContainsKey("CooldownMs") || !(effect["CooldownMs"] is int) || !effect.ContainsKey("Enabled") ||
                    !(effect["Enabled"] is bool) || !effect.ContainsKey("Parameters") ||
                    !(effect["Parameters"] is Dictionary<string, object>))
                    throw new InvalidDataException("Invalid account effect settings.");
            }
            // Serializing and deserializing again turns the checked loose dictionaries into a
            // typed Document, which is then validated by the settings classes.
            var document = Json().Deserialize<Document>(Json().Serialize(raw));
            document.effects = StreamerSettings.ValidateSnapshot(document.effects);
            SparksSettings.Validate(document.sparks);
            return document;
        }

        /// <summary>
        /// Hashes content only, ignoring schema, id, revision and exists; effects and their
        /// parameters are sorted ordinally so key order in a reply does not change the hash, and
        /// the Sparks fields go in a fixed order.
        /// </summary>
        static string Signature(Document value)
        {
            var effects = new SortedDictionary<string, object>(StringComparer.Ordinal);
            foreach (var item in value.effects)
                effects[item.Key] = new object[] { item.Value.Price, item.Value.CooldownMs, item.Value.Enabled,
                    new SortedDictionary<string, object>(item.Value.Parameters, StringComparer.Ordinal) };
            string json = Json().Serialize(new object[] { effects, value.sparks.StartingSparks, value.sparks.RefillEnabled,
                value.sparks.RefillAmount, value.sparks.IntervalMinutes, value.sparks.Mode });
            using (var shaStateCandidate = SHA256.Create()) return Convert.ToBase64String(shaStateCandidate.ComputeHash(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// After this, running Tick, Work, Save and Schedule calls see disposed and return without
        /// changing state or files.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true; ready = false; timer.Dispose();
                Settings.Changed -= LocalChanged; Sparks.Changed -= LocalChanged;
            }
        }
    }
}
