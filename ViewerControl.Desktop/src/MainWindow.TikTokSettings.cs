// Kept out of the build (ViewerControl.csproj, README): the older TikTok triggers page, moved here
// unchanged from MainWindow.TikTokHelpers.cs. The built page is TikTokTriggersPage.Build (MainWindow.TikTokPage.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Builds the TikTok triggers page as one panel whose controls talk only through the local
        /// variables and lambdas declared below. Data enters through loadPlan, which asks the
        /// server for the mappings of the current game and hands the reply to showCatalog. That
        /// method refills the gift catalog, the allowed trigger kinds, the plan text and the rules
        /// grid. User actions on the left card open the trigger editor; actions on the right card
        /// send save or delete calls one at a time through runBatch, and each reply that carries a
        /// plan is fed back into showCatalog.
        /// </summary>
        private Panel BuildTikTokSettings(string initialEffect) {
            var page = new Panel { Dock = DockStyle.Fill, BackColor = RalmevelUi.Ink, ForeColor = RalmevelUi.Body, Padding = Padding.Empty, AccessibleName = "TikTok connections and effects" };

            // Three rows: 76 px for the header, 112 px for the plan card, and whatever height is
            // left for the create and rules cards.
            var frame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = RalmevelUi.Ink, Margin = Padding.Empty };
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(frame);

            // Without a connector the subtitle reads "your game", and SetGame on the next line is
            // skipped.
            var gameName = core.Connector == null ? "your game" : core.Connector.Descriptor.DisplayName;
            var header = new PageHeader("TikTok triggers", gameName + "  ·  Turn LIVE gifts and events into effects") { Dock = DockStyle.Fill };
            if (core.Connector != null) header.SetGame(core.Connector.Descriptor.GameId, core.Connector.Descriptor.DisplayName);
            // Clicking the header cover opens the game picker for the "tiktok" page.
            header.CoverClicked += (s, e) => OpenGamePicker("tiktok");
            RegisterTikTokHeader(header);
            frame.Controls.Add(header, 0, 0);

            var planCard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 16) };
            frame.Controls.Add(planCard, 0, 1);
            var planBadge = new TikPlanBadge();
            var planText = new TikPlanDetails { Text = "Loading plan...", AccessibleName = "TikTok plan status" };
            planCard.Controls.AddRange(new Control[] { planBadge, planText });
            // The badge takes an 82 px strip on the left. The details start at x 108 and end 16 px
            // short of the right edge: on a 600 px card the text is 476 px wide and ends at 584.
            planCard.Arrange += (s, e) => {
                planBadge.Bounds = new Rectangle(0, 0, 82, planCard.Height);
                planText.Bounds = new Rectangle(108, 6, planCard.Width - 124, planCard.Height - 12);
            };
            // Draws a faint 22 px ring centred 18 px right of the badge and level with the middle
            // of the plan text. With the badge ending at 82, the centre is x 100 and the ring
            // spans 89 to 111.
            planCard.Paint += (s, e) => {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var axis = planText.Top + planText.Height / 2;
                var centre = new PointF(planBadge.Right + 18f, axis);
                using (var ring = new Pen(Color.FromArgb(45, 31, 41, 55), 2f))
                    e.Graphics.DrawEllipse(ring, centre.X - 11, centre.Y - 11, 22, 22);
            };

            // The left create card gets 40 percent of the width and the rules card gets 60
            // percent.
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = RalmevelUi.Ink, Margin = Padding.Empty };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            frame.Controls.Add(split, 0, 2);

            var createCard = new RoundCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 16, 0), Heading = "Create a trigger" };
            split.Controls.Add(createCard, 0, 0);
            var rulesCard = new RoundCard { Dock = DockStyle.Fill, Margin = Padding.Empty, Heading = "Your triggers" };
            split.Controls.Add(rulesCard, 1, 0);

            // An empty game id is used when no connector is set. The same value goes out with
            // every load and save call, and describe and CellFormatting compare rule games against
            // it.
            var game = core.Connector == null ? "" : core.Connector.Descriptor.GameId;
            // Effects come from the connector's catalog when it provides one, otherwise from its
            // available effects. Admin-only and developer-only effects are dropped; with no
            // connector the list is empty.
            var definitions = core.Connector == null ? new EffectDefinition[0] : (core.Connector is IEffectCatalogProvider ? ((IEffectCatalogProvider)core.Connector).GetEffectCatalog() : core.Connector.GetAvailableEffects()).Where(x => !x.AdminOnly && !x.DeveloperOnly).ToArray();
            // catalog holds the gift dictionaries from the last plan reply, and filter rebuilds
            // the gift list from it.
            var catalog = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> lastRules = null;
            var draftGiftId = "";
            // busy stops a second load, toggle or remove from starting while a server call is in
            // flight.
            var busy = false;
            // statusPending asks the timer to reload after an error. planKnown turns true after
            // the first plan reply, and loadingGiftSelection mutes the gift selection handler
            // while the list is rebuilt.
            bool statusPending = false, planKnown = false, allGames = false, loadingGiftSelection = false;
            // A hover index of -1 means no row, or no pill, is under the pointer.
            int statusGeneration = 0, hoverRow = -1, hoverPill = -1;
            var allowedKinds = new HashSet<string>(StringComparer.Ordinal);

            PageKit.Caption("Event");
            var kind = new DarkThemedCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, AccessibleName = "TikTok trigger type" };
            // Items follow the order of TikTokTriggerKinds. Setting index 0 on the next line needs
            // at least one kind to exist.
            foreach (var value in TikTokTriggerKinds) kind.Items.Add(new TikChoice { Id = value, Name = TikTokTriggerName(value) });
            kind.SelectedIndex = 0;
            PageKit.Combo(kind);
            // Falls back to "gift" whenever the selected item is not a TikChoice.
            Func<string> selectedKind = () => kind.SelectedItem is TikChoice ? ((TikChoice)kind.SelectedItem).Id : "gift";
            var refresh = PageKit.Button("Refresh gifts", RalmevelButton.Kind.Ghost);
            var search = new TextBox { AccessibleName = "Search TikTok gifts" };
            var searchField = new RalmevelField(search, "search");
            RalmevelUi.Cue(search, "Search gifts by name or ID");
            var giftInfo = PageKit.Text("Loading gifts…", RalmevelUi.Muted, 12F);
            giftInfo.AutoEllipsis = true;
            giftInfo.AccessibleName = "TikTok gift catalog status";
            var gifts = new TikTokGiftList { BackColor = RalmevelUi.Card, ForeColor = RalmevelUi.Cream, BorderStyle = BorderStyle.None, Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5F), AccessibleName = "TikTok gift catalog" };
            Theme.Lock(gifts);
            RalmevelUi.DarkScrollbars(gifts);

            var giftPreview = new TikGiftPicture { SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Selected gift image" };
            var bundleSummary = PageKit.Text("", RalmevelUi.Body, 13F);
            bundleSummary.AutoEllipsis = true;
            bundleSummary.TextAlign = ContentAlignment.MiddleLeft;
            bundleSummary.AccessibleName = "TikTok gift effects summary";
            var bundleButton = PageKit.Button("+ Add gift trigger", RalmevelButton.Kind.Primary);
            bundleButton.AccessibleName = "Open TikTok gift trigger";
            var backToEditor = PageKit.Button("Back to trigger", RalmevelButton.Kind.Ghost);
            backToEditor.AccessibleName = "Back to TikTok trigger editor";
            backToEditor.Visible = false;
            var note = PageKit.Text("Loading your plan allowance. Click a gift, then Use this gift to start a trigger; double-click a saved trigger to edit it.", RalmevelUi.Muted, 12.5F);
            note.AccessibleName = "TikTok trigger help";
            note.AutoEllipsis = true;
            var giftControls = new Control[] { refresh, searchField, giftInfo, gifts, giftPreview, bundleSummary, bundleButton };
            MainWindow.TikEditorHandle editor = null;
            bool choosingGift = false, revertingKind = false;
            createCard.Controls.AddRange(new Control[] { kind, backToEditor });
            createCard.Controls.AddRange(giftControls);
            createCard.Controls.Add(note);
            // width2 splits the row into two halves after 52 px of margins. block is the height of
            // the bottom area: 32 plus (width - 84) / 3 clamped to 90..208. At width 400 that is
            // 32 + 105 = 137; at 800 the 238 is clamped to 208, giving 240.
            createCard.Arrange += (s, e) => {
                int width = createCard.Width, height = createCard.Height;
                int width2 = (width - 52) / 2;
                int block = 32 + Math.Max(90, Math.Min(208, (width - 84) / 3));
                // While the editor is open, the kind combo and the rows below it move down 30 px.
                int offset = editor == null ? 0 : 30;
                kind.Bounds = new Rectangle(20, 74 + offset, width - 40, 36);
                backToEditor.Bounds = new Rectangle(20, 76, width - 40, 34);
                // The search row sits 8 px under the kind combo, the info line under the search
                // row, and the gift list under the info line, filling down to the bottom block.
                var searchY = TikControlBottom(kind, 4) + 8 + offset;
                var infoY = searchY + TikControlHeight(search, 34) + 2;
                var listY = infoY + TikHintHeight(giftInfo, width - 88, 18) + 2;
                var listHeight = height - block - 14 - listY;
                // When the list would be shorter than 48 px, the info line moves up by the
                // shortfall and the list is recomputed, so it ends at exactly 48. For example, a
                // 30 px list moves the info line up 18 px.
                if (listHeight < 48) {
                    infoY -= 48 - listHeight;
                    listY = infoY + TikHintHeight(giftInfo, width - 88, 18) + 2;
                    listHeight = height - block - 14 - listY;
                }
                refresh.Bounds = new Rectangle(18, searchY, width2 - 4, TikControlHeight(refresh, 34));
                search.Bounds = new Rectangle(22 + width2, searchY, width - width2 - 42, TikControlHeight(search, 34));
                giftInfo.Bounds = new Rectangle(44, infoY, width - 88, TikHintHeight(giftInfo, width - 88, 18));
                gifts.Bounds = new Rectangle(20, listY, width - 40, listHeight);
                backToEditor.Visible = false;
                giftPreview.Bounds = new Rectangle(16, height - block - 12, 32, block - 12);
                giftPreview.Visible = true;
                bundleSummary.Bounds = new Rectangle(16, height - block - 12, width - 86, block - 12);
                var effectButtonHeight = TikControlHeight(bundleButton, 58);
                // The button is centred vertically in the block - 12 area at the height
                // TikControlHeight returns for it.
                bundleButton.Bounds = new Rectangle(16, height - block - 12 + (block - 12 - effectButtonHeight) / 2, width - 32, effectButtonHeight);
                // A note that starts with "TikTok is" is shown only when the card is at least 780
                // px tall. Any other note is shown at 50 px above the bottom.
                var showNote = !note.Text.StartsWith("TikTok is", StringComparison.Ordinal) || height >= 780;
                note.Visible = showNote;
                if (showNote) note.Bounds = new Rectangle(20, height - 50, width - 40, 30);
            };
            // Draws a 2 px teal rule under the card heading, inset 16 px on each side.
            createCard.Paint += (s, e) => {
                var width = createCard.Width - 32;
                using (var brush = RalmevelUi.TealGradient(new Rectangle(16, 49, width, 2))) e.Graphics.FillRectangle(brush, 16, 49, width, 2);
            };

            var rulesCount = PageKit.Text("", RalmevelUi.Muted, 13F);
            rulesCount.AccessibleName = "TikTok trigger count";
            rulesCount.TextAlign = ContentAlignment.MiddleLeft;
            var editTrigger = PageKit.Button("Edit", RalmevelButton.Kind.Ghost);
            editTrigger.AccessibleName = "Edit selected TikTok trigger";
            editTrigger.Enabled = false;
            var disable = PageKit.Button("Turn off", RalmevelButton.Kind.Ghost);
            disable.AccessibleName = "Turn off selected TikTok mapping";
            disable.Enabled = false;
            // The button's text switches between "Turn off" and "Turn on" in updateDisable, so it
            // is sized to fit the wider of the two labels.
            disable.Width = Math.Max(disable.Width, PageKit.Button("Turn on", RalmevelButton.Kind.Ghost).Width);
            var remove = PageKit.Button("Remove", RalmevelButton.Kind.Ghost);
            remove.AccessibleName = "Remove selected TikTok trigger";
            remove.Enabled = false;
            var status = PageKit.Text("", RalmevelUi.Muted, 12.5F);
            status.AutoEllipsis = true;
            status.AccessibleName = "TikTok trigger status";
            status.TextAlign = ContentAlignment.MiddleLeft;
            // Full-row multi-selection lets the toggle and remove actions work on several triggers
            // at once.
            var rules = new TikCardGrid { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true, RowHeadersVisible = false, AccessibleName = "TikTok effect mappings" };
            PageKit.Grid(rules);
            RalmevelUi.DarkScrollbars(rules);
            rules.ColumnHeadersVisible = false;
            rules.CellBorderStyle = DataGridViewCellBorderStyle.None;
            // Row height 104 is also what onPill uses to find the vertical centre of the toggle
            // pill.
            rules.RowTemplate.Height = 104;
            rules.ShowCellToolTips = true;
            // These columns exist so bound rule fields have somewhere to go. The loop below hides
            // all but "Effect", which CellPainting draws as a whole card.
            foreach (var name in new[] { "Trigger", "Every", "Effect", "Amount", "Enabled", "Plan note", "Game" }) rules.Columns.Add(name, name.ToUpperInvariant());
            rules.Columns.Add(new DataGridViewImageColumn { Name = "art", HeaderText = "", ReadOnly = true, Width = 52, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ImageLayout = DataGridViewImageCellLayout.Zoom });
            rules.Columns["art"].DefaultCellStyle.NullValue = null;
            var gift = new DataGridViewImageColumn { Name = "gift", HeaderText = "EVENT", ReadOnly = true, Width = 92, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ImageLayout = DataGridViewImageCellLayout.Zoom };
            gift.DefaultCellStyle.NullValue = null;
            rules.Columns.Add(gift);
            foreach (DataGridViewColumn column in rules.Columns) column.Visible = column.Name == "Effect";
            rules.Columns["Effect"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Images and nulls pass through unchanged. A Game equal to the current game ignoring
            // case shows "This game", and Enabled "True"/"False" shows "On"/"Off"; any other text
            // stays as it is.
            rules.CellFormatting += (s, e) => {
                if (e.Value is Image || e.Value == null) return;
                var text = Convert.ToString(e.Value);
                if (rules.Columns[e.ColumnIndex].Name == "Game") e.Value = string.Equals(text, game, StringComparison.OrdinalIgnoreCase) ? "This game" : text;
                else if (rules.Columns[e.ColumnIndex].Name == "Enabled") e.Value = text == "True" ? "On" : text == "False" ? "Off" : text;
            };
            rulesCard.Controls.AddRange(new Control[] { rulesCount, editTrigger, disable, remove, rules, status });
            // Edit, Turn off and Remove are laid out from the right edge at width - 268, width -
            // 184 and width - 90. The grid leaves 58 px below it for the status line at height -
            // 40.
            rulesCard.Arrange += (s, e) => {
                var width = rulesCard.Width, height = rulesCard.Height;
                gift.Visible = false;
                rulesCount.Bounds = new Rectangle(28, 54, width - 220, 26);
                editTrigger.Bounds = new Rectangle(width - 268, 50, 76, 34);
                disable.Bounds = new Rectangle(width - 184, 50, disable.Width, 34);
                // The Remove width is derived from the card width, up to the 76 px left between
                // its start and the card's edge.
                remove.Bounds = new Rectangle(width - 90, 50, Math.Min(76, width - 56), 34);
                rules.Bounds = new Rectangle(20, 100, width - 40, height - 158);
                status.Bounds = new Rectangle(28, height - 40, width - 56, 24);
            };

            // The 20 second pop delay keeps the multi-line effect tooltips readable; the tooltip
            // is disposed together with the page.
            var bundleTip = new ToolTip { AutoPopDelay = 20000 };
            page.Disposed += (s, e) => bundleTip.Dispose();
            // Turns a rule dictionary into the values the card painter and tooltip need. The
            // effect is matched by effectId and shows "Missing effect" when absent. State takes
            // the server message first, then "Saved, but not listening" when disabled, then "Needs
            // an upgrade" when locked, else "Ready". ChangeUp is true when TikTarget's amount
            // exceeds the rule amount or the rule belongs to another game. Preview and Image are
            // loaded fresh from disk, so every caller must dispose them.
            Func<Dictionary<string, object>, TikTriggerView> describe = rule => {
                var effect = definitions.FirstOrDefault(x => x.Id == Convert.ToString(PlanValue(rule, "effectId")));
                var giftName = Convert.ToString(PlanValue(rule, "giftName"));
                var kindValue = Convert.ToString(PlanValue(rule, "triggerKind"));
                var enabled = TikFlag(rule, "enabled");
                var locked = TikFlag(rule, "locked");
                var fromGame = string.Equals(Convert.ToString(PlanValue(rule, "game")), game, StringComparison.OrdinalIgnoreCase);
                var key = Convert.ToString(PlanValue(rule, "tiktokKey"));
                var details = TikRuleDetails(rule);
                var title = TikTriggerTitle(rule, "This trigger holds too many effects for the current plan.");
                var value = TikRuleAmount(rule);
                var every = TikCoinThreshold(rule);
                var state = !string.IsNullOrEmpty(Convert.ToString(PlanValue(rule, "message"))) ? Convert.ToString(PlanValue(rule, "message")) : !enabled ? "Saved, but not listening" : locked ? "Needs an upgrade" : "Ready";
                Dictionary<string, object> target = null;
                TikTarget(effect, value, ref target);
                return new TikTriggerView {
                    Rule = rule, Effect = effect == null ? "Missing effect" : effect.Name, EffectSummary = title, EffectTooltip = title + (details.Count <= 1 ? "" : "\n" + string.Join("\n", details.Skip(1).ToArray())),
                    Trigger = Convert.ToString(PlanValue(rule, "triggerLabel")), MatchesCatalog = kindValue == "gift", EveryIcon = kindValue == "gift" ? null : (Image)TikKindIcon(kindValue, RalmevelUi.Teal, 24), EveryAccent = TikColor(RalmevelUi.Card), Every = kindValue == "gift" ? Convert.ToString(PlanValue(rule, "giftName")) : kindValue == "comment" ? TikPlural(every, "match", "matches") : TikPlural(every, "event", "events"),
                    Actions = details.Take(2).ToArray(), More = details.Count > 2 ? details.Count - 2 : 0, Value = value <= 0 ? "Repeat" : TikPlural(value, "time", "times"), Enabled = enabled ? "Active" : "Inactive", EnabledActive = enabled, State = state, Note = title, ChangeUp = target != null && Convert.ToDecimal(target["amount"]) > Convert.ToDecimal(PlanValue(rule, "amount")) || !fromGame,
                    Preview = effect == null || !File.Exists(effect.PreviewImagePath) ? null : Image.FromFile(effect.PreviewImagePath), Image = effect == null || string.IsNullOrEmpty(effect.ImagePath) || !File.Exists(effect.ImagePath) ? null : Image.FromFile(effect.ImagePath), Armed = rule, Locked = locked, Key = key, ArtworkSize = 94, IconSize = 70
                };
            };
            // ART is the width reserved for the kind icon and CellPill the width of the on/off
            // pill. onPill uses the same pill width, so painting and hit testing stay aligned.
            const int ART = 82, CellPill = 150;
            // Only the Effect cell is custom painted. It is built in layers: background gradient,
            // translucent overlay, sidebar, kind icon, three text lines, optional UPGRADE badge,
            // toggle pill and border. Handled stops the grid from painting over it.
            rules.CellPainting += (s, e) => {
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || rules.Columns[e.ColumnIndex].Name != "Effect") return;
                var rule = rules.Rows[e.RowIndex].DataBoundItem as Dictionary<string, object>;
                if (rule == null) return;
                var view = describe(rule);
                var inactive = !view.EnabledActive;
                var active = !view.Locked && view.EnabledActive;
                bool hot = e.RowIndex == hoverRow, lit = hot && e.ColumnIndex == hoverPill;
                var kindValue = Convert.ToString(PlanValue(rule, "triggerKind"));
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var sky = RalmevelUi.SkyGradient(e.CellBounds)) e.Graphics.FillRectangle(sky, e.CellBounds);
                // The overlay darkens by state: alpha 130 when locked, 112 when off, 94 otherwise.
                using (var ink = new SolidBrush(Color.FromArgb(view.Locked ? 130 : inactive ? 112 : 94, 15, 23, 42))) e.Graphics.FillRectangle(ink, e.CellBounds);
                var sidebar = new Rectangle(e.CellBounds.Left + 12, e.CellBounds.Top + 14, 8, e.CellBounds.Height - 28);
                // The sidebar is teal to pink only for enabled, unlocked rules; all others get the
                // muted colours.
                using (var sceneBrush = new System.Drawing.Drawing2D.LinearGradientBrush(sidebar, active ? RalmevelUi.Teal : RalmevelUi.Muted, active ? RalmevelUi.Pink : RalmevelUi.Raise, 90F)) e.Graphics.FillRectangle(sceneBrush, sidebar);
                var artMark = new Rectangle(e.CellBounds.Left + 28, e.CellBounds.Top + 10, ART - 12, e.CellBounds.Height - 20);
                var artGlyph = TikKindIcon(kindValue, RalmevelUi.Teal, view.IconSize);
                // Only gift icons get the per-key offset from TikStickerOffset; other kinds draw
                // at the mark's left edge, centred vertically.
                var shift = kindValue == "gift" ? TikStickerOffset(view.Key) : Point.Empty;
                if (artGlyph != null) RalmevelUi.RoundedImage(e.Graphics, artGlyph, artMark.Left + shift.X, artMark.Top + (artMark.Height - view.IconSize) / 2 + shift.Y);
                // The text column starts 12 px right of the art mark and stops 16 px before the
                // pill. Math.Max keeps its width at zero rather than negative on narrow cells.
                var text = new Rectangle(artMark.Right + 12, e.CellBounds.Top + 14, Math.Max(0, e.CellBounds.Right - CellPill - 16 - artMark.Right - 12), e.CellBounds.Height - 28);
                // The title is TikTitleSuffix when it is non-empty, otherwise the effect name.
                TextRenderer.DrawText(e.Graphics, String.IsNullOrEmpty(TikTitleSuffix(rule)) ? view.Effect : TikTitleSuffix(rule), RalmevelUi.FontOf(RalmevelFace.BodyBold, 13F), new Rectangle(text.Left, text.Top, text.Width, 26), active ? RalmevelUi.Body : RalmevelUi.Muted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
                TextRenderer.DrawText(e.Graphics, TikTriggerLead(rule), RalmevelUi.FontOf(RalmevelFace.Bold, 11F), new Rectangle(text.Left, text.Top + 28, text.Width, 18), RalmevelUi.Muted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
                // Up to two action lines are joined, with "+n" for any extra details counted in
                // view.More.
                if (view.Actions.Length > 0) TextRenderer.DrawText(e.Graphics, string.Join("  ·  ", view.Actions) + (view.More > 0 ? "  +" + view.More : ""), RalmevelUi.FontOf(RalmevelFace.BodyBold, 11F), new Rectangle(text.Left, text.Top + 50, text.Width, 20), RalmevelUi.Soft, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
                if (view.Locked) using (var badge = new SolidBrush(RalmevelUi.Surface)) { e.Graphics.FillRectangle(badge, new Rectangle(e.CellBounds.Right - 70, e.CellBounds.Top + 12, 58, 26)); TextRenderer.DrawText(e.Graphics, "UPGRADE", RalmevelUi.FontOf(RalmevelFace.Bold, 8.5F), new Rectangle(e.CellBounds.Right - 70, e.CellBounds.Top + 12, 58, 26), RalmevelUi.Yellow, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
                // A radius of half the height gives the pill fully round ends.
                const int H = 36, R = H / 2;
                // The upgrade look reads the rule's own changeUp flag, not view.ChangeUp, and
                // applies only to rules that are off. Yellow marks upgrade, red marks off and
                // green marks on.
                bool upgrade = inactive && TikFlag(rule, "changeUp");
                Color accent = inactive ? (upgrade ? RalmevelUi.Yellow : RalmevelUi.Red) : RalmevelUi.Green;
                int left = e.CellBounds.Right - CellPill - 4, top = e.CellBounds.Y + (e.CellBounds.Height - H) / 2;
                RalmevelPaint.Pill(e.Graphics, left, top, CellPill, H, R, Color.FromArgb(lit ? 112 : 64, 15, 23, 42), lit ? accent : RalmevelUi.BorderHair, 1, false);
                // The knob sits at x0 when off and at x1 when on. With left = 100 these are 105
                // and 100 + 150 - 18 - 6 = 226.
                int knob = 18, x0 = left + 5, x1 = left + CellPill - knob - 6;
                var knobRect = new Rectangle(inactive ? x0 : x1, top + (H - knob) / 2, knob, knob);
                if (upgrade) using (var halo = new SolidBrush(Color.FromArgb(lit ? 70 : 38, 250, 204, 21))) e.Graphics.FillEllipse(halo, knobRect.Left - 3, knobRect.Top - 3, knob + 6, knob + 6);
                using (var fill = new SolidBrush(accent)) e.Graphics.FillEllipse(fill, knobRect);
                if (inactive) { using (var dark = new SolidBrush(Color.FromArgb(34, 0, 0, 0))) { e.Graphics.FillEllipse(dark, Rectangle.Inflate(knobRect, -4, -4)); } using (var ring = new Pen(Color.FromArgb(lit ? 120 : 70, 5, 9, 16), 1.3F)) e.Graphics.DrawEllipse(ring, knobRect); }
                var cFont = RalmevelUi.FontOf(RalmevelFace.Bold, 8F);
                // When off, the label follows the knob; when on, it starts 10 px into the pill,
                // left of the knob.
                TextRenderer.DrawText(e.Graphics, inactive ? (upgrade ? "UPGRADE" : "OFF") : "ON", cFont, new Rectangle(inactive ? knobRect.Right + 4 : left + 10, top, CellPill - knob - 16, H), inactive ? accent : RalmevelUi.Soft, TextFormatFlags.NoPadding | TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                var selected = (e.State & DataGridViewElementStates.Selected) != 0;
                // The border is 3 px for a selected row, 2 px for a hovered row, and 1 px
                // otherwise.
                using (var border = new Pen(selected || hot ? RalmevelUi.Teal : RalmevelUi.TrackLine, selected ? 3F : hot ? 2F : 1F)) e.Graphics.DrawRectangle(border, e.CellBounds.X + 3, e.CellBounds.Y + 4, e.CellBounds.Width - 7, e.CellBounds.Height - 8);
                // describe loaded new images for this paint, so they are released here.
                if (view.Preview != null) view.Preview.Dispose();
                if (view.Image != null) view.Image.Dispose();
                e.Handled = true;
            };
            // With no rows, shows "Loading triggers…" until the first plan arrives, then the
            // empty-list hint.
            rules.Paint += (s, e) => {
                if (rules.Rows.Count > 0) return;
                TextRenderer.DrawText(e.Graphics, planKnown ? "No triggers yet. Pick an event on the left to create one." : "Loading triggers…", RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5F), rules.ClientRectangle, RalmevelUi.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
            // Repeated enter events for the same row are ignored. A new row sets the tooltip to
            // that rule's details, or clears it for headers and unbound rows.
            rules.CellMouseEnter += (s, e) => {
                if (e.RowIndex == hoverRow) return;
                hoverRow = e.RowIndex;
                var rule = e.RowIndex >= 0 ? rules.Rows[e.RowIndex].DataBoundItem as Dictionary<string, object> : null;
                if (rule == null) bundleTip.SetToolTip(rules, "");
                else {
                    var view = describe(rule);
                    bundleTip.SetToolTip(rules, view.EffectTooltip);
                    if (view.Preview != null) view.Preview.Dispose();
                    if (view.Image != null) view.Image.Dispose();
                }
                rules.Invalidate();
            };
            // point is relative to the cell. It hits when x lies in the pill band measured from
            // the column's right edge and y is within 18 px of the row centre. With width 500 and
            // height 104, that is x 346..496 and y 34..70.
            Func<int, Point, bool> onPill = (column, point) => {
                if (column < 0 || rules.Columns[column].Name != "Effect") return false;
                var width = rules.Columns[column].Width;
                return point.X >= width - CellPill - 4 && point.X <= width - 4 && Math.Abs(point.Y - rules.RowTemplate.Height / 2) <= 18;
            };
            // Converts the pointer to cell coordinates and repaints only when the hovered pill
            // changes, to avoid redrawing on every move.
            rules.MouseMove += (s, e) => {
                var hit = rules.HitTest(e.X, e.Y);
                var pill = -1;
                if (hit.RowIndex >= 0 && hit.ColumnIndex >= 0) {
                    var cell = rules.GetCellDisplayRectangle(hit.ColumnIndex, hit.RowIndex, false);
                    if (onPill(hit.ColumnIndex, new Point(e.X - cell.X, e.Y - cell.Y))) pill = hit.ColumnIndex;
                }
                if (pill == hoverPill) return;
                hoverPill = pill;
                rules.Cursor = pill >= 0 ? Cursors.Hand : Cursors.Default;
                rules.Invalidate();
            };
            rules.MouseLeave += (s, e) => {
                hoverRow = -1;
                hoverPill = -1;
                rules.Cursor = Cursors.Default;
                rules.Invalidate();
            };
            rules.Resize += (s, e) => rules.Invalidate();
            // The button is enabled only with no editor open and, for the gift kind, only with a
            // gift selected; other kinds need no gift.
            Action updateBundle = () => {
                var choice = gifts.SelectedItem as Dictionary<string, object>;
                giftPreview.Image = GiftArt(Convert.ToString(PlanValue(choice, "id")), 96);
                bundleSummary.Text = choice == null ? "" : Convert.ToString(PlanValue(choice, "name")) + "  ·  " + TikCoins(choice);
                bundleButton.Enabled = editor == null && (selectedKind() != "gift" || choice != null);
            };
            // Only selected rows bound to a dictionary are returned, so the toggle and remove
            // actions never see unbound rows.
            Func<List<Dictionary<string, object>>> selectedRules = () => rules.SelectedRows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem as Dictionary<string, object>).Where(rule => rule != null).ToList();
            // Edit needs exactly one selected row and no open editor. Turn on/off needs every
            // selected rule to have allowedByPlan. The label is "Turn off" only when every
            // selected rule is enabled, so one on and one off shows "Turn on".
            Action updateDisable = () => {
                var selected = selectedRules();
                editTrigger.Enabled = selected.Count == 1 && editor == null;
                remove.Enabled = selected.Count > 0;
                disable.Enabled = selected.Count > 0 && selected.All(x => (bool)PlanValue(x, "allowedByPlan"));
                disable.Text = selected.Count > 0 && selected.All(x => PlanValue(x, "enabled") is bool && (bool)PlanValue(x, "enabled")) ? "Turn off" : "Turn on";
            };
            rules.SelectionChanged += (s, e) => updateDisable();
            // Re-runs the create card layout, repaints both cards and refreshes the button states.
            Action updateView = () => {
                createCard.PerformLayout();
                createCard.Invalidate();
                rules.Invalidate();
                updateDisable();
            };
            Func<string, string> lockNote = kindValue => TikTokTriggerName(kindValue) + " triggers need a higher plan. Open Manage plan to unlock them.";
            // The search, list, info and refresh controls show only for the gift kind. Preview and
            // summary also need at least one gift in the list. With the editor open, focus goes
            // back to it and the note is left alone.
            Action updateKind = () => {
                var value = selectedKind();
                searchField.Visible = value == "gift"; gifts.Visible = value == "gift";
                giftInfo.Visible = value == "gift"; refresh.Visible = value == "gift";
                giftPreview.Visible = value == "gift" && gifts.Items.Count > 0;
                bundleSummary.Visible = value == "gift" && gifts.Items.Count > 0;
                if (editor != null) { editor.RestoreFocus(value); updateBundle(); return; }
                // Note priority: an explanation for non-gift kinds, then the refresh hint when the
                // list is empty and no error is pending, then the search hint when nothing is
                // selected. Otherwise the current note stays.
                if (value != "gift") note.Text = Capitalize(TikTokTriggerName(value)) + " can start reaction effects. Choose what happens, how often, and whether it starts on or off.";
                else if (gifts.Items.Count == 0 && !statusPending) note.Text = "Click Refresh gifts to load the current LIVE catalogue.";
                else if (gifts.SelectedItem == null) note.Text = "Search and click a gift. Then continue to configure what happens for that trigger.";
                updateBundle();
                updateView();
            };
            // Matches the trimmed term against "name id" ignoring case, so "rose" finds a gift
            // named Rose and a number finds its id. Afterwards it re-selects the previously
            // selected id if still listed, else the first item.
            var filter = new Action(() => {
                var term = search.Text.Trim();
                var selectedId = Convert.ToString(PlanValue(gifts.SelectedItem as Dictionary<string, object>, "id"));
                gifts.BeginUpdate();
                gifts.Items.Clear();
                foreach (var item in catalog) if (term.Length == 0 || (Convert.ToString(PlanValue(item, "name")) + " " + Convert.ToString(PlanValue(item, "id"))).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) gifts.Items.Add(item);
                gifts.EndUpdate();
                if (!string.IsNullOrEmpty(selectedId)) for (var i = 0; i < gifts.Items.Count; i++) if (PlanEquals(PlanValue(gifts.Items[i], "id"), selectedId)) { gifts.SelectedIndex = i; break; }
                if (gifts.SelectedIndex < 0 && gifts.Items.Count > 0) gifts.SelectedIndex = 0;
                updateKind();
            });
            // Skipped during showCatalog's rebuild so the temporary selections made there do not
            // overwrite draftGiftId.
            gifts.SelectedIndexChanged += (s, e) => {
                if (loadingGiftSelection) return;
                var choice = gifts.SelectedItem as Dictionary<string, object>;
                draftGiftId = Convert.ToString(PlanValue(choice, "id"));
                updateKind();
            };
            search.TextChanged += (s, e) => filter();
            // First run before any plan arrives: the catalog is empty, so only the kind-driven
            // visibility and note apply.
            updateKind();

            // Replies without a message leave the status line as it was. Red marks a blocked LIVE
            // connection.
            Action<Dictionary<string, object>> showStatus = reply => {
                var message = Convert.ToString(PlanValue(reply, "message"));
                if (string.IsNullOrEmpty(message)) return;
                status.ForeColor = TikFlag(reply, "connectionBlocked") ? RalmevelUi.Red : RalmevelUi.Muted;
                status.Text = message;
            };
            // report is declared before call so call's error handler can refer to it; it is
            // assigned just below.
            Action<string> report = null;
            // Replies that arrive after the window or the page is disposed are dropped. Failures
            // go to report instead of onReply.
            Action<string, Dictionary<string, object>, Action<Dictionary<string, object>>> call = (method, args, onReply) => TikCall(method, args, reply => { if (!IsDisposed && !page.IsDisposed) onReply(reply); }, message => report(message));
            // On error, the message shows in red, the busy flag and refresh button are released,
            // and statusPending makes the timer retry loadPlan on its next 2.5 second tick while
            // the page is visible.
            report = message => {
                giftInfo.ForeColor = RalmevelUi.Red;
                giftInfo.Text = message;
                busy = false;
                refresh.Enabled = true;
                statusPending = true;
            };
            // A null plan changes nothing. An empty allowed-kind set falls back to gift only. The
            // catalog is replaced and refiltered with the selection handler muted, and the rules
            // grid is rebound to the plan's rules.
            Action<Dictionary<string, object>> showCatalog = plan => {
                if (plan == null) return;
                var connectionBlocked = TikFlag(plan, "connectionBlocked");
                allowedKinds = TikTokAllowedKinds(plan);
                if (allowedKinds.Count == 0) allowedKinds.Add("gift");
                loadingGiftSelection = true;
                var previous = Convert.ToString(PlanValue(gifts.SelectedItem as Dictionary<string, object>, "id"));
                catalog.Clear();
                var giftValues = PlanValue(plan, "gifts") as System.Collections.IEnumerable;
                if (giftValues != null) catalog.AddRange(giftValues.Cast<Dictionary<string, object>>());
                planKnown = true;
                allGames = TikFlag(plan, "allGames");
                planText.Text = TikTokPlanSummary(plan);
                giftInfo.ForeColor = connectionBlocked ? RalmevelUi.Red : RalmevelUi.Yellow;
                note.ForeColor = RalmevelUi.Muted;
                var selectedValue = selectedKind();
                // When the current kind is not allowed, switches to the first allowed kind in
                // TikTokTriggerKinds order. With planKnown now true, that change runs the combo's
                // handler, which accepts it and calls updateKind.
                if (!allowedKinds.Contains(selectedValue)) { var first = TikTokTriggerKinds.FirstOrDefault(k => allowedKinds.Contains(k)); if (first != null) for (var i = 0; i < kind.Items.Count; i++) if (((TikChoice)kind.Items[i]).Id == first) kind.SelectedIndex = i; }
                // Tier "ultimate" or "pro" picks its own line; any other tier value shows the
                // Starter line. The mapping notice, the blocked-connection note and, when allGames
                // is false, the game-scope note are appended.
                giftInfo.Text = (Convert.ToString(PlanValue(plan, "tier")) == "ultimate" ? "Ultimate plan  ·  reactions from every supported event." : Convert.ToString(PlanValue(plan, "tier")) == "pro" ? "Pro plan  ·  up to two effects per trigger." : "Starter plan  ·  one single effect per gift.") + (String.IsNullOrEmpty(Convert.ToString(PlanValue(plan, "mappingNotice"))) ? "" : "  " + Convert.ToString(PlanValue(plan, "mappingNotice"))) + (connectionBlocked ? "  LIVE connection blocked; off triggers stay available." : "") + (allGames ? "" : "  Active triggers are scoped to this game.");
                filter();
                loadingGiftSelection = false;
                // This runs again after the mute is lifted so the selection handler fires and
                // updates draftGiftId. If the id appears more than once, the last match wins; with
                // no match the first gift is chosen.
                if (gifts.Items.Count > 0) { var index = -1; for (var i = 0; i < gifts.Items.Count; i++) if (PlanEquals(PlanValue(gifts.Items[i], "id"), previous)) index = i; gifts.SelectedIndex = index >= 0 ? index : 0; }
                updateKind();
                rules.DataSource = PlanValue(plan, "rules");
                var active = Convert.ToInt32(PlanValue(plan, "count"));
                var savedRules = PlanValue(plan, "rules") as System.Collections.ICollection;
                // The active count comes from the plan's "count" and the saved count from the size
                // of its rules collection; a missing collection counts as 0.
                rulesCount.Text = TikPlural(active, "Active trigger", "Triggers") + "   ·   " + TikPlural(savedRules == null ? 0 : savedRules.Count, "saved", "saved");
                updateBundle();
                updateDisable();
            };

            Action closeEditor = null;
            // Passes when no editor is open or it has no unsaved changes. Otherwise it asks, with
            // No as the default button.
            Func<bool> confirmDiscard = () => editor == null || (!editor.Dirty() || MessageBox.Show(this, "Discard your unsaved trigger changes?", "Trigger editor", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
            // Sends the single rule as a one-element mappings array with an empty unselectedGames
            // list. A reply carrying a plan refreshes the whole page; otherwise only the returned
            // mappings are kept in lastRules.
            Action<Dictionary<string, object>, Action<Dictionary<string, object>, string>> submitSave = (rule, onSuccess) => {
                try {
                    call("connectorDefinition.saveTikTokMappings", new Dictionary<string, object> { { "game", game }, { "mappings", new[] { rule } }, { "unselectedGames", new string[0] } }, reply => {
                        var map = reply;
                        if (map != null && map.ContainsKey("plan")) showCatalog(map["plan"] as Dictionary<string, object>); else if (map != null) lastRules = PlanValue(map, "mappings") as List<Dictionary<string, object>>;
                        showStatus(reply);
                        var message = Convert.ToString(PlanValue(reply, "message"));
                        onSuccess(rule, string.IsNullOrEmpty(message) ? "TikTok mappings saved." : "Mappings saved. " + message);
                    });
                } catch (ArgumentException exception) { MessageBox.Show(this, exception.Message, "Add gift trigger", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            Action<string> openNew = null;
            // Does nothing while an editor is open. The editor is told whether the rule's kind is
            // allowed by the plan. A null result ends without any change; otherwise the result's
            // status is shown.
            Action<Dictionary<string, object>> openEditor = rule => {
                if (editor != null) return;
                var kindValue = Convert.ToString(PlanValue(rule, "triggerKind"));
                var result = EditTikTokGiftTrigger(rule, catalog, definitions, allowedKinds.Contains(kindValue), submitSave);
                if (result == null) return;
                showStatus(result["status"] as Dictionary<string, object>);
                updateDisable();
            };
            // Starts a blank rule that holds only the trigger kind.
            openNew = kindText => {
                if (editor != null) return;
                openEditor(new Dictionary<string, object> { { "triggerKind", kindText } });
            };
            // Non-gift kinds open a blank rule of that kind. Gift triggers need a selected gift,
            // whose id and name seed the new rule.
            Action useGift = () => {
                if (editor != null) return;
                if (selectedKind() != "gift") { openNew(selectedKind()); return; }
                var choice = gifts.SelectedItem as Dictionary<string, object>;
                if (choice == null) { MessageBox.Show(this, "Search and select a gift first.", "Gift trigger", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                openEditor(new Dictionary<string, object> { { "triggerKind", "gift" }, { "triggerValue", Convert.ToString(PlanValue(choice, "id")) }, { "giftName", Convert.ToString(PlanValue(choice, "name")) } });
            };
            bundleButton.Click += (s, e) => useGift();
            // Assigns the clicked item only when it differs from the current one, so clicking the
            // selected gift raises no extra selection change.
            gifts.MouseClick += (s, e) => { var index = gifts.IndexFromPoint(e.Location); var item = index >= 0 ? gifts.Items[index] as Dictionary<string, object> : null;
                if (item != null && gifts.SelectedItem != item) gifts.SelectedItem = item;
            };
            // Enter on the gift list acts like the add-trigger button.
            gifts.KeyDown += (s, e) => { if (e.KeyData == Keys.Enter) { e.Handled = true; useGift(); } };
            backToEditor.Click += (s, e) => closeEditor();
            // revertingKind stops this handler from reacting to its own reset. Before the first
            // plan arrives any kind is accepted. A disallowed choice snaps back to the first
            // allowed kind, or gift, and explains why; for example, choosing comment on a
            // gift-only plan returns to gift.
            kind.SelectedIndexChanged += (s, e) => {
                if (revertingKind) return;
                var value = selectedKind();
                if (!planKnown || allowedKinds.Contains(value)) { updateKind(); return; }
                revertingKind = true;
                var first = TikTokTriggerKinds.FirstOrDefault(k => allowedKinds.Contains(k)) ?? "gift";
                for (var i = 0; i < kind.Items.Count; i++) if (((TikChoice)kind.Items[i]).Id == first) kind.SelectedIndex = i;
                revertingKind = false;
                updateKind();
                MessageBox.Show(this, lockNote(value), "Trigger editor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Ignored while busy. The refresh button stays disabled until the reply or report
            // releases it.
            Action loadPlan = () => {
                if (busy) return;
                busy = true;
                refresh.Enabled = false;
                giftInfo.ForeColor = RalmevelUi.Muted;
                giftInfo.Text = "Loading gifts…";
                call("connectorDefinition.getTikTokMappings", new Dictionary<string, object> { { "game", game } }, reply => {
                    busy = false;
                    refresh.Enabled = true;
                    showCatalog(reply);
                    showStatus(reply);
                });
            };
            refresh.Click += (s, e) => loadPlan();
            // Null rows, unbound rows and rows not bound to a dictionary are ignored.
            Action<DataGridViewRow> editSavedTrigger = row => {
                if (row == null || row.DataBoundItem == null) return;
                var rule = row.DataBoundItem as Dictionary<string, object>;
                if (rule == null) return;
                openEditor(rule);
            };
            // Keeps the editor if the user declines to discard changes; otherwise removes its view
            // and restores the normal create card.
            closeEditor = () => {
                if (editor == null) return;
                if (!confirmDiscard()) return;
                createCard.Controls.Remove(editor.View);
                editor = null;
                updateKind();
            };
            // Double-click, the Edit button and item activation all check editTrigger.Enabled, so
            // editing needs exactly one selected row and no open editor.
            rules.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && editTrigger.Enabled) editSavedTrigger(rules.Rows[e.RowIndex]); };
            editTrigger.Click += (s, e) => { if (editTrigger.Enabled) editSavedTrigger(rules.SelectedRows.Count > 0 ? rules.SelectedRows[0] : null); };
            rules.ItemActivated += (s, e) => { if (editTrigger.Enabled) editSavedTrigger(rules.SelectedRows.Count > 0 ? rules.SelectedRows[0] : null); };
            Action<List<KeyValuePair<string, Dictionary<string, object>>>, Action<int, string>> runBatch = null;
            // Runs calls one after another, starting each only after the previous reply. The first
            // reply with an error stops the rest. Each finished step wraps done to add one, so
            // three successes report (3, null), and a failure on the second step reports (1,
            // error).
            runBatch = (pending, done) => {
                if (pending.Count == 0) { done(0, null); return; }
                var step = pending[0];
                call(step.Key, step.Value, reply => {
                    var failure = Convert.ToString(PlanValue(reply, "error"));
                    if (!string.IsNullOrEmpty(failure)) { done(0, failure); return; }
                    var plan = PlanValue(reply, "plan") as Dictionary<string, object>;
                    if (plan != null) showCatalog(plan);
                    showStatus(reply);
                    runBatch(pending.Skip(1).ToList(), (count, fail) => done(count + 1, fail));
                });
            };
            // The new state is off only when every changed rule is enabled; any mix turns all of
            // them on. Each rule is resent in full (id, trigger, effect, amount) with just enabled
            // changed.
            var toggleRules = new Action<List<Dictionary<string, object>>>(changed => {
                if (changed.Count == 0 || busy) return;
                busy = true;
                refresh.Enabled = false; remove.Enabled = false; editTrigger.Enabled = false;
                var next = !changed.All(x => PlanValue(x, "enabled") is bool && (bool)PlanValue(x, "enabled"));
                var pending = changed.Select(x => new KeyValuePair<string, Dictionary<string, object>>("connectorDefinition.saveTikTokMapping", new Dictionary<string, object> { { "id", PlanValue(x, "mappingId") }, { "trigger", new Dictionary<string, object> { { "kind", PlanValue(x, "triggerKind") }, { "value", Convert.ToString(PlanValue(x, "triggerValue")) ?? "" } } }, { "effect", new Dictionary<string, object> { { "id", PlanValue(x, "effectId") } } }, { "amount", PlanValue(x, "amount") }, { "enabled", next } })).ToList();
                runBatch(pending, (done, fail) => {
                    // One rule reads "Trigger turned on."; three read "All 3 triggers turned off."
                    // On failure the earlier status is left in place.
                    if (fail == null) status.Text = (done == 1 ? "Trigger " : "All " + done + " triggers ") + (next ? "turned on." : "turned off.");
                    busy = false;
                    refresh.Enabled = true;
                    updateDisable();
                    if (fail != null) { gifts.Focus(); MessageBox.Show(this, fail, "Buy more actions in plans", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                });
            });
            // Asks for confirmation, then deletes each selected mapping by id through runBatch.
            // busy blocks overlapping batches until the last reply.
            remove.Click += (s, e) => {
                var selected = selectedRules(); if (selected.Count == 0 || busy) return;
                if (MessageBox.Show(this, selected.Count == 1 ? "Remove this trigger?" : "Remove all " + selected.Count + " selected triggers?", "Remove trigger", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                busy = true; refresh.Enabled = false; remove.Enabled = false;
                var pending = selected.Select(x => new KeyValuePair<string, Dictionary<string, object>>("connectorDefinition.deleteTikTokMapping", new Dictionary<string, object> { { "id", PlanValue(x, "mappingId") } })).ToList();
                runBatch(pending, (done, fail) => {
                    if (fail == null) status.Text = done == 1 ? "Trigger removed." : done + " triggers removed.";
                    busy = false; refresh.Enabled = true;
                    updateDisable();
                    if (fail != null) MessageBox.Show(this, fail, "TikTok", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            };
            // CellMouseClick coordinates are already cell-relative, which is what onPill expects.
            // A click on one pill toggles the whole selection.
            rules.CellMouseClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && onPill(e.ColumnIndex, new Point(e.X, e.Y))) toggleRules(selectedRules()); };
            // Space toggles only when Turn on/off is enabled, so rules not allowed by the plan are
            // never sent.
            rules.KeyDown += (s, e) => { if (e.KeyData == Keys.Space && disable.Enabled) { e.Handled = true; toggleRules(selectedRules()); } };
            disable.Click += (s, e) => toggleRules(selectedRules());

            // Every 2.5 seconds, retries the plan load after an error once the page is visible and
            // idle, and repaints the rules.
            var timer = new Timer { Interval = 2500 };
            timer.Tick += (s, e) => {
                if (statusPending && !busy && page.Visible) { statusPending = false; loadPlan(); }
                if (rules.Created) rules.Invalidate();
            };
            // The timer runs only while the page is visible and is disposed with it.
            page.VisibleChanged += (s, e) => { if (page.Visible) timer.Start(); else timer.Stop(); };
            page.Disposed += (s, e) => timer.Dispose();
            // The first plan request waits until the page has a window handle.
            page.HandleCreated += (s, e) => { loadPlan(); updateView(); };
            return page;
        }
    }
}
