using System;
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
}
