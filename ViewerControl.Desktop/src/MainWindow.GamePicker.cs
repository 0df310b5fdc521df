/*
 * Handles choosing a game and keeps the dashboard's text in step with the current state.
 * OpenGamePicker takes a snapshot of the control behind it and builds one choice for each
 * connector entry in the games list. It then disables that control and lays an overlay over it.
 * The overlay's Picked and Dismissed events lead to PickGame and CloseGamePicker, which share the
 * pickerOverlay, pickerReturnPage and pickerBehind fields with it. Other helpers label
 * request-history rows, build the session status line, lay out the session card, read a gift
 * rule's effects from loose dictionaries and owner-draw the gift editor's effect combo box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Web;
using ViewerControl.Core;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        static string RowText(Dictionary<string, object> row, string key)
        {
            object v;
            // Returns "" when the row is null or the key is missing, and Convert.ToString also
            // turns a stored null into "". Callers can therefore call string methods on the result
            // without a null check.
            return row != null && row.TryGetValue(key, out v) ? Convert.ToString(v) : "";
        }

        // Short, human source label for a request-history row.
        static string RequestSourceLabel(string source, string deliverySource)
        {
            // A null source is treated as empty. Any source not matched below, including empty,
            // falls through to "Local test".
            string s = source ?? "";
            if (s == "tiktok_gift") return "TikTok · gift";
            if (s == "tiktok_like") return "TikTok · likes";
            if (s == "tiktok_follow") return "TikTok · follow";
            if (s == "tiktok_share") return "TikTok · share";
            if (s == "tiktok_join") return "TikTok · join";
            if (s == "tiktok_comment") return "TikTok · comment";
            // Web requests are split by delivery source: only "twitch_extension" reads "Twitch",
            // and every other delivery reads "Web".
            if (s == "authenticated_web") return deliverySource == "twitch_extension" ? "Twitch" : "Web";
            return "Local test";
        }

        // Source label for one request-history row. TikTok-routed rows name the
        // gift when one is given; web clicks stay "Web"/"Twitch".
        static string RowSourceLabel(Dictionary<string, object> row, Dictionary<string, object> viewer)
        {
            string source = RowText(row, "source");
            string delivery = RowText(row, "deliverySource");
            // A row counts as TikTok-routed when the delivery is exactly "tiktok" or the source
            // has the "tiktok_" prefix. The prefix check is ordinal, so it is case-sensitive.
            if (delivery == "tiktok" || source.StartsWith("tiktok_", StringComparison.Ordinal))
            {
                // The gift keys are tried in this order, and the first non-empty string value
                // wins. For example, giftName "Rose" gives "TikTok · Rose". Values that are not
                // strings are skipped.
                foreach (string key in new[] { "giftName", "gift_name", "gift" })
                {
                    object g;
                    if (row.TryGetValue(key, out g) && g is string && ((string)g).Length > 0)
                        return "TikTok · " + (string)g;
                }
            }
            // A row with no source is labelled as authenticated web. For example, an empty source
            // with delivery "twitch_extension" reads "Twitch".
            return RequestSourceLabel(source.Length == 0 ? "authenticated_web" : source, delivery);
        }

        // "authenticated_web" -> "Authenticated web".
        static string Sentence(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            // The whole string is lowercased before the first character is raised, so
            // "TIKTOK_GIFT" becomes "Tiktok gift".
            string words = value.Replace('_', ' ').ToLowerInvariant();
            return char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        /// <summary>
        /// Stores the flash text in fields and restarts the timer, so a new flash replacing an
        /// older one gets its full duration. The interval is clamped to at least 250 ms, so a
        /// request for 100 runs for 250. RefreshRalmevel then repaints with the new values.
        /// </summary>
        void FlashRalmevel(string mood, string title, string detail, int milliseconds)
        {
            ralmevelFlash = mood;
            ralmevelFlashTitle = title;
            ralmevelFlashDetail = detail;
            ralmevelFlashTimer.Stop();
            ralmevelFlashTimer.Interval = Math.Max(250, milliseconds);
            ralmevelFlashTimer.Start();
            RefreshRalmevel();
        }

        // The dashboard tile tracks the chosen game from the library.
        void RefreshGameCard()
        {
            // Does nothing until the card has been built.
            if (gameCard == null) return;
            ConnectorEntry selected = games.SelectedItem as ConnectorEntry;
            if (selected == null || selected.Descriptor == null)
            {
                // With nothing selected, an empty library shows the discovery issue, or a fixed
                // fallback message when there is none. A non-empty library prompts the user to
                // choose.
                gameCard.SetGame("No game selected",
                    games.Items.Count == 0
                        ? (connectorDiscoveryIssue ?? "Twilight Princess support is unavailable. Check Logs for details.")
                        : "Choose a game to get started.",
                    null, null, "?");
                gameCard.SetCount(null);
                // The dashboard rows fall back to the generic name "this game" and repaint.
                if (dashboardRows != null) { dashboardRows.GameName = "this game"; dashboardRows.Invalidate(); }
                return;
            }
            GameDescriptor descriptor = selected.Descriptor;
            // The cover key is used to look up the cover, the backdrop and the short name. When
            // the descriptor has no Implementation text, the footnote is built from the entry
            // type's assembly name. For example, an assembly named Foo.Connector gives "Connector
            // · Foo.Connector.dll".
            string key = RalmevelUi.CoverKey(descriptor.GameId, descriptor.DisplayName);
            // The footnote names the connector behind this game.
            string connectorNote = !string.IsNullOrWhiteSpace(descriptor.Implementation)
                ? descriptor.Implementation
                : "Connector · "
                  + (selected.Type == null ? "connector" : selected.Type.Assembly.GetName().Name)
                  + ".dll";
            string title = RalmevelUi.ShortName(key, descriptor.DisplayName);
            gameCard.SetGame(descriptor.DisplayName, connectorNote, RalmevelUi.Cover(key), RalmevelUi.Backdrop(key), title);
            // The count badge reads "1 effect" or "N effects" from allEffects, and it is hidden
            // (null) when no effects are loaded.
            gameCard.SetCount(allEffects.Count > 0
                ? allEffects.Count + (allEffects.Count == 1 ? " effect" : " effects") : null);
            if (dashboardRows != null) { dashboardRows.GameName = title; dashboardRows.Invalidate(); }
        }

        void OpenGamePicker()
        {
            // Opening with no return page puts the picker over the dashboard.
            OpenGamePicker(null);
        }

        // With a returnPage the picker opens over the effect manager and, after a
        // new game is picked, switches to that page.
        void OpenGamePicker(string returnPage)
        {
            // Only one picker exists at a time, so a second call just returns focus to its search
            // box.
            if (pickerOverlay != null) { pickerOverlay.FocusSearch(); return; }
            // From the dashboard, the picker refuses to open while the effect manager page is
            // open.
            if (returnPage == null && managerPage != null) return;
            if (returnPage != null)
            {
                // From the manager, the page must exist and the grid must commit any pending edit.
                // If EndEdit fails, the picker stays closed and the edit stays in the grid.
                if (managerPage == null || (managerGrid != null && !managerGrid.EndEdit())) return;
            }
            // The covered control is the first DotGridLayout child for the dashboard, or the
            // manager page. Without one, nothing opens.
            Control behind = returnPage == null
                ? this.Controls.OfType<DotGridLayout>().FirstOrDefault()
                : (Control)managerPage;
            if (behind == null) return;
            List<GameChoice> choices = new List<GameChoice>();
            // Index keeps the entry's position in games.Items so PickGame can select it. Because
            // entries without a descriptor are skipped, Index can differ from the position in
            // choices. Title falls back to GameId.
            for (int i = 0; i < games.Items.Count; i++)
            {
                ConnectorEntry entry = games.Items[i] as ConnectorEntry;
                if (entry == null || entry.Descriptor == null) continue;
                GameDescriptor descriptor = entry.Descriptor;
                string key = RalmevelUi.CoverKey(descriptor.GameId, descriptor.DisplayName);
                choices.Add(new GameChoice { Index = i,
                    Title = descriptor.DisplayName ?? descriptor.GameId,
                    Short = RalmevelUi.ShortName(key, descriptor.DisplayName),
                    Key = key, Current = i == games.SelectedIndex });
            }
            // The covered control is drawn into a bitmap to serve as the overlay's backdrop. A
            // zero-sized control is skipped. On any failure the partly made bitmap is disposed,
            // and the overlay gets a null backdrop.
            Bitmap backdrop = null;
            try
            {
                if (behind.Width > 0 && behind.Height > 0)
                {
                    backdrop = new Bitmap(behind.Width, behind.Height,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    behind.DrawToBitmap(backdrop, new Rectangle(Point.Empty, behind.Size));
                }
            }
            catch (Exception) { if (backdrop != null) { backdrop.Dispose(); backdrop = null; } }
            GamePickerOverlay overlay = new GamePickerOverlay(backdrop, choices);
            overlay.Dock = DockStyle.Fill;
            overlay.Picked += PickGame;
            overlay.Dismissed += (s, e) => CloseGamePicker();
            // These three fields record the open picker for PickGame and CloseGamePicker, which
            // clear them again.
            pickerOverlay = overlay;
            pickerReturnPage = returnPage;
            pickerBehind = behind;
            // The covered control stays disabled until CloseGamePicker re-enables it.
            behind.Enabled = false;
            Controls.Add(overlay);
            overlay.BringToFront();
            overlay.FocusSearch();
        }

        void PickGame(int index)
        {
            string returnTo = pickerReturnPage;
            // A pick counts as a change only when the index is within the list and differs from
            // the current selection.
            bool changed = index >= 0 && index < games.Items.Count && games.SelectedIndex != index;
            // For a dashboard pick or an unchanged pick, the overlay is closed first and the
            // selection is changed afterwards.
            if (returnTo == null || !changed)
            {
                CloseGamePicker();
                if (changed) games.SelectedIndex = index;
                return;
            }
            // From the manager, the page is re-enabled before CloseEffectManager runs. If the
            // manager is still open afterwards, the picker just closes and the selection is left
            // as it was.
            if (pickerBehind != null) pickerBehind.Enabled = true;
            CloseEffectManager();
            if (managerPage != null) { CloseGamePicker(); return; }
            // The new game is selected before switching to the return page, and the picker closes
            // last. CloseGamePicker skips re-enabling the saved control if it has been disposed by
            // then.
            games.SelectedIndex = index;
            SwitchPage(returnTo);
            CloseGamePicker();
        }

        void CloseGamePicker()
        {
            GamePickerOverlay overlay = pickerOverlay;
            // Safe to call again: the fields are cleared before any other work, so a repeat call,
            // such as a Dismissed event raised during removal, returns here.
            if (overlay == null) return;
            pickerOverlay = null;
            string returnTo = pickerReturnPage;
            Control behind = pickerBehind;
            pickerReturnPage = null;
            pickerBehind = null;
            if (behind != null && !behind.IsDisposed) behind.Enabled = true;
            // The dashboard layout is re-enabled whichever control was covered.
            DotGridLayout layout = this.Controls.OfType<DotGridLayout>().FirstOrDefault();
            if (layout != null) layout.Enabled = true;
            Controls.Remove(overlay);
            // While the form has a live handle, disposal is queued with BeginInvoke. The overlay
            // is then disposed only after the current message, which may be the overlay's own
            // event, has finished.
            if (this.IsHandleCreated && !this.IsDisposed)
                this.BeginInvoke((Action)overlay.Dispose);
            else
                overlay.Dispose();
            // Focus returns to the switch button only when the picker was opened from the
            // dashboard.
            if (returnTo == null && gameCard != null && gameCard.SwitchButton.CanFocus)
                gameCard.SwitchButton.Focus();
        }

        void SyncLastRequest()
        {
            if (lastRequest == null) return;
            string state = (requestState.Text ?? "").Trim();
            // An empty state, or one starting with "No effect requested" in any letter case, reads
            // "NONE YET".
            bool noRequest = state.Length == 0
                || state.StartsWith("No effect requested", StringComparison.OrdinalIgnoreCase);
            lastRequest.Text = "LAST REQUEST · " + (noRequest ? "NONE YET" : state.ToUpperInvariant());
            // Colours are compared as ARGB. The request state's colour is carried over only when
            // it is not one of the three default text colours, so an accent colour carries over
            // while plain text shows as Muted.
            int tone = requestState.ForeColor.ToArgb();
            lastRequest.ForeColor = !noRequest && tone != Theme.Ink2.ToArgb() && tone != Theme.Ink.ToArgb()
                                    && tone != SystemColors.ControlText.ToArgb()
                ? requestState.ForeColor : RalmevelUi.Muted;
        }

        string SessionLine()
        {
            // The checks run in order and the first match wins. When no session is requested but
            // the viewer is still running, the session is shutting down.
            if (!sessionRequested && webViewer.IsRunning)
                return "Stopping the game and viewer session...";
            if (!core.OnlineAccessAllowed)
                return core.OnlineAccessReason;
            if (!sessionRequested)
                return sessionNote ?? "Start session connects the game and enables viewer effects.";
            if (!sessionWebStarted)
                return "Connecting to the game. Open it and wait for its mod handshake.";
            // A null status is treated as "OFFLINE".
            string state = webViewer.Status ?? "OFFLINE";
            if (state == "OFFLINE" || state == "CONNECTING")
                return "Game connected. Connecting viewers...";
            // For example, 3 viewers with status "ONLINE" and effects paused gives "3 VIEWERS ·
            // PERMANENT STREAMER LINK · EFFECTS PAUSED". Any other status is prefixed to the line.
            string line = webViewer.ViewerCount + " VIEWERS · PERMANENT STREAMER LINK";
            if (state != "ONLINE") line = state + " · " + line;
            if (webViewer.Paused) line += " · EFFECTS PAUSED";
            return line;
        }

        // The dashboard captions are pull-based; called wherever they could change.
        void TouchDashboard()
        {
            // Does nothing until the dashboard rows exist.
            if (dashboardRows != null) dashboardRows.RefreshRows();
        }

        // An effect id as a person reads it, from the descriptions already loaded.
        string EffectDisplayName(string id)
        {
            if (string.IsNullOrEmpty(id)) return id ?? "";
            // A linear scan in which the first effect with a matching id wins. The raw id is
            // returned when no effect matches or the match has no display name.
            foreach (EffectDefinition e in allEffects)
                if (e != null && e.EffectId == id)
                    return string.IsNullOrEmpty(e.DisplayName) ? id : e.DisplayName;
            return id;
        }

        // Stacked controls on the right panel, re-laid-out on every resize to fit
        // the card's width.
        void ArrangeSession(RoundCard card)
        {
            int w = card.Width;
            // There are 18 px margins on each side. For example, w = 336 gives inner = 300 and
            // half = 146, so Start spans x 18 to 164 and Stop starts at 172 with width 146.
            int inner = Math.Max(40, w - 36);
            int pillW = sessionPill.PreferredWidth;
            sessionPill.SetBounds(w - 18 - pillW, 18, pillW, 26);
            webStatus.Visible = true;
            webStatus.SetBounds(18, 54, inner, 20);
            int half = (inner - 8) / 2;
            webStart.SetBounds(18, 84, half, 52);
            webStop.SetBounds(18 + half + 8, 84, inner - half - 8, 52);
            int gap = 8;
            // For example, with inner = 300, copyW = (300 - 16) / 3 = 94. The QR button gets 300 -
            // 2 × 102 = 96, so it takes up the rounding remainder.
            int copyW = (inner - 2 * gap) / 3;
            int shareY = 146;
            copyLinkButton.SetBounds(18, shareY, copyW, 40);
            openPageButton.SetBounds(18 + copyW + gap, shareY, copyW, 40);
            qrButton.SetBounds(18 + 2 * (copyW + gap), shareY, inner - 2 * (copyW + gap), 40);
            // The rows stack downward from the share row at y 146: the divider sits at 204, the
            // safety row at 219 and the buttons at 253.
            int dividerY = shareY + 40 + 18;
            safetyDivider.SetBounds(18, dividerY, inner, 1);
            int rowY = dividerY + 15;
            // The status width is its text width plus 2, capped at inner - 150 and kept at least
            // 10. The status is right-aligned to the margin, the 14 px glow sits 18 px to its
            // left, and the heading takes what remains less 28.
            int tailW = Math.Max(10, Math.Min(inner - 150, safetyStatus.TextWidthNow + 2));
            safetyHeading.SetBounds(18, rowY, Math.Max(10, inner - tailW - 28), 24);
            safetyStatus.SetBounds(w - 18 - tailW, rowY, tailW, 24);
            connectionGlow.SetBounds(safetyStatus.Left - 18, rowY + 5, 14, 14);
            int buttonsY = rowY + 24 + 10;
            pauseButton.SetBounds(18, buttonsY, half, 40);
            clearSpawns.SetBounds(18 + half + 8, buttonsY, inner - half - 8, 40);
        }

        // The effects a gift rule fires: the "effects" list, or else the single
        // "effectId"/"effectName"/"amount" entry on the rule itself.
        static List<TikGiftEffect> ReadTikTokEffects(Dictionary<string, object> rule)
        {
            List<TikGiftEffect> list = new List<TikGiftEffect>();
            object effects;
            // Accepts any enumerable value other than a string as the effects list. Items that are
            // not Dictionary<string, object> are skipped.
            if (rule.TryGetValue("effects", out effects) && effects is System.Collections.IEnumerable
                && !(effects is string))
            {
                foreach (object item in (System.Collections.IEnumerable)effects)
                {
                    Dictionary<string, object> entry = item as Dictionary<string, object>;
                    if (entry == null) continue;
                    object effectId, effectName, amount;
                    entry.TryGetValue("effectId", out effectId);
                    entry.TryGetValue("effectName", out effectName);
                    entry.TryGetValue("amount", out amount);
                    // Within the list, an entry is added even when its effectId is empty. Name
                    // falls back to the id, and Amount is null when absent; otherwise it goes
                    // through Convert.ToInt32, which throws on text that is not a number.
                    list.Add(new TikGiftEffect { Id = Convert.ToString(effectId),
                        Name = string.IsNullOrEmpty(Convert.ToString(effectName)) ? Convert.ToString(effectId) : Convert.ToString(effectName),
                        Amount = amount != null ? (int?)Convert.ToInt32(amount) : null });
                }
            }
            // The single entry on the rule is used only when the list produced nothing. It is
            // added only when effectId is non-empty, so the result can still be empty.
            if (list.Count == 0)
            {
                object id, name, amount;
                rule.TryGetValue("effectId", out id);
                rule.TryGetValue("effectName", out name);
                rule.TryGetValue("amount", out amount);
                if (!string.IsNullOrEmpty(Convert.ToString(id)))
                    list.Add(new TikGiftEffect { Id = Convert.ToString(id),
                        Name = string.IsNullOrEmpty(Convert.ToString(name)) ? Convert.ToString(id) : Convert.ToString(name),
                        Amount = amount != null ? (int?)Convert.ToInt32(amount) : null });
            }
            return list;
        }

        // Owner-drawn effect picker for the gift editor: categories, type-to-search
        // and effect icons.
        static void StyleTikTokEffectPicker(ComboBox picker)
        {
            // A 36 px row fits the 32 px icons drawn with a 2 px inset. With OwnerDrawFixed, every
            // row is painted by the handler below.
            picker.ItemHeight = 36;
            picker.DrawMode = DrawMode.OwnerDrawFixed;
            picker.FlatStyle = FlatStyle.Flat;
            picker.BackColor = RalmevelUi.Inset;
            picker.ForeColor = RalmevelUi.Cream;
            picker.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f);
            picker.MaxDropDownItems = 10;
            Theme.Lock(picker);
            picker.DrawItem += (s, e) =>
            {
                TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.VerticalCenter;
                // search is null for a plain ComboBox, and then no category or typed text is
                // shown.
                TikEffectPicker search = picker as TikEffectPicker;
                // A negative index is the edit area with nothing selected. Only that area is
                // painted, showing either the search text or a hint.
                if (e.Index < 0)
                {
                    if ((e.State & DrawItemState.ComboBoxEdit) != 0)
                    {
                        using (SolidBrush fill = new SolidBrush(RalmevelUi.Inset))
                            e.Graphics.FillRectangle(fill, e.Bounds);
                        string hint = search != null && search.Grouped && search.Category != null
                            ? search.Category + ": choose or type to search…"
                            : "Choose or type to search…";
                        if (search != null && search.Typed.Length > 0)
                        {
                            // For example, 0 items gives "  no matches", 1 gives "  1 match" and 5
                            // gives "  5 matches". The count is blank while Query is empty, even
                            // when text has been typed.
                            string count = string.IsNullOrEmpty(search.Query) ? "" : search.Items.Count == 0 ? "  no matches" : search.Items.Count == 1 ? "  1 match" : "  " + search.Items.Count + " matches";
                            Font countFont = RalmevelUi.FontOf(RalmevelFace.BodySemi, 12f);
                            int countW = count.Length == 0 ? 0 : TextRenderer.MeasureText(count, countFont).Width;
                            // The typed text ends with a "|" as a caret, and its box narrows by
                            // the width of the count.
                            TextRenderer.DrawText(e.Graphics, "Search: " + search.Typed + "|", picker.Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 14 - countW), e.Bounds.Height), RalmevelUi.Cream, flags);
                            if (countW > 0)
                                TextRenderer.DrawText(e.Graphics, count, countFont, new Rectangle(e.Bounds.Right - countW - 4, e.Bounds.Y, countW, e.Bounds.Height),
                                    search.Items.Count == 0 ? RalmevelUi.CoralText : RalmevelUi.Muted,
                                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                        }
                        else
                            TextRenderer.DrawText(e.Graphics, hint, picker.Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 10), e.Bounds.Height), RalmevelUi.Muted, flags);
                    }
                    return;
                }
                // Rows are highlighted only in the drop-down list, not when the selected item is
                // drawn in the edit area.
                bool highlighted = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
                using (SolidBrush fill = new SolidBrush(highlighted ? RalmevelUi.SelectFill : RalmevelUi.Inset))
                    e.Graphics.FillRectangle(fill, e.Bounds);
                // Items are either TikChoiceGroup rows (a category, or the back row) or TikChoice
                // rows. Any other item fails the direct cast further down.
                TikChoiceGroup group = picker.Items[e.Index] as TikChoiceGroup;
                if (group != null)
                {
                    if (group.Back)
                    {
                        // The back row is drawn as "‹  All categories" in green unless
                        // highlighted.
                        TextRenderer.DrawText(e.Graphics, "‹  All categories", picker.Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 10), e.Bounds.Height), highlighted ? RalmevelUi.SelectText : RalmevelUi.GreenHover, flags);
                        return;
                    }
                    // The group's icon comes from its first effect. The category text is narrowed
                    // to leave room for the count tail.
                    Image groupIcon = EffectArt.Get(group.FirstName, group.FirstId, group.Category, 32);
                    if (groupIcon != null) e.Graphics.DrawImage(groupIcon, new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, 32, 32));
                    string tail = group.Count == 1 ? "1 effect  ›" : group.Count + " effects  ›";
                    Font arrowFont = RalmevelUi.FontOf(RalmevelFace.BodySemi, 12f);
                    int tailW = TextRenderer.MeasureText(tail, arrowFont).Width + 8;
                    TextRenderer.DrawText(e.Graphics, group.Category, picker.Font,
                        new Rectangle(e.Bounds.X + 40, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 48 - tailW), e.Bounds.Height),
                        highlighted ? RalmevelUi.SelectText : RalmevelUi.Cream, flags);
                    TextRenderer.DrawText(e.Graphics, tail, arrowFont,
                        new Rectangle(e.Bounds.Right - tailW - 4, e.Bounds.Y, tailW, e.Bounds.Height), RalmevelUi.Muted,
                        TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    return;
                }
                TikChoice choice = (TikChoice)picker.Items[e.Index];
                // Choice icons are looked up by name and id with an empty category.
                Image icon = EffectArt.Get(choice.Name, choice.Id, "", 32);
                if (icon != null) e.Graphics.DrawImage(icon, new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, 32, 32));
                TextRenderer.DrawText(e.Graphics, choice.Name, picker.Font,
                    new Rectangle(e.Bounds.X + 40, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 40), e.Bounds.Height),
                    highlighted ? RalmevelUi.SelectText : RalmevelUi.Cream, flags);
            };
        }
    }
}
