/*
 * Writes a set of settings files as one recoverable transaction. Apply records the current bytes
 * of each target file in a journal inside the profile folder, saves the caller's backup text to a
 * timestamped file, writes each new value, then deletes the journal. If a write throws, or the
 * process stops before the journal is deleted, Recover reads the journal back and restores each
 * file to its recorded bytes, deleting files that did not exist before. Every write goes through
 * Atomic, and every path is first checked by EnsureSafe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
    internal static class SettingsBackupTransaction
    {
        /// <summary>
        /// Accepts only an identity of exactly 32 lowercase hex characters, so it cannot carry
        /// separators or dots. The profile folder is root\profiles\identity, with root made
        /// absolute first.
        /// </summary>
        private static string Profile(string root, string identity)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(identity ?? "", @"\A[a-f0-9]{32}\z"))
                throw new InvalidDataException("Invalid profile.");
            return Path.Combine(Path.GetFullPath(root), "profiles", identity);
        }

        private static string Journal(string root, string identity)
        {
            return Path.Combine(Profile(root, identity), "backup-restore.json");
        }

        /// <summary>
        /// Only names listed in SettingsBackupDocument.Names are accepted. desktop-preferences.json
        /// goes directly under root and is shared by all profiles; every other accepted name goes
        /// into the profile folder.
        /// </summary>
        private static string Target(string root, string identity, string name)
        {
            if (!SettingsBackupDocument.Names.Contains(name))
                throw new InvalidDataException("Unsupported restore path.");

            return Path.Combine(
                name == "desktop-preferences.json" ? Path.GetFullPath(root) : Profile(root, identity),
                name);
        }

        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null past
        /// the drive root, and throws if any existing component is a reparse point, such as a
        /// symbolic link or junction. Components that do not exist yet are skipped, so a file about
        /// to be created still passes.
        /// </summary>
        internal static void EnsureSafe(string path)
        {
            string fullPath = Path.GetFullPath(path);
            for (string cursor = fullPath;
                 !string.IsNullOrEmpty(cursor);
                 cursor = Path.GetDirectoryName(cursor))
            {
                if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                    (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(
                        "Linked settings paths cannot be used for backup or restore.");
                }
            }
        }

        internal static bool Pending(string root, string identity)
        {
            return File.Exists(Journal(root, identity));
        }

        /// <summary>
        /// Writes the content to a uniquely named temp file in the same directory, then swaps it
        /// over the target, or moves it into place when there is no target. The finally removes the
        /// temp file whenever the swap did not consume it.
        /// </summary>
        private static void Atomic(string path, byte[] content)
        {
            EnsureSafe(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = Path.Combine(
                Path.GetDirectoryName(path),
                ".restore-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(
                    temp,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(content, 0, content.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so a crash cannot
                    // leave a replaced file with unwritten content.
                    stream.Flush(true);
                }
                // The path is checked again just before the swap, because a link could have
                // appeared there while the temp file was being written.
                EnsureSafe(path);
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Does nothing when no journal exists. Otherwise the journal must hold exactly three keys:
        /// schema 1, this identity, and a files object. Any other shape throws and leaves the
        /// journal in place, so the next call fails the same way.
        /// </summary>
        internal static void Recover(string root, string identity)
        {
            string journal = Journal(root, identity);
            EnsureSafe(journal);
            if (!File.Exists(journal)) return;
            // 4194304 bytes is 4 MiB, which matches the serializer's MaxJsonLength below.
            if (new FileInfo(journal).Length > 4194304)
                throw new InvalidDataException("Settings recovery record is too large.");

            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = 4194304,
                RecursionLimit = 8
            };
            Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(journal));
            object value;
            if (values == null || values.Count != 3 ||
                !values.TryGetValue("schema", out value) || !Equals(value, 1) ||
                !values.TryGetValue("streamerId", out value) || !Equals(value, identity) ||
                !values.TryGetValue("files", out value) || !(value is Dictionary<string, object>))
            {
                throw new InvalidDataException("Invalid settings recovery record.");
            }

            // Every entry is validated and decoded in a first pass before any file is touched, so
            // a bad name or bad Base64 stops recovery without a partial restore.
            Dictionary<string, object> files = (Dictionary<string, object>)value;
            Dictionary<string, byte[]> decoded = new Dictionary<string, byte[]>();
            foreach (KeyValuePair<string, object> file in files)
            {
                string target = Target(root, identity, file.Key);
                EnsureSafe(target);
                if (file.Value != null && !(file.Value is string))
                    throw new InvalidDataException("Invalid settings recovery value.");
                // A null value means the file did not exist before Apply, so recovery deletes it.
                decoded[file.Key] = file.Value == null ? null : Convert.FromBase64String((string)file.Value);
            }

            foreach (var file in decoded)
            {
                string target = Target(root, identity, file.Key);
                if (file.Value != null)
                    Atomic(target, file.Value);
                else if (File.Exists(target))
                    File.Delete(target);
            }

            // The journal is deleted only after every file is restored. If a restore throws, the
            // journal stays and Recover can run again.
            File.Delete(journal);
        }

        /// <summary>
        /// Returns the path of the saved backup. Throws if a journal is still present, because
        /// starting a new transaction would overwrite the recorded bytes that journal holds.
        /// </summary>
        internal static string Apply(
            string root,
            string identity,
            Dictionary<string, string> changes,
            string backup)
        {
            string journal = Journal(root, identity);
            EnsureSafe(journal);
            if (File.Exists(journal))
                throw new InvalidOperationException(
                    "Close and reopen Viewer Link to finish settings recovery first.");

            Dictionary<string, object> files = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> change in changes)
            {
                string target = Target(root, identity, change.Key);
                EnsureSafe(target);
                // Each existing file is capped at 1 MiB. For example, a 1 MiB file becomes about
                // 1.33 MiB of Base64 in the journal, measured against the 4 MiB limit that Recover
                // enforces.
                if (File.Exists(target) && new FileInfo(target).Length > 1048576)
                    throw new InvalidDataException("Existing settings are too large to back up.");
                files[change.Key] = File.Exists(target) ? Convert.ToBase64String(File.ReadAllBytes(target)) : null;
            }

            // The UTC timestamp plus a random GUID keeps two backups made in the same second from
            // colliding.
            string backupPath = Path.Combine(
                Path.GetFullPath(root),
                "settings-backups",
                "before-restore-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") +
                    "-" + Guid.NewGuid().ToString("N") + ".json");
            Atomic(backupPath, System.Text.Encoding.UTF8.GetBytes(backup));

            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
            // The journal must be on disk before any target is written. Without it, a crash
            // partway through would leave a mix of old and new files with nothing to roll back
            // from.
            Atomic(journal, System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(new
            {
                schema = 1,
                streamerId = identity,
                files = files
            })));
            try
            {
                foreach (KeyValuePair<string, string> change in changes)
                    Atomic(Target(root, identity, change.Key),
                           System.Text.Encoding.UTF8.GetBytes(change.Value));
                // Deleting the journal is the commit point. Once it is gone, Pending reports false
                // and Recover leaves the new files alone.
                File.Delete(journal);
                return backupPath;
            }
            catch
            {
                // Recovery errors are swallowed so that the original write error is what gets
                // rethrown. If recovery failed, the journal remains and Pending stays true.
                try { Recover(root, identity); } catch { }
                throw;
            }
        }
    }

}
