// Stand-in of the Viewer Link web and account service (README "Stand-ins"). The real service
// can't be had here; this small HTTP + WebSocket server does its work for every call the desktop
// app makes, from the app's own requests, with plain in-memory state:
//   dotnet WebService.dll --port <port> [--owner <streamerId>]
// It listens on http://127.0.0.1:<port> only. Online access (desktop/access) always refuses, as the
// licence server's stand-in; billing answers unpaid; sign-in and account linking are plain forms.
// Every account is on the Free plan. As no payment can be taken, the stand-in's own control
// POST /stand-in/plan?tier=free|pro|ultimate (no page of the service) sets the plan it reports,
// so the paid plans' rules can be tried.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ViewerLink.WebService;

int port = 0; string owner = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") int.TryParse(args[i + 1], out port);
    else if (args[i] == "--owner") owner = args[i + 1];
}
if (port < 1 || port > 65535)
{
    Console.Error.WriteLine("usage: dotnet WebService.dll --port <port> [--owner <streamerId>]");
    return 2;
}
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
var app = builder.Build();
app.UseWebSockets();
var service = new Service(owner);
((IApplicationBuilder)app).Run(service.Handle);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Listening on http://127.0.0.1:" + port));
app.Run();
return 0;

namespace ViewerLink.WebService
{
    /// <summary>One streamer account and everything the service keeps for it.</summary>
    sealed class Streamer
    {
        public string Id, Key;
        // The platform the streamer signs in with (null until a sign-in completes) and every
        // platform account linked to the profile, by provider.
        public string Provider;
        public readonly Dictionary<string, Identity> Linked = new();
        public string DisplayName => Provider == null ? null : Linked[Provider].Name;
        public Session Session;
        public readonly Dictionary<string, Wallet> Wallets = new(StringComparer.OrdinalIgnoreCase);
        public JsonObject Settings; public int SettingsRevision;
        public readonly Dictionary<string, OverlayProfile> Overlays = new();
        public readonly List<JsonObject> Alerts = new();
        public readonly List<JsonObject> Rules = new();
        public bool TikTokRunning; public string TikTokState = "Not connected.";
        public bool Listed;
    }

    /// <summary>A platform account: its name and its id there (Twitch user id, YouTube channel
    /// id, TikTok username).</summary>
    sealed record Identity(string Name, string Subject);

    sealed class Wallet { public int Balance; public DateTime LastRefill; }

    sealed partial class Service
    {
        readonly object gate = new();
        readonly string owner;
        Plan plan = Plans[0];
        readonly Dictionary<string, Streamer> streamers = new();
        static readonly JsonSerializerOptions Json = new();

        public Service(string ownerId) { owner = ownerId; }

        public async Task Handle(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? "/";
            string origin = ctx.Request.Scheme + "://" + ctx.Request.Host;
            if (path.StartsWith("/api/v1/desktop-signin/") && HttpMethods.IsPost(ctx.Request.Method) && !path.EndsWith("/start"))
            {
                await SignInPoll(ctx, origin);
                return;
            }
            if (path.StartsWith("/api/v1/desktop/") && ctx.WebSockets.IsWebSocketRequest)
            {
                await DesktopSocket(ctx, path.Substring("/api/v1/desktop/".Length));
                return;
            }
            if (HttpMethods.IsPost(ctx.Request.Method) && path.StartsWith("/api/v1/"))
            {
                var (status, body) = await Api(ctx, path.Substring("/api/v1/".Length), origin);
                await Answer(ctx, status, body);
                return;
            }
            if (path == "/overlay/feed") { await Feed(ctx); return; }
            if (path == "/stand-in/plan" && HttpMethods.IsPost(ctx.Request.Method))
            {
                var chosen = Plans.FirstOrDefault(p => p.Tier == ctx.Request.Query["tier"]);
                if (chosen != null) lock (gate) plan = chosen;
                ctx.Response.StatusCode = chosen == null ? 400 : 200;
                await ctx.Response.WriteAsync(chosen == null ? "Choose free, pro or ultimate." : "Plan: " + chosen.Name);
                return;
            }
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            Func<string, string> field = name => form != null ? (string)form[name] : (string)ctx.Request.Query[name];
            var (code, html) = await Page(ctx.Request.Method, path, field, origin);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync(html);
        }

        async Task<(int, object)> Api(HttpContext ctx, string path, string origin)
        {
            JsonObject body;
            try
            {
                using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
                var text = await reader.ReadToEndAsync();
                if (text.Length > 1048576) return Fail(413, "Request too large.");
                body = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException) { body = null; }
            if (body == null) return Fail(400, "Send a JSON object.");
            // Every owner call carries the streamer's key as a Bearer token and its id in the body.
            // An id seen for the first time is bound to the key it came with.
            string auth = ctx.Request.Headers.Authorization.ToString();
            string key = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            string id = Str(body, "streamerId");
            // Starting a sign-in needs no account; linking another platform to one does.
            if (path == "desktop-signin/start" && Bool(body, "link") != true) lock (gate) return SignInStart(null, body, origin);
            if (id == null || !Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z") || !Regex.IsMatch(key, "\\A[A-Za-z0-9_-]{32,256}\\z"))
                return Fail(401, "Sign in to your streamer account again.");
            var outbox = new List<(Session, object)>();
            (int, object) result;
            lock (gate)
            {
                if (!streamers.TryGetValue(id, out var streamer)) streamers[id] = streamer = new Streamer { Id = id, Key = key };
                else if (streamer.Key != key) return Fail(401, "Sign in to your streamer account again.");
                result = Call(streamer, path, body, origin, outbox);
            }
            await Deliver(outbox);
            return result;
        }

        (int, object) Call(Streamer s, string path, JsonObject body, string origin, List<(Session, object)> outbox)
        {
            if (path.StartsWith("overlay/")) return Overlay(s, path.Substring(8), body, origin);
            if (path.StartsWith("tiktok/")) return TikTok(s, path.Substring(7), body, origin);
            if (path.StartsWith("billing/")) return Billing(path.Substring(8), body, origin);
            switch (path)
            {
                case "sessions": return CreateSession(s, body, origin);
                case "desktop-signin/start": return SignInStart(s, body, origin);
                case "desktop/access":
                    // The licence server's stand-in: online access is never granted here.
                    return (200, new Dictionary<string, object> { { "streamerId", s.Id }, { "allowed", false },
                        { "reason", "Online access can't be granted by this stand-in service." }, { "leaseSeconds", 0 },
                        { "minClientVersion", "2.17.86" }, { "moderation", new { banned = false } } });
                case "desktop-account/profile": return (200, Profile(s));
                case "profile-settings/read": return (200, SettingsDocument(s));
                case "profile-settings/save": return SaveSettings(s, body);
                case "directory/status": return (200, Directory(s));
                case "directory/settings": return SetListed(s, body);
                case "accounts/status": return (200, Accounts(s));
                case "accounts/link": return AccountLink(s, body, origin);
                case "accounts/unlink":
                    if (Str(body, "provider") != "youtube") return Fail(400, "Only YouTube can be unlinked here.");
                    if (s.Provider == "youtube") return Fail(409, "You sign in with this YouTube channel; it stays linked.");
                    s.Linked.Remove("youtube");
                    return (200, Accounts(s));
                case "admin/availability":
                    return (200, new { available = owner != null && owner == s.Id, url = origin + "/admin" });
                default: return Fail(404, "Unknown service call.");
            }
        }

        static Task Answer(HttpContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(JsonSerializer.Serialize(body, Json));
        }

        static (int, object) Fail(int status, string message) { return (status, new Dictionary<string, object> { { "error", message } }); }

        static string Str(JsonObject o, string key) { return o?[key] is JsonValue v && v.TryGetValue(out string s) ? s : null; }
        static int? Int(JsonObject o, string key) { return o?[key] is JsonValue v && v.TryGetValue(out int n) ? n : null; }
        static bool? Bool(JsonObject o, string key) { return o?[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null; }

        /// <summary>A random URL-safe token of 43 characters (32 bytes, unpadded base64url).</summary>
        static string Token()
        {
            return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string Html(string title, string body)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + E(title) + "</title></head><body><h1>" +
                E(title) + "</h1>" + body + "<p><small>Stand-in of the Viewer Link web service.</small></p></body></html>";
        }

        static string E(object value) { return System.Net.WebUtility.HtmlEncode(Convert.ToString(value)); }
    }
}
