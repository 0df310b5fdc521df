/*
 * Runs overlay service commands for the design page and builds the controls that edit the draft
 * overlay settings. RunOverlayAction sends a command on a pool thread and applies the reply back
 * on the UI thread. After a setup or save it replaces overlayDraft and calls BindOverlayControls.
 * Each field builder registers its control in overlaySettingsControls and adds an overlayBind
 * action that copies the draft value into the control. It also hooks a change handler that writes
 * back to the draft and marks it dirty, unless overlayBinding is set. Because fields read the
 * draft through a group accessor, they follow the replaced draft.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;
using WinFormsColor = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Sends one overlay command without blocking the UI. It marks the page busy, captures the
        /// page, a generation number, the profile and the account context, then calls the service
        /// on a pool thread. The reply is applied on the UI thread only if it still belongs to the
        /// current request.
        /// </summary>
        private void RunOverlayAction(string command, Dictionary<string, object> data)
        {
            if (overlayBusy || overlayPage == null) return;
            // Only "setup" may run before a saved overlay has loaded; every other command needs a
            // loaded design.
            if (command != "setup" && !overlayLoaded) return;
            string context;
            // An exception while reading the context counts the same as a changed account. For
            // commands other than setup, the context must still equal the one the draft was loaded
            // under.
            try { context = webViewer.OverlayContext; if (command != "setup" && context != overlayContext) throw new InvalidOperationException(); }
            catch { OverlayFeedback("The streamer account changed or is unavailable. Reload the saved overlay before continuing.", true); return; }
            overlayBusy = true;
            overlayRequestContext = context;
            overlayBusyText = command == "settings" ? "Saving…" : command == "setup" ? "Loading…" : command == "test" ? "Sending…" : "Working…";
            UpdateOverlayActions();
            OverlayFeedback(command == "settings" ? "Saving your overlay…" : command == "setup" ? "Loading your saved overlay…" : "Working…", false);
            var page = overlayPage;
            // Any newer request or page swap raises or replaces these values, so an older reply is
            // dropped in the callback.
            int generation = ++overlayGeneration;
            string profile = overlayProfile;
            // Captured now but stored in overlayInputs only after a successful load or save.
            string inputs = OverlayInputStamp();
            // A test with unsaved edits first saves a clone of the draft with the current
            // revision, so the test uses the design on screen.
            var saveBeforeTest = command == "test" && overlayDirty ? new Dictionary<string, object> { { "profile", profile }, { "settings", OverlayDesign.Clone(overlayDraft) }, { "revision", overlayRevision } } : null;
            // Copied so that adding "profile" never changes the caller's dictionary.
            data = data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(data);
            data["profile"] = profile;
            ThreadPool.QueueUserWorkItem(_ => {
                Dictionary<string, object> result = null;
                Dictionary<string, object> savedBeforeTest = null;
                string error = null;
                // If the pre-test save throws, the test is not sent. Messages from
                // InvalidOperationException are shown as they are; any other failure gets a
                // generic message.
                try { if (saveBeforeTest != null) savedBeforeTest = webViewer.OverlayCommand("settings", saveBeforeTest, context); result = webViewer.OverlayCommand(command, data, context); }
                catch (Exception problem) { error = problem is InvalidOperationException ? problem.Message : "The overlay service is unavailable. Your draft is still here; try again."; }
                Ui(() => {
                    if (overlayPage != page || page.IsDisposed || generation != overlayGeneration) return;
                    overlayBusy = false;
                    // When the save before a test succeeded but the test failed, the error is held
                    // back so the saved result is still applied below.
                    if (error != null && savedBeforeTest == null) { OverlayFeedback(error, true); UpdateOverlayActions(); return; }
                    // The account may have switched while the request ran. In that case the loaded
                    // state and URL are cleared instead of applying a reply from another account.
                    try { if (context != webViewer.OverlayContext) throw new InvalidOperationException(); }
                    catch { overlayLoaded = false; overlayUrl = null; OverlayFeedback("The streamer account changed. Reload the saved overlay before continuing.", true); UpdateOverlayActions(); return; }
                    try {
                        if (command == "setup" || command == "settings" || savedBeforeTest != null) {
                            // After a save-then-test, the save reply carries the settings and
                            // revision, so it replaces the test result here.
                            if (savedBeforeTest != null) result = savedBeforeTest;
                            // A reply for a different profile, or one lacking settings or
                            // revision, throws and falls to the unsupported-response message,
                            // leaving the draft untouched.
                            if (OverlayDesign.Text(result, "profile", "") != profile) throw new InvalidDataException();
                            var group = OverlayDesign.Group(result, "settings");
                            if (group == null || OverlayDesign.Value(result, "revision") == null) throw new InvalidDataException();
                            // Only setup reads a fresh browser source URL; saves keep the current
                            // one.
                            var url = command == "setup" ? webViewer.OverlaySourceUrl(result) : overlayUrl;
                            // The settings group is cloned, so later edits change only the draft
                            // and not the reply.
                            overlayDraft = OverlayDesign.Clone(group); OverlayDesign.EnsureGoals(overlayDraft); overlayRevision = Convert.ToInt32(result["revision"]);
                            overlayContext = context; overlayUrl = url; overlayLoaded = true; overlayDirty = false;
                            overlayChecked = DateTime.UtcNow; overlayInputs = inputs;
                            overlayMappings = OverlayDesign.Rows(OverlayDesign.Value(result, "giftMappings")); overlayCanvas.SetMappings(overlayMappings);
                            BindOverlayControls();
                            OverlayFeedback(command == "settings" ? "Saved. Your OBS browser source picks up the new design automatically." : "Ready. The preview shows examples; save when it looks right.", false);
                            // Overwrites the message above when a save was made before a test. It
                            // reports an error only if the test itself failed.
                            if (savedBeforeTest != null) OverlayFeedback(error != null ? "Design saved, but the test could not be sent. Try Test overlay examples again." : "Saved and sent overlay examples using this design. No game effect was triggered.", error != null);
                        } else if (command == "editor-session") {
                            SetupLink(webViewer.OverlayEditorUrl(result));
                            OverlayFeedback("Opened the browser editor. Reload saved here after you save there.", false);
                        } else if (command == "test") {
                            OverlayFeedback("Overlay examples sent. Enabled effects, timers and TikTok sections use your saved design. No game effect was triggered.", false);
                        } else OverlayFeedback("Goal progress reset. Its target and other goals are unchanged.", false);
                    } catch { OverlayFeedback("The overlay service returned an unsupported response. Your draft has been kept.", true); }
                    // Runs on every path that reaches here, including the unsupported-response
                    // catch, so the buttons leave the busy state.
                    UpdateOverlayActions();
                });
            });
        }

        /// <summary>
        /// A null or empty name returns the draft root itself instead of a nested group.
        /// </summary>
        Dictionary<string, object> OverlayGroup(string name)
        {
            return string.IsNullOrEmpty(name) ? overlayDraft : OverlayDesign.Group(overlayDraft, name);
        }

        void OverlayHeading(FlowLayoutPanel flow, string text)
        {
            var label = PageKit.Text(text, RalmevelUi.Body, 13.5f); label.Font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5f);
            label.Size = new Size(OverlayFieldWidth, 24); label.Margin = new Padding(0, 14, 0, 6); flow.Controls.Add(label);
        }

        void OverlayLaneHeading(FlowLayoutPanel flow, string text, Color key)
        {
            var label = new OverlayKeyLabel(text, key) { Size = new Size(OverlayFieldWidth, 26), Margin = new Padding(0, 16, 0, 4) };
            flow.Controls.Add(label);
        }

        Label OverlayHelp(FlowLayoutPanel flow, string text)
        {
            var label = PageKit.Text(text, RalmevelUi.Muted, 12f);
            // Height is one 18-pixel line per wrapped line at 282 pixels, plus 6. For example,
            // three lines give 60 pixels, and empty text still gets one line.
            int lines = RalmevelUi.Wrap(text, label.Font, 282).Count;
            label.Size = new Size(OverlayFieldWidth, Math.Max(1, lines) * 18 + 6);
            label.Margin = new Padding(0, 4, 0, 8);
            flow.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Builds a labelled number row. The label takes the width left after the field and a
        /// 6-pixel gap; the accessible name falls back to the title.
        /// </summary>
        NumericUpDown OverlayNumber(Control parent, string title, Func<Dictionary<string, object>> group, string key, int min, int max, int increment = 1, int width = OverlayFieldWidth, int field = 96, string accessible = null)
        {
            var row = new Panel { Size = new Size(width, 38), Margin = new Padding(0, 0, 0, 6), BackColor = RalmevelUi.Card };
            var label = PageKit.Text(title, RalmevelUi.Body, 12.5f);
            label.TextAlign = ContentAlignment.MiddleLeft; label.SetBounds(0, 0, width - field - 6, 34);
            var input = new NumericUpDown { Minimum = min, Maximum = max, Increment = increment, AccessibleName = "Overlay " + (accessible ?? title) };
            input.SetBounds(width - field, 2, field, 32);
            PageKit.Number(input);
            row.Controls.Add(label); row.Controls.Add(input); parent.Controls.Add(row);
            overlaySettingsControls.Add(input);
            // The stored value is clamped into min to max, and a missing value becomes min. For
            // example, 150 with a 0 to 100 range shows 100.
            overlayBind.Add(() => { input.Value = Math.Max(min, Math.Min(max, (decimal)OverlayDesign.Number(group(), key, min))); });
            // Writes the value as an int into whatever group the accessor returns now, not the
            // group at build time.
            input.ValueChanged += (s, e) => { if (overlayBinding) return; group()[key] = (int)input.Value; MarkOverlayDirty(); };
            return input;
        }

        void OverlayCheck(FlowLayoutPanel flow, string title, Func<Dictionary<string, object>> group, string key)
        {
            var box = new OverlaySwitch { Text = title, Size = new Size(OverlayFieldWidth, 34), AccessibleName = "Overlay " + title, Margin = new Padding(0, 0, 0, 2) };
            flow.Controls.Add(box);
            overlaySettingsControls.Add(box);
            // OverlayDesign.Flag reads the boolean; the change handler stores the switch state
            // back under the same key.
            overlayBind.Add(() => { box.Checked = OverlayDesign.Flag(group(), key); });
            box.CheckedChanged += (s, e) => { if (overlayBinding) return; group()[key] = box.Checked; MarkOverlayDirty(); };
        }

        void OverlayChoice(FlowLayoutPanel flow, string title, Func<Dictionary<string, object>> group, string key, string[] values, string[] labels)
        {
            OverlayHeading(flow, title);
            var select = new FlatCombo { Width = OverlayFieldWidth, AccessibleName = "Overlay " + title, Margin = new Padding(0, 0, 0, 8) };
            PageKit.Combo(select);
            select.Items.AddRange(labels);
            flow.Controls.Add(select); overlaySettingsControls.Add(select);
            // A stored value not in values gives index -1, which Math.Max turns into the first
            // item.
            overlayBind.Add(() => { select.SelectedIndex = Math.Max(0, Array.IndexOf(values, OverlayDesign.Text(group(), key, ""))); });
            // An index of -1 occurs when nothing is selected and is ignored rather than used to
            // index values.
            select.SelectedIndexChanged += (s, e) => { if (overlayBinding || select.SelectedIndex < 0) return; group()[key] = values[select.SelectedIndex]; MarkOverlayDirty(); };
        }

        void OverlayColors(FlowLayoutPanel flow)
        {
            var row = new FlowLayoutPanel { Size = new Size(OverlayFieldWidth, 70), WrapContents = false, Margin = new Padding(0, 0, 0, 8), BackColor = RalmevelUi.Card };
            flow.Controls.Add(row);
            // Each entry holds the accessible label, the style key, and the caption shown on the
            // swatch.
            foreach (var item in new[] { new[] { "Card background", "backgroundColor", "Panel" }, new[] { "Text color", "textColor", "Text" }, new[] { "Accent color", "accentColor", "Accent" } })
            {
                string key = item[1];
                var swatch = new OverlaySwatch(item[2]) { Size = new Size(90, 68), Margin = new Padding(0, 0, 8, 0), AccessibleName = "Overlay " + item[0] };
                row.Controls.Add(swatch);
                overlaySettingsControls.Add(swatch);
                // A missing or unreadable colour shows as the green fallback, while the hex text
                // shows the stored string in upper case.
                Action bind = () => { swatch.Swatch = OverlayDesign.ColorOf(OverlayGroup("style"), key, RalmevelUi.Green); swatch.Hex = OverlayDesign.Text(OverlayGroup("style"), key, "").ToUpperInvariant(); };
                overlayBind.Add(bind);
                // Stores lowercase "#rrggbb"; for example, R 255, G 128, B 0 becomes "#ff8000". It
                // then reruns bind so the swatch shows the new value.
                swatch.Click += (s, e) => { using (var picker = new ColorDialog { FullOpen = true, Color = swatch.Swatch }) if (picker.ShowDialog(this) == DialogResult.OK) { OverlayGroup("style")[key] = "#" + picker.Color.R.ToString("x2") + picker.Color.G.ToString("x2") + picker.Color.B.ToString("x2"); bind(); MarkOverlayDirty(); } };
            }
        }

        void OverlayPosition(FlowLayoutPanel flow, Func<Dictionary<string, object>> group)
        {
            var row = new FlowLayoutPanel { Size = new Size(OverlayFieldWidth, 40), WrapContents = false, Margin = new Padding(0, 0, 0, 4), BackColor = RalmevelUi.Card };
            flow.Controls.Add(row);
            // Two 139-pixel rows with an 8-pixel gap fit side by side in the non-wrapping row.
            var x = OverlayNumber(row, "Across %", group, "x", 0, 100, width: 139, field: 66, accessible: "Horizontal position %");
            x.Parent.Margin = new Padding(0, 0, 8, 0);
            var y = OverlayNumber(row, "Down %", group, "y", 0, 100, width: 139, field: 66, accessible: "Vertical position %");
            y.Parent.Margin = Padding.Empty;
        }

        void ApplyOverlayPreset(string preset)
        {
            // Side presets put the instant, timed and TikTok groups all at 3 or 97. Other presets
            // put timed at 97 and the rest at 3.
            foreach (var kind in new[] { "instant", "timed", "tiktok" })
                OverlayGroup(kind)["x"] = preset == "left" ? 3 : preset == "right" ? 97 : kind == "timed" ? 97 : 3;
            OverlayGroup("instant")["y"] = 8;
            // On side presets the timed group stacks below instant; otherwise both sit at the top.
            OverlayGroup("timed")["y"] = preset == "left" || preset == "right" ? 36 : 8;
            OverlayGroup("tiktok")["y"] = 64;
            OverlayGroup("giftBoard")["x"] = preset == "left" ? 3 : preset == "right" ? 97 : 50;
            int board = 0;
            // Goals spread left, middle and right by index on other presets (3, 50, 97; later ones
            // at 97). On side presets they stack down from 70 by 12 percent per goal.
            foreach (var goal in OverlayDesign.Rows(OverlayDesign.Value(overlayDraft, "goals"))) { goal["x"] = preset == "left" ? 3 : preset == "right" ? 97 : board == 1 ? 50 : (board == 0 ? 3 : 97); goal["y"] = preset == "left" || preset == "right" ? 70 + (board * 12) : 90; board++; }
            // For the TikTok profile the three groups share one column, centred at 50 unless a
            // side preset is chosen, with timed and TikTok stacked below instant.
            if (overlayProfile == "tiktok") {
                foreach (var kind in new[] { "instant", "timed", "tiktok" })
                    OverlayGroup(kind)["x"] = preset == "left" ? 3 : preset == "right" ? 97 : 50;
                OverlayGroup("timed")["y"] = 28; OverlayGroup("tiktok")["y"] = 50;
                // Centre presets place all goals on one row at 65; side presets keep the stacked
                // rows set above.
                if (preset != "left" && preset != "right") foreach (var goal in OverlayDesign.Rows(OverlayDesign.Value(overlayDraft, "goals"))) goal["y"] = 65;
            }
            // The minimal preset sets opacity to 0 and hides avatars; every other preset uses 90
            // with avatars.
            OverlayGroup("style")["opacity"] = preset == "minimal" ? 0 : 90;
            OverlayGroup("style")["showAvatars"] = preset != "minimal";
            // MarkOverlayDirty runs before the preset name is stored, and the controls are rebound
            // so they show the rewritten positions.
            MarkOverlayDirty(); overlayDraft["preset"] = preset; BindOverlayControls(); UpdateOverlayActions();
        }

        string OverlayBoardSummary()
        {
            var group = OverlayGroup("giftBoard");
            // Rows, columns and page seconds are each at least 1, which keeps the division below
            // safe.
            int rows = Math.Max(1, (int)OverlayDesign.Number(group, "rows", 2));
            int columns = Math.Max(1, (int)OverlayDesign.Number(group, "columns", 4));
            int pace = Math.Max(1, (int)OverlayDesign.Number(group, "pageSeconds", 20));
            int mappings = overlayMappings.Count;
            // Ceiling division. For example, 10 mappings on a 2 × 4 board give (10 + 7) / 8 = 2
            // pages.
            int pages = Math.Max(1, (mappings + rows * columns - 1) / (rows * columns));
            if (mappings == 0) return "No enabled TikTok triggers yet, so the preview shows examples. Add triggers on the TikTok triggers page to show them here.";
            // Under a minute prints seconds only; from a minute up it prints minutes and any
            // remaining seconds. For example, 4 pages at 20 s give "1 min 20 s".
            string cycle = pages * pace >= 60 ? (pages * pace / 60) + " min" + (pages * pace % 60 == 0 ? "" : " " + (pages * pace % 60) + " s") : (pages * pace) + " s";
            // A single page needs no loop, so the timing sentence is only added when there are two
            // or more pages.
            return mappings + (mappings == 1 ? " enabled mapping" : " enabled mappings") + " at " + rows + " × " + columns + " make " + pages + (pages == 1 ? " page." : " pages. At " + pace + " s a page, the board loops every " + cycle + ".");
        }
    }
}
