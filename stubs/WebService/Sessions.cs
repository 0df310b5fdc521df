// Stand-in of the Viewer Link web service: viewer sessions. The desktop app creates a session
// (POST /api/v1/sessions), keeps its socket (/api/v1/desktop/<code>) and reports its state and the
// statuses of the requests; viewers redeem effects on /streamer/<streamerId> with Sparks, and each
// redemption reaches the app as an "effect" message. Snapshots are built from the session's own
// request records.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ViewerLink.WebService
{
    sealed class Session
    {
        public string Code, Token, StreamerId, Name;
        public JsonObject State;            // the app's last "state" message
        public bool Ended;
        public WebSocket Socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly List<Req> Requests = new();
        public readonly HashSet<string> Viewers = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>One viewer request and its payment: Sparks are reserved when it is sent, charged
    /// once the game runs it, and given back when the app rejects it or the streamer refunds it.</summary>
    sealed class Req
    {
        public string Id, Viewer, EffectId, Name, GameId, Status = "PENDING", RetryOf, RetryId, RetryRequest;
        public JsonObject Parameters; public int? CooldownMs;
        public long Created; public int Price, Quantity, Charged, Reserved, Refunded;
        public string Payment;
        public bool RetryPending;
    }

    sealed partial class Service
    {
        readonly Dictionary<string, Session> sessions = new();
        static readonly string[] States = { "ACCEPTED", "QUEUED", "HELD", "EXECUTING", "ACTIVE", "COMPLETED", "FAILED", "REJECTED", "CANCELLED", "UNKNOWN" };
        static readonly string[] Ends = { "COMPLETED", "FAILED", "REJECTED", "CANCELLED", "UNKNOWN" };

        (int, object) CreateSession(Streamer s, JsonObject body, string origin)
        {
            if (Int(body, "protocolVersion") != 1) return Fail(400, "Unsupported protocol version.");
            string name = (Str(body, "streamer") ?? "").Trim();
            if (s.Session != null) s.Session.Ended = true;
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Random.Shared.Next(32)]).ToArray());
            while (sessions.ContainsKey(code));
            var session = new Session { Code = code, Token = Token(), StreamerId = s.Id, Name = name.Length is > 0 and <= 80 ? name : "Streamer" };
            sessions[code] = s.Session = session;
            return (200, new { code, viewerUrl = origin + "/streamer/" + s.Id, token = session.Token });
        }

        async Task DesktopSocket(HttpContext ctx, string code)
        {
            Session session;
            lock (gate) sessions.TryGetValue(code, out session);
            if (session == null || session.Ended || ctx.Request.Headers.Authorization.ToString() != "Bearer " + session.Token)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            lock (gate) session.Socket = ws;
            await Deliver(Snapshot(session));
            var buffer = new byte[65536]; var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var received = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, received.Count);
                    if (message.Length > 1048576) { await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too large.", CancellationToken.None); break; }
                    if (!received.EndOfMessage) continue;
                    JsonObject data;
                    try { data = JsonNode.Parse(message.ToArray()) as JsonObject; } catch (JsonException) { data = null; }
                    message.SetLength(0);
                    if (data == null || Int(data, "protocolVersion") != 1)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.ProtocolError, "Protocol mismatch.", CancellationToken.None);
                        break;
                    }
                    var outbox = new List<(Session, object)>(); bool end;
                    lock (gate) end = FromDesktop(session, data, outbox);
                    await Deliver(outbox);
                    if (end) { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Session ended.", CancellationToken.None); break; }
                }
            }
            catch (WebSocketException) { }
            catch (OperationCanceledException) { }
            finally { lock (gate) if (session.Socket == ws) session.Socket = null; }
        }

        /// <summary>Applies one message from the app; true when the app ended the session.</summary>
        bool FromDesktop(Session session, JsonObject m, List<(Session, object)> outbox)
        {
            var streamer = streamers[session.StreamerId];
            switch (Str(m, "type"))
            {
                case "state": session.State = m; return false;
                case "status":
                {
                    var r = Find(session, Str(m, "id")); string state = Str(m, "state");
                    if (r == null || !States.Contains(state)) return false;
                    r.Status = state;
                    if (state == "REJECTED") Refund(streamer, r, true);
                    else if (state is "ACTIVE" or "COMPLETED") Charge(r);
                    // A retry's outcome settles the request it retried.
                    var original = r.RetryOf == null ? null : Find(session, r.RetryOf);
                    if (original != null && original.RetryRequest == r.Id)
                    {
                        if (Ends.Contains(state)) original.RetryPending = false;
                        if (state is "ACTIVE" or "COMPLETED") Charge(original);
                    }
                    outbox.Add(Snapshot(session));
                    return false;
                }
                case "refund":
                    if (Refund(streamer, Find(session, Str(m, "requestId")), false)) outbox.Add(Snapshot(session));
                    return false;
                case "retry": Retry(session, Str(m, "requestId"), Str(m, "retryId"), outbox); return false;
                case "end": session.Ended = true; return true;
                default: return false;   // heartbeat
            }
        }

        void Retry(Session session, string requestId, string retryId, List<(Session, object)> outbox)
        {
            var r = Find(session, requestId);
            Action<bool, string> answer = (accepted, text) => outbox.Add((session, new { type = "retry_result", protocolVersion = 1, requestId, retryId, accepted, message = text }));
            if (r == null || string.IsNullOrEmpty(retryId)) { answer(false, "This request is not part of the session."); return; }
            // The app sends a pending retry again after a reconnect: it is already on its way.
            if (r.RetryPending && r.RetryId == retryId) { answer(true, "Retry sent to the game."); return; }
            string refusal = Retryable(r) ? Refusal(session, r.EffectId, r.GameId) : "This request can't be retried now.";
            if (refusal != null) { answer(false, refusal); return; }
            // The retry is a new request for the same effect; the viewer's Sparks stay with the first.
            var retry = new Req { Id = Guid.NewGuid().ToString("N"), Viewer = r.Viewer, EffectId = r.EffectId, Name = r.Name, GameId = r.GameId,
                Parameters = (JsonObject)r.Parameters.DeepClone(), Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Price = r.Price, Quantity = r.Quantity, Payment = "charged", RetryOf = r.Id };
            session.Requests.Add(retry);
            r.RetryPending = true; r.RetryId = retryId; r.RetryRequest = retry.Id;
            outbox.Add(EffectMessage(session, retry));
            answer(true, "Retry sent to the game.");
            outbox.Add(Snapshot(session));
        }

        static bool Retryable(Req r)
        {
            return r.RetryOf == null && !r.RetryPending && r.Status != "REJECTED" && Ends.Contains(r.Status) && r.Payment != "refunded";
        }

        static void Charge(Req r)
        {
            if (r.Payment != "reserved") return;
            r.Charged = r.Reserved; r.Reserved = 0; r.Payment = "charged";
        }

        /// <summary>Gives the Sparks of a request back to its viewer (a rejected request only while
        /// they are still reserved).</summary>
        static bool Refund(Streamer s, Req r, bool reservedOnly)
        {
            int amount = r == null ? 0 : r.Payment == "reserved" ? r.Reserved : r.Payment == "charged" && !reservedOnly ? r.Charged : 0;
            if (amount <= 0) return false;
            s.Wallets[r.Viewer].Balance += amount;
            r.Refunded = amount; r.Charged = r.Reserved = 0; r.Payment = "refunded";
            return true;
        }

        static Req Find(Session session, string id) { return id == null ? null : session.Requests.FirstOrDefault(r => r.Id == id); }

        static JsonObject FindEffect(JsonObject state, string id)
        {
            return (state?["effects"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(e => Str(e, "id") == id);
        }

        /// <summary>Why an effect can't be sent to the app now, from its last state; null if it can.</summary>
        static string Refusal(Session session, string effectId, string gameId)
        {
            string closed = Closed(session);
            if (closed != null) return closed;
            var state = session.State;
            var effect = FindEffect(state, effectId);
            if (effect == null || Bool(effect, "isActive") != true || (gameId != null && Str(state, "gameId") != gameId))
                return "That effect is not available right now.";
            return null;
        }

        static string Closed(Session session)
        {
            var state = session?.State;
            if (!Live(session)) return "The streamer is not live right now.";
            if (Bool(state, "sessionActive") != true || Bool(state, "connected") != true) return "The streamer's game is not connected.";
            if (Bool(state, "paused") == true) return "The streamer has paused viewer effects.";
            return null;
        }

        static bool Live(Session session)
        {
            return session != null && !session.Ended && session.Socket?.State == WebSocketState.Open && session.State != null;
        }

        static (Session, object) EffectMessage(Session session, Req r)
        {
            var request = new JsonObject { ["id"] = r.Id, ["gameId"] = r.GameId, ["effectId"] = r.EffectId, ["parameters"] = r.Parameters.DeepClone(),
                ["viewer"] = new JsonObject { ["displayName"] = r.Viewer }, ["source"] = "authenticated_web", ["deliverySource"] = "web",
                ["gameSession"] = session.State["session"]?.DeepClone() };
            if (r.CooldownMs != null && r.RetryOf == null) request["cooldownMs"] = r.CooldownMs;
            return (session, new JsonObject { ["type"] = "effect", ["protocolVersion"] = 1, ["request"] = request });
        }

        static (Session, object) Snapshot(Session session)
        {
            var rows = session.Requests.Skip(Math.Max(0, session.Requests.Count - 100)).Select(r => new
            {
                id = r.Id, viewer = new { displayName = r.Viewer }, name = r.Name, effectId = r.EffectId, gameId = r.GameId, status = r.Status,
                created = r.Created, price = r.Price, charged = r.Charged, reserved = r.Reserved, refunded = r.Refunded, quantity = r.Quantity,
                paymentState = r.Payment, retryable = Retryable(r), retryPending = r.RetryPending, source = "authenticated_web", deliverySource = "web", giftName = (string)null
            }).ToArray();
            return (session, new { type = "snapshot", protocolVersion = 1, session = new { viewerCount = session.Viewers.Count, features = new[] { "refund", "retry" }, requests = rows } });
        }

        Task Deliver((Session, object) message) { return Deliver(new List<(Session, object)> { message }); }

        async Task Deliver(List<(Session, object)> outbox)
        {
            foreach (var (session, message) in outbox)
            {
                WebSocket ws;
                lock (gate) ws = session.Socket;
                if (ws == null || ws.State != WebSocketState.Open) continue;
                var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
                await session.SendLock.WaitAsync();
                try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception) { }   // the app reconnects and gets a fresh snapshot
                finally { session.SendLock.Release(); }
            }
        }

        // ---- The viewer's side: /streamer/<streamerId> ----

        static JsonObject Sparks(Session session) { return session?.State?["sparks"] as JsonObject; }

        Wallet WalletOf(Streamer s, Session session, string viewer)
        {
            if (!s.Wallets.TryGetValue(viewer, out var wallet))
                s.Wallets[viewer] = wallet = new Wallet { Balance = Int(Sparks(session), "StartingSparks") ?? 50, LastRefill = DateTime.UtcNow };
            session.Viewers.Add(viewer);
            return wallet;
        }

        (int, string) ViewerPage(Streamer s, bool post, string action, Func<string, string> field, List<(Session, object)> outbox)
        {
            var session = s.Session;
            string viewer = (field("viewer") ?? "").Trim();
            int code = 200; string note = null;
            if (viewer.Length > 40) { viewer = ""; code = 400; note = "Use a viewer name of up to 40 characters."; }
            else if (post && viewer.Length == 0) { code = 400; note = "Enter your viewer name."; }
            else if (post && Closed(session) is string closed) { code = 409; note = closed; }
            else if (post && action == "redeem") (code, note) = Redeem(s, session, viewer, field("effect"), field("amount"), outbox);
            else if (post && action == "refill")
            {
                var sparks = Sparks(session); var wallet = WalletOf(s, session, viewer);
                int minutes = Int(sparks, "IntervalMinutes") ?? 120;
                var due = wallet.LastRefill.AddMinutes(minutes);
                if (Bool(sparks, "RefillEnabled") != true) { code = 409; note = "Refills are off for this streamer."; }
                else if (DateTime.UtcNow < due) { code = 409; note = "Your next refill is in " + Math.Ceiling((due - DateTime.UtcNow).TotalMinutes) + " minutes."; }
                else { wallet.Balance += Int(sparks, "RefillAmount") ?? 50; wallet.LastRefill = DateTime.UtcNow; note = "Refilled."; }
                outbox.Add(Snapshot(session));
            }
            else if (post) { code = 404; note = "Unknown action."; }

            var html = new StringBuilder();
            if (note != null) html.Append("<p><strong>").Append(E(note)).Append("</strong></p>");
            var state = session?.State;
            if (!Live(session))
                return (code, Html("Viewer Link", html + "<p>This streamer is not live right now.</p>"));
            if (Closed(session) is string reason) html.Append("<p>").Append(E(reason)).Append("</p>");
            html.Append("<p>").Append(E(session.Name)).Append(" is playing ").Append(E(Str(state, "gameName"))).Append(" · session ").Append(E(session.Code)).Append("</p>");
            if (viewer.Length > 0 && s.Wallets.TryGetValue(viewer, out var mine))
                html.Append("<p>").Append(E(viewer)).Append(": <span id=\"sparks\">").Append(mine.Balance).Append("</span> Sparks</p>");
            var effects = (state["effects"] as JsonArray)?.OfType<JsonObject>().Where(e => Bool(e, "isActive") == true).ToList() ?? new List<JsonObject>();
            html.Append("<table border=\"1\"><tr><th>Effect</th><th>Sparks</th><th>Amount</th><th>About</th></tr>");
            foreach (var e in effects)
            {
                var amount = e["amount"] as JsonObject;
                html.Append("<tr><td>").Append(E(Str(e, "name"))).Append("</td><td>").Append(Int(e, "price") ?? 1).Append(amount == null ? "" : " each")
                    .Append("</td><td>").Append(amount == null ? "" : E(Int(amount, "minimum") + "–" + Int(amount, "maximum")))
                    .Append("</td><td>").Append(E(Str(e, "description"))).Append("</td></tr>");
            }
            html.Append("</table><form method=\"post\" action=\"/streamer/").Append(s.Id).Append("/redeem\"><p>Your name <input name=\"viewer\" maxlength=\"40\" value=\"")
                .Append(E(viewer)).Append("\"> Effect <select name=\"effect\">");
            foreach (var e in effects) html.Append("<option value=\"").Append(E(Str(e, "id"))).Append("\">").Append(E(Str(e, "name"))).Append("</option>");
            html.Append("</select> Amount <input name=\"amount\" size=\"5\"> <button>Send</button></p></form>");
            if (Bool(Sparks(session), "RefillEnabled") == true)
                html.Append("<form method=\"post\" action=\"/streamer/").Append(s.Id).Append("/refill\"><p>Your name <input name=\"viewer\" value=\"")
                    .Append(E(viewer)).Append("\"> <button>Claim refill</button></p></form>");
            return (code, Html("Viewer Link · " + session.Name, html.ToString()));
        }

        (int, string) Redeem(Streamer s, Session session, string viewer, string effectId, string amountText, List<(Session, object)> outbox)
        {
            string refusal = Refusal(session, effectId, null);
            if (refusal != null) return (409, refusal);
            var effect = FindEffect(session.State, effectId);
            var parameters = effect["parameters"] is JsonObject p ? (JsonObject)p.DeepClone() : new JsonObject();
            int quantity = 1;
            if (effect["amount"] is JsonObject schema)
            {
                int min = Int(schema, "minimum") ?? 1, max = Int(schema, "maximum") ?? min, step = Math.Max(1, Int(schema, "multipleOf") ?? 1);
                quantity = string.IsNullOrWhiteSpace(amountText) ? Int(schema, "default") ?? min : int.TryParse(amountText, out int q) ? q : -1;
                if (quantity < min || quantity > max || quantity % step != 0) return (400, "Choose an amount from " + min + " to " + max + " in steps of " + step + ".");
                parameters["amount"] = quantity;
            }
            long cost = (long)(Int(effect, "price") ?? 1) * quantity;
            var wallet = WalletOf(s, session, viewer);
            if (cost > wallet.Balance) { outbox.Add(Snapshot(session)); return (402, "Not enough Sparks: this costs " + cost + " and you have " + wallet.Balance + "."); }
            wallet.Balance -= (int)cost;
            var r = new Req { Id = Guid.NewGuid().ToString("N"), Viewer = viewer, EffectId = effectId, Name = Str(effect, "name"), GameId = Str(session.State, "gameId"),
                Parameters = parameters, CooldownMs = Int(effect, "cooldownMs"), Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Price = (int)cost, Quantity = quantity, Reserved = (int)cost, Payment = "reserved" };
            session.Requests.Add(r);
            outbox.Add(EffectMessage(session, r));
            outbox.Add(Snapshot(session));
            return (200, "Sent " + r.Name + (quantity > 1 ? " ×" + quantity : "") + " for " + cost + " Sparks (request " + r.Id + ").");
        }
    }
}
