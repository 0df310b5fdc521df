/*
 * Drives MainWindow's Sparks page and plan popup through the MainWindowHarness helpers, which
 * reach its private members and controls by name. The first test feeds status dictionaries built
 * by TikTokStatus into ApplyTikTokStatus and checks that the Sparks controls follow the plan's
 * tier, while saves and reads go through the window's own web.Sparks store. The second test runs
 * against a WebServiceStandIn and follows the popup from the status poll through checkout and
 * back. The third calls the billing URL checks directly, with a temporary web-viewer.json. Shared
 * files are restored or deleted in finally blocks so later tests see them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Core;
using ViewerControl.Desktop;
using ViewerControl.Dusklight;
using Xunit;
using static ViewerControl.Tests.MainWindowHarness;

namespace ViewerControl.Tests
{
    /// <summary>
    /// The Sparks page and the plan popup in MainWindow, built on a UI thread of their own. The
    /// tests begin behind the gates: they hand the stand-in connector to the core and grant the
    /// access lease themselves. The plan comes from the service's TikTok status, as in the app.
    /// </summary>
    [Collection("web-viewer.json")]
    public class SparksAndPlanTests
    {
        /// <summary>
        /// Builds a reply shaped like the service's TikTok status: configured, not linked, and with
        /// a plan whose tier is given and whose sparksCustomAmount and sparksCustomInterval flags
        /// both follow custom. The free allowance is fixed at 50 Sparks every 120 minutes, which is
        /// what the locked controls are expected to show on Free.
        /// </summary>
        private static Dictionary<string, object> TikTokStatus(string tier, bool custom)
        {
            return new Dictionary<string, object> { { "configured", true }, { "linked", false }, { "plan", new Dictionary<string, object> {
                { "tier", tier }, { "sparksCustomAmount", custom }, { "sparksCustomInterval", custom }, { "sparksFreeAmount", 50 }, { "sparksFreeIntervalMinutes", 120 } } } };
        }

        /// <summary>
        /// Walks one window through Free, Pro, two syncs and back to Free. Each step starts from
        /// what the step before saved or left on the page, so the steps can't be reordered without
        /// changing the expected numbers.
        /// </summary>
        [Fact]
        public void SparksPerClaimAndRefillsAreSavedWithinThePlan()
        {
            // Sparks preferences are stored in this file under the test's base directory; its
            // contents are captured first so the finally block can put them back, or remove the
            // file if there was none.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "signed-out-sparks.json");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                OnWindow(window =>
                {
                    // The window's own client is used so the test's saves and reads hit the same
                    // store the page reads from.
                    WebViewerClient web = (WebViewerClient)Field(window, "webViewer");
                    // Seeds a custom choice of 100 per claim every 30 minutes, unlike the Free
                    // allowance of 50 and 120, so the Pro step can tell the saved values from the
                    // plan's.
                    web.Sparks.Save(new SparksPreferences { StartingSparks = 100, RefillAmount = 100, IntervalMinutes = 30, RefillEnabled = false, Mode = "add" });
                    // The plan is the one the status reports; the poll stays off so only these apply.
                    Call(window, "StopTikTokStatus");
                    Call(window, "ApplyTikTokStatus", TikTokStatus("free", false));
                    Call(window, "ShowPage", "sparks");
                    Panel page = (Panel)Field(window, "sparksPage");
                    NumericUpDown amount = Named<NumericUpDown>(page, "Sparks per claim");
                    NumericUpDown interval = Named<NumericUpDown>(page, "Refill interval (minutes)");
                    OverlaySwitch refills = Named<OverlaySwitch>(page, "Enable timed refills");
                    RalmevelButton save = Named<RalmevelButton>(page, "Save Sparks settings");
                    // Any SparksLockStrip on the page matches the predicate; the strip shows
                    // whether the plan locks the fields.
                    SparksLockStrip strip = Find<SparksLockStrip>(page, c => true);

                    // Free: the plan's 50 Sparks every 120 minutes, locked.
                    Assert.Equal(new decimal[] { 50, 120 }, new[] { amount.Value, interval.Value });
                    // On Free neither field is enabled, so the plan's values can't be edited.
                    Assert.False(amount.Enabled || interval.Enabled);
                    Assert.True(strip.Visible);

                    // Pro: the saved choice comes back and can be changed with the chips and presets.
                    Call(window, "ApplyTikTokStatus", TikTokStatus("pro", true));
                    // With both custom flags true, the page shows the saved 100 and 30 instead of
                    // the plan's 50 and 120.
                    Assert.Equal(new decimal[] { 100, 30 }, new[] { amount.Value, interval.Value });
                    Assert.True(amount.Enabled && !strip.Visible);
                    // Refills are switched on before the interval chip is used, and the saved
                    // RefillEnabled checked below comes from this switch.
                    refills.Checked = true;
                    Assert.True(interval.Enabled);
                    // The chips are clicked by invoking OnClick by name, as a mouse click would.
                    Call(Named<SparksChip>(page, "Set 150 Sparks per claim"), "OnClick", EventArgs.Empty);
                    Call(Named<SparksChip>(page, "Refill every 45 minutes"), "OnClick", EventArgs.Empty);
                    save.PerformClick();
                    SparksPreferences saved = web.Sparks.Read();
                    // The 150 chip sets both the per-claim amount and the refill amount, so 150 is
                    // expected in StartingSparks and RefillAmount, with 45 from the interval chip.
                    Assert.Equal(new[] { 150, 150, 45 }, new[] { saved.StartingSparks, saved.RefillAmount, saved.IntervalMinutes });
                    Assert.True(saved.RefillEnabled);
                    // The session's state message carries them.
                    object state = Call(web, "Snapshot");
                    // Snapshot's result is read by reflection through its sparks property, so a
                    // rename of that property fails here rather than in the assertions.
                    SparksPreferences sent = (SparksPreferences)state.GetType().GetProperty("sparks").GetValue(state);
                    Assert.Equal(150, sent.StartingSparks);
                    Assert.Equal(45, sent.IntervalMinutes);

                    // Out of range is refused, and the saved settings stay.
                    Assert.Throws<ArgumentException>(() => web.Sparks.Save(new SparksPreferences { StartingSparks = 301, RefillAmount = 301, IntervalMinutes = 45, Mode = "add" }));
                    // Both saves throw ArgumentException: 301 per claim and a 14-minute interval
                    // are out of range, while 150 and 45 pass; the read that follows shows a
                    // refused save leaves the stored 150.
                    Assert.Throws<ArgumentException>(() => web.Sparks.Save(new SparksPreferences { StartingSparks = 150, RefillAmount = 150, IntervalMinutes = 14, Mode = "add" }));
                    Assert.Equal(150, web.Sparks.Read().StartingSparks);

                    // Settings saved on another PC reach the page through the sync; a draft in
                    // progress is kept and warned about instead.
                    Label status = Named<Label>(page, "Sparks settings status");
                    // sparksCloudChanged is the window's sync callback; calling it after writing
                    // the store makes the page react as if settings came from another PC.
                    Action synced = (Action)Field(window, "sparksCloudChanged");
                    web.Sparks.Save(new SparksPreferences { StartingSparks = 200, RefillAmount = 200, IntervalMinutes = 60, RefillEnabled = true, Mode = "add" });
                    synced();
                    // With no unsaved edits, the page takes the synced 200 and 60.
                    Assert.Equal(new decimal[] { 200, 60 }, new[] { amount.Value, interval.Value });
                    // The 250 chip leaves an unsaved draft on the page.
                    Call(Named<SparksChip>(page, "Set 250 Sparks per claim"), "OnClick", EventArgs.Empty);
                    web.Sparks.Save(new SparksPreferences { StartingSparks = 100, RefillAmount = 100, IntervalMinutes = 30, RefillEnabled = true, Mode = "add" });
                    synced();
                    // The second sync wrote 100 and 30 to the store, but the field keeps the draft
                    // 250 and the status label warns instead.
                    Assert.Equal(250, amount.Value);
                    Assert.Contains("another PC", status.Text);

                    // Back on Free the amount and interval lock at the plan's values; a save keeps
                    // the custom choice for a later paid plan.
                    Call(window, "ApplyTikTokStatus", TikTokStatus("free", false));
                    // Free puts the plan's 50 and 120 on screen over the draft.
                    Assert.Equal(new decimal[] { 50, 120 }, new[] { amount.Value, interval.Value });
                    Assert.False(amount.Enabled || interval.Enabled);
                    // The save writes the page's draft, 250 and 60, not the locked 50 and 120,
                    // replacing the 100 and 30 the second sync stored.
                    save.PerformClick();
                    Assert.Equal(250, web.Sparks.Read().StartingSparks);
                    Assert.Equal(60, web.Sparks.Read().IntervalMinutes);
                });
            }
            finally
            {
                // Restores the earlier file if there was one, otherwise removes the one the test
                // wrote.
                if (before != null) File.WriteAllText(file, before); else File.Delete(file);
            }
        }

        /// <summary>
        /// Checks that the popup shows the tier the service reports, whether opened from the
        /// sidebar's Upgrade button or its plan badge, and that a checkout nobody pays for leaves
        /// the tier at Free.
        /// </summary>
        [Fact]
        public void ThePlanPopupShowsTheServicePlanAndCheckoutStaysUnpaid()
        {
            using (var service = new WebServiceStandIn("7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f"))
            {
                OnWindow(window =>
                {
                    // The plan arrives with the service's TikTok status.
                    Call(window, "PollTikTokStatus");
                    // The status arrives asynchronously, so the test waits until the window marks
                    // it available before relying on the plan.
                    WaitFor(() => (bool)Field(window, "currentTikTokStatusAvailable"));
                    Sidebar sidebar = (Sidebar)Field(window, "sidebar");
                    List<string> opened = new List<string>();
                    // The link opener is replaced with a list, so checkout links are recorded
                    // instead of starting a browser.
                    SetField(window, "planLinkOpener", (Action<string>)opened.Add);

                    sidebar.Upgrade.PerformClick();
                    PlanPopup popup = (PlanPopup)Field(window, "planPopup");
                    Assert.NotNull(popup);
                    // planBusy stays true while the popup fetches; the cards are read only once it
                    // clears.
                    WaitFor(() => !(bool)Field(window, "planBusy"));
                    // Cards sit inside the popup's direct child controls, so each child's controls
                    // are flattened to collect them.
                    PlanCard[] cards = popup.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<PlanCard>()).ToArray();
                    Assert.Equal(new[] { "free", "pro", "ultimate" }, cards.Select(c => c.Offer.Tier));
                    // Only the Free card is current, and Manage subscription stays disabled on
                    // Free.
                    Assert.Equal(new[] { true, false, false }, cards.Select(c => c.Current));
                    Assert.Equal("free", popup.CurrentTier);
                    Assert.False(Named<RalmevelButton>(popup, "Manage subscription").Enabled);
                    Call(window, "ClosePlanPopup");
                    // Closing sets planPopup back to null, so the badge click below must create a
                    // new popup for the next assertion to pass.
                    Assert.Null(Field(window, "planPopup"));

                    // The sidebar badge opens it too.
                    sidebar.Refresh();
                    Rectangle badge = sidebar.PlanBadgeBounds;
                    // The click is aimed at the middle of PlanBadgeBounds: a badge at X 10 with
                    // width 40 is clicked at X 30.
                    Call(sidebar, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, badge.X + badge.Width / 2, badge.Y + badge.Height / 2, 0));
                    popup = (PlanPopup)Field(window, "planPopup");
                    Assert.NotNull(popup);
                    cards = popup.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<PlanCard>()).ToArray();

                    // Checkout goes to the service, whose link opens in the browser; nothing is paid,
                    // so on return the plan the service reports is still Free.
                    cards[1].Action.PerformClick();
                    WaitFor(() => !(bool)Field(window, "planBusy"));
                    Assert.Single(opened);
                    // The recorded link is the service's purchases page with a billing fragment,
                    // one of the forms BillingBrowserUrl accepts.
                    Assert.StartsWith(service.Url + "purchases#billing=", opened[0]);
                    // planWaiting holds the tier being bought until PlanReturned reads the plan
                    // again.
                    Assert.Equal("pro", Field(window, "planWaiting"));
                    Call(window, "PlanReturned");
                    WaitFor(() => !(bool)Field(window, "planBusy"));
                    // The service still reports Free after the return, so the popup, the first
                    // card and the sidebar badge all stay on Free.
                    Assert.Equal("free", popup.CurrentTier);
                    Assert.True(cards[0].Current);
                    Assert.Equal("Free", sidebar.PlanBadgeText);
                });
            }
        }

        /// <summary>
        /// ValidStripeBillingUrl is static and needs no setup; BillingBrowserUrl needs a client,
        /// which is built after web-viewer.json is written and is disposed before the file is
        /// deleted.
        /// </summary>
        [Fact]
        public void BillingLinksOpenOnlyOnStripeOrTheServicePurchasesPage()
        {
            // A checkout link passes only for checkout and a billing-portal link only for portal,
            // each returned unchanged.
            Assert.Equal("https://checkout.stripe.com/c/pay/cs_1", WebViewerClient.ValidStripeBillingUrl("https://checkout.stripe.com/c/pay/cs_1", "checkout"));
            Assert.Equal("https://billing.stripe.com/p/session/1", WebViewerClient.ValidStripeBillingUrl("https://billing.stripe.com/p/session/1", "portal"));
            // Each pair is refused: a host of the other kind, plain http, an explicit port, user
            // info before the host, a host that only begins with the Stripe name, and an unknown
            // kind.
            foreach (string[] refused in new[] {
                new[] { "https://billing.stripe.com/p/session/1", "checkout" }, new[] { "https://checkout.stripe.com/c/pay/cs_1", "portal" },
                new[] { "http://checkout.stripe.com/c/pay/cs_1", "checkout" }, new[] { "https://checkout.stripe.com:8443/c/pay/cs_1", "checkout" },
                new[] { "https://pay@checkout.stripe.com/c/pay/cs_1", "checkout" }, new[] { "https://checkout.stripe.com.example/c/pay", "checkout" },
                new[] { "https://checkout.stripe.com/c/pay/cs_1", "refresh" } })
                Assert.Throws<InvalidDataException>(() => WebViewerClient.ValidStripeBillingUrl(refused[0], refused[1]));

            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web-viewer.json");
            // A fresh temporary folder per run keeps the controller's logs and the client's data
            // apart from other runs and is removed recursively at the end.
            string data = Path.Combine(Path.GetTempPath(), "vc-billing-" + Guid.NewGuid().ToString("N"));
            EffectController core = new EffectController(Path.Combine(data, "logs"), false);
            WebViewerClient web = null;
            try
            {
                File.WriteAllText(config, "{\"serviceUrl\":\"http://127.0.0.1:5999/\",\"streamerId\":\"7c1d2e3f4a5b6c7d8e9f0a1b2c3d4e5f\",\"streamerKey\":\"test-key-0123456789abcdefghijklmnopqrstuv\"}");
                web = new WebViewerClient(core, Path.Combine(data, "data"));
                // The billing token is 32 characters; the refusals below drop one character or
                // append a '!'.
                string token = new string('A', 32);
                // Wraps a URL as the service's reply carries it, under the url key.
                Func<string, Dictionary<string, object>> reply = url => new Dictionary<string, object> { { "url", url } };
                Assert.Equal("http://127.0.0.1:5999/purchases#billing=" + token, web.BillingBrowserUrl(reply("http://127.0.0.1:5999/purchases#billing=" + token)));
                // Also refused: another port, the purchase path without the s, and a query string
                // before the fragment.
                foreach (string refused in new[] { "http://127.0.0.1:6000/purchases#billing=" + token, "http://127.0.0.1:5999/purchase#billing=" + token,
                    "http://127.0.0.1:5999/purchases?x=1#billing=" + token, "http://127.0.0.1:5999/purchases#billing=" + token.Substring(1), "http://127.0.0.1:5999/purchases#billing=" + token + "!" })
                    Assert.Throws<InvalidDataException>(() => web.BillingBrowserUrl(reply(refused)));
            }
            finally
            {
                // The client is disposed before the core it was built on; an IOException while
                // deleting the folder is swallowed.
                if (web != null) web.Dispose();
                core.Dispose();
                File.Delete(config);
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }
    }
}
