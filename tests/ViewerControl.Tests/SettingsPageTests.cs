using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using HarmonyLib;
using ViewerControl.Contracts;
using ViewerControl.Desktop;
using ViewerControl.Dusklight;
using Xunit;
using static ViewerControl.Tests.MainWindowHarness;

namespace ViewerControl.Tests
{
    /// <summary>
    /// The browser and the app's relaunch. Mono cannot shell-execute a URL (it finds xdg-open and
    /// then gives up without running it), so while a test listens it takes every Process.Start with
    /// UseShellExecute, and nothing is started; any other start runs as usual.
    /// </summary>
    internal static class ShellStarts
    {
        private static Action<ProcessStartInfo> listener;
        private static readonly List<ProcessStartInfo> taken = new List<ProcessStartInfo>();

        static ShellStarts()
        {
            new Harmony("ViewerControl.Tests.ShellStarts").Patch(typeof(Process).GetMethod("Start", new[] { typeof(ProcessStartInfo) }),
                new HarmonyMethod(typeof(ShellStarts).GetMethod("Take", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private static bool Take(ProcessStartInfo startInfo, ref Process __result)
        {
            Action<ProcessStartInfo> take = listener;
            if (take == null || !startInfo.UseShellExecute) return true;
            take(startInfo);
            __result = null;
            return false;
        }

        /// <summary>The shell starts taken so far.</summary>
        public static ProcessStartInfo[] Taken { get { lock (taken) return taken.ToArray(); } }

        /// <summary>Runs body while the shell starts are taken, and returns them.</summary>
        public static ProcessStartInfo[] During(Action body)
        {
            lock (taken) taken.Clear();
            listener = start => { lock (taken) taken.Add(start); };
            try { body(); }
            finally { listener = null; }
            return Taken;
        }
    }

    /// <summary>
    /// The settings page driven as a user would: its buttons, the message boxes and file dialogs
    /// it opens, and the web service stand-in with its browser page. The windows begin behind the
    /// gates as the harness builds them. Signed in means the official service's account in
    /// web-viewer.json, the only host the app counts; that account's calls then reach the stand-in
    /// through the client's own seams (the account configuration it reads and the profile sync's
    /// transport), while the access check stays pinned to the official service.
    /// </summary>
    [Collection("web-viewer.json")]
    public class SettingsPageTests
    {
        private const string Official = "https://account-service.example/", Game = "twilight_princess_dusklight", Key = "test-key-0123456789abcdefghijklmnopqrstuv";
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>An account of the official service, which nothing here reaches.</summary>
        private static readonly DesktopSignInResult OfficialAccount = new DesktopSignInResult("0123456789abcdef0123456789abcdef", Key, Official, null, false);

        private static Panel SettingsPage(MainWindow window)
        {
            Call(window, "ShowPage", "settings");
            return (Panel)Field(window, "setupPage");
        }

        /// <summary>The streamer's part in the browser: the stand-in's sign-in page, answered with an account name.</summary>
        private static void Browse(string url, string name)
        {
            using (var browser = new WebClient { Proxy = null })
            {
                Assert.Contains("<form method=\"post\">", browser.DownloadString(url));
                string ticket = url.Substring(url.IndexOf("?ticket=", StringComparison.Ordinal) + 8);
                browser.UploadValues(url, new NameValueCollection { { "ticket", ticket }, { "name", name }, { "action", "continue" } });
            }
        }

        /// <summary>A streamer signs in at the stand-in with Twitch, as the app's sign-in asks it to.</summary>
        private static DesktopSignInResult SignInAtStandIn(string name)
        {
            DesktopSignInPending pending = DesktopSignIn.Start("twitch", false, Base, CancellationToken.None);
            Browse(pending.BrowserUrl, name);
            return DesktopSignIn.Poll(pending, CancellationToken.None);
        }

        /// <summary>
        /// A streamer links Twitch, at the stand-in, to the profile of the id given, as the app's
        /// link sign-in asks it to (the stand-in binds a new id to the key it first comes with).
        /// </summary>
        private static DesktopSignInResult LinkAtStandIn(WebServiceStandIn service, string streamerId, string name)
        {
            using (var client = new WebClient { Proxy = null })
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + Key;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var started = Json.Deserialize<Dictionary<string, object>>(client.UploadString(service.Url + "api/v1/desktop-signin/start",
                    Json.Serialize(new Dictionary<string, object> { { "provider", "twitch" }, { "link", true }, { "streamerId", streamerId } })));
                Browse((string)started["url"], name);
            }
            return new DesktopSignInResult(streamerId, Key, Official, null, false);
        }

        /// <summary>This PC signed in to the official service with that account.</summary>
        private static void SaveOfficialAccount(DesktopSignInResult account)
        {
            File.WriteAllText(Path.Combine(Base, "web-viewer.json"), Json.Serialize(new Dictionary<string, string> {
                { "serviceUrl", Official }, { "streamerId", account.StreamerId }, { "streamerKey", account.StreamerKey } }));
        }

        /// <summary>
        /// The signed-in window's account calls and profile sync reach the stand-in; starts the sync
        /// (as the app does past the update check) and waits until the account is verified and its
        /// settings synced.
        /// </summary>
        private static WebViewerClient Connect(MainWindow window, WebServiceStandIn service, DesktopSignInResult account)
        {
            var web = (WebViewerClient)Field(window, "webViewer");
            var config = new Dictionary<string, string> { { "serviceUrl", service.Url }, { "streamerId", account.StreamerId }, { "streamerKey", account.StreamerKey } };
            SetField(web, "streamerAccountConfig", (Func<Dictionary<string, string>>)(() => new Dictionary<string, string>(config)));
            MethodInfo owner = typeof(WebViewerClient).GetMethod("OwnerCommand", Members);
            SetField(web.ProfileSync, "request", (Func<string, Dictionary<string, object>, Dictionary<string, object>>)((command, data) => {
                try { return (Dictionary<string, object>)owner.Invoke(web, new object[] { "profile-settings", command, data, 15000, config }); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }));
            web.ProfileSync.Start();
            WaitFor(() => {
                if (!web.StreamerAccount.Verified) web.RefreshStreamerAccount(true);
                return web.StreamerAccount.Verified && web.ProfileSync.Ready && !web.ProfileSync.HasPendingChanges;
            });
            return web;
        }

        [Fact]
        public void StartMinimizedIsSavedAndReadBackAtStart()
        {
            string preferences = Path.Combine(Base, "data", "desktop-preferences.json");
            try
            {
                OnWindow(window => {
                    CheckBox minimized = Titled<CheckBox>(SettingsPage(window), "Start Viewer Link minimized");
                    Assert.False(minimized.Checked);
                    minimized.Checked = true;
                });
                Assert.True(SettingsBackupDocument.ReadPreferences(File.ReadAllText(preferences))["startMinimized"]);
                SaveOfficialAccount(OfficialAccount);
                FormWindowState started = FormWindowState.Normal;
                OnWindow(window => {
                    Assert.Equal(FormWindowState.Minimized, started);
                    CheckBox minimized = Titled<CheckBox>(SettingsPage(window), "Start Viewer Link minimized");
                    Assert.True(minimized.Checked);
                    minimized.Checked = false;
                }, keepData: true, beforeShow: window => window.Shown += delegate { started = window.WindowState; });
                Assert.False(SettingsBackupDocument.ReadPreferences(File.ReadAllText(preferences))["startMinimized"]);
            }
            finally { File.Delete(Path.Combine(Base, "web-viewer.json")); }
        }

        [Fact]
        public void SignInOpensTheBrowserAndRestartsWithTheSavedAccount()
        {
            using (var service = new WebServiceStandIn("7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f"))
            {
                ProcessStartInfo[] started = ShellStarts.During(() => OnWindow(window => {
                    Panel page = SettingsPage(window);
                    Label notice = Named<Label>(page, "Desktop sign-in status");
                    Named<RalmevelButton>(page, "Sign in to Viewer Link with Twitch").PerformClick();
                    WaitFor(() => notice.Text.StartsWith("Finish sign-in in your browser"));
                    ProcessStartInfo browser = ShellStarts.Taken.Single();
                    Assert.StartsWith(service.Url + "auth/desktop/start?ticket=", browser.FileName);
                    Browse(browser.FileName, "dusk_tester");
                    // The app sees the sign-in finish on its next poll, saves it and restarts.
                    WaitFor(() => window.IsDisposed);
                }));
                var saved = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(service.Config));
                Assert.Equal(new[] { "serviceUrl", "streamerId", "streamerKey", "profileEnrolled" }, saved.Keys);
                Assert.Equal(service.Url, saved["serviceUrl"]);
                Assert.Matches("^[a-f0-9]{32}$", saved["streamerId"]);
                Assert.Equal(2, started.Length);
                Assert.Equal(Application.ExecutablePath, started[1].FileName);
                Assert.Equal(Base, started[1].WorkingDirectory);
                // The stand-in is not the official service, so the restarted app is signed out.
                Assert.False(StreamerIdentity.HasCredentials(Base));
            }
        }

        [Fact]
        public void SignOutClearsTheAccountAndRestarts()
        {
            string config = Path.Combine(Base, "web-viewer.json");
            try
            {
                SaveOfficialAccount(OfficialAccount);
                ProcessStartInfo[] started = ShellStarts.During(() => OnWindow(window => {
                    RalmevelButton signOut = Named<RalmevelButton>(SettingsPage(window), "Sign out of this PC");
                    // No keeps the account; Yes signs this PC out and restarts.
                    Answering(signOut.PerformClick, Press("No"));
                    Assert.True(StreamerIdentity.HasCredentials(Base));
                    Answering(signOut.PerformClick, Press("Yes"));
                    Assert.True(window.IsDisposed);
                }));
                Assert.Equal(new Dictionary<string, string> { { "serviceUrl", Official }, { "profileEnrolled", "true" } },
                    Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(config)));
                Assert.False(StreamerIdentity.HasCredentials(Base));
                Assert.Equal(Application.ExecutablePath, started.Single().FileName);
            }
            finally { File.Delete(config); }
        }

        [Fact]
        public void CheckConnectionReportsTheServiceAndCopiesTheReport()
        {
            using (var service = new WebServiceStandIn("7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f"))
            {
                DesktopSignInResult account = SignInAtStandIn("dusk_tester");
                SaveOfficialAccount(account);
                OnWindow(window => {
                    WebViewerClient web = Connect(window, service, account);
                    Panel page = SettingsPage(window);
                    Label checks = Named<Label>(page, "Connection checks");
                    WaitFor(() => checks.Text.StartsWith("Account:"));
                    Titled<RalmevelButton>(page, "Check connection").PerformClick();
                    Assert.Equal("Checking your connection to Viewer Link...", checks.Text);
                    WaitFor(() => checks.Text.StartsWith("Account:"));
                    string[] lines = checks.Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    Assert.Equal(new[] { "Account: dusk_tester (twitch)",
                        // Access is asked only of the official service, whatever the account's calls reach.
                        "Account service: Account access must be verified by the official Viewer Link service. Restore the official service address in your account configuration.",
                        "Settings sync: " + web.ProfileSync.Status, "Viewer session: not running", "Game: Twilight Princess, not connected" }, lines.Take(5));
                    Assert.StartsWith("Updates: ", lines[5]);
                    Titled<RalmevelButton>(page, "Copy support report").PerformClick();
                    Assert.Equal("Viewer Link 2.17.86\r\n" + checks.Text, Clipboard.GetText());
                });
            }
        }

        [Fact]
        public void TheOwnerDashboardIsOfferedToTheOwnerAccountOnly()
        {
            const string ownerId = "5d6e7f8a9b0c1d2e3f4a5b6c7d8e9f0a";
            using (var service = new WebServiceStandIn(ownerId, "--owner " + ownerId))
            {
                DesktopSignInResult other = SignInAtStandIn("dusk_guest"), owner = LinkAtStandIn(service, ownerId, "dusk_owner");
                SaveOfficialAccount(owner);
                OnWindow(window => {
                    Connect(window, service, owner);
                    RalmevelButton open = Named<RalmevelButton>(SettingsPage(window), "Open owner dashboard");
                    WaitFor(() => open.Visible);
                    ProcessStartInfo[] opened = ShellStarts.During(open.PerformClick);
                    Assert.Equal(service.Url + "admin", opened.Single().FileName);
                });
                SaveOfficialAccount(other);
                OnWindow(window => {
                    Connect(window, service, other);
                    Panel page = SettingsPage(window);
                    // The page's account calls have had their answers: the owner's was asked first.
                    WaitFor(() => Named<CheckBox>(page, "Show my stream in Live Streamers").Enabled);
                    Stopwatch settled = Stopwatch.StartNew();
                    WaitFor(() => settled.ElapsedMilliseconds > 1000);
                    Assert.False(Named<RalmevelButton>(page, "Open owner dashboard").Visible);
                });
            }
        }

        [Fact]
        public void DirectoryListingPreferenceIsSavedAndReadBack()
        {
            using (var service = new WebServiceStandIn("7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f"))
            {
                DesktopSignInResult account = SignInAtStandIn("dusk_tester");
                SaveOfficialAccount(account);
                OnWindow(window => {
                    Connect(window, service, account);
                    Panel page = SettingsPage(window);
                    CheckBox listed = Named<CheckBox>(page, "Show my stream in Live Streamers");
                    Label status = Named<Label>(page, "Live Streamers status");
                    // Opening the page reads the saved preference; only then can it change.
                    WaitFor(() => listed.Enabled);
                    Assert.False(listed.Checked);
                    Assert.StartsWith("Not listed.", status.Text);
                    listed.Checked = true;
                    Named<RalmevelButton>(page, "Save listing preference").PerformClick();
                    Assert.False(listed.Enabled);
                    WaitFor(() => listed.Enabled);
                    Assert.StartsWith("Saved. Opted in; waiting to appear.", status.Text);
                    // A new page reads it back from the service.
                    Call(window, "DiscardSetupPage");
                    page = SettingsPage(window);
                    listed = Named<CheckBox>(page, "Show my stream in Live Streamers");
                    WaitFor(() => listed.Enabled);
                    Assert.True(listed.Checked);
                    Assert.StartsWith("Opted in; waiting to appear.", Named<Label>(page, "Live Streamers status").Text);
                    ProcessStartInfo[] opened = ShellStarts.During(Named<RalmevelButton>(page, "Open Live Streamers").PerformClick);
                    Assert.Equal(service.Url + "live", opened.Single().FileName);
                });
            }
        }

        [Fact]
        public void SettingsBackupIsExportedAndReadBackAndAForeignFileIsRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vc-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string backup = Path.Combine(folder, "backup.json"), foreign = Path.Combine(folder, "profile.json");
            File.WriteAllText(foreign, "{\"Schema\":1,\"GameId\":\"" + Game + "\",\"Effects\":{}}");
            var effect = new EffectDefinition { EffectId = "tp_rupee_rain", CooldownMs = 1000, ParameterSchema = new Dictionary<string, object> { { "type", "object" } } };
            Func<int, EffectPreferences> price = value => new EffectPreferences { Price = value, CooldownMs = 5000, Enabled = true, Parameters = new Dictionary<string, object>() };
            try
            {
                using (var service = new WebServiceStandIn("7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f"))
                {
                    DesktopSignInResult account = SignInAtStandIn("dusk_tester");
                    SaveOfficialAccount(account);
                    OnWindow(window => {
                        WebViewerClient web = Connect(window, service, account);
                        web.Settings.Save(Game, effect, price(25));
                        WaitFor(() => web.ProfileSync.Ready && !web.ProfileSync.HasPendingChanges);
                        Panel page = SettingsPage(window);
                        CheckBox minimized = Titled<CheckBox>(page, "Start Viewer Link minimized");
                        minimized.Checked = true;
                        FileDialogs.Choose(backup);
                        Answering(Titled<RalmevelButton>(page, "Export settings backup").PerformClick);
                        Assert.Equal("Settings backup saved as backup.json. It holds effect, Sparks and app preferences only.", Field(window, "setupReport"));
                        SettingsBackupDocument exported = SettingsBackupDocument.ReadFile(backup);
                        Assert.Equal(25, exported.Effects[Game + "/tp_rupee_rain"].Price);
                        Assert.Equal(50, exported.Sparks.StartingSparks);
                        Assert.True(exported.Desktop["startMinimized"]);

                        // Later changes are undone by restoring the backup.
                        minimized.Checked = false;
                        web.Settings.Save(Game, effect, price(40));
                        WaitFor(() => web.ProfileSync.Ready && !web.ProfileSync.HasPendingChanges);
                        FileDialogs.Choose(backup);
                        Answering(Titled<RalmevelButton>(page, "Restore settings backup").PerformClick, Press("Yes"));
                        Assert.Equal(25, web.Settings.ExportSnapshot()[Game + "/tp_rupee_rain"].Price);
                        page = (Panel)Field(window, "setupPage");
                        Assert.True(Titled<CheckBox>(page, "Start Viewer Link minimized").Checked);
                        // The restored settings sync; the reopened page's connection check leaves the result shown.
                        WaitFor(() => web.ProfileSync.Ready && !web.ProfileSync.HasPendingChanges);
                        Assert.StartsWith("Settings restored.", Named<Label>(page, "Connection checks").Text);

                        // A file of another kind is refused.
                        FileDialogs.Choose(foreign);
                        Answering(Titled<RalmevelButton>(page, "Restore settings backup").PerformClick);
                        Assert.Equal("This file is not a Viewer Link settings backup.", Field(window, "setupReport"));

                        // A damaged preferences file on this PC stops an export, and the message names that file.
                        File.WriteAllText(Path.Combine(Base, "data", "desktop-preferences.json"), "{\"startMinimized\":\"yes\"}");
                        Titled<RalmevelButton>(page, "Export settings backup").PerformClick();
                        Assert.StartsWith("The app preferences saved on this PC are not valid.", (string)Field(window, "setupReport"));
                    });
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void RestoreNeedsASyncedAccountNoSessionAndThePlan()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vc-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string backup = Path.Combine(folder, "backup.json");
            File.WriteAllText(backup, Json.Serialize(new { schema = 1, files = new Dictionary<string, object> { { "sparks-settings.json",
                new SparksPreferences { StartingSparks = 100, RefillAmount = 100, IntervalMinutes = 120, RefillEnabled = true, Mode = "add" } } } }));
            try
            {
                using (var service = new WebServiceStandIn("7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f"))
                {
                    DesktopSignInResult account = SignInAtStandIn("dusk_tester");
                    SaveOfficialAccount(account);
                    OnWindow(window => {
                        // Signed in, but the account is not verified and synced yet.
                        RalmevelButton restore = Titled<RalmevelButton>(SettingsPage(window), "Restore settings backup");
                        Answering(restore.PerformClick);
                        Assert.Equal("Sign in and wait for your account settings to sync before restoring a backup.", Field(window, "setupReport"));

                        // Verified and synced, with the plan from the service's status.
                        WebViewerClient web = Connect(window, service, account);
                        Call(window, "PollTikTokStatus");
                        WaitFor(() => (bool)Field(window, "currentTikTokStatusAvailable"));
                        // Not while a session runs: the streamer picked the game and started it (the
                        // game is still starting up).
                        Call(window, "ShowPage", "dashboard");
                        SetField(window, "selectedGameId", Game);
                        ((RalmevelButton)Field(window, "webStart")).PerformClick();
                        restore = Titled<RalmevelButton>(SettingsPage(window), "Restore settings backup");
                        Answering(restore.PerformClick);
                        Assert.Equal("Stop your session before restoring settings. Your current settings have not changed.", Field(window, "setupReport"));
                        Call(window, "StopSessionWithMessage", "Stopped for the restore.");
                        WaitFor(() => !(bool)Field(window, "sessionRequested") && !web.IsRunning);
                        // The Free plan keeps Sparks at 50 per claim.
                        FileDialogs.Choose(backup);
                        Answering(restore.PerformClick);
                        Assert.StartsWith("This backup sets 100 Sparks per claim. Choosing the amount needs Pro or Ultimate.", (string)Field(window, "setupReport"));
                        Assert.Equal(50, web.Sparks.Read().StartingSparks);
                    }, new DusklightConnector { StepMs = 60000 });
                }
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
