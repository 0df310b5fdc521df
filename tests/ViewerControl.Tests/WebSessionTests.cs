/*
 * Runs a full viewer session end to end: the constructor starts a local web service on its own
 * port, connects the core to a game connector stepping every 20 ms, grants online access and saves
 * a price for the keese effect. Tests act as a viewer by calling the service's page over HTTP.
 * Meanwhile the core's StatusChanged events and the client's Redemptions snapshots fill two shared
 * fields, which WaitFor polls. Each test calls StartSession first, since a redemption is only
 * accepted once the page lists the effect. Dispose ends the client, then disposes the core and the
 * service, and deletes the temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ViewerControl.Contracts;
using ViewerControl.Core;
using ViewerControl.Desktop;
using ViewerControl.Dusklight;
using Xunit;

namespace ViewerControl.Tests
{
    /// <summary>
    /// The viewer session of WebViewerClient against the web service's stand-in (stubs/WebService),
    /// started here on a free port. web-viewer.json points the client at it; as that is not the
    /// official service the app stays signed out, so the test begins behind the access check: it
    /// hands the stand-in connector to the core and grants the lease itself.
    /// </summary>
    [Collection("web-viewer.json")]
    public class WebSessionTests : IDisposable
    {
        private const string StreamerId = "5b0c1f3e9d2a4c6b8e7f0a1b2c3d4e5f";
        private readonly string root = Path.Combine(Path.GetTempPath(), "vc-web-" + Guid.NewGuid().ToString("N"));
        private readonly WebServiceStandIn service;
        private readonly EffectController core;
        private readonly DusklightConnector game = new DusklightConnector { StepMs = 20 };
        private readonly WebViewerClient client;
        /// <summary>
        /// Filled on the core's event thread. A concurrent queue lets the test thread scan it with
        /// LINQ while events still arrive.
        /// </summary>
        private readonly ConcurrentQueue<EffectStatus> statuses = new ConcurrentQueue<EffectStatus>();
        /// <summary>
        /// Each Redemptions event replaces the whole array rather than changing it. Volatile makes
        /// the polling loops read the newest array. It starts empty so Row and Assert.Empty work
        /// before any snapshot arrives.
        /// </summary>
        private volatile Dictionary<string, object>[] rows = new Dictionary<string, object>[0];

        public WebSessionTests()
        {
            // If any step throws, Dispose frees what was already built before the exception is
            // rethrown; it skips fields that are still null.
            try
            {
                service = new WebServiceStandIn(StreamerId);

                core = new EffectController(Path.Combine(root, "logs"), false);
                core.StatusChanged += (s, e) => statuses.Enqueue(e);
                core.SelectConnector(game, false);
                core.ApplyOnlineAccess(true, 30, null);
                core.StartConnection();
                WaitFor(() => game.Connection.Phase == ConnectionPhase.Connected);
                client = new WebViewerClient(core, Path.Combine(root, "data"));
                client.Redemptions += list => rows = list;
                var keese = game.GetEffectCatalog().First(x => x.EffectId == "tp_spawn_keese");
                // The saved price of 5 per unit is where the tests' numbers come from: a
                // redemption of amount 3 is charged 3 × 5 = 15.
                client.Settings.Save(game.Descriptor.GameId, keese, new EffectPreferences { Price = 5, CooldownMs = 0, Enabled = true, Parameters = new Dictionary<string, object> { { "amount", 1 } } });
            }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            // The client was built on the core, so it is ended and released first; the core goes
            // before the service.
            if (client != null) { client.End(); client.Dispose(); }
            if (core != null) core.Dispose();
            if (service != null) service.Dispose();
            // Only IOException is swallowed, so a file still held open cannot fail teardown; other
            // exceptions still surface.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Every wait in this class uses the same limit, passed to Poll.Until.
        /// </summary>
        private static void WaitFor(Func<bool> condition) { Poll.Until(condition, 20000); }

        /// <summary>The viewer page: GET, or a POST of its form to "redeem".</summary>
        private Tuple<int, string> Viewer(string action = null, string form = null)
        {
            // With no action this is a GET that names the viewer in the query string; with an
            // action, the request goes to that subpath and carries the form.
            var request = (HttpWebRequest)WebRequest.Create(service.Url + "streamer/" + StreamerId + (action == null ? "?viewer=Midna" : "/" + action));
            // With no proxy, the request goes straight to the local port and no system proxy
            // setting is used.
            request.Proxy = null;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.Method = "POST"; request.ContentType = "application/x-www-form-urlencoded"; request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            // Error statuses such as 409 arrive as a WebException. Reading its Response lets
            // callers check the status code and body instead of catching.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
        }

        /// <summary>Starts the session and waits until the viewer page lists the app's effects.</summary>
        private void StartSession()
        {
            client.Start();
            // ONLINE alone is not enough, because a redemption sent before the page lists the
            // effect would not be accepted.
            WaitFor(() => client.Status == "ONLINE" && Viewer().Item2.Contains("Spawn Keese"));
        }

        /// <summary>A viewer sends Spawn Keese ×3 (15 Sparks) and gets the request id back.</summary>
        private string Redeem()
        {
            var answer = Viewer("redeem", "viewer=Midna&effect=tp_spawn_keese&amount=3");
            Assert.Equal(200, answer.Item1);
            // The request id is read from the page text as the 32 hex digits after "request".
            return Regex.Match(answer.Item2, "request ([0-9a-f]{32})").Groups[1].Value;
        }

        private Dictionary<string, object> Row(string id, Func<Dictionary<string, object>, bool> condition)
        {
            Dictionary<string, object> found = null;
            // The lambda assigns found, so the matching row is kept once the wait succeeds. Each
            // poll checks the newest rows array.
            WaitFor(() => (found = rows.FirstOrDefault(x => Equals(x["id"], id) && condition(x))) != null);
            return found;
        }

        [Fact]
        public void ViewerRedemptionReachesTheGameAndItsFinalStatusShowsInTheSnapshot()
        {
            StartSession();
            Assert.Equal(service.Url + "streamer/" + StreamerId, client.ViewerUrl);
            Assert.Equal(service.Url + "api/v1/sessions/" + client.Code + "/qr", client.QrUrl);

            string id = Redeem();
            WaitFor(() => statuses.Any(x => x.RequestId == id && x.State == "COMPLETED"));
            // The game reports how many it spawned, which should equal the amount of 3 sent in the
            // form.
            Assert.Equal(3, statuses.First(x => x.RequestId == id && x.State == "COMPLETED").Data["spawned"]);
            var row = Row(id, x => Equals(x["status"], "COMPLETED"));
            Assert.Equal("charged", row["paymentState"]);
            Assert.Equal(15, row["charged"]);
            Assert.Equal("Midna", ((Dictionary<string, object>)row["viewer"])["displayName"]);
            Assert.Equal(1, client.ViewerCount);
            Assert.True(client.RefundsSupported && client.RetriesSupported);

            client.End();
            WaitFor(() => !client.IsRunning && client.Status == "OFFLINE");
            Assert.Contains("not live", Viewer().Item2);
        }

        [Fact]
        public void RefundAndRetryComplete()
        {
            var retried = new ConcurrentQueue<Tuple<string, bool>>();
            client.RetryCompleted += (id, accepted, message) => retried.Enqueue(Tuple.Create(id, accepted));
            StartSession();
            string first = Redeem();
            // Waits until the completed request is marked retryable before asking for a retry.
            Row(first, x => Equals(x["status"], "COMPLETED") && Equals(x["retryable"], true));

            // One retry per request until its result arrives.
            Assert.True(client.Retry(first));
            // A second call returns false while the first retry's result is still pending.
            Assert.False(client.Retry(first));
            WaitFor(() => retried.Any(x => x.Item1 == first && x.Item2));
            Row(first, x => Equals(x["retryPending"], false));
            // The retry shows up as its own row with a new id, so the effect now has two
            // completions in the core's status events.
            WaitFor(() => rows.Any(x => !Equals(x["id"], first) && Equals(x["effectId"], "tp_spawn_keese") && Equals(x["status"], "COMPLETED")));
            Assert.Equal(2, statuses.Count(x => x.EffectId == "tp_spawn_keese" && x.State == "COMPLETED"));
            Assert.Contains(">35</span> Sparks", Viewer().Item2);

            // Refunding the first request gives back its 15, which raises the page's balance from
            // 35 to 50.
            Assert.True(client.Refund(first));
            var row = Row(first, x => Equals(x["paymentState"], "refunded"));
            Assert.Equal(15, row["refunded"]);
            Assert.Contains(">50</span> Sparks", Viewer().Item2);
        }

        [Fact]
        public void RedemptionsOfADisabledEffectOrWhilePausedAreRefused()
        {
            StartSession();
            client.SetEnabled("tp_spawn_keese", false);
            Assert.False(client.IsEnabled("tp_spawn_keese"));
            // The app's state no longer offers the effect; once the service shows it, a redemption is refused.
            Assert.False(Offered(State(), "tp_spawn_keese"));
            WaitFor(() => !Viewer().Item2.Contains("Spawn Keese"));
            // While the service does not offer the effect, the redeem endpoint answers 409.
            Assert.Equal(409, Viewer("redeem", "viewer=Midna&effect=tp_spawn_keese&amount=3").Item1);

            // Paused, the effect is offered again but the state says paused, and so does the core.
            client.Paused = true;
            client.SetEnabled("tp_spawn_keese", true);
            Assert.True(core.ViewerEffectsPaused);
            Dictionary<string, object> state = State();
            Assert.Equal(true, state["paused"]);
            Assert.True(Offered(state, "tp_spawn_keese"));
            WaitFor(() => Viewer().Item2.Contains("paused viewer effects"));
            Assert.Equal(409, Viewer("redeem", "viewer=Midna&effect=tp_spawn_keese").Item1);
            // Nothing reached the game or the session's requests.
            Assert.Empty(rows);
            Assert.Empty(statuses);
        }

        /// <summary>The "state" message the app sends the service, as JSON read back.</summary>
        private Dictionary<string, object> State()
        {
            // The harness calls the client's Snapshot member by name. Serializing and
            // deserializing it turns the object into nested dictionaries, matching the JSON the
            // service receives.
            object snapshot = MainWindowHarness.Call(client, "Snapshot");
            var json = new JavaScriptSerializer();
            return json.Deserialize<Dictionary<string, object>>(json.Serialize(snapshot));
        }

        private static bool Offered(Dictionary<string, object> state, string effectId)
        {
            // JavaScriptSerializer reads JSON arrays as ArrayList and JSON objects as
            // Dictionary<string, object>, which is why the casts are needed. The effect counts
            // only when its id matches and isActive is true.
            return ((System.Collections.ArrayList)state["effects"]).Cast<Dictionary<string, object>>().Any(e => Equals(e["id"], effectId) && Equals(e["isActive"], true));
        }
    }
}
