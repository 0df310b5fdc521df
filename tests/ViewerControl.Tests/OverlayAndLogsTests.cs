/*
 * Drives the main window through two of its pages as a user would. The overlay test waits for the
 * overlay page to load, turns off the single-effects switch, saves, and copies the link. It then
 * downloads the overlay feed using the token after the link's '#' and checks that the saved design
 * comes back. The logs test adds three events before opening the logs page and checks that opening
 * the page clears the Logs badge. It then steps the level chips through each filter, exports the
 * log to a temporary file, and reads that file back after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Desktop;
using Xunit;
using static ViewerControl.Tests.MainWindowHarness;

namespace ViewerControl.Tests
{
    /// <summary>The overlay studio against the web service's stand-in, and the logs page.</summary>
    [Collection("web-viewer.json")]
    public class OverlayAndLogsTests
    {
        /// <summary>
        /// Save is disabled right after the page loads, enabled by one changed setting, and
        /// disabled again once that change is saved, so the test checks all three states around a
        /// single edit.
        /// </summary>
        [Fact]
        public void TheOverlayPageSavesASettingToTheServiceAndCopiesItsLink()
        {
            using (WebServiceStandIn service = new WebServiceStandIn("8e9f0a1b2c3d4e5f6a7b8c9d0e1f2a3b"))
                OnWindow(window =>
                {
                    Call(window, "ShowPage", "overlay");
                    Panel page = (Panel)Field(window, "overlayPage");
                    RalmevelButton save = Named<RalmevelButton>(page, "Save overlay"), copy = Named<RalmevelButton>(page, "Copy OBS link");
                    // Waiting on overlayLoaded as well as copy.Enabled means the Save check below
                    // is made against the loaded settings, when no change is pending yet.
                    WaitFor(() => (bool)Field(window, "overlayLoaded") && copy.Enabled);
                    Assert.False(save.Enabled);

                    OverlaySwitch single = Named<OverlaySwitch>(page, "Overlay Show single effects");
                    Assert.True(single.Checked);
                    // Setting Checked directly is what marks the page as changed here, which is
                    // why Save is expected to turn enabled on the next line.
                    single.Checked = false;
                    Assert.True(save.Enabled);
                    save.PerformClick();
                    Control status = (Control)Field(window, "overlayStatus");
                    // The save completes later, so the status text is polled; once it starts with
                    // Saved. the button should be disabled again because nothing differs from what
                    // was saved.
                    WaitFor(() => status.Text.StartsWith("Saved."));
                    Assert.False(save.Enabled);

                    // Clearing first makes sure the link read below was put on the clipboard by
                    // this copy click and not left from earlier.
                    Clipboard.Clear();
                    copy.PerformClick();
                    Assert.StartsWith("Copied.", status.Text);
                    string link = Clipboard.GetText();
                    Assert.StartsWith(service.Url + "overlay#", link);
                    // The link's overlay shows the saved design.
                    string feed;
                    using (WebClient client = new WebClient { Proxy = null })
                        feed = client.DownloadString(service.Url + "overlay/feed?token=" + link.Substring(link.IndexOf('#') + 1));
                    // The feed is read as nested dictionaries, so each level is cast before
                    // indexing; the switch turned off above must show as design.instant.enabled
                    // false, while design.timed.enabled stays true.
                    var design = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(feed)["design"];
                    Assert.Equal(false, ((Dictionary<string, object>)design["instant"])["enabled"]);
                    Assert.Equal(true, ((Dictionary<string, object>)design["timed"])["enabled"]);
                });
        }
        [Fact]
        public void TheLogsPageFiltersByLevelAndExportsTheLog()
        {
            // A GUID-named file in the temp folder keeps runs from reading each other's exports,
            // and the finally block deletes it even when an assertion fails.
            string export = Path.Combine(Path.GetTempPath(), "vc-log-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                OnWindow(window =>
                {
                    // Events are added before the logs page is shown so the badge on logsNav can
                    // be checked while the page is closed; AddEventFrom sets the source, and the
                    // two AddEvent lines appear under App in the export.
                    Call(window, "AddEvent", "WARN", "The viewer page is slow to answer.");
                    Call(window, "AddEvent", "ERROR", "Could not reach the game.");
                    Call(window, "AddEventFrom", "INFO", "Loaded the effect catalogue.", "Game");
                    // An error seen elsewhere badges the Logs entry until the page is opened.
                    Assert.Equal(1, ((NavItem)Field(window, "logsNav")).Badge);
                    Call(window, "ShowPage", "logs");
                    Assert.Equal(0, ((NavItem)Field(window, "logsNav")).Badge);
                    Panel page = (Panel)Field(window, "logsPage");
                    ChipBar levels = (ChipBar)Field(window, "logLevels");
                    LogView view = (LogView)Field(window, "logView");
                    // Re-read through a delegate so each check sees the view's lines list as it
                    // stands after the latest chip change.
                    Func<List<LogLine>> shown = () => (List<LogLine>)Field(view, "lines");
                    // The events list may hold more than the three entries added here, so its
                    // count, not 3, is what the unfiltered view must match.
                    int all = ((ListView)Field(window, "events")).Items.Count;
                    Assert.Equal(all, view.Count);

                    // As this test uses the chips: 0 shows all, 1 info, 2 warnings, 3 errors.
                    // Index 1 admits both info and ok kinds, so its check only rules out other
                    // kinds.
                    levels.SelectedIndex = 2;
                    Assert.Equal(new[] { "The viewer page is slow to answer." }, shown().Select(x => x.Message));
                    levels.SelectedIndex = 3;
                    Assert.Equal(new[] { "Could not reach the game." }, shown().Select(x => x.Message));
                    levels.SelectedIndex = 1;
                    Assert.Contains(shown(), x => x.Message == "Loaded the effect catalogue." && x.Source == "Game");
                    Assert.DoesNotContain(shown(), x => x.Kind != "info" && x.Kind != "ok");
                    levels.SelectedIndex = 0;
                    Assert.Equal(all, view.Count);

                    FileDialogs.Choose(export);
                    // FileDialogs.Choose answered the save dialog in advance, so this click writes
                    // straight to the temp path.
                    Named<RalmevelButton>(page, "Export log to a file").PerformClick();
                    Assert.StartsWith("Saved ", ((Control)Field(window, "logStatus")).Text);
                });
                byte[] bytes = File.ReadAllBytes(export);
                // 0xEF is the first byte of a UTF-8 byte order mark, so the export must start
                // without one.
                Assert.NotEqual(0xEF, bytes[0]);
                string text = Encoding.UTF8.GetString(bytes);
                Assert.StartsWith("Viewer Link 2.17.86 log", text);
                // Each line pads the level to seven characters and the source to nine before the
                // message: WARN plus three spaces, then App plus six spaces.
                Assert.Contains("WARN   App      The viewer page is slow to answer.", text);
                Assert.Contains("ERROR  App      Could not reach the game.", text);
                Assert.Contains("INFO   Game     Loaded the effect catalogue.", text);
            }
            finally { File.Delete(export); }
        }
    }
}
