using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ViewerControl.Desktop
{
    /// <summary>
    /// State kept between starting a browser sign-in and polling for its result.
    /// </summary>
    public sealed class DesktopSignInPending
    {
        internal readonly string RequestId;
        internal readonly string PollToken;
        /// <summary>
        /// The identity the finished sign-in is expected to match.
        /// </summary>
        internal readonly string ExpectedIdentity;
        public readonly string BrowserUrl;
        public readonly DateTime ExpiresUtc;

        internal DesktopSignInPending(string request, string token, string browser, DateTime expires, string identity)
        {
            RequestId = request;
            PollToken = token;
            BrowserUrl = browser;
            ExpiresUtc = expires;
            ExpectedIdentity = identity;
        }
    }

    /// <summary>
    /// Outcome of a completed sign-in. StreamerId is the id that ProfileSettingsSync requires to be
    /// 32 lowercase hex characters.
    /// </summary>
    public sealed class DesktopSignInResult
    {
        public readonly string StreamerId;
        public readonly string StreamerKey;
        public readonly string ServiceUrl;
        public readonly string ViewerUrl;
        public readonly bool Linked;

        internal DesktopSignInResult(string identity, string key, string service, string viewer, bool linked)
        {
            StreamerId = identity;
            StreamerKey = key;
            ServiceUrl = service;
            ViewerUrl = viewer;
            Linked = linked;
        }
    }
    /// <summary>
    /// Browser sign-in for the desktop app. Start asks the account service for a sign-in request
    /// and the page to open, Poll asks whether the browser part has finished, Save writes the
    /// account to web-viewer.json and ClearSavedAccount signs this PC out.
    /// </summary>
    public static class DesktopSignIn
    {
        const string OfficialService = "https://account-service.example/";
        const string IdentityPattern = @"\A[a-f0-9]{32}\z", KeyPattern = @"\A[A-Za-z0-9_-]{32,256}\z";

        public static DesktopSignInPending Start(string provider, bool link, string baseDirectory, CancellationToken token)
        {
            if (provider != "twitch" && provider != "youtube" && provider != "tiktok")
                throw new ArgumentException("Choose Twitch, YouTube or TikTok.");
            // The service is the one web-viewer.json names; without one it is the official service.
            var config = ReadConfig(baseDirectory) ?? new Dictionary<string, string>();
            string serviceUrl;
            Uri service = Service(config.TryGetValue("serviceUrl", out serviceUrl) ? serviceUrl : OfficialService);
            var body = new Dictionary<string, object> { { "provider", provider }, { "link", link }, { "clientVersion", "2.17.86" } };
            string identity = null, bearer = null;
            if (link)
            {
                // A link adds a platform to the signed-in profile, so it needs the saved credentials,
                // which only count for the official service.
                if (!StreamerIdentity.HasCredentials(baseDirectory))
                    throw new InvalidOperationException("Sign in to Viewer Link before linking another account.");
                identity = config["streamerId"];
                bearer = config["streamerKey"];
                body["streamerId"] = identity;
            }
            var reply = Post(service, "start", body, bearer, token);
            string request = Text(reply, "requestId", @"\A[A-Za-z0-9_-]{16,128}\z");
            string poll = Text(reply, "pollToken", KeyPattern);
            object expires, url;
            Uri browser;
            // The page must be the service's own sign-in page with a ticket and nothing else, so the
            // browser is never sent elsewhere.
            if (request == null || poll == null || !reply.TryGetValue("expiresIn", out expires) || !(expires is int) ||
                (int)expires < 60 || (int)expires > 1800 || !reply.TryGetValue("url", out url) ||
                !Uri.TryCreate(url as string, UriKind.Absolute, out browser) ||
                browser.GetLeftPart(UriPartial.Authority) != service.GetLeftPart(UriPartial.Authority) ||
                browser.AbsolutePath != "/auth/desktop/start" || !string.IsNullOrEmpty(browser.UserInfo) ||
                !string.IsNullOrEmpty(browser.Fragment) || !Regex.IsMatch(browser.Query, "\\A\\?ticket=[A-Za-z0-9_-]{32,200}\\z"))
                throw new InvalidDataException("The account service returned an invalid sign-in page.");
            return new DesktopSignInPending(request, poll, browser.AbsoluteUri, DateTime.UtcNow.AddSeconds((int)expires), identity);
        }

        /// <summary>
        /// Returns null while the browser part is not finished.
        /// </summary>
        public static DesktopSignInResult Poll(DesktopSignInPending pending, CancellationToken token)
        {
            if (pending == null) throw new ArgumentNullException("pending");
            if (DateTime.UtcNow > pending.ExpiresUtc)
                throw new InvalidOperationException("Sign-in expired. Start sign-in again.");
            // Start checked that the browser page is on the service, so its origin is the service.
            Uri service = new Uri(new Uri(pending.BrowserUrl).GetLeftPart(UriPartial.Authority) + "/");
            var reply = Post(service, "poll", new Dictionary<string, object> { { "requestId", pending.RequestId } }, pending.PollToken, token);
            object status, linked;
            reply.TryGetValue("status", out status);
            if (Equals(status, "pending")) return null;
            // A link must come back for the same profile; a sign-in must not claim to be a link.
            bool link = pending.ExpectedIdentity != null;
            string identity = Text(reply, "streamerId", IdentityPattern), key = Text(reply, "streamerKey", KeyPattern);
            if (!Equals(status, "complete") || identity == null || key == null ||
                !reply.TryGetValue("linked", out linked) || !Equals(linked, link) ||
                (link && identity != pending.ExpectedIdentity) ||
                Text(reply, "viewerUrl", null) != service.AbsoluteUri + "streamer/" + identity)
                throw new InvalidDataException("The sign-in service returned an invalid answer.");
            return new DesktopSignInResult(identity, key, service.AbsoluteUri, service.AbsoluteUri + "streamer/" + identity, link);
        }

        public static void Save(string baseDirectory, DesktopSignInResult result)
        {
            if (result == null || !Regex.IsMatch(result.StreamerId ?? "", IdentityPattern) ||
                !Regex.IsMatch(result.StreamerKey ?? "", KeyPattern))
                throw new InvalidDataException("The sign-in result is not a valid account.");
            var config = new Dictionary<string, string> {
                { "serviceUrl", Service(result.ServiceUrl).AbsoluteUri },
                { "streamerId", result.StreamerId },
                { "streamerKey", result.StreamerKey } };
            if (Enrolled(ReadConfig(baseDirectory))) config["profileEnrolled"] = "true";
            Write(baseDirectory, config);
        }

        /// <summary>
        /// Removes the account's identity, key and name; the service address stays for the next
        /// sign-in.
        /// </summary>
        public static void ClearSavedAccount(string baseDirectory)
        {
            var previous = ReadConfig(baseDirectory);
            string service;
            if (previous == null || !previous.TryGetValue("serviceUrl", out service))
            {
                File.Delete(Path.Combine(baseDirectory, "web-viewer.json"));
                return;
            }
            var config = new Dictionary<string, string> { { "serviceUrl", service } };
            if (Enrolled(previous)) config["profileEnrolled"] = "true";
            Write(baseDirectory, config);
        }

        /// <summary>
        /// Settings kept from before profiles are migrated only into the first profile enrolled on
        /// this PC (ProfileSettingsSync's migrateLegacy), so later profiles carry the marker.
        /// </summary>
        static bool Enrolled(Dictionary<string, string> previous)
        {
            return previous != null && (previous.ContainsKey("profileEnrolled") || previous.ContainsKey("streamerId"));
        }

        /// <summary>
        /// Reads web-viewer.json as StreamerIdentity does; a missing, oversized or malformed file
        /// gives null.
        /// </summary>
        static Dictionary<string, string> ReadConfig(string baseDirectory)
        {
            try
            {
                string path = Path.Combine(baseDirectory, "web-viewer.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 16384) return null;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            }
            catch { return null; }
        }

        static void Write(string baseDirectory, Dictionary<string, string> config)
        {
            string path = Path.Combine(baseDirectory, "web-viewer.json"), temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(config));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        static Uri Service(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) || uri.AbsolutePath != "/" ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidOperationException("Sign-in requires a valid HTTPS service outside localhost.");
            return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        }

        static string Text(Dictionary<string, object> reply, string name, string pattern)
        {
            object value;
            string text = reply.TryGetValue(name, out value) ? value as string : null;
            return text != null && (pattern == null || Regex.IsMatch(text, pattern)) ? text : null;
        }

        static Dictionary<string, object> Post(Uri service, string command, Dictionary<string, object> body, string bearer, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Uri uri = new Uri(service, "api/v1/desktop-signin/" + command);
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are refused so a key or poll token is never sent to another address.
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            if (uri.IsLoopback) request.Proxy = null;
            if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            request.ContentLength = payload.Length;
            // Cancelling the sign-in aborts a request in flight instead of waiting for its timeout.
            using (token.Register(request.Abort))
                try
                {
                    using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
                            throw new InvalidOperationException("The account service returned an unexpected redirect or response.");
                        return WebViewerClient.ReadBoundedJson(response);
                    }
                }
                catch (WebException exception)
                {
                    token.ThrowIfCancellationRequested();
                    // The service's own "error" text is shown; other failures keep the generic message.
                    if (exception.Response != null)
                        using (var response = exception.Response)
                        {
                            var error = WebViewerClient.ReadBoundedJson(response);
                            if (error.ContainsKey("error")) throw new InvalidOperationException(Convert.ToString(error["error"]));
                        }
                    throw;
                }
        }
    }
}
