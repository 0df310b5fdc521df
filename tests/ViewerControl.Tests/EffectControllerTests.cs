using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ViewerControl.Contracts;
using ViewerControl.Core;
using ViewerControl.Dusklight;
using Xunit;

namespace ViewerControl.Tests
{
    /// <summary>The core with the stand-in game connector, behind the access lease the test grants itself.</summary>
    public class EffectControllerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so tests never share a journal or pending queue.
        /// </summary>
        private readonly string logs = Path.Combine(Path.GetTempPath(), "vc-core-" + Guid.NewGuid().ToString("N"));
        private readonly EffectController core;
        private readonly DusklightConnector game = new DusklightConnector { StepMs = 20 };
        /// <summary>
        /// Seen enumerates this queue while the handler may still be adding to it, so a concurrent
        /// queue is used. It keeps every status, so an earlier state stays findable after later
        /// ones arrive.
        /// </summary>
        private readonly ConcurrentQueue<EffectStatus> statuses = new ConcurrentQueue<EffectStatus>();

        public EffectControllerTests()
        {
            core = new EffectController(logs, false);
            // Subscribed in the constructor, before any request exists, so no status can be
            // missed.
            core.StatusChanged += (s, e) => statuses.Enqueue(e);
        }

        public void Dispose()
        {
            // The core is disposed before its folder is deleted. An IOException from the delete is
            // ignored, leaving the folder behind rather than failing the test.
            core.Dispose();
            try { Directory.Delete(logs, true); } catch (IOException) { }
        }

        /// <summary>
        /// Polls every 10 ms and fails with "Timed out waiting." after five seconds.
        /// </summary>
        private static void WaitFor(Func<bool> condition) { Poll.Until(condition, 5000); }

        private void Connect()
        {
            core.SelectConnector(game, false);
            // The 30 is the lease length in seconds; the lapse test grants 1 and watches it run
            // out.
            core.ApplyOnlineAccess(true, 30, null);
            core.StartConnection();
            WaitFor(() => game.Connection.Phase == ConnectionPhase.Connected);
        }

        private EffectStatus Seen(string requestId, string state)
        {
            EffectStatus found = null;
            // The assignment inside the lambda captures the matching status for return.
            // FirstOrDefault gives the earliest status with that id and state.
            WaitFor(() => (found = statuses.FirstOrDefault(x => x.RequestId == requestId && x.State == state)) != null);
            return found;
        }

        private static EffectRequest ViewerRequest(string effectId)
        {
            // Shaped like a web viewer's request, with a display name, so the journal can be
            // checked for leaking it. Each call gets a new 32-hex-digit id.
            return new EffectRequest { RequestId = Guid.NewGuid().ToString("N"), GameId = "twilight_princess_dusklight", EffectId = effectId,
                Parameters = new Dictionary<string, object> { { "amount", 2 } }, Source = "authenticated_web", DeliverySource = "web",
                Viewer = new Dictionary<string, object> { { "displayName", "Midna Fan" } }, TargetPlayer = "host" };
        }

        [Fact]
        public void RequestsReachTheGameAndStatusesComeBackJournaledWithoutViewers()
        {
            List<string> created = new List<string>();
            core.RequestCreated += (s, e) => created.Add(e.Request.RequestId);
            Connect();

            string id, reason;
            // The refusal reason is the assertion message, so a failure says why the core refused.
            Assert.True(core.Enqueue("tp_spawn_keese", new Dictionary<string, object> { { "amount", 3 } }, "manual_button", null, out id, out reason), reason);
            // Exactly one RequestCreated event, carrying the id that Enqueue returned.
            Assert.Equal(new[] { id }, created);
            Seen(id, "STARTED");
            Assert.Equal(3, Seen(id, "COMPLETED").Data["spawned"]);

            EffectRequest viewer = ViewerRequest("tp_spawn_keese");
            Assert.True(core.EnqueueRequest(viewer, out reason), reason);
            Seen(viewer.RequestId, "COMPLETED");
            // The game itself refuses an amount outside its schema; the refusal comes back as a status.
            Assert.True(core.Enqueue("tp_spawn_keese", new Dictionary<string, object> { { "amount", 11 } }, "manual_button", null, out id, out reason));
            // Enqueue still returned true for 11; the refusal arrives only as a BLOCKED status.
            Assert.Contains("1 to 10", Seen(id, "BLOCKED").Message);

            // The journal is named controller- plus groups of eight, six and three digits, with a
            // .jsonl extension.
            Assert.Matches(new Regex(@"[/\\]controller-\d{8}-\d{6}-\d{3}\.jsonl$"), core.LogFile);
            string journal;
            // FileShare.ReadWrite lets the test read while the core may still hold the file open
            // for writing.
            using (var reader = new StreamReader(new FileStream(core.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) journal = reader.ReadToEnd();
            Assert.Contains(viewer.RequestId, journal);
            Assert.DoesNotContain("Midna Fan", journal);
        }

        [Fact]
        public void AccessRefusedOrLapsedRefusesRequests()
        {
            List<bool> changes = new List<bool>();
            core.OnlineAccessChanged += (allowed, why) => changes.Add(allowed);
            Connect();
            // A revoke's reason is handed back unchanged by the next refused Enqueue.
            core.ApplyOnlineAccess(false, 0, "Plan ended.");
            string id, reason;
            Assert.False(core.Enqueue("tp_clear_all_spawns", null, "manual_cleanup", null, out id, out reason));
            Assert.Equal("Plan ended.", reason);

            core.ApplyOnlineAccess(true, 1, null);
            Assert.True(core.Enqueue("tp_clear_all_spawns", null, "manual_cleanup", null, out id, out reason), reason);
            // No renewal: the one-second lease runs out by itself.
            WaitFor(() => changes.Count == 4);
            // The four changes are the grant in Connect, the revoke, the one-second grant and its
            // lapse.
            Assert.Equal(new[] { true, false, true, false }, changes);
            Assert.False(core.OnlineAccessAllowed);
            Assert.False(core.Enqueue("tp_clear_all_spawns", null, "manual_cleanup", null, out id, out reason));
            Assert.Equal(core.OnlineAccessReason, reason);
        }

        [Fact]
        public void PauseStorageFaultAndUnknownEffectsRefuse()
        {
            string id, reason;
            core.ApplyOnlineAccess(true, 30, null);
            // A granted lease alone is not enough: with no connector selected or connected, the
            // request is refused.
            Assert.False(core.Enqueue("tp_clear_all_spawns", null, "manual_cleanup", null, out id, out reason));
            Connect();
            Assert.False(core.Enqueue("tp_unknown", null, "manual_button", null, out id, out reason));
            Assert.Contains("Unknown effect", reason);

            core.ViewerEffectsPaused = true;
            Assert.False(core.EnqueueRequest(ViewerRequest("tp_spawn_keese"), out reason));
            // The pause refuses viewer requests only; a manual button press still goes through.
            Assert.True(core.Enqueue("tp_spawn_keese", null, "manual_button", null, out id, out reason), reason);
            core.ViewerEffectsPaused = false;

            core.ReportStorageFault("Disk full.");
            // The generation is captured after the first fault, so it is already stale once the
            // second fault arrives.
            long first = core.StorageFaultGeneration;
            core.ReportStorageFault("Still full.");
            Assert.False(core.EnqueueRequest(ViewerRequest("tp_spawn_keese"), out reason));
            Assert.Equal("Still full.", reason);
            // A clear based on the older fault leaves the newer one latched.
            core.ClearStorageFault(first);
            // Clearing with the stale generation changed nothing, so manual requests stay refused
            // too.
            Assert.False(core.Enqueue("tp_spawn_keese", null, "manual_button", null, out id, out reason));
            // Only the current generation clears the latched fault.
            core.ClearStorageFault(core.StorageFaultGeneration);
            Assert.Null(core.StorageFault);
            Assert.True(core.EnqueueRequest(ViewerRequest("tp_spawn_keese"), out reason), reason);

            // A damaged pending queue is dropped and latches a storage fault; the app goes on.
            EventHandler<RequestEvent> damage = (s, e) => {
                // Runs when the request is created, overwriting every pending .queue file with a
                // short byte sequence.
                foreach (string file in Directory.GetFiles(Path.Combine(logs, "pending"), "*.queue", SearchOption.AllDirectories))
                    File.WriteAllBytes(file, new byte[] { 0xff, 0xff, 0xff, 0x7f, 0 });
            };
            core.RequestCreated += damage;
            Assert.True(core.Enqueue("tp_spawn_keese", null, "manual_button", null, out id, out reason), reason);
            // Detached at once so later requests are not damaged.
            core.RequestCreated -= damage;
            // The fault is latched later, not during Enqueue, hence the wait.
            WaitFor(() => core.StorageFault != null);
            Assert.Contains("pending effects", core.StorageFault);
        }

        [Fact]
        public void TimedEffectsEndOnCancelAndAFailedLocalRequestRetriesOnce()
        {
            Connect();
            string first, second, reason;
            Assert.True(core.Enqueue("tp_iron_boots", null, "manual_button", null, out first, out reason), reason);
            // An ACTIVE timed effect reports a positive remaining_ms.
            Assert.True(Convert.ToInt32(Seen(first, "ACTIVE").Data["remaining_ms"]) > 0);
            // The boots do not stack: the game refuses the second pair.
            Assert.True(core.Enqueue("tp_iron_boots", null, "manual_button", null, out second, out reason));
            Seen(second, "BLOCKED");

            string cancel;
            // Cancelling is itself a request, with its own id returned in cancel.
            Assert.True(core.CancelAllTimedEffects(out cancel, out reason), reason);
            Seen(first, "CANCELLED");
            // Only the first pair was active, so exactly one effect is cancelled.
            Assert.Equal(1, Seen(cancel, "COMPLETED").Data["cancelled"]);

            Assert.False(core.CanRetryLocal(first));
            // A cancelled request cannot be retried, but a blocked one can.
            Assert.True(core.CanRetryLocal(second));
            string retry, note;
            // The retry gets a new id and now goes ACTIVE, because the first pair is gone.
            Assert.True(core.TryRetryLocal(second, out retry, out note), note);
            Seen(retry, "ACTIVE");
            // The same request cannot be retried a second time.
            Assert.False(core.TryRetryLocal(second, out retry, out note));
        }

        [Fact]
        public void ThePrivacySweepCountsADamagedFileAndStillCleansTheOthers()
        {
            // Builds a leftover layout: old/pending/run folder/queue folder.
            string old = Path.Combine(logs, "old"), run = Path.Combine(old, "pending", "0123456789ab"), queue = Path.Combine(run, "000001");
            Directory.CreateDirectory(queue);
            File.WriteAllText(Path.Combine(run, ControllerDiagnosticPrivacy.QueueLeaseName), "");
            // A log line that is a JSON array, not an object.
            File.WriteAllText(Path.Combine(old, "controller-20240101-120000-000.jsonl"), "[1]\n");
            string log = Path.Combine(old, "controller-20240101-120000-001.jsonl");
            File.WriteAllText(log, "{\"type\":\"request\",\"value\":{\"effectId\":\"tp_iron_boots\",\"viewer\":{\"displayName\":\"Midna Fan\"}}}\n");
            // A bare four-byte queue file with no record after it.
            File.WriteAllBytes(Path.Combine(queue, "0000000000000001.queue"), new byte[4]);
            byte[] record = System.Text.Encoding.UTF8.GetBytes("{\"Request\":{\"RequestId\":\"r1\",\"EffectId\":\"tp_iron_boots\",\"Parameters\":{},\"Viewer\":{\"displayName\":\"Midna Fan\"}}}");
            string queued = Path.Combine(queue, "0000000000000002.queue");
            // A framed record: a BitConverter length prefix followed by the UTF-8 JSON.
            File.WriteAllBytes(queued, BitConverter.GetBytes(record.Length).Concat(record).ToArray());

            // The expected 1 is the array log; the other log is still rewritten without the
            // viewer's name.
            Assert.Equal(1, ControllerDiagnosticPrivacy.CleanLegacy(old, null, null));
            Assert.DoesNotContain("Midna", File.ReadAllText(log));
            // The expected 1 is the four-byte queue file; the framed record is still cleaned.
            Assert.Equal(1, ControllerDiagnosticPrivacy.CleanOrphanedQueues(old, null, null, null));
            Assert.DoesNotContain("Midna", File.ReadAllText(queued));
        }
    }
}
