/*
 * Builds the TikTok triggers page: a plan card across the top, a create card on the left and a
 * grid of saved triggers on the right, all tied together by delegate fields assigned here. Data
 * comes in through showStatus, which carries plan limits and saved rules, and showCatalog, which
 * carries the gift list; these refill the grid and the gift list. User actions go out through call
 * or submitSave on thread-pool threads. The delegates share instance state such as catalog,
 * draftGiftId, choosingGift, editor, busy, statusGeneration and lastRules. Each delegate is
 * assigned before anything calls it, and the four update calls at the end run only once all of
 * them exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop;

internal partial class MainWindow
{
    /// <summary>
    /// One trigger card row. PaintTikTrigger insets its card 4.5px top and bottom, so a 109px row
    /// holds the 100px card its layout is measured for.
    /// </summary>
    private const int TikTokRuleRowHeight = 109;

    /// <summary>The space between the page's cards.</summary>
    private const int TikTokCardGap = 16;

    private sealed partial class TikTokTriggersPage
    {
        /// <summary>
        /// Builds the TikTok triggers page: the plan card across the top, the create card on the
        /// left and the saved triggers on the right. The page's state lives in this instance, so
        /// each page keeps its own. The first read starts when the page gets its handle.
        /// </summary>
        public Panel Build()
        {
            // With no connector the game id is empty, and openNew copies it as the gameId of every
            // new draft.
            game = owner.core.Connector == null ? "" : owner.core.Connector.Descriptor.GameId;
            // Admin-only and developer-only effects are never offered for a trigger.
            definitions = owner.core.Connector == null ? new EffectDefinition[0] : (owner.core.Connector is IEffectCatalogProvider ? ((IEffectCatalogProvider)owner.core.Connector).GetEffectCatalog() : owner.core.Connector.GetAvailableEffects()).Where(x => !x.AdminOnly && !x.DeveloperOnly).ToArray();
            // Starts empty for each Build. showCatalog refills this same list, and the editor
            // receives this instance.
            catalog = new List<Dictionary<string, object>>();
            // Ordinal comparison, so kind ids must match exactly. Empty together with planKnown
            // false, lockNote reports that the plan is still loading.
            allowedKinds = new HashSet<string>(StringComparer.Ordinal);
            draftGiftId = "";
            // -1 means no hovered row and no hovered pill. The mouse handlers compare against
            // these before invalidating rows.
            hoverRow = hoverPill = -1;

            page = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, Padding = Padding.Empty, AccessibleName = "TikTok triggers" };
            // The two columns split 40/60. The top row is fixed at 112px for the plan card, and
            // the second row takes the remaining height.
            var frame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = RalmevelUi.Ink, Margin = Padding.Empty, Padding = Padding.Empty };
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(frame);

            // The bottom margin is the gap between the plan card and the two cards beneath it.
            planCard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, TikTokCardGap) };
            planBadge = new TikPlanBadge();
            // Summary of an empty plan, shown until the first status read supplies a real one.
            planText = new TikPlanDetails { Text = TikTokPlanSummary(new Dictionary<string, object>()), AccessibleName = "TikTok plan status" };
            planCard.Controls.AddRange(new Control[] { planBadge, planText });
            planCard.Arrange += LayoutPlanCard;
            planCard.Paint += PaintPlanCard;

            // The right margin is the gap between the create card and the triggers card.
            createCard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, TikTokCardGap, 0), Heading = "Create a trigger" };
            kind = new DarkThemedCombo { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "TikTok trigger type" };
            // Id keeps the kind id. Name can later gain a plan suffix in showStatus.
            foreach (string value in TikTokTriggerKinds) kind.Items.Add(new TikChoice { Id = value, Name = TikTokTriggerName(value) });
            kind.SelectedIndex = 0;
            PageKit.Combo(kind);
            // updateView and updateKind read the chosen kind through this delegate, not through
            // the combo directly.
            selectedKind = GetSelectedKind;
            refresh = PageKit.Button("Refresh gifts", RalmevelButton.Kind.Ghost, null);
            refresh.AccessibleName = "Refresh TikTok gifts";
            search = new TextBox { AccessibleName = "Search TikTok gifts" };
            searchField = new RalmevelField(search, "search", null, false);
            RalmevelUi.Cue(search, "Search gifts by name or ID");
            giftInfo = PageKit.Text("Loading gifts…", RalmevelUi.Muted, 12f);
            giftInfo.AutoEllipsis = true;
            giftInfo.AccessibleName = "TikTok gift catalog status";
            gifts = new TikTokGiftList { BackColor = RalmevelUi.Card, ForeColor = RalmevelUi.Cream, BorderStyle = BorderStyle.None, Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f), AccessibleName = "TikTok gift catalog" };
            Theme.Lock(gifts);
            RalmevelUi.DarkScrollbars(gifts);
            giftPreview = new TikGiftPicture { SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Selected gift image" };
            bundleSummary = PageKit.Text("", RalmevelUi.Body, 13f);
            bundleSummary.AutoEllipsis = true;
            bundleSummary.TextAlign = ContentAlignment.MiddleLeft;
            bundleSummary.AccessibleName = "TikTok gift trigger summary";
            bundleButton = PageKit.Button("+ Add gift trigger", RalmevelButton.Kind.Primary, null);
            bundleButton.AccessibleName = "Open TikTok gift trigger";
            backToEditor = PageKit.Button("Back to trigger", RalmevelButton.Kind.Ghost, null);
            backToEditor.AccessibleName = "Back to TikTok trigger editor";
            backToEditor.Visible = false;
            note = PageKit.Text("", RalmevelUi.Muted, 12.5f);
            note.AccessibleName = "TikTok trigger help";
            // updateView shows or hides these controls as one group, together with note.
            giftControls = new Control[] { refresh, searchField, giftInfo, gifts, giftPreview, bundleSummary, bundleButton };
            createCard.Controls.AddRange(new Control[] { kind, backToEditor });
            createCard.Controls.AddRange(giftControls);
            createCard.Controls.Add(note);
            createCard.Arrange += LayoutCreateCard;
            createCard.Paint += PaintCreateCard;

            rulesCard = new RoundCard { Dock = DockStyle.Fill, Margin = Padding.Empty, Heading = "Your triggers" };
            rulesCount = PageKit.Text("", RalmevelUi.Muted, 13f);
            rulesCount.TextAlign = ContentAlignment.MiddleLeft;
            rulesCount.AccessibleName = "TikTok trigger count";
            editTrigger = PageKit.Button("Edit", RalmevelButton.Kind.Ghost, null);
            editTrigger.AccessibleName = "Edit selected TikTok trigger";
            disable = PageKit.Button("Turn off", RalmevelButton.Kind.Ghost, null);
            disable.AccessibleName = "Turn off selected TikTok mapping";
            // The label flips between Turn off and Turn on, so the button keeps the wider width.
            disable.Width = Math.Max(disable.Width, PageKit.Button("Turn on", RalmevelButton.Kind.Ghost, null).Width);
            remove = PageKit.Button("Remove", RalmevelButton.Kind.Ghost, null);
            remove.AccessibleName = "Remove selected TikTok trigger";
            status = PageKit.Text("", RalmevelUi.Muted, 12.5f);
            status.AutoEllipsis = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.AccessibleName = "TikTok trigger status";
            // Multi-select lets Turn off and Remove act on several rows, while updateDisable
            // enables Edit only for exactly one row.
            rules = new TikCardGrid { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, RowHeadersVisible = false, AccessibleName = "TikTok triggers" };
            PageKit.Grid(rules);
            RalmevelUi.DarkScrollbars(rules);
            rules.ColumnHeadersVisible = false;
            rules.CellBorderStyle = DataGridViewCellBorderStyle.None;
            rules.RowTemplate.Height = TikTokRuleRowHeight;
            rules.ShowCellToolTips = true;
            // The selection colour matches the card, so selection shows only through the selected
            // flag that PaintTikTrigger draws.
            rules.DefaultCellStyle.SelectionBackColor = RalmevelUi.Card;
            // The whole trigger card is painted in the Effect cell. The other columns only carry
            // the rule's values for tooltips and accessibility.
            rules.Columns.Add(new DataGridViewImageColumn { Name = "gift", HeaderText = "", DefaultCellStyle = new DataGridViewCellStyle { NullValue = null } });
            rules.Columns.Add(new DataGridViewImageColumn { Name = "art", HeaderText = "", DefaultCellStyle = new DataGridViewCellStyle { NullValue = null } });
            foreach (string name in new[] { "Trigger", "Every", "Effect", "Amount", "Enabled", "Game", "Plan note" }) rules.Columns.Add(name, name);
            // Only Effect stays visible; it fills the width and is painted as the whole card.
            foreach (DataGridViewColumn column in rules.Columns) column.Visible = column.Name == "Effect";
            rules.Columns["Effect"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            rules.CellFormatting += FormatRuleCell;
            rulesCard.Controls.AddRange(new Control[] { rulesCount, editTrigger, disable, remove, rules, status });
            rulesCard.Arrange += LayoutRulesCard;

            frame.Controls.Add(planCard, 0, 0);
            frame.SetColumnSpan(planCard, 2);
            frame.Controls.Add(createCard, 0, 1);
            frame.Controls.Add(rulesCard, 1, 1);

            // A long pop-up delay leaves time to read a tooltip that lists many effects.
            bundleTip = new ToolTip { AutoPopDelay = 20000 };
            // The tooltip is disposed together with the page.
            page.Disposed += DisposeBundleTip;
            // Both the cell painter and showCatalog build trigger views through this delegate.
            describe = DescribeTrigger;

            rules.CellPainting += (s, e) =>
            {
                // Skips the header row (-1) and every column except Effect.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || rules.Columns[e.ColumnIndex].Name != "Effect") return;
                DataGridViewRow row = rules.Rows[e.RowIndex];
                DataGridViewCell cell = row.Cells["Effect"];
                // The view is cached in the cell Tag. A row with no cached view builds it from the
                // rule in the row Tag on first paint, and showCatalog replaces it later.
                var view = cell.Tag as TikTriggerView;
                if (view == null)
                {
                    var rule = row.Tag as Dictionary<string, object>;
                    if (rule != null) { view = describe(rule); cell.Tag = view; }
                }
                if (view == null)
                {
                    // A row with no rule is painted as a blank card-coloured cell.
                    using (var brush = new SolidBrush(RalmevelUi.Card)) e.Graphics.FillRectangle(brush, e.CellBounds);
                    e.Handled = true;
                    return;
                }
                bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
                // Focus is only drawn when the row is selected and the grid has focus. allGames
                // and the pill hover state are passed through to the painter.
                PaintTikTrigger(e.Graphics, e.CellBounds, view, selected, hoverRow == e.RowIndex, selected && rules.Focused, allGames, hoverPill == e.RowIndex);
                e.Handled = true;
            };
            rules.Paint += (s, e) =>
            {
                // The empty-state art draws only when there are no rows. lastRules is null before
                // any rules have been read, and also after showCatalog or an effect-limit change,
                // so "Loading" can show again briefly.
                if (rules.Rows.Count > 0) return;
                Rectangle area = rules.ClientRectangle;
                // The 96px art sits about centred. For example, a 400px-high area gives top =
                // max(8, 200 - 96) = 104, the headline at 208 and the hint at 236. A 100px area
                // clamps top to 8.
                int top = Math.Max(8, area.Height / 2 - 96);
                RalmevelUi.DrawRalmevel(e.Graphics, lastRules == null ? "waving" : "napping", new Rectangle(area.Width / 2 - 48, top, 96, 96));
                RalmevelUi.Line(e.Graphics, lastRules == null ? "Loading your triggers…" : "No triggers yet", RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 16f), RalmevelUi.Cream, new Rectangle(0, top + 104, area.Width, 26), 0f, false, true);
                RalmevelUi.Line(e.Graphics, "Pick a gift or an event on the left, then choose the effects it sends.", RalmevelUi.FontOf(RalmevelFace.BodyBold, 13f), RalmevelUi.Muted, new Rectangle(12, top + 132, Math.Max(10, area.Width - 24), 20), 0f, false, true);
            };
            rules.CellMouseEnter += (s, e) =>
            {
                // Only the previous and new rows are invalidated. Both are bounds-checked because
                // rows may have been removed since they were stored.
                if (e.RowIndex == hoverRow) return;
                int old = hoverRow;
                hoverRow = e.RowIndex;
                if (old >= 0 && old < rules.Rows.Count) rules.InvalidateRow(old);
                if (hoverRow >= 0 && hoverRow < rules.Rows.Count) rules.InvalidateRow(hoverRow);
            };
            // Hit-tests the on/off state pill inside the Effect cell. Inflate(6, 6) adds 6px on
            // every side, so a 40x20 pill becomes a 52x32 target.
            onPill = (rowIndex, point) =>
            {
                if (rowIndex < 0 || rowIndex >= rules.Rows.Count) return false;
                var view = rules.Rows[rowIndex].Cells["Effect"].Tag as TikTriggerView;
                if (view == null) return false;
                Rectangle state = TikStateBounds(rules.GetCellDisplayRectangle(rules.Columns["Effect"].Index, rowIndex, false), view.Enabled);
                state.Inflate(6, 6);
                return state.Contains(point);
            };
            rules.MouseMove += (s, e) =>
            {
                DataGridView.HitTestInfo hit = rules.HitTest(e.X, e.Y);
                // pill is the row index when the pointer is over that row's pill, otherwise -1.
                int pill = hit.RowIndex >= 0 && onPill(hit.RowIndex, e.Location) ? hit.RowIndex : -1;
                if (pill == hoverPill) return;
                int old = hoverPill;
                hoverPill = pill;
                if (old >= 0 && old < rules.Rows.Count) rules.InvalidateRow(old);
                if (pill >= 0) rules.InvalidateRow(pill);
                // The hand cursor shows only while over a pill.
                rules.Cursor = pill >= 0 ? Cursors.Hand : Cursors.Default;
            };
            rules.MouseLeave += (s, e) =>
            {
                // Pill hover and row hover are cleared separately. The pill is cleared first so
                // the cursor is reset even when no row is hovered.
                int oldPill = hoverPill;
                if (oldPill >= 0)
                {
                    hoverPill = -1;
                    rules.Cursor = Cursors.Default;
                    if (oldPill < rules.Rows.Count) rules.InvalidateRow(oldPill);
                }
                int old = hoverRow;
                if (old < 0) return;
                hoverRow = -1;
                if (old < rules.Rows.Count) rules.InvalidateRow(old);
            };
            // The empty-state drawing is centred on the client size, so it must be repainted after
            // a resize while the grid has no rows.
            rules.Resize += (s, e) => { if (rules.Rows.Count == 0) rules.Invalidate(); };

            updateBundle = () =>
            {
                // Clamps the slot count to the range 1 to TikTokGiftEffectLimit. A plan value of 0
                // gives 1, which produces the "1 effect on your plan" text, and a value above the
                // limit gives the limit.
                int maxEffectSlots = Math.Max(1, Math.Min(TikTokGiftEffectLimit, owner.tikTokEffectsPerTrigger));
                string amountLimit = maxEffectSlots > 1 ? "Up to " + maxEffectSlots + " effects" : "1 effect on your plan";
                var gift = catalog.FirstOrDefault(IsDraftGift);
                // Falls back to "Gift #" plus the id when the draft gift is not in the catalog,
                // for example before the catalog has loaded.
                string title = gift == null ? "Gift #" + draftGiftId : Convert.ToString(gift["name"]);
                bool hasGiftChoice = gifts.SelectedItem != null;
                // Three states: choosing a gift for the open editor, no gift selected in the list,
                // or a gift selected.
                bundleSummary.Text = choosingGift ? (String.IsNullOrEmpty(draftGiftId) ? "Click a gift to use it" : title + "\nfor this trigger") : !hasGiftChoice ? "Click a gift, then\nUse this gift." : title + "\n" + amountLimit;
                giftPreview.Kind = "gift";
                giftPreview.Image = String.IsNullOrEmpty(draftGiftId) ? null : owner.GiftThumb(draftGiftId);
                string bundleText = (choosingGift || hasGiftChoice) ? "Use this gift" : "+ Add gift trigger";
                // The button is resized only when its text changes.
                if (bundleButton.Text != bundleText) { bundleButton.Text = bundleText; bundleButton.Size = bundleButton.GetPreferredSize(Size.Empty); }
                bundleTip.SetToolTip(bundleSummary, maxEffectSlots > 1 ? "Choose up to " + maxEffectSlots + " effects for this trigger." : "This trigger sends one effect on your plan. Ultimate allows up to " + TikTokGiftEffectLimit + ".");
                // The summary text and button size may have changed, so the card is laid out
                // again.
                createCard.PerformLayout();
            };
            // Selected rules in grid order. Rows without a rule in their Tag are skipped.
            selectedRules = () => rules.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.Tag as Dictionary<string, object>).Where(r => r != null).ToList();
            updateDisable = () =>
            {
                var selected = selectedRules();
                bool any = selected.Count > 0;
                bool enabledSelected = selected.Any(r => TikFlag(r, "enabled"));
                // "Turn on" shows only when every selected rule is off. With one enabled and one
                // disabled row selected, the label stays "Turn off".
                string label = any && !enabledSelected ? "Turn on" : "Turn off";
                if (disable.Text != label) { disable.Text = label; disable.AccessibleName = label + " selected TikTok mapping"; }
                // While a command is busy, every row action and the gift button are disabled.
                disable.Enabled = !busy && any;
                editTrigger.Enabled = !busy && selected.Count == 1;
                remove.Enabled = !busy && any;
                bundleButton.Enabled = !busy;
            };
            rules.SelectionChanged += (s, e) => updateDisable();
            updateView = () =>
            {
                // editing means an editor is open and not in gift-choosing mode. The gift pane
                // shows while choosing a gift, or when no editor is open and the gift kind is
                // selected.
                bool editing = editor != null && !choosingGift;
                bool gift = !editing && (choosingGift || selectedKind() == "gift");
                // Each Visible value is compared before it is set, so unchanged controls are not
                // touched.
                foreach (Control c in giftControls) if (c.Visible != gift) c.Visible = gift;
                if (note.Visible != gift) note.Visible = gift;
                if (editor != null && editor.View.Visible != editing) editor.View.Visible = editing;
                // The type combo is hidden while choosing a gift or editing an existing rule. It
                // stays visible for a new rule.
                bool showType = !choosingGift && (editor == null || editor.IsNew);
                if (kind.Visible != showType) kind.Visible = showType;
                if (backToEditor.Visible != choosingGift) backToEditor.Visible = choosingGift;
                string heading = choosingGift ? "Choose a gift" : editor != null && !editor.IsNew ? "Edit trigger" : "Create a trigger";
                if (createCard.Heading != heading) createCard.Heading = heading;
                createCard.PerformLayout();
                createCard.Invalidate();
            };
            lockNote = triggerKind =>
            {
                // Returns null when the kind is allowed. Once the plan is known, likes needs Pro
                // or Ultimate and any other locked kind needs Ultimate. Before the plan is known,
                // every kind gets the waiting message.
                if (planKnown) return allowedKinds.Contains(triggerKind) ? null : TikTokTriggerName(triggerKind) + " requires " + (triggerKind == "likes" ? "Pro or Ultimate" : "Ultimate") + ". You can save it disabled.";
                return "Waiting for your plan. You can prepare a disabled trigger; connect to verify access.";
            };
            updateKind = () =>
            {
                string selected = selectedKind();
                bool isGift = selected == "gift";
                // Chained assignment: the gift list and the search box are enabled or disabled
                // together.
                gifts.Enabled = search.Enabled = isGift || choosingGift;
                int maxEffectSlots = Math.Max(1, Math.Min(TikTokGiftEffectLimit, owner.tikTokEffectsPerTrigger));
                string effectsSummary = isGift
                    ? (maxEffectSlots > 1 ? "Click a gift and press Use this gift, then choose up to " + maxEffectSlots + " effects. Each trigger uses one slot; switch one off to free its slot." : "Click a gift and press Use this gift, then choose its effect. Each trigger uses one slot; switch one off to free it. Ultimate allows up to " + TikTokGiftEffectLimit + " effects per trigger.")
                    : "Each trigger uses one slot; switch one off to free its slot.";
                note.ForeColor = RalmevelUi.Muted;
                note.Text = lockNote(selected) ?? effectsSummary;
                // The editor's note reflects its own kind's lock and is left alone while the
                // editor reports that it is saving.
                if (editor != null && !editor.Saving()) editor.ShowNote(lockNote(editor.Kind));
                // updateKind finishes with updateBundle and updateView, so a caller gets all three
                // refreshed.
                updateBundle();
                updateView();
            };
            filter = () =>
            {
                // The flag makes gifts.SelectedIndexChanged ignore the clear-and-reselect below,
                // so draftGiftId is not overwritten. The previous value is restored afterwards, so
                // a nested call keeps the outer setting.
                bool wasLoading = loadingGiftSelection;
                loadingGiftSelection = true;
                gifts.BeginUpdate();
                try
                {
                    gifts.Items.Clear();
                    // Case-insensitive substring match over "name id", so "12" finds gift id 12 as
                    // well as any name containing 12. An empty search matches every gift. Results
                    // are sorted by diamonds ascending, then by name.
                    foreach (var gift in catalog.Where(x => (Convert.ToString(x["name"]) + " " + Convert.ToString(x["id"])).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => Convert.ToInt32(x["diamonds"])).ThenBy(x => Convert.ToString(x["name"])))
                        gifts.Items.Add(new TikChoice { Id = Convert.ToString(gift["id"]), Name = Convert.ToString(gift["name"]) + " · " + TikCoins(gift) + " · #" + gift["id"] });
                    // Reselects the draft gift if it survived the filter; otherwise the list is
                    // left with no selection.
                    foreach (TikChoice item in gifts.Items) { if (item.Id == draftGiftId) { gifts.SelectedItem = item; break; } }
                }
                finally { gifts.EndUpdate(); loadingGiftSelection = wasLoading; }
            };
            gifts.SelectedIndexChanged += (s, e) =>
            {
                if (loadingGiftSelection) return;
                TikChoice selected = gifts.SelectedItem as TikChoice;
                if (selected == null) return;
                // A user pick becomes the draft gift that new gift triggers and the preview use.
                draftGiftId = selected.Id;
                updateBundle();
            };
            // updateBundle also runs because the filter may have dropped the selected gift.
            search.TextChanged += (s, e) => { filter(); updateBundle(); };

            showStatus = data =>
            {
                // The plan block runs only when a plan is present. Rules are read from
                // data["rules"] on every status.
                if (data.ContainsKey("plan"))
                {
                    var plan = (Dictionary<string, object>)data["plan"];
                    bool restricted = TikFlag(plan, "connectionBlocked");
                    // allGames follows the connectionBlocked flag. It changes the card heading and
                    // is passed to every painted trigger.
                    if (allGames != restricted) { allGames = restricted; rulesCard.Heading = allGames ? "Your saved triggers" : "Your triggers"; rulesCard.PerformLayout(); }
                    string summary = TikTokPlanSummary(plan);
                    if (planText.Text != summary) planText.Text = summary;
                    // Prefers triggerLimit and falls back to giftMappingLimit. The active count
                    // below does the same with activeTriggers and activeGiftMappings.
                    object limit = plan.ContainsKey("triggerLimit") ? PlanValue(plan, "triggerLimit") : PlanValue(plan, "giftMappingLimit");
                    int? intLimit = null;
                    // A value that cannot be converted leaves intLimit null, and the badge
                    // receives null.
                    if (limit != null) { try { intLimit = Convert.ToInt32(limit); } catch (InvalidCastException) { } catch (OverflowException) { } catch (FormatException) { } }
                    planBadge.Set(Convert.ToString(PlanValue(plan, "tier")), plan.ContainsKey("activeTriggers") ? PlanNumber(plan, "activeTriggers") : PlanNumber(plan, "activeGiftMappings"), intLimit, TikFlag(plan, "connectionBlocked"), true);
                    // A missing or unconvertible effect limit keeps the full
                    // TikTokGiftEffectLimit.
                    int serverEffectLimit = TikTokGiftEffectLimit;
                    object effectLimit = PlanValue(plan, "effectsPerTrigger");
                    // Clamped to the range 1 to TikTokGiftEffectLimit. With a limit of 5, a server
                    // value of 8 gives 5 and a value of 0 gives 1.
                    if (effectLimit != null) { try { serverEffectLimit = Math.Max(1, Math.Min(TikTokGiftEffectLimit, Convert.ToInt32(effectLimit))); } catch (InvalidCastException) { } catch (OverflowException) { } catch (FormatException) { } }
                    // Clearing lastRules stops the unchanged-rules shortcut below, so the rows are
                    // repainted for the new limit.
                    if (serverEffectLimit != owner.tikTokEffectsPerTrigger) { owner.tikTokEffectsPerTrigger = serverEffectLimit; lastRules = null; updateKind(); updateBundle(); }
                    var names = TikTokAllowedKinds(plan);
                    // An empty allowed set is treated as an unknown plan.
                    bool knownPlan = names.Count > 0;
                    // The change is detected before the new values are stored.
                    bool accessChanged = planKnown != knownPlan || !allowedKinds.SetEquals(names);
                    allowedKinds = names;
                    planKnown = knownPlan;
                    if (accessChanged)
                    {
                        // Locked kinds get a " · Pro" or " · Ultimate" suffix. Refresh makes the
                        // combo redraw the renamed items.
                        foreach (TikChoice existing in kind.Items) existing.Name = TikTokTriggerName(existing.Id) + (planKnown && !allowedKinds.Contains(existing.Id) ? " · " + (existing.Id == "likes" ? "Pro" : "Ultimate") : "");
                        kind.Refresh();
                        updateKind();
                    }
                }
                owner.ApplyTikTokStatus(data);
                // The key joins allGames with the serialized rules. An identical poll only
                // refreshes the buttons and returns, so the grid is not rebuilt every two seconds.
                string key = allGames + new JavaScriptSerializer().Serialize(data["rules"]);
                if (key == lastRules) { updateDisable(); return; }
                lastRules = key;
                var fresh = ((System.Collections.IEnumerable)data["rules"]).Cast<Dictionary<string, object>>().Where(IsDuskGame).ToList();
                var painter = new RowPainter { triggersPage = this, idOf = RowId };
                // Redraw in place while the trigger list is the same.
                bool samePage = fresh.Count == rules.Rows.Count;
                // The page counts as the same only when the count and every row id match in order.
                // Then the rows are repainted in place, and selection and scroll stay untouched.
                for (int i = 0; samePage && i < fresh.Count; i++) samePage = painter.idOf(rules.Rows[i]) == Convert.ToString(fresh[i]["id"]);
                if (samePage) { for (int i = 0; i < fresh.Count; i++) painter.Paint(rules.Rows[i], fresh[i]); }
                else
                {
                    // Otherwise the selected ids, the current row and the first visible index are
                    // remembered, the rows are rebuilt, and those are restored by id.
                    var keepSelection = new HashSet<string>(rules.SelectedRows.Cast<DataGridViewRow>().Select(painter.idOf).Where(IsNotNull));
                    var current = new CurrentRowMatch { painter = painter, triggersPage = this, currentId = rules.CurrentRow == null ? null : painter.idOf(rules.CurrentRow) };
                    int firstVisible = rules.Rows.Count > 0 ? Math.Max(0, rules.FirstDisplayedScrollingRowIndex) : 0;
                    rules.Rows.Clear();
                    foreach (Dictionary<string, object> r in fresh) painter.Paint(rules.Rows[rules.Rows.Add()], r);
                    DataGridViewRow curr = rules.Rows.Cast<DataGridViewRow>().FirstOrDefault(current.Matches);
                    if (curr != null) rules.CurrentCell = curr.Cells["Effect"];
                    rules.ClearSelection();
                    foreach (DataGridViewRow row in rules.Rows) if (keepSelection.Contains(painter.idOf(row))) row.Selected = true;
                    // The scroll position is clamped to the last row, and an
                    // InvalidOperationException from setting it is ignored.
                    if (rules.Rows.Count > 0) try { rules.FirstDisplayedScrollingRowIndex = Math.Min(firstVisible, rules.Rows.Count - 1); } catch (InvalidOperationException) { }
                }
                // Gift ids used by this game's gift triggers go to the gift list. The count skips
                // rows without a view or rule, so three rows with one off end in " · 1 off".
                var used = new HashSet<string>(StringComparer.Ordinal);
                int rowCount = 0, off = 0;
                foreach (DataGridViewRow row in rules.Rows)
                {
                    var cellView = row.Cells["Effect"].Tag as TikTriggerView;
                    var rule = row.Tag as Dictionary<string, object>;
                    if (cellView != null && rule != null)
                    {
                        if (cellView.Kind == "gift" && !cellView.OtherGame) used.Add(Convert.ToString(rule["giftId"]));
                        rowCount++;
                        if (!cellView.Enabled) off++;
                    }
                }
                gifts.SetUsed(used);
                string countText = rowCount == 0 ? "" : TikPlural(rowCount, "trigger", "triggers") + (off > 0 ? " · " + off + " off" : "");
                if (rulesCount.Text != countText) rulesCount.Text = countText;
                rules.Invalidate();
                updateDisable();
            };
            // One place for every request this page makes. A status poll is dropped while a command is
            // running or while another poll is still in flight, and a command is dropped while busy, so at
            // most one command and one poll run at a time and repeated clicks never queue up. The
            // generation and account context are captured on the UI thread; CommandRequest compares them
            // when the answer lands.
            call = (command, data, done) =>
            {
                bool statusRead = command == "status";
                // A command sets busy and increments statusGeneration, so a poll started earlier
                // carries an older generation.
                if (busy || (statusRead && statusPending)) return;
                if (statusRead) statusPending = true;
                else { busy = true; statusGeneration++; updateDisable(); }
                // A null data argument is replaced with an empty dictionary before the request is
                // queued.
                var request = new CommandRequest { triggersPage = this, statusRead = statusRead, generation = statusGeneration, requestContext = owner.CurrentPageAccountContext(), command = command, data = data ?? new Dictionary<string, object>(), done = done };
                ThreadPool.QueueUserWorkItem(request.Run);
            };
            // report writes into the status label under the grid, in the SelectText colour.
            report = text => { status.ForeColor = RalmevelUi.SelectText; status.Text = text; };
            showCatalog = data =>
            {
                catalog.Clear(); // NOT a new list: the trigger editor holds this very instance, so a rebind would leave the trigger editor searching a snapshot from when it opened.
                foreach (Dictionary<string, object> gift in (System.Collections.IEnumerable)data["gifts"]) catalog.Add(gift);
                filter();
                updateBundle();
                // Images are requested for every catalog gift, not only the filtered ones.
                gifts.LoadImages(catalog.Select(g => Convert.ToString(g["id"])));
                // Clearing lastRules makes the next status rebuild instead of taking the shortcut.
                // The loop below rebuilds each row's view now, so gift names and art follow the
                // new catalog.
                lastRules = null;
                foreach (DataGridViewRow row in rules.Rows)
                {
                    var r = row.Tag as Dictionary<string, object>;
                    if (r == null) continue;
                    var view = describe(r);
                    var art = row.Cells["Effect"];
                    art.Tag = view; art.Value = view.Accessible; art.ToolTipText = view.Tooltip;
                    row.Cells["Trigger"].Value = view.EventName;
                    // The gift column carries art only for gift triggers.
                    row.Cells["gift"].Value = view.Kind == "gift" ? view.Art : null;
                }
                rules.Invalidate();
                giftInfo.Text = TikPlural(catalog.Count, "gift", "gifts") + " · search by name or ID · click a gift, then Use this gift";
            };
            closeEditor = () =>
            {
                // Does nothing without an editor. Otherwise the editor's view is removed and
                // disposed, and gift-choosing mode ends with it.
                if (editor == null) return;
                Panel discarded = editor.View;
                editor = null;
                choosingGift = false;
                createCard.Controls.Remove(discarded);
                discarded.Dispose();
                updateBundle();
                updateView();
            };
            // Returns true with no editor or no unsaved changes. Otherwise it asks, with No as the
            // default button.
            confirmDiscard = () => editor == null || !editor.Dirty() || MessageBox.Show(owner, "Discard the changes to this trigger?", "TikTok trigger", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            submitSave = (rule, complete) =>
            {
                // Invalidate the result the moment the save is issued; the read that carries the
                // answer may have started before this save committed.
                statusGeneration++;
                // The save bypasses busy and call. complete runs on the pool thread with the
                // response, or with the exception message when the command throws.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Dictionary<string, object> response = null;
                    string error = null;
                    try { response = owner.webViewer.TikTokCommand("save", new Dictionary<string, object> { { "rule", rule } }); }
                    catch (Exception ex) { error = ex.Message; }
                    complete(response, error);
                });
            };
            openEditor = draft =>
            {
                // An open editor blocks opening another while it is saving. Otherwise the user
                // confirms the discard before it is closed.
                if (editor != null) { if (editor.Saving() || !confirmDiscard()) return; closeEditor(); }
                // The editor gets the shared catalog list and the callbacks it uses to save,
                // finish, cancel and take a gift.
                editor = owner.BuildTikTokTriggerEditor(draft, catalog, definitions, KindAllowed, submitSave, EditorSaved, EditorCanceled, AdoptGift);
                createCard.Controls.Add(editor.View);
                editor.View.BringToFront();
                editor.ShowNote(lockNote(editor.Kind));
                updateView();
                editor.FocusFirst();
            };
            // A null id marks a new rule. giftId is filled only for gift triggers, the threshold
            // starts at 1, the rule starts enabled and the effects list starts empty.
            openNew = triggerKind => openEditor(new Dictionary<string, object> { { "id", null }, { "kind", triggerKind }, { "gameId", game }, { "giftId", triggerKind == "gift" ? draftGiftId : "" }, { "threshold", 1 }, { "triggerName", "" }, { "commentText", "" }, { "enabled", true }, { "effects", new object[0] } });
            useGift = () =>
            {
                TikChoice selected = gifts.SelectedItem as TikChoice;
                if (selected == null) return;
                draftGiftId = selected.Id;
                // In gift-choosing mode the chosen gift goes to the open editor and the editor
                // regains focus; no new trigger is started.
                if (choosingGift && editor != null) { editor.SetGift(selected.Id); choosingGift = false; updateBundle(); updateKind(); editor.FocusFirst(); return; }
                openNew("gift");
            };
            // With a gift selected, the gift is used. With none selected and no choosing in
            // progress, a new gift trigger opens with the current draftGiftId.
            bundleButton.Click += (s, e) => { if (gifts.SelectedItem != null) useGift(); else if (!choosingGift) openNew("gift"); };
            gifts.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                int index = gifts.IndexFromPoint(e.Location);
                if (index < 0) return;
                // Setting the index raises SelectedIndexChanged, which stores the draft gift.
                // updateBundle also runs for clicks on the already-selected item, which raise no
                // change.
                gifts.SelectedIndex = index;
                updateBundle();
            };
            // Enter acts as Use this gift, and SuppressKeyPress keeps the key from reaching
            // KeyPress.
            gifts.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && gifts.SelectedItem != null) { useGift(); e.Handled = e.SuppressKeyPress = true; } };

            kind.SelectedIndexChanged += KindChanged;
            refresh.Click += RefreshClicked;
            backToEditor.Click += StopChoosingGift;
            editTrigger.Click += EditClicked;
            disable.Click += DisableClicked;
            remove.Click += RemoveClicked;
            rules.CellDoubleClick += RuleDoubleClicked;
            rules.CellMouseClick += RuleMouseClicked;
            rules.KeyDown += RulesKeyDown;
            rules.ItemActivated += EditCurrentRule;
            // Status is read every two seconds while the page can be seen.
            timer = new System.Windows.Forms.Timer { Interval = 2000 };
            timer.Tick += StatusTimerTicked;
            // The first catalog read starts once the page has a handle.
            page.HandleCreated += LoadCatalog;
            page.VisibleChanged += PageResumed;
            page.Disposed += PageDisposed;
            // Sets the initial state now that every delegate these calls reach has been assigned.
            updateView();
            updateKind();
            updateBundle();
            updateDisable();
            return page;
        }
    }
}
