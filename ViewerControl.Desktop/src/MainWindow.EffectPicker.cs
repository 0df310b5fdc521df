/*
 * Builds and runs several parts of the main window: the check that a kept sign-in page still
 * belongs to the current account context, the controls for each overlay settings section, effect
 * lookup and icons, per-request payment bookkeeping, and the effect picker drop-down. NotePayment
 * records server rows into requestPayments by request id. RefundInfoFor and RetryInfoFor read that
 * record to decide what the dashboard rows offer, and RefundRequest and RetryRequest act on it and
 * then repaint dashboardRows. BuildEffectDrop must run before OpenEffectPicker, which returns
 * early while effectDrop is null. FindEffect keeps a name and id index that it rebuilds when the
 * count of allEffects changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// The sign-in page may be shown again only for the account context it was built under. A
        /// suspend/resume or a new sign-in resets the web viewer (new workers, new account context);
        /// reusing a page that still points at the OLD account context would let its Start button keep
        /// modifying the previous account. A mismatch means "not owned": callers build fresh.
        /// </summary>
        private bool OwnsSetupPage(Panel page)
        {
            // A null or disposed panel can never be shown again, so it counts as not owned.
            if (page == null || page.IsDisposed) return false;
            // Only the two tracked page fields qualify. Any other panel is not owned, even when
            // the context matches.
            if (page != setupPage && page != parkedSetupPage) return false;
            // The page is owned only if the context it was built under equals the one the web
            // viewer reports now.
            return setupPageContext == CurrentPageAccountContext();
        }

        /// <summary>Builds the controls of the selected overlay settings section.</summary>
        private void BuildOverlayControls(FlowLayoutPanel flow)
        {
            // The TikTok profile changes the split preset's label, uses the portrait canvas in the
            // help text, adds a third alert lane and shows the gift style options.
            bool tiktok = overlayProfile == "tiktok";
            if (overlaySection == "Layout")
            {
                // The tiles are added in the order split, left, right, minimal, and the wrapping
                // row lays them out.
                FlowLayoutPanel presetRow = new FlowLayoutPanel { Size = new Size(OverlayFieldWidth, 212),
                    WrapContents = true, Margin = new Padding(0, 2, 0, 4), BackColor = RalmevelUi.Card };
                flow.Controls.Add(presetRow);
                foreach (string name in new[] { "split", "left", "right", "minimal" })
                {
                    string label = name == "split" ? (tiktok ? "Centered" : "Split") : name == "left" ? "All left" : name == "right" ? "All right" : "See-through";
                    // Only the split and right tiles get an 8 px right margin, so the gap follows
                    // the first and third tiles.
                    OverlayPresetTile tile = new OverlayPresetTile(name, label, tiktok)
                    {
                        Size = new Size(139, 100),
                        Margin = new Padding(0, 0, name == "split" || name == "right" ? 8 : 0, 8),
                        AccessibleName = "Overlay preset " + name
                    };
                    // Each foreach iteration has its own copy of name, so each tile applies its
                    // own preset rather than the last one in the array.
                    tile.Click += delegate { ApplyOverlayPreset(name); };
                    presetRow.Controls.Add(tile);
                    // Each tile goes into both lists: the general list of settings controls and
                    // the list kept for the preset tiles.
                    overlaySettingsControls.Add(tile);
                    overlayPresetTiles.Add(tile);
                }

                OverlayHelp(flow, tiktok
                    ? "Positions use the space left on the 1080 × 1920 canvas: 0 is the left or top edge, 100 the right or bottom."
                    : "Positions use the space left on the 1920 × 1080 canvas: 0 is the left or top edge, 100 the right or bottom.");
                // Only the TikTok profile gets the tiktok lane; the other profile has the instant
                // and timed lanes.
                string[] lanes = tiktok ? new[] { "instant", "timed", "tiktok" } : new[] { "instant", "timed" };
                foreach (string lane in lanes)
                {
                    OverlayLaneHeading(flow, lane == "instant" ? "Effect alerts" : lane == "timed" ? "Active timers" : "TikTok gift alerts",
                        lane == "instant" ? RalmevelUi.Green : lane == "timed" ? RalmevelUi.Yellow : Color.FromArgb(37, 244, 238));
                    // A getter is passed instead of a dictionary, so OverlayGroup(lane) is looked
                    // up again each time the getter runs and reads the current draft.
                    OverlayCheck(flow, "Show " + (lane == "instant" ? "single effects" : lane == "timed" ? "timed effects" : "TikTok alerts"), () => OverlayGroup(lane), "enabled");
                    OverlayPosition(flow, () => OverlayGroup(lane));
                }
            }
            else if (overlaySection == "Appearance")
            {
                OverlayHeading(flow, "Colors");
                OverlayColors(flow);
                OverlayHeading(flow, "Size and transparency");
                // Each number field takes a minimum, a maximum and a step. For example, opacity
                // runs from 0 to 100 in steps of 5, and scale runs from 50 to 200.
                OverlayNumber(flow, "Background opacity %", () => OverlayGroup("style"), "opacity", 0, 100, 5, OverlayFieldWidth);
                OverlayNumber(flow, "Alert scale %", () => OverlayGroup("style"), "scale", 50, 200, 5, OverlayFieldWidth);
                OverlayNumber(flow, "Alert width (px)", () => OverlayGroup("style"), "width", 220, 800, 10, OverlayFieldWidth);
                OverlayNumber(flow, "Corner radius", () => OverlayGroup("style"), "roundness", 0, 40, 1, OverlayFieldWidth);
                OverlayHelp(flow, "Below 15% opacity the cards disappear and text gets a shadow, so only art and words float over your game. The OBS page itself is always transparent.");
                OverlayHeading(flow, "Show on each alert");
                OverlayCheck(flow, "Viewer names", () => OverlayGroup("style"), "showViewer");
                OverlayCheck(flow, "Profile pictures", () => OverlayGroup("style"), "showAvatars");
                OverlayCheck(flow, "Platform icons", () => OverlayGroup("style"), "showPlatform");
            }
            else if (overlaySection == "Alerts")
            {
                OverlayHeading(flow, "Effect alerts");
                // These two settings sit on the top level of overlayDraft, not inside a named
                // group.
                OverlayNumber(flow, "Alert duration (sec)", () => overlayDraft, "durationSeconds", 2, 20, 1, OverlayFieldWidth);
                OverlayNumber(flow, "Visible alerts", () => overlayDraft, "maxVisible", 1, 8, 1, OverlayFieldWidth);
                OverlayHelp(flow, "Active timers stay until the game confirms the effect has ended. A countdown reaching zero never ends an effect by itself.");
                if (tiktok)
                {
                    OverlayChoice(flow, "TikTok gift style", () => OverlayGroup("tiktok"), "giftStyle",
                        new[] { "compact", "spotlight" }, new[] { "Compact card", "Spotlight with big gift art" });
                    OverlayCheck(flow, "Show gift artwork", () => OverlayGroup("tiktok"), "showGiftImage");
                    OverlayHelp(flow, "A received gift and the game effect it triggers are separate events. This overlay never sends effects.");
                }
            }
            else if (overlaySection == "TikTok gift board")
            {
                OverlayCheck(flow, "Show gift board", () => OverlayGroup("giftBoard"), "enabled");
                OverlayHeading(flow, "Grid and paging");
                OverlayNumber(flow, "Rows", () => OverlayGroup("giftBoard"), "rows", 1, 5, 1, OverlayFieldWidth);
                OverlayNumber(flow, "Columns", () => OverlayGroup("giftBoard"), "columns", 1, 8, 1, OverlayFieldWidth);
                OverlayNumber(flow, "Seconds per page", () => OverlayGroup("giftBoard"), "pageSeconds", 5, 120, 1, OverlayFieldWidth);
                // The summary text comes from OverlayBoardSummary now, and the callback registered
                // below rewrites it later.
                Label summary = OverlayHelp(flow, OverlayBoardSummary());
                summary.ForeColor = RalmevelUi.SelectText;
                summary.Height = 60;
                // The IsDisposed check makes the callback do nothing if it runs after this label
                // has been disposed.
                overlayLive.Add(delegate { if (!summary.IsDisposed) summary.Text = OverlayBoardSummary(); });
                OverlayHeading(flow, "Size and position");
                OverlayNumber(flow, "Board width (px)", () => OverlayGroup("giftBoard"), "width", 320, 1600, 20, OverlayFieldWidth);
                OverlayPosition(flow, () => OverlayGroup("giftBoard"));
                OverlayHelp(flow, "The board lists your enabled, working gift mappings for the connected game. Wide grids keep readable tiles and scale to fit the canvas.");
            }
            else
            {
                OverlayHelp(flow, "Goals count received TikTok LIVE activity from when they are turned on or reset. They never trigger game effects.");
                string[] kinds = { "likes", "gifts", "follows" };
                foreach (string kind in kinds)
                {
                    // The getter finds the goals row whose kind matches. First throws
                    // InvalidOperationException if the draft has no row of that kind.
                    Func<Dictionary<string, object>> goal = () => OverlayDesign.Rows(OverlayDesign.Value(overlayDraft, "goals")).First(g => OverlayDesign.Text(g, "kind", "") == kind);
                    OverlayLaneHeading(flow, kind == "likes" ? "Like goal" : kind == "gifts" ? "Gift goal" : "Follow goal",
                        kind == "likes" ? Color.FromArgb(254, 44, 85) : RalmevelUi.Green);
                    OverlayCheck(flow, "Show " + kind + " goal", goal, "enabled");
                    Label goalLabel = PageKit.Text("Title on stream", RalmevelUi.Body, 12.5f);
                    goalLabel.Size = new Size(OverlayFieldWidth, 22); goalLabel.Margin = new Padding(0, 2, 0, 2);
                    flow.Controls.Add(goalLabel);
                    TextBox label = new TextBox { Width = OverlayFieldWidth, MaxLength = 80, AccessibleName = "Overlay " + kind + " goal label", BackColor = RalmevelUi.Inset, ForeColor = RalmevelUi.Cream, BorderStyle = BorderStyle.FixedSingle, Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f), Margin = new Padding(0, 0, 0, 8) };
                    flow.Controls.Add(label);
                    overlaySettingsControls.Add(label);
                    // The bind callback loads the stored label into the box. It passes an empty
                    // string when the row has no label.
                    overlayBind.Add(delegate { label.Text = OverlayDesign.Text(goal(), "label", ""); });
                    // While overlayBinding is set, text changes are not written back or marked
                    // dirty, so loading a value does not count as an edit.
                    label.TextChanged += delegate { if (!overlayBinding) { goal()["label"] = label.Text; MarkOverlayDirty(); } };
                    // The goal target can be set from 1 to 1,000,000,000.
                    OverlayNumber(flow, "Target " + kind, goal, "target", 1, 1000000000, 1, OverlayFieldWidth, 130);
                    OverlayPosition(flow, goal);
                    RalmevelButton reset = PageKit.Button("Reset " + kind + " progress", RalmevelButton.Kind.Ghost);
                    reset.AccessibleName = "Reset overlay " + kind + " goal";
                    reset.Margin = new Padding(0, 2, 0, 6);
                    reset.Click += delegate
                    {
                        // The count is reset only after the user answers Yes. The reset goes out
                        // as a goals/reset action with the goal kind.
                        if (MessageBox.Show(this, "Reset the received " + kind + " count for this goal?", "Reset goal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            RunOverlayAction("goals/reset", new Dictionary<string, object> { { "kind", kind } });
                    };
                    flow.Controls.Add(reset);
                    overlayResetButtons.Add(reset);
                }
            }
        }

        private EffectDefinition FindEffect(string idOrName)
        {
            // A null or empty key finds nothing, and the index is not touched.
            if (string.IsNullOrEmpty(idOrName)) return null;
            // The catalogue is keyed once and cached; it is rebuilt only when the loaded set changes.
            if (effectLookupCount != allEffects.Count || effectLookup.Count == 0)
            {
                effectLookup.Clear();
                foreach (EffectDefinition entry in allEffects)
                {
                    if (entry == null) continue;
                    // An id is always written, so a later entry's id replaces an earlier entry's
                    // display name under the same key.
                    if (!string.IsNullOrEmpty(entry.EffectId)) effectLookup[entry.EffectId] = entry;
                    // A display name is added only if that key is still free, so the first entry
                    // with a given name keeps it.
                    if (!string.IsNullOrEmpty(entry.DisplayName) && !effectLookup.ContainsKey(entry.DisplayName)) effectLookup[entry.DisplayName] = entry;
                }
                // Storing the count is what lets later calls skip the rebuild until allEffects
                // grows or shrinks.
                effectLookupCount = allEffects.Count;
            }
            EffectDefinition effect;
            return effectLookup.TryGetValue(idOrName, out effect) ? effect : null;
        }

        private Image EffectIconFor(string idOrName)
        {
            // An unknown effect falls back to the raw string as both name and id. Any exception
            // from EffectArt gives null, so callers must handle a missing image.
            EffectDefinition effect = FindEffect(idOrName);
            try { return effect == null ? EffectArt.Get(idOrName, idOrName) : EffectArt.Get(effect.DisplayName, effect.EffectId, effect.Category); }
            catch (Exception) { return null; }
        }

        /// <summary>The painted icon for a known effect, straight away.</summary>
        private static Image EffectIcon(EffectDefinition effect)
        {
            // No catalogue lookup happens here. The definition's own fields go to EffectArt, and a
            // null effect or any failure gives null.
            if (effect == null) return null;
            try { return EffectArt.Get(effect.DisplayName, effect.EffectId, effect.Category); }
            catch (Exception) { return null; }
        }

        // The server sends these as JSON numbers the runtime types as int; the int conversion and the
        // invariant culture are deliberate.
        private static int PaymentNumber(Dictionary<string, object> row, string key)
        {
            // Traced: 15 gives 15. A missing key, a null value, text such as "2.5", or a number
            // past the int range such as 3000000000 all give 0.
            object value; int number;
            return row == null || !row.TryGetValue(key, out value) || value == null
                || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out number) ? 0 : number;
        }

        /// <summary>Remember how a request was paid this session, for the Requests refund control.</summary>
        private void NotePayment(Dictionary<string, object> row)
        {
            // The indexer throws if the row has no id key. A null id converts to an empty string,
            // and the row is then ignored.
            string id = Convert.ToString(row["id"]);
            if (string.IsNullOrEmpty(id)) return;
            RequestPayment payment;
            // An existing entry is reused, so its Asked flag survives later updates of the same
            // request.
            if (!requestPayments.TryGetValue(id, out payment)) { payment = new RequestPayment(); requestPayments[id] = payment; }
            payment.State = row.ContainsKey("paymentState") ? Convert.ToString(row["paymentState"]) : "";
            payment.Charged = PaymentNumber(row, "charged");
            payment.Reserved = PaymentNumber(row, "reserved");
            payment.Refunded = PaymentNumber(row, "refunded");
            var viewerRow = row.ContainsKey("viewer") ? row["viewer"] as Dictionary<string, object> : null;
            payment.Viewer = viewerRow != null && viewerRow.ContainsKey("displayName") ? Convert.ToString(viewerRow["displayName"]) : "this viewer";
            // A missing or zero quantity counts as 1 in the label.
            payment.Effect = DashboardRows.QuantityLabel(row.ContainsKey("name") ? Convert.ToString(row["name"]) : "this effect", Math.Max(1, PaymentNumber(row, "quantity")));
            payment.Game = row.ContainsKey("gameId") ? Convert.ToString(row["gameId"]) : "";
            // Only a boxed boolean true counts here. A string "true" leaves both flags false.
            payment.Retryable = row.ContainsKey("retryable") && Equals(row["retryable"], true);
            payment.RetryPending = row.ContainsKey("retryPending") && Equals(row["retryPending"], true);
            // Once the server reports the request as refunded, the local pending mark is cleared.
            if (payment.State == "refunded") payment.Asked = false;
            // Memory only: past 600 entries, forget the requests that are no longer listed.
            if (requestPayments.Count > 600)
            {
                // ToList copies the keys first because removing entries while enumerating the
                // dictionary would throw. Entries still in redemptionRows are kept, so the count
                // can stay above 600.
                foreach (string key in requestPayments.Keys.Where(k => !redemptionRows.ContainsKey(k)).ToList()) requestPayments.Remove(key);
            }
        }

        private DashboardRows.RefundInfo RefundInfoFor(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            RequestPayment payment;
            if (!requestPayments.TryGetValue(id, out payment)) return null;
            // A refund counts as finished only if the state is refunded and the amount is above
            // zero. A refunded state with 0 falls through and returns null.
            if (payment.State == "refunded" && payment.Refunded > 0) return new DashboardRows.RefundInfo { Amount = payment.Refunded, Done = true };
            // The refundable amount depends on the state. For example, a reserved state with
            // Reserved 50 and Asked true gives Amount 50 and Pending true. Any other state gives
            // 0, and so null.
            int amount = payment.State == "charged" ? payment.Charged : payment.State == "reserved" ? payment.Reserved : 0;
            return amount <= 0 ? null : new DashboardRows.RefundInfo { Amount = amount, Pending = payment.Asked };
        }

        private void RefundRequest(string id)
        {
            RequestPayment payment;
            DashboardRows.RefundInfo info = RefundInfoFor(id);
            // The method does nothing unless the row can be refunded, is not finished, and has not
            // already been asked for.
            if (info == null || info.Done || info.Pending || !requestPayments.TryGetValue(id, out payment)) return;
            // Being offline is checked first, so an offline session shows that message even if
            // refunds are also unsupported.
            string blocked = webViewer.Status != "ONLINE"
                ? "Refunds need an active session. Click Start session, then try again."
                : !webViewer.RefundsSupported
                    ? "Sparks refunds are unavailable right now. Check for updates or contact Viewer Link support."
                    : null;
            if (blocked != null)
            {
                ShowNotice("Sparks", "Refund not sent", blocked, RalmevelUi.Yellow);
                AddEventFrom("WARN", "Sparks refund for " + payment.Viewer + " not sent: " + blocked, "Web");
                return;
            }
            string question = "Give " + info.Amount + " Sparks back to " + payment.Viewer + " for " + payment.Effect +
                              "?\n\nUse this when the effect glitched or did not work in the game. The viewer gets the Sparks right away; this cannot be undone.";
            // Button2 makes No the default, so pressing Enter does not send a refund that cannot
            // be undone.
            if (MessageBox.Show(this, question, "Refund Sparks", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // If sending fails, Asked stays false and the user can try again.
            if (!webViewer.Refund(id))
            {
                ShowNotice("Sparks", "Refund not sent", "The viewer session went offline. Try again when it is online.", RalmevelUi.Yellow);
                return;
            }
            // Asked is set only after the request was accepted. The row then shows pending until
            // an update with state refunded clears it.
            payment.Asked = true;
            AddEventFrom("INFO", "Refunding " + info.Amount + " Sparks to " + payment.Viewer + " for " + payment.Effect + ".", "Web");
            // The dashboard is repainted so the row picks up the new pending state.
            if (dashboardRows != null) dashboardRows.Invalidate();
        }

        private DashboardRows.RetryInfo RetryInfoFor(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            RequestPayment payment;
            if (requestPayments.TryGetValue(id, out payment))
            {
                // A retry counts as pending if either the stored row or the web viewer reports it.
                bool pending = payment.RetryPending || webViewer.IsRetryPending(id);
                // A request that cannot be retried and has no retry pending gets no retry control.
                if (!payment.Retryable && !pending) return null;
                // A web retry is enabled only for the currently selected game, with an online,
                // active session that supports retries and an enabled core connection.
                bool enabled = !pending && payment.Retryable && payment.Game == selectedGameId && webViewer.Status == "ONLINE" && webViewer.SessionActive
                               && webViewer.RetriesSupported && core.ConnectionEnabled;
                return new DashboardRows.RetryInfo { Enabled = enabled, Pending = pending };
            }
            // An id without a stored payment goes to the local retry check instead. When that
            // check passes, the retry is always enabled.
            if (!core.CanRetryLocal(id)) return null;
            return new DashboardRows.RetryInfo { Enabled = true };
        }

        /// <summary>Retry an effect in the game. A web Request re-runs the game effect only; the viewer's
        /// Sparks were already charged once. Other entries are retried locally.</summary>
        private void RetryRequest(string id)
        {
            DashboardRows.RetryInfo info = RetryInfoFor(id);
            // Checking again here keeps a click on a row that has gone stale from sending
            // anything.
            if (info == null || !info.Enabled || info.Pending) return;
            RequestPayment payment;
            // As in RetryInfoFor, whether a stored payment exists decides between a web retry and
            // a local retry.
            if (requestPayments.TryGetValue(id, out payment))
            {
                if (!webViewer.Retry(id)) ShowNotice("Effects", "Retry not sent", "Start a connected session and try again.", RalmevelUi.Yellow);
            }
            else
            {
                string pack, note;
                // Only the note is used here; it explains why the local retry failed.
                if (!core.TryRetryLocal(id, out pack, out note)) ShowNotice("Effects", "Retry not sent", note, RalmevelUi.Yellow);
            }
            if (dashboardRows != null) dashboardRows.Invalidate();
        }

        private EffectDefinition SelectedEffect()
        {
            // No selection, or an item that is not an EffectEntry, gives null.
            EffectEntry entry = effectSelector.SelectedItem as EffectEntry;
            return entry == null ? null : entry.Definition;
        }

        private void BuildEffectDrop(TextBox searchBox, RalmevelField searchField)
        {
            // This starting size is replaced each time OpenEffectPicker opens the drop-down.
            effectDropPanel = new Panel { BackColor = RalmevelUi.Card, Size = new Size(480, 440), Padding = Padding.Empty, AccessibleName = "Choose an effect" };
            RalmevelUi.Buffered(effectDropPanel);
            Theme.Lock(effectDropPanel);
            effectDropPanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(RalmevelUi.ButtonLine))
                    e.Graphics.DrawRectangle(border, 0, 0, effectDropPanel.Width - 1, effectDropPanel.Height - 1);
            };
            // The four controls must already exist, because this panel only hosts them and lays
            // them out.
            effectDropPanel.Controls.AddRange(new Control[] { searchField, effectCount, categoryChips, effectSelector });
            effectDropPanel.Layout += delegate
            {
                // Traced at width 480: the search field is 480 − 24 − 110 − 8 = 338 wide at x 12,
                // and the count box starts at x 358.
                int page = effectDropPanel.Width, height = effectDropPanel.Height, countWidth = 110;
                searchField.SetBounds(12, 12, Math.Max(80, page - 24 - countWidth - 8), 40);
                effectCount.SetBounds(page - 12 - countWidth, 12, countWidth, 40);
                // Category chips appear only when there is more than one category. Without them
                // the list moves up from y 114 to y 60.
                bool showCategories = categories.Items.Count > 1;
                categoryChips.Visible = showCategories;
                if (showCategories) categoryChips.SetBounds(12, 60, page - 24, 48);
                int listTop = showCategories ? 114 : 60;
                // At height 440 with chips shown, the list is 440 − 114 − 12 = 314 tall. It is
                // never less than 40.
                effectSelector.SetBounds(12, listTop, page - 24, Math.Max(40, height - listTop - 12));
            };
            // AutoSize is off here and on the drop-down below, so the explicit sizes set when
            // opening stay in force.
            effectDropHost = new ToolStripControlHost(effectDropPanel) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty, Size = effectDropPanel.Size };
            effectDrop = new ToolStripDropDown { Padding = Padding.Empty, Margin = Padding.Empty, AutoSize = false, AutoClose = true, DropShadowEnabled = true, BackColor = RalmevelUi.Card };
            effectDrop.Items.Add(effectDropHost);
            // Selecting the old text lets the user type a new search straight away.
            effectDrop.Opened += delegate { effectPicker.Open = true; searchBox.Focus(); searchBox.SelectAll(); };
            // Close from outside the panel cannot toggle it back open: the deactivation and the
            // picker click arrive together and would otherwise reopen it the same instant.
            effectDrop.Closing += delegate(object sender, ToolStripDropDownClosingEventArgs e)
            {
                // The flag is set only for a close caused by a click elsewhere in the app while
                // the cursor is over the picker itself.
                if (e.CloseReason == ToolStripDropDownCloseReason.AppClicked && effectPicker.RectangleToScreen(effectPicker.ClientRectangle).Contains(Cursor.Position)) effectDropClosedByPicker = true;
            };
            effectDrop.Closed += delegate { effectPicker.Open = false; effectPicker.Invalidate(); };
            // Releasing the mouse on the picker clears the flag, so it cannot linger and swallow a
            // later open.
            effectPicker.MouseUp += delegate { effectDropClosedByPicker = false; };
            effectSelector.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                // Only a left click on an actual item closes the list. A click on the empty area
                // below the items leaves it open.
                if (e.Button == MouseButtons.Left && effectDrop.Visible && effectSelector.IndexFromPoint(e.Location) >= 0) effectDrop.Close(ToolStripDropDownCloseReason.ItemClicked);
            };
            effectSelector.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && effectDrop.Visible) { effectDrop.Close(ToolStripDropDownCloseReason.ItemClicked); e.Handled = true; }
            };
            searchBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (!effectDrop.Visible) return;
                // The Down arrow moves focus from the search box into the list and selects the
                // first item if none is selected.
                if (e.KeyCode == Keys.Down && effectSelector.Items.Count > 0)
                {
                    effectSelector.Focus();
                    if (effectSelector.SelectedIndex < 0) effectSelector.SelectedIndex = 0;
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Return)
                {
                    effectDrop.Close(ToolStripDropDownCloseReason.ItemClicked);
                    // SuppressKeyPress keeps the Enter key from also reaching the text box as a
                    // keystroke.
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
        }

        private void OpenEffectPicker()
        {
            // The method does nothing until the drop-down is built and the picker has a window
            // handle, because screen coordinates need the handle.
            if (effectDrop == null || effectPicker == null || !effectPicker.IsHandleCreated) return;
            // If the click that just closed the list also lands here, it uses up the flag instead
            // of reopening the list.
            if (effectDropClosedByPicker) { effectDropClosedByPicker = false; return; }
            if (effectDrop.Visible) { effectDrop.Close(); return; }

            Rectangle screen = Screen.FromControl(effectPicker).WorkingArea;
            Point origin = effectPicker.PointToScreen(Point.Empty);
            int width = Math.Max(440, effectPicker.Width);
            // Each side leaves an 8 px margin to the edge of the working area.
            int above = origin.Y - screen.Top - 8, below = screen.Bottom - (origin.Y + effectPicker.Height) - 8;
            // When the space is equal, the list opens upward.
            bool openUp = above >= below;
            // Traced: above 300 and below 700 opens down at min(460, 700) = 460. Above 200 and
            // below 150 opens up at max(260, 200) = 260, even if that is more than the space free.
            int height = Math.Max(260, Math.Min(460, openUp ? above : below));
            Size dropSize = new Size(width, height);
            // All three sizes are set because none of them sizes itself automatically.
            effectDropPanel.Size = dropSize;
            effectDropHost.Size = dropSize;
            effectDrop.Size = dropSize;
            // The panel is laid out at the new size before it shows, so the list bounds match the
            // height just chosen.
            effectDropPanel.PerformLayout();
            effectDrop.Show(effectPicker, openUp ? new Point(0, -6) : new Point(0, effectPicker.Height + 6), openUp ? ToolStripDropDownDirection.AboveRight : ToolStripDropDownDirection.BelowRight);
            int selected = effectSelector.SelectedIndex;
            // The list scrolls so the selected item sits two rows below the top and stays visible.
            if (selected >= 0) effectSelector.TopIndex = Math.Max(0, selected - 2);
        }

        /// <summary>
        /// The account context this window's page accesses are tied to, or null when the web viewer
        /// cannot report one (e.g. it is being shut down).
        /// </summary>
        private string CurrentPageAccountContext()
        {
            // Any exception is turned into null, and OwnsSetupPage then compares the stored
            // context with that null.
            try { return webViewer.AccessContext; } catch { return null; }
        }
    }
}
