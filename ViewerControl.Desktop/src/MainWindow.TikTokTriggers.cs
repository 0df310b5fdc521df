/*
 * Draws TikTok gifts as an owner-drawn list with cached icons, and lays out and describes the
 * cards of the TikTok triggers page. The gift list loads icons on a thread-pool thread, reading
 * PNG files named by gift id from a folder beside the program and scaling them to 56 pixels. It
 * hands the finished icons to the UI thread, where a generation counter discards results from
 * loads that were superseded or that finished after disposal. The page class holds the page's
 * controls, state and callbacks as public fields; its layout handlers place controls from card
 * sizes, and DescribeTrigger turns one saved rule dictionary into the titles, summaries, notes and
 * tooltip shown for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop;

internal partial class MainWindow
{
    private sealed class TikTokGiftList : ListBox
    {
        /// <summary>
        /// Cache of 56x56 icons keyed by gift id; the list owns these images and disposes them when
        /// they are replaced or the list is disposed.
        /// </summary>
        private readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
        /// <summary>
        /// Gift ids that get the "In a trigger" badge; this holds the set passed to SetUsed, not a
        /// copy.
        /// </summary>
        private HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Incremented by each LoadImages call and by Dispose; a load applies its icons only if the
        /// counter still matches the value it captured.
        /// </summary>
        private int generation;

        internal int LoadedImageCount { get { return images.Count; } }

        public TikTokGiftList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 64;
            IntegralHeight = false;
        }

        public void LoadImages(IEnumerable<string> giftIds)
        {
            // Only non-empty, digit-only ids are turned into file names, and ids already cached or
            // repeated are dropped before the background work starts.
            string[] ids = giftIds.Where(id => !string.IsNullOrEmpty(id) && id.All(char.IsDigit) && !images.ContainsKey(id)).Distinct().ToArray();
            int current = ++generation;
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                Dictionary<string, Image> loaded = new Dictionary<string, Image>();
                foreach (string id in ids)
                {
                    // If the list is disposed mid-load, the loop stops and the icons already
                    // loaded are discarded below.
                    if (IsDisposed) break;
                    try
                    {
                        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiktok-gift-images", id + ".png");
                        if (!File.Exists(file)) continue;
                        using (Image source = Image.FromFile(file))
                        {
                            Bitmap resized = new Bitmap(56, 56);
                            using (Graphics gfx = Graphics.FromImage(resized))
                            {
                                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                // The image is scaled to fit 56x56 and centred, keeping its
                                // proportions: a 112x84 source scales by 0.5 to 56x42 and is drawn
                                // 7 pixels down.
                                float scale = Math.Min(56f / source.Width, 56f / source.Height);
                                float width = source.Width * scale, height = source.Height * scale;
                                gfx.DrawImage(source, (56f - width) / 2f, (56f - height) / 2f, width, height);
                            }
                            loaded[id] = resized;
                        }
                    }
                    catch (System.IO.IOException) { }
                    catch (ArgumentException) { }
                    catch (OutOfMemoryException) { }
                }
                // BeginInvoke needs a window handle, so without one the loaded images are disposed
                // here instead of leaking.
                if (IsDisposed || !IsHandleCreated)
                {
                    foreach (Image image in loaded.Values) image.Dispose();
                    return;
                }
                try
                {
                    BeginInvoke((Action)(delegate()
                    {
                        // A newer LoadImages call or Dispose has changed the generation, so this
                        // batch is stale and its images are freed.
                        if (IsDisposed || current != generation)
                        {
                            foreach (Image unused in loaded.Values) unused.Dispose();
                            return;
                        }
                        foreach (KeyValuePair<string, Image> entry in loaded)
                        {
                            Image old;
                            // Replacing a cached icon disposes the old bitmap before the new one
                            // takes its place.
                            if (images.TryGetValue(entry.Key, out old)) old.Dispose();
                            images[entry.Key] = entry.Value;
                        }
                        Invalidate();
                    }));
                }
                catch (InvalidOperationException)
                {
                    foreach (Image image in loaded.Values) image.Dispose();
                }
            });
        }

        internal void SetUsed(HashSet<string> ids)
        {
            // A null set is ignored, and an equal set skips the repaint.
            if (ids == null || used.SetEquals(ids)) return;
            used = ids;
            Invalidate();
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Draw requests can arrive with index -1 or after items were removed, so they are
            // skipped.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            TikChoice choice = (TikChoice)Items[e.Index];
            Graphics gfx = e.Graphics;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool focused = (e.State & DrawItemState.Focus) != 0 && Focused && ShowFocusCues;
            using (SolidBrush bg = new SolidBrush(BackColor)) gfx.FillRectangle(bg, e.Bounds);
            RectangleF row = new RectangleF(e.Bounds.X + 2.5f, e.Bounds.Y + 2.5f, e.Bounds.Width - 5f, e.Bounds.Height - 5f);
            Rectangle icon = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + (e.Bounds.Height - 56) / 2, 56, 56);
            // Save and Restore confine RalmevelUi.Smooth to the rounded shapes, so the icon and
            // text draw with the graphics settings in effect before.
            GraphicsState state = gfx.Save();
            RalmevelUi.Smooth(gfx);
            if (selected)
            {
                RalmevelUi.Fill(gfx, row, 12f, RalmevelUi.SelectFill);
                RalmevelUi.Stroke(gfx, row, 12f, Enabled ? RalmevelUi.SelectBorder : RalmevelUi.Edge, 1.5f);
            }
            // The focus ring is drawn 3 pixels inside the row so it stays visible within the
            // selection border.
            if (focused) RalmevelUi.Stroke(gfx, RectangleF.Inflate(row, -3f, -3f), 9f, RalmevelUi.GreenHover, 1.5f);
            RalmevelUi.Fill(gfx, icon, 12f, RalmevelUi.Inset);
            gfx.Restore(state);
            Image art;
            if (images.TryGetValue(choice.Id, out art)) gfx.DrawImage(art, icon);
            else TextRenderer.DrawText(gfx, "GIFT", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11f), icon, RalmevelUi.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The name is split at the first " · " only: the part before it is the title, and any
            // remainder becomes a smaller second line.
            string[] parts = (choice.Name ?? "").Split(new[] { " · " }, 2, StringSplitOptions.None);
            int text = icon.Right + 12;
            int badge = 0;
            if (used.Contains(choice.Id))
            {
                Font badgeFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11.5f);
                // The badge is the measured text width plus 18 pixels of padding, right-aligned 10
                // pixels from the row edge.
                badge = RalmevelUi.Width("In a trigger", badgeFont) + 18;
                RectangleF marker = new RectangleF(e.Bounds.Right - 10 - badge + 0.5f, e.Bounds.Y + (e.Bounds.Height - 22) / 2f + 0.5f, badge - 1, 21f);
                state = gfx.Save();
                RalmevelUi.Smooth(gfx);
                RalmevelUi.Fill(gfx, marker, 10.5f, selected ? RalmevelUi.DeepGreen : RalmevelUi.ButtonFill);
                RalmevelUi.Stroke(gfx, marker, 10.5f, RalmevelUi.SelectBorder, 1f);
                gfx.Restore(state);
                RalmevelUi.Line(gfx, "In a trigger", badgeFont, RalmevelUi.SelectText, Rectangle.Round(marker), 0f, false, true);
                // An extra 14 pixels are kept between the name text and the badge.
                badge += 14;
            }
            int width = Math.Max(10, e.Bounds.Right - 10 - badge - text);
            RalmevelUi.Line(gfx, parts[0], RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14f), !Enabled ? RalmevelUi.Gray : selected ? RalmevelUi.SelectText : RalmevelUi.Cream, new Rectangle(text, e.Bounds.Y + 10, width, 22), 0f);
            if (parts.Length > 1) RalmevelUi.Line(gfx, parts[1], RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), !Enabled ? RalmevelUi.Gray : RalmevelUi.Muted, new Rectangle(text, e.Bounds.Y + 33, width, 20), 0f);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Bumping the generation makes any load still pending discard its images instead
                // of writing into the cleared cache.
                generation++;
                foreach (Image image in images.Values) image.Dispose();
                images.Clear();
            }
            base.Dispose(disposing);
        }
    }

    private sealed partial class TikTokTriggersPage
    {
        public Panel page;
        public RoundCard planCard;
        public TikPlanBadge planBadge;
        public TikPlanDetails planText;
        public RoundCard createCard;
        public RoundCard rulesCard;
        /// <summary>
        /// The page's current game; DescribeTrigger marks rules saved with a different gameId as
        /// belonging to another game.
        /// </summary>
        public string game;
        public EffectDefinition[] definitions;
        public List<Dictionary<string, object>> catalog;
        public string lastRules;
        public string draftGiftId;
        public bool busy, statusPending, planKnown, allGames, loadingGiftSelection;
        public int statusGeneration;
        public int hoverRow, hoverPill;
        public HashSet<string> allowedKinds;
        public DarkThemedCombo kind;
        public Func<string> selectedKind;
        public RalmevelButton refresh;
        public TextBox search;
        public RalmevelField searchField;
        public Label giftInfo;
        public TikTokGiftList gifts;
        public TikGiftPicture giftPreview;
        public Label bundleSummary;
        public RalmevelButton bundleButton;
        public RalmevelButton backToEditor;
        public Label note;
        public Control[] giftControls;
        public TikEditorHandle editor;
        /// <summary>
        /// When an editor is open and this is false, the create card shows the editor; otherwise it
        /// shows the gift picker controls.
        /// </summary>
        public bool choosingGift;
        public Label rulesCount;
        public RalmevelButton editTrigger, disable, remove;
        public Label status;
        public TikCardGrid rules;
        public ToolTip bundleTip;
        public Func<Dictionary<string, object>, TikTriggerView> describe;
        public Func<int, Point, bool> onPill;
        public Action updateBundle;
        public Func<List<Dictionary<string, object>>> selectedRules;
        public Action updateDisable, updateView;
        public Func<string, string> lockNote;
        public Action updateKind, filter;
        public Action<Dictionary<string, object>> showStatus;
        public Action<string, Dictionary<string, object>, Action<Dictionary<string, object>>> call;
        public Action<string> report;
        public Action<Dictionary<string, object>> showCatalog;
        public Action closeEditor;
        public Func<bool> confirmDiscard;
        public Action<Dictionary<string, object>, Action<Dictionary<string, object>, string>> submitSave;
        public Action<string> openNew;
        public Action<Dictionary<string, object>> openEditor;
        public Action useGift;
        public Action<DataGridViewRow> editSavedTrigger;
        public Action<List<KeyValuePair<string, Dictionary<string, object>>>, Action<int, string>> runBatch;
        public Action<List<Dictionary<string, object>>> toggleRules;
        public System.Windows.Forms.Timer timer;
        public bool revertingKind;
        /// <summary>
        /// Used by DescribeTrigger for the per-trigger effect limit and for gift thumbnails.
        /// </summary>
        public MainWindow owner;

        public void LayoutPlanCard(object s, EventArgs e)
        {
            int width = planCard.Width, height = planCard.Height;
            // The plan badge is a fixed 250x74, vertically centred; the details start 24 pixels to
            // its right.
            planBadge.SetBounds(20, (height - 74) / 2, 250, 74);
            int p = planBadge.Right + 24;
            planText.SetBounds(p, 8, Math.Max(20, width - 18 - p), Math.Max(20, height - 16));
        }

        public void PaintPlanCard(object s, PaintEventArgs e)
        {
            using (Pen edge = new Pen(RalmevelUi.Edge))
                e.Graphics.DrawLine(edge, planBadge.Right + 12, 18, planBadge.Right + 12, planCard.Height - 18);
        }

        public string GetSelectedKind()
        {
            TikChoice choice = kind.SelectedItem as TikChoice;
            // Returns an empty string when nothing is selected or the selected item is not a
            // TikChoice.
            return choice == null ? "" : choice.Id;
        }


        public void LayoutCreateCard(object s, EventArgs e)
        {
            int width = createCard.Width, height = createCard.Height, left = 20, inner = Math.Max(60, width - 40);
            // The kind box takes half the inner width minus 10, clamped to 130..200, and is
            // right-aligned; the back button is right-aligned in the same row.
            int comboWidth = Math.Min(200, Math.Max(130, inner / 2 - 10));
            kind.SetBounds(left + inner - comboWidth, 14, comboWidth, kind.Height);
            backToEditor.SetBounds(left + inner - backToEditor.Width, 12, backToEditor.Width, backToEditor.Height);
            int y = 62;
            if (editor != null && !choosingGift)
            {
                editor.View.SetBounds(left, y, inner, Math.Max(200, height - y - 16));
            }
            else
            {
                // The picker is built from the bottom up: a 52-high note, then a 64-high preview
                // row 14 above it. On a card 500 high the note is at 432, the icons at 354, and
                // the gift list runs from y 136 with height 204.
                int noteTop = height - 16 - 52, gridBottom = noteTop - 14, iconTop = gridBottom - 64;
                note.SetBounds(left, noteTop, inner, 52);
                giftPreview.SetBounds(left, iconTop, 64, 64);
                bundleButton.SetBounds(left + inner - bundleButton.Width, iconTop + (64 - bundleButton.Height) / 2, bundleButton.Width, bundleButton.Height);
                bundleSummary.SetBounds(left + 78, iconTop, Math.Max(20, bundleButton.Left - 12 - (left + 78)), 64);
                refresh.SetBounds(left + inner - refresh.Width, y, refresh.Width, refresh.Height);
                searchField.SetBounds(left, y + 2, Math.Max(40, inner - refresh.Width - 10), 40);
                y += 50;
                giftInfo.SetBounds(left + 2, y, inner - 2, 18);
                y += 24;
                // The gift list extends 8 pixels past the inner margins on each side.
                gifts.SetBounds(left - 8, y, inner + 16, Math.Max(40, iconTop - 14 - y));
            }
        }

        public void PaintCreateCard(object s, PaintEventArgs e)
        {
            if (!giftPreview.Visible) return;
            // The separator is drawn 7 pixels above the preview, halfway into the 14-pixel gap
            // above the preview row, and only while the preview is visible.
            int y = giftPreview.Top - 7;
            using (Pen edge = new Pen(RalmevelUi.Edge)) e.Graphics.DrawLine(edge, 20, y, createCard.Width - 20, y);
        }

        public void FormatRuleCell(object s, DataGridViewCellFormattingEventArgs e)
        {
            if (e.ColumnIndex >= 0 && rules.Columns[e.ColumnIndex].Name == "Enabled" && e.Value is bool)
            {
                e.Value = (bool)e.Value ? "On" : "Off";
                // Marking formatting as applied makes the grid show "On"/"Off" instead of
                // converting the bool itself.
                e.FormattingApplied = true;
            }
        }

        public void LayoutRulesCard(object s, EventArgs e)
        {
            int width = rulesCard.Width, height = rulesCard.Height;
            // The three buttons are placed right to left from the card's edge with 8-pixel gaps,
            // so each position depends on the one placed before it.
            remove.SetBounds(width - 16 - remove.Width, 12, remove.Width, remove.Height);
            disable.SetBounds(remove.Left - 8 - disable.Width, 12, disable.Width, disable.Height);
            editTrigger.SetBounds(disable.Left - 8 - editTrigger.Width, 12, editTrigger.Width, editTrigger.Height);
            // The count label starts 12 pixels after the measured heading text, so it follows the
            // heading whatever its length.
            int titleRight = 18 + RalmevelUi.Width(rulesCard.Heading ?? "", RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 16f), 0.6f) + 12;
            rulesCount.SetBounds(titleRight, 18, Math.Max(10, editTrigger.Left - 12 - titleRight), 28);
            // The grid stops 40 pixels above the bottom to leave room for the status line.
            rules.SetBounds(10, 58, Math.Max(20, width - 20), Math.Max(20, height - 58 - 40));
            status.SetBounds(20, height - 36, Math.Max(20, width - 40), 26);
        }

        public void DisposeBundleTip(object s, EventArgs e)
        {
            bundleTip.Dispose();
        }

        public TikTriggerView DescribeTrigger(Dictionary<string, object> rule)
        {
            TikTriggerView view = new TikTriggerView();
            // The indexer throws if the rule has no "kind" or "gameId" entry; the other keys are
            // optional.
            string triggerKind = Convert.ToString(rule["kind"]);
            bool isGift = triggerKind == "gift";
            object rawGiftId;
            string giftKey = rule.TryGetValue("giftId", out rawGiftId) ? Convert.ToString(rawGiftId) : "";
            // A gift's name comes from the catalog entry with a matching id; with no match, the
            // title falls back to "Gift #" plus the id.
            Dictionary<string, object> catalogGift = isGift ? catalog.FirstOrDefault(x => Convert.ToString(x["id"]) == giftKey) : null;
            view.Kind = Array.IndexOf(TikTokTriggerKinds, triggerKind) >= 0 ? triggerKind : "unknown";
            view.EventName = isGift ? (catalogGift == null ? "Gift #" + giftKey : Convert.ToString(catalogGift["name"])) : (triggerKind == "likes" ? "LIVE likes" : TikTokTriggerName(triggerKind));
            view.Effects = ReadTikTokEffects(rule);
            string name = rule.ContainsKey("triggerName") ? Convert.ToString(rule["triggerName"]) : "";
            int threshold = 0;
            object rawThreshold;
            // A threshold that is missing or cannot be converted leaves 0.
            if (rule.TryGetValue("threshold", out rawThreshold)) { try { threshold = Convert.ToInt32(rawThreshold); } catch (FormatException) { } catch (InvalidCastException) { } catch (OverflowException) { } }
            string comment = rule.ContainsKey("commentText") ? Convert.ToString(rule["commentText"]) : "";
            view.Title = string.IsNullOrWhiteSpace(name) ? view.EventName : name.Trim();
            // For example, a gift rule for "Rose" with threshold 1200 reads "Rose × 1,200". The
            // last fallback branch appends the threshold without thousands separators.
            view.Trigger = isGift ? view.EventName + " × " + threshold.ToString("N0", CultureInfo.InvariantCulture)
                : triggerKind == "likes" ? TikPlural(threshold, "like", "likes")
                : triggerKind == "follow" ? TikPlural(threshold, "follow", "follows")
                : triggerKind == "share" ? TikPlural(threshold, "share", "shares")
                : triggerKind == "join" ? TikPlural(threshold, "join", "joins")
                : triggerKind == "comment" ? "“" + comment + "” × " + threshold.ToString("N0", CultureInfo.InvariantCulture)
                : view.EventName + " × " + threshold;
            view.Times = "×" + threshold.ToString("N0", CultureInfo.InvariantCulture);
            view.Comment = triggerKind == "comment" ? "“" + comment + "”" : "";
            // A rule counted per viewer adds " · each viewer", giving "Rose × 1,200 · each
            // viewer".
            if (rule.ContainsKey("countMode") && Convert.ToString(rule["countMode"]) == "individual") { view.Trigger += " · each viewer"; view.EachViewer = true; }
            view.Count = TikPlural(view.Effects.Count, "effect", "effects");
            view.Enabled = TikFlag(rule, "enabled");
            view.Note = rule.ContainsKey("planDisabledReason") ? Convert.ToString(rule["planDisabledReason"]) : "";
            // The effect-limit note is added only when the rule has no plan note, is switched on
            // and has more effects than the owner's per-trigger limit.
            if (string.IsNullOrEmpty(view.Note) && view.Enabled && view.Effects.Count > owner.tikTokEffectsPerTrigger)
                view.Note = "More than one effect needs Ultimate. Trim it or switch it off.";
            view.Game = Convert.ToString(rule["gameId"]);
            view.OtherGame = view.Game != game;
            view.Art = isGift ? owner.GiftThumb(giftKey) : null;
            view.Details = string.Join("\n", view.Effects.Select((x, i) => (i + 1) + ". " + x.Description));
            view.Accessible = view.Title + ". " + view.Trigger + " → " + view.Count + ": " + string.Join(", ", view.Effects.Select(x => x.Description)) + ". " + (view.Enabled ? "On" : "Off") + (string.IsNullOrEmpty(view.Note) ? "" : ". " + view.Note);
            view.Tooltip = view.Title + "\n" + view.Trigger + " → " + view.Count + "\n\n" + view.Details
                + (string.IsNullOrEmpty(view.Note) ? "" : "\n\n" + view.Note)
                + (view.OtherGame ? "\n\nSaved for another game. Click On to switch it off." : "\n\nClick On/Off to switch it. Double-click or press Enter to edit.");
            return view;
        }
    }
}
