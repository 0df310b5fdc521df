// Stand-in of the Viewer Link web and account service: the streamer's own calls (profile
// settings with revisions, overlay settings and links, TikTok rules and link state under the
// plan's limits, Live Streamers listing, account profile and linked accounts, billing that
// answers unpaid). Every answer is built from what the streamer's app sent before.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ViewerLink.WebService
{
    sealed class OverlayProfile
    {
        public JsonObject Settings; public int Revision; public string Token;
        public readonly Dictionary<string, int> Goals = new();
    }

    sealed record Ticket(string StreamerId, string Kind, DateTime Expires);

    sealed record Gift(string id, string name, int diamonds);

    /// <summary>A plan's allowances: enabled triggers (null: unlimited), event kinds, effects per trigger, custom Sparks.</summary>
    sealed record Plan(string Tier, string Name, int? Triggers, string[] Kinds, int Effects, bool CustomSparks);

    sealed partial class Service
    {
        readonly Dictionary<string, Ticket> tickets = new();

        // Every TikTok trigger kind a rule may have.
        static readonly string[] Kinds = { "gift", "likes", "follow", "share", "join", "comment" };

        // The plans as the app shows them (PlanCard): Free has 5 gift triggers, one effect each,
        // and Sparks fixed at 50 per claim every 2 hours; Pro 10 gift and likes triggers and custom
        // Sparks; Ultimate unlimited triggers of every kind with up to 12 effects. The stand-in
        // never takes a payment, so every account stays on Free unless the stand-in's own control
        // sets another plan (Program.cs).
        static readonly Plan[] Plans = {
            new("free", "Free", 5, new[] { "gift" }, 1, false), new("pro", "Pro", 10, new[] { "gift", "likes" }, 1, true),
            new("ultimate", "Ultimate", null, Kinds, 12, true) };
        static readonly Gift[] Gifts = { new("5655", "Rose", 1), new("6064", "GG", 1), new("5827", "Ice Cream Cone", 1), new("5269", "TikTok", 1) };

        string NewTicket(Streamer s, string kind, int minutes)
        {
            string token = Token();
            tickets[token] = new Ticket(s.Id, kind, DateTime.UtcNow.AddMinutes(minutes));
            return token;
        }

        Streamer ByTicket(string token, string kind)
        {
            return token != null && tickets.TryGetValue(token, out var t) && t.Kind == kind && t.Expires > DateTime.UtcNow ? streamers[t.StreamerId] : null;
        }

        // ---- desktop-account/profile, accounts/*, directory/* ----

        static object Profile(Streamer s)
        {
            var main = s.Provider == null ? null : s.Linked[s.Provider];
            var accounts = s.Linked.Select(p => new { provider = p.Key, linked = true, primary = p.Key == s.Provider, displayName = p.Value.Name, subject = p.Value.Subject, avatar = (string)null })
                .OrderByDescending(a => a.primary).ToArray();
            return new { streamerId = s.Id, linked = main != null, ambiguous = false, verified = main != null, displayName = main?.Name,
                channelId = s.Provider == "tiktok" ? null : main?.Subject, provider = s.Provider ?? "twitch", subject = main?.Subject, avatar = (string)null, accounts };
        }

        static object Accounts(Streamer s)
        {
            var channel = s.Linked.GetValueOrDefault("youtube");
            return new { accounts = new[] { new { provider = "youtube", configured = true, linked = channel != null,
                displayName = channel?.Name, channelId = channel?.Subject, avatar = (string)null } } };
        }

        (int, object) AccountLink(Streamer s, JsonObject body, string origin)
        {
            if (Str(body, "provider") != "youtube") return Fail(400, "Only YouTube can be linked here.");
            return (200, new { url = origin + "/auth/accounts/start?ticket=" + NewTicket(s, "youtube", 10) });
        }

        static object Directory(Streamer s)
        {
            // "eligible" is whether the stream shows in Live Streamers now: listed, and (with no
            // platform broadcast behind the stand-in to check) while a viewer session runs.
            bool signedIn = s.Provider != null, live = s.Session != null && !s.Session.Ended;
            return new { streamerId = s.Id, listed = s.Listed && signedIn, eligible = s.Listed && signedIn && live,
                reason = !signedIn ? "Sign in with Twitch, YouTube or TikTok to be listed in Live Streamers." :
                    s.Listed && !live ? "Your stream shows while your viewer session runs." : "" };
        }

        static (int, object) SetListed(Streamer s, JsonObject body)
        {
            bool? listed = Bool(body, "listed");
            if (listed == null) return Fail(400, "Choose whether to be listed.");
            if (listed == true && s.Provider == null) return Fail(403, "Sign in with Twitch, YouTube or TikTok to be listed in Live Streamers.");
            s.Listed = listed.Value;
            return (200, Directory(s));
        }

        // ---- profile-settings/read|save ----

        static JsonObject SettingsDocument(Streamer s)
        {
            return new JsonObject
            {
                ["schema"] = 1, ["streamerId"] = s.Id, ["revision"] = s.SettingsRevision, ["exists"] = s.SettingsRevision > 0,
                ["effects"] = s.Settings?["effects"]?.DeepClone() ?? new JsonObject(),
                ["sparks"] = s.Settings?["sparks"]?.DeepClone() ?? new JsonObject { ["StartingSparks"] = 50, ["RefillEnabled"] = true,
                    ["RefillAmount"] = 50, ["IntervalMinutes"] = 120, ["Mode"] = "add" }
            };
        }

        static (int, object) SaveSettings(Streamer s, JsonObject body)
        {
            int? revision = Int(body, "revision");
            var effects = body["effects"] as JsonObject; var sparks = body["sparks"] as JsonObject;
            int start = Int(sparks, "StartingSparks") ?? 0, interval = Int(sparks, "IntervalMinutes") ?? 0;
            if (Int(body, "schema") != 1 || revision == null || effects == null || effects.Count > 1000 || sparks == null || sparks.Count != 5 ||
                start < 50 || start > 300 || Int(sparks, "RefillAmount") != start || interval < 15 || interval > 120 ||
                Bool(sparks, "RefillEnabled") == null || Str(sparks, "Mode") != "add")
                return Fail(400, "The account settings were not accepted.");
            foreach (var entry in effects)
            {
                var e = entry.Value as JsonObject;
                if (e == null || e.Count != 4 || (Int(e, "Price") ?? 0) is < 1 or > 1000000 || (Int(e, "CooldownMs") ?? -1) is < 0 or > 86400000 ||
                    Bool(e, "Enabled") == null || !(e["Parameters"] is JsonObject))
                    return Fail(400, "The effect settings for " + entry.Key + " were not accepted.");
            }
            // A save must start from the stored revision; another PC saved in between otherwise.
            if (revision != s.SettingsRevision) return (409, new { conflict = true, revision = s.SettingsRevision });
            s.Settings = new JsonObject { ["effects"] = effects.DeepClone(), ["sparks"] = sparks.DeepClone() };
            s.SettingsRevision++;
            return (200, SettingsDocument(s));
        }

        // ---- overlay/* ----

        /// <summary>The design a profile starts with: "standard" (1920×1080) or "tiktok" (1080×1920).</summary>
        static JsonObject DefaultDesign(string profile)
        {
            bool tiktok = profile == "tiktok";
            JsonObject Lane(int x, int y) => new() { ["enabled"] = true, ["x"] = x, ["y"] = y };
            JsonObject Goal(string kind, int target, int x) => new() { ["enabled"] = false, ["kind"] = kind, ["target"] = target,
                ["label"] = kind == "likes" ? "Like goal" : kind == "gifts" ? "Gift goal" : "Follow goal", ["x"] = x, ["y"] = tiktok ? 65 : 90 };
            return new JsonObject
            {
                ["version"] = 1, ["preset"] = "split",
                ["style"] = new JsonObject { ["backgroundColor"] = "#151b22", ["textColor"] = "#f3f1ea", ["accentColor"] = "#39d97b", ["opacity"] = 90,
                    ["scale"] = tiktok ? 150 : 100, ["width"] = tiktok ? 540 : 420, ["roundness"] = 16, ["showAvatars"] = true, ["showPlatform"] = true, ["showViewer"] = true },
                ["instant"] = tiktok ? Lane(50, 8) : Lane(3, 8), ["timed"] = tiktok ? Lane(50, 28) : Lane(97, 8),
                ["tiktok"] = new JsonObject { ["enabled"] = tiktok, ["x"] = tiktok ? 50 : 3, ["y"] = tiktok ? 50 : 55, ["giftStyle"] = "compact", ["showGiftImage"] = true },
                ["giftBoard"] = new JsonObject { ["enabled"] = tiktok, ["x"] = 50, ["y"] = tiktok ? 95 : 75, ["rows"] = tiktok ? 1 : 2, ["columns"] = tiktok ? 2 : 4,
                    ["pageSeconds"] = 20, ["width"] = tiktok ? 980 : 840 },
                ["durationSeconds"] = 6, ["maxVisible"] = 4,
                ["goals"] = new JsonArray(Goal("likes", 100, 3), Goal("gifts", 20, 50), Goal("follows", 10, 97))
            };
        }

        static OverlayProfile OverlayOf(Streamer s, string profile)
        {
            if (!s.Overlays.TryGetValue(profile, out var o))
                s.Overlays[profile] = o = new OverlayProfile { Settings = DefaultDesign(profile), Token = Token() };
            return o;
        }

        static object Design(Streamer s, string profile, OverlayProfile o, string origin)
        {
            var mappings = s.Rules.Where(r => Bool(r, "enabled") == true && Str(r, "kind") == "gift").Select(r => new
            {
                giftId = Str(r, "giftId"), giftName = Gifts.FirstOrDefault(g => g.id == Str(r, "giftId"))?.name,
                effectId = Str(r, "effectId"), effectName = Str(r, "effectName"), threshold = Int(r, "threshold") ?? 1
            }).ToArray();
            return new { profile, settings = o.Settings.DeepClone(), revision = o.Revision, url = origin + "/overlay#" + o.Token, giftMappings = mappings };
        }

        static bool DesignValid(JsonObject settings)
        {
            return settings != null && Int(settings, "version") == 1 && settings.ToJsonString().Length <= 65536 &&
                new[] { "style", "instant", "timed", "tiktok", "giftBoard" }.All(k => settings[k] is JsonObject) && settings["goals"] is JsonArray;
        }

        (int, object) Overlay(Streamer s, string command, JsonObject body, string origin)
        {
            if (command == "local")
            {
                // The app's own local tests, shown on the overlay like any effect.
                if (Str(body, "requestId") == null || Str(body, "name") == null || Str(body, "status") == null) return Fail(400, "Incomplete alert.");
                Alert(s, new JsonObject { ["requestId"] = Str(body, "requestId"), ["name"] = Str(body, "name"), ["effectId"] = Str(body, "effectId"),
                    ["quantity"] = Int(body, "quantity") ?? 1, ["status"] = Str(body, "status"), ["durationMs"] = Int(body, "durationMs") ?? 0 });
                return (200, new { accepted = true });
            }
            string profile = Str(body, "profile");
            if (profile != "standard" && profile != "tiktok") return Fail(400, "Unknown overlay profile.");
            var o = OverlayOf(s, profile);
            switch (command)
            {
                case "setup": return (200, Design(s, profile, o, origin));
                case "settings":
                    var settings = body["settings"] as JsonObject;
                    if (!DesignValid(settings)) return Fail(400, "The overlay settings were not accepted.");
                    if (Int(body, "revision") != o.Revision) return Fail(409, "This overlay changed in another editor.");
                    o.Settings = (JsonObject)settings.DeepClone(); o.Revision++;
                    return (200, Design(s, profile, o, origin));
                case "test":
                    var state = s.Session?.State;
                    var examples = (state?["effects"] as JsonArray)?.OfType<JsonObject>().Where(e => Bool(e, "isActive") == true).Take(3).ToList();
                    if (examples == null || examples.Count == 0) Alert(s, new JsonObject { ["name"] = "Example effect", ["status"] = "TEST", ["quantity"] = 1 });
                    else foreach (var e in examples) Alert(s, new JsonObject { ["name"] = Str(e, "name"), ["effectId"] = Str(e, "id"), ["status"] = "TEST", ["quantity"] = 1 });
                    return (200, new { profile, sent = true });
                case "goals/reset":
                    string kind = Str(body, "kind");
                    if (kind != "likes" && kind != "gifts" && kind != "follows") return Fail(400, "Unknown goal.");
                    o.Goals[kind] = 0;
                    return (200, new { profile, kind, progress = 0 });
                case "editor-session":
                    return (200, new { profile, url = origin + "/overlay-editor#editor=" + NewTicket(s, "editor:" + profile, 60) });
                default: return Fail(404, "Unknown overlay call.");
            }
        }

        static void Alert(Streamer s, JsonObject alert)
        {
            alert["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            s.Alerts.Add(alert);
            if (s.Alerts.Count > 50) s.Alerts.RemoveAt(0);
        }

        // ---- tiktok/* ----

        string PlanProblem(IEnumerable<JsonObject> rules)
        {
            var enabled = rules.Where(r => Bool(r, "enabled") == true).ToList();
            if (enabled.Any(r => !plan.Kinds.Contains(Str(r, "kind")))) return "Your " + plan.Name + " plan allows " + string.Join(" and ", plan.Kinds) + " triggers only. Save it turned off, or upgrade your plan.";
            if (enabled.Any(r => (r["effects"] as JsonArray)?.Count > plan.Effects)) return "Your " + plan.Name + " plan sends one effect per trigger.";
            if (enabled.Count > plan.Triggers) return "Your " + plan.Name + " plan allows " + plan.Triggers + " enabled triggers. Turn one off first.";
            return null;
        }

        object TikTokStatus(Streamer s)
        {
            var enabled = s.Rules.Where(r => Bool(r, "enabled") == true).ToList();
            var unsupported = enabled.Select(r => Str(r, "kind")).Where(k => !plan.Kinds.Contains(k)).ToList();
            int multi = enabled.Count(r => (r["effects"] as JsonArray)?.Count > plan.Effects);
            var tiktok = s.Linked.GetValueOrDefault("tiktok");
            var allowances = new Dictionary<string, object>
            {
                { "tier", plan.Tier }, { "state", "active" }, { "triggerLimit", plan.Triggers }, { "activeTriggers", enabled.Count },
                { "connectionBlocked", PlanProblem(s.Rules) != null }, { "allowedTikTokTriggerKinds", plan.Kinds }, { "effectsPerTrigger", plan.Effects },
                { "multiEffectEnabledTriggers", multi }, { "unsupportedEnabledMappings", unsupported.Count }, { "unsupportedEnabledKinds", unsupported.Distinct().ToArray() },
                { "sparksCustomAmount", plan.CustomSparks }, { "sparksCustomInterval", plan.CustomSparks }, { "sparksFreeAmount", 50 }, { "sparksFreeIntervalMinutes", 120 }
            };
            return new Dictionary<string, object>
            {
                { "configured", true }, { "linked", tiktok != null }, { "running", s.TikTokRunning }, { "connected", s.TikTokRunning },
                { "username", tiktok?.Name ?? "" }, { "displayName", tiktok?.Name ?? "" }, { "avatar", null }, { "state", s.TikTokState },
                { "plan", allowances }, { "rules", new JsonArray(s.Rules.Select(r => r.DeepClone()).ToArray()) }, { "gifts", Gifts }
            };
        }

        static string RuleProblem(JsonObject rule)
        {
            string kind = Str(rule, "kind"), id = Str(rule, "id");
            var effects = rule?["effects"] as JsonArray;
            if (rule == null || string.IsNullOrEmpty(id) || id.Length > 64 || !Kinds.Contains(kind) || string.IsNullOrEmpty(Str(rule, "gameId")) ||
                (Int(rule, "threshold") ?? 0) is < 1 or > 1000000 || Bool(rule, "enabled") == null || (Str(rule, "triggerName") ?? "").Length > 80 ||
                effects == null || effects.Count is < 1 or > 12 || effects.Any(e => string.IsNullOrEmpty(Str(e as JsonObject, "effectId"))) ||
                (Str(rule, "countMode") is string mode && mode != "everyone" && mode != "individual"))
                return "The trigger was not accepted. Check its event, threshold and effects.";
            if (kind == "gift" && !Gifts.Any(g => g.id == Str(rule, "giftId"))) return "Choose a gift from the TikTok catalog.";
            if (kind == "comment" && (Str(rule, "commentText") ?? "").Trim().Length is < 1 or > 200) return "Enter the comment text to match (up to 200 characters).";
            return null;
        }

        static List<string> Ids(JsonObject body)
        {
            return (body["ids"] as JsonArray)?.Select(n => n?.ToString()).Where(n => n != null).ToList();
        }

        (int, object) TikTok(Streamer s, string command, JsonObject body, string origin)
        {
            switch (command)
            {
                case "status": case "catalog": case "refresh": case "gifts": break;
                case "link": return (200, new { url = origin + "/auth/tiktok/start?ticket=" + NewTicket(s, "tiktok", 10) });
                case "start":
                    if (!s.Linked.ContainsKey("tiktok")) return Fail(409, "Log in to TikTok first.");
                    if (PlanProblem(s.Rules) is string blocked) return Fail(403, "LIVE connection blocked: " + blocked);
                    // TikTok LIVE can't be had here: the stand-in counts the linked account's LIVE as
                    // connected at once. No gifts or events come from it.
                    s.TikTokRunning = true; s.TikTokState = "Connected to @" + s.Linked["tiktok"].Name + "'s LIVE.";
                    break;
                case "stop": s.TikTokRunning = false; s.TikTokState = "Disconnected."; break;
                case "unlink":
                    if (s.Provider == "tiktok") return Fail(409, "You sign in with this TikTok account; it stays linked.");
                    s.Linked.Remove("tiktok"); s.TikTokRunning = false; s.TikTokState = "Not connected.";
                    break;
                case "save":
                {
                    var rule = (body["rule"] as JsonObject)?.DeepClone() as JsonObject;
                    if (RuleProblem(rule) is string problem) return Fail(400, problem);
                    rule.Remove("planDisabledReason");
                    int index = s.Rules.FindIndex(r => Str(r, "id") == Str(rule, "id"));
                    var next = s.Rules.ToList();
                    if (index < 0) next.Add(rule); else next[index] = rule;
                    if (Bool(rule, "enabled") == true && PlanProblem(next) is string limit) return Fail(403, limit);
                    s.Rules.Clear(); s.Rules.AddRange(next);
                    break;
                }
                case "disable": case "remove":
                {
                    var rule = s.Rules.FirstOrDefault(r => Str(r, "id") == body["id"]?.ToString());
                    if (rule == null) return Fail(404, "That trigger no longer exists.");
                    if (command == "remove") s.Rules.Remove(rule); else rule["enabled"] = false;
                    break;
                }
                case "setAll": case "removeMany":
                {
                    var ids = Ids(body); bool? enabled = Bool(body, "enabled");
                    if (ids == null || (command == "setAll" && enabled == null)) return Fail(400, "Choose the triggers to change.");
                    if (command == "removeMany") { s.Rules.RemoveAll(r => ids.Contains(Str(r, "id"))); break; }
                    var next = s.Rules.Select(r => ids.Contains(Str(r, "id")) ? (JsonObject)r.DeepClone() : r).ToList();
                    foreach (var r in next.Where(r => ids.Contains(Str(r, "id")))) { r["enabled"] = enabled; r.Remove("planDisabledReason"); }
                    if (enabled == true && PlanProblem(next) is string limit) return Fail(403, limit);
                    s.Rules.Clear(); s.Rules.AddRange(next);
                    break;
                }
                default: return Fail(404, "Unknown TikTok call.");
            }
            return (200, TikTokStatus(s));
        }

        // ---- billing/* (unpaid) ----

        (int, object) Billing(string command, JsonObject body, string origin)
        {
            string tier = Str(body, "tier");
            switch (command)
            {
                case "checkout":
                    if (tier != "pro" && tier != "ultimate") return Fail(400, "Choose Pro or Ultimate for checkout.");
                    return (200, new { url = origin + "/purchases#billing=" + Token() });
                case "portal": return (200, new { url = origin + "/purchases#billing=" + Token() });
                case "refresh": return (200, new { plan = new { tier = plan.Tier, state = "active" } });
                default: return Fail(404, "Unknown billing call.");
            }
        }
    }
}
