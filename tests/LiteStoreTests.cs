/*
 * Tests the lite store end to end: creating, filling, translating, paging, removing, aborting,
 * committing and reopening. Most of this runs through UniStrResBuilder, and a few tests use the
 * writer and reader directly. StoreFixture gives each test class one temporary folder, deleted on
 * Dispose, along with helpers. These build a builder for a store type with en-US as the seed
 * culture and de-DE as the translation, feed it source lines or preprocessed forms, and fail the
 * test on any recorded error or warning. Because xUnit shares the fixture across a class's tests,
 * each test opens its store under its own file name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;
using GarreLix.Resources.Storage;
using Xunit;

namespace ResourceStorage.Tests
{
    /// <summary>
    /// A builder over a new store of one type in a folder of its own, with en-US as the seed
    /// culture and de-DE as a translation.
    /// </summary>
    public class StoreFixture : IDisposable
    {
        /// <summary>
        /// A new folder for each fixture instance, so stores from one test class never meet those
        /// of another.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));
        public readonly int De = new System.Globalization.CultureInfo("de-DE").LCID;
        public readonly int En = new System.Globalization.CultureInfo("en-US").LCID;
        /// <summary>
        /// Matches a run of quoted literals, each captured in the str group; Process passes this
        /// match and its position to the builder together with the whole line.
        /// </summary>
        static readonly Regex Literals = new Regex("(?:[^\"]*(?<str>\"[^\"]*\"))+");

        public StoreFixture() { Directory.CreateDirectory(Dir); }
        /// <summary>
        /// Deletes the folder, with every store file in it, once the class's tests are done.
        /// </summary>
        public void Dispose() { Directory.Delete(Dir, true); }

        public string Path_(string name) { return Path.Combine(Dir, name); }

        /// <summary>
        /// A new builder on the fixture folder, with en-US as the seed culture and both cultures
        /// registered, set up to write the given store type.
        /// </summary>
        public UniStrResBuilder Builder(ResStorageType type)
        {
            UniStrResBuilder b = new UniStrResBuilder(Dir, "en-US");
            b.SetCultures(new[] { new ACulture { Code = "en-US" }, new ACulture { Code = "de-DE" } });
            b.SetWriter(type);
            return b;
        }

        /// <summary>
        /// Runs one source line through the builder as if it came from page, returns the line as
        /// rewritten, and fails on any message; newstring starts as the original line.
        /// </summary>
        public string Process(UniStrResBuilder b, string line, string page = "page1")
        {
            Match m = Literals.Match(line);
            string newstring = line;
            bool refresh = false;
            b.Process(page, null, m, m.Index, null, line, ref newstring, ref refresh);
            NoErrors(b);
            return newstring;
        }

        /// <summary>
        /// Derives a text's ID through Utils.GetTextID with no raw bytes given; the tests build
        /// every expected ID this way.
        /// </summary>
        public static string TextID(string text)
        {
            byte[] raw = null;
            return Utils.GetTextID(ref text, ref raw);
        }

        public void NoErrors(UniStrResBuilder b)
        {
            // The Error and Warning of each message are joined, so the assert fails when any
            // message carries either one, and it prints them all.
            Assert.Equal("", string.Join("\n", b.Errors.OfType<DBMessages>().Select(m => m.Error + m.Warning)));
        }

        public void Translate(UniStrResBuilder b, string text, string translation)
        {
            // A de-DE item under the ID of the given seed text, with a note named after that text.
            ResStrItem t = new ResStrItem { ID = TextID(text), LocID = De, Text = translation, Note = "note of " + text };
            b.UpdateText(t);
            NoErrors(b);
        }

        /// <summary>
        /// A form whose first text is a control's and the others menu entries'.
        /// </summary>
        public XmlDocument Preprocessed(params string[] texts)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<form type='class'><resource><control/><menu/></resource></form>");
            for (int i = 0; i < texts.Length; i++)
            {
                // Each text becomes a text element carrying its ID as guid and the text as CDATA.
                XmlElement t = doc.CreateElement("text");
                t.SetAttribute("guid", TextID(texts[i]));
                t.AppendChild(doc.CreateCDataSection(texts[i]));
                doc.SelectSingleNode(i == 0 ? "//control" : "//menu").AppendChild(t);
            }
            return doc;
        }
    }

    public class LiteStoreTests : IClassFixture<StoreFixture>
    {
        readonly StoreFixture f;
        public LiteStoreTests(StoreFixture f) { this.f = f; }

        [Fact]
        public void CreateProcessTranslateCommitAndReopen()
        {
            string path = f.Path_("create");
            UniStrResBuilder b = f.Builder(ResStorageType.UniResLite);
            b.CreateDatabase(path);
            f.NoErrors(b);
            // Creating a lite store writes two files next to the given path, one with the suffix
            // .didxl and one with .datal.
            Assert.True(File.Exists(path + ".didxl") && File.Exists(path + ".datal"));

            string hello = StoreFixture.TextID("Hello"), world = StoreFixture.TextID("World");
            string line = f.Process(b, "label = \"Hello\" + \"World\";");
            // Each literal is replaced by a Get_UNI_STR_RES call carrying its ID and its text.
            Assert.Equal("label = Get_UNI_STR_RES(_T(\"" + hello + "\"),_T(\"Hello\")) + Get_UNI_STR_RES(_T(\"" + world + "\"),_T(\"World\"));", line);
            // Processing a known text again gives the same ID and adds no item, so en-US still
            // holds two.
            Assert.Contains(hello, f.Process(b, "x(\"Hello\");"));
            Assert.True(b.HasString("\"Hello\"", "page1"));
            Assert.Equal(2, b.ItemCount(f.En));
            Assert.True(b.ItemExists("en-US", "page1", world));
            ResStrItem seed = b.FindText("en-US", "page1", hello);
            Assert.Equal("Hello", seed.Text);

            f.Translate(b, "Hello", "Hallo");
            Assert.Equal("Hallo", b.FindText("de-DE", "page1", hello).Text);
            // ListItems returns every culture of the family: the de-DE translation and the en-US
            // seed.
            Assert.Equal(new[] { "Hallo False", "Hello True" }, b.ListItems("page1", hello).Cast<ResStrItem>().Select(i => i.Text + " " + i.Seed).OrderBy(t => t));

            // Binary items go through UpdateData and come back with the same bytes, also after the
            // reopen below.
            b.UpdateData(new ResBinItem { ID = StoreFixture.TextID("icon"), LocID = f.En, Seed = true, RawData = new byte[] { 1, 2, 3 } });
            f.NoErrors(b);
            Assert.Equal(new byte[] { 1, 2, 3 }, ((ResBinItem)b.FindItem("en-US", "page1", StoreFixture.TextID("icon"))).RawData);

            b.StorageCommit();
            b.Shutdown();

            b = f.Builder(ResStorageType.UniResLite);
            b.LoadDatabase(path);
            f.NoErrors(b);
            Assert.Equal("Hallo", b.FindText("de-DE", "page1", hello).Text);
            Assert.Equal("World", b.FindText("en-US", "page1", world).Text);
            Assert.Equal(new byte[] { 1, 2, 3 }, ((ResBinItem)b.FindItem("en-US", "page1", StoreFixture.TextID("icon"))).RawData);
            b.Shutdown();
        }
    
        UniStrResBuilder Filled(string path)
        {
            UniStrResBuilder b = f.Builder(ResStorageType.UniResLite);
            b.CreateDatabase(path);
            // The first form adds OK and Cancel, and the second repeats OK without adding an item;
            // after the translation the store holds two en-US seeds and one de-DE item.
            b.GetPreprocessed(f.Preprocessed("OK", "Cancel"), "page1");
            f.NoErrors(b);
            b.GetPreprocessed(f.Preprocessed("OK"), "page1");
            f.NoErrors(b);
            f.Translate(b, "OK", "Gut");
            return b;
        }

        [Fact]
        public void PreprocessedTextsContentTypeAndResIDs()
        {
            UniStrResBuilder b = Filled(f.Path_("pre"));
            string ok = StoreFixture.TextID("OK");
            Assert.Equal(2, b.ItemCount(f.En));
            Assert.Equal("Cancel", b.FindText("en-US", "p", StoreFixture.TextID("Cancel")).Text);

            ResStrItem seed = b.FindText("en-US", "p", ok);
            b.UpdateContentType(seed, "text/html");
            f.NoErrors(b);
            // The content type is set on the seed and read back on the translation, so it applies
            // to the whole family.
            Assert.Equal("text/html", b.FindText("de-DE", "p", ok).ContentType);

            seed.Seed = true;
            // For an ID already in use, UpdateResID returns a different, unused ID that keeps the
            // first 28 characters; an unused ID is returned unchanged.
            string other = b.UpdateResID(seed);
            Assert.NotEqual(ok, other);
            Assert.Equal(ok.Substring(0, 28), other.Substring(0, 28));
            Assert.False(b.ItemExists(f.En, "p", other));
            ResStrItem free = new ResStrItem { ID = other, LocID = f.En, Seed = true };
            Assert.Equal(other, b.UpdateResID(free));

            // The family's culture-0 link keeps its seed culture.
            Exception e = Assert.Throws<Exception>(() => b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("Cancel"), LocID = f.De, Seed = true, Text = "Cancel" }));
            Assert.Equal("Changing seeding text culture is not allowed", e.Message);
            b.Shutdown();
        }

        [Fact]
        public void PagesListLoadSaveAndRemoveItems()
        {
            UniStrResBuilder b = Filled(f.Path_("pages"));
            // 150 texts on top of Filled's two seeds, plus the icon, make 153 en-US items, spread
            // over two pages.
            for (int i = 0; i < 150; i++) f.Process(b, "s(\"text " + i + "\");");
            b.UpdateData(new ResBinItem { ID = StoreFixture.TextID("icon"), LocID = f.En, Seed = true, RawData = new byte[] { 9 }, ContentType = "image/png" });

            StoreMatchState state;
            string[] pages = b.GetPages("en-US", null, out state);
            Assert.Equal(StoreMatchState.HasMatch, state);
            Assert.Equal(2, pages.Length);
            int count = 0;
            foreach (string page in pages)
            {
                Hashtable table = null;
                Hashtable multiples;
                ArrayList lookup = new ArrayList();
                // table is passed as null and is filled by the call; lookup gets one entry for
                // each text item in it.
                b.LoadPageItems("en-US", page, ref table, lookup, out multiples);
                f.NoErrors(b);
                count += table.Count;
                Assert.Equal(table.Values.OfType<ResStrItem>().Count(), lookup.Count);
            }
            Assert.Equal(153, count);

            Hashtable texts = null, datas = null, m;
            // The last argument picks the item kind: true gives only texts, and false only binary
            // items.
            b.LoadPageItems("en-US", pages[0], ref texts, null, out m, true);
            b.LoadPageItems("en-US", pages[0], ref datas, null, out m, false);
            Assert.All(texts.Values.Cast<ResItemBase>(), i => Assert.IsType<ResStrItem>(i));
            Assert.All(datas.Values.Cast<ResItemBase>(), i => Assert.IsType<ResBinItem>(i));

            // A text changed in the page's table is stored by SavePage.
            string ok = StoreFixture.TextID("OK");
            Hashtable de = null;
            // Finds the page holding OK by loading each page in de-DE until one contains its ID.
            string okPage = pages.First(p => { Hashtable t = null; Hashtable mm; b.LoadPageItems("de-DE", p, ref t, null, out mm); return t.ContainsKey(ok); });
            b.LoadPageItems("de-DE", okPage, ref de, null, out m);
            ResStrItem gut = (ResStrItem)de[ok];
            Assert.Equal(ResItemTransaction.Reversible, gut.TransactMode);
            gut.Text = "Sehr gut";
            // Text and Update are set before SavePage, which must store the new text and leave
            // Modified false.
            gut.Update = true;
            b.SavePage("de-DE", okPage, de);
            f.NoErrors(b);
            Assert.False(gut.Modified);
            Assert.Equal("Sehr gut", b.FindText("de-DE", "p", ok).Text);

            // Removing a translation removes that culture alone; removing a seed, the family.
            b.RemovePageItem(gut, okPage, ok);
            Assert.Null(b.FindText("de-DE", "p", ok));
            Assert.Equal("OK", b.FindText("en-US", "p", ok).Text);
            ResStrItem seed = b.FindText("en-US", "p", ok);
            Assert.True(seed.Seed);
            b.RemovePageItem(seed, okPage, ok);
            Assert.Null(b.FindText("en-US", "p", ok));
            Assert.False(b.ItemExists(f.En, "p", ok));
            // The 153 en-US items and Gut made 154; removing Gut and then the OK seed leaves 152.
            Assert.Equal(152, b.ItemCount(-1));
            b.Shutdown();
        }

        UniStrResBuilder WithTexts(ResStorageType type, string name, int count)
        {
            UniStrResBuilder b = f.Builder(type);
            // Xml stores get the .xunires suffix, and the type name goes into the file name, so
            // both cases of a theory can share the fixture folder.
            b.CreateDatabase(f.Path_(name + type + (type == ResStorageType.Xml ? ".xunires" : "")));
            for (int i = 0; i < count; i++) f.Process(b, "s(\"text " + i + "\");");
            b.StorageCommit();
            return b;
        }

        Hashtable PageItems(UniStrResBuilder b, string page)
        {
            // Loads one page of en-US items as a table keyed by ID, failing on any message.
            Hashtable table = null, m;
            b.LoadPageItems("en-US", page, ref table, null, out m);
            f.NoErrors(b);
            return table;
        }

        [Theory]
        [InlineData(ResStorageType.UniResLite)]
        [InlineData(ResStorageType.Xml)]
        public void AFullLastPageIsListed(ResStorageType type)
        {
            // 200 texts fill two pages, and between them the pages must list all 200 IDs, so the
            // last page is not dropped even though it is full.
            UniStrResBuilder b = WithTexts(type, "full", 200);
            StoreMatchState state;
            string[] pages = b.GetPages("en-US", null, out state);
            Assert.Equal(2, pages.Length);
            Assert.Equal(200, pages.SelectMany(p => PageItems(b, p).Keys.Cast<string>()).Distinct().Count());
            b.Shutdown();
        }

        [Theory]
        [InlineData(ResStorageType.UniResLite)]
        [InlineData(ResStorageType.Xml)]
        public void APageReloadedAfterRemovingItsFirstAndLastItemsKeepsTheRest(ResStorageType type)
        {
            UniStrResBuilder b = WithTexts(type, "bounds", 150);
            StoreMatchState state;
            string page = b.GetPages("en-US", null, out state)[0];
            Hashtable table = PageItems(b, page);
            // Sorted ordinally, so the first and last IDs are the ends of the page.
            List<string> ids = table.Keys.Cast<string>().OrderBy(k => k, StringComparer.Ordinal).ToList();
            foreach (string id in new[] { ids.First(), ids.Last() })
            {
                b.RemovePageItem((ResItemBase)table[id], page, id);
                f.NoErrors(b);
            }
            // Skip(1).Take(98) is the page without its two ends when the page holds 100 IDs; every
            // other ID must still load after the removals.
            Assert.Equal(ids.Skip(1).Take(98), PageItems(b, page).Keys.Cast<string>().OrderBy(k => k, StringComparer.Ordinal));
            b.Shutdown();
        }

        [Fact]
        public void FoundItemsCarryTheirSeedFlag()
        {
            UniStrResBuilder b = Filled(f.Path_("seeds"));
            string ok = StoreFixture.TextID("OK"), icon = StoreFixture.TextID("icon");
            b.UpdateData(new ResBinItem { ID = icon, LocID = f.En, Seed = true, RawData = new byte[] { 1 }, ContentType = "image/png" });
            // Seeds, including the binary icon, carry Seed true, and the translation carries
            // false.
            Assert.True(b.FindText("en-US", "p", ok).Seed);
            Assert.False(b.FindText("de-DE", "p", ok).Seed);
            Assert.True(((ResBinItem)b.FindItem("en-US", "p", icon)).Seed);
            b.Shutdown();
        }

        [Fact]
        public void AWriteThatFailsIsReportedAndStoresNothing()
        {
            UniStrResBuilder b = f.Builder(ResStorageType.UniResLite);
            b.CreateDatabase(f.Path_("failed"));
            // A null text or null data must throw, and neither failed write may leave an item
            // behind.
            Assert.ThrowsAny<Exception>(() => b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("x"), LocID = f.En, Seed = true, Text = null }));
            Assert.ThrowsAny<Exception>(() => b.UpdateData(new ResBinItem { ID = StoreFixture.TextID("y"), LocID = f.En, Seed = true, RawData = null }));
            Assert.Equal(0, b.ItemCount(-1));
            b.Shutdown();
        }

        [Fact]
        public void AnAbsentItemHasNoSeedCulture()
        {
            UniResStoreLiteWriter w = UniResStoreLiteWriter.Initialize(f.Path_("absent"), null);
            DBMessages msg;
            w.AddTextRes(new ResStrItem { ID = StoreFixture.TextID("Hello"), LocID = f.En, Seed = true, Text = "Hello" }, out msg);
            // GetDefaultCultureID gives the culture of a family's seed, here en-US, and -1 for an
            // ID that was never added.
            Assert.Equal(f.En, w.GetDefaultCultureID(Utils.HexDecode(StoreFixture.TextID("Hello"))));
            Assert.Equal(-1, w.GetDefaultCultureID(new byte[16]));
            w.ShutDown();
        }

        [Theory]
        [InlineData(ResStorageType.UniResLite)]
        [InlineData(ResStorageType.Xml)]
        public void AListWithoutACultureGivesTheSeedTexts(ResStorageType type)
        {
            // The XML store and the lite writer are used through dynamic, so the same calls run
            // against each.
            dynamic s = type == ResStorageType.Xml ? (dynamic)UniResXmlStore.Initialize(f.Path_("seeds.xunires"), null) : UniResStoreLiteWriter.Initialize(f.Path_("seeds"), null);
            DBMessages msg;
            string hello = StoreFixture.TextID("Hello");
            s.AddTextRes(new ResStrItem { ID = hello, LocID = f.En, Seed = true, Text = "Hello" }, out msg);
            // Page frames are set up first; the first GetNextPageFrame call then yields the frame
            // whose text list holds the seed.
            s.InitPageFrames(null);
            ResPageFrame frame;
            string name;
            Hashtable m;
            s.GetNextPageFrame(100, out frame, out name);
            ResStrItem item = (ResStrItem)s.GetTextList(frame, out m)[hello];
            // The text list carries the seed's culture code as well as its text.
            Assert.Equal("Hello en-US", item.Text + " " + item.Culture);
            s.ShutDown();
        }

        [Fact]
        public void AbortBringsBackChangedAndRemovedItems()
        {
            string path = f.Path_("undo");
            UniStrResBuilder b = Filled(path);
            for (int i = 0; i < 50; i++)
            {
                f.Process(b, "s(\"text " + i + "\");");
                f.Translate(b, "text " + i, "Text " + i);
            }
            b.StorageCommit();
            // Longer texts for every translation and a removed translation, all undone by the
            // StorageAbort below.
            for (int i = 0; i < 50; i++)
                b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("text " + i), LocID = f.De, Text = "a longer changed text " + i, Update = true });
            string ok = StoreFixture.TextID("OK");
            b.RemovePageItem(b.FindText("de-DE", "p", ok), "p", ok);
            b.StorageAbort();

            // The blocks of the removed item are its own again, not free for the next one.
            f.Process(b, "s(\"new\");");
            // After the reopen, every old translation, Gut and the item added after the abort must
            // all read back.
            b.StorageCommit();
            b.Shutdown();
            b = f.Builder(ResStorageType.UniResLite);
            b.LoadDatabase(path);
            for (int i = 0; i < 50; i++)
                Assert.Equal("Text " + i, b.FindText("de-DE", "p", StoreFixture.TextID("text " + i)).Text);
            Assert.Equal("Gut", b.FindText("de-DE", "p", ok).Text);
            Assert.Equal("new", b.FindText("en-US", "p", StoreFixture.TextID("new")).Text);
            b.Shutdown();
        }

        [Fact]
        public void ShutdownWithoutACommitLeavesTheCommittedTexts()
        {
            string path = f.Path_("uncommitted");
            UniStrResBuilder b = f.Builder(ResStorageType.UniResLite);
            b.CreateDatabase(path);
            f.Process(b, "f(\"Hello\", \"World\");");
            f.Translate(b, "Hello", "Hallo");
            b.StorageCommit();
            // An uncommitted change and a new item: Shutdown without a commit drops both, so the
            // reopened store holds Hello, World and Hallo, three items.
            b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("Hello"), LocID = f.De, Text = "Servus", Update = true });
            f.Process(b, "f(\"Cancel\");");
            b.Shutdown();
            b = f.Builder(ResStorageType.UniResLite);
            b.LoadDatabase(path);
            Assert.Equal(3, b.ItemCount(-1));
            Assert.Equal("Hallo", b.FindText("de-DE", "p", StoreFixture.TextID("Hello")).Text);
            b.Shutdown();
        }

        [Fact]
        public void ACachingWriterReadsWhatItUpdatedAndAborted()
        {
            // A short text and an 80-character text are updated and read back before and after
            // Abort, so each read must follow both the update and its undo.
            UniResStoreLiteWriter w = UniResStoreLiteWriter.Initialize(f.Path_("cached"), null, 50, true);
            DBMessages msg;
            string[] texts = { "short", new string('x', 80) };
            Func<int, ResStrItem> item = i => new ResStrItem { ID = StoreFixture.TextID("seed " + i), LocID = f.De };
            for (int i = 0; i < 2; i++)
            {
                w.AddTextRes(new ResStrItem { ID = item(i).ID, LocID = f.En, Seed = true, Text = "seed " + i }, out msg);
                w.AddTextRes(new ResStrItem { ID = item(i).ID, LocID = f.De, Text = "alt " + i }, out msg);
            }
            w.Commit();
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("alt " + i, w.GetText(item(i)).Text);
                w.AddTextRes(new ResStrItem { ID = item(i).ID, LocID = f.De, Text = texts[i], Update = true }, out msg);
                Assert.Equal(texts[i], w.GetText(item(i)).Text);
            }
            w.Abort();
            for (int i = 0; i < 2; i++)
                Assert.Equal("alt " + i, w.GetText(item(i)).Text);
            w.ShutDown();
        }

        [Fact]
        public void ACachingWriterReportsATextItCannotRead()
        {
            string path = f.Path_("cut");
            UniResStoreLiteWriter w = UniResStoreLiteWriter.Initialize(path, null);
            DBMessages msg;
            ResStrItem item = new ResStrItem { ID = StoreFixture.TextID("long"), LocID = f.En, Seed = true, Text = new string('a', 400) };
            w.AddTextRes(item, out msg);
            w.Commit();
            w.ShutDown();
            // Cuts the last 200 bytes off the data file, so the committed 400-character text can
            // no longer be read whole.
            using (FileStream fs = new FileStream(path + ".datal", FileMode.Open)) fs.SetLength(fs.Length - 200);
            w = UniResStoreLiteWriter.LoadExisting(path, null, 50, true);
            // Reading the cut text must throw rather than return part of it.
            Assert.ThrowsAny<Exception>(() => w.GetText(item));
            w.ShutDown();
        }

        [Fact]
        public void AReaderSeesWhatTheOpenWriterCommitted()
        {
            string path = f.Path_("shared");
            UniStrResBuilder b = Filled(path);
            b.StorageCommit();
            UniStrResBuilder r = f.Builder(ResStorageType.UniResLite);
            // ReadDatabase opens the store while b still holds it open, and it must see the three
            // committed items.
            r.ReadDatabase(path);
            f.NoErrors(r);
            Assert.Equal(3, r.ItemCount(-1));
            Assert.Equal("Gut", r.FindText("de-DE", "p", StoreFixture.TextID("OK")).Text);
            r.Shutdown();
            b.Shutdown();
        }

        [Fact]
        public void ReadOnlyAbortFinalCommitPrintAndTheCachedReader()
        {
            string path = f.Path_("ro");
            UniStrResBuilder b = Filled(path);
            b.StorageCommit();
            f.Translate(b, "Cancel", "Abbrechen");
            b.StorageAbort();
            // The abort drops the uncommitted Cancel translation and keeps the committed Gut.
            Assert.Null(b.FindText("de-DE", "p", StoreFixture.TextID("Cancel")));
            Assert.Equal("Gut", b.FindText("de-DE", "p", StoreFixture.TextID("OK")).Text);
            b.Print(f.Path_("index.txt"), f.Path_("data.txt"));
            string index = File.ReadAllText(f.Path_("index.txt"));
            // The index listing holds 26 characters of OK's ID, from position 6 on, and does not
            // mention its own file.
            Assert.Contains(StoreFixture.TextID("OK").Substring(6, 26), index);
            Assert.DoesNotContain("index.txt", index);
            // FinalCommit ends this builder; b is then replaced by one opened with ReadDatabase.
            b.FinalCommit("");

            b = f.Builder(ResStorageType.UniResLite);
            b.ReadDatabase(path);
            f.NoErrors(b);
            Assert.Equal("Gut", b.FindText("de-DE", "p", StoreFixture.TextID("OK")).Text);
            // A store opened with ReadDatabase refuses writes with this message.
            Exception e = Assert.Throws<Exception>(() => b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("Cancel"), LocID = f.De, Text = "Abbrechen" }));
            Assert.Equal("Not implemented, use the writer class!", e.Message);
            b.Shutdown();

            GarreLix.Resources.Storage.UniResStoreLiteReader rd = GarreLix.Resources.Storage.UniResStoreLiteReader.Load(path, null, true);
            // Reading the same item twice must give the same text both times.
            for (int i = 0; i < 2; i++)
                Assert.Equal("Gut", rd.GetText(new ResStrItem { ID = StoreFixture.TextID("OK"), LocID = f.De }).Text);
            rd.ShutDown();
        }
    }
}
