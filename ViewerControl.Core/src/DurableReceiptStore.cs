/*
 * Keeps one small JSON receipt file per request id on disk, so a request can be recognised as
 * already handled. The file's location is derived from a SHA-256 hash of the id. Every public read
 * and write takes a single lock and goes through a bounded in-memory cache. Full receipts are
 * written through a flushed temporary file that is then renamed into place, while TryRemember
 * claims an id by creating its file exclusively. Migrate imports a newline-delimited journal of
 * ids and deletes it once every line has been recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ViewerControl.Core
{
    public sealed class DurableReceiptStore
    {
        private readonly string folder;
        private readonly object gate = new object();
        /// <summary>
        /// Cache of parsed receipts keyed by id. Callers of TryRead receive these same dictionary
        /// instances.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> cache = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Insertion order of the cache keys, used for first-in, first-out eviction. It holds each
        /// key in cache exactly once.
        /// </summary>
        private readonly Queue<string> cached = new Queue<string>();

        public DurableReceiptStore(string directory)
        {
            folder = Path.GetFullPath(directory);
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Refuses when the volume holding path has less than 64 MiB free.
        /// </summary>
        public static void CheckSpace(string path)
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            if (drive.AvailableFreeSpace < 64L * 1024L * 1024L)
            {
                throw new IOException("Viewer Link needs more free disk space to safely save requests. No new effect was admitted.");
            }
        }

        /// <summary>
        /// Ids must be 1 to 96 characters of Unicode letters or digits, '_', '-', '.' or ':'.
        /// Anything else throws before a path is built.
        /// </summary>
        private static void Validate(string id)
        {
            if (String.IsNullOrEmpty(id) || id.Length > 96)
            {
                throw new InvalidDataException("Invalid request identity.");
            }

            foreach (char character in id)
            {
                if (!Char.IsLetterOrDigit(character) && character != '_' && character != '-' && character != '.' && character != ':')
                {
                    throw new InvalidDataException("Invalid request identity.");
                }
            }
        }

        private string PathFor(string id)
        {
            Validate(id);
            string name;
            using (SHA256 sha = SHA256.Create())
            {
                // 32 hash bytes give 44 Base64 characters with one '=' padding. Trimming leaves
                // 43, and the swaps make them valid in file names.
                name = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).TrimEnd('=').Replace('/', '_').Replace('+', '-');
            }

            // The first two characters pick a subfolder and the remaining 41 form the file name,
            // which spreads receipts across folders.
            return Path.Combine(folder, name.Substring(0, 2), name.Substring(2) + ".json");
        }

        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 131072, RecursionLimit = 32 };
        }

        private static Dictionary<string, object> ReadJson(string text)
        {
            try
            {
                return Json().Deserialize<Dictionary<string, object>>(text);
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException("Damaged saved request receipt; refusing replay.", error);
            }
            catch (InvalidOperationException error)
            {
                throw new InvalidDataException("Damaged saved request receipt; refusing replay.", error);
            }
        }

        /// <summary>
        /// Replacing an existing entry keeps its place in the eviction order. A new entry first
        /// evicts the oldest ones until fewer than 256 remain.
        /// </summary>
        private void Cache(string id, Dictionary<string, object> value)
        {
            if (cache.ContainsKey(id))
            {
                cache[id] = value;
                return;
            }

            while (cache.Count >= 256)
            {
                cache.Remove(cached.Dequeue());
            }

            cache[id] = value;
            cached.Enqueue(id);
        }

        public bool TryRead(string id, out Dictionary<string, object> value)
        {
            lock (gate)
            {
                // A cache hit skips the disk, so changes made to the file by something else are
                // not seen while the entry stays cached.
                if (cache.TryGetValue(id, out value))
                {
                    return true;
                }

                string path = PathFor(id);
                if (!File.Exists(path))
                {
                    return false;
                }

                // Receipts over 128 KiB are refused before being read.
                if (new FileInfo(path).Length > 131072)
                {
                    throw new InvalidDataException("Invalid saved request receipt; refusing replay.");
                }

                value = ReadJson(File.ReadAllText(path));
                object checkedId;
                // The stored requestId must equal the id asked for exactly, so a file found at
                // this id's path but holding another id is rejected.
                if (value == null || !value.TryGetValue("requestId", out checkedId) || !Object.Equals(checkedId, id))
                {
                    throw new InvalidDataException("Invalid saved request receipt; refusing replay.");
                }

                Cache(id, value);
                return true;
            }
        }

        public bool Contains(string id)
        {
            Dictionary<string, object> ignored;
            return TryRead(id, out ignored);
        }

        public void Save(string id, Dictionary<string, object> value)
        {
            lock (gate)
            {
                string path = PathFor(id);
                // Works on a copy so the caller's dictionary does not gain the requestId key.
                value = new Dictionary<string, object>(value);
                value["requestId"] = id;
                byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(value));
                if (bytes.Length > 131072)
                {
                    throw new InvalidDataException("Request receipt too large.");
                }

                // The free-space check applies only to new receipts; overwriting an existing one
                // is allowed on a full disk.
                if (!File.Exists(path))
                {
                    CheckSpace(folder);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temporary file sits beside the target, keeping the rename on one volume.
                string temporary = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                try
                {
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }

                    // Replace overwrites an existing receipt; Move is used for a new one. The
                    // cache is updated only after either succeeds.
                    if (File.Exists(path))
                    {
                        File.Replace(temporary, path, null);
                    }
                    else
                    {
                        File.Move(temporary, path);
                    }

                    Cache(id, value);
                }
                finally
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if this call created the receipt. It returns false when a receipt
        /// already exists, including one created by another process between the existence check and
        /// the exclusive create.
        /// </summary>
        public bool TryRemember(string id)
        {
            lock (gate)
            {
                string path = PathFor(id);
                if (File.Exists(path))
                {
                    return false;
                }

                CheckSpace(folder);
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                FileStream stream;
                try
                {
                    // The exception filter swallows only the lost race, where the file now exists;
                    // other IO errors propagate.
                    stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                }
                catch (IOException) when (File.Exists(path))
                {
                    return false;
                }

                // A claim receipt holds nothing but the id. Its file is written in place without a
                // temporary copy.
                Dictionary<string, object> value = new Dictionary<string, object>
                {
                    { "requestId", id }
                };
                byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(value));
                using (stream)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                Cache(id, value);
                return true;
            }
        }

        /// <summary>
        /// Makes sure a receipt exists without needing to have created it. If the receipt exists,
        /// TryRead validates it and throws if it holds another id or is damaged.
        /// </summary>
        public void Remember(string id)
        {
            if (TryRemember(id))
            {
                return;
            }

            Dictionary<string, object> ignored;
            // TryRemember saw the file, but it is now gone, so the state changed between the two
            // calls.
            if (!TryRead(id, out ignored))
            {
                throw new IOException("Saved request receipt changed during indexing; retry is required.");
            }
        }

        /// <summary>
        /// The journal is deleted only after every line was imported. If any line throws, the
        /// journal stays in place for another attempt, and repeated ids are accepted because
        /// Remember accepts existing valid receipts.
        /// </summary>
        public void Migrate(string journal)
        {
            if (!File.Exists(journal))
            {
                return;
            }

            using (StreamReader reader = new StreamReader(journal))
            {
                StringBuilder line = new StringBuilder();
                int value;
                // Reads character by character so an over-long line is rejected at 131,072
                // characters without being held in memory whole. A final line without a newline is
                // still imported.
                while ((value = reader.Read()) >= 0)
                {
                    if (value == '\n')
                    {
                        Import(line.ToString());
                        line.Length = 0;
                        continue;
                    }

                    if (line.Length >= 131072)
                    {
                        throw new InvalidDataException("Receipt journal contains an oversized record.");
                    }

                    line.Append((char)value);
                }

                if (line.Length > 0)
                {
                    Import(line.ToString());
                }
            }

            File.Delete(journal);
        }

        private void Import(string line)
        {
            if (String.IsNullOrWhiteSpace(line))
            {
                return;
            }

            Dictionary<string, object> value = ReadJson(line);
            object requestId;
            // Each journal line must be a JSON object with a string requestId; a missing or
            // non-string id stops the migration.
            if (value == null || !value.TryGetValue("requestId", out requestId) || !(requestId is string))
            {
                throw new InvalidDataException("Receipt journal needs recovery; refusing to replay requests.");
            }

            Remember((string)requestId);
        }
    }
}
