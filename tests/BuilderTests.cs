/*
 * Exercises UniStrResBuilder around choosing and opening stores. It covers calls made before a
 * storage type is set or with a type that no store lists, and reloading an open store. It also
 * covers the source rewriting of a literal holding an apostrophe, recovery after a failed read,
 * and the list of stores with their extensions.
 */
using System;
using System.IO;
using System.Linq;
using GarreLix.Code.Globalization;
using GarreLix.Resources.Shared;
using Xunit;

namespace ResourceStorage.Tests
{
    public class BuilderTests
    {
        [Fact]
        public void CreateAndLoadRefuseUntilAStorageTypeIsChosen()
        {
            UniStrResBuilder b = new UniStrResBuilder(Path.GetTempPath(), "en-US");
            // Without SetWriter, both create and load throw with this exact message.
            Exception e = Assert.Throws<Exception>(() => b.CreateDatabase(Path.Combine(Path.GetTempPath(), "none")));
            Assert.Equal("The storage type is not yet specified", e.Message);
            e = Assert.Throws<Exception>(() => b.LoadDatabase(Path.Combine(Path.GetTempPath(), "none")));
            Assert.Equal("The storage type is not yet specified", e.Message);

            // A type that no listed store has is refused, not opened as another store.
            b.SetWriter(ResStorageType.DotNetDllX);
            // DotNetDllX is not among the stores ListStoreInfo returns, so both calls throw an
            // unknown-type error instead of opening another store.
            e = Assert.Throws<Exception>(() => b.CreateDatabase(Path.Combine(Path.GetTempPath(), "none")));
            Assert.EndsWith("is unknown!", e.Message);
            e = Assert.Throws<Exception>(() => b.LoadDatabase(Path.Combine(Path.GetTempPath(), "none")));
            Assert.EndsWith("is unknown!", e.Message);
        }

        [Theory]
        [InlineData(ResStorageType.UniResLite, "")]
        [InlineData(ResStorageType.Xml, ".xunires")]
        [InlineData(ResStorageType.DotNetX, "")]
        public void ReloadClosesTheOpenStoreAndReadsItsFilesAgain(ResStorageType type, string ext)
        {
            // Each type is created, given one literal and committed before the reload; the Xml
            // path carries its own extension.
            StoreFixture f = new StoreFixture();
            try
            {
                string path = f.Path_("reload" + ext);
                UniStrResBuilder b = f.Builder(type);
                b.CreateDatabase(path);
                f.Process(b, "a(\"One\");");
                b.StorageCommit();
                // The builder must stay usable after ReloadDatabase: the translation made
                // afterwards is committed and survives a fresh load.
                b.ReloadDatabase(path);
                f.NoErrors(b);
                f.Translate(b, "One", "Eins");
                b.StorageCommit();
                b.Shutdown();

                b = f.Builder(type);
                b.LoadDatabase(path);
                Assert.Equal("Eins", b.FindText("de-DE", "p", StoreFixture.TextID("One")).Text);
                // Two items: the seed text and its German translation.
                Assert.Equal(2, b.ItemCount(-1));
                b.Shutdown();
            }
            finally { f.Dispose(); }
        }

        [Theory]
        [InlineData(ResStorageType.UniResLite, "")]
        [InlineData(ResStorageType.Xml, ".xunires")]
        public void ALiteralHoldingAnApostropheIsStoredWithoutItsQuotes(ResStorageType type, string ext)
        {
            StoreFixture f = new StoreFixture();
            try
            {
                UniStrResBuilder b = f.Builder(type);
                b.CreateDatabase(f.Path_("quote" + ext));
                string dont = StoreFixture.TextID("Don't"), not = StoreFixture.TextID("Do not");
                // Process rewrites each literal into a Get_UNI_STR_RES call carrying its text ID
                // and its text, with the apostrophe kept inside the quotes.
                Assert.Equal("msg = Get_UNI_STR_RES(_T(\"" + dont + "\"),_T(\"Don't\")); ok = Get_UNI_STR_RES(_T(\"" + not + "\"),_T(\"Do not\"));",
                    f.Process(b, "msg = \"Don't\"; ok = \"Do not\";"));
                // The stored seed text is the literal's content without its quotes.
                Assert.Equal("Don't", b.FindText("en-US", "p", dont).Text);
                b.Shutdown();
            }
            finally { f.Dispose(); }
        }

        [Fact]
        public void ALoadAfterAFailedReadIsRecordedAndShutDown()
        {
            StoreFixture f = new StoreFixture();
            try
            {
                string path = f.Path_("after");
                UniStrResBuilder b = f.Builder(ResStorageType.UniResLite);
                b.CreateDatabase(path);
                b.Shutdown();

                b = f.Builder(ResStorageType.UniResLite);
                // Reading a missing store records the exception as the first error rather than
                // throwing.
                b.ReadDatabase(f.Path_("missing"));
                Assert.Contains("FileNotFoundException", ((DBMessages)b.Errors[0]).Error);
                // The same builder can still load a real store after that failure.
                b.LoadDatabase(path);
                Assert.True(b.IsLoaded);
                b.Shutdown();
                // A fresh builder then loads the store with no errors, so the earlier builder's
                // shutdown left it readable.
                b = f.Builder(ResStorageType.UniResLite);
                b.LoadDatabase(path);
                f.NoErrors(b);
                b.Shutdown();
            }
            finally { f.Dispose(); }
        }

        [Fact]
        public void ListStoreInfoNamesSevenStoresWithTheirExtensions()
        {
            UniStrResBuilder b = new UniStrResBuilder(Path.GetTempPath(), "en-US");
            StoreInfo[] stores = b.ListStoreInfo();
            // DotNetDllX is not among the seven, and the remote store has no file extension.
            Assert.Equal(7, stores.Length);
            // UniResLite is the only store with two extensions.
            Assert.Equal(new[] { ".didxl", ".datal" }, stores.Single(s => s.StoreID == (int)ResStorageType.UniResLite).DBExtensions);
            Assert.Equal(new[] { ".xunires" }, stores.Single(s => s.StoreID == (int)ResStorageType.Xml).DBExtensions);
            Assert.Equal(new[] { ".resources" }, stores.Single(s => s.StoreID == (int)ResStorageType.DotNetFile).DBExtensions);
            Assert.Equal(new[] { ".resx" }, stores.Single(s => s.StoreID == (int)ResStorageType.DotNetX).DBExtensions);
            Assert.Equal(new[] { ".dll" }, stores.Single(s => s.StoreID == (int)ResStorageType.DotNetDll).DBExtensions);
            Assert.Equal(new[] { ".resw" }, stores.Single(s => s.StoreID == (int)ResStorageType.WinRT).DBExtensions);
            Assert.Empty(stores.Single(s => s.StoreID == (int)ResStorageType.RemoteSOAP).DBExtensions);
        }
    }
}
