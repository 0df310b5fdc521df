// Stand-in of the Viewer Link web service: the plain browser pages the app opens (viewer page,
// session QR link, OBS overlay and its browser editor, TikTok and YouTube linking, purchases,
// Live Streamers, owner dashboard). Linking and billing are plain forms: nothing leaves this
// machine and no payment is ever taken.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ViewerLink.WebService
{
    sealed partial class Service
    {
        async Task<(int, string)> Page(string method, string path, Func<string, string> field, string origin)
        {
            var outbox = new List<(Session, object)>(); (int, string) page;
            lock (gate) page = Browse(HttpMethods.IsPost(method), path, field, origin, outbox);
            await Deliver(outbox);
            return page;
        }

        (int, string) Browse(bool post, string path, Func<string, string> field, string origin, List<(Session, object)> outbox)
        {
            var parts = path.Trim('/').Split('/');
            if (parts[0] == "streamer" && parts.Length is 2 or 3)
            {
                if (!streamers.TryGetValue(parts[1], out var s)) return (404, Html("Viewer Link", "<p>No streamer with this link.</p>"));
                return ViewerPage(s, post, parts.Length == 3 ? parts[2] : null, field, outbox);
            }
            if (parts.Length == 5 && path.StartsWith("/api/v1/sessions/") && parts[4] == "qr")
            {
                // Stands in for the QR image: the link a phone would open.
                if (!sessions.TryGetValue(parts[3], out var session)) return (404, Html("Viewer Link", "<p>No such session.</p>"));
                string url = origin + "/streamer/" + session.StreamerId;
                return (200, Html("Join " + session.Name, "<p><a href=\"" + E(url) + "\">" + E(url) + "</a></p>"));
            }
            switch (path)
            {
                case "/overlay":
                    return (200, Html("Overlay", "<div id=\"feed\">Loading…</div><script>function load(){fetch('/overlay/feed?token='+location.hash.slice(1))" +
                        ".then(r=>r.json()).then(d=>{document.getElementById('feed').innerText=(d.alerts||[]).concat(d.requests||[]).map(a=>a.name+' · '+a.status).join('\\n')||'No alerts yet.'})}" +
                        "load();setInterval(load,2000)</script>"));
                case "/overlay-editor":
                    if (post) return SaveFromEditor(field);
                    return (200, Html("Overlay editor", "<form method=\"post\"><input type=\"hidden\" name=\"editor\" id=\"editor\"><textarea name=\"settings\" id=\"settings\" rows=\"30\" cols=\"100\"></textarea>" +
                        "<p><button>Save</button></p></form><script>var t=location.hash.replace('#editor=','');document.getElementById('editor').value=t;" +
                        "fetch('/overlay/feed?editor='+t).then(r=>r.json()).then(d=>{document.getElementById('settings').value=JSON.stringify(d.settings,null,2)})</script>"));
                case "/auth/tiktok/start": return Link(post, field, "tiktok");
                case "/auth/accounts/start": return Link(post, field, "youtube");
                case "/auth/desktop/start": return SignInPage(post, field);
                case "/purchases":
                    return (200, Html("Plans and billing", "<p>This stand-in service takes no payments: no checkout or subscription can be made here.</p>"));
                case "/live":
                    var live = streamers.Values.Where(x => x.Listed && x.Provider != null && Live(x.Session)).ToList();
                    return (200, Html("Live Streamers", live.Count == 0 ? "<p>Nobody is live right now.</p>" : "<ul>" + string.Concat(live.Select(x =>
                        "<li><a href=\"/streamer/" + x.Id + "\">" + E(x.DisplayName) + "</a> · " + E(Str(x.Session.State, "gameName")) + "</li>")) + "</ul>"));
                case "/admin":
                    return (200, Html("Owner dashboard", "<p>" + streamers.Count + " streamer accounts · " +
                        sessions.Values.Count(Live) + " live sessions</p>"));
                default: return (404, Html("Viewer Link", "<p>Page not found.</p>"));
            }
        }

        /// <summary>Links a TikTok account or a YouTube channel from a ticket the app asked for.</summary>
        (int, string) Link(bool post, Func<string, string> field, string kind)
        {
            string ticket = field("ticket");
            var s = ByTicket(ticket, kind);
            if (s == null) return (410, Html("Link account", "<p>This sign-in link has expired. Start again from Viewer Link.</p>"));
            string name = (field("name") ?? "").Trim();
            if (post && Regex.IsMatch(name, Names[kind].Pattern))
            {
                tickets.Remove(ticket);
                if (kind == "tiktok") { s.TikTokRunning = false; s.TikTokState = "Not connected."; }
                s.Linked[kind] = NewIdentity(kind, name);
                return (200, Html("Link account", "<p>Linked " + E(name) + ". Return to Viewer Link.</p>"));
            }
            return (post ? 400 : 200, Html("Link account", (post ? "<p>Enter a valid " + E(Names[kind].Label) + ".</p>" : "") +
                "<form method=\"post\"><input type=\"hidden\" name=\"ticket\" value=\"" + E(ticket) + "\"><p>" + E(Names[kind].Label) +
                " <input name=\"name\"> <button>Link</button></p></form>"));
        }

        /// <summary>The streamer of an unexpired browser-editor ticket (kind "editor:&lt;profile&gt;") and its overlay profile.</summary>
        Streamer ByEditorTicket(string token, out string profile)
        {
            var t = token != null && tickets.TryGetValue(token, out var found) && found.Kind.StartsWith("editor:") ? found : null;
            var s = t == null ? null : ByTicket(token, t.Kind);
            profile = s == null ? null : t.Kind.Substring(7);
            return s;
        }

        (int, string) SaveFromEditor(Func<string, string> field)
        {
            var s = ByEditorTicket(field("editor"), out string profile);
            if (s == null) return (410, Html("Overlay editor", "<p>This editor link has expired. Open the browser editor again from Viewer Link.</p>"));
            JsonObject settings;
            try { settings = JsonNode.Parse(field("settings") ?? "") as JsonObject; } catch (JsonException) { settings = null; }
            if (!DesignValid(settings)) return (400, Html("Overlay editor", "<p>The overlay settings were not accepted.</p>"));
            var o = OverlayOf(s, profile);
            o.Settings = settings; o.Revision++;
            return (200, Html("Overlay editor", "<p>Saved. Choose Reload saved in Viewer Link.</p>"));
        }

        /// <summary>What the overlay page shows (by its source token) or the editor edits (by its ticket).</summary>
        async Task Feed(HttpContext ctx)
        {
            string token = ctx.Request.Query["token"], editor = ctx.Request.Query["editor"];
            object data = null;
            lock (gate)
            {
                var s = ByEditorTicket(editor, out string profile);
                if (s != null) data = new { settings = OverlayOf(s, profile).Settings.DeepClone() };
                foreach (var x in streamers.Values)
                    foreach (var o in x.Overlays.Values.Where(o => token != null && o.Token == token))
                        data = new { design = o.Settings.DeepClone(), goals = o.Goals, alerts = new JsonArray(x.Alerts.Select(a => a.DeepClone()).ToArray()),
                            requests = x.Session?.Requests.Skip(Math.Max(0, x.Session.Requests.Count - 10)).Select(r => new { name = r.Name, status = r.Status, viewer = r.Viewer }).ToArray() };
            }
            await Answer(ctx, data == null ? 404 : 200, data ?? new { error = "Unknown overlay link." });
        }
    }
}
