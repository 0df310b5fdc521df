/*
 * Strips viewer profile data from two kinds of on-disk files: line-delimited JSON diagnostic logs
 * and length-prefixed binary queue files kept under a pending folder. Both cleaners work in two
 * passes. The first pass reads records until one needs redaction and leaves the file untouched if
 * none does. The second pass writes every record to a temporary file in the same directory,
 * flushes it to disk and swaps it in with File.Replace. Each public entry point returns a count of
 * files or folders it could not process, checks the keepGoing callback between items, and avoids
 * reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ViewerControl.Core
{
    public static class ControllerDiagnosticPrivacy
    {
        /// <summary>
        /// Name of the lock file inside each queue folder; CleanOrphanedQueues opens it exclusively
        /// while it rewrites that queue.
        /// </summary>
        public const string QueueLeaseName = ".active";
        /// <summary>
        /// Walks from the path up to the root of its volume and reports true if any level is a
        /// reparse point, so a link anywhere in the ancestry is enough to refuse the path.
        /// </summary>
        private static bool LinkedPath(string path)
        {
            for (DirectoryInfo item = new DirectoryInfo(path); item != null; item = item.Parent)
            {
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Match(string name, string pattern)
        {
            return Regex.IsMatch(name, pattern);
        }

        /// <summary>
        /// An empty dictionary counts as no profile, so a profile already replaced by the empty
        /// marker is not redacted again; any other non-null value, including a string or a
        /// non-empty dictionary, counts as a profile.
        /// </summary>
        private static bool HasProfile(object value)
        {
            Dictionary<string, object> map = value as Dictionary<string, object>;
            return value != null && (map == null || map.Count > 0);
        }

        /// <summary>
        /// Checks both the capitalised and the lower-case key. With marker true a found profile is
        /// replaced by an empty dictionary, so the key survives for readers that expect it. With
        /// marker false the key is deleted. Returns true if either key was touched.
        /// </summary>
        private static bool RemoveProfile(Dictionary<string, object> request, bool marker)
        {
            bool changed = false;
            foreach (string name in new[] { "Viewer", "viewer" })
            {
                object value;
                if (request.TryGetValue(name, out value) && HasProfile(value))
                {
                    if (marker)
                    {
                        request[name] = new Dictionary<string, object>();
                    }
                    else
                    {
                        request.Remove(name);
                    }

                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Redacts one log line. The result is the reserialised record only when a profile was
        /// removed; otherwise it is the original text, so untouched lines keep their exact
        /// formatting.
        /// </summary>
        private static string DiagnosticLine(string line, JavaScriptSerializer json, out bool changed)
        {
            changed = false;
            // The limit counts characters, not bytes, and matches the serializer's MaxJsonLength
            // set by the caller.
            if (line.Length > 1048576)
            {
                throw new InvalidDataException("Diagnostic record is too large.");
            }

            // Blank lines pass through as they are, so the rewritten file keeps its empty lines.
            if (String.IsNullOrWhiteSpace(line))
            {
                return line;
            }

            Dictionary<string, object> record = json.DeserializeObject(line) as Dictionary<string, object>;
            if (record == null)
            {
                throw new InvalidDataException("Diagnostic record is malformed.");
            }

            object type;
            object value;
            // Only records shaped as {"type":"request","value":{...}} are inspected. Any other
            // object is returned unchanged, while a request whose value is not an object throws
            // and fails the whole file.
            if (record.TryGetValue("type", out type) && Object.Equals(type, "request") && record.TryGetValue("value", out value))
            {
                Dictionary<string, object> request = value as Dictionary<string, object>;
                if (request == null)
                {
                    throw new InvalidDataException("Diagnostic request is malformed.");
                }

                changed = RemoveProfile(request, false);
            }

            return changed ? json.Serialize(record) : line;
        }

        private static void DeleteTemporary(string temporary)
        {
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Returns the number of files it could not clean, or 1 at once if the folder or one of its
        /// ancestors is a link. A file that fails keeps its original contents.
        /// </summary>
        public static int CleanLegacy(string directory, string currentFile, Func<bool> keepGoing)
        {
            string root = Path.GetFullPath(directory);
            int failed = 0;
            if (LinkedPath(root))
            {
                return 1;
            }

            foreach (string path in Directory.GetFiles(root, "controller-*.jsonl*", SearchOption.TopDirectoryOnly))
            {
                if (keepGoing != null && !keepGoing())
                {
                    break;
                }

                // The file currently being written by the caller is skipped so it is never
                // replaced under its writer. The comparison uses full paths and ignores case.
                if (currentFile != null && String.Equals(path, Path.GetFullPath(currentFile), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The glob is only a first filter. The name must be exactly
                // controller-12345678-123456-123.jsonl in shape, optionally with a .previous
                // suffix; a name such as controller-x.jsonl.bak is skipped without being counted
                // as a failure.
                if (!Regex.IsMatch(Path.GetFileName(path), "^controller-[0-9]{8}-[0-9]{6}-[0-9]{3}\\.jsonl(?:\\.previous)?$"))
                {
                    continue;
                }

                // The temporary file sits in the same folder so File.Replace stays on one volume.
                // Its random name keeps runs from colliding.
                string temporary = Path.Combine(root, "privacy-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
                try
                {
                    // Linked files and files over 64 MiB count as failures without being opened.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 64L * 1024L * 1024L)
                    {
                        failed++;
                        continue;
                    }

                    bool changed = false;
                    // FileShare.Delete lets File.Replace swap the file while this read handle is
                    // still open.
                    using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {
                        using (StreamReader sourceReader = new StreamReader(source, Encoding.UTF8, true, 4096, true))
                        {
                            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
                            string line;
                            // The first pass stops at the first line that needs redaction. Parse
                            // errors thrown here abort the file before any temporary file exists.
                            while ((line = sourceReader.ReadLine()) != null)
                            {
                                DiagnosticLine(line, json, out changed);
                                if (changed)
                                {
                                    break;
                                }
                            }

                            if (changed)
                            {
                                // The reader is rewound and its buffer dropped, so the second pass
                                // starts again from the first line.
                                source.Position = 0;
                                sourceReader.DiscardBufferedData();
                                // Uses UTF-8 without a BOM. Every line is rewritten, redacted or
                                // not, and each gets a trailing newline from WriteLine.
                                using (StreamWriter writer = new StreamWriter(new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None), new UTF8Encoding(false)))
                                {
                                    bool ignored;
                                    while ((line = sourceReader.ReadLine()) != null)
                                    {
                                        writer.WriteLine(DiagnosticLine(line, json, out ignored));
                                    }

                                    // Both flushes push the data to disk before the swap, so the
                                    // replaced file is never half written.
                                    writer.Flush();
                                    ((FileStream)writer.BaseStream).Flush(true);
                                }
                            }
                        }

                        if (changed)
                        {
                            File.Replace(temporary, path, null);
                        }
                    }
                }
                catch (IOException)
                {
                    // A failure here, including the InvalidDataException or serializer exceptions
                    // from DiagnosticLine, leaves the original file as it was and moves on to the
                    // next file.
                    failed++;
                }
                catch (UnauthorizedAccessException)
                {
                    failed++;
                }
                catch (ArgumentException)
                {
                    failed++;
                }
                catch (InvalidOperationException)
                {
                    failed++;
                }
                catch (InvalidDataException)
                {
                    failed++;
                }
                finally
                {
                    // Runs on every path. After a successful Replace the temporary file no longer
                    // exists; after a failure this removes the partial copy, and DeleteTemporary
                    // ignores errors.
                    DeleteTemporary(temporary);
                }
            }

            return failed;
        }

        /// <summary>
        /// A record is a 4-byte length in BitConverter byte order followed by that many payload
        /// bytes. A length of 0, a negative length or one above 1 MiB is treated as corrupt.
        /// </summary>
        private static byte[] ReadQueueRecord(FileStream source)
        {
            byte[] header = new byte[4];
            ReadBytes(source, header);
            int size = BitConverter.ToInt32(header, 0);
            if (size < 1 || size > 1048576)
            {
                throw new InvalidDataException("Queued record is malformed.");
            }

            byte[] payload = new byte[size];
            ReadBytes(source, payload);
            return payload;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. EndOfStreamException is
        /// an IOException, so a truncated file is counted as a failure by the callers.
        /// </summary>
        private static void ReadBytes(Stream input, byte[] bytes)
        {
            int count = 0;
            while (count < bytes.Length)
            {
                int value = input.Read(bytes, count, bytes.Length - count);
                if (value == 0)
                {
                    throw new EndOfStreamException("Incomplete queued record.");
                }

                count += value;
            }
        }

        /// <summary>
        /// The record must be an object whose Request holds RequestId, EffectId and Parameters;
        /// anything else throws, so unfamiliar queue files are never rewritten. The profile is
        /// replaced by an empty marker, and unchanged records return the same byte array.
        /// </summary>
        private static byte[] RedactQueueRecord(byte[] bytes, JavaScriptSerializer json, out bool changed)
        {
            Dictionary<string, object> item = json.DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string, object>;
            object value;
            if (item == null || !item.TryGetValue("Request", out value))
            {
                throw new InvalidDataException("Unknown queued record.");
            }

            Dictionary<string, object> request = value as Dictionary<string, object>;
            if (request == null || !request.ContainsKey("RequestId") || !request.ContainsKey("EffectId") || !request.ContainsKey("Parameters"))
            {
                throw new InvalidDataException("Unknown queued request.");
            }

            changed = RemoveProfile(request, true);
            return changed ? Encoding.UTF8.GetBytes(json.Serialize(item)) : bytes;
        }

        /// <summary>
        /// Throws instead of counting failures, leaving the count to CleanOrphanedQueues.
        /// </summary>
        private static void CleanQueueFile(string file)
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Linked queue file was skipped.");
            }

            // Temporary file in the queue file's own folder, for the same-volume File.Replace.
            string temporary = Path.Combine(Path.GetDirectoryName(file), "privacy-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    bool changed = false;
                    JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
                    // The first pass reads only until a record needs redaction, but a corrupt
                    // record at any point before that throws and leaves the file untouched.
                    while (source.Position < source.Length)
                    {
                        RedactQueueRecord(ReadQueueRecord(source), json, out changed);
                        if (changed)
                        {
                            break;
                        }
                    }

                    if (!changed)
                    {
                        return;
                    }

                    // The second pass re-reads every record. It writes redacted ones with a new
                    // length prefix and copies untouched ones byte for byte.
                    source.Position = 0;
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        while (source.Position < source.Length)
                        {
                            byte[] replacement = RedactQueueRecord(ReadQueueRecord(source), json, out changed);
                            // The prefix uses BitConverter again, so it matches what
                            // ReadQueueRecord expects.
                            output.Write(BitConverter.GetBytes(replacement.Length), 0, 4);
                            output.Write(replacement, 0, replacement.Length);
                        }

                        output.Flush(true);
                    }

                    File.Replace(temporary, file, null);
                }
            }
            finally
            {
                DeleteTemporary(temporary);
            }
        }

        /// <summary>
        /// Cleans queue folders under directory\pending that belong to runs other than currentRun.
        /// Returns 0 if pending does not exist, 1 if it is linked, and otherwise the number of
        /// folders or files that failed.
        /// </summary>
        public static int CleanOrphanedQueues(string directory, string currentRun, Func<bool> keepGoing, Func<bool> legacyIsInactive)
        {
            string pending = Path.Combine(Path.GetFullPath(directory), "pending");
            int failed = 0;
            if (!Directory.Exists(pending))
            {
                return 0;
            }

            if (LinkedPath(pending))
            {
                return 1;
            }

            foreach (string queue in Directory.GetDirectories(pending))
            {
                if (keepGoing != null && !keepGoing())
                {
                    break;
                }

                // currentRun is compared with the full folder path returned by enumeration. Folder
                // names must be exactly 12 lowercase hex characters.
                if (String.Equals(queue, currentRun, StringComparison.OrdinalIgnoreCase) || !Match(Path.GetFileName(queue), "^[a-f0-9]{12}$"))
                {
                    continue;
                }

                try
                {
                    if (LinkedPath(queue))
                    {
                        failed++;
                        continue;
                    }

                    string lease = Path.Combine(queue, QueueLeaseName);
                    // A linked lease file counts as a failure and is never opened.
                    if (File.Exists(lease) && (File.GetAttributes(lease) & FileAttributes.ReparsePoint) != 0)
                    {
                        failed++;
                        continue;
                    }

                    // A folder without a lease is only touched if legacyIsInactive confirms it; a
                    // null callback means such folders are always counted as failures.
                    if (!File.Exists(lease) && (legacyIsInactive == null || !legacyIsInactive()))
                    {
                        failed++;
                        continue;
                    }

                    // OpenOrCreate with FileShare.None acts as an exclusive lock. If another
                    // process holds the lease, the open throws an IOException and the whole folder
                    // counts as one failure; if no lease exists, one is created.
                    using (FileStream leaseHandle = new FileStream(lease, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                    foreach (string account in Directory.GetDirectories(queue))
                    {
                        if (!Match(Path.GetFileName(account), "^[0-9]{6}$"))
                        {
                            continue;
                        }

                        if (LinkedPath(account))
                        {
                            failed++;
                            continue;
                        }

                        foreach (string file in Directory.GetFiles(account, "*.queue"))
                        {
                            // Only account folders of six digits and files named with sixteen
                            // digits plus .queue are processed; other entries are skipped
                            // silently.
                            if (!Match(Path.GetFileName(file), "^[0-9]{16}\\.queue$"))
                            {
                                continue;
                            }

                            try
                            {
                                CleanQueueFile(file);
                            }
                            catch (IOException)
                            {
                                failed++;
                            }
                            catch (UnauthorizedAccessException)
                            {
                                failed++;
                            }
                            catch (ArgumentException)
                            {
                                failed++;
                            }
                            catch (InvalidOperationException)
                            {
                                failed++;
                            }
                            catch (InvalidDataException)
                            {
                                failed++;
                            }
                        }
                    }
                    }
                }
                catch (IOException)
                {
                    // This catch covers lease and enumeration errors, so an unopenable queue
                    // folder adds exactly 1 however many files it holds.
                    failed++;
                }
                catch (UnauthorizedAccessException)
                {
                    failed++;
                }
            }

            return failed;
        }
    }
}
