using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreLix.BPlusTree64;
using GarreLix.FileSystem.Indexing;
using Xunit;

namespace ResourceStorage.Tests
{
    public class IndexTreeTests
    {
        static byte[] Key(params byte[] b) { return b; }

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
            foreach (byte[] k in new[] { Key(3, 1, 9, 9), Key(1, 2, 3, 4), Key(2, 0, 0, 1), Key(1, 2, 3, 5) })
                t.Add(new LinkBase { ID = k, LocIndex = k[3] });

            Assert.Equal(new[] { "01020304", "01020305", "02000001", "03010909" }, Keys(t));
            Assert.True(t.Search(Key(2, 0, 0, 1)));
            Assert.Equal(5, t.SearchLink(Key(1, 2, 3, 5)).LocIndex);
            Assert.Null(t.SearchLink(Key(2, 0, 0, 2)));

            t.Delete(Key(1, 2, 3, 4));
            Assert.False(t.Search(Key(1, 2, 3, 4)));
            Assert.Equal(3, Keys(t).Count);

            // Abort removes what was added since the last commit and brings back what was deleted.
            t.Abort();
            Assert.Empty(Keys(t));
        }
    }
}
