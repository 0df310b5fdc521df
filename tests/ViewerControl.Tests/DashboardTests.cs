using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using ViewerControl.Desktop;
using Xunit;
using static ViewerControl.Tests.MainWindowHarness;

namespace ViewerControl.Tests
{
    /// <summary>
    /// The dashboard's session card, effect test and live activity, with the game's stand-in and
    /// the web service's stand-in. The game is offered as discovery offers it once the signed
    /// release admits it, and the access lease is granted by the harness.
    /// </summary>
    [Collection("web-viewer.json")]
    public class DashboardTests
    {
        private const string StreamerId = "6a0b1c2d3e4f5a6b7c8d9e0f1a2b3c4d";

        /// <summary>Selects the game and presses Start session; returns once viewers are live.</summary>
        private static WebViewerClient GoLive(MainWindow window)
        {
            // GoLive returns the client so that a caller can check its Paused flag later; the wait
            // on "ONLINE" stops a test from acting before the session is up.
            SelectGame(window);
            ((RalmevelButton)Field(window, "webStart")).PerformClick();
            WebViewerClient web = (WebViewerClient)Field(window, "webViewer");
            WaitFor(() => web.Status == "ONLINE");
            return web;
        }

        /// <summary>Chooses an effect in the test card's picker list and presses Test locally.</summary>
        private static void TestLocally(MainWindow window, string effectId, int amount = 0)
        {
            // First throws if the picker has no entry with this effect id, so a wrong id fails the
            // test here rather than sending the wrong effect.
            ListBox picker = (ListBox)Field(window, "effectSelector");
            picker.SelectedItem = picker.Items.Cast<EffectEntry>().First(x => x.Definition.EffectId == effectId);
            // An amount of 0, the default, leaves localAmount as it is, so only values above 0 are
            // applied.
            if (amount > 0) ((NumericUpDown)Field(window, "localAmount")).Value = amount;
            RalmevelButton send = (RalmevelButton)Field(window, "sendEffect");
            // Waits until the button is enabled so the click is not made while it is still
            // disabled after the selection changed.
            WaitFor(() => send.Enabled);
            send.PerformClick();
        }

        /// <summary>
        /// FirstOrDefault gives null until the row for the effect appears, so every wait checks for
        /// null before it reads a sub-item.
        /// </summary>
        private static ListViewItem Row(MainWindow window, string effectId)
        {
            return ((Dictionary<string, ListViewItem>)Field(window, "redemptionRows")).Values.FirstOrDefault(x => x.SubItems[2].Text == effectId);
        }

        [Fact]
        public void TestingAnEffectLocallyReachesTheGameAndTheLiveActivityShowsItsFinalState()
        {
            using (WebServiceStandIn service = new WebServiceStandIn(StreamerId))
                OnWindow(window =>
                {
                    GoLive(window);
                    TrackLabel safety = (TrackLabel)Field(window, "safetyStatus");
                    WaitFor(() => safety.Text == "Game connected");
                    Assert.Equal(RalmevelUi.Green, ((ConnectionGlow)Field(window, "connectionGlow")).Tone);
                    TestLocally(window, "tp_spawn_keese", 3);
                    WaitFor(() => Row(window, "tp_spawn_keese") != null && Row(window, "tp_spawn_keese").SubItems[5].Text == "COMPLETED");
                    ListViewItem row = Row(window, "tp_spawn_keese");
                    // The requester, source and "0 / 0" columns of a local test row.
                    Assert.Equal(new[] { "Streamer (local test)", "Local test", "0 / 0" }, new[] { row.SubItems[1].Text, row.SubItems[4].Text, row.SubItems[6].Text });
                    // The row's Tag carries the effect's presentation, whose Quantity is the 3
                    // passed to TestLocally.
                    Assert.Equal(3, ((DashboardRows.EffectPresentation)row.Tag).Quantity);
                    // The game ran it with the amount chosen, and the card shows the final state.
                    Assert.Contains("\"spawned\": 3", ((TextBox)Field(window, "response")).Text);
                    Assert.StartsWith("COMPLETED", ((Label)Field(window, "requestState")).Text);
                    DashboardRows rows = (DashboardRows)Field(window, "dashboardRows");
                    // The rows' AccessibleDescription joins each row's fields with " · ", so these
                    // checks read the local row through that summary.
                    Assert.Contains("Streamer (local test) · ", rows.AccessibleDescription);
                    Assert.Contains(" · Local test · COMPLETED", rows.AccessibleDescription);
                    Assert.Equal("Test sent", Field(window, "ralmevelFlashTitle"));

                    // A viewer's request from the viewer page is a web row, the one the "Viewer page" chip keeps.
                    using (WebClient viewer = new WebClient { Proxy = null })
                        viewer.UploadValues(service.Url + "streamer/" + StreamerId + "/redeem", new NameValueCollection { { "viewer", "Zant" }, { "effect", "tp_spawn_keese" }, { "amount", "1" } });
                    // SingleOrDefault makes the test fail if more than one row names the viewer
                    // Zant.
                    Func<ListViewItem> viewerRow = () => ((Dictionary<string, ListViewItem>)Field(window, "redemptionRows")).Values.SingleOrDefault(x => x.SubItems[1].Text == "Zant");
                    WaitFor(() => viewerRow() != null && viewerRow().SubItems[5].Text == "COMPLETED");
                    Assert.Equal("Web", viewerRow().SubItems[4].Text);
                    ((ChipBar)Field(window, "activitySources")).SelectedIndex = 2;
                    Assert.StartsWith("Zant · ", rows.AccessibleDescription);
                    Assert.DoesNotContain("Local test", rows.AccessibleDescription);

                    ((RalmevelButton)Field(window, "webStop")).PerformClick();
                    WaitFor(() => safety.Text == "Connection off");
                });
        }

        [Fact]
        public void PauseAndResumeViewerEffects()
        {
            using (WebServiceStandIn service = new WebServiceStandIn(StreamerId))
                OnWindow(window =>
                {
                    WebViewerClient web = GoLive(window);
                    RalmevelButton pause = (RalmevelButton)Field(window, "pauseButton");
                    Pill pill = (Pill)Field(window, "sessionPill");
                    // Each call downloads the page afresh as the viewer Midna, so a WaitFor sees
                    // the service's latest state.
                    Func<string> viewerPage = () => { using (WebClient client = new WebClient { Proxy = null }) return client.DownloadString(service.Url + "streamer/" + StreamerId + "?viewer=Midna"); };
                    Assert.True(pause.Enabled);

                    pause.PerformClick();
                    // Both pause flags are checked straight after the click with no wait, so
                    // pausing sets them before PerformClick returns.
                    Assert.True(web.Paused && ((ViewerControl.Core.EffectController)Field(window, "core")).ViewerEffectsPaused);
                    Assert.Equal("Resume viewer effects", pause.Text);
                    Assert.Equal("Paused", pill.Value);
                    // The service hears it with the session state and tells viewers.
                    WaitFor(() => viewerPage().Contains("paused viewer effects"));

                    pause.PerformClick();
                    Assert.False(web.Paused);
                    Assert.Equal("Pause viewer effects", pause.Text);
                    Assert.Equal("Live", pill.Value);
                    WaitFor(() => !viewerPage().Contains("paused viewer effects"));
                });
        }

        [Fact]
        public void EndAllTimedEffectsCancelsTheRunningTimer()
        {
            using (new WebServiceStandIn(StreamerId))
                OnWindow(window =>
                {
                    GoLive(window);
                    RalmevelButton endAll = (RalmevelButton)Field(window, "endAllTimed");
                    ListBox timers = (ListBox)Field(window, "liveTimerList");
                    // End all timed effects is already enabled before any timed effect runs.
                    Assert.True(endAll.Enabled);
                    TestLocally(window, "tp_iron_boots");
                    // The wait needs exactly one timer line, ending with the dot and two spaces
                    // before ACTIVE.
                    WaitFor(() => timers.Items.Count == 1 && timers.Items[0].ToString().EndsWith("·  ACTIVE"));
                    Assert.StartsWith("Iron Boots  —  ", timers.Items[0].ToString());
                    Assert.Equal("1 running", ((Pill)Field(window, "activeChip")).Value);

                    endAll.PerformClick();
                    WaitFor(() => Row(window, "tp_iron_boots").SubItems[5].Text == "CANCELLED");
                    // After the cancel the list holds only its placeholder line.
                    Assert.Equal("No active timed effects", timers.Items.Cast<object>().Single().ToString());
                    Assert.Equal("None", ((Pill)Field(window, "activeChip")).Value);
                    // The cancel request itself gets no row.
                    Assert.Single((Dictionary<string, ListViewItem>)Field(window, "redemptionRows"));
                });
        }

        [Fact]
        public void AWaitingRequestReadsQueuedAndAnEndingOneRunning()
        {
            string label; System.Drawing.Color ink, fill;
            // Only the label is checked; the ink and fill colours are left untested.
            DashboardRows.StatusStyle("PENDING", out label, out ink, out fill);
            Assert.Equal("Queued", label);
            DashboardRows.StatusStyle("ENDING", out label, out ink, out fill);
            Assert.Equal("Running", label);
        }
    }
}
