using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;

namespace ViewerControl.Desktop {
	// Picks the icon for an effect from its name, id and category, using ordered
	// rules and exact-id mappings loaded from the effect-icons folder.
	internal static class EffectArt {
		sealed class Rule {
			public Regex Pattern;
			public string Key;
		}

		static readonly List<Rule> rules = new List<Rule>();
		// Exact ids map straight to an icon key, ahead of every rule.
		static readonly Dictionary<string, string> exact =
			new Dictionary<string, string>();
		static readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
		static readonly string folder = Path.Combine(
			AppDomain.CurrentDomain.BaseDirectory, "effect-icons");
		// Lookup decisions are immutable per name/id/category. Caching avoids rematching the
		// full rule set during every visible row's paint pass.
		static readonly Dictionary<string, string> keys = new Dictionary<string, string>();

		/// <summary>
		/// A missing folder or file is ignored and leaves the table empty. Malformed JSON is not
		/// caught and fails the type initializer.
		/// </summary>
		static EffectArt() {
			try {
				var map = new System.Web.Script.Serialization.JavaScriptSerializer()
					.Deserialize<Dictionary<string, string>>(
						File.ReadAllText(Path.Combine(folder, "exact-effects.json")));
				foreach (var pair in map)
					if (System.Text.RegularExpressions.Regex.IsMatch(pair.Value, @"\A[a-z0-9_-]+\z"))
						exact[pair.Key] = pair.Value;
			} catch (IOException) { }
			try {
				var root = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "rules.json")));
				// Rule order is kept as in the file, and Match returns the first rule that
				// matches.
				foreach (Dictionary<string, object> r in (System.Collections.IEnumerable)root["rules"])
					rules.Add(new Rule{Key=(string)r["key"],Pattern = new Regex(
						(string)r["pattern"],RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)});
			} catch (IOException) { return; }
		}

		internal static string Key(string name, string id = "", string category = "") {
			string exactKey;
			// Exact ids bypass the match cache. A null id skips this lookup.
			if (id != null && exact.TryGetValue(id, out exactKey)) return exactKey;
			// Results are cached per name/id/category; the cache is cleared once it
			// grows past 4096 entries.
			string cacheKey = (name ?? "") + "\x01" + (id ?? "") + "\x01" + (category ?? "");
			string cached;
			if (keys.TryGetValue(cacheKey, out cached)) return cached;
			cached = Match(name, id, category);
			// The whole cache is dropped at once rather than evicting single entries.
			if (keys.Count > 4096) keys.Clear();
			keys[cacheKey] = cached;
			return cached;
		}

		static string Match(string name, string id, string category) {
			// Name wins over id, and id over category.
			foreach (var candidate in new[] {
				name ?? "",
				(id ?? "").Replace('_', ' '),
				category ?? ""
			})
				foreach (var rule in rules)
					if (rule.Pattern.IsMatch(candidate)) return rule.Key;
			// When no rule matches any candidate, "gift" is returned.
			return "gift";
		}

		// Loads and caches the icon for a key; a missing or damaged file is cached as null.
		internal static Image Get(string name, string id = "", string category = "") {
			var key = Key(name, id, category);
			Image image;
			if (images.TryGetValue(key, out image)) return image;
			try {
				// Copy pixels before closing the file.
				using (var source = Image.FromFile(Path.Combine(folder, key + ".png")))
					image = new Bitmap(source);
			} catch (IOException) {
				image = null;
			} catch (OutOfMemoryException) {
				image = null;
			}
			images[key] = image;
			return image;
		}

		// Scaled copies are cached per source image and size.
		internal static Image Sized(Image icon, int size) {
			if (icon == null || size <= 0) return icon;
			// An icon already at the requested size is returned as is.
			if (icon.Width == size && icon.Height == size) return icon;
			Dictionary<int, Bitmap> forImage;
			// The caches are keyed by image reference and are never locked, so calls are expected
			// from one thread.
			if (!sized.TryGetValue(icon, out forImage)) {
				forImage = new Dictionary<int, Bitmap>();
				sized[icon] = forImage;
			}
			Bitmap cached;
			if (forImage.TryGetValue(size, out cached)) return cached;
			try {
				var scaled = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
				using (var graphics = Graphics.FromImage(scaled)) {
					graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
					graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
					graphics.CompositingQuality = CompositingQuality.HighQuality;
					graphics.DrawImage(icon, new Rectangle(0, 0, size, size));
				}
				forImage[size] = scaled;
				return scaled;
			} catch (Exception) {
				// On failure the unscaled icon is returned and nothing is cached, so the next call
				// tries again.
				return icon;
			}
		}

		static readonly System.Collections.Generic.Dictionary<System.Drawing.Image,
			System.Collections.Generic.Dictionary<int, System.Drawing.Bitmap>> sized =
			new System.Collections.Generic.Dictionary<System.Drawing.Image,
				System.Collections.Generic.Dictionary<int, System.Drawing.Bitmap>>();

		internal static Image Get(string name, string id, string category, int size) {
			return Sized(Get(name, id, category), size);
		}
	}
}
