/*
 * Builds the Sparks settings page on the main window, or brings an existing one back. On a first
 * call it reads the saved Sparks settings, creates the controls into a SparksPage object and hooks
 * that object's layout, value, resize and save handlers. It then publishes the object's SyncPlan,
 * ReloadSaved and HasDraft methods through the window's delegate fields. A later call raises the
 * page if it is showing. If a parked page survives, the call reuses that page after re-reading the
 * settings and the plan. The window's delegate fields are cleared when the page is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        // Builds the Sparks page: SparksPage holds its controls and handlers, and this wires them.
        private void OpenSparksPage()
        {
            // The page is already showing, so it is only raised.
            if (sparksPage != null) { sparksPage.BringToFront(); SyncNav(); return; }
            // A parked page is shown again after re-reading the saved settings and the plan.
            if (parkedSparks != null && !parkedSparks.IsDisposed && sparksReload != null)
            {
                // Ownership moves from the parked slot to sparksPage; clearing parkedSparks keeps
                // one panel from being held as both parked and showing.
                sparksPage = parkedSparks;
                parkedSparks = null;
                // Runs ReloadSaved and then SyncPlan, as set when the page was first built, so the
                // reused controls pick up changes made while the page was away.
                sparksReload();
                // The page may have been hidden when it was parked, so Visible is set back before
                // it is raised.
                sparksPage.Visible = true;
                sparksPage.BringToFront();
                SyncNav();
                return;
            }
            // The view object keeps every control and the saved settings, so its instance methods
            // can serve as event handlers without closures over local variables.
            SparksPage view = new SparksPage { form = this };
            view.saved = webViewer.Sparks.Read();
            view.savedPolicyKey = SparksPolicyKey(view.saved);
            // The preferred values keep the stored numbers as read, and the boxes below take them
            // only through Fit.
            view.preferredAmount = view.saved.StartingSparks;
            view.preferredInterval = view.saved.IntervalMinutes;

            // AutoScroll lets the fixed-height root scroll when the window is shorter than 660
            // pixels.
            view.page = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, Padding = new Padding(24, 18, 24, 10), AccessibleName = "Sparks settings page", AutoScroll = true };
            // Root is docked to the top at a fixed 660 pixels, so its rows do not shrink with the
            // window: 74 for the header, 62 for the save row, and the remaining 524 for the body.
            view.root = new TableLayoutPanel { Dock = DockStyle.Top, Height = 660, ColumnCount = 1, RowCount = 3, BackColor = RalmevelUi.Ink, Margin = Padding.Empty, Padding = Padding.Empty };
            RalmevelUi.Buffered(view.root);
            view.root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            view.root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            view.root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            view.root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            view.header = new PageHeader("Sparks", "One amount for starting claims and refills, in every game. Viewer balances stay as they are.") { Dock = DockStyle.Fill };
            view.root.Controls.Add(view.header, 0, 0);

            view.body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = RalmevelUi.Ink, Margin = new Padding(0, 4, 0, 0), Padding = Padding.Empty };
            view.body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The body splits into a flexible left column and a fixed 330 pixel right column for
            // the plan card.
            view.body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330F));
            view.body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            view.root.Controls.Add(view.body, 0, 1);
            view.left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = RalmevelUi.Ink, Margin = new Padding(0, 0, 16, 0), Padding = Padding.Empty };
            view.left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The amount card gets a fixed 250 pixel row, and the refill card takes whatever
            // height is left in the column.
            view.left.RowStyles.Add(new RowStyle(SizeType.Absolute, 250F));
            view.left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            view.body.Controls.Add(view.left, 0, 0);

            // Sparks per claim: the readout, the − / + stepper with its box, and the amount chips,
            // which the lock strip replaces while the plan fixes the amount.
            view.amountCard = new OverlayCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 14), Padding = new Padding(20, 14, 20, 14), AccessibleName = "Sparks per claim settings" };
            view.left.Controls.Add(view.amountCard, 0, 0);
            view.amountTitle = new OverlayTitle();
            view.amountTitle.Set("Sparks per claim", "The same amount for the starting claim and every refill.");
            view.display = new SparksAmountDisplay();
            view.amount = new NumericUpDown { Minimum = SparksSettings.MinimumAmount, Maximum = SparksSettings.MaximumAmount, AccessibleName = "Sparks per claim", ThousandsSeparator = true, TextAlign = HorizontalAlignment.Center };
            // NumericUpDown throws when Value lies outside Minimum to Maximum, so the stored
            // amount goes through Fit together with the box whose range was just set.
            view.amount.Value = Fit(view.amount, view.preferredAmount);
            PageKit.Number(view.amount);
            view.minus = new SparksStepButton(false) { AccessibleName = "Decrease Sparks per claim" };
            view.plus = new SparksStepButton(true) { AccessibleName = "Increase Sparks per claim" };
            view.minus.Click += view.StepDown;
            view.plus.Click += view.StepUp;
            view.amountChips = new List<SparksChip>();
            // From C# 5 on, each foreach pass has its own value, so each chip's lambda sets its
            // own amount: the 150 chip sets 150.
            foreach (int value in new int[] { 50, 100, 150, 200, 250, 300 })
            {
                SparksChip chip = new SparksChip(value.ToString(), value) { AccessibleName = "Set " + value + " Sparks per claim" };
                // Setting Value raises ValueChanged, so a chip click takes the same OnValueChanged
                // path as typing in the box.
                chip.Click += (object s, EventArgs e) => { view.amount.Value = Fit(view.amount, value); };
                view.amountChips.Add(chip);
            }
            view.lockStrip = new SparksLockStrip();
            view.lockStrip.Compare.Click += (object s, EventArgs e) => { OpenPlanPopup(); };
            view.amountCard.Controls.AddRange(new Control[] { view.amountTitle, view.display, view.minus, view.amount, view.plus });
            foreach (SparksChip chip in view.amountChips) view.amountCard.Controls.Add(chip);
            view.amountCard.Controls.Add(view.lockStrip);
            // The card's children are not docked, so LayoutAmountCard places them by hand on every
            // layout pass.
            view.amountCard.Layout += view.LayoutAmountCard;

            // Timed refills: the switch, the dial, the interval box and its presets.
            view.refillCard = new OverlayCard { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(20, 14, 20, 14), AccessibleName = "Timed refill settings" };
            view.left.Controls.Add(view.refillCard, 0, 1);
            view.refillTitle = new OverlayTitle();
            view.refillTitle.Set("Timed refills", "Viewers claim each refill. The timer restarts after every claim.");
            // Checked is set in the initializer, before CheckedChanged is hooked further down, so
            // the saved state raises no handler.
            view.enabled = new OverlaySwitch { Text = "Viewers can claim timed refills", AccessibleName = "Enable timed refills", Checked = view.saved.RefillEnabled };
            view.dial = new SparksRefillDial();
            view.intervalCaption = PageKit.Text("Refill every", RalmevelUi.Body, 13F);
            view.intervalCaption.TextAlign = ContentAlignment.MiddleLeft;
            view.interval = new NumericUpDown { Minimum = SparksSettings.MinimumInterval, Maximum = SparksSettings.MaximumInterval, AccessibleName = "Refill interval (minutes)", TextAlign = HorizontalAlignment.Center };
            view.interval.Value = Fit(view.interval, view.preferredInterval);
            PageKit.Number(view.interval);
            view.minutesLabel = PageKit.Text("minutes (15–120)", RalmevelUi.Muted, 12.5F);
            view.minutesLabel.TextAlign = ContentAlignment.MiddleLeft;
            view.presets = new List<SparksChip>();
            foreach (int value in new int[] { 15, 30, 45, 60, 90, 120 })
            {
                // Presets of 60, 90 and 120 read as hours (1 hr, 1.5 hr, 2 hr), and the rest read
                // as minutes, for example 45 min.
                SparksChip preset = new SparksChip(value == 60 ? "1 hr" : value == 90 ? "1.5 hr" : value == 120 ? "2 hr" : value + " min", value) { AccessibleName = "Refill every " + value + " minutes" };
                preset.Click += (object s, EventArgs e) => { view.interval.Value = Fit(view.interval, value); };
                view.presets.Add(preset);
            }
            view.refillHelp = PageKit.Text("", RalmevelUi.Muted, 12.5F);
            view.refillHelp.AccessibleName = "Sparks refill plan details";
            view.refillCard.Controls.AddRange(new Control[] { view.refillTitle, view.enabled, view.dial, view.intervalCaption, view.interval, view.minutesLabel });
            foreach (SparksChip preset in view.presets) view.refillCard.Controls.Add(preset);
            view.refillCard.Controls.Add(view.refillHelp);
            view.refillCard.Layout += view.LayoutRefillCard;

            // The right column (hidden below 900 pixels, see OnPageResize) tells what the plan allows.
            view.right = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, Margin = Padding.Empty, Padding = Padding.Empty };
            view.body.Controls.Add(view.right, 1, 0);
            // The plan card is top-docked at 228 pixels, so it keeps that height however tall the
            // right column is.
            OverlayCard planCard = new OverlayCard { Dock = DockStyle.Top, Height = 228, Padding = new Padding(18, 14, 18, 10), AccessibleName = "What your plan allows" };
            OverlayTitle planTitle = new OverlayTitle { Dock = DockStyle.Top, Height = 52 };
            planTitle.Set("What your plan allows", "Sparks per claim and the refill interval.");
            view.startHelp = PageKit.Text("", RalmevelUi.Body, 13F);
            view.startHelp.Dock = DockStyle.Fill;
            view.startHelp.AccessibleName = "Sparks plan details";
            // startHelp is added before planTitle: docking lays out the later-added Top title
            // first, and the Fill text gets the space left below it.
            planCard.Controls.Add(view.startHelp);
            planCard.Controls.Add(planTitle);
            view.right.Controls.Add(planCard);

            view.saveRow = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, Margin = Padding.Empty };
            Theme.Lock(view.saveRow);
            view.save = PageKit.Button("Save Sparks settings", RalmevelButton.Kind.Primary, "check");
            view.save.FaceHeight = 44;
            // The button is sized from its preferred size only after FaceHeight is set, so the
            // size includes the 44 pixel face.
            view.save.Size = view.save.GetPreferredSize(Size.Empty);
            view.save.Surface = RalmevelUi.Ink;
            // UseMnemonic false shows an ampersand in a status or error text as written, and
            // AutoEllipsis trims messages wider than the label.
            view.status = new Label { AutoSize = false, AutoEllipsis = true, AccessibleName = "Sparks settings status", BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Muted, Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13F), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            Theme.Lock(view.status);
            view.saveRow.Controls.AddRange(new Control[] { view.save, view.status });
            view.saveRow.Layout += view.LayoutSaveRow;
            view.save.Click += view.OnSaveClick;
            view.root.Controls.Add(view.saveRow, 0, 2);

            // The view's refresh, update and draft delegates are assigned before any change
            // handler is hooked, so the first change already finds them.
            view.refresh = view.RefreshView;
            view.update = view.UpdateEditing;
            view.sparksDraft = view.HasDraft;
            // The handlers are attached only after the initial values are in place, so setting
            // those values did not count as an edit.
            view.amount.ValueChanged += view.OnValueChanged;
            view.interval.ValueChanged += view.OnIntervalValueChanged;
            view.enabled.CheckedChanged += view.OnSettingChanged;
            view.page.Resize += view.OnPageResize;

            // The status poll, the settings sync and the update check reach the page through
            // these; they are cleared with the page so no caller touches disposed controls.
            sparksPage = view.page;
            sparksPlanChanged = view.SyncPlan;
            sparksCloudChanged = view.ReloadSaved;
            // A reload re-reads the saved settings before it applies the plan, so the plan limits
            // are checked against the fresh values.
            sparksReload = () => { view.ReloadSaved(); view.SyncPlan(); };
            sparksHasDraft = view.HasDraft;
            view.page.Disposed += (object s, EventArgs e) => { sparksPlanChanged = null; sparksReload = null; sparksCloudChanged = null; sparksHasDraft = null; };
            // The plan limits apply before the page is first shown.
            view.SyncPlan();
            // The root joins the page, and the page joins the form, only after SyncPlan, so the
            // first layout already uses the plan's limits.
            view.page.Controls.Add(view.root);
            Controls.Add(view.page);
            // Resize does not fire for the starting size, so OnPageResize is called once by hand
            // to show or hide the right column for the current width.
            view.OnPageResize(null, EventArgs.Empty);
            view.page.BringToFront();
            // On every path through this method, SyncNav runs last, after the page is in front.
            SyncNav();
        }
    }
}
