/*
 * Keeps a first-in, first-out queue of T on disk as numbered segment files, each holding at most
 * 128 records. Enqueue writes under a lock and tracks the last segment and how many records it
 * holds. Peek and Dequeue read at a cursor in the first segment and cache the head record. The
 * queue always starts empty, because construction refuses a directory that already holds segment
 * files and nothing reads existing files back. Enumeration copies the cursor under the lock and
 * then reads the files without holding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ViewerControl.Core {
    // Durable FIFO queue. Each enqueue appends and flushes exactly one length-prefixed
    // JSON record to the current segment file; dequeue advances a cursor, and fully
    // consumed segments are deleted.
    public sealed class DurableFifo<T> : IEnumerable<T>, IDisposable {
        private readonly string folder;
        private readonly bool reserveSpace;
        private readonly Func<T, T> storeProjection, readProjection;
        private readonly object gate = new object();
        /// <summary>
        /// firstSegment and readPosition locate the next record to dequeue; lastSegment receives
        /// appends, and lastItems counts its records so Append knows when to roll over.
        /// </summary>
        private long firstSegment, lastSegment, readPosition;
        private int lastItems, count;
        /// <summary>
        /// Cached copy of the record at the cursor; each dequeue clears hasHead so that Peek
        /// rereads the next record from disk.
        /// </summary>
        private T head; private bool hasHead;
        public int Count { get { lock (gate) return count; } }

        public DurableFifo(string directory, bool reserve = true) : this(directory, reserve, null, null) { }
        public DurableFifo(string directory, bool reserve, Func<T, T> store, Func<T, T> read) {
            folder = Path.GetFullPath(directory);
            reserveSpace = reserve;
            storeProjection = store; readProjection = read;
            Directory.CreateDirectory(folder);
            // Any leftover segment file makes construction fail, since the counters start at zero
            // and nothing loads files already on disk.
            foreach (string _ in Directory.EnumerateFiles(folder, "*.queue")) throw new IOException("Queue directory is already in use.");
        }

        /// <summary>
        /// Zero-padded to 16 digits, so segment 7 becomes 0000000000000007.queue and names sort in
        /// queue order.
        /// </summary>
        private string Segment(long n) { return Path.Combine(folder, n.ToString("D16") + ".queue"); }

        private static JavaScriptSerializer Json() {
            // A new serializer is made on each call; its 1048576 length limit mirrors the byte cap
            // on each record.
            return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
        }

        public void Enqueue(T value) { Append(value, reserveSpace); }

        private void Append(T value, bool reserve) {
            lock (gate) {
                // The free-space check runs before anything is written, so a failing check leaves
                // the queue unchanged.
                if (reserve) DurableReceiptStore.CheckSpace(folder);
                byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(storeProjection == null ? value : storeProjection(value)));
                // Records over 1 MiB are refused here because Read rejects any length prefix above
                // that.
                if (bytes.Length > 1048576) throw new InvalidDataException("Queued request is too large.");
                // Rolls over once the current segment holds 128 records; the 129th enqueue writes
                // the first record of segment 1 and resets lastItems to 1.
                bool rotate = lastItems >= 128;
                long segment = rotate ? lastSegment + 1 : lastSegment;
                string path = Segment(segment);
                // Writing starts at the file's current length, and a failed write truncates back
                // to it so no partial record remains.
                long committedLength = File.Exists(path) ? new FileInfo(path).Length : 0;
                using (FileStream output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) {
                    output.Position = committedLength;
                    try {
                        byte[] length = BitConverter.GetBytes(bytes.Length);
                        // The prefix is BitConverter's native-endian Int32, which Read decodes the
                        // same way; Flush(true) pushes the bytes to disk before any counters
                        // change.
                        output.Write(length, 0, 4); output.Write(bytes, 0, bytes.Length); output.Flush(true);
                    } catch { output.SetLength(committedLength); throw; }
                }
                // Counters change only after the record is on disk, so an exception above leaves
                // them as they were.
                lastSegment = segment;
                // For a first item the cursor is set to where this record starts, and the caller's
                // own value is cached so Peek needs no file read.
                if (count == 0) { firstSegment = segment; readPosition = committedLength; head = value; hasHead = true; }
                lastItems = rotate ? 1 : lastItems + 1;
                count++;
            }
        }

        /// <summary>
        /// Reads one record at the stream's position and leaves the stream just past it, which is
        /// how Dequeue finds the next cursor.
        /// </summary>
        private T Read(FileStream stream) {
            byte[] length = new byte[4];
            ReadExactly(stream, length);
            int n = BitConverter.ToInt32(length, 0);
            // Reject any length outside the record limit before allocating or reading the record.
            if (n < 1 || n > 1048576) throw new InvalidDataException("Damaged durable queue; refusing dispatch.");
            byte[] bytes = new byte[n];
            ReadExactly(stream, bytes);
            try {
                T value = Json().Deserialize<T>(Encoding.UTF8.GetString(bytes));
                return readProjection == null ? value : readProjection(value);
            } catch (ArgumentException ex) {
                throw new InvalidDataException("Damaged durable queue; refusing dispatch.", ex);
            } catch (InvalidOperationException ex) {
                throw new InvalidDataException("Damaged durable queue; refusing dispatch.", ex);
            }
        }

        private static void ReadExactly(Stream stream, byte[] bytes) {
            int offset = 0;
            while (offset < bytes.Length) {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                // A zero-byte read means the file ended in the middle of a record.
                if (read == 0) throw new EndOfStreamException("Incomplete durable queue; refusing dispatch.");
                offset += read;
            }
        }

        public T Peek() {
            lock (gate) {
                if (count == 0) throw new InvalidOperationException("Queue is empty.");
                if (!hasHead) {
                    using (var stream = new FileStream(Segment(firstSegment), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        stream.Position = readPosition;
                        head = Read(stream);
                    }
                    hasHead = true;
                }
                return head;
            }
        }

        public bool TryDequeue(out T value) { lock (gate) { if (count == 0) { value = default(T); return false; } value = Dequeue(); return true; } }

        public T Dequeue() {
            lock (gate) {
                // Peek supplies the value, cached or read; the lock is reentrant, so calling it
                // while holding gate is allowed.
                T value = Peek();
                string segment = Segment(firstSegment);
                long next, length;
                using (var stream = new FileStream(segment, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    stream.Position = readPosition;
                    // The record is read again only to learn where it ends.
                    Read(stream);
                    next = stream.Position;
                    length = stream.Length;
                }
                bool last = count == 1;
                // A segment is finished when this record ended at its end and a newer segment
                // exists; the last segment is kept because appends still go there.
                bool sealed_ = next == length && firstSegment < lastSegment;
                if (last || sealed_) File.Delete(segment);
                count--; hasHead = false; head = default(T);
                // Emptying the queue deletes its only file and resets every counter, so the next
                // enqueue starts again at segment 0.
                if (last) { firstSegment = lastSegment = 0; readPosition = 0; lastItems = 0; }
                else { if (sealed_) { firstSegment++; readPosition = 0; } else readPosition = next; }
                return value;
            }
        }

        public IEnumerator<T> GetEnumerator() {
            long first, last, position;
            int remaining;
            lock (gate) { first = firstSegment; last = lastSegment; position = readPosition; remaining = count; }
            // Reads at most the snapshot count of records from disk, so the values yielded pass
            // through readProjection.
            for (long n = first; n <= last && remaining > 0; n++) using (var stream = new FileStream(Segment(n), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                stream.Position = n == first ? position : 0;
                while (stream.Position < stream.Length && remaining-- > 0) yield return Read(stream);
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// Deletes each segment in the range, skipping files already gone, then resets to the state
        /// of a new queue.
        /// </summary>
        public void Clear() { lock (gate) { for (long n = firstSegment; n <= lastSegment; n++) { string path = Segment(n); if (File.Exists(path)) File.Delete(path); } firstSegment = lastSegment = readPosition = 0; lastItems = count = 0; hasHead = false; head = default(T); } }
        public void Dispose() { }
    }
}
