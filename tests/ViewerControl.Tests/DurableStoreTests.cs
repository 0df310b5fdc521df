/*
 * Tests for DurableFifo and DurableReceiptStore, each run in its own empty temporary folder that
 * Dispose deletes afterwards. The queue tests cover ordering across the "*.queue" segment files,
 * deleting segments once they are read, refusing a folder that still holds records, and refusing
 * torn or damaged records without moving past them. The receipt tests cover receipts kept across
 * instances, the rule on valid ids, damaged files that throw, and migration from a line journal
 * that goes ahead only when every line imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ViewerControl.Core;
using Xunit;

namespace ViewerControl.Tests
{
    public class DurableStoreTests : IDisposable
    {
        /// <summary>
        /// The Guid gives each test instance its own folder, so tests never share files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The Exists check keeps Dispose from throwing when a test never created the folder.
        /// </summary>
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        /// <summary>
        /// Sorted by path so the segment order is stable between calls.
        /// </summary>
        string[] Segments() { return Directory.GetFiles(folder, "*.queue").OrderBy(p => p).ToArray(); }

        [Fact]
        public void FifoKeepsOrderAcrossSegmentsAndRefusesAFolderInUse()
        {
            var queue = new DurableFifo<string>(folder);
            // 130 records is one full segment of 128 plus 2 records in the next.
            for (int i = 0; i < 130; i++) queue.Enqueue("r" + i);
            // 128 records fill a segment; the rest start the next one.
            Assert.Equal(2, Segments().Length);
            // Enumerating the queue reads the records without removing them; the Dequeue calls
            // further down still start at r0.
            Assert.Equal(Enumerable.Range(0, 130).Select(i => "r" + i), queue);
            // The position lives only in memory, so a second queue on a folder with records is
            // refused, and the records stay on disk untouched.
            long[] sizes = Segments().Select(p => new FileInfo(p).Length).ToArray();
            Assert.Throws<IOException>(() => new DurableFifo<string>(folder));
            Assert.Equal(sizes, Segments().Select(p => new FileInfo(p).Length));
            // Dequeuing 128 records reads the first segment to its end.
            for (int i = 0; i < 128; i++) Assert.Equal("r" + i, queue.Dequeue());
            // A fully read segment that no longer takes appends is deleted.
            Assert.Single(Segments());
            queue.Enqueue("r130");
            // The new record is appended to the remaining segment after r128 and r129.
            Assert.Equal(new[] { "r128", "r129", "r130" }, queue);
            string value;
            for (int i = 128; i <= 130; i++) { Assert.True(queue.TryDequeue(out value)); Assert.Equal("r" + i, value); }
            // TryDequeue gives false on an empty queue where Dequeue would throw.
            Assert.False(queue.TryDequeue(out value));
            // With no segments left the folder holds no records, which is why it can be opened
            // again below.
            Assert.Empty(Segments());
            queue.Dispose();
            // Once drained the folder can be used again.
            using (var again = new DurableFifo<string>(folder)) { again.Enqueue("next"); Assert.Equal("next", again.Peek()); }
        }

        [Fact]
        public void FifoRefusesToDispatchATornOrDamagedRecord()
        {
            var queue = new DurableFifo<string>(folder);
            queue.Enqueue("first"); queue.Enqueue("second"); queue.Enqueue("third");
            string segment = Segments().Single();
            // Cut the last record short, as a write interrupted part way would leave it.
            using (var file = new FileStream(segment, FileMode.Open)) file.SetLength(file.Length - 3);
            Assert.Equal("first", queue.Dequeue());
            Assert.Equal("second", queue.Peek());
            // Peek reads only the head record, so it still works; ToList reads every record and
            // reaches the torn one.
            Assert.Throws<EndOfStreamException>(() => queue.ToList());
            Assert.Equal("second", queue.Dequeue());
            // The torn record is neither dispatched nor skipped: the cursor and count stay put.
            Assert.Throws<EndOfStreamException>(() => queue.Dequeue());
            // The failed Dequeue left the count at 1, so the torn record is still counted.
            Assert.Equal(1, queue.Count);
            Assert.Throws<EndOfStreamException>(() => queue.Peek());
            // A length prefix outside the record limit, or a body that is not the stored type, is
            // refused as damaged.
            queue.Clear();
            queue.Enqueue("a"); queue.Enqueue("b");
            using (var file = new FileStream(Segments().Single(), FileMode.Open)) { file.Position = 7; file.Write(new byte[] { 0, 0, 0, 0x40 }, 0, 4); }
            Assert.Equal("a", queue.Dequeue());
            Assert.Throws<InvalidDataException>(() => queue.Peek());
            queue.Clear();
            queue.Enqueue("a"); queue.Enqueue("b");
            using (var file = new FileStream(Segments().Single(), FileMode.Open)) { file.Position = 11; file.Write(new[] { (byte)'{' }, 0, 1); }
            Assert.Equal("a", queue.Dequeue());
            Assert.Throws<InvalidDataException>(() => queue.Dequeue());
            // After the damaged body is refused the count stays at 1, just as it did for the torn
            // record.
            Assert.Equal(1, queue.Count);
        }

        [Fact]
        public void ReceiptStoreKeepsReceiptsAcrossInstances()
        {
            var store = new DurableReceiptStore(folder);
            var receipt = new Dictionary<string, object> { { "status", "completed" } };
            // This id uses ':', '.' and '_', which the store accepts.
            store.Save("web:req-1.a_b", receipt);
            // Save leaves the caller's dictionary unchanged, yet the receipt read back below has
            // requestId set.
            Assert.False(receipt.ContainsKey("requestId"));
            Assert.True(store.TryRemember("web:req-2"));
            // TryRemember returns false for an id it already remembers and for an id already saved
            // as a receipt.
            Assert.False(store.TryRemember("web:req-2"));
            Assert.False(store.TryRemember("web:req-1.a_b"));
            // Remember raises no error for an id that is already known.
            store.Remember("web:req-2");

            // A new instance on the same folder reads only what was written to disk.
            var reopened = new DurableReceiptStore(folder);
            Dictionary<string, object> read;
            Assert.True(reopened.TryRead("web:req-1.a_b", out read));
            Assert.Equal("completed", read["status"]);
            Assert.Equal("web:req-1.a_b", read["requestId"]);
            Assert.True(reopened.Contains("web:req-2"));
            Assert.False(reopened.Contains("web:req-3"));
            // Saving again under the same id replaces the receipt, as the third instance reads
            // "refunded".
            reopened.Save("web:req-1.a_b", new Dictionary<string, object> { { "status", "refunded" } });
            Assert.True(new DurableReceiptStore(folder).TryRead("web:req-1.a_b", out read));
            Assert.Equal("refunded", read["status"]);
        }

        [Fact]
        public void ReceiptStoreRefusesBadIdsAndDamagedReceipts()
        {
            var store = new DurableReceiptStore(folder);
            // Rejected ids: empty, 97 characters, a slash, a space, and a backslash with dots; the
            // 96-character id below is accepted, so 96 is the longest.
            foreach (string id in new[] { "", new string('a', 97), "a/b", "a b", "..\\x" })
                Assert.Throws<InvalidDataException>(() => store.Remember(id));
            store.Remember(new string('a', 96));
            store.Save("req-1", new Dictionary<string, object>());
            // The receipt is found by its content in any subfolder; Single fails if more than one
            // JSON file names req-1.
            string file = Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Single(p => File.ReadAllText(p).Contains("req-1"));
            // A damaged receipt, or one holding another request, throws rather than reading as new.
            foreach (string text in new[] { "{\"requestId\":\"req-2\"}", "{\"requestId\":", "[]", new string(' ', 131073) })
            {
                // Each text is written in turn: a receipt for another id, cut-off JSON, an array,
                // and 131073 spaces, one byte over 128 KiB. Each is read by a fresh store.
                File.WriteAllText(file, text);
                Dictionary<string, object> ignored;
                Assert.Throws<InvalidDataException>(() => new DurableReceiptStore(folder).TryRead("req-1", out ignored));
            }
        }

        [Fact]
        public void ReceiptStoreMigratesAJournalOnlyWhenEveryLineImports()
        {
            var store = new DurableReceiptStore(folder);
            string journal = Path.Combine(folder, "web-receipts.jsonl");
            // The third line has no requestId, so the import fails even though "c" is valid. The
            // blank line is accepted, as the mended journal below shows.
            File.WriteAllText(journal, "{\"requestId\":\"a\"}\n\n{\"status\":\"completed\"}\n{\"requestId\":\"c\"}");
            Assert.Throws<InvalidDataException>(() => store.Migrate(journal));
            Assert.True(File.Exists(journal));
            // The journal is kept and "c" was not imported, so after a failure nothing reports the
            // migration as done.
            Assert.False(store.Contains("c"));
            // Lines already imported are imported again without harm once the journal is mended.
            File.WriteAllText(journal, "{\"requestId\":\"a\"}\n\n{\"requestId\":\"b\"}\n{\"requestId\":\"c\"}");
            store.Migrate(journal);
            // A successful migration deletes the journal.
            Assert.False(File.Exists(journal));
            var reopened = new DurableReceiptStore(folder);
            Assert.True(new[] { "a", "b", "c" }.All(reopened.Contains));
            File.WriteAllText(journal, "{\"requestId\":\"" + new string('d', 131072) + "\"}\n");
            // An id of 131072 characters is refused and the journal stays in place.
            Assert.Throws<InvalidDataException>(() => store.Migrate(journal));
            Assert.True(File.Exists(journal));
        }
    }
}
