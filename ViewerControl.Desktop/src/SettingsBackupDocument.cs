using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ViewerControl.Desktop
{
    /// <summary>
    /// A settings backup read back: {schema:1, files:{name: content}}, the shape of the exported
    /// backup and of the copy ProfileSettingsSync.RestoreBackup saves before a restore. A file the
    /// backup leaves out is null and stays unchanged on restore.
    /// </summary>
    internal sealed class SettingsBackupDocument
    {
        /// <summary>
        /// The only files a backup may hold, and so the only ones a restore writes.
        /// </summary>
        internal static readonly ReadOnlyCollection<string> Names =
            Array.AsReadOnly(new[] { "streamer-settings.json", "sparks-settings.json", "desktop-preferences.json" });

        public Dictionary<string, EffectPreferences> Effects { get; private set; }
        public SparksPreferences Sparks { get; private set; }
        public Dictionary<string, bool> Desktop { get; private set; }

        static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
        }

        internal static SettingsBackupDocument ReadFile(string path)
        {
            if (new FileInfo(path).Length > 1048576)
                throw new InvalidDataException("Choose a Viewer Link settings backup smaller than 1 MB.");
            Dictionary<string, object> root;
            try { root = Json().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>; }
            catch (ArgumentException) { root = null; }
            object value;
            // Exactly schema 1 and a files object; anything else is another program's file.
            if (root == null || root.Count != 2 || !root.TryGetValue("schema", out value) || !Equals(value, 1) ||
                !root.TryGetValue("files", out value) || !(value is Dictionary<string, object>))
                throw new InvalidDataException("This file is not a Viewer Link settings backup.");
            var files = (Dictionary<string, object>)value;
            if (files.Count == 0 || files.Keys.Any(name => !Names.Contains(name)))
                throw new InvalidDataException("This backup holds no Viewer Link settings or files Viewer Link cannot restore.");
            var backup = new SettingsBackupDocument();
            if (files.TryGetValue("streamer-settings.json", out value)) backup.Effects = ReadEffects(value);
            if (files.TryGetValue("sparks-settings.json", out value)) backup.Sparks = ReadSparks(value);
            if (files.TryGetValue("desktop-preferences.json", out value)) backup.Desktop = Preferences(value, "The app preferences in this backup are not valid.");
            return backup;
        }

        /// <summary>
        /// Reads this PC's desktop-preferences.json: an object of true/false preferences such as
        /// startMinimized.
        /// </summary>
        internal static Dictionary<string, bool> ReadPreferences(string json)
        {
            object value;
            try { value = Json().DeserializeObject(json); }
            catch (ArgumentException) { value = null; }
            return Preferences(value, "The app preferences saved on this PC are not valid. Turn \"Start Viewer Link minimized\" on or off to save them again.");
        }

        static Dictionary<string, bool> Preferences(object value, string invalid)
        {
            var map = value as Dictionary<string, object>;
            if (map == null || map.Values.Any(v => !(v is bool)))
                throw new InvalidDataException(invalid);
            return map.ToDictionary(p => p.Key, p => (bool)p.Value);
        }

        /// <summary>
        /// Each effect holds exactly Price, CooldownMs, Enabled and Parameters, as the account
        /// settings do; the values then pass StreamerSettings' own snapshot rules.
        /// </summary>
        static Dictionary<string, EffectPreferences> ReadEffects(object value)
        {
            var effects = value as Dictionary<string, object>;
            if (effects == null || effects.Values.Any(item => {
                    var effect = item as Dictionary<string, object>;
                    return effect == null || effect.Count != 4 || !Typed<int>(effect, "Price") || !Typed<int>(effect, "CooldownMs") ||
                        !Typed<bool>(effect, "Enabled") || !Typed<Dictionary<string, object>>(effect, "Parameters");
                }))
                throw new InvalidDataException("The effect settings in this backup are not valid.");
            return StreamerSettings.ValidateSnapshot(Json().ConvertToType<Dictionary<string, EffectPreferences>>(effects));
        }

        static SparksPreferences ReadSparks(object value)
        {
            var sparks = value as Dictionary<string, object>;
            if (sparks == null || sparks.Count != 5 || !Typed<int>(sparks, "StartingSparks") || !Typed<int>(sparks, "RefillAmount") ||
                !Typed<int>(sparks, "IntervalMinutes") || !Typed<bool>(sparks, "RefillEnabled") || !Typed<string>(sparks, "Mode"))
                throw new InvalidDataException("The Sparks settings in this backup are not valid.");
            var result = Json().ConvertToType<SparksPreferences>(sparks);
            try { SparksSettings.Validate(result); }
            catch (ArgumentException e) { throw new InvalidDataException(e.Message); }
            return result;
        }

        static bool Typed<T>(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) && value is T;
        }

        /// <summary>
        /// The Sparks amount and refill interval can change only where the plan lets the streamer
        /// choose them, as on the Sparks page; an unknown plan allows no change to either. Values
        /// equal to the current ones always pass.
        /// </summary>
        internal void ValidatePlan(SparksPreferences current, Dictionary<string, object> plan)
        {
            if (Sparks == null) return;
            bool amountChanges = current == null || Sparks.StartingSparks != current.StartingSparks;
            bool intervalChanges = current == null || Sparks.IntervalMinutes != current.IntervalMinutes;
            if (!amountChanges && !intervalChanges) return;
            object customAmount = null, customInterval = null;
            // The plan counts as known only when both Sparks flags are real booleans.
            if (plan == null || !plan.TryGetValue("sparksCustomAmount", out customAmount) || !(customAmount is bool) ||
                !plan.TryGetValue("sparksCustomInterval", out customInterval) || !(customInterval is bool))
                throw new InvalidOperationException("Your plan could not be verified, so this backup's Sparks amount and refill interval cannot be restored yet. Try again once your plan shows in Viewer Link. Your current settings have not changed.");
            if (amountChanges && !(bool)customAmount)
                throw new InvalidOperationException("This backup sets " + Sparks.StartingSparks + " Sparks per claim. Choosing the amount needs Pro or Ultimate. Your current settings have not changed.");
            if (intervalChanges && !(bool)customInterval)
                throw new InvalidOperationException("This backup sets a refill every " + Sparks.IntervalMinutes + " minutes. Choosing the interval needs Pro or Ultimate. Your current settings have not changed.");
        }
    }
}
