/*
 * Tests the two index trees, IndexTTree and IndexTreeRoot over PlainNodeSetProvider, which map
 * byte-array keys to LinkBase entries. Each test adds keys, deletes or searches some of them, then
 * walks every key with GetFirstKey and NextKey to check order and count. BothTrees returns both
 * trees as dynamic, so one test body runs against each through members of the same name. Tests
 * that call Init set small split settings so that a few dozen keys force splits and merges, and a
 * finally block sets them back to -1 and 100 because they are static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreLix.BPlusTree64;
using GarreLix.FileSystem.Indexing;
using GarreLix.FileSystem.Indexing.IndexTree;
using Xunit;

// The split settings of the trees are static: the tests that change them must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResourceStorage.Tests
{
    public class IndexTreeTests
    {
        /// <summary>
        /// Lets a key be written as a list of byte values.
        /// </summary>
        static byte[] Key(params byte[] b) { return b; }

        /// <summary>
        /// Lists every key as hex in the order the tree yields them, so a whole tree can be
        /// compared in one assert; an empty tree gives an empty list.
        /// </summary>
        static List<string> Keys(IndexTTree t)
        {
            List<string> l = new List<string>();
            for (byte[] k = t.GetFirstKey(); k != null; k = t.NextKey()) l.Add(IndexTTree.HexEncode(k, 0));
            return l;
        }

        [Fact]
        public void InMemoryTreeKeepsKeysInOrderAndAbortRestoresLastCommit()
        {
            IndexTTree t = new IndexTTree();
            // LocIndex is the key's last byte, so the later SearchLink for 1,2,3,5 must return 5.
            foreach (byte[] k in new[] { Key(3, 1, 9, 9), Key(1, 2, 3, 4), Key(2, 0, 0, 1), Key(1, 2, 3, 5) })
                t.Add(new LinkBase { ID = k, LocIndex = k[3] });

            // Though added out of order, the keys come back sorted byte by byte, first byte first.
            Assert.Equal(new[] { "01020304", "01020305", "02000001", "03010909" }, Keys(t));
            Assert.True(t.Search(Key(2, 0, 0, 1)));
            Assert.Equal(5, t.SearchLink(Key(1, 2, 3, 5)).LocIndex);
            // A key that differs from a stored one only in its last byte is not found.
            Assert.Null(t.SearchLink(Key(2, 0, 0, 2)));

            // Deleting one of the four keys leaves three.
            t.Delete(Key(1, 2, 3, 4));
            Assert.False(t.Search(Key(1, 2, 3, 4)));
            Assert.Equal(3, Keys(t).Count);

            // Abort removes what was added since the last commit and brings back what was deleted.
            t.Abort();
            // No commit was made since the four adds, so the abort undoes all of them and the
            // delete too, leaving nothing.
            Assert.Empty(Keys(t));
        }
    
        static IEnumerable<dynamic> BothTrees()
        {
            // Both trees are returned as dynamic so the tests can call members of the same name on
            // either type.
            return new dynamic[] { new IndexTTree(), new IndexTreeRoot<PlainNodeSetProvider>() };
        }

        /// <summary>
        /// Counts keys the same way Keys lists them, for either tree.
        /// </summary>
        static int Count(dynamic t)
        {
            int c = 0;
            for (byte[] k = t.GetFirstKey(); k != null; k = t.NextKey()) c++;
            return c;
        }

        [Fact]
        public void LeafScanComparesEveryByteBeforeTheOneThatDiffers()
        {
            // A+01 and B+24 share a leaf: A and B differ early but share the byte before the last.
            byte[] a01 = new byte[15], b24 = new byte[15], a24 = new byte[15];
            // Here a01 and a24 differ only at byte 14 (1 against 0x24), and b24 and a24 differ
            // only at byte 3 (2 against 1); all three have 5 at byte 13.
            a01[3] = a24[3] = 1; b24[3] = 2;
            a01[13] = b24[13] = a24[13] = 5;
            a01[14] = 1; b24[14] = a24[14] = 0x24;
            foreach (dynamic t in BothTrees())
            {
                t.Add(new LinkBase { ID = a01, LocIndex = 1 });
                t.Add(new LinkBase { ID = b24, LocIndex = 2 });
                // a24 has the same last two bytes as b24, so a search that checked only the end of
                // the key would find it; it must be absent until it is added.
                Assert.False(t.Search(a24));
                Assert.Null(t.SearchLink(a24));
                t.Add(new LinkBase { ID = a24, LocIndex = 3 });
                Assert.Equal(2, t.SearchLink(b24).LocIndex);
                // After a24 is added, it and b24 each keep their own LocIndex, 3 and 2.
                Assert.Equal(3, t.SearchLink(a24).LocIndex);
                Assert.Equal(3, Count(t));
                // Keys of another length are passed over, the last one too.
                Assert.False(t.Search(a01.Concat(new byte[] { 0 }).ToArray()));
            }
        }

        [Fact]
        public void DeleteAfterASplitKeepsTheOtherKeys()
        {
            // Small split settings make 40 keys split leaves; the finally block sets them back for
            // the other tests.
            IndexTTree.Init(3, 8);
            IndexTreeRoot<PlainNodeSetProvider>.Init(3, 8);
            try
            {
                // Ten ids with four variants each, that differ in their last byte only, in one leaf.
                Random rnd = new Random(5);
                List<byte[]> keys = new List<byte[]>();
                for (int i = 0; i < 40; i++)
                {
                    byte[] k = new byte[20];
                    // Every fourth key starts a group with new random bytes and the prefix 7,7,7,
                    // and the next three copy it; byte 19 is then set to the key's place in its
                    // group, 0 to 3.
                    if (i % 4 == 0) { rnd.NextBytes(k); k[0] = k[1] = k[2] = 7; }
                    else Array.Copy(keys[i - 1], k, 20);
                    k[19] = (byte)(i % 4);
                    keys.Add(k);
                }
                foreach (dynamic t in BothTrees())
                {
                    foreach (byte[] k in keys) t.Add(new LinkBase { ID = k });
                    // Deletes keys 0, 5, ..., 35, eight in all, so 32 remain, and exactly the
                    // indexes divisible by 5 are gone.
                    for (int i = 0; i < 40; i += 5) t.Delete(keys[i]);
                    Assert.Equal(32, Count(t));
                    for (int i = 0; i < 40; i++) Assert.Equal(i % 5 != 0, t.Search(keys[i]));
                }

                // A child that split after its parent did has no list when a delete in a sibling
                // leaf asks that parent to merge.
                keys.Clear();
                // Twenty keys, added in this order: nine with byte 3 set to 10, nine with 1 and
                // two with 5, all after the prefix 7,7,7.
                foreach (int third in Enumerable.Repeat(10, 9).Concat(Enumerable.Repeat(1, 9)).Concat(new[] { 5, 5 }))
                {
                    byte[] k = new byte[20];
                    rnd.NextBytes(k);
                    k[0] = k[1] = k[2] = 7;
                    k[3] = (byte)third;
                    keys.Add(k);
                }
                foreach (dynamic t in BothTrees())
                {
                    foreach (byte[] k in keys) t.Add(new LinkBase { ID = k });
                    // Deletes the last key added, one of the two with byte 3 equal to 5, leaving
                    // 19.
                    t.Delete(keys[19]);
                    Assert.Equal(19, Count(t));
                }
            }
            finally
            {
                IndexTTree.Init(-1, 100);
                IndexTreeRoot<PlainNodeSetProvider>.Init(-1, 100);
            }
        }

        [Fact]
        public void FirstKeyAfterGivesTheNextKeyInOrderAfterSplits()
        {
            IndexTTree.Init(3, 8);
            IndexTreeRoot<PlainNodeSetProvider>.Init(3, 8);
            try
            {
                Random rnd = new Random(7);
                List<byte[]> keys = new List<byte[]>();
                for (int i = 0; i < 300; i++)
                {
                    byte[] k = new byte[6];
                    rnd.NextBytes(k);
                    // Limiting the first two bytes to 0..2 packs 300 six-byte keys under few
                    // prefixes, so many share leaves and some may repeat.
                    k[0] = (byte)(k[0] % 3);
                    k[1] = (byte)(k[1] % 3);
                    keys.Add(k);
                }
                // The expected order: the distinct keys as hex, sorted ordinally; because every
                // key has six bytes, this matches byte order.
                List<string> sorted = keys.Select(k => IndexTTree.HexEncode(k, 0)).Distinct().OrderBy(h => h, StringComparer.Ordinal).ToList();
                foreach (dynamic t in BothTrees())
                {
                    foreach (byte[] k in keys) t.Add(new LinkBase { ID = k });
                    for (int i = 0; i < 300; i++)
                    {
                        byte[] probe = new byte[6];
                        rnd.NextBytes(probe);
                        probe[0] = (byte)(probe[0] % 3);
                        probe[1] = (byte)(probe[1] % 3);
                        string hex = IndexTTree.HexEncode(probe, 0);
                        // FirstKeyAfter must give the smallest stored key strictly greater than
                        // the probe, or null when none is greater; a probe equal to a stored key
                        // must skip that key.
                        byte[] next = t.FirstKeyAfter(probe);
                        Assert.Equal(sorted.FirstOrDefault(h => string.CompareOrdinal(h, hex) > 0), next == null ? null : IndexTTree.HexEncode(next, 0));
                    }
                }
            }
            finally
            {
                IndexTTree.Init(-1, 100);
                IndexTreeRoot<PlainNodeSetProvider>.Init(-1, 100);
            }
        }
    }
}
