// Stand-in of the Viewer Link web and account service: sign-in, as DesktopSignIn.Start and Poll
// call it (POST /api/v1/desktop-signin/start and /poll), and a plain browser page
// (/auth/desktop/start) where the streamer types the name of the Twitch, YouTube or TikTok account
// to sign in with or link. Nothing is checked with those platforms.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ViewerLink.WebService
{
    sealed class SignIn
    {
        public string RequestId, PollToken, Ticket, Provider, StreamerId, Status = "pending";
        public bool Link;
        public DateTime Expires;
    }

    sealed partial class Service
    {
        readonly Dictionary<string, SignIn> signIns = new();
        const int SignInSeconds = 600;

        static readonly Dictionary<string, (string Label, string Pattern)> Names = new()
        {
            { "twitch", ("Twitch username", "^[A-Za-z0-9_]{3,25}$") },
            { "youtube", ("YouTube channel name", "^[^\\r\\n<>]{1,100}$") },
            { "tiktok", ("TikTok username", "^[A-Za-z0-9_.]{2,24}$") }
        };

        /// <summary>The platform account of that name: the same name always gives the same id.</summary>
        static Identity NewIdentity(string provider, string name)
        {
            var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(provider + ":" + name.ToLowerInvariant()));
            return new Identity(name, provider == "twitch" ? (BitConverter.ToUInt64(hash, 0) % 10000000000UL).ToString() :
                provider == "youtube" ? "UC" + Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_').Substring(0, 22) : name);
        }

        (int, object) SignInStart(Streamer s, JsonObject body, string origin)
        {
            string provider = Str(body, "provider"); bool? link = Bool(body, "link");
            if (provider == null || !Names.ContainsKey(provider) || link == null) return Fail(400, "Choose Twitch, YouTube or TikTok.");
            var signIn = new SignIn { RequestId = Token(), PollToken = Token(), Ticket = Token(), Provider = provider, Link = link.Value,
                StreamerId = s?.Id, Expires = DateTime.UtcNow.AddSeconds(SignInSeconds) };
            signIns[signIn.RequestId] = signIn;
            return (200, new { requestId = signIn.RequestId, pollToken = signIn.PollToken, url = origin + "/auth/desktop/start?ticket=" + signIn.Ticket, expiresIn = SignInSeconds });
        }

        async Task SignInPoll(HttpContext ctx, string origin)
        {
            JsonObject body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; } catch (JsonException) { body = null; }
            (int, object) answer;
            lock (gate)
            {
                string requestId = Str(body, "requestId");
                var signIn = requestId != null && signIns.TryGetValue(requestId, out var found) ? found : null;
                if (ctx.Request.Path != "/api/v1/desktop-signin/poll") answer = Fail(404, "Unknown service call.");
                else if (signIn == null || ctx.Request.Headers.Authorization.ToString() != "Bearer " + signIn.PollToken) answer = Fail(401, "This sign-in request is not valid. Start again.");
                else if (signIn.Status == "denied") answer = Fail(403, "Sign-in was cancelled in the browser.");
                else if (signIn.Expires < DateTime.UtcNow) answer = Fail(410, "Sign-in expired. Start again.");
                else if (signIn.Status == "pending") answer = (200, new { status = "pending" });
                else
                {
                    var s = streamers[signIn.StreamerId];
                    signIns.Remove(requestId);
                    answer = (200, new { status = "complete", streamerId = s.Id, streamerKey = s.Key, viewerUrl = origin + "/streamer/" + s.Id, linked = signIn.Link });
                }
            }
            await Answer(ctx, answer.Item1, answer.Item2);
        }

        (int, string) SignInPage(bool post, Func<string, string> field)
        {
            string ticket = field("ticket");
            var signIn = signIns.Values.FirstOrDefault(x => ticket != null && x.Ticket == ticket && x.Status == "pending" && x.Expires > DateTime.UtcNow);
            if (signIn == null) return (410, Html("Sign in", "<p>This sign-in link has expired. Start again from Viewer Link.</p>"));
            var (label, pattern) = Names[signIn.Provider];
            string name = (field("name") ?? "").Trim();
            if (post && field("action") == "cancel") { signIn.Status = "denied"; return (200, Html("Sign in", "<p>Cancelled. Return to Viewer Link.</p>")); }
            if (post && Regex.IsMatch(name, pattern))
            {
                var identity = NewIdentity(signIn.Provider, name);
                Streamer s;
                if (signIn.Link) s = streamers[signIn.StreamerId];
                else
                {
                    // Signing in picks the profile this platform account belongs to, or makes one.
                    s = streamers.Values.FirstOrDefault(x => x.Linked.TryGetValue(signIn.Provider, out var i) && i.Subject == identity.Subject);
                    if (s == null) streamers[(s = new Streamer { Id = Guid.NewGuid().ToString("N"), Key = Token() }).Id] = s;
                }
                s.Provider ??= signIn.Provider;
                s.Linked[signIn.Provider] = identity;
                signIn.StreamerId = s.Id; signIn.Status = "complete";
                return (200, Html("Sign in", "<p>" + (signIn.Link ? "Linked " : "Signed in as ") + E(name) + ". Return to Viewer Link.</p>"));
            }
            return (post ? 400 : 200, Html(signIn.Link ? "Link " + label.Split(' ')[0] : "Sign in with " + label.Split(' ')[0],
                (post ? "<p>Enter a valid " + E(label) + ".</p>" : "") + "<form method=\"post\"><input type=\"hidden\" name=\"ticket\" value=\"" + E(ticket) +
                "\"><p>" + E(label) + " <input name=\"name\"> <button name=\"action\" value=\"continue\">Continue</button> " +
                "<button name=\"action\" value=\"cancel\">Cancel</button></p></form>"));
        }
    }
}
