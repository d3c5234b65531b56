/*
 * Keeps resource items in .NET resource sets while reusing the binary store's index and archive
 * logic, all held in memory. Open fixes the base path and main file name, then load rebuilds the
 * index and an in-memory linked file from every stored set, tagging each item with its set's
 * culture and seed flag. Edits go through the inherited writer into that memory, with notes
 * recorded beside it in a dictionary. ArchiveCommit calls save, which walks the index, groups the
 * entries into one list per set and rewrites them. ArchiveAbort reloads from what was last
 * written. The resx and resw subclasses change only the set format and extension.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Text;
using GarreLix.BPlusTree64;
using GarreLix.FileSystem.Indexing;
using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Storage
{
    /// <summary>
    /// Keeps its items the way the binary store does, over an in-memory index and archive, and
    /// reads them from .NET resource sets on load and writes them back on commit: one set per
    /// culture, path.ext for the seed culture and path.culture.ext for each other, keyed by item ID,
    /// holding the text or the bytes. File based it writes the sets as files; otherwise as manifest
    /// resources of one resource-only assembly path.dll.
    /// </summary>
    public class DotNetResStore : UniResBinaryStoreWriter
    {
        /// <summary>
        /// Chunks of item content, addressed by the long positions that the index links hold; it
        /// lives in a MemoryStream, so nothing reaches disk until save writes the sets.
        /// </summary>
        private LinkedFile Archive;
        private bool fileBased, readOnly;
        /// <summary>
        /// The store's path without its extension; set names and the DLL name are built on it, e.g.
        /// "res/Strings.resx" gives "res/Strings".
        /// </summary>
        private string basePath;
        /// <summary>
        /// Notes of the items, by ID and culture: the binary index keeps none.
        /// </summary>
        private Dictionary<string, string> notes = new Dictionary<string, string>();

        public DotNetResStore(bool fileBased) { this.fileBased = fileBased; }

        protected virtual string SetExtension { get { return ".resources"; } }

        /// <summary>
        /// Open strips this extension from the given name and derives didxname and dataname from
        /// it, so a DLL-backed resx store still takes ".dll" here.
        /// </summary>
        public override string[] FileExtensions
        {
            get { return new string[] { fileBased ? SetExtension : ".dll" }; }
        }

        /// <summary>
        /// With Override true the sets on disk are not read, and the next commit replaces them.
        /// </summary>
        public static DotNetResStore Initialize(string name, bool fileBased, bool Override, CultureInfo[] cultures)
        {
            return Open(new DotNetResStore(fileBased), name, Override, false, cultures);
        }

        public static DotNetResStore LoadExisting(string name, bool fileBased, CultureInfo[] cultures)
        {
            return Open(new DotNetResStore(fileBased), name, false, false, cultures);
        }

        /// <summary>
        /// Read-only: commits write nothing and every archive change throws.
        /// </summary>
        public static DotNetResStore Load(string name, bool fileBased, CultureInfo[] cultures)
        {
            return Open(new DotNetResStore(fileBased), name, false, true, cultures);
        }

        /// <summary>
        /// Opens the store at name: with Override it starts empty, otherwise with the sets that are
        /// there; read-only it refuses every change.
        /// </summary>
        protected static T Open<T>(T store, string name, bool Override, bool readOnly, CultureInfo[] cultures) where T : DotNetResStore
        {
            store.SetCultures(cultures);
            string ext = store.FileExtensions[0];
            // The extension test is made on the lowered name, so "Strings.RESX" loses its
            // extension too; a name without it is taken as the base path itself.
            store.basePath = name.ToLower().EndsWith(ext) ? name.Substring(0, name.Length - ext.Length) : name;
            // The index and data names both point at the one main file, the seed set or the DLL.
            store.didxname = store.dataname = store.basePath + ext;
            // load(false) only builds empty structures, so Override starts empty without touching
            // the files on disk.
            store.load(!Override);
            // readOnly is set only after load, because load fills the store through
            // SetArchiveDataAt, which throws while the flag is set.
            store.readOnly = readOnly;
            // IdMap is replaced on each load, so its flag must be set after load, here and in
            // ArchiveAbort.
            store.IdMap.ReadOnly = readOnly;
            return store;
        }

        private void load(bool read)
        {
            // Every load starts from a new index, archive and note table, so nothing of an earlier
            // state survives a reload.
            IdMap = new IndexTTree();
            IdMap.SetMaskedByte(19, 127);
            Archive = LinkedFile.InitializeLinkedFileInStream(new MemoryStream(), 50, 0);
            notes.Clear();
            if (!read) return;
            List<ResItemBase> items = new List<ResItemBase>();
            foreach (KeyValuePair<string, byte[]> set in readSets())
            {
                // The set named "" gets the store's seed LCID; any other name is parsed as a
                // culture, so "de-DE" gives 1031.
                int lcid = set.Key == "" ? SeedLCID : new CultureInfo(set.Key).LCID;
                foreach (ResItemBase item in ReadSet(new MemoryStream(set.Value)))
                {
                    item.LocID = lcid;
                    // Items of the seed set are marked seed and all others are translations, even
                    // one whose culture equals the seed culture.
                    if (item is ResStrItem) (item as ResStrItem).Seed = set.Key == "";
                    else (item as ResBinItem).Seed = set.Key == "";
                    items.Add(item);
                }
            }
            // Items of all sets are sorted into one block with ResItemBase's ordering and inserted
            // in a single call; its messages are not looked at.
            items.Sort();
            DBMessages[] msgs;
            InsertResBlock(items.ToArray(), out msgs);
        }

        /// <summary>
        /// The stored sets by culture name, "" for the seed culture.
        /// </summary>
        private Dictionary<string, byte[]> readSets()
        {
            Dictionary<string, byte[]> sets = new Dictionary<string, byte[]>();
            // Set names are matched against the bare file name, e.g. "Strings" for base path
            // "res/Strings".
            string name = Path.GetFileName(basePath);
            if (fileBased)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(basePath));
                // The sets of another store whose name starts with this one and a dot are not this
                // store's: only the seed set and culture names are taken.
                foreach (string f in Directory.GetFiles(dir, name + ".*"))
                    if (f.EndsWith(SetExtension) && isCulture(cultureOf(Path.GetFileName(f), name)))
                        sets[cultureOf(Path.GetFileName(f), name)] = File.ReadAllBytes(f);
            }
            else if (File.Exists(basePath + ".dll"))
            {
                // Loading from the bytes, not the path, leaves the DLL file free for save to
                // overwrite; each manifest resource is one set, named the way save names it.
                Assembly asm = Assembly.Load(File.ReadAllBytes(basePath + ".dll"));
                foreach (string res in asm.GetManifestResourceNames())
                {
                    MemoryStream ms = new MemoryStream();
                    asm.GetManifestResourceStream(res).CopyTo(ms);
                    sets[cultureOf(res, name)] = ms.ToArray();
                }
            }
            return sets;
        }

        /// <summary>
        /// A linear scan over every known culture name; the invariant culture's name is empty,
        /// which is how the seed set's "" passes.
        /// </summary>
        private static bool isCulture(string culture)
        {
            foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.AllCultures))
                if (culture == c.Name) return true;
            return false;
        }

        /// <summary>
        /// Takes what lies between the store name and the set extension, minus its leading dot:
        /// "Strings.de-DE.resources" with name "Strings" gives "de-DE", "Strings.resources" gives
        /// "". The length arithmetic assumes setName starts with name and ends with SetExtension.
        /// </summary>
        private string cultureOf(string setName, string name)
        {
            string middle = setName.Substring(name.Length, setName.Length - name.Length - SetExtension.Length);
            return middle.TrimStart('.');
        }

        /// <summary>
        /// The reader is opened on first enumeration and disposed when it ends; .resources entries
        /// carry no note, so every item gets an empty one.
        /// </summary>
        protected virtual IEnumerable<ResItemBase> ReadSet(Stream s)
        {
            using (ResourceReader rd = new ResourceReader(s))
                foreach (DictionaryEntry e in rd)
                    yield return newItem((string)e.Key, e.Value, "");
        }

        /// <summary>
        /// Byte arrays become binary items and every other value becomes a text item; a null note
        /// is stored as empty.
        /// </summary>
        protected ResItemBase newItem(string id, object value, string note)
        {
            ResItemBase item;
            if (value is byte[])
            {
                item = new ResBinItem();
                (item as ResBinItem).InitData((byte[])value);
            }
            else
            {
                item = new ResStrItem();
                (item as ResStrItem).InitText(value as string);
            }
            item.ID = id;
            item.Note = note ?? "";
            return item;
        }

        /// <summary>
        /// ResourceWriter generates its output when disposed and then closes the stream, so the set
        /// is complete only after the using block.
        /// </summary>
        protected virtual void WriteSet(Stream s, List<ResItemBase> items)
        {
            using (ResourceWriter w = new ResourceWriter(s))
                foreach (ResItemBase item in items)
                    w.AddResource(item.ID, valueOf(item));
        }

        /// <summary>
        /// The inverse of newItem: text items give their Text, binary items their RawData.
        /// </summary>
        protected static object valueOf(ResItemBase item)
        {
            return item is ResStrItem ? (object)(item as ResStrItem).Text : (item as ResBinItem).RawData;
        }

        /// <summary>
        /// The key joins ID and culture, e.g. "&lt;ID&gt;:1031", so a seed text and each of its
        /// translations keep separate notes.
        /// </summary>
        protected string noteOf(ResItemBase item)
        {
            string note;
            return notes.TryGetValue(item.ID + ":" + item.LocID, out note) ? note : "";
        }

        /// <summary>
        /// A non-empty note always replaces the stored one, while an empty or null note is stored
        /// only where none exists yet, so an update without a note keeps the earlier note.
        /// </summary>
        private void keepNote(ResItemBase item)
        {
            if (!string.IsNullOrEmpty(item.Note) || !notes.ContainsKey(item.ID + ":" + item.LocID))
                notes[item.ID + ":" + item.LocID] = item.Note ?? "";
        }

        /// <summary>
        /// All three writing entry points defer to the base writer first and then record the note.
        /// </summary>
        public override void AddTextRes(ResStrItem Item, out DBMessages Msg)
        {
            base.AddTextRes(Item, out Msg);
            keepNote(Item);
        }

        public override void AddDataRes(ResBinItemBase Item, out DBMessages Msg)
        {
            base.AddDataRes(Item, out Msg);
            keepNote(Item);
        }

        public override void InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs)
        {
            base.InsertResBlock(block, out Msgs);
            // load fills notes through this override as well, since it calls InsertResBlock.
            foreach (ResItemBase item in block) keepNote(item);
        }

        /// <summary>
        /// Writes every culture's set, from the entries of the index.
        /// </summary>
        private void save()
        {
            // Lists keyed by LCID, with 0 for the seed set; the sorted order puts the seed set
            // first.
            SortedDictionary<int, List<ResItemBase>> sets = new SortedDictionary<int, List<ResItemBase>>();
            ILinkData lnk;
            for (byte[] key = IdMap.GetFirstKey(out lnk); key != null; key = IdMap.NextKey(out lnk))
            {
                bool seed;
                int lcid = GetCultureID(key, UniResIDLen, out seed);
                // Keys of another length, or whose culture reads as 0, are not written to any set.
                if (key.Length != 28 || lcid == 0) continue;
                LinkBase link = lnk as LinkBase;
                ResItemBase item;
                // The link's content type picks the kind: text/ types are decoded as UTF-8 from
                // the archive, anything else is copied as bytes.
                if (getContentType(link, true).StartsWith("text/"))
                {
                    item = new ResStrItem();
                    (item as ResStrItem).InitText(GetArchiveAt(link.LocIndex));
                }
                else
                {
                    item = new ResBinItem();
                    (item as ResBinItem).InitData(GetArchiveDataAt(link.LocIndex));
                }
                // The ID written to the set is the hex of the key's first 15 bytes, 30 characters.
                item.ID = IndexTTree.HexEncode(key, 0, 15);
                item.LocID = lcid;
                item.Note = noteOf(item);
                // All seed items go to set 0 whatever their culture; a non-seed item of the seed
                // culture goes to that culture's own named set.
                int set = seed ? 0 : lcid;
                if (!sets.ContainsKey(set)) sets[set] = new List<ResItemBase>();
                sets[set].Add(item);
            }
            string name = Path.GetFileName(basePath);
            // For files, stale sets are found from what readSets sees on disk before any new set
            // is written.
            if (fileBased)
            {
                // A culture that has no items left keeps no set.
                foreach (string culture in readSets().Keys)
                    if (!sets.ContainsKey(culture == "" ? 0 : new CultureInfo(culture).LCID))
                        File.Delete(basePath + (culture == "" ? "" : "." + culture) + SetExtension);
                // FileMode.Create truncates an existing set, so each set is rewritten whole.
                foreach (KeyValuePair<int, List<ResItemBase>> set in sets)
                    using (FileStream fs = new FileStream(basePath + setName(set.Key), FileMode.Create))
                        WriteSet(fs, set.Value);
                return;
            }
            // Otherwise every set goes into one assembly saved beside the base path as name.dll,
            // each a public manifest resource named name plus setName, the form readSets parses
            // back.
            string dir = Path.GetDirectoryName(Path.GetFullPath(basePath));
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, dir);
            ModuleBuilder mb = ab.DefineDynamicModule(name, name + ".dll");
            foreach (KeyValuePair<int, List<ResItemBase>> set in sets)
            {
                // WriteSet's writer closes ms on dispose, so its bytes are copied into a fresh
                // stream that the module can still read.
                MemoryStream ms = new MemoryStream();
                WriteSet(ms, set.Value);
                mb.DefineManifestResource(name + setName(set.Key), new MemoryStream(ms.ToArray()), ResourceAttributes.Public);
            }
            ab.Save(name + ".dll");
        }

        /// <summary>
        /// LCID 0 names the seed set, e.g. ".resources"; 1031 gives ".de-DE.resources".
        /// </summary>
        private string setName(int lcid)
        {
            return (lcid == 0 ? "" : "." + new CultureInfo(lcid).Name) + SetExtension;
        }

        protected override string GetArchiveAt(long key)
        {
            // -1 stands for a link without content and gives null; text chunks are UTF-8, as
            // SetArchiveAt writes them.
            return key == -1 ? null : Encoding.UTF8.GetString(Archive.GetChunk(key));
        }

        protected override byte[] GetArchiveDataAt(long key)
        {
            return key == -1 ? null : Archive.GetChunk(key);
        }

        protected override void SetArchiveAt(long key, string val, bool newKey)
        {
            SetArchiveDataAt(key, Encoding.UTF8.GetBytes(val), newKey);
        }

        protected override void SetArchiveDataAt(long key, byte[] val, bool newKey)
        {
            // Every content write passes here, so a read-only store throws on any change.
            if (readOnly) throw new Exception("Read only storage can not be modified!");
            if (newKey) Archive.StoreNewChunk(val, 0, val.Length);
            else Archive.StoreNewChunk(key, val, 0, val.Length);
        }

        protected override void ArchiveRemoveAt(long key)
        {
            if (readOnly) throw new Exception("Read only storage can not be modified!");
            Archive.DeallocateBuffer(key, true);
        }

        protected override long ArchiveNextKey() { return Archive.PeekNextBuffer(); }

        protected override void ArchiveCommit()
        {
            // A read-only store writes nothing on commit, so its files stay as they were loaded.
            if (!readOnly) save();
        }

        /// <summary>
        /// The index in memory has no commit of its own: an abort reads the sets last written.
        /// </summary>
        protected override void ArchiveAbort()
        {
            load(true);
            // load made a new IdMap, so the read-only flag has to be applied again.
            IdMap.ReadOnly = readOnly;
        }

        protected override void ArchiveShutdown() { Archive.Shutdown(); }

        protected override string ArchivePrint() { return ""; }

        /// <summary>
        /// Nothing to back up: the sets are written whole on each commit.
        /// </summary>
        protected override void backUp() { }
    }

    /// <summary>
    /// The same store over .resx sets, which keep each item's note as the entry's comment.
    /// </summary>
    public class DotNetResXStore : DotNetResStore
    {
        public DotNetResXStore(bool fileBased) : base(fileBased) { }

        protected override string SetExtension { get { return ".resx"; } }

        /// <summary>
        /// new hides the base factories, so calling them on DotNetResXStore yields a resx store,
        /// and Open's type parameter keeps the result typed.
        /// </summary>
        public static new DotNetResXStore Initialize(string name, bool fileBased, bool Override, CultureInfo[] cultures)
        {
            return Open(new DotNetResXStore(fileBased), name, Override, false, cultures);
        }

        public static new DotNetResXStore LoadExisting(string name, bool fileBased, CultureInfo[] cultures)
        {
            return Open(new DotNetResXStore(fileBased), name, false, false, cultures);
        }

        public static new DotNetResXStore Load(string name, bool fileBased, CultureInfo[] cultures)
        {
            return Open(new DotNetResXStore(fileBased), name, false, true, cultures);
        }

        protected override IEnumerable<ResItemBase> ReadSet(Stream s)
        {
            using (ResXResourceReader rd = new ResXResourceReader(s))
            {
                // With data nodes on, each entry's value is a ResXDataNode, whose comment becomes
                // the item's note.
                rd.UseResXDataNodes = true;
                foreach (DictionaryEntry e in rd)
                {
                    ResXDataNode node = (ResXDataNode)e.Value;
                    // The node's value still goes through newItem, so byte arrays become binary
                    // items and everything else becomes text.
                    yield return newItem((string)e.Key, node.GetValue((ITypeResolutionService)null), node.Comment);
                }
            }
        }

        /// <summary>
        /// Each item becomes a node whose comment is its note; the writer outputs the XML when
        /// disposed.
        /// </summary>
        protected override void WriteSet(Stream s, List<ResItemBase> items)
        {
            using (ResXResourceWriter w = new ResXResourceWriter(s))
                foreach (ResItemBase item in items)
                    w.AddResource(new ResXDataNode(item.ID, valueOf(item)) { Comment = item.Note });
        }
    }

    /// <summary>
    /// Windows Runtime .resw files: the resx format, always as files.
    /// </summary>
    public class WinRTReswStore : DotNetResXStore
    {
        /// <summary>
        /// Always passes true, so resw sets are only ever written as files.
        /// </summary>
        public WinRTReswStore() : base(true) { }

        protected override string SetExtension { get { return ".resw"; } }

        /// <summary>
        /// The fileBased argument is ignored; the store is file based whatever the caller passes.
        /// </summary>
        public static new DotNetResXStore Initialize(string name, bool fileBased, bool Override, CultureInfo[] cultures)
        {
            return Open(new WinRTReswStore(), name, Override, false, cultures);
        }

        public static new DotNetResXStore LoadExisting(string name, bool fileBased, CultureInfo[] cultures)
        {
            return Open(new WinRTReswStore(), name, false, false, cultures);
        }

        public static new DotNetResXStore Load(string name, bool fileBased, CultureInfo[] cultures)
        {
            return Open(new WinRTReswStore(), name, false, true, cultures);
        }
    }
}
