/*
 * Tests moving store contents between the lite and XML store types with ExportResources and
 * ImportResources, then reading each result back through a new builder. Several tests start from
 * Filled, which processes one line with three literals and translates two of them into de-DE, so
 * such a store holds three en-US seeds and two translations. Items turns a store into sorted "text
 * culture seed" strings, so one assert can compare it with Expected. IdList stands in for a query
 * result, so an export can be limited to the families whose IDs it lists. Every path comes from
 * the shared fixture folder, so each test uses its own file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;
using Xunit;

namespace ResourceStorage.Tests
{
    /// <summary>
    /// A caller's query result over a list of item IDs.
    /// </summary>
    class IdList : IResEnum
    {
        /// <summary>
        /// The IDs in the order given, decoded from hex; this is the order the enumeration yields
        /// them in.
        /// </summary>
        readonly List<byte[]> ids;
        /// <summary>
        /// Position of the current ID in ids: GetFirst resets it, NextItem advances it and StartAt
        /// sets it.
        /// </summary>
        int at;
        public IdList(params string[] hex) { ids = hex.Select(Utils.HexDecode).ToList(); }
        /// <summary>
        /// Restarts at the first ID; ids[0] throws if the list is empty.
        /// </summary>
        public ResItemIndex GetFirst() { at = 0; return new ResItemIndex { resid = ids[0] }; }
        /// <summary>
        /// Moves to the next ID and returns false once the list is used up, leaving idx as it was;
        /// for three IDs, GetFirst and two NextItem calls yield all three, and a third call returns
        /// false.
        /// </summary>
        public bool NextItem(ref ResItemIndex idx)
        {
            if (++at >= ids.Count) return false;
            idx = new ResItemIndex { resid = ids[at] };
            return true;
        }
        /// <summary>
        /// Positions on the listed ID whose hex form equals idx's ID, comparing hex strings because
        /// byte arrays compare by reference; when the ID is not listed, at becomes -1 and false is
        /// returned.
        /// </summary>
        public bool StartAt(ref ResItemIndex idx, bool findNext)
        {
            string want = Utils.HexEncode(idx.resid);
            at = ids.FindIndex(i => Utils.HexEncode(i) == want);
            return at >= 0;
        }
        public int Count() { return ids.Count; }
    }

    public class ExportImportTests : IClassFixture<StoreFixture>
    {
        readonly StoreFixture f;
        public ExportImportTests(StoreFixture f) { this.f = f; }

        static readonly string[] Texts = { "One", "Two", "Three" };

        /// <summary>
        /// Builds a committed store of the given type: one processed line adds the seeds One, Two
        /// and Three in en-US, and two translations add Eins and Zwei in de-DE, five items in all.
        /// The builder is returned open, so the caller must shut it down.
        /// </summary>
        UniStrResBuilder Filled(ResStorageType type, string path)
        {
            UniStrResBuilder b = f.Builder(type);
            b.CreateDatabase(path);
            f.Process(b, "a(\"One\", \"Two\", \"Three\");");
            f.Translate(b, "One", "Eins");
            f.Translate(b, "Two", "Zwei");
            b.StorageCommit();
            return b;
        }

        /// <summary>
        /// Every item of the open store as "text culture seed", read back through its families.
        /// </summary>
        List<string> Items(UniStrResBuilder b)
        {
            // A text whose en-US seed is not found adds nothing, so a family left out of an export
            // is simply absent; every found family lists all its cultures. Sorting makes the
            // result independent of the order the store returns items in.
            return Texts.SelectMany(t => b.FindText("en-US", "p", StoreFixture.TextID(t)) == null ? new ResItemBase[0] : b.ListItems("p", StoreFixture.TextID(t)))
                .Cast<ResStrItem>().Select(i => i.Text + " " + i.LocID + " " + i.Seed).OrderBy(s => s).ToList();
        }

        /// <summary>
        /// The items Filled stores: three en-US seeds, plus the two de-DE translations when
        /// translations is true, in the same sorted form that Items gives.
        /// </summary>
        List<string> Expected(bool translations)
        {
            List<string> l = Texts.Select(t => t + " " + f.En + " True").ToList();
            if (translations) l.AddRange(new[] { "Eins " + f.De + " False", "Zwei " + f.De + " False" });
            return l.OrderBy(s => s).ToList();
        }

        [Fact]
        public void ExportLiteToXmlAndXmlToLiteWithProgress()
        {
            UniStrResBuilder lite = Filled(ResStorageType.UniResLite, f.Path_("from"));
            List<decimal> progress = new List<decimal>();
            // Each reported percentage is kept so the test can check that the export ends at 100.
            lite.Progress += (task, unit, total, per) => progress.Add(per);
            lite.ExportResources(f.Path_("to.xunires"), ResStorageType.Xml, true, null, null, false);
            f.NoErrors(lite);
            Assert.Equal(100, progress.Last());
            lite.Shutdown();

            UniStrResBuilder xml = f.Builder(ResStorageType.Xml);
            xml.LoadDatabase(f.Path_("to.xunires"));
            Assert.Equal(Expected(true), Items(xml));
            // Five items, three seeds and two translations: with -1 the count covers both
            // cultures.
            Assert.Equal(5, xml.ItemCount(-1));

            // Only the chosen cultures, with the seeds.
            xml.ExportResources(f.Path_("back"), ResStorageType.UniResLite, true, new[] { f.En }, null, false);
            f.NoErrors(xml);
            xml.Shutdown();
            UniStrResBuilder back = f.Builder(ResStorageType.UniResLite);
            back.LoadDatabase(f.Path_("back"));
            // Limiting the export to en-US keeps the three seeds and drops both translations, so
            // three items remain.
            Assert.Equal(Expected(false), Items(back));
            Assert.Equal(3, back.ItemCount(-1));
            back.Shutdown();
        }

        [Fact]
        public void ExportInBatchesKeepsEveryFamilyWithItsSeed()
        {
            UniStrResBuilder lite = f.Builder(ResStorageType.UniResLite);
            lite.CreateDatabase(f.Path_("batches"));
            // Twenty-five families, each with an en-US seed and a de-DE translation, give the 50
            // items checked after the round trip.
            for (int i = 0; i < 25; i++)
            {
                f.Process(lite, "t(\"text " + i + "\");");
                f.Translate(lite, "text " + i, "Text " + i);
            }
            lite.ExportResources(f.Path_("batches.xunires"), ResStorageType.Xml, true, null, null, false);
            f.NoErrors(lite);
            lite.Shutdown();
            UniStrResBuilder xml = f.Builder(ResStorageType.Xml);
            xml.LoadDatabase(f.Path_("batches.xunires"));
            Assert.Equal(50, xml.ItemCount(-1));
            for (int i = 0; i < 25; i++)
            {
                // Each family must keep the seed flag on its en-US item and its own translation,
                // so no family loses its seed or takes another's text.
                Assert.True(xml.FindText("en-US", "p", StoreFixture.TextID("text " + i)).Seed);
                Assert.Equal("Text " + i, xml.FindText("de-DE", "p", StoreFixture.TextID("text " + i)).Text);
            }
            xml.Shutdown();
        }

        [Fact]
        public void ExportOfTheFamiliesThatAQueryFound()
        {
            UniStrResBuilder lite = Filled(ResStorageType.UniResLite, f.Path_("query"));
            // The query lists Two, an ID that no stored family has, and Three. Only the two known
            // families are exported: Two's family brings its Zwei translation, while One and Eins
            // stay behind.
            lite.ExportResources(f.Path_("query.xunires"), ResStorageType.Xml, true, null, new IdList(StoreFixture.TextID("Two"), "ffffffffffffffffffffffffffffffff", StoreFixture.TextID("Three")), false);
            f.NoErrors(lite);
            lite.Shutdown();
            UniStrResBuilder xml = f.Builder(ResStorageType.Xml);
            xml.LoadDatabase(f.Path_("query.xunires"));
            Assert.Equal(new[] { "Three " + f.En + " True", "Two " + f.En + " True", "Zwei " + f.De + " False" }, Items(xml));
            xml.Shutdown();
        }

        [Fact]
        public void AnEmptyStoreExportsAndImportsNothing()
        {
            UniStrResBuilder lite = f.Builder(ResStorageType.UniResLite);
            lite.CreateDatabase(f.Path_("empty"));
            // Exporting an empty store and importing that file back must both finish without
            // messages and leave the count at zero.
            lite.ExportResources(f.Path_("empty.xunires"), ResStorageType.Xml, true, null, null, false);
            f.NoErrors(lite);
            lite.ImportResources(f.Path_("empty.xunires"), ResStorageType.Xml, null, false);
            f.NoErrors(lite);
            Assert.Equal(0, lite.ItemCount(-1));
            lite.Shutdown();
        }

        [Fact]
        public void ImportIntoOpenStoresUpdatesOnlyWhenAsked()
        {
            // Two source stores with the same content, one of each type, are built and closed so
            // they can be imported by path.
            Filled(ResStorageType.UniResLite, f.Path_("src")).Shutdown();
            Filled(ResStorageType.Xml, f.Path_("src.xunires")).Shutdown();

            UniStrResBuilder xml = f.Builder(ResStorageType.Xml);
            xml.CreateDatabase(f.Path_("dest.xunires"));
            f.Process(xml, "b(\"One\");");
            f.Translate(xml, "One", "Ein");
            // With the last argument false, the import adds what is missing but keeps existing
            // items: One keeps its de-DE text Ein, while Two gains Zwei.
            xml.ImportResources(f.Path_("src"), ResStorageType.UniResLite, null, false);
            f.NoErrors(xml);
            Assert.Equal("Ein", xml.FindText("de-DE", "p", StoreFixture.TextID("One")).Text);
            Assert.Equal("Zwei", xml.FindText("de-DE", "p", StoreFixture.TextID("Two")).Text);
            // With the last argument true, the same import overwrites, so One's translation
            // becomes Eins.
            xml.ImportResources(f.Path_("src"), ResStorageType.UniResLite, null, true);
            Assert.Equal("Eins", xml.FindText("de-DE", "p", StoreFixture.TextID("One")).Text);
            xml.Shutdown();

            UniStrResBuilder lite = f.Builder(ResStorageType.UniResLite);
            lite.CreateDatabase(f.Path_("dest"));
            lite.ImportResources(f.Path_("src.xunires"), ResStorageType.Xml, null, false);
            f.NoErrors(lite);
            Assert.Equal(Expected(true), Items(lite));

            // Exporting to the remote SOAP type is refused: the builder records exactly one
            // DBMessages error, and no file whose name starts with remote is written.
            lite.ExportResources(f.Path_("remote"), ResStorageType.RemoteSOAP, true, null, null, false);
            Assert.StartsWith("One should do it the other way around", lite.Errors.OfType<DBMessages>().Single().Error);
            Assert.Empty(Directory.GetFiles(f.Dir, "remote*"));
            lite.Shutdown();
        }
    }
}
