/*
 * Checks that index tree files keep their links across Commit, Shutdown and reopening, for both
 * IndexTTree and IndexTreeRoot<PlainNodeSetProvider>, loaded eagerly or lazily. They also check
 * how Delete, Abort and replacing a key behave around commits, and that freed pages are reused so
 * the file does not grow. Trees are compared through All, which walks the keys with GetFirstKey
 * and NextKey and turns each SearchLink result into a line of text with Describe. Equal lists
 * therefore mean the same keys, in the same order, with the same fields. Open hides the choice of
 * tree type behind dynamic, so one test body runs on both kinds. Further tests cover raw index
 * files, LinkedFile chunk storage and LargeLinkHub serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreLix.BPlusTree64;
using GarreLix.FileSystem.Indexing;
using GarreLix.FileSystem.Indexing.IndexTree;
using Xunit;

namespace ResourceStorage.Tests
{
    public class TreeFileTests : IDisposable
    {
        /// <summary>
        /// A fresh folder under the temp path with a GUID in its name. xUnit builds a new instance
        /// for each test, so each test gets its own folder, and Dispose deletes it recursively.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "trees-" + Guid.NewGuid().ToString("N"));
        public TreeFileTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// A fixed UTC instant, so dates that come back from the file compare equal through their
        /// "o" round-trip text.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        /// <summary>
        /// Four links of three kinds with IDs of 3, 28, 6 and 4 bytes. Their LocIndex values 11 to
        /// 14 let later tests pick items out, as the filter on 14 does.
        /// </summary>
        static List<LinkBase> Sample()
        {
            return new List<LinkBase>
            {
                new LinkBase { ID = new byte[] { 1, 2, 3 }, LocIndex = 11, StorageUri = "text/plain", Weight = 5, Weak = true },
                new ResMetaLink { ID = Enumerable.Range(0, 28).Select(i => (byte)i).ToArray(), LocIndex = 12, ContentType = "image/png",
                    CreatedAt = T0, LastModified = T0.AddDays(1), LastAccess = T0.AddDays(2), EncodingSeq = "utf-8" },
                new LinkHub { ID = new byte[] { 2, 2, 3, 4, 5, 6 }, LocIndex = 13, RelatedIds = { new byte[] { 9, 9 }, new byte[] { 8 } } },
                new LinkBase { ID = new byte[] { 0, 200, 3, 4 }, LocIndex = 14 },
            };
        }

        static string Describe(ILinkData d)
        {
            // A LinkPtr is materialized into its LinkBase first, so lazily and eagerly loaded
            // trees give the same text.
            LinkBase l = d is LinkPtr ? ((LinkPtr)d).Materialize() : (LinkBase)d;
            // Each line starts with the hex key, so tests can match links by prefix. ID {5,5,5}
            // with LocIndex 15 and default fields gives "050505 LinkBase 15  0 False"; the double
            // space is the empty StorageUri.
            string s = IndexTTree.HexEncode(l.ID, 0) + " " + l.GetType().Name + " " + l.LocIndex + " " + l.StorageUri + " " + l.Weight + " " + l.Weak;
            if (l is ResMetaLink m) s += " " + m.ContentType + " " + m.CreatedAt.ToString("o") + " " + m.LastModified.ToString("o") + " " + m.LastAccess.ToString("o") + " " + m.EncodingSeq;
            if (l is LinkHub h) s += " " + string.Join(",", h.RelatedIds.Select(r => IndexTTree.HexEncode(r, 0)));
            return s;
        }

        /// <summary>
        /// Takes dynamic so the same walk serves both tree types. The ILinkData handed back by
        /// GetFirstKey and NextKey is ignored, and each key is looked up again through SearchLink.
        /// </summary>
        static List<string> All(dynamic t)
        {
            List<string> l = new List<string>();
            ILinkData d;
            // The walk ends when NextKey returns null.
            for (byte[] k = t.GetFirstKey(out d); k != null; k = t.NextKey(out d)) l.Add(Describe(t.SearchLink(k)));
            return l;
        }

        [Fact]
        public void IndexTreeSavesItsLinksAndReopensThem()
        {
            string path = Path.Combine(dir, "tree.idx");
            IndexTTree t = IndexTTree.InitializeInStream(new FileStream(path, FileMode.Create, FileAccess.ReadWrite));
            foreach (LinkBase l in Sample()) t.Add(l);
            // The expected list is taken before Commit, so the later check shows that the reopened
            // file holds exactly what was in memory.
            List<string> expected = All(t);
            t.Commit();
            t.Shutdown();

            t = IndexTTree.SetupFromExistingStream(new FileStream(path, FileMode.Open, FileAccess.ReadWrite));
            Assert.Equal(expected, All(t));
            // Key order here is 000102… (the ResMetaLink), 00c80304, 010203, 020203040506, so
            // expected[0] and expected[1] are the two links left after the deletes below.
            Assert.Equal(4, expected.Count);

            // Deleted links stay gone after a commit, and their pages are used again.
            t.Delete(new byte[] { 1, 2, 3 });
            t.Delete(new byte[] { 2, 2, 3, 4, 5, 6 });
            t.Commit();
            // The length is measured after the delete commit. Adding one small link and committing
            // must then leave it unchanged, which shows the freed pages are taken again.
            long length = new FileInfo(path).Length;
            t.Add(new LinkBase { ID = new byte[] { 5, 5, 5 }, LocIndex = 15 });
            t.Commit();
            t.Shutdown();
            Assert.Equal(length, new FileInfo(path).Length);

            // The second argument passes the lazy flag, the same one Open forwards.
            t = IndexTTree.SetupFromExistingStream(new FileStream(path, FileMode.Open, FileAccess.ReadWrite), true);
            // The third entry is the newly added key with default fields: empty StorageUri, Weight
            // 0, Weak False.
            Assert.Equal(new[] { expected[0], expected[1], "050505 LinkBase 15  0 False" }, All(t));
            t.Shutdown();
        }

        /// <summary>
        /// With root set it picks IndexTreeRoot&lt;PlainNodeSetProvider&gt;, otherwise IndexTTree.
        /// Create makes a new file with InitializeInStream; otherwise the existing file is opened
        /// with SetupFromExistingStream and the lazy flag. The dynamic cast gives both ternary
        /// branches one type.
        /// </summary>
        static dynamic Open(bool root, string path, bool create, bool lazy = false)
        {
            FileStream fs = new FileStream(path, create ? FileMode.Create : FileMode.Open, FileAccess.ReadWrite);
            if (create)
                return root ? (dynamic)IndexTreeRoot<PlainNodeSetProvider>.InitializeInStream(fs) : IndexTTree.InitializeInStream(fs);
            return root ? (dynamic)IndexTreeRoot<PlainNodeSetProvider>.SetupFromExistingStream(fs, lazy) : IndexTTree.SetupFromExistingStream(fs, lazy);
        }

        [Fact]
        public void LazilyLoadedTreesChangeCommitAndPrintLikeEagerOnes()
        {
            // key(i) is {i*7 truncated to a byte, i, 3, 4}. For example key(5) is 23050304, and
            // key(50) is 5e320304 because 350 wraps to 94 (0x5e).
            Func<int, byte[]> key = i => new byte[] { (byte)(i * 7), (byte)i, 3, 4 };
            foreach (bool root in new[] { false, true })
            {
                string path = Path.Combine(dir, "lazy" + root + ".idx");
                dynamic t = Open(root, path, true);
                for (int i = 0; i < 40; i++) t.Add(new LinkBase { ID = key(i), LocIndex = i });
                t.Commit();
                t.Shutdown();

                t = Open(root, path, false, true);
                // The test expects one "-->" in Print per stored link, so 40 links split into 41
                // parts.
                Assert.Equal(40, ((string)t.Print()).Split(new[] { "-->" }, StringSplitOptions.None).Length - 1);
                List<string> before = All(t);
                t.Delete(key(5));
                // Abort discards the uncommitted delete, so the following walk must equal the one
                // taken before it.
                t.Abort();
                Assert.Equal(before, All(t));
                t.Delete(key(5));
                t.Add(new LinkBase { ID = key(50), LocIndex = 50 });
                t.Commit();
                List<string> changed = All(t);
                t.Shutdown();
                // One key is deleted and one added, so the count stays 40.
                Assert.Equal(40, changed.Count);
                Assert.DoesNotContain(changed, d => d.StartsWith("23050304 "));
                Assert.Contains("5e320304 LinkBase 50  0 False", changed);

                // The changed file is reopened both eagerly and lazily, and each way must give the
                // same committed contents.
                foreach (bool lazy in new[] { false, true })
                {
                    t = Open(root, path, false, lazy);
                    Assert.Equal(changed, All(t));
                    t.Shutdown();
                }
            }
        }

        [Fact]
        public void TwoLazilyLoadedFilesKeepTheirOwnRecords()
        {
            // Both files hold the same five keys, but the second has LocIndex values 100 higher.
            // Both are opened lazily at the same time, so each tree must read records from its own
            // file.
            List<IndexTTree> trees = new List<IndexTTree>();
            foreach (int offset in new[] { 0, 100 })
            {
                string path = Path.Combine(dir, "same" + offset + ".idx");
                IndexTTree t = IndexTTree.InitializeInStream(new FileStream(path, FileMode.Create, FileAccess.ReadWrite));
                for (int i = 0; i < 5; i++) t.Add(new LinkBase { ID = new byte[] { (byte)i, 1, 2 }, LocIndex = offset + i });
                t.Commit();
                t.Shutdown();
                trees.Add(IndexTTree.SetupFromExistingStream(new FileStream(path, FileMode.Open, FileAccess.ReadWrite), true));
            }
            Assert.Equal(3, trees[0].SearchLink(new byte[] { 3, 1, 2 }).LocIndex);
            Assert.Equal(103, trees[1].SearchLink(new byte[] { 3, 1, 2 }).LocIndex);
            trees.ForEach(t => t.Shutdown());
        }

        [Fact]
        public void AbortReturnsTheTreeToItsLastCommit()
        {
            string path = Path.Combine(dir, "abort.idx");
            IndexTTree t = IndexTTree.InitializeInStream(new FileStream(path, FileMode.Create, FileAccess.ReadWrite));
            foreach (LinkBase l in Sample()) t.Add(l);
            t.Commit();
            List<string> committed = All(t);
            // One delete and one add after the commit; Abort must undo both.
            t.Delete(new byte[] { 0, 200, 3, 4 });
            t.Add(new LinkBase { ID = new byte[] { 7, 7, 7 }, LocIndex = 1 });
            t.Abort();
            Assert.Equal(committed, All(t));
            t.Shutdown();
        }

        /// <summary>
        /// A 16-byte key with only its first and last bytes set. For example Key16(0x20, 1) is 20,
        /// fourteen zero bytes, then 01.
        /// </summary>
        static byte[] Key16(int first, int last) { byte[] k = new byte[16]; k[0] = (byte)first; k[15] = (byte)last; return k; }

        [Fact]
        public void CategoryIterationStartsAtAStoredKeyOnALazyTreeAndEndsPastTheLastKey()
        {
            foreach (bool root in new[] { false, true })
            {
                string path = Path.Combine(dir, "categ" + root + ".idx");
                dynamic t = Open(root, path, true);
                // Six keys: first byte 0x10, 0x20 or 0x30, last byte 1 or 2, with LocIndex taken
                // from the first.
                for (int a = 1; a <= 3; a++) for (int b = 1; b <= 2; b++) t.Add(new LinkBase { ID = Key16(a * 16, b), LocIndex = a });
                t.Commit();
                t.Shutdown();
                t = Open(root, path, false, true);
                List<string> keys = new List<string>();
                // The start key 20…01 is stored. The expected list shows NextKey does not return
                // it but continues with 20…02, then on through the 0x30 keys to the end.
                t.StartCategIter(Key16(0x20, 1), true);
                // Each entry is the first byte in hex followed by the last byte in decimal, for
                // example "202".
                for (byte[] k = t.NextKey(); k != null; k = t.NextKey()) keys.Add(IndexTTree.HexEncode(k, 0).Substring(0, 2) + k[15]);
                Assert.Equal(new[] { "202", "301", "302" }, keys);
                // A start past every stored key must give null from the first NextKey.
                t.StartCategIter(Key16(0xfa, 0), true);
                Assert.Null(t.NextKey());
                t.Shutdown();
            }
        }

        [Fact]
        public void AReplacedLinkComesBackOnAbortAndItsPageIsFreedOnCommit()
        {
            foreach (bool root in new[] { false, true })
            {
                string path = Path.Combine(dir, "replace" + root + ".idx");
                dynamic t = Open(root, path, true);
                for (int a = 1; a <= 3; a++) t.Add(new LinkBase { ID = Key16(a * 16, 1), LocIndex = a });
                t.Commit();
                // Adding an existing key replaces its link. After Abort the committed LocIndex 2
                // must come back.
                t.Add(new LinkBase { ID = Key16(0x20, 1), LocIndex = 99 });
                t.Abort();
                Assert.Equal(2, t.SearchLink(Key16(0x20, 1)).LocIndex);
                // The length is taken after the abort. Three rounds of replacing and committing
                // must not grow the file, so each replaced page is reused. The last round leaves
                // LocIndex 99 + 2 = 101.
                long length = new FileInfo(path).Length;
                for (int i = 0; i < 3; i++)
                {
                    t.Add(new LinkBase { ID = Key16(0x20, 1), LocIndex = 99 + i });
                    t.Commit();
                }
                t.Shutdown();
                Assert.Equal(length, new FileInfo(path).Length);
                t = Open(root, path, false);
                Assert.Equal(101, t.SearchLink(Key16(0x20, 1)).LocIndex);
                t.Shutdown();
            }
        }

        [Fact]
        public void ARecordTooLargeToStoreStopsTheCommitWithItsReason()
        {
            foreach (bool root in new[] { false, true })
            {
                dynamic t = Open(root, Path.Combine(dir, "large" + root + ".idx"), true);
                // A 40000-byte ID is expected to make Commit throw, with "not stored" in the
                // message. Shutdown is still called afterwards.
                t.Add(new LinkBase { ID = Enumerable.Repeat((byte)1, 40000).ToArray() });
                Exception e = Assert.ThrowsAny<Exception>((Action)(() => t.Commit()));
                Assert.Contains("not stored", e.Message);
                t.Shutdown();
            }
        }

        [Fact]
        public void APageWhoseFirstByteIsNotZeroIsPassedOverOnLoad()
        {
            foreach (bool root in new[] { false, true })
            {
                string path = Path.Combine(dir, "marked" + root + ".idx");
                dynamic t = Open(root, path, true);
                for (byte i = 1; i <= 3; i++) t.Add(new LinkBase { ID = new byte[] { i, 0xab, 0xcd, 0xef }, LocIndex = i });
                t.Commit();
                t.Shutdown();
                // The record of the second key starts with its size (4 bytes) and ID length, after the
                // page's first byte.
                byte[] file = File.ReadAllBytes(path);
                // Finds where the second key's ID bytes {2, ab, cd, ef} sit in the file.
                int at = Enumerable.Range(0, file.Length - 4).First(i => file[i] == 2 && file[i + 1] == 0xab && file[i + 2] == 0xcd && file[i + 3] == 0xef);
                // By the layout noted above, six bytes before the ID is the page's first byte.
                // Setting it to 1 should make the load pass over that record.
                file[at - 6] = 1;
                File.WriteAllBytes(path, file);
                foreach (bool lazy in new[] { false, true })
                {
                    // The load runs on a task with a 10-second wait, so a load that hangs on the
                    // marked page fails the test instead of blocking it.
                    System.Threading.Tasks.Task<List<string>> load = System.Threading.Tasks.Task.Run(() =>
                    {
                        dynamic r = Open(root, path, false, lazy);
                        List<string> keys = All(r);
                        r.Shutdown();
                        return keys;
                    });
                    Assert.True(load.Wait(10000));
                    // Only the unmarked keys 1 and 3 may be loaded, in both eager and lazy mode.
                    Assert.Equal(new[] { "01abcdef", "03abcdef" }, load.Result.Select(s => s.Split(' ')[0]));
                }
            }
        }

        [Fact]
        public void IndexTreeRootSavesAndReopensToo()
        {
            string path = Path.Combine(dir, "root.idx");
            IndexTreeRoot<PlainNodeSetProvider> t = IndexTreeRoot<PlainNodeSetProvider>.InitializeInStream(new FileStream(path, FileMode.Create, FileAccess.ReadWrite));
            foreach (LinkBase l in Sample()) t.Add(l);
            t.Commit();
            // The aborted delete keeps 010203. Only the delete of 00c80304 is committed.
            t.Delete(new byte[] { 1, 2, 3 });
            t.Abort();
            t.Delete(new byte[] { 0, 200, 3, 4 });
            t.Commit();
            t.Shutdown();

            t = IndexTreeRoot<PlainNodeSetProvider>.SetupFromExistingStream(new FileStream(path, FileMode.Open, FileAccess.ReadWrite));
            List<string> keys = new List<string>();
            for (byte[] k = t.GetFirstKey(); k != null; k = t.NextKey()) keys.Add(Describe(t.SearchLink(k)));
            // Drops the link with LocIndex 14, whose ID is {0,200,3,4}. Sorting the lines
            // ordinally matches key order here because each line starts with its hex key.
            List<string> expected = Sample().Where(l => l.LocIndex != 14).Select(Describe).OrderBy(s => s, StringComparer.Ordinal).ToList();
            Assert.Equal(expected, keys);
            // Print must show the key 010203 in its output.
            Assert.Contains("010203", t.Print());
            t.Shutdown();
        }

        [Fact]
        public void RawIndexFilePopulatesATree()
        {
            // Writes a raw index file. Each entry is a length byte, a zero byte, the ID bytes,
            // then 513 as an 8-byte long.
            string Raw(string name, params byte[][] ids)
            {
                string path = Path.Combine(dir, name);
                using (FileStream fs = new FileStream(path, FileMode.Create))
                    foreach (byte[] id in ids)
                    {
                        fs.WriteByte((byte)id.Length);
                        fs.WriteByte(0);
                        fs.Write(id, 0, id.Length);
                        fs.Write(BitConverter.GetBytes(513L), 0, 8);
                    }
                return path;
            }
            IndexTTree t = new IndexTTree(Raw("raw.idx", new byte[] { 3, 3, 3 }, new byte[] { 1, 2, 3 }));
            // The LocIndex stored in the raw file comes back as 513.
            Assert.Equal(513, t.SearchLink(new byte[] { 1, 2, 3 }).LocIndex);
            // Colons are removed from the Print text before looking for the hex key.
            Assert.Contains("030303", t.Print().Replace(":", ""));

            // ClearOld drops the keys held before and takes the file's.
            t.PopulateTree(Raw("raw2.idx", new byte[] { 4, 4, 4, 4 }, new byte[] { 2, 2, 2 }), true, false, true);
            List<string> keys = new List<string>();
            // The test expects keys loaded this way to report LocIndex -1000 instead of the file's
            // 513, in key order 020202 then 04040404.
            for (byte[] k = t.GetFirstKey(); k != null; k = t.NextKey()) keys.Add(IndexTTree.HexEncode(k, 0) + " " + t.SearchLink(k).LocIndex);
            Assert.Equal(new[] { "020202 -1000", "04040404 -1000" }, keys);

            // Each tree syncs by the time of its own file.
            string older = Raw("raw3.idx", new byte[] { 6, 6, 6 });
            // The raw file's write time is set a day back; a fresh tree populated with these flags
            // must still hold its key.
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));
            IndexTTree other = new IndexTTree();
            other.PopulateTree(older, false, true, false);
            Assert.True(other.Search(new byte[] { 6, 6, 6 }));
        }

        [Fact]
        public void LinkedFileKeysStayValidAndFreedKeysAreReusedOnce()
        {
            MemoryStream ms = new MemoryStream();
            // The LinkedFile works over an in-memory stream, so its bytes can later be copied to
            // reopen it.
            LinkedFile f = LinkedFile.InitializeLinkedFileInStream(ms, 50, 0);
            byte[] longer = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            // PeekNextBuffer gives the key that the next StoreNewChunk returns.
            long first = f.PeekNextBuffer();
            Assert.Equal(first, f.StoreNewChunk(longer, 0, longer.Length));
            long second = f.StoreNewChunk(new byte[] { 1, 2 }, 0, 2);
            // The overload that takes a key rewrites the chunk under the same key, first shrinking
            // it to 1 byte, then growing it to bytes 10 to 159 of the data.
            f.StoreNewChunk(first, new byte[] { 5 }, 0, 1);
            Assert.Equal(new byte[] { 5 }, f.GetChunk(first));
            f.StoreNewChunk(first, longer, 10, 150);
            Assert.Equal(longer.Skip(10).Take(150), f.GetChunk(first));

            // The same key is freed twice, yet it is handed out only once. The next store returns
            // it, and PeekNextBuffer then points somewhere else.
            f.DeallocateBuffer(second, true);
            f.DeallocateBuffer(second, true);
            Assert.Equal(second, f.StoreNewChunk(new byte[] { 3 }, 0, 1));
            Assert.NotEqual(second, f.PeekNextBuffer());

            // Reopening from a copy of the stream's bytes must keep both chunks under their keys.
            LinkedFile again = LinkedFile.SetupFromExistingStream(new MemoryStream(ms.ToArray()), 0);
            Assert.Equal(longer.Skip(10).Take(150), again.GetChunk(first));
            Assert.Equal(new byte[] { 3 }, again.GetChunk(second));
        }

        [Fact]
        public void LargeLinkHubKeepsItsRelatedIds()
        {
            LargeLinkHub h = new LargeLinkHub { ID = new byte[] { 1, 2, 3 }, LocIndex = 4 };
            // 300 related IDs of 4 bytes each.
            for (int i = 0; i < 300; i++) h.RelatedIds.Add(BitConverter.GetBytes(i));
            string err;
            byte[] buf = h.Serialize(1, 8, out err);
            LargeLinkHub back = new LargeLinkHub();
            back.Deserialize(buf, 1, out err);
            // Deserializing at offset 1 must give back every related ID in order, plus LocIndex.
            Assert.Equal(h.RelatedIds, back.RelatedIds);
            Assert.Equal(4, back.LocIndex);
            // GetInstance must recognize the serialized buffer as a LargeLinkHub.
            Assert.IsType<LargeLinkHub>(LinkBase.GetInstance(buf, 0));
        }
    }
}
