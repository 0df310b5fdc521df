/*
 * Checks a signed release manifest, a downloaded release archive and an installed release against
 * each other. Verify parses and authenticates the manifest into a DesktopRelease. VerifyAndExtract
 * checks that an archive matches it and unpacks the archive into an empty staging folder.
 * InstalledReleaseTrust keeps the verified envelope beside the installation, re-checks the files
 * on disk against it, and can hold the executables open while they are in use. Paths always go
 * through ManagedPath when the manifest is parsed and through SafePath before any disk access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Diagnostics;

namespace ViewerControl.Updates
{
    public static class UpdateProtocol
    {
        public const string Origin = "https://downloads.example";
        public const string FeedUrl = Origin + "/assets/desktop-release.json";
        /// <summary>
        /// 256 MiB (268,435,456 bytes). It caps both the whole archive and any single file in it.
        /// </summary>
        public const long MaximumPackage = 256L * 1024L * 1024L;
        /// <summary>
        /// 1 GiB. It caps the sum of all declared file sizes, which is added up in Verify.
        /// </summary>
        public const long MaximumExpanded = 1024L * 1024L * 1024L;
        /// <summary>
        /// 1 MiB. It limits the raw envelope bytes and is also the serializer's MaxJsonLength.
        /// </summary>
        public const int MaximumManifest = 1024 * 1024;

        public static JavaScriptSerializer Json()
        {
            // A new serializer is returned on each call. The recursion limit of 20 bounds nesting
            // depth in untrusted JSON.
            return new JavaScriptSerializer { MaxJsonLength = MaximumManifest, RecursionLimit = 20 };
        }

        static object Get(Dictionary<string, object> value, string key)
        {
            // A missing key throws InvalidDataException rather than KeyNotFoundException, so
            // callers see one exception type for malformed manifests.
            object result; if (!value.TryGetValue(key, out result)) throw new InvalidDataException("Incomplete update manifest.");
            return result;
        }

        static string Text(Dictionary<string, object> value, string key)
        {
            object result = Get(value, key); string text = result as string;
            if (text == null) throw new InvalidDataException("Invalid update manifest field.");
            return text;
        }

        static long Number(Dictionary<string, object> value, string key)
        {
            object result = Get(value, key);
            // Only int and long pass. A fractional number, a string or null is rejected, so sizes
            // and timestamps are whole numbers.
            if (!(result is int) && !(result is long)) throw new InvalidDataException("Invalid update size or timestamp.");
            return Convert.ToInt64(result, CultureInfo.InvariantCulture);
        }

        public static Version ParseVersion(string text)
        {
            if (text == null || !Regex.IsMatch(text, @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z"))
                throw new InvalidDataException("Invalid release version.");
            return new Version(text);
        }

        public static string Sha256(byte[] bytes)
        {
            // The output format is lowercase hex with no separators, 64 characters. It is compared
            // as a string against manifest hashes, which Hash requires to be in this same form.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static string HashFile(string path)
        {
            // Streams the file instead of loading it, so packages up to MaximumPackage don't need
            // a matching buffer.
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static bool Hash(string value)
        {
            return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
        }

        /// <summary>
        /// An allowlist check on manifest paths. Paths use forward slashes only, are relative and
        /// are at most 180 characters. Each segment must be non-empty, not "." or "..", not end in
        /// a dot or space, and not be a reserved Windows device name such as "nul" or "com1.txt".
        /// Only then is the lowercased path matched against the fixed names and folder patterns
        /// below.
        /// </summary>
        public static bool ManagedPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 180 || path.Contains("\\") || path.StartsWith("/") || path.Contains(":") || path.Split('/').Any(p => p == "" || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" "))) return false;
            if (!Regex.IsMatch(path, @"^[A-Za-z0-9_./ -]+\z")) return false;
            if (path.Split('/').Any(p => Regex.IsMatch(p, @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\.|$)", RegexOptions.IgnoreCase))) return false;
            string lower = path.ToLowerInvariant();
            if (new[] { "viewercontrol.exe", "viewercontrol.exe.config", "viewercontrol.contracts.dll", "viewercontrol.core.dll", "viewerlink.peak.runtime.dll", "viewerlink.updater.exe", "viewerlink.updater.exe.config", "bo3bridgediagnostic.exe", "bo3bridgediagnostic.exe.config", "bo3-effects.json", "sm64-effects.json", "soh-effects.json", "version.json" }.Contains(lower)) return true;
            if (Regex.IsMatch(lower, @"^connectors/(viewercontrol\.[a-z0-9]+\.dll|viewerlink\.[a-z0-9]+\.dll|happywheels\.inputbroker\.exe)$")) return true;
            if (Regex.IsMatch(lower, @"^(effect-icons|tiktok-gift-images)/[a-z0-9_. -]+\.(png|json)$")) return true;
            if (Regex.IsMatch(lower, @"^licenses/[a-z0-9_. -]+\.txt$")) return true;
            if (Regex.IsMatch(lower, @"^happy-wheels-sounds/[a-z0-9_. -]+\.wav$")) return true;
            // Any other path, even one that passes the character checks above, is refused.
            return lower == "platform/ledger.py" || lower == "platform/runner.py";
        }

        /// <summary>
        /// Authenticates the envelope before reading the payload's fields, then checks every field.
        /// The result keeps a copy of the envelope and the key, so Write can verify it again later.
        /// </summary>
        public static DesktopRelease Verify(byte[] envelope, string publicKeyXml, DateTime utcNow)
        {
            if (envelope == null || envelope.Length > MaximumManifest) throw new InvalidDataException("Update manifest is too large.");
            Dictionary<string, object> signed = Json().DeserializeObject(new UTF8Encoding(false, true).GetString(envelope)) as Dictionary<string, object>;
            // The envelope must be an object with exactly the two keys payload and signature. An
            // extra key is rejected.
            if (signed == null || signed.Count != 2) throw new InvalidDataException("Update signature is missing.");
            byte[] payload;
            byte[] signature;
            try { payload = Convert.FromBase64String(Text(signed, "payload")); signature = Convert.FromBase64String(Text(signed, "signature")); }
            catch (FormatException) { throw new InvalidDataException("Update signature is invalid."); }
            using (RSACryptoServiceProvider trusted = new RSACryptoServiceProvider())
            {
                trusted.PersistKeyInCsp = false; trusted.FromXmlString(publicKeyXml);
                // The key must be at least 3072 bits. The signature is checked as RSA over SHA-256
                // of the decoded payload bytes, which are the exact bytes that are then parsed.
                if (trusted.KeySize < 3072 || !trusted.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("This update was not signed by Viewer Link.");
            }
            Dictionary<string, object> manifest = Json().DeserializeObject(new UTF8Encoding(false, true).GetString(payload)) as Dictionary<string, object>;
            if (manifest == null || Number(manifest, "schema") != 1 || Text(manifest, "app") != "Viewer Link" || Text(manifest, "channel") != "stable" || Text(manifest, "platform") != "windows-x64") throw new InvalidDataException("This update is for a different app or platform.");
            string version = Text(manifest, "version"); ParseVersion(version);
            // Unix seconds. publishedAt may be up to 300 seconds ahead of now to allow for clock
            // skew. A release stamped 301 seconds ahead fails.
            long now = (long)(utcNow.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            long published = Number(manifest, "publishedAt");
            if (published < 0 || published > now + 300) throw new InvalidDataException("The release date is invalid or your clock is incorrect.");
            DesktopRelease result = new DesktopRelease
            {
                Version = version, PackagePath = Text(manifest, "packagePath"), PackageSha256 = Text(manifest, "packageSha256"),
                PackageSize = Number(manifest, "packageSize")
            };
            // The package path is tied to the version. Version "1.4.0" must name
            // /assets/desktop-releases/Viewer-Link-1.4.0.zip.
            if (result.PackagePath != "/assets/desktop-releases/Viewer-Link-" + version + ".zip" || !Hash(result.PackageSha256) || result.PackageSize < 1 || result.PackageSize > MaximumPackage) throw new InvalidDataException("Invalid desktop package.");
            object[] rows = Get(manifest, "files") as object[];
            // Between 3 and 5000 rows. The required-file check further down needs at least seven
            // distinct names anyway.
            if (rows == null || rows.Length < 3 || rows.Length > 5000) throw new InvalidDataException("Invalid update file list.");
            // Names are compared case-insensitively, so "Version.json" and "version.json" count as
            // duplicates, as they would on a Windows file system.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
            foreach (object item in rows)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null) throw new InvalidDataException("Invalid update file.");
                ReleaseFile file = new ReleaseFile { Path = Text(row, "path"), Size = Number(row, "size"), Sha256 = Text(row, "sha256") };
                if (!ManagedPath(file.Path) || !names.Add(file.Path) || file.Size < 0 || file.Size > MaximumPackage || !Hash(file.Sha256)) throw new InvalidDataException("The update contains an unsafe or duplicate file.");
                // The checked block throws OverflowException instead of wrapping. The running
                // total is compared after each file, so the list stops at the first row that
                // pushes it past 1 GiB.
                expanded = checked(expanded + file.Size); if (expanded > MaximumExpanded) throw new InvalidDataException("Expanded update is too large.");
                result.Files.Add(file);
            }
            // These names are looked up in the case-insensitive set, so a listed
            // "viewercontrol.exe" satisfies "ViewerControl.exe".
            if (new[] { "ViewerControl.exe", "ViewerControl.exe.config", "ViewerControl.Core.dll", "ViewerControl.Contracts.dll", "ViewerLink.Updater.exe", "ViewerLink.Updater.exe.config", "version.json" }.Any(name => !names.Contains(name))) throw new InvalidDataException("The desktop update is incomplete.");
            // The envelope is cloned so later changes to the caller's array can't alter what Write
            // stores.
            result.SignedEnvelope = (byte[])envelope.Clone(); result.VerificationKey = publicKeyXml; return result;
        }


        /// <summary>
        /// Resolves a manifest-relative path under root and returns the absolute path.
        /// </summary>
        public static string SafePath(string root, string relative)
        {
            // The trailing separator makes the prefix test exact. Root "C:\App" becomes "C:\App\",
            // so "C:\App2\x" doesn't match.
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path escapes its directory.");
            // Walks from the target up through every existing ancestor, including those above
            // root, and rejects any that is a reparse point. Paths that don't exist yet are
            // skipped.
            for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Update paths cannot contain links.");
                // Stops at the volume root, where GetDirectoryName returns null or the same
                // string.
                string parent = Path.GetDirectoryName(current); if (parent == current || string.IsNullOrEmpty(parent)) break;
            }
            return path;
        }

        /// <summary>
        /// Must receive a release returned by Verify. The order matters: the whole archive is
        /// checked first, then each entry, then the version stamps inside the extracted files.
        /// </summary>
        public static void VerifyAndExtract(DesktopRelease release, string archive, string output)
        {
            // Size is compared before hashing, so a file of the wrong length is rejected without
            // reading it.
            if (new FileInfo(archive).Length != release.PackageSize || HashFile(archive) != release.PackageSha256) throw new InvalidDataException("Downloaded update did not match its signed checksum.");
            // A non-empty staging folder is refused, so no leftover file can be mixed with the
            // extracted ones.
            if (Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any()) throw new InvalidDataException("Update staging directory is not empty.");
            Directory.CreateDirectory(output);
            // The names are unique case-insensitively because Verify rejects duplicates.
            // ToDictionary would throw if they were not.
            Dictionary<string, ReleaseFile> expected = release.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                // The counts must match, and each entry is then matched to a distinct listed path,
                // so the archive holds exactly the listed files.
                if (zip.Entries.Count != expected.Count) throw new InvalidDataException("Update archive has unexpected files.");
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // The upper 16 bits of a zip entry's external attributes carry a Unix mode
                    // when one was recorded. Only no type (0) or a regular file (0x8000) is
                    // accepted, so symlink entries fail.
                    int externalType = (entry.ExternalAttributes >> 16) & 0xF000;
                    ReleaseFile file;
                    // The lookup is case-insensitive, but FullName must also equal the listed path
                    // exactly, including case.
                    if (!expected.TryGetValue(entry.FullName, out file) || !seen.Add(entry.FullName) || entry.FullName != file.Path || entry.Length != file.Size || (externalType != 0 && externalType != 0x8000) || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Update archive contains an invalid file or link.");
                    string destination = SafePath(output, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // CreateNew throws if the destination already exists. This also catches two
                    // entries that resolve to the same file.
                    using (Stream source = entry.Open()) using (FileStream target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536]; long total = 0; int count;
                        // Copying stops as soon as the bytes read exceed the declared size,
                        // regardless of what the entry header claims. Extraction can't write more
                        // than the manifest allowed.
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0) { total += count; if (total > file.Size) throw new InvalidDataException("Expanded update file is too large."); target.Write(buffer, 0, count); }
                        if (total != file.Size) throw new InvalidDataException("Incomplete update file.");
                    }
                    // The file is hashed again from disk after writing, so a file ends up in
                    // staging only if its bytes match the signed checksum.
                    if (HashFile(destination) != file.Sha256) throw new InvalidDataException("Update file checksum failed.");
                }
            }
            Dictionary<string, object> installed = Json().DeserializeObject(File.ReadAllText(SafePath(output, "version.json"))) as Dictionary<string, object>;
            if (installed == null || Text(installed, "version") != release.Version) throw new InvalidDataException("Update package version is inconsistent.");
            string executableVersion = FileVersionInfo.GetVersionInfo(SafePath(output, "ViewerControl.exe")).FileVersion;
            if (executableVersion != release.Version + ".0") throw new InvalidDataException("Update executable version is inconsistent.");
        }
    }

    /// <summary>
    /// Stores the signed envelope of the installed release next to the application and checks
    /// on-disk files against the hashes it lists.
    /// </summary>
    public static class InstalledReleaseTrust
    {
        public const string ManifestName = "installed-release.json";
        public const string PreviousName = "previous-release.json";

        public static string VersionManifestUrl(string version)
        {
            // Throws on a malformed version before it is concatenated into the URL.
            UpdateProtocol.ParseVersion(version);
            return UpdateProtocol.Origin + "/assets/desktop-releases/Viewer-Link-" + version + ".json";
        }

        public static byte[] ReadEnvelope(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A zero-length or over-1 MiB file is rejected before allocating, so the int cast
                // on the next line can't overflow.
                if (stream.Length < 1 || stream.Length > UpdateProtocol.MaximumManifest) throw new InvalidDataException("Invalid installed release manifest size.");
                byte[] result = new byte[(int)stream.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so it loops. An early zero return means
                // the file shrank and is treated as incomplete.
                while (offset < result.Length)
                {
                    int read = stream.Read(result, offset, result.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset != result.Length) throw new InvalidDataException("Incomplete installed release manifest.");
                return result;
            }
        }

        public static DesktopRelease Read(string root, string publicKey)
        {
            // Verify runs on every read with the current time, so the stored envelope is
            // re-authenticated rather than cached.
            return UpdateProtocol.Verify(ReadEnvelope(UpdateProtocol.SafePath(root, ManifestName)), publicKey, DateTime.UtcNow);
        }

        public static bool ExecutablePath(string path)
        {
            // .dll, .exe and .exe.config match in any case. The two platform scripts must match
            // exactly.
            return path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase) || path == "platform/runner.py" || path == "platform/ledger.py";
        }

        public static void VerifyFile(string root, DesktopRelease release, string relative)
        {
            // SingleOrDefault would throw if two entries matched. Verify's case-insensitive
            // duplicate check prevents that for any release it produced.
            ReleaseFile expected = release.Files.SingleOrDefault(item => string.Equals(item.Path, relative, StringComparison.OrdinalIgnoreCase));
            if (expected == null) throw new InvalidDataException("This executable file is not in the signed release: " + relative);
            string path = UpdateProtocol.SafePath(root, expected.Path);
            // The size is checked before hashing. The disk path comes from the manifest's
            // spelling, not the caller's.
            if (!File.Exists(path) || new FileInfo(path).Length != expected.Size || UpdateProtocol.HashFile(path) != expected.Sha256)
                throw new InvalidDataException("Installed release verification failed: " + expected.Path);
        }

        /// <summary>
        /// Fails if the installed files differ from the signed list. Every listed executable and
        /// version.json must match its hash. Every top-level DLL on disk and every executable or
        /// .config file in connectors must also be listed, so an unlisted extra file fails too.
        /// </summary>
        public static void VerifyInstalled(string root, DesktopRelease release, string version)
        {
            if (release.Version != version) throw new InvalidDataException("The installed release manifest does not match this Viewer Link version.");
            foreach (ReleaseFile file in release.Files.Where(item => ExecutablePath(item.Path) || item.Path == "version.json")) VerifyFile(root, release, file.Path);
            // Only the top level is scanned. The connectors folder is checked separately below,
            // and other subfolders are not scanned.
            foreach (string unexpected in Directory.GetFiles(root, "*.dll", SearchOption.TopDirectoryOnly)) VerifyFile(root, release, Path.GetFileName(unexpected));
            string connectors = UpdateProtocol.SafePath(root, "connectors");
            if (Directory.Exists(connectors))
            {
                // Connector files are enumerated without recursion, so any subfolder is refused
                // outright.
                if (Directory.GetDirectories(connectors).Length != 0) throw new InvalidDataException("Unexpected directory in the signed connector folder.");
                foreach (string path in Directory.GetFiles(connectors))
                {
                    string relative = "connectors/" + Path.GetFileName(path);
                    if (ExecutablePath(relative) || relative.EndsWith(".config", StringComparison.OrdinalIgnoreCase)) VerifyFile(root, release, relative);
                }
            }
        }

        public static void Write(string root, DesktopRelease release)
        {
            // Only a release produced by Verify carries these two fields, so a hand-built
            // DesktopRelease can't be persisted.
            if (release.SignedEnvelope == null || release.VerificationKey == null) throw new InvalidDataException("An authenticated release envelope is required.");
            DesktopRelease again = UpdateProtocol.Verify(release.SignedEnvelope, release.VerificationKey, DateTime.UtcNow);
            if (again.Version != release.Version) throw new InvalidDataException("The release changed after verification.");
            string destination = UpdateProtocol.SafePath(root, ManifestName);
            string temporary = UpdateProtocol.SafePath(root, ManifestName + ".new");
            // The envelope is written to a sibling ".new" file and flushed through to disk before
            // it takes the place of the real manifest. An interrupted write then leaves the
            // previous manifest intact.
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(release.SignedEnvelope, 0, release.SignedEnvelope.Length);
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so a first install uses Move instead. A
            // null backup name keeps no copy.
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        }

        /// <summary>
        /// On first run, the installed files are checked against the downloaded manifest before it
        /// is written. Then every run checks them against the stored one, so the first run checks
        /// twice.
        /// </summary>
        public static DesktopRelease Bootstrap(string root, string version, string publicKey, Func<string, long, byte[]> download)
        {
            string installed = UpdateProtocol.SafePath(root, ManifestName);
            DesktopRelease release;
            if (File.Exists(installed)) release = Read(root, publicKey);
            else
            {
                release = DownloadVersion(version, publicKey, download);
                VerifyInstalled(root, release, version);
                Write(root, release);
            }
            VerifyInstalled(root, release, version);
            return release;
        }

        public static DesktopRelease DownloadVersion(string version, string publicKey, Func<string, long, byte[]> download)
        {
            DesktopRelease release;
            // Tries the version-specific manifest first. Only a WebException from the download
            // falls back to the current feed.
            try { release = UpdateProtocol.Verify(download(VersionManifestUrl(version), UpdateProtocol.MaximumManifest), publicKey, DateTime.UtcNow); }
            catch (WebException) { release = UpdateProtocol.Verify(download(UpdateProtocol.FeedUrl, UpdateProtocol.MaximumManifest), publicKey, DateTime.UtcNow); }
            // The feed describes whatever is current. It is accepted only if that happens to be
            // the installed version.
            if (release.Version != version) throw new InvalidDataException("The signed manifest for this installed version is unavailable. Reinstall the verified release.");
            return release;
        }

        public static void VerifyPreparedHelper(string work, DesktopRelease original)
        {
            // Both updater files in the prepared work folder must match the release they were
            // copied from, not a newer one.
            VerifyFile(work, original, "ViewerLink.Updater.exe");
            VerifyFile(work, original, "ViewerLink.Updater.exe.config");
        }

        /// <summary>
        /// Owns the open streams. Disposing closes each one and empties the list, so a second
        /// Dispose does nothing.
        /// </summary>
        sealed class ExecutableLease : IDisposable
        {
            internal readonly List<FileStream> Files = new List<FileStream>();
            public void Dispose()
            {
                foreach (FileStream file in Files) file.Dispose();
                Files.Clear();
            }
        }

        /// <summary>
        /// Opens every listed executable with FileShare.Read and checks it. While the returned
        /// lease is alive, other handles can read these files but can't open them for writing.
        /// </summary>
        public static IDisposable HoldExecutableFiles(string root, DesktopRelease release)
        {
            ExecutableLease lease = new ExecutableLease();
            try
            {
                foreach (ReleaseFile file in release.Files.Where(f => ExecutablePath(f.Path)))
                {
                    FileStream stream = new FileStream(UpdateProtocol.SafePath(root, file.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The stream is added to the lease before hashing, so the catch below also
                    // closes it if the check fails.
                    lease.Files.Add(stream);
                    using (SHA256 sha = SHA256.Create())
                    {
                        // The hash is computed through the same held stream. The bytes checked are
                        // the ones the handle keeps from being written while the lease is open.
                        if (stream.Length != file.Size || BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != file.Sha256)
                            throw new InvalidDataException("An executable changed before startup: " + file.Path);
                    }
                }
                // The caller must dispose the lease to release the files. Any exception closes
                // every stream opened so far and is rethrown.
                return lease;
            }
            catch { lease.Dispose(); throw; }
        }
    }
}
