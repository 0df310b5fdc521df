/*
 * Gives MainWindow its TikTok helpers. Gift images come from a "tiktok-gift-images" folder beside
 * the executable, are scaled into square bitmaps and are cached in giftThumbs and giftArt. Other
 * helpers build text for counts, coins, trigger names and plan summaries, and pick a color for
 * each event kind. A modal dialog wraps the trigger editor. The image helpers return null for bad
 * ids, missing files or load errors instead of throwing, and the plan helpers read loosely typed
 * plan dictionaries.
 */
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
        /// Only all-digit ids are turned into a file name. The 44x44 result is cached per id. A
        /// failed or missing load is not cached, so it is tried again on the next call.
        /// </summary>
        private Image GiftThumb(string id) {
            if (String.IsNullOrEmpty(id) || !id.All(char.IsDigit)) return null;
            Image cached;
            if (giftThumbs.TryGetValue(id, out cached)) return cached;
            try {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiktok-gift-images", id + ".png");
                if (!File.Exists(path)) return null;
                // The source image is disposed after it is drawn, so only the new bitmap is kept.
                using (var source = Image.FromFile(path)) {
                    var result = new Bitmap(44, 44);
                    using (var graphics = Graphics.FromImage(result)) {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        // The image is scaled evenly to fit and centered. For example, an 88x44
                        // source gives fit 0.5, so it is drawn at 44x22 with a y offset of 11, and
                        // the bands above and below stay transparent.
                        var fit = Math.Min(44f / source.Width, 44f / source.Height);
                        var width = source.Width * fit;
                        var height = source.Height * fit;
                        graphics.DrawImage(source, (44f - width) / 2f, (44f - height) / 2f, width, height);
                    }
                    giftThumbs[id] = result;
                    return result;
                }
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// This works like GiftThumb but for any positive size. It caches under "id|size", so
        /// "123|64" and "123|128" are separate entries.
        /// </summary>
        private Image GiftArt(string id, int size) {
            if (String.IsNullOrEmpty(id) || !id.All(char.IsDigit) || size <= 0) return null;
            var key = id + "|" + size;
            Image cached;
            if (giftArt.TryGetValue(key, out cached)) return cached;
            try {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiktok-gift-images", id + ".png");
                if (!File.Exists(path)) return null;
                using (var source = Image.FromFile(path)) {
                    var result = new Bitmap(size, size);
                    using (var graphics = Graphics.FromImage(result)) {
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        var fit = Math.Min((float)size / source.Width, (float)size / source.Height);
                        var width = source.Width * fit;
                        var height = source.Height * fit;
                        graphics.DrawImage(source, (size - width) / 2f, (size - height) / 2f, width, height);
                    }
                    giftArt[key] = result;
                    return result;
                }
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Grouping uses the invariant culture, so TikPlural(1234, "coin", "coins") gives "1,234
        /// coins". Only a count of exactly 1 uses the singular form, so zero gives "0 coins".
        /// </summary>
        private static string TikPlural(int count, string one, string many) {
            return count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
        }

        private static string TikCoins(Dictionary<string, object> gift) {
            object raw;
            var value = 0;
            if (gift != null && gift.TryGetValue("diamonds", out raw) && raw != null) {
                // A missing, unparsable, wrongly typed or too-large "diamonds" value leaves value
                // at 0, which gives "0 coins". Other exception types still propagate.
                try { value = Convert.ToInt32(raw); } catch (FormatException) { } catch (InvalidCastException) { } catch (OverflowException) { }
            }
            return TikPlural(value, "coin", "coins");
        }

        /// <summary>
        /// Any kind not listed here, including "gift", gets RalmevelUi.Muted.
        /// </summary>
        private static Color TikKindColor(string kind) {
            switch (kind) {
                case "likes": return RalmevelUi.Pink;
                case "follow": return RalmevelUi.Info;
                case "share": return RalmevelUi.Green;
                case "join": return RalmevelUi.Yellow;
                case "comment": return RalmevelUi.Soft;
                default: return RalmevelUi.Muted;
            }
        }
        /// <summary>
        /// Shows the trigger editor modally. It returns a dictionary with "rule" and "status" only
        /// when the editor's save callback runs; a cancel or any other close returns null.
        /// </summary>
        private Dictionary<string, object> EditTikTokGiftTrigger(Dictionary<string, object> saved, IList<Dictionary<string, object>> catalog, EffectDefinition[] definitions, bool canEnable, Action<Dictionary<string, object>, Action<Dictionary<string, object>, string>> submit) {
            Dictionary<string, object> result = null;
            using (var dialog = new Form { Text = "Trigger editor", AccessibleName = "TikTok gift trigger editor", ClientSize = new Size(540, 760), MinimumSize = new Size(480, 700), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = RalmevelUi.Card, ForeColor = RalmevelUi.Cream, Padding = new Padding(20, 18, 20, 16), Icon = Icon }) {
                Theme.Lock(dialog);
                TikEditorHandle handle = null;
                // The kind => canEnable lambda gives the same answer for every kind. Both
                // callbacks set DialogResult before Close, so ShowDialog's return value tells a
                // save apart from a cancel.
                handle = BuildTikTokTriggerEditor(saved, catalog, definitions, kind => canEnable, submit, (rule, status) => { result = new Dictionary<string, object> { { "rule", rule }, { "status", status } }; dialog.DialogResult = DialogResult.OK; dialog.Close(); }, () => { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }, null);
                handle.View.Dock = DockStyle.Fill;
                dialog.Controls.Add(handle.View);
                dialog.Tag = handle;
                // While handle.Saving() reports true, every close request is cancelled and the
                // dialog stays open.
                dialog.FormClosing += (s, e) => {
                    if (handle.Saving()) e.Cancel = true;
                };
                // Focus is set in Shown because controls cannot take focus before the form is
                // visible.
                dialog.Shown += (s, e) => handle.FocusFirst();
                return dialog.ShowDialog(this) == DialogResult.OK ? result : null;
            }
        }

        /// <summary>
        /// Any kind not listed maps to "Unavailable event".
        /// </summary>
        private static string TikTokTriggerName(string kind) {
            switch (kind) {
                case "gift": return "Gift";
                case "likes": return "Likes";
                case "follow": return "Follow";
                case "share": return "Share";
                case "join": return "Join";
                case "comment": return "Comment";
                default: return "Unavailable event";
            }
        }

        /// <summary>
        /// Reads "allowedTikTokTriggerKinds" as any enumerable that is not a string. Non-string
        /// entries and kinds missing from TikTokTriggerKinds are dropped, and duplicates collapse.
        /// A missing or malformed value yields an empty set.
        /// </summary>
        private static HashSet<string> TikTokAllowedKinds(Dictionary<string, object> plan) {
            var kinds = new HashSet<string>(StringComparer.Ordinal);
            object raw;
            if (plan != null && plan.TryGetValue("allowedTikTokTriggerKinds", out raw) && raw is System.Collections.IEnumerable && !(raw is string)) foreach (var value in (System.Collections.IEnumerable)raw) {
                var kind = value as string;
                if (kind != null && TikTokTriggerKinds.Contains(kind)) kinds.Add(kind);
            }
            return kinds;
        }

        /// <summary>
        /// Only the tiers "ultimate" and "pro" get their own text. Any other tier, including a
        /// missing one, gets the gifts-only text. The second line depends on the connectionBlocked
        /// flag.
        /// </summary>
        private static string TikTokPlanSummary(Dictionary<string, object> plan) {
            var tier = Convert.ToString(PlanValue(plan, "tier"));
            var detail = tier == "ultimate" ? "Up to 12 effects per trigger  ·  Gifts, likes, follows, shares, joins and comments" : tier == "pro" ? "One effect per trigger  ·  Gifts and likes" : "One effect per trigger  ·  Gifts only";
            var state = TikFlag(plan, "connectionBlocked") ? "LIVE connection blocked. Switch off extra triggers below or open Manage plan." : "Only triggers that are On count toward your limit. Turned-off triggers stay saved.";
            return detail + "\n" + state;
        }

        /// <summary>
        /// Opens the effect manager at tab index 1.
        /// </summary>
        private void OpenTikTokSettings() { OpenEffectManagerTab(1); }
    }
}
