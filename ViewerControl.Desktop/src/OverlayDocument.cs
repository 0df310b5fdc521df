/*
 * Holds the overlay design as nested string-keyed dictionaries and supplies defaults for it, plus
 * tolerant readers for values inside it. Defaults builds one complete design and adjusts it for
 * the "tiktok" profile; the readers (Value, Group, Text, Number, Flag, Rows, ColorOf) return a
 * fallback instead of throwing when a key is missing or holds the wrong type. Clone makes a deep
 * copy through a JSON round trip, and EnsureGoals fills in any goal kind that is absent.
 * OverlayCard is a separate panel that paints a rounded card behind one settings section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    /// <summary>Defaults and helpers for the overlay design settings.</summary>
    internal static class OverlayDesign
    {
        internal static Dictionary<string, object> Defaults(string profile = "standard")
        {
            var design = new Dictionary<string, object>
            {
                { "version", 1 },
                { "preset", "split" },
                { "style", new Dictionary<string, object>
                    {
                        { "backgroundColor", "#151b22" }, { "textColor", "#f3f1ea" },
                        { "accentColor", "#39d97b" }, { "opacity", 90 }, { "scale", 100 },
                        { "width", 420 }, { "roundness", 16 }, { "showAvatars", true },
                        { "showPlatform", true }, { "showViewer", true }
                    }
                },
                { "instant", Lane(3, 8) },
                { "timed", Lane(97, 8) },
                { "tiktok", new Dictionary<string, object>
                    { { "enabled", true }, { "x", 3 }, { "y", 55 }, { "giftStyle", "compact" }, { "showGiftImage", true } }
                },
                { "giftBoard", new Dictionary<string, object>
                    { { "enabled", true }, { "x", 50 }, { "y", 75 }, { "rows", 2 }, { "columns", 4 },
                      { "pageSeconds", 20 }, { "width", 840 } }
                },
                { "durationSeconds", 6 }, { "maxVisible", 4 },
                { "goals", new object[] { Goal("likes", 100, 3, 90), Goal("gifts", 20, 50, 90), Goal("follows", 10, 97, 90) } }
            };
            // Only the exact string "tiktok" gets the portrait layout; any other profile keeps the
            // base values but turns off the tiktok and gift board groups.
            if (profile == "tiktok")
            {
                Group(design, "style")["width"] = 540;
                Group(design, "style")["scale"] = 150;
                design["instant"] = Lane(50, 8);
                design["timed"] = Lane(50, 28);
                Group(design, "tiktok")["x"] = 50;
                Group(design, "tiktok")["y"] = 50;
                var board = Group(design, "giftBoard");
                board["rows"] = 1; board["columns"] = 2; board["width"] = 980; board["y"] = 95;
                // Rows returns the same dictionary objects held in the goals array, so these edits
                // change the design itself.
                foreach (var goal in Rows(Value(design, "goals"))) goal["y"] = 65;
            }
            else
            {
                Group(design, "tiktok")["enabled"] = false;
                Group(design, "giftBoard")["enabled"] = false;
            }
            return design;
        }

        static Dictionary<string, object> Lane(int x, int y)
        {
            return new Dictionary<string, object> { { "enabled", true }, { "x", x }, { "y", y } };
        }
        /// <summary>
        /// Goals start disabled; any kind other than likes or gifts is labelled as a follow goal.
        /// </summary>
        internal static Dictionary<string, object> Goal(string kind, int target, int x, int y)
        {
            return new Dictionary<string, object>
            {
                { "enabled", false }, { "kind", kind }, { "target", target },
                { "label", kind == "likes" ? "Like goal" : kind == "gifts" ? "Gift goal" : "Follow goal" },
                { "x", x }, { "y", y }
            };
        }
        internal static object Value(Dictionary<string, object> data, string key)
        {
            // Returns null for a null dictionary, a missing key, or a key stored with a null
            // value.
            object value; return data != null && data.TryGetValue(key, out value) ? value : null;
        }
        internal static Dictionary<string, object> Group(Dictionary<string, object> data, string key)
        {
            return Value(data, key) as Dictionary<string, object>;
        }
        internal static string Text(Dictionary<string, object> data, string key, string fallback = "")
        {
            var value = Value(data, key);
            // The fallback is used only for a missing or null value; any other value is converted
            // with the invariant culture, so 90 gives "90" and true gives "True".
            return value == null ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        internal static double Number(Dictionary<string, object> data, string key, double fallback = 0)
        {
            double value;
            // Reads through Text, so a stored number or numeric string both work; unparseable
            // text, NaN and infinity give the fallback.
            return double.TryParse(Text(data, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value) ? value : fallback;
        }
        /// <summary>
        /// Only a boxed boolean true counts; the string "true" or the number 1 give false.
        /// </summary>
        internal static bool Flag(Dictionary<string, object> data, string key) { return Equals(Value(data, key), true); }
        internal static Dictionary<string, object> Clone(Dictionary<string, object> data)
        {
            var serializer = new JavaScriptSerializer();
            // Serializing and reading back yields a new set of nested objects, so edits to the
            // copy do not reach the source.
            return serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(data));
        }
        internal static List<Dictionary<string, object>> Rows(object value)
        {
            // Any enumerable is accepted, and entries that are not string-keyed dictionaries are
            // dropped; a non-enumerable or null value gives an empty list.
            var rows = value as System.Collections.IEnumerable == null
                ? null
                : ((System.Collections.IEnumerable)value).Cast<object>().OfType<Dictionary<string, object>>().ToList();
            return rows ?? new List<Dictionary<string, object>>();
        }
        internal static Color ColorOf(Dictionary<string, object> data, string key, Color fallback)
        {
            try
            {
                var text = Text(data, key);
                // Only the exact #RRGGBB form is accepted, so "#fff" or a colour name returns the
                // fallback.
                return Regex.IsMatch(text, "\\A#[0-9a-fA-F]{6}\\z") ? ColorTranslator.FromHtml(text) : fallback;
            }
            catch { return fallback; }
        }
        internal static void EnsureGoals(Dictionary<string, object> design)
        {
            var rows = Rows(Value(design, "goals"));
            foreach (var kind in new[] { "likes", "gifts", "follows" })
            {
                // Missing kinds are appended with default positions; existing entries, including
                // duplicates of a kind, are kept as they are.
                if (!rows.Any(g => Text(g, "kind") == kind))
                    rows.Add(Goal(kind, kind == "likes" ? 100 : 20, kind == "likes" ? 3 : kind == "gifts" ? 50 : 97, 90));
            }
            // Written back as an array, which also drops any entries that Rows filtered out.
            design["goals"] = rows.ToArray();
        }
    }

    /// <summary>Rounded card panel that hosts one overlay settings section.</summary>
    internal sealed class OverlayCard : Panel
    {
        internal OverlayCard()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = RalmevelUi.Card;
            Theme.Lock(this);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Filling with the parent's colour first makes the corners outside the rounded shape
            // match what surrounds the card.
            using (var field = new SolidBrush(Parent != null ? Parent.BackColor : RalmevelUi.Ink))
                g.FillRectangle(field, ClientRectangle);
            // The half pixel offset and the 1.5 pixel shrink keep the rounded outline inside the
            // client area.
            var r = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
            var state = g.Save();
            RalmevelUi.Smooth(g);
            RalmevelUi.Fill(g, r, 16, RalmevelUi.Card);
            RalmevelUi.Stroke(g, r, 16, RalmevelUi.Edge);
            g.Restore(state);
        }
    }
}
