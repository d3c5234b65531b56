/*
 * Runs the .NET resource stores through the builder, sharing one StoreFixture across the class.
 * Each of the five types in Types is created, filled with texts, a translation and, except for
 * resw, a binary item, then committed, checked on disk, loaded back and read. Further tests cover
 * Override, the deletion of a culture's emptied set next to a store with a similar name, notes of
 * binary items inside a DLL, and export from and import into the lite store.
 */
using System;
using System.IO;
using System.Linq;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;
using Xunit;

namespace ResourceStorage.Tests
{
    public class DotNetStoreTests : IClassFixture<StoreFixture>
    {
        readonly StoreFixture f;
        public DotNetStoreTests(StoreFixture f) { this.f = f; }

        /// <summary>
        /// Each store type paired with the extension of the main file it writes; both DLL types
        /// write .dll.
        /// </summary>
        public static TheoryData<ResStorageType, string> Types = new TheoryData<ResStorageType, string>
        {
            { ResStorageType.DotNetFile, ".resources" }, { ResStorageType.DotNetX, ".resx" },
            { ResStorageType.DotNetDll, ".dll" }, { ResStorageType.DotNetDllX, ".dll" }, { ResStorageType.WinRT, ".resw" },
        };

        [Theory]
        [MemberData(nameof(Types))]
        public void CreateCommitAndReloadTextsTranslationsAndData(ResStorageType type, string ext)
        {
            // The type's number in the name keeps each type's files apart in the shared folder.
            string path = f.Path_("res" + (int)type);
            // The builder lists no store for resx sets in a DLL: that one is opened by its StoreInfo.
            StoreInfo store = new StoreInfo { StoreID = (int)type };
            bool listed = type != ResStorageType.DotNetDllX;
            UniStrResBuilder b = f.Builder(type);
            // true is Override, so the store starts empty even where an earlier run left files.
            if (listed) b.CreateDatabase(path, true); else b.CreateDatabase(path, true, store);
            f.NoErrors(b);
            string hello = StoreFixture.TextID("Hello"), icon = StoreFixture.TextID("icon");
            // The output holds Hello's text ID; World, the other operand, is stored too, as
            // FindText shows later.
            Assert.Contains(hello, f.Process(b, "label = \"Hello\" + \"World\";"));
            Assert.True(b.HasString("\"Hello\"", "page1"));
            f.Translate(b, "Hello", "Hallo");
            if (type != ResStorageType.WinRT)
            {
                // resw runs leave out the binary item, and its read-back below is skipped the same
                // way.
                b.UpdateData(new ResBinItem { ID = icon, LocID = f.En, Seed = true, RawData = new byte[] { 1, 2, 3 } });
                f.NoErrors(b);
            }
            b.StorageCommit();
            b.Shutdown();
            // On failure the message lists the folder's files.
            Assert.True(File.Exists(path + ext), string.Join(",", Directory.GetFiles(f.Dir)));
            // File stores write a separate German set, while DLL stores hold every set inside the
            // one .dll.
            if (ext != ".dll") Assert.True(File.Exists(path + ".de-DE" + ext));
            // resx and resw keep the item's note as the XML comment of the German entry.
            if (ext == ".resx" || ext == ".resw") Assert.Contains("<comment>note of Hello</comment>", File.ReadAllText(path + ".de-DE" + ext));

            b = f.Builder(type);
            if (listed) b.LoadDatabase(path); else b.LoadDatabase(path, store);
            f.NoErrors(b);
            // The seed culture's set gives the seed, the others its translations.
            Assert.Equal(new[] { "Hallo " + f.De + " False", "Hello " + f.En + " True" },
                b.ListItems("p", hello).Cast<ResStrItem>().Select(i => i.Text + " " + i.LocID + " " + i.Seed).OrderBy(s => s));
            Assert.Equal("World", b.FindText("en-US", "p", StoreFixture.TextID("World")).Text);
            if (type != ResStorageType.WinRT)
                Assert.Equal(new byte[] { 1, 2, 3 }, ((ResBinItem)b.FindItem("en-US", "p", icon)).RawData);
            b.Shutdown();

            b = f.Builder(type);
            // A store opened by ReadDatabase serves reads but throws on any update.
            if (listed) b.ReadDatabase(path); else b.ReadDatabase(path, store);
            Assert.Equal("Hallo", b.FindText("de-DE", "p", hello).Text);
            Assert.ThrowsAny<Exception>(() => b.UpdateText(new ResStrItem { ID = StoreFixture.TextID("World"), LocID = f.De, Text = "Welt" }));
            b.Shutdown();
        }

        [Fact]
        public void CreateWithOverrideStartsEmpty()
        {
            string path = f.Path_("override");
            UniStrResBuilder b = f.Builder(ResStorageType.DotNetFile);
            // Created without Override, given one item and committed, so its sets exist on disk.
            b.CreateDatabase(path);
            f.Process(b, "a(\"One\");");
            b.StorageCommit();
            b.Shutdown();
            b = f.Builder(ResStorageType.DotNetFile);
            // With Override, DotNetResStore.Open loads nothing, so the existing sets are ignored
            // and the count is 0.
            b.CreateDatabase(path, true);
            f.NoErrors(b);
            Assert.Equal(0, b.ItemCount(-1));
            b.Shutdown();
        }

        [Fact]
        public void RemovingACulturesLastItemRemovesItsSet()
        {
            string path = f.Path_("last"), ext = ".resources";
            ResStorageType type = ResStorageType.DotNetFile;
            // A store whose name extends this one's by a dot keeps its own set.
            UniStrResBuilder b = f.Builder(type);
            // The other store writes last.v2.resources in the same folder, a name that the
            // "last.*" search of the store below also finds.
            b.CreateDatabase(path + ".v2");
            f.Process(b, "a(\"Two\");");
            b.StorageCommit();
            b.Shutdown();
            b = f.Builder(type);
            b.CreateDatabase(path);
            f.Process(b, "a(\"One\");");
            f.Translate(b, "One", "Eins");
            b.StorageCommit();
            Assert.True(File.Exists(path + ".de-DE" + ext));
            // Removing the only German item leaves the German culture empty, so the next commit
            // deletes last.de-DE.resources.
            b.RemovePageItem(b.FindText("de-DE", "p", StoreFixture.TextID("One")), "p", "");
            b.StorageCommit();
            b.Shutdown();
            Assert.False(File.Exists(path + ".de-DE" + ext));
            b = f.Builder(type);
            b.LoadDatabase(path);
            Assert.Null(b.FindText("de-DE", "p", StoreFixture.TextID("One")));
            // Only One remains, because "v2" is no culture name and Two from the other store is
            // never read.
            Assert.Equal(1, b.ItemCount(-1));
            b.Shutdown();
            // Saving "last" left the other store's set in place.
            Assert.True(File.Exists(path + ".v2" + ext));
        }

        [Fact]
        public void BinaryItemsKeepTheirNotes()
        {
            string path = f.Path_("notes");
            StoreInfo store = new StoreInfo { StoreID = (int)ResStorageType.DotNetDllX };
            UniStrResBuilder b = f.Builder(ResStorageType.DotNetDllX);
            // DotNetDllX is created through its StoreInfo, as the builder lists no such store.
            b.CreateDatabase(path, true, store);
            string icon = StoreFixture.TextID("icon");
            b.UpdateData(new ResBinItem { ID = icon, LocID = f.En, Seed = true, RawData = new byte[] { 1, 2 }, Note = "the icon" });
            f.NoErrors(b);
            b.StorageCommit();
            b.Shutdown();
            // The note travels through the notes table into the resx comment of the set embedded
            // as a manifest resource, so the DLL bytes hold it as plain XML.
            Assert.Contains("<comment>the icon</comment>", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path + ".dll")));
        }

        [Theory]
        [MemberData(nameof(Types))]
        public void ExportFromLiteAndImportBack(ResStorageType type, string ext)
        {
            UniStrResBuilder lite = f.Builder(ResStorageType.UniResLite);
            lite.CreateDatabase(f.Path_("lite" + (int)type));
            f.Process(lite, "a(\"One\", \"Two\");");
            f.Translate(lite, "Two", "Zwei");
            string out_path = f.Path_("exported" + (int)type);
            lite.ExportResources(out_path, type, true, null, null, false);
            f.NoErrors(lite);
            lite.Shutdown();
            // Export writes the chosen type's main file at out_path plus that extension.
            Assert.True(File.Exists(out_path + ext));

            UniStrResBuilder back = f.Builder(ResStorageType.UniResLite);
            back.CreateDatabase(f.Path_("imported" + (int)type));
            // DLL stores are named without their extension and the others with it; Open accepts
            // both forms.
            back.ImportResources(out_path + (ext == ".dll" ? "" : ext), type, null, false);
            f.NoErrors(back);
            Assert.Equal("One", back.FindText("en-US", "p", StoreFixture.TextID("One")).Text);
            Assert.Equal("Zwei", back.FindText("de-DE", "p", StoreFixture.TextID("Two")).Text);
            // Three items come back: One, Two and the German Zwei.
            Assert.Equal(3, back.ItemCount(-1));
            back.Shutdown();
        }
    }
}
