/*
 * Exercises ProfileSettingsSync and SettingsBackupDocument against an in-memory profile endpoint
 * built by ProfileService. A sync over a temporary folder saves effect and Sparks settings and
 * waits until nothing is pending. CaptureBackup's files, plus a desktop preferences entry, are
 * then written as a schema 1 document and read back by ReadFile. Restore must bring back the
 * backup's values, write the preferences file, return a file holding the replaced settings, and
 * refuse another streamer id. The other tests pin the exact messages ReadFile throws and the
 * checks ValidatePlan makes against the plan's flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using ViewerControl.Contracts;
using ViewerControl.Desktop;
using Xunit;

namespace ViewerControl.Tests
{
    public class SettingsBackupTests : IDisposable
    {
        /// <summary>
        /// Id is the streamer id that both the sync and the endpoint use. Game is the first half of
        /// every effect key, as in Game + "/tp_rupee_rain".
        /// </summary>
        const string Id = "0123456789abcdef0123456789abcdef", Game = "twilight_princess_dusklight";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, created in
        /// the constructor and deleted with its contents in Dispose.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "vc-backup-" + Guid.NewGuid().ToString("N"));
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public SettingsBackupTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The account's profile-settings endpoint: read, and save with revisions and conflicts.
        /// </summary>
        static Func<string, Dictionary<string, object>, Dictionary<string, object>> ProfileService()
        {
            // The closure holds the endpoint's state: a revision counter starting at 0, the last
            // saved effects, and Sparks seeded from a default SparksPreferences, so a read before
            // any save still returns Sparks values.
            int revision = 0;
            object effects = new Dictionary<string, object>(), sparks = Json.DeserializeObject(Json.Serialize(new SparksPreferences()));
            // One lock guards every call, so revision, effects and sparks are read and replaced
            // together when calls overlap.
            var gate = new object();
            return (command, body) => {
                lock (gate)
                {
                    // Round-tripping the body through JSON turns the sync's objects into the plain
                    // dictionaries and numbers the endpoint stores and compares.
                    var sent = (Dictionary<string, object>)Json.DeserializeObject(Json.Serialize(body));
                    if (command == "save")
                    {
                        // A save must carry the current revision. After two saves the revision is
                        // 2: a save sent with 1 gets a conflict and changes nothing, while one
                        // sent with 2 is stored and makes the revision 3.
                        if (!Equals(sent["revision"], revision)) return new Dictionary<string, object> { { "conflict", true } };
                        revision++; effects = sent["effects"]; sparks = sent["sparks"];
                    }
                    // exists stays false until the first accepted save, so a new account reads as
                    // having no stored profile.
                    return new Dictionary<string, object> { { "schema", 1 }, { "streamerId", Id }, { "revision", revision },
                        { "exists", revision > 0 }, { "effects", effects }, { "sparks", sparks } };
                }
            };
        }

        /// <summary>
        /// Waits up to 10000 ms for the sync to be ready with no unsent changes; it is called after
        /// each save so later reads and captures see what the endpoint holds.
        /// </summary>
        static void WaitSynced(ProfileSettingsSync sync) { Poll.Until(() => sync.Ready && !sync.HasPendingChanges, 10000); }

        static SparksPreferences Sparks(int amount, int interval)
        {
            // Starting and refill amounts share one value, so Sparks(100, 60) means 100 Sparks at
            // the start and per refill, every 60 minutes.
            return new SparksPreferences { StartingSparks = amount, RefillAmount = amount, IntervalMinutes = interval, RefillEnabled = true, Mode = "add" };
        }

        string Write(string json)
        {
            // Each call writes a new GUID-named file inside the test folder, so Dispose removes it
            // along with the folder.
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            return path;
        }

        [Fact]
        public void CapturedBackupIsReadBackAndRestored()
        {
            using (var sync = new ProfileSettingsSync(dir, Id, ProfileService(), false))
            {
                sync.Start();
                WaitSynced(sync);
                var effect = new EffectDefinition { EffectId = "tp_rupee_rain", CooldownMs = 1000,
                    ParameterSchema = new Dictionary<string, object> { { "type", "object" } } };
                sync.Settings.Save(Game, effect, new EffectPreferences { Price = 25, CooldownMs = 5000, Enabled = false, Parameters = new Dictionary<string, object>() });
                sync.Sparks.Save(Sparks(100, 60));
                WaitSynced(sync);
                // CaptureBackup returns the files by name. The desktop-preferences.json entry is
                // added by hand before the whole map is written as a schema 1 document.
                var files = sync.CaptureBackup(Id);
                files["desktop-preferences.json"] = new Dictionary<string, bool> { { "startMinimized", true } };
                var backup = SettingsBackupDocument.ReadFile(Write(Json.Serialize(new { schema = 1, files = files })));
                // Effect settings are keyed by the game id and effect id joined with a slash.
                Assert.Equal(25, backup.Effects[Game + "/tp_rupee_rain"].Price);
                Assert.False(backup.Effects[Game + "/tp_rupee_rain"].Enabled);
                Assert.Equal(new[] { 100, 60 }, new[] { backup.Sparks.StartingSparks, backup.Sparks.IntervalMinutes });
                Assert.True(backup.Desktop["startMinimized"]);

                // Restoring it over later edits brings the backup back and keeps the replaced
                // settings as a backup of their own, which reads back too.
                sync.Sparks.Save(Sparks(200, 30));
                WaitSynced(sync);
                // RestoreBackup returns the path of a file holding the settings it replaced; here
                // that file carries the 200 Sparks saved just before.
                string before = sync.RestoreBackup(backup, Id);
                Assert.Equal(100, sync.Sparks.Read().StartingSparks);
                Assert.True(SettingsBackupDocument.ReadPreferences(File.ReadAllText(Path.Combine(dir, "desktop-preferences.json")))["startMinimized"]);
                Assert.Equal(200, SettingsBackupDocument.ReadFile(before).Sparks.StartingSparks);
                // The id passed to RestoreBackup must be the sync's own; any other id throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => sync.RestoreBackup(backup, "fedcba9876543210fedcba9876543210"));
            }
        }

        [Fact]
        public void BadOrForeignFileIsRefusedWithItsMessage()
        {
            // Returns the thrown message so each case can be compared exactly or by substring.
            Func<string, string> refused = json =>
                Assert.Throws<InvalidDataException>(() => SettingsBackupDocument.ReadFile(Write(json))).Message;
            string sparks = "{\"StartingSparks\":50,\"RefillAmount\":50,\"IntervalMinutes\":30,\"RefillEnabled\":true,\"Mode\":\"add\"}";
            // Each of these is treated as no backup at all: text that is not JSON, a JSON array,
            // an object with Schema and GameId instead of schema and files, and schema 2.
            foreach (var foreign in new[] { "not json {", "[1,2]", "{\"Schema\":1,\"GameId\":\"" + Game + "\",\"Effects\":{}}",
                "{\"schema\":2,\"files\":{\"sparks-settings.json\":" + sparks + "}}" })
                Assert.Equal("This file is not a Viewer Link settings backup.", refused(foreign));
            // A file list holding only an entry the reader does not restore, or no entries, is
            // refused with a cannot restore message.
            Assert.Contains("cannot restore", refused("{\"schema\":1,\"files\":{\"web-viewer.json\":{}}}"));
            Assert.Contains("cannot restore", refused("{\"schema\":1,\"files\":{}}"));
            // Replace changes every 50 in the Sparks JSON to 500, so both the starting and the
            // refill amount fall outside the 50–300 range the message names.
            Assert.Contains("50–300 Sparks", refused("{\"schema\":1,\"files\":{\"sparks-settings.json\":" + sparks.Replace("50", "500") + "}}"));
            // A Sparks object that has only StartingSparks is refused as invalid.
            Assert.Equal("The Sparks settings in this backup are not valid.",
                refused("{\"schema\":1,\"files\":{\"sparks-settings.json\":{\"StartingSparks\":50}}}"));
            // An entry under another game's key gives the account message, while a string Price
            // under this game's key gives the backup message.
            Assert.Equal("Invalid account effect settings.", refused("{\"schema\":1,\"files\":{\"streamer-settings.json\":" +
                "{\"other_game/x\":{\"Price\":5,\"CooldownMs\":0,\"Enabled\":true,\"Parameters\":{}}}}}"));
            Assert.Equal("The effect settings in this backup are not valid.", refused("{\"schema\":1,\"files\":{\"streamer-settings.json\":" +
                "{\"" + Game + "/x\":{\"Price\":\"5\",\"CooldownMs\":0,\"Enabled\":true,\"Parameters\":{}}}}}"));
            // startMinimized must be a JSON boolean; the string yes is refused.
            Assert.Equal("The app preferences in this backup are not valid.",
                refused("{\"schema\":1,\"files\":{\"desktop-preferences.json\":{\"startMinimized\":\"yes\"}}}"));
        }

        [Fact]
        public void ValidatePlanRefusesWhatThePlanDoesNotAllow()
        {
            // The backup holds only Sparks of 100 every 60 minutes, while current is 50 every 120,
            // so both the amount and the interval would change.
            var backup = SettingsBackupDocument.ReadFile(Write(Json.Serialize(new { schema = 1,
                files = new Dictionary<string, object> { { "sparks-settings.json", Sparks(100, 60) } } })));
            // Builds the plan flags ValidatePlan reads: whether a custom amount and a custom
            // interval are allowed.
            Func<bool, bool, Dictionary<string, object>> plan = (amount, interval) =>
                new Dictionary<string, object> { { "sparksCustomAmount", amount }, { "sparksCustomInterval", interval } };
            var current = Sparks(50, 120);
            // A missing plan, or one whose flag is not a boolean, cannot be checked and throws a
            // could not be verified message.
            Assert.Contains("could not be verified", Assert.Throws<InvalidOperationException>(() => backup.ValidatePlan(current, null)).Message);
            Assert.Contains("could not be verified", Assert.Throws<InvalidOperationException>(() =>
                backup.ValidatePlan(current, new Dictionary<string, object> { { "sparksCustomAmount", true }, { "sparksCustomInterval", "yes" } })).Message);
            // Without the amount flag, the change to 100 Sparks is refused; with it but without
            // the interval flag, the change to 60 minutes is refused; with both flags it passes.
            Assert.Contains("100 Sparks", Assert.Throws<InvalidOperationException>(() => backup.ValidatePlan(current, plan(false, false))).Message);
            Assert.Contains("60 minutes", Assert.Throws<InvalidOperationException>(() => backup.ValidatePlan(current, plan(true, false))).Message);
            backup.ValidatePlan(current, plan(true, true));
            // Values the backup leaves as they are need no plan.
            backup.ValidatePlan(Sparks(100, 60), null);
            // A backup with no Sparks settings leaves the amount and interval untouched, so a null
            // plan passes.
            SettingsBackupDocument.ReadFile(Write("{\"schema\":1,\"files\":{\"desktop-preferences.json\":{}}}")).ValidatePlan(current, null);
        }
    }
}
