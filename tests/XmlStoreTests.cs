/*
 * Checks the XML-backed resource store, mostly through a UniStrResBuilder made by StoreFixture
 * with ResStorageType.Xml, and once directly through UniResXmlStore. Each test creates a store
 * file under its own name, then fills it by passing source lines to Process or by adding items. It
 * then checks counts, lookups, translations, page loading and saving, and removal. StorageAbort
 * must return the store to its last StorageCommit, or to empty before any commit. Reopening with
 * LoadDatabase or ReadDatabase checks what reached the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;
using GarreLix.Resources.Storage;
using Xunit;

namespace ResourceStorage.Tests
{
    /// <summary>
    /// One StoreFixture is shared by every test in the class, which is why each test picks a
    /// different file name.
    /// </summary>
    public class XmlStoreTests : IClassFixture<StoreFixture>
    {
        readonly StoreFixture f;
        public XmlStoreTests(StoreFixture f) { this.f = f; }

        [Fact]
        public void TextJobsOnTheXmlStore()
        {
            string path = f.Path_("texts.xunires");
            UniStrResBuilder b = f.Builder(ResStorageType.Xml);
            b.CreateDatabase(path);
            f.NoErrors(b);
            string hello = StoreFixture.TextID("Hello");
            // The two literals become separate items. The returned line wraps "Hello" in
            // Get_UNI_STR_RES with its text ID.
            string line = f.Process(b, "label = \"Hello\" + \"World\";");
            Assert.Contains("Get_UNI_STR_RES(_T(\"" + hello + "\"),_T(\"Hello\"))", line);
            b.GetPreprocessed(f.Preprocessed("OK", "Hello"), "page1");
            f.NoErrors(b);
            // The three English items are Hello, World and OK.
            Assert.Equal(3, b.ItemCount(f.En));
            Assert.True(b.ItemExists("en-US", "page1", StoreFixture.TextID("OK")));

            f.Translate(b, "Hello", "Hallo");
            Assert.Equal("Hallo", b.FindText("de-DE", "p", hello).Text);
            Assert.Equal(3, b.ItemCount(f.En));
            Assert.Equal(1, b.ItemCount(f.De));
            // Locale -1 counts all locales: 3 English plus 1 German gives 4.
            Assert.Equal(4, b.ItemCount(-1));
            // ListItems returns the item of every locale for one ID.
            Assert.Equal(new[] { "Hallo", "Hello" }, b.ListItems("p", hello).Select(i => ((ResStrItem)i).Text).OrderBy(t => t));
            Assert.Empty(b.ListItems("p", StoreFixture.TextID("absent")));

            ResStrItem seed = b.FindText("en-US", "p", hello);
            seed.ContentType = "text/html";
            // A content type set on the seed is also seen on its German translation.
            b.UpdateContentType(seed, "text/html");
            Assert.Equal("text/html", b.FindText("de-DE", "p", hello).ContentType);
            // A changed seed gets a new ID. Calling UpdateResID again with that ID returns it
            // unchanged.
            string other = b.UpdateResID(seed);
            Assert.NotEqual(hello, other);
            Assert.Equal(other, b.UpdateResID(new ResStrItem { ID = other, LocID = f.En, Seed = true }));

            StoreMatchState state;
            string[] pages = b.GetPages("en-US", null, out state);
            Assert.Equal(StoreMatchState.HasMatch, state);
            Hashtable table = null, m;
            // The table is passed as null and comes back filled, keyed by ID, so the German item
            // can be edited and saved.
            b.LoadPageItems("de-DE", pages.Single(), ref table, null, out m);
            ResStrItem hallo = (ResStrItem)table[hello];
            hallo.Text = "Hallo!";
            b.SavePage("de-DE", pages.Single(), table);
            f.NoErrors(b);
            Assert.Equal("Hallo!", b.FindText("de-DE", "p", hello).Text);

            Hashtable data = null;
            // The extra false argument leads the XML store to log exactly this one binary-data
            // error.
            b.LoadPageItems("en-US", pages.Single(), ref data, null, out m, false);
            Assert.Equal("binary data can not be handled by xml store...", b.Errors.OfType<DBMessages>().Single().Error);

            // Both removals happen after this commit, so StorageAbort must bring back the German
            // text and the OK item.
            b.StorageCommit();
            b.RemovePageItem(hallo, pages.Single(), hello);
            Assert.Null(b.FindText("de-DE", "p", hello));
            ResStrItem ok = b.FindText("en-US", "p", StoreFixture.TextID("OK"));
            b.RemovePageItem(ok, pages.Single(), ok.ID);
            Assert.False(b.ItemExists(f.En, "p", ok.ID));
            b.StorageAbort();
            Assert.Equal("Hallo!", b.FindText("de-DE", "p", hello).Text);
            Assert.True(b.ItemExists(f.En, "p", ok.ID));
            b.Shutdown();

            b = f.Builder(ResStorageType.Xml);
            // LoadDatabase must see the committed "Hallo!". ReadDatabase below must also find the
            // seed texts.
            b.LoadDatabase(path);
            Assert.Equal("Hallo!", b.FindText("de-DE", "p", hello).Text);
            b.Shutdown();
            b = f.Builder(ResStorageType.Xml);
            b.ReadDatabase(path);
            Assert.Equal("World", b.FindText("en-US", "p", StoreFixture.TextID("World")).Text);
            b.Shutdown();
        }

        [Fact]
        public void AbortBeforeTheFirstCommitLeavesAnEmptyStore()
        {
            UniStrResBuilder b = f.Builder(ResStorageType.Xml);
            b.CreateDatabase(f.Path_("draft.xunires"));
            b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("Draft"), LocID = f.En, Seed = true, Text = "Draft" });
            f.NoErrors(b);
            // No commit came before, so the abort leaves the store with no items at all.
            b.StorageAbort();
            Assert.Equal(0, b.ItemCount(-1));
            b.Shutdown();
        }

        [Fact]
        public void APageListedBeforeAnAbortGivesTheCommittedTexts()
        {
            UniStrResBuilder b = f.Builder(ResStorageType.Xml);
            b.CreateDatabase(f.Path_("listed.xunires"));
            f.Process(b, "a(\"One\", \"Two\");");
            b.StorageCommit();
            StoreMatchState state;
            string page = b.GetPages("en-US", null, out state).Single();
            // An uncommitted update to a page that was listed before the abort.
            b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("One"), LocID = f.En, Seed = true, Text = "One CHANGED", Update = true });
            f.NoErrors(b);
            b.StorageAbort();
            Hashtable table = null, m;
            b.LoadPageItems("en-US", page, ref table, null, out m);
            // After the abort, loading the page gives the committed texts.
            Assert.Equal(new[] { "One", "Two" }, table.Values.Cast<ResStrItem>().Select(i => i.Text).OrderBy(t => t));
            b.Shutdown();
        }

        [Fact]
        public void RemovingTheOnlyItemOfABlockRemovesItsKey()
        {
            UniResXmlStore x = UniResXmlStore.Initialize(f.Path_("only.xunires"), null);
            DBMessages msg;
            foreach (string t in new[] { "One", "Two" })
                x.AddTextRes(new ResStrItem { ID = StoreFixture.TextID(t), LocID = f.En, Seed = true, Text = t, Note = "note of " + t }, out msg);
            // The items were added in order, so their notes sit under keys 1 and 2. Removing One
            // must drop key 1 and leave Two's note at key 2.
            x.RemoveItem(x.GetText(new ResStrItem { ID = StoreFixture.TextID("One"), LocID = f.En }), false, out msg);
            Assert.Null(msg);
            Assert.Empty(x.GetTextResComments(1));
            Assert.Equal("note of Two", x.GetTextResComments(2).Single().CmtText);
            x.ShutDown();
        }

        [Fact]
        public void APageOfAQueryHoldsEachFoundItemUnderItsID()
        {
            UniStrResBuilder b = f.Builder(ResStorageType.Xml);
            b.CreateDatabase(f.Path_("query.xunires"));
            f.Process(b, "a(\"One\", \"Two\");");
            string[] ids = { StoreFixture.TextID("One"), StoreFixture.TextID("Two") };
            StoreMatchState state;
            // An IdList query gives one page that holds both found items, each under its own ID.
            string page = b.GetPages("en-US", new IdList(ids), out state).Single();
            Hashtable table = null, m;
            b.LoadPageItems("en-US", page, ref table, null, out m);
            Assert.Equal(new[] { "One", "Two" }, ids.Select(id => ((ResStrItem)table[id]).Text));
            b.Shutdown();
        }

        [Fact]
        public void ANameWithoutTheExtensionOpensTheSameStore()
        {
            string path = f.Path_("noext");
            UniStrResBuilder b = f.Builder(ResStorageType.Xml);
            b.CreateDatabase(path);
            f.Process(b, "a(\"One\", \"Two\");");
            b.Shutdown();
            // Opening by the plain name and by the name with .xunires must reach the same two-item
            // store.
            foreach (string name in new[] { path, path + ".xunires" })
            {
                b = f.Builder(ResStorageType.Xml);
                b.LoadDatabase(name);
                Assert.Equal(2, b.ItemCount(-1));
                b.Shutdown();
            }
        }

        [Fact]
        public void RemovingAnItemKeepsTheOtherItemsFoundByTheirKeys()
        {
            UniStrResBuilder b = f.Builder(ResStorageType.Xml);
            b.CreateDatabase(f.Path_("paths.xunires"));
            f.Process(b, "a(\"One\", \"Two\", \"Three\");");
            f.Translate(b, "One", "Eins");
            f.Translate(b, "Two", "Zwei");
            f.Translate(b, "Three", "Drei");
            // Keys are given in order: 1-3 the seeds, 4-6 the translations.
            b.RemovePageItem(b.FindText("de-DE", "p", StoreFixture.TextID("One")), "p", "");
            // After the German One is removed, key 5 still gives Two's note, so the other keys are
            // not shifted.
            Assert.Equal("note of Two", b.GetTextResComments(5).Single().CmtText);
            ResStrItem two = b.FindText("en-US", "p", StoreFixture.TextID("Two"));
            b.RemovePageItem(b.FindText("de-DE", "p", two.ID), "p", "");
            b.RemovePageItem(two, "p", "");
            // After both Two items are removed, key 6 still maps to Three's note.
            Assert.Equal("note of Three", b.GetTextResComments(6).Single().CmtText);
            b.Shutdown();
        }
    }
}
