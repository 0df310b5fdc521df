// Kept out of the build (ViewerControl.csproj, README): the older Sparks page, moved here
// unchanged from MainWindow.LiveTimers.cs. It is built on types and members no file holds (SparksPolicy,
// SparksStepsView, SubscriptionRequired, webViewer.Panels, ...); the page that is built is
// SparksPage (MainWindow.TikTokRuleActions.cs, MainWindow.SparksHandlers.cs, MainWindow.SparksPage.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Builds the Sparks page with all of its state in local variables that the lambdas
        /// capture. The plan, cloud, reload and draft hooks go into the window's delegate fields
        /// before the page is added to the form.
        /// </summary>
        private void OpenSparksSettings()
        {
            if (sparksPage != null) { sparksPage.BringToFront(); SyncNav(); return; }
            // Revisit: the page stays built and is only hidden on the way out, so re-read
            // the saved policy instead of rebuilding the controls.
            if (parkedSparks != null && !parkedSparks.IsDisposed && sparksReload != null)
            {
                sparksPage = parkedSparks;
                parkedSparks = null;
                // This is the same reuse path: sparksReload re-reads the cloud state and then
                // reapplies the plan to the parked controls.
                sparksReload();
                sparksPage.Visible = true;
                sparksPage.BringToFront();
                SyncNav();
                return;
            }
            // The policy is read once, and its StartingSparks, IntervalMinutes and RefillEnabled
            // seed the controls and the preferred values below.
            SparksPolicy saved = webViewer.Sparks.Read();

            // sparksPage is assigned before any handler is built, because update, the plan hook
            // and the save callbacks all test it.
            sparksPage = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, Padding = new Padding(24, 18, 24, 10), AccessibleName = "Sparks settings page", AutoScroll = true };
            Panel page = sparksPage;

            // The height is fixed at 660: 74 for the header, 62 for the save row, and 524 for the
            // body between them.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 660, ColumnCount = 1, RowCount = 3, BackColor = RalmevelUi.Ink, Margin = Padding.Empty, Padding = Padding.Empty
            };
            RalmevelUi.Buffered(root);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));

            PageHeader header = new PageHeader("Sparks", "One amount for starting claims and refills, in every game. Viewer balances stay as they are.");
            header.Dock = DockStyle.Fill;
            root.Controls.Add(header, 0, 0);

            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = RalmevelUi.Ink, Margin = new Padding(0, 4, 0, 0), Padding = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(body, 0, 1);

            TableLayoutPanel left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = RalmevelUi.Ink, Margin = new Padding(0, 0, 16, 0), Padding = Padding.Empty
            };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 250F));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            body.Controls.Add(left, 0, 0);

            OverlayCard amountCard = new OverlayCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14), Padding = new Padding(20, 14, 20, 14), AccessibleName = "Sparks per claim settings" };
            left.Controls.Add(amountCard, 0, 0);
            OverlayTitle amountTitle = new OverlayTitle();
            amountTitle.Set("Sparks per claim", "The same amount for the starting claim and every refill.");
            amountTitle.AccessibleName = "Sparks per claim heading";
            SparksAmountDisplay display = new SparksAmountDisplay();
            // Math.Min and Math.Max keep the stored amount in 50 to 300 before Value is set,
            // because NumericUpDown throws on a value out of range; a stored 400 shows as 300 and
            // a stored 20 as 50.
            NumericUpDown amount = new NumericUpDown { Minimum = 50M, Maximum = 300M, Value = Math.Max(50, Math.Min(300, saved.StartingSparks)), AccessibleName = "Sparks per claim", ThousandsSeparator = true, TextAlign = HorizontalAlignment.Center };
            PageKit.Number(amount);
            amount.Font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 16F);
            SparksStepButton minus = SparksStep("−", "Decrease Sparks per claim");
            SparksStepButton plus = SparksStep("+", "Increase Sparks per claim");
            // Steps of 50 are clamped to the box's range: from 280, plus gives 300 rather than
            // 330, and from 80, minus gives 50.
            minus.Click += (object s, EventArgs e) => { amount.Value = Math.Max(amount.Minimum, amount.Value - 50M); };
            plus.Click += (object s, EventArgs e) => { amount.Value = Math.Min(amount.Maximum, amount.Value + 50M); };
            List<SparksChip> amountChips = new List<SparksChip>();
            foreach (int value in new int[] { 50, 100, 150, 200, 250, 300 })
            {
                int v = value;
                SparksChip amountChip = new SparksChip(v.ToString(), v) { AccessibleName = "Set " + v + " Sparks per claim" };
                // A chip sets the value directly, which raises ValueChanged and so goes through
                // the same custom-amount handler as typing.
                amountChip.Click += (object s, EventArgs e) => { amount.Value = v; };
                amountChips.Add(amountChip);
            }
            SparksLockStrip lockStrip = new SparksLockStrip();
            // The lock strip's message pill is the plan-details text on this page, and its
            // accessible name is replaced.
            Pill startHelp = lockStrip.Message;
            startHelp.AccessibleName = "Sparks plan details";
            lockStrip.Compare.Click += (object s, EventArgs e) => { OpenPlanPopup(); };
            amountCard.Controls.Add(amountTitle);
            amountCard.Controls.Add(display);
            amountCard.Controls.Add(minus);
            amountCard.Controls.Add(amount);
            amountCard.Controls.Add(plus);
            foreach (SparksChip chip in amountChips) amountCard.Controls.Add(chip);
            amountCard.Controls.Add(lockStrip);
            amountCard.Layout += (object s, LayoutEventArgs e) =>
            {
                int cardWidth = PageKit.CardContentWidth(amountCard);
                int gutter = 12;
                // across is a third of the width left after two gutters, held between 40 and 132;
                // for a 400 pixel content width it is (400 − 24) / 3 = 125.
                int across = Math.Max(40, Math.Min(132, (cardWidth - gutter * 2) / 3));
                int y = amountCard.Padding.Top;
                amountTitle.Width = cardWidth; amountTitle.FitToWidth();
                amountTitle.Location = new Point(amountCard.Padding.Left, y);
                int stepSize = 42;
                int spacing = 12;
                // The stepper row is 42 + 12 + across + 12 + 42 wide; with across at 125 that
                // makes 233, centred by halving the width left over.
                int rowWidth = stepSize + spacing + across + spacing + stepSize;
                // Math.Max with 0 keeps the row from starting left of the padding when the card is
                // narrower than the row.
                int rowLeft = amountCard.Padding.Left + Math.Max(0, (cardWidth - rowWidth) / 2);
                y = amountTitle.Bottom + 14;
                display.Location = new Point(rowLeft, y);
                y = display.Bottom + 14;
                minus.Location = new Point(rowLeft, y);
                amount.Location = new Point(rowLeft + stepSize + spacing, y + 4);
                amount.Width = across; amount.Height = 30;
                plus.Location = new Point(rowLeft + stepSize + spacing + across + spacing, y);
                y = y + stepSize + 16;
                for (int i = 0; i < amountChips.Count; i++)
                {
                    amountChips[i].Size = amountChips[i].GetPreferredSize(Size.Empty);
                    // Chips fill a grid three across, with index i in column i % 3 and row i / 3,
                    // so the 250 chip (index 4) lands in column 1, row 1, at a pitch of across
                    // plus the gutter.
                    amountChips[i].Location = new Point(amountCard.Padding.Left + (across + gutter) * (i % 3), y + (amountChips[i].Height + gutter) * (i / 3));
                }
                // The lock strip's position is (chip height + gutter) * 2 + chip height + 18 below
                // the chips' top, using the first chip; the list always holds six chips, so index
                // 0 exists.
                y = y + (amountChips[0].Height + gutter) * 2 + amountChips[0].Height + 18;
                lockStrip.Width = cardWidth;
                lockStrip.Location = new Point(amountCard.Padding.Left, y);
            };
            OverlayCard refillCard = new OverlayCard { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(20, 14, 20, 14), AccessibleName = "Timed refill settings" };
            left.Controls.Add(refillCard, 0, 1);
            OverlayTitle refillTitle = new OverlayTitle();
            refillTitle.Set("Timed refills", "Viewers claim each refill. The timer restarts after every claim.");
            OverlaySwitch enabled = new OverlaySwitch { Text = "Viewers can claim timed refills", AccessibleName = "Enable timed refills", Checked = saved.RefillEnabled };
            SparksRefillDial dial = new SparksRefillDial();
            Label intervalCaption = PageKit.Text("Refill every", RalmevelUi.Body, 13F);
            intervalCaption.TextAlign = ContentAlignment.MiddleLeft;
            NumericUpDown interval = new NumericUpDown { Minimum = 15M, Maximum = 120M, Value = Math.Max(15, Math.Min(120, saved.IntervalMinutes)), AccessibleName = "Refill interval (minutes)", ThousandsSeparator = true, TextAlign = HorizontalAlignment.Center };
            PageKit.Number(interval);
            Label minutesLabel = PageKit.Text("minutes (15–120)", RalmevelUi.Muted, 12.5F);
            minutesLabel.TextAlign = ContentAlignment.MiddleLeft;
            List<SparksChip> presets = new List<SparksChip>();
            foreach (int value in new int[] { 15, 30, 45, 60, 90, 120 })
            {
                int m = value;
                SparksChip preset = new SparksChip(m == 60 ? "1 hr" : (m == 90 ? "1.5 hr" : (m == 120 ? "2 hr" : m + " min")), m)
                { AccessibleName = "Refill every " + m + " minutes" };
                preset.Click += (object s, EventArgs e) => { interval.Value = m; };
                presets.Add(preset);
            }
            Label refillHelp = PageKit.Text("", RalmevelUi.Muted, 12.5F);
            refillHelp.AccessibleName = "Sparks refill plan details";
            refillCard.Controls.Add(refillTitle);
            refillCard.Controls.Add(enabled);
            refillCard.Controls.Add(dial);
            refillCard.Controls.Add(intervalCaption);
            refillCard.Controls.Add(interval);
            refillCard.Controls.Add(minutesLabel);
            foreach (SparksChip preset in presets) refillCard.Controls.Add(preset);
            refillCard.Controls.Add(refillHelp);
            refillCard.Layout += (object s, LayoutEventArgs e) =>
            {
                int cardWidth = PageKit.CardContentWidth(refillCard);
                int y = refillCard.Padding.Top;
                refillTitle.Width = cardWidth; refillTitle.FitToWidth();
                refillTitle.Location = new Point(refillCard.Padding.Left, y);
                enabled.Width = cardWidth;
                enabled.FitToWidth();
                enabled.Location = new Point(refillCard.Padding.Left, refillTitle.Bottom + 14);
                // dimension is the card width or the card height less 300, whichever is smaller,
                // held in 72 to 116; a card 380 pixels tall and wide enough gives 80.
                int dimension = Math.Max(72, Math.Min(116, Math.Min(cardWidth, refillCard.ClientSize.Height - 300)));
                dial.Width = dimension; dial.Height = dimension;
                dial.Location = new Point(refillCard.Padding.Left + Math.Max(0, (cardWidth - dimension) / 2), enabled.Bottom + 14);
                int rowY = dial.Bottom + 14;
                intervalCaption.Size = intervalCaption.GetPreferredSize(Size.Empty);
                intervalCaption.Location = new Point(refillCard.Padding.Left, rowY + 4);
                // The box starts 12 pixels past the caption's preferred width, and minutesLabel
                // follows the box's right edge, so the row moves with the caption's font.
                interval.Location = new Point(refillCard.Padding.Left + intervalCaption.Width + 12, rowY);
                interval.Width = 74; interval.Height = 30;
                minutesLabel.Size = minutesLabel.GetPreferredSize(Size.Empty);
                minutesLabel.Location = new Point(interval.Right + 10, rowY + 5);
                int chipY = interval.Bottom + 14;
                int chipGap = 8;
                // Presets go two across, each half of the width left after one 8 pixel gap and at
                // least 40; a 300 pixel width gives 146 per chip.
                int chipWidth = Math.Max(40, (cardWidth - chipGap) / 2);
                for (int i = 0; i < presets.Count; i++)
                {
                    presets[i].Size = new Size(chipWidth, presets[i].GetPreferredSize(new Size(chipWidth, 0)).Height);
                    // Index i goes to column i % 2 and row i / 2, so the six presets fill three
                    // rows, and 90 (index 4) starts the third row.
                    presets[i].Location = new Point(refillCard.Padding.Left + (chipWidth + chipGap) * (i % 2), chipY + (presets[i].Height + chipGap) * (i / 2));
                }
                refillHelp.Width = cardWidth;
                // The help text starts three preset rows down, at (chip height + 8) * 3, plus 4
                // pixels.
                refillHelp.Location = new Point(refillCard.Padding.Left, chipY + (presets[0].Height + chipGap) * 3 + 4);
            };

            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, Margin = Padding.Empty, Padding = Padding.Empty };
            body.Controls.Add(right, 1, 0);
            SparksStepsView stepsView = new SparksStepsView { Dock = DockStyle.Fill };
            OverlayCard stepsCard = new OverlayCard { Dock = DockStyle.Top, Height = 228, Margin = Padding.Empty, Padding = new Padding(18, 14, 18, 10), AccessibleName = "How claiming and refills work" };
            stepsCard.Controls.Add(stepsView);
            right.Controls.Add(stepsCard);

            Panel saveRow = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, Margin = Padding.Empty };
            Theme.Lock(saveRow);
            RalmevelButton save = PageKit.Button("Save Sparks settings", RalmevelButton.Kind.Primary, "check");
            save.FaceHeight = 44;
            save.Size = save.GetPreferredSize(Size.Empty);
            save.AccessibleName = "Save Sparks settings";
            save.Surface = RalmevelUi.Ink;
            Label status = new Label { AutoSize = false, AutoEllipsis = true, AccessibleName = "Sparks settings status", BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Muted, Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13F), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            Theme.Lock(status);
            saveRow.Controls.AddRange(new Control[] { save, status });
            saveRow.Layout += (object s, LayoutEventArgs e) =>
            {
                int x = saveRow.Padding.Left;
                save.Location = new Point(x, (saveRow.ClientSize.Height - save.Height) / 2);
                x = save.Right + 14;
                // The status label takes the rest of the row but is never narrower than 120
                // pixels, and AutoEllipsis trims text that does not fit.
                status.Bounds = new Rectangle(x, 0, Math.Max(120, saveRow.ClientSize.Width - x - saveRow.Padding.Right), saveRow.ClientSize.Height);
            };
            root.Controls.Add(saveRow, 0, 2);

            // These locals are captured by the closures below and live as long as the page's
            // handlers do.
            bool customAmount = false;
            bool customInterval = false;
            bool planKnown = false;
            string planKey = null;
            int? planTier = null;

            // Unlike the boxes, which were clamped, the preferred values keep the stored numbers
            // unchanged.
            int preferredAmount = saved.StartingSparks;
            int preferredInterval = saved.IntervalMinutes;
            string savedPolicyKey = SparksPolicyKey(saved);
            // A draft exists when either value was changed by the user, or when a box's text is
            // flagged by TextPicksNothing or does not parse as an int, so half-typed input also
            // counts.
            Func<bool> hasDraft = () =>
            {
                if (customAmount || customInterval) return true;
                int value;
                return TextPicksNothing(amount.Text) || !int.TryParse(amount.Text, out value) || TextPicksNothing(interval.Text) || !int.TryParse(interval.Text, out value);
            };
            sparksHasDraft = hasDraft;
            Action refresh = () =>
            {
                // With refills on, a 60 minute interval and an amount of 150, this reads "Refills
                // every 60 minutes and grants 150 Sparks."
                refillHelp.Text = enabled.Checked ? "Refills every " + interval.Value + " minutes and grants " + amount.Value + " Sparks." : "No timed refills will be offered.";
                // Every chip in both lists is repainted after a change.
                for (int i = 0; i < presets.Count; i++) presets[i].Refresh();
                for (int i = 0; i < amountChips.Count; i++) amountChips[i].Refresh();
            };
            Action update = () =>
            {
                // Posting the refresh lets the current ValueChanged or CheckedChanged handler
                // finish before the chips and help text redraw. Before the page is on the form
                // there is no form to post to, so the refresh runs at once.
                if (sparksPage != null && sparksPage.ParentForm != null) sparksPage.ParentForm.BeginInvoke(refresh); else refresh();
            };
            // A change of the switch sets no custom flag; it only posts the refresh.
            enabled.CheckedChanged += (object s, EventArgs e) => { if (sparksPage != null) sparksPage.ParentForm.BeginInvoke(refresh); };
            amount.ValueChanged += (object s, EventArgs e) =>
            {
                // A change made while suppressEcho is nonzero leaves customAmount as it was;
                // update runs either way.
                if (suppressEcho == 0) customAmount = true;
                update();
            };
            interval.ValueChanged += (object s, EventArgs e) =>
            {
                if (suppressEcho == 0) customInterval = true;
                update();
            };
            sparksPlanChanged = () =>
            {
                // The plan hook returns at once when WebViewerClient.Stale flags the pair;
                // otherwise it records the current page in sparksPageInstance, as the save
                // callbacks also do.
                if (WebViewerClient.Stale(sparksPageInstance, sparksPage)) return;
                sparksPageInstance = sparksPage;
                // While planKnown is false, every plan sync sets encodeWanted.
                if (!planKnown) encodeWanted = true;
                ApplyPlanConstraints(amount, interval, enabled.Checked, hasDraft(), status);
                update();
            };
            // Run once during the build so the plan limits reach the boxes first; the page is not
            // on the form yet, so update runs refresh at once.
            sparksPlanChanged();
            save.Click += (object s, EventArgs e) =>
            {
                if (planTier != null && webViewer.Panels.PlanTier == 0)
                {
                    // When Refused returns true for the prompt's account, the click ends with
                    // every control left as it is.
                    if (SubscriptionRequired.Refused(SubscriptionRequired.Run(webViewer).AccountId))
                    {
                        status.ForeColor = RalmevelUi.Muted;
                        status.Text = "Sparks needs Ralmevel Sparks or Ralmevel Summit. Your settings are still up here.";
                        return;
                    }
                    // After the prompt the tier is re-read and the plan reapplied, and a tier
                    // still at 0 ends the click without saving.
                    planTier = webViewer.Panels.PlanTier;
                    sparksPlanChanged();
                    if (planTier == 0) return;
                }
                // The snapshot uses the preferred values when the amount was edited and the boxes'
                // values otherwise; the switch state comes from the control in both cases.
                SparksSettingsSnapshot returnTo = customAmount ? new SparksSettingsSnapshot(preferredAmount, preferredInterval, enabled.Checked)
                    : new SparksSettingsSnapshot((int)amount.Value, (int)interval.Value, enabled.Checked);
                sparksSaveReturnTo = returnTo;
                // The selection states captured before and after the save decide whether the edits
                // are cleared or the selection is restored later.
                ReadOnlySelectionState beforeSave = CaptureSelectionState();
                // The button stays disabled until a result is posted back, so a second click
                // cannot queue another save while one is running.
                save.Enabled = false;
                status.ForeColor = RalmevelUi.Muted;
                status.Text = "Saving Sparks settings...";
                // The save runs on a pool thread, and every UI change after it goes through
                // BeginInvoke onto the window's thread.
                ThreadPool.QueueUserWorkItem((object state) =>
                {
                    try
                    {
                        webViewer.SaveSparksSettings((int)amount.Value, (int)interval.Value, enabled.Checked);
                        string warning = ApplySparksCapability(false);
                        ReadOnlySelectionState afterSave = CaptureSelectionState();
                        BeginInvoke(new Action(() =>
                        {
                            if (WebViewerClient.Stale(sparksPageInstance, sparksPage)) return;
                            sparksPageInstance = sparksPage;
                            save.Enabled = true;
                            // If the selection did not change during the save, the draft flags are
                            // cleared and the plan reapplied; otherwise restoreSelectionWhenReady
                            // is set and the edits stay marked.
                            if (beforeSave.Equals(afterSave))
                            {
                                encodeWanted = true;
                                sparksSaveReturnTo = returnTo;
                                customAmount = false;
                                customInterval = false;
                                sparksPlanChanged();
                            }
                            else restoreSelectionWhenReady = true;
                            status.ForeColor = RalmevelUi.Muted;
                            // A non-empty warning from ApplySparksCapability is shown, and also
                            // stored in popupMessage, only when the amount is above capAmount.
                            if (warning.Length > 0 && amount.Value > capAmount)
                            {
                                status.Text = "Saved. " + warning + ".";
                                popupMessage = warning + ".";
                            }
                            else status.Text = webViewer.StoreState == "Saved" ? "Saved. Reopening your catalog..." : "Saved locally. The catalog refresh will retry.";
                        }));
                    }
                    catch (Exception ex)
                    {
                        // The message is copied on the pool thread, and it shows in the alert
                        // colour only if the page is not stale, which is also the only case that
                        // re-enables the button.
                        string reason = ex.Message;
                        BeginInvoke(new Action(() =>
                        {
                            if (!WebViewerClient.Stale(sparksPageInstance, sparksPage))
                            {
                                sparksPageInstance = sparksPage;
                                save.Enabled = true;
                                status.ForeColor = RalmevelUi.AlertColour;
                                status.Text = "Sparks settings could not be saved: " + reason;
                            }
                        }));
                    }
                });
                return;
            };
            EventHandler layout = (object s, EventArgs e) =>
            {
                // dialSize is the page height less 360, held between 90 and 128, so a 460 pixel
                // page gives 100.
                int dialSize = Math.Max(90, Math.Min(128, page.ClientSize.Height - 360));
                // The fixed parts add up to 426 pixels; with a dial of 100, chips 30 high and help
                // text 20 high, the minimum height is 426 + 100 + 90 + 20 = 636.
                refillCard.MinimumSize = new Size(0, 56 + 254 + 8 + dialSize + 28 + 32 + presets[0].GetPreferredSize(Size.Empty).Height * 3 + 28 + refillHelp.GetPreferredSize(Size.Empty).Height + 20);
            };
            page.Resize += layout;
            sparksCloudChanged = () =>
            {
                if (WebViewerClient.Stale(sparksPageInstance, sparksPage)) return;
                sparksPageInstance = sparksPage;
                redemptionCloudState = webViewer.Panels.RedemptionProfile;
                sparksAmountsCloudState = webViewer.Panels.RedemptionAmounts;
                // When sparksAmountsTier returns 0, the maximum drops to 200, and NumericUpDown
                // lowers any higher Value to match, which raises ValueChanged.
                if (sparksAmountsTier() == 0) amount.Maximum = 200M;
                layout(null, EventArgs.Empty);
            };
            // A reload applies the cloud state before the plan constraints.
            sparksReload = () => { sparksCloudChanged(); sparksPlanChanged(); };
            // Every hook this build published is cleared when the page is disposed.
            sparksPage.Disposed += (object s, EventArgs e) => { sparksPlanChanged = null; sparksReload = null; sparksCloudChanged = null; sparksHasDraft = null; };
            sparksPage.Controls.Add(root);
            Controls.Add(sparksPage);
            // Resize has not fired for the starting size yet, so layout is run once by hand.
            layout(null, EventArgs.Empty);
            sparksPage.BringToFront();
            SyncNav();
        }

        private static SparksStepButton SparksStep(string text, string name)
        {
            // Only the text "+" makes an increasing button; any other text makes a decreasing one.
            // The text is not kept, and every button is 36 by 36.
            return new SparksStepButton(text == "+") { Size = new Size(36, 36), Margin = Padding.Empty, AccessibleName = name };
        }
    }
}
