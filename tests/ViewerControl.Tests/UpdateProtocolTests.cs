/*
 * Tests the update protocol: version parsing, which relative paths count as release files, how a
 * signed envelope is checked, which manifest rules refuse a release, and how the installer
 * validates a half-applied update folder before rolling it back. The helpers build a manifest that
 * passes every check. They serialize it to JSON, sign the UTF-8 bytes with RSA over SHA-256, and
 * put the payload and signature as base64 members of an outer JSON envelope. Each negative case
 * changes one thing and asserts the exact InvalidDataException message. The extern alias takes
 * UpdateInstaller from the assembly referenced as updater.
 */
extern alias updater;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ViewerControl.Updates;
using Xunit;
using UpdateInstaller = updater::ViewerControl.Updates.UpdateInstaller;

namespace ViewerControl.Tests
{
    public class UpdateProtocolTests
    {
        // Keys are made once: a 3072-bit key stands in for the release key, and a 1024-bit one is
        // "another key" (quick to make, and also too small to be trusted).
        static readonly Lazy<RSACryptoServiceProvider> Trusted = new Lazy<RSACryptoServiceProvider>(() => new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false });
        /// <summary>
        /// Lazy defers the slow key generation until a test first uses the key. PersistKeyInCsp
        /// false keeps the generated keys out of the machine's key container.
        /// </summary>
        static readonly Lazy<RSACryptoServiceProvider> Other = new Lazy<RSACryptoServiceProvider>(() => new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false });
        /// <summary>
        /// Every manifest built here lists these first, in this order, before any extra paths.
        /// Recovery's journal relies on that order: entry 0 is ViewerControl.exe, entry 6 is
        /// version.json, and entry 7 is the first extra file.
        /// </summary>
        static readonly string[] CoreFiles = { "ViewerControl.exe", "ViewerControl.exe.config", "ViewerControl.Core.dll", "ViewerControl.Contracts.dll", "ViewerLink.Updater.exe", "ViewerLink.Updater.exe.config", "version.json" };

        /// <summary>
        /// The false argument exports only the public parameters, which is the form Verify and
        /// ValidateRecovery take.
        /// </summary>
        static string TrustedKey { get { return Trusted.Value.ToXmlString(false); } }
        /// <summary>
        /// The same text feeds the manifest's size and hash and the backup files, so all three
        /// agree. Length counts characters, which equals bytes for these ASCII strings.
        /// </summary>
        static string Contents(string path) { return "signed " + path; }
        /// <summary>
        /// Uses the protocol's own Sha256 so the hash text has the same format as the one the code
        /// under test compares.
        /// </summary>
        static string Hash(string text) { return UpdateProtocol.Sha256(Encoding.UTF8.GetBytes(text)); }

        /// <summary>A manifest that meets every rule Verify checks.</summary>
        static Dictionary<string, object> Manifest(string version, params string[] paths)
        {
            // publishedAt is Unix seconds minus 60, one minute in the past. The packagePath embeds
            // the version, so a path for another version breaks a rule.
            return new Dictionary<string, object> {
                { "schema", 1 }, { "app", "Viewer Link" }, { "channel", "stable" }, { "platform", "windows-x64" }, { "version", version },
                { "publishedAt", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - 60 },
                { "packagePath", "/assets/desktop-releases/Viewer-Link-" + version + ".zip" }, { "packageSha256", Hash("package") }, { "packageSize", 4096 },
                { "files", CoreFiles.Concat(paths).Select(p => new Dictionary<string, object> { { "path", p }, { "size", Contents(p).Length }, { "sha256", Hash(Contents(p)) } }).ToList() }
            };
        }

        /// <summary>
        /// Serializes any dictionary, so tests can build envelopes with a missing or an extra
        /// member.
        /// </summary>
        static byte[] Envelope(Dictionary<string, object> members)
        {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(members));
        }

        static byte[] Sign(Dictionary<string, object> manifest, RSACryptoServiceProvider key)
        {
            // The signature covers these exact payload bytes, and the envelope carries the same
            // bytes base64-encoded.
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
            // MapNameToOID("SHA256") makes SignData hash with SHA-256; RSACryptoServiceProvider
            // signs with PKCS#1 v1.5 padding.
            return Envelope(new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) } });
        }

        static void Refused(string message, Action verify)
        {
            // Checking the message, not just the exception type, makes a case fail if a different
            // rule refused it.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(verify).Message);
        }

        static string TempFolder()
        {
            // A fresh GUID-named folder per call; callers delete it recursively in a finally
            // block.
            string path = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void ParseVersionAcceptsOnlyOneSpelling()
        {
            Assert.Equal(new Version(2, 17, 86), UpdateProtocol.ParseVersion("2.17.86"));
            // 99999 is accepted as a component; the 100000 case below is refused.
            Assert.Equal(new Version(0, 99999, 0), UpdateProtocol.ParseVersion("0.99999.0"));
            // Refused: null, leading zeros, two or four parts, a component over 99999, a negative
            // part, and any surrounding whitespace.
            foreach (string text in new[] { null, "2.017.86", "00.1.2", "2.17", "2.17.86.0", "2.17.100000", "2.17.-1", " 2.17.86", "2.17.86\n" })
                Assert.Throws<InvalidDataException>(() => UpdateProtocol.ParseVersion(text));
        }

        [Fact]
        public void ManagedPathAcceptsOnlyReleaseFiles()
        {
            // Top-level names match regardless of case, and file names inside the listed folders
            // may contain spaces.
            foreach (string path in new[] { "ViewerControl.exe", "VIEWERLINK.UPDATER.EXE.CONFIG", "connectors/ViewerControl.Dusklight.dll", "connectors/happywheels.inputbroker.exe", "effect-icons/fire ball.png", "tiktok-gift-images/rose.json", "licenses/mono.txt", "happy-wheels-sounds/boing.wav", "platform/runner.py" })
                Assert.True(UpdateProtocol.ManagedPath(path), path);
            // Refused: rooted, backslash or drive-relative paths, dot or empty segments, a
            // trailing dot, space or newline, device names even with extensions, non-ASCII, an
            // overlong name, unknown files, nested folders and extensions a folder does not allow.
            foreach (string path in new[] { null, "", "/ViewerControl.exe", "connectors\\viewercontrol.a.dll", "C:ViewerControl.exe", "effect-icons/../ViewerControl.exe", "effect-icons/./a.png", "effect-icons//a.png",
                "effect-icons/a.png.", "effect-icons/a.png ", "effect-icons/a.png\n", "effect-icons/nul.png", "effect-icons/COM1.x.png", "effect-icons/\u00e9.png", "effect-icons/" + new string('a', 170) + ".png",
                "other.exe", "connectors/sub/viewercontrol.a.dll", "connectors/viewercontrol.a.exe", "effect-icons/a.exe", "licenses/a.md", "platform/other.py" })
                Assert.False(UpdateProtocol.ManagedPath(path), path);
        }

        [Fact]
        public void VerifyAcceptsOnlyEnvelopesSignedByTheTrustedKey()
        {
            byte[] signed = Sign(Manifest("2.17.87", "effect-icons/star.png"), Trusted.Value);
            DesktopRelease release = UpdateProtocol.Verify(signed, TrustedKey, DateTime.UtcNow);
            Assert.Equal("2.17.87", release.Version);
            Assert.Equal("/assets/desktop-releases/Viewer-Link-2.17.87.zip", release.PackagePath);
            // File order in the release matches the manifest order.
            Assert.Equal(CoreFiles.Concat(new[] { "effect-icons/star.png" }), release.Files.Select(f => f.Path));
            Assert.Equal(Hash(Contents("version.json")), release.Files.Single(f => f.Path == "version.json").Sha256);

            // The envelope is split back into its members so the cases below reuse the real
            // payload and signature.
            var members = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(signed));
            string payload = (string)members["payload"], signature = (string)members["signature"];
            // Unsigned: no signature, or a third member beside the two.
            Refused("Update signature is missing.", () => UpdateProtocol.Verify(Envelope(new Dictionary<string, object> { { "payload", payload } }), TrustedKey, DateTime.UtcNow));
            Refused("Update signature is missing.", () => UpdateProtocol.Verify(Envelope(new Dictionary<string, object> { { "payload", payload }, { "signature", signature }, { "note", "" } }), TrustedKey, DateTime.UtcNow));
            // A signature that is present but not valid base64 is reported as invalid, not
            // missing.
            Refused("Update signature is invalid.", () => UpdateProtocol.Verify(Envelope(new Dictionary<string, object> { { "payload", payload }, { "signature", "not base64!" } }), TrustedKey, DateTime.UtcNow));
            // Altered: the payload still parses and meets every rule, but is not what was signed.
            string altered = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("2.17.87", "2.17.88")));
            Refused("This update was not signed by Viewer Link.", () => UpdateProtocol.Verify(Envelope(new Dictionary<string, object> { { "payload", altered }, { "signature", signature } }), TrustedKey, DateTime.UtcNow));
            // Signed by another key; and that key, though its own signature verifies, is too small.
            byte[] foreign = Sign(Manifest("2.17.87"), Other.Value);
            Refused("This update was not signed by Viewer Link.", () => UpdateProtocol.Verify(foreign, TrustedKey, DateTime.UtcNow));
            Refused("This update was not signed by Viewer Link.", () => UpdateProtocol.Verify(foreign, Other.Value.ToXmlString(false), DateTime.UtcNow));
        }

        [Fact]
        public void VerifyRefusesASignedManifestThatBreaksARule()
        {
            // Each key is the expected message and each value mutates one fresh manifest.
            // Examples: "2.17.087" has a leading zero, 4096.5 is not a whole size, and Take(2)
            // leaves too few files. Renaming entry 0 to "viewercontrol.exe.config" duplicates
            // entry 1 apart from case.
            var cases = new Dictionary<string, Action<Dictionary<string, object>>> {
                { "This update is for a different app or platform.", m => m["platform"] = "windows-arm64" },
                { "Invalid release version.", m => m["version"] = "2.17.087" },
                { "The release date is invalid or your clock is incorrect.", m => m["publishedAt"] = (long)m["publishedAt"] + 3600 },
                { "Invalid update size or timestamp.", m => m["packageSize"] = 4096.5 },
                { "Invalid desktop package.", m => m["packagePath"] = "/assets/desktop-releases/Viewer-Link-2.17.86.zip" },
                { "Invalid update file list.", m => m["files"] = ((List<Dictionary<string, object>>)m["files"]).Take(2).ToList() },
                { "The update contains an unsafe or duplicate file.", m => ((List<Dictionary<string, object>>)m["files"])[0]["path"] = "viewercontrol.exe.config" },
                { "The desktop update is incomplete.", m => ((List<Dictionary<string, object>>)m["files"]).RemoveAll(f => (string)f["path"] == "version.json") },
                // Five files of 256 MiB each pass one by one but sum past the 1 GiB cap.
                { "Expanded update is too large.", m => ((List<Dictionary<string, object>>)m["files"]).ForEach(f => f["size"] = UpdateProtocol.MaximumPackage) },
            };
            // A new manifest per case keeps mutations from piling up. Re-signing with the Trusted
            // key leaves the broken rule as the only fault.
            foreach (var item in cases)
            {
                Dictionary<string, object> manifest = Manifest("2.17.87");
                item.Value(manifest);
                byte[] envelope = Sign(manifest, Trusted.Value);
                Refused(item.Key, () => UpdateProtocol.Verify(envelope, TrustedKey, DateTime.UtcNow));
            }
        }

        /// <summary>
        /// Lays out root/updates/apply-&lt;id&gt; as Apply leaves it: the signed previous and target
        /// releases, the backups and a journal of new files plus retired executables. The journal
        /// and backups can be edited before they are written.
        /// </summary>
        static string Recovery(string root, string previousVersion, string targetVersion, RSACryptoServiceProvider previousKey = null, Action<List<Dictionary<string, object>>> edit = null)
        {
            string work = Path.Combine(root, "updates", "apply-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The previous release has an old connector, and the target swaps it for a new
            // connector plus an icon.
            Dictionary<string, object> previous = Manifest(previousVersion, "connectors/viewercontrol.old.dll");
            File.WriteAllBytes(Path.Combine(work, "previous-release.json"), Sign(previous, previousKey ?? Trusted.Value));
            File.WriteAllBytes(Path.Combine(work, "release.json"), Sign(Manifest(targetVersion, "connectors/viewercontrol.next.dll", "effect-icons/star.png"), Trusted.Value));
            var existing = new HashSet<string>(((List<Dictionary<string, object>>)previous["files"]).Select(f => (string)f["path"]));
            // Journal order is the core files, then the new connector (7), the icon (8) and the
            // old connector (9). Only paths in the previous release get existed true and a hash;
            // new files get null.
            var journal = CoreFiles.Concat(new[] { "connectors/viewercontrol.next.dll", "effect-icons/star.png", "connectors/viewercontrol.old.dll" })
                .Select(p => new Dictionary<string, object> { { "path", p }, { "existed", existing.Contains(p) }, { "sha256", existing.Contains(p) ? Hash(Contents(p)) : null } }).ToList();
            // Each previous file is backed up with its signed contents, so the backup hashes match
            // the journal.
            foreach (string path in existing)
            {
                string copy = Path.Combine(work, "backup", path);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.WriteAllText(copy, Contents(path));
            }
            // The edit runs after the backups are written, so only the journal differs from a
            // valid recovery.
            if (edit != null) edit(journal);
            // The anonymous object serializes to {"files":[...]}.
            File.WriteAllText(Path.Combine(work, "journal.json"), new JavaScriptSerializer().Serialize(new { files = journal }));
            return work;
        }

        [Fact]
        public void ValidateRecoveryRefusesReleasesItCannotTrust()
        {
            string root = TempFolder();
            try
            {
                // Equal versions are allowed; an older target or another signer is not.
                UpdateInstaller.ValidateRecovery(root, Recovery(root, "2.17.86", "2.17.86"), TrustedKey);
                // 2.9.100 compares numerically as older than 2.17.86, though it would sort after
                // it as text.
                Refused("Invalid recovery release order.", () => UpdateInstaller.ValidateRecovery(root, Recovery(root, "2.17.86", "2.9.100"), TrustedKey));
                // Only the previous release is signed with the Other key; the target is still
                // signed with Trusted.
                Refused("This update was not signed by Viewer Link.", () => UpdateInstaller.ValidateRecovery(root, Recovery(root, "2.17.86", "2.17.87", Other.Value), TrustedKey));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ValidateRecoveryRefusesABadJournal()
        {
            string root = TempFolder();
            try
            {
                // The unedited layout passes, so each case below fails only because of its edit.
                UpdateInstaller.ValidateRecovery(root, Recovery(root, "2.17.86", "2.17.87"), TrustedKey);
                var cases = new List<KeyValuePair<string, Action<List<Dictionary<string, object>>>>> {
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Invalid rollback file count.", j => j.RemoveAt(j.Count - 1)),
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Unsafe rollback path.", j => j[1]["path"] = "../ViewerControl.exe.config"),
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Unsafe rollback path.", j => j[1]["path"] = "licenses/other.txt"),
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Unsafe rollback path.", j => j[1]["path"] = "viewercontrol.EXE"),
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Unsafe rollback path.", j => j[1]["existed"] = "true"),
                    // A new connector claimed as existing; a signed executable claimed as new.
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Rollback executable history does not match the signed release.", j => { j[7]["existed"] = true; j[7]["sha256"] = Hash(Contents((string)j[7]["path"])); }),
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Rollback executable history does not match the signed release.", j => { j[0]["existed"] = false; j[0]["sha256"] = null; }),
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Rollback executable hash is not signed by Viewer Link.", j => j[0]["sha256"] = Hash("other")),
                    // version.json is no executable, so its hash is checked against the backup only.
                    new KeyValuePair<string, Action<List<Dictionary<string, object>>>>("Original update backup is damaged.", j => j[6]["sha256"] = Hash("other")),
                };
                foreach (var item in cases)
                {
                    string work = Recovery(root, "2.17.86", "2.17.87", null, item.Value);
                    Refused(item.Key, () => UpdateInstaller.ValidateRecovery(root, work, TrustedKey));
                }
                string damaged = Recovery(root, "2.17.86", "2.17.87");
                // One appended character makes the backup's hash differ from the journal's.
                File.AppendAllText(Path.Combine(damaged, "backup", "ViewerControl.Core.dll"), "!");
                Refused("Original update backup is damaged.", () => UpdateInstaller.ValidateRecovery(root, damaged, TrustedKey));
                // files as an object instead of an array makes the journal unreadable.
                File.WriteAllText(Path.Combine(damaged, "journal.json"), "{\"files\":{}}");
                Refused("Invalid update rollback journal.", () => UpdateInstaller.ValidateRecovery(root, damaged, TrustedKey));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
