/*
 * Implements StrResBuilder by forwarding almost every operation to one IUniResStore writer, which
 * the create, load, read and reload methods choose by storage type. Three pieces of state decide
 * when commitOld or Shutdown commits and closes the current writer before another is opened: the
 * storage type with its previous value, the open flag, and a table of name:type keys for databases
 * opened without errors. GetPages turns pages into ResPageFrame objects kept in PageTable, and
 * LoadPageItems reads them back. SavePage, import, export and preprocessing gather items into
 * blocks of about bulk_size and stop at the first block that reports an error. Most failures end
 * up as entries in the inherited Errors list, while precondition checks and the import and export
 * paths throw.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services.Protocols;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Configuration;
using System.Linq;

using GarreLix.Resources.Shared;
using Storage = GarreLix.Resources.Storage;
//-----------------------------------------------------
/// <summary>
/// The only core implementation of StrResBuilder that implements web managed or offline
/// multi user UniResources resource storage retrieval and writing
/// </summary>
/// 
namespace GarreLix.Code.Globalization
{
    public class UniStrResBuilder : StrResBuilder
    {
        //~~~~~~~~~~~~~~~~~~~~~~~~
        public const int BasePageSize = 100;
        public Hashtable OldLists;
        //~~~~~~~~~~~~~~~~~~~~~~~~
        private SvcIdleEventHandler _idleHandler = null;
        /// <summary>
        /// Handlers are added and removed without a lock. Each pass reads the current delegate,
        /// builds the combined or reduced one, and swaps it in with CompareExchange only if the
        /// field still holds what was read. If another thread changed it in between, the loop
        /// retries from the newer value.
        /// </summary>
        public override event SvcIdleEventHandler RemoteIdleEvent
        {
            add
            {
                SvcIdleEventHandler c = _idleHandler;
                SvcIdleEventHandler start;
                do
                {
                    start = c;
                    SvcIdleEventHandler comparand = (SvcIdleEventHandler)Delegate.Combine(start, value);
                    // CompareExchange returns the value the field held before the call, so
                    // equality with start means the swap took effect and the loop ends.
                    c = System.Threading.Interlocked.CompareExchange<SvcIdleEventHandler>(ref _idleHandler, comparand, start);
                } while (c != start);
            }
            remove
            {
                SvcIdleEventHandler c = _idleHandler;
                SvcIdleEventHandler start;
                do
                {
                    start = c;
                    // Delegate.Remove gives null once the last handler is gone, and OnIdleEvent
                    // treats null as having no subscribers.
                    SvcIdleEventHandler comparand = (SvcIdleEventHandler)Delegate.Remove(start, value);
                    c = System.Threading.Interlocked.CompareExchange<SvcIdleEventHandler>(ref _idleHandler, comparand, start);
                } while (c != start);
            }
        }
        //-----
        private SvcStateEventHandler _stateHandler = null;
        /// <summary>
        /// Uses the same lock-free swap as RemoteIdleEvent, applied to _stateHandler, which
        /// OnStateEvent invokes.
        /// </summary>
        public override event SvcStateEventHandler RemoteStateEvent
        {
            add
            {
                SvcStateEventHandler c = _stateHandler;
                SvcStateEventHandler start;
                do
                {
                    start = c;
                    SvcStateEventHandler comparand = (SvcStateEventHandler)Delegate.Combine(start, value);
                    c = System.Threading.Interlocked.CompareExchange<SvcStateEventHandler>(ref _stateHandler, comparand, start);
                } while (c != start);
            }
            remove
            {
                SvcStateEventHandler c = _stateHandler;
                SvcStateEventHandler start;
                do
                {
                    start = c;
                    SvcStateEventHandler comparand = (SvcStateEventHandler)Delegate.Remove(start, value);
                    c = System.Threading.Interlocked.CompareExchange<SvcStateEventHandler>(ref _stateHandler, comparand, start);
                } while (c != start);
            }
        }
        //~~~~~~~~~~~~~~~~~~~~~~~~
        private IUniResStore ResWriter = null;
        /// <summary>
        /// Holds the storage type in use before the last real change of StorageType. commitOld
        /// reads it to decide whether a previous writer must be committed, and Shutdown resets it
        /// to Unknown.
        /// </summary>
        private ResStorageType oldStorageType = ResStorageType.Unknown;
        /// <summary>
        /// Holds the name of the last database created or loaded. The load methods also set it when
        /// a load reports errors, so DatabaseName still shows the name that was attempted.
        /// </summary>
        private string _dbname = "";
        /// <summary>
        /// Keys are dbname + ":" + storage type name, e.g. "app:Xml", for databases opened without
        /// errors. A present key makes LoadDatabase and ReadDatabase return at once, and IsLoaded
        /// is true while any key exists.
        /// </summary>
        private Hashtable _loadedDb = new Hashtable();
        /// <summary>
        /// Stays true until a database is created or loaded, and becomes true again after Shutdown.
        /// commitOld, StorageCommit, StorageAbort and Print touch the writer only while it is
        /// false.
        /// </summary>
        private bool DBClosed = true;
        //~~~~~~~~~~~~~~~~~~~~
        private Hashtable currList = null;
        //-------
        public UniStrResBuilder(string WorkingDir, string culture)
            : this(WorkingDir)
        {
            // Runs after the one-argument constructor, so the working directory is already set.
            // DefaultCulture later seeds UniResStoreBase.SeedLCID and gives the culture used by
            // LoadPageItems without a culture, Process and GetPreprocessed.
            DefaultCulture = culture;
        }
        //-------
        public UniStrResBuilder(string WorkingDir)
        {
            // Every trailing backslash is removed, so a directory ending in "\\" is stored without
            // it. SetWorkingDir applies the same rule.
            CurrWorkingDir = WorkingDir.TrimEnd('\\');
            OldLists = new Hashtable();
        }
        //-------
        private long _contextID = -1;
        /// <summary>
        /// Stamped onto every item that passes through Import, RawExport and SelectiveExport; it
        /// stays -1 until set.
        /// </summary>
        public override long ContextID
        {
            get { return _contextID; }
            set { _contextID = value; }
        }
        //-------
        private long _projID = -1;
        /// <summary>
        /// Stamped onto imported and exported items next to ContextID; it stays -1 until set.
        /// </summary>
        public override long ProjectID
        {
            get { return _projID; }
            set { _projID = value; }
        }
        //~~~~~~~~~~~~~~~~~~~~~~
        public override bool AutoIdleCommit
        {
            // Reads and writes straight through to the current writer, so it applies to whichever
            // store was last created or loaded.
            get { return ResWriter.AutoIdleCommit; }
            set { ResWriter.AutoIdleCommit = value; }
        }
        //-------
        public override bool ExternPaging
        {
            // Reports false until a writer exists, and the writer's own answer after that.
            get { return (ResWriter != null) ? ResWriter.ExternPaging : false; }
        }
        //-------
        public override bool HasMetaInfo
        {
            get { return (ResWriter != null) ? ResWriter.HasMetaInfo : false; }
        }
        //-------
        public override ResStorageType StorageType
        {
            get { return _stype; }
            set {

                // Only a real change moves the previous value into oldStorageType. Setting the
                // same type twice keeps the earlier record that commitOld depends on.
                if (_stype != value)
                {
                    oldStorageType = _stype;
                    _stype = value;
                }
            }
        }
        //-------
        public override bool DynamicPages
        {
            // Always reports true; pages are produced by GetPages, which builds frames on request.
            get { return true; }
        }
        //-------
        public override bool UseFileResource
        {
            // Always returns true, and the setter ignores its value, so the assignments in
            // CreateDatabase and loadDatabase do not change what this returns.
            get { return true; }
            set { }
        }
        //-------
        public override string[] FileExtensions
        {
            get
            {
                StoreInfo store;
                // Searches the registered stores for the one whose StoreID equals the current
                // storage type. It returns null when none matches, e.g. while the type is Unknown,
                // or for DotNetDllX, which ListStoreInfo does not register.
                foreach (DictionaryEntry d in LoadedStores)
                {
                    store = d.Value as StoreInfo;
                    if ((int)_stype == store.StoreID) return store.DBExtensions;
                }
                return null;
            }
        }
        //-------
        public override bool IsLoaded
        {
            // True once any database key has been recorded. Shutdown clears all keys and
            // ResetAccount removes one.
            get { return _loadedDb.Count > 0; }
        }
        //-------
        public override string DatabaseName
        {
            get { return _dbname; }
        }
        //-------
        CultureInfo[] CultureOptions = null;
        /// <summary>
        /// Each ACulture code becomes a CultureInfo, so a code CultureInfo cannot resolve throws
        /// before anything is stored. The array is kept for writers opened later and is also passed
        /// to a writer that is already open.
        /// </summary>
        public override void SetCultures(ACulture[] Cultures)
        {
            List<CultureInfo> l = new List<CultureInfo>();
            CultureInfo c;
            foreach (ACulture ac in Cultures)
            {
                c = new CultureInfo(ac.Code);
                l.Add(c);
            }
            //--------------
            CultureOptions = l.ToArray();
            if (ResWriter != null) ResWriter.SetCultures(CultureOptions);
        }
        //-------
        public override string this[string str]
        {
            // Lookup by string is not served here; every key returns an empty string.
            get
            {
                return "";
            }
        }
        //-------
        public override string[] GetFileExtensions(ResStorageType ResType)
        {
            // Builds a short-lived store of the matching kind only to read its FileExtensions.
            // DotNetFile and DotNetDll share DotNetResStore and differ only in the flag, and
            // DotNetX and DotNetDllX share DotNetResXStore the same way.
            switch (ResType)
            {
                case ResStorageType.UniResLite: //UniResLite
                    return new Storage.UniResStoreLiteReader().FileExtensions;
                case ResStorageType.Xml:
                    return new Storage.UniResXmlStore().FileExtensions;
                case ResStorageType.DotNetFile:
                    return new Storage.DotNetResStore(true).FileExtensions;
                case ResStorageType.DotNetX:
                    return new Storage.DotNetResXStore(true).FileExtensions;
                case ResStorageType.DotNetDll:
                    return new Storage.DotNetResStore(false).FileExtensions;
                case ResStorageType.DotNetDllX:
                    return new Storage.DotNetResXStore(false).FileExtensions;
                case ResStorageType.WinRT:
                    return new Storage.WinRTReswStore().FileExtensions;
            }
            // Types without a case, such as RemoteSOAP, Unknown or NotSpecified, get an empty
            // array, and this is what the web storage entry in ListStoreInfo receives.
            return new string[0];
        }
        //-------------
        public override void InitPlugins(string config)
        {
        }
        //-------
        private Hashtable _loadedStores = null;
        /// <summary>
        /// Built on first use by ListStoreInfo, which fills _loadedStores as a side effect.
        /// </summary>
        private Hashtable LoadedStores
        {
            get
            {
                if (_loadedStores == null) ListStoreInfo();
                return _loadedStores;
            }
        }
        //-------
        public override StoreInfo[] ListStoreInfo()
        {
            // The first call registers seven fixed store descriptions keyed by StoreID and returns
            // them in registration order. Later calls return the same objects in Hashtable
            // enumeration order, which need not match the first order.
            ArrayList l = new ArrayList();
            //-------
            if (_loadedStores == null)
            {
                _loadedStores = new Hashtable();
                StoreInfo s = new StoreInfo();
                //-------
                s.Name = "Multi-User Web Storage";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = "Web Multi-User Unified Resource Storage Writer";
                s.Description = "";
                // Only this entry sets IsLocal to false; the other entries keep the StoreInfo
                // default.
                s.StoreID = (int)ResStorageType.RemoteSOAP;
                s.DBExtensions = GetFileExtensions(ResStorageType.RemoteSOAP);
                s.IsLocal = false;
                l.Add(s);
                // Keying by StoreID lets FileExtensions, CreateDatabase and loadDatabase find a
                // store from the numeric value of the current ResStorageType.
                _loadedStores[s.StoreID] = s;
                //-------
                s = new StoreInfo();
                s.Name = "Unified Storage Lite";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = "Unified Resource Storage Layer I Writer";
                s.Description = "";
                s.StoreID = (int)ResStorageType.UniResLite;
                s.DBExtensions = GetFileExtensions(ResStorageType.UniResLite);
                l.Add(s);
                _loadedStores[s.StoreID] = s;
                //-------
                s = new StoreInfo();
                s.Name = ".Net File Based Res (.resx)";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = ".Net File Based Resource Storage Writer";
                s.Description = "";
                s.StoreID = (int)ResStorageType.DotNetX;
                s.DBExtensions = GetFileExtensions(ResStorageType.DotNetX);
                l.Add(s);
                _loadedStores[s.StoreID] = s;
                //-------
                s = new StoreInfo();
                s.Name = ".Net File Based Res (.resources)";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = ".Net File Based Resource Storage Writer";
                s.Description = "";
                s.StoreID = (int)ResStorageType.DotNetFile;
                s.DBExtensions = GetFileExtensions(ResStorageType.DotNetFile);
                l.Add(s);
                _loadedStores[s.StoreID] = s;
                //-------
                s = new StoreInfo();
                s.Name = ".Net DLL Based Res (.resources)";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = ".Net DLL Based Resource Storage Writer";
                s.Description = "";
                s.StoreID = (int)ResStorageType.DotNetDll;
                s.DBExtensions = GetFileExtensions(ResStorageType.DotNetDll);
                l.Add(s);
                _loadedStores[s.StoreID] = s;
                //-------
                s = new StoreInfo();
                s.Name = "Xml Unified Storage";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = "Xml Unified Resource Storage Writer";
                s.Description = "";
                s.StoreID = (int)ResStorageType.Xml;
                s.DBExtensions = GetFileExtensions(ResStorageType.Xml);
                l.Add(s);
                _loadedStores[s.StoreID] = s;
                //-------
                s = new StoreInfo();
                s.Name = "Windows RT Storage";
                s.AssemblyID = "282e801e-4b17-56fa-f9d0-15e0175f0e06";
                s.BriefInfo = "Windows Runtime Resource Storage Writer";
                s.Description = "";
                s.StoreID = (int)ResStorageType.WinRT;
                s.DBExtensions = GetFileExtensions(ResStorageType.WinRT);
                l.Add(s);
                _loadedStores[s.StoreID] = s;
            }
            else
            {
                foreach (DictionaryEntry d in _loadedStores) l.Add(d.Value as StoreInfo);
            }
            // ArrayList.ToArray with an element type gives a typed StoreInfo array instead of
            // object[].
            return (StoreInfo[])l.ToArray(typeof(StoreInfo));
        }
        //-------
        public override void SetSchema(string schema)
        {
            // Forwarded unchanged to the writer, so a database must already be created or loaded.
            ResWriter.SetSchema(schema);
        }
        //-------
        public override void SetSound(bool On)
        {
        }
        //-------
        public override void SetWriter(ResStorageType storage_type)
        {
            // Setting the type first stores the previous type in oldStorageType. commitOld can
            // then commit and close the writer that was open under that type.
            StorageType = storage_type;
            commitOld();
        }
        //-------
        private void OnIdleEvent(SysEvent e)
        {
          if (_idleHandler != null) _idleHandler(e);
        }
        //-------
        private void OnStateEvent(SysEvent e)
        {
          if (_stateHandler != null) _stateHandler(e);
        }
        //-------
        public override void CreateDatabase(string dbname)
        {
            CreateDatabase(dbname, false);
        }
        //-------
        public override void CreateDatabase(string dbname, bool Override)
        {
            StoreInfo store = null;
            // A storage type must be chosen first through StorageType or SetWriter. The commitOld
            // call that follows commits and closes any writer still open under a previous type
            // before a new one replaces it.
            if (_stype == ResStorageType.Unknown) throw new Exception("The storage type is not yet specified");
            //---
            commitOld();
            //--------
            foreach (DictionaryEntry d in LoadedStores)
            {
                // When nothing matches, store still holds the last entry enumerated. That is why
                // the test after the loop compares StoreID again instead of checking only for
                // null.
                store = d.Value as StoreInfo;
                if (store.StoreID == (int)_stype)
                {
                  break;
                }
            }
            // Types with no registered store, such as DotNetDllX, end here with an exception
            // thrown to the caller, before the try block of the overload below.
            if (store == null || store.StoreID != (int)_stype) throw new Exception("Resource storage type: " + dbname + " is unknown!");
            CreateDatabase(dbname, Override, store);
        }
        //-------
        public override void CreateDatabase(string dbname, StoreInfo store)
        {
            CreateDatabase(dbname, false, store);
        }
        //-------
        public override void CreateDatabase(string dbname, bool Override, StoreInfo store)
        {
            try
            {
                // Errors is cleared first so that HasErrors below judges only the outcome of this
                // call.
                Errors.Clear();
                StoreID = store.StoreID;
                // commitOld runs again here because this overload can also be called directly with
                // any store, skipping the overload above.
                commitOld();
                // Assigning through the property records the previous type in oldStorageType
                // whenever the type actually changes.
                StorageType = (ResStorageType)store.StoreID;
                //---
                CultureInfo lang = new CultureInfo(DefaultCulture);
                // The LCID of DefaultCulture is published to UniResStoreBase.SeedLCID before any
                // writer is built. If DefaultCulture cannot be resolved, the exception is caught
                // below and lands in Errors.
                UniResStoreBase.SeedLCID = lang.LCID;
                //---
                switch (StorageType)
                {
                    case ResStorageType.UniResLite: //UniResLite
                        // Only UniResLite receives the store's DataBlockSize here; loadDatabase
                        // and the UniResLite export path pass a fixed 50 instead.
                        ResWriter = Storage.UniResStoreLiteWriter.Initialize(dbname, CultureOptions, store.DataBlockSize, false);
                        break;
                    case ResStorageType.Xml:
                        ResWriter = Storage.UniResXmlStore.Initialize(dbname, CultureOptions);
                        break;
                    case ResStorageType.DotNetFile:
                        UseFileResource = true;
                        // The second argument chooses file-based output for DotNetFile and
                        // DLL-based output for DotNetDll, and Override is passed on to the store.
                        ResWriter = Storage.DotNetResStore.Initialize(dbname, true, Override, CultureOptions);
                        break;
                    case ResStorageType.DotNetDll:
                        UseFileResource = false;
                        ResWriter = Storage.DotNetResStore.Initialize(dbname, false, Override, CultureOptions);
                        break;
                    case ResStorageType.DotNetX:
                        UseFileResource = true;
                        ResWriter = Storage.DotNetResXStore.Initialize(dbname, true, Override, CultureOptions);
                        break;
                    case ResStorageType.DotNetDllX:
                        UseFileResource = false;
                        ResWriter = Storage.DotNetResXStore.Initialize(dbname, false, Override, CultureOptions);
                        break;
                    case ResStorageType.WinRT:
                        UseFileResource = false;
                        ResWriter = Storage.WinRTReswStore.Initialize(dbname, false, Override, CultureOptions);
                        break;
                    // The value 10000 builds no writer, so ResWriter keeps whatever it held
                    // before.
                    case (ResStorageType)10000:
                        break;
                    default:
                        // The exception thrown here is caught below and turned into an entry in
                        // Errors, so callers see it only there and not as a thrown exception.
                        throw new Exception("The storage type: <<" + StorageType + ">> does not has a handler at present");
                }
                // The database is recorded as loaded only when this call added no error. Name and
                // open state are set even after errors.
                if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1;
                _dbname = dbname;
                DBClosed = false;
            }
            catch (Exception e)
            {
                // Walks the exception and each of its inner exceptions in turn, appending the type
                // name, message and stack trace of each, with CRLF line breaks, into one error
                // text.
                String s = "";
                while (e != null)
                {
                    s += "Exception: " + e.GetType().Name + "\r\n";
                    s += e.Message + "\r\n";
                    s += e.StackTrace + "\r\n";
                    e = e.InnerException;
                }
                addError(s);
            }
        }
        //-------
        private bool HasErrors()
        {
            // An entry counts as an error when it is a non-blank string or a DBMessages whose
            // Error is non-blank. Entries of other types, and messages with a null or blank Error,
            // are ignored.
            foreach (Object o in Errors)
            {
                if (o is string)
                { if ((o as String).Trim() != "") return true; }
                else if (o is DBMessages)
                {
                    DBMessages m = o as DBMessages;
                    if (m.Error != null && m.Error.Trim() != "") return true;
                }
            }
            return false;
        }
        //-------
        public override void LoadDatabase(string dbname)
        {
            // The key includes the current storage type, so the same name opened under another
            // type is loaded again instead of being skipped.
            if (_stype == ResStorageType.Unknown) throw new Exception("The storage type is not yet specified");
            //---
            if (_loadedDb[dbname + ":" + _stype] != null) return;
            // Opens the database for writing; ReadDatabase is the read-only counterpart.
            loadDatabase(dbname);
            // When the load ended in an exception, the inner method never reached its own
            // assignment of _dbname, so the name is recorded here instead. The key is added only
            // when no error was reported.
            if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1; else _dbname = dbname;
        }
        //-------
        public override void ReadDatabase(string dbname)
        {
            if (_stype == ResStorageType.Unknown) throw new Exception("The storage type is not yet specified");
            //---
            if (_loadedDb[dbname + ":" + _stype] != null) return;
            // Passing true makes loadDatabase choose the read-only Load methods instead of
            // LoadExisting.
            loadDatabase(dbname, true);
            if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1; else _dbname = dbname;
        }
        //-------
        public override void ReloadDatabase(string dbname)
        {
            if (_stype == ResStorageType.Unknown) throw new Exception("The storage type is not yet specified");
            //---
            Shutdown();
            loadDatabase(dbname);
            if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1; else _dbname = dbname;
        }
        //-------
        private void loadDatabase(string dbname)
        {
          loadDatabase(dbname, false);
        }
        //-------
        private void loadDatabase(string dbname, bool readOnly)
        {
            StoreInfo store = null;
            // Uses the same store lookup as CreateDatabase. A type without a registered store
            // throws here, outside the try block of the actual load.
            foreach (DictionaryEntry d in LoadedStores)
            {
                store = d.Value as StoreInfo;
                if (store.StoreID == (int)_stype)
                {
                  break;
                }
            }
            if (store == null || store.StoreID != (int)_stype) throw new Exception("Resource storage type: " + dbname + " is unknown!");
            loadDatabase(dbname, store, readOnly);
        }
        //-------
        public override void LoadDatabase(string dbname, StoreInfo store)
        {
            // Writing the field bypasses the property. When loadDatabase later assigns the same
            // type through StorageType it sees no change, so oldStorageType keeps its earlier
            // value.
            _stype = (ResStorageType)store.StoreID;
            if (_loadedDb[dbname + ":" + _stype] != null) return;
            loadDatabase(dbname, store);
            if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1; else _dbname = dbname;
        }
        //-------
        public override void ReadDatabase(string dbname, StoreInfo store)
        {
            // Sets the type from the store as LoadDatabase does, then checks the key and opens
            // read-only.
            _stype = (ResStorageType)store.StoreID;
            if (_loadedDb[dbname + ":" + _stype] != null) return;
            loadDatabase(dbname, store, true);
            if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1; else _dbname = dbname;
        }
        //-------
        public override void ReloadDatabase(string dbname, StoreInfo store)
        {
            // Sets the type from the store before Shutdown, so the reload runs under the store's
            // type even if another type was in use.
            _stype = (ResStorageType)store.StoreID;
            Shutdown();
            loadDatabase(dbname, store);
            if (!HasErrors()) _loadedDb[dbname + ":" + _stype] = 1; else _dbname = dbname;
        }
        //-------
        private void loadDatabase(string dbname, StoreInfo store)
        {
            loadDatabase(dbname, store, false);
        }
        //-------
        private void loadDatabase(string dbname, StoreInfo store, bool readOnly)
        {
            try
            {
                // Cleared so that the callers' HasErrors checks see only what this load reported.
                Errors.Clear();
                // Runs before the type is reassigned below, so it acts on the type recorded by
                // earlier changes of StorageType.
                commitOld();
                StoreID = store.StoreID;
                StorageType = (ResStorageType)store.StoreID;
                CultureInfo lang = new CultureInfo(DefaultCulture);
                UniResStoreBase.SeedLCID = lang.LCID;
                switch (StorageType)
                {
                    case ResStorageType.UniResLite: //UniResLite
                        // The UniResLite loaders take the name without extension, so only the
                        // first registered extension is removed, e.g. with an extension ".x" the
                        // name "app.x" becomes "app".
                        if (dbname.EndsWith(store.DBExtensions[0]))
                            dbname = dbname.Substring(0, dbname.Length - store.DBExtensions[0].Length);
                        // Write access uses the writer with a fixed block size of 50. Read-only
                        // access uses the reader class, which takes no block size.
                        if (!readOnly) ResWriter = Storage.UniResStoreLiteWriter.LoadExisting(dbname, CultureOptions, 50, false);
                        else ResWriter = Storage.UniResStoreLiteReader.Load(dbname, CultureOptions, false);
                        break;
                    case ResStorageType.Xml:
                        // Each type offers LoadExisting for write access and Load for read-only
                        // access, chosen by readOnly.
                        if (!readOnly) ResWriter = Storage.UniResXmlStore.LoadExisting(dbname, CultureOptions);
                        else ResWriter = Storage.UniResXmlStore.Load(dbname, CultureOptions);
                        break;
                    case ResStorageType.DotNetFile:
                        UseFileResource = true;
                        if (!readOnly) ResWriter = Storage.DotNetResStore.LoadExisting(dbname, true, CultureOptions);
                        else ResWriter = Storage.DotNetResStore.Load(dbname, true, CultureOptions);
                        break;
                    case ResStorageType.DotNetDll:
                        UseFileResource = false;
                        if (!readOnly) ResWriter = Storage.DotNetResStore.LoadExisting(dbname, false, CultureOptions);
                        else ResWriter = Storage.DotNetResStore.Load(dbname, false, CultureOptions);
                        break;
                    case ResStorageType.DotNetX:
                        UseFileResource = true;
                        if (!readOnly) ResWriter = Storage.DotNetResXStore.LoadExisting(dbname, true, CultureOptions);
                        else ResWriter = Storage.DotNetResXStore.Load(dbname, true, CultureOptions);
                        break;
                    case ResStorageType.DotNetDllX:
                        UseFileResource = false;
                        if (!readOnly) ResWriter = Storage.DotNetResXStore.LoadExisting(dbname, false, CultureOptions);
                        else ResWriter = Storage.DotNetResXStore.Load(dbname, false, CultureOptions);
                        break;
                    case ResStorageType.WinRT:
                        UseFileResource = false;
                        if (!readOnly) ResWriter = Storage.WinRTReswStore.LoadExisting(dbname, false, CultureOptions);
                        else ResWriter = Storage.WinRTReswStore.Load(dbname, false, CultureOptions);
                        break;
                    // The value 10000 again opens nothing and leaves ResWriter as it was.
                    case (ResStorageType)10000:
                        break;
                    default:
                        // Unlike CreateDatabase, an unhandled type is reported through addError
                        // without an exception, and the lines below still mark the database open.
                        addError("The storage type: <<" + StorageType + ">> does not has a handler at present");
                        break;
                }
                // Set even when the switch reported errors; only an exception skips these two
                // assignments.
                DBClosed = false;
                _dbname = dbname;
            }
            catch (Exception e)
            {
                String s = "";
                while (e != null)
                {
                    s += "Exception: " + e.GetType().Name + "\r\n";
                    s += e.Message + "\r\n";
                    s += e.StackTrace + "\r\n";
                    e = e.InnerException;
                }
                addError(s);
            }
        }
        //-------
        private void addError(String err)
        {
            // Wraps the text in a DBMessages as its Error, which is the form HasErrors recognises.
            DBMessages m = new DBMessages();
            m.Error = err;
            Errors.Add(m);
        }
        //-------
        private void commitOld()
        {
            // Nothing is done when no earlier type is recorded, no writer exists, or no database
            // is loaded.
            if (oldStorageType == ResStorageType.Unknown || ResWriter == null || _loadedDb.Count == 0)
                return;
            //----
            if (!DBClosed)
            {
                // The old writer is committed before Shutdown closes it and clears the loaded
                // keys, so its pending changes are kept when the type changes.
                ResWriter.Commit();
                Shutdown();
            }
            // Shutdown resets oldStorageType to Unknown. Writing _stype back afterwards means a
            // later commitOld still finds a recorded type, and this also happens when the database
            // was already closed.
            oldStorageType = _stype;
        }
        //-------
        public override void ResetAccount(string dbname)
        {
            // The returned status is kept in AccStatus for callers, and a failure's text is also
            // copied into Errors.
            AccStatus = ResWriter.ResetAccount(dbname);
            if (!AccStatus.Suc)
            {
                DBMessages m = new DBMessages();
                m.Error = AccStatus.Err;
                Errors.Add(m);
            }
            // The key is removed whether or not the reset succeeded, so the next LoadDatabase with
            // this name opens it again.
            _loadedDb.Remove(dbname + ":" + _stype);
        }
        //-------
        public override void ChangeOnlineStatus(OnlineStatus status)
        {
            ResWriter.ChangeOnlineStatus(status);
        }
        //-------
        public override void SyncClient(SoapHttpClientProtocol client)
        {
            ResWriter.SyncClient(client);
        }
        //-------
        public override long[] ListContextSubscription()
        {
            return ResWriter.ListContextSubscription();
        }
        //-------
        public override void UpdateContext(Boolean InclGlobal)
        {
            DBMessages msg;
            // The writer may return one message through the out value. It is appended only when
            // present, and earlier entries in Errors are kept.
            ResWriter.UpdateContext(InclGlobal, out msg);
            if (msg != null)
                Errors.Add(msg);
        }
        //-------
        public override void UpdateContextSubscription(Boolean Add)
        {
            DBMessages msg;
            ResWriter.UpdateContextSubscription(Add, out msg);
            if (msg != null)
                Errors.Add(msg);
        }
        //-------
        public override ProjectInfo UpdateProject(ProjectInfo Project, out DBMessages Msg)
        {
            // The message goes back to the caller directly and is not added to Errors.
            return ResWriter.UpdateProject(Project, out Msg);
        }
        //-------
        public override ProjectInfo[] ListProjects(bool IncludeGlobal, out bool AddProject)
        {
            return ResWriter.ListProjects(IncludeGlobal, out AddProject);
        }
        //-------
        public override void SetProjects(ProjectInfo[] projects, bool Append)
        {
            ResWriter.SetProjects(projects, Append);
        }

        //-------
        private Hashtable PageTable = new Hashtable();
        public override void CreatePage(string page_root, string culture)
        {
            // A page already in PageTable is reused. The early return also leaves Errors untouched
            // for that call.
            if (PageTable[page_root] != null) return;
            Errors.Clear();
            //--------
            DBMessages msg;
            CultureInfo ci = new CultureInfo(culture);
            // The culture name is converted to its LCID for the writer. The frame is stored even
            // when a message comes back with it.
            ResPageFrame frame = ResWriter.AddPageFrame(page_root, ci.LCID, out msg);
            PageTable[page_root] = frame;
            if (msg != null) Errors.Add(msg);
        }
        //-------
        public override void InitResource()
        {
            // An existing table is kept, so items gathered by Process survive repeated calls until
            // StorageCommit or StorageAbort clears them.
            if (currList == null) currList = new Hashtable();
        }
        //-------
        public override bool InitPage(string page_root, string culture)
        {
            // Always reports success; problems in CreatePage are visible only through Errors.
            CreatePage(page_root, culture);
            return true;
        }
        //-------
        public override ProjPeer[] ListProjectPeers()
        {
            return ResWriter.ListProjectPeers();
        }
        //-------
        public override UserMessage[] DownloadMessages(bool NewOnly)
        {
            // Only incoming messages are requested, because OutGoing is passed as false.
            return ResWriter.DownloadMessages(NewOnly, false);
        }
        //-------
        public override void UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs)
        {
            ResWriter.UpdateLocalMessages(PubMsgs, UserMsgs);
        }
        //-------
        public override UserMessage[] DownloadMessages(bool NewOnly, bool OutGoing)
        {
            return ResWriter.DownloadMessages(NewOnly, OutGoing);
        }
        //-------
        public override UserMessage[] GetReplyMessages(long MsgID)
        {
            return ResWriter.GetReplyMessages(MsgID);
        }
        //-------
        public override string GetUserMessageDetails(long MsgID, bool Delete,
          ref UserDupMessage[] DupMsgs, out MessageSender[] ForwardChain)
        {
            return ResWriter.GetUserMessageDetails(MsgID, Delete, ref DupMsgs, out ForwardChain);
        }
        //-------
        public override MessageSender[] GetUserMessageTrace(long MsgID)
        {
            return ResWriter.GetUserMessageTrace(MsgID);
        }
        //-------
        public override long[] SendMessage(long[] Receivers, bool Forward, UserMessage Msg)
        {
            return ResWriter.SendMessage(Receivers, Forward, Msg);
        }
        //-------
        public override void DeleteMessages(long[] IDList)
        {
            ResWriter.DeleteMessages(IDList);
        }
        //-------
        public override int ItemCount(int lcid)
        {
            return ResWriter.ItemCount(lcid);
        }
        //-------
        public override bool ItemExists(string culture, string page, string ResID)
        {
            CultureInfo ci = new CultureInfo(culture);
            // The writer takes the resource ID before the page, the reverse of this method's
            // parameter order.
            return ResWriter.ItemExists(ci.LCID, ResID, page);
        }
        //-------
        public override bool ItemExists(int lcid, string page, string ResID)
        {
            return ResWriter.ItemExists(lcid, ResID, page);
        }
        //-------
        public override void ImportResources(string in_dbname, ResStorageType src_type, int[] lcids, bool update)
        {
            // Reads items from the named source and writes them into the writer that is open now.
            // NotSpecified and types without a case, such as RemoteSOAP, do nothing.
            switch (src_type)
            {
                case ResStorageType.NotSpecified:
                    break;
                case ResStorageType.UniResLite:
                    ImportFromUniResLite(in_dbname, lcids, update);
                    break;
                case ResStorageType.Xml:
                    ImportFromXml(in_dbname, lcids, update);
                    break;
                case ResStorageType.DotNetFile:
                case ResStorageType.DotNetX:
                    // DotNetFile and DotNetX are read file-based, while DotNetDll and DotNetDllX
                    // are read DLL-based. ImportFromDotNetRes then picks the store class from the
                    // type.
                    ImportFromDotNetRes(in_dbname, src_type, true, lcids, update);
                    break;
                case ResStorageType.DotNetDll:
                case ResStorageType.DotNetDllX:
                    ImportFromDotNetRes(in_dbname, src_type, false, lcids, update);
                    break;
                case ResStorageType.WinRT:
                    // WinRT sources are always read with fileBased set to false.
                    ImportFromWinRTRes(in_dbname, src_type, false, lcids, update);
                    break;
            }
        }

        //-------
        private void ImportFromBplusTree(string in_dbname, int[] lcids, bool update)
        {
        }
        //------
        private void ImportFromUniResLite(string in_dbname, int[] lcids, bool update)
        {
            // A bare instance serves only to list the extensions. The first one found at the end
            // of the name is removed before loading, as the loader expects.
            Storage.UniResStoreLiteReader rd = new Storage.UniResStoreLiteReader();
            foreach (string ext in rd.FileExtensions)
            {
                if (in_dbname.EndsWith(ext))
                {
                    in_dbname = in_dbname.Substring(0, in_dbname.Length - ext.Length);
                    break;
                }
            }
            //----
            rd = Storage.UniResStoreLiteReader.Load(in_dbname, CultureOptions, false);
            // Import shuts this reader down when it finishes, whether or not it succeeded.
            Import(rd, in_dbname, lcids, update);
        }
        //------
        private void ImportFromXml(string in_dbname, int[] lcids, bool update)
        {
            Storage.UniResXmlStore rd = Storage.UniResXmlStore.Load(in_dbname, CultureOptions);
            Import(rd, in_dbname, lcids, update);
        }
        //-------
        private void ImportFromDotNetRes(string in_dbname, ResStorageType src_type, bool fileBased, int[] lcids, bool update)
        {
            IUniResStore rd;
            // DotNetDll and DotNetFile are read with DotNetResStore, and DotNetX and DotNetDllX
            // with DotNetResXStore.
            if (src_type == ResStorageType.DotNetDll || src_type == ResStorageType.DotNetFile)
                rd = Storage.DotNetResStore.Load(in_dbname, fileBased, CultureOptions);
            else rd = Storage.DotNetResXStore.Load(in_dbname, fileBased, CultureOptions);
            Import(rd, in_dbname, lcids, update);
        }
        //-------
        private void ImportFromWinRTRes(string in_dbname, ResStorageType src_type, bool fileBased, int[] lcids, bool update)
        {
            IUniResStore rd = Storage.WinRTReswStore.Load(in_dbname, fileBased, CultureOptions);
            Import(rd, in_dbname, lcids, update);
        }
        //------
        private char[] trims = new char[] { '\0', '\u0005', '\u0006', '\u0007', '\u0016', '\u000C' };
        /// <summary>
        /// Streams every item from rd into the current writer. Seed items are always kept, and
        /// other items only when their LocID passes IsSelected. Each kept item gets this builder's
        /// ContextID, ProjectID and the update flag. Items are gathered in l and written as sorted
        /// blocks, and the first block whose messages carry a non-empty Error stops the loop.
        /// </summary>
        private void Import(IUniResStore rd, string in_dbname, int[] lcids, bool update)
        {
            byte[] resid;
            List<ResItemBase> l = new List<ResItemBase>();
            Hashtable seeds = new Hashtable();
            // Cleared so that afterwards Errors holds only the messages of this import.
            Errors.Clear();
            //--------
            DBMessages[] batch_msg_list;
            bool halt = false;
            OnProgress("Resource DB Import, Counting ...", "items", 0, 0);
            // The count that rd reports for -1 becomes the total used for progress percentages.
            decimal size = rd.ItemCount(-1);
            int count = 0;
            OnProgress("Resource DB Import", "items", size, 0);
            try
            {
                ResItemBase item = rd.FirstItem(out resid);
                // Trailing characters found in trims are cut from the first text, just as from
                // every later one.
                if (item is ResStrItem) ((ResStrItem)item).Text = ((ResStrItem)item).Text.TrimEnd(trims);
                //------
                if (item != null)
                {
                    item.ContextID = ContextID;
                    item.ProjectID = ProjectID;
                }
                //-------
                while (!halt && resid != null)
                {
                    // An item that is not a ResStrItem is read as a ResBinItem to get its Seed
                    // flag.
                    bool seed = (item is ResStrItem) ? ((ResStrItem)item).Seed : ((ResBinItem)item).Seed;
                    item.Update = update;
                    // Seeds pass regardless of lcids, so each resource keeps its base entry even
                    // when its own culture is not selected.
                    if (seed || IsSelected(item.LocID, lcids)) l.Add(item);
                    // Seeds are recorded by ID so the flush test below can tell that the current
                    // item's seed is among the pending items.
                    if (seed) seeds[item.ID] = 1;
                    // A block is written only once it holds at least bulk_size items and the
                    // current item's ID has its seed among the pending items. The batch can
                    // therefore grow past bulk_size while non-seed items follow.
                    if (l.Count >= bulk_size && seeds[item.ID] != null)
                    {
                        count += l.Count;
                        // Progress is a percentage because BasePageSize is 100, e.g. 250 items
                        // written of 1000 counted gives 100 * 250 / 1000 = 25.
                        decimal percent = ((decimal)BasePageSize * count) / size;
                        OnProgress("Resource DB Import", "items", size, percent);
                        // Items are sorted with their own comparison before the block is inserted.
                        l.Sort();
                        batch_msg_list = null;
                        ResWriter.InsertResBlock(l.ToArray(), out batch_msg_list);
                        if (batch_msg_list != null)
                        {
                            for (int n = 0; n < batch_msg_list.Length; n++)
                            {
                                Errors.Add(batch_msg_list[n]);
                                // Every message is copied into Errors, but only the first
                                // non-empty Error sets halt. The while test then ends the loop
                                // before another block is gathered.
                                if (!halt)
                                    halt = batch_msg_list[n].Error != "";
                            }
                        }
                        l.Clear();
                        // The seed record is reset with each block, so the next flush waits until
                        // a seed enters the new batch.
                        seeds.Clear();
                    }
                    // A null resid marks the end of the source, and the returned item is touched
                    // only when a resid came with it.
                    item = rd.GetNextItem(out resid);
                    if (resid != null)
                    {
                        if (item is ResStrItem) ((ResStrItem)item).Text = ((ResStrItem)item).Text.TrimEnd(trims);
                        // Notes are trimmed only when they contain something besides whitespace.
                        if (item.Note != null && item.Note.Trim() != "") item.Note = item.Note.TrimEnd(trims);
                        //---
                        item.ContextID = ContextID;
                        item.ProjectID = ProjectID;
                    }
                }
                // The last partial block is written here, unless an earlier block already failed.
                if (!halt && l.Count > 0)
                {
                    count += l.Count;
                    decimal percent = ((decimal)BasePageSize * count) / size;
                    OnProgress("Resource DB Import", "items", size, percent);
                    l.Sort();
                    batch_msg_list = null;
                    ResWriter.InsertResBlock(l.ToArray(), out batch_msg_list);
                    if (batch_msg_list != null)
                    {
                        for (int n = 0; n < batch_msg_list.Length; n++)
                        {
                            Errors.Add(batch_msg_list[n]);
                            if (!halt)
                                halt = batch_msg_list[n].Error != "";
                        }
                    }
                    l.Clear();
                    seeds.Clear();
                }
            }
            catch (Exception x)
            {
                // On failure, the texts of the pending batch are written as UTF-8 to __tmp.dat in
                // the directory of in_dbname. The exception is then rethrown wrapped. Binary items are
                // passed over.
                if (l.Count > 0)
                {
                    // The directory part ends at the last backslash. A name without a backslash
                    // gives an empty prefix, so the file is created relative to the process's
                    // current directory.
                    string fpath = in_dbname.Substring(0, in_dbname.LastIndexOf('\\') + 1);
                    StreamWriter sw = new StreamWriter(fpath + "__tmp.dat", false, Encoding.UTF8);
                    foreach (ResStrItem s in l.OfType<ResStrItem>())
                        sw.WriteLine(s.Text);
                    sw.Close();
                }
                throw new Exception("Exception caught", x);
            }
            finally { rd.ShutDown(); }
        }
        //-------
        private bool IsSelected(int lcid, int[] lcids)
        {
            // A null list selects every culture; otherwise an exact LCID match is needed, e.g.
            // lcids {1033, 1036} accepts 1036 but rejects 1031.
            if (lcids == null) return true;
            foreach (int n in lcids) if (n == lcid) return true;
            return false;
        }
        //-------
        public override void ExportResources(string out_dbname, ResStorageType dest_type, bool create_new, int[] lcids, IResEnum iter, bool update)
        {
            // Copies items from the open writer into a new or existing destination. RemoteSOAP is
            // refused with an explanatory message added to Errors, and NotSpecified does nothing.
            switch (dest_type)
            {
                case ResStorageType.NotSpecified:
                    break;
                case ResStorageType.UniResLite:
                    ExportToUniResLite(out_dbname, create_new, lcids, iter, update);
                    break;
                case ResStorageType.Xml:
                    ExportToXml(out_dbname, create_new, lcids, iter, update);
                    break;
                case ResStorageType.DotNetFile:
                case ResStorageType.DotNetX:
                    ExportToDotNetRes(out_dbname, dest_type, create_new, true, lcids, iter, update);
                    break;
                case ResStorageType.DotNetDll:
                case ResStorageType.DotNetDllX:
                    ExportToDotNetRes(out_dbname, dest_type, create_new, false, lcids, iter, update);
                    break;
                case ResStorageType.WinRT:
                    ExportToWinRTRes(out_dbname, dest_type, create_new, false, lcids, iter, update);
                    break;
                case ResStorageType.RemoteSOAP:
                    {
                      DBMessages m = new DBMessages();
                      m.Error = "One should do it the other way around. Please log into the remote website, select suitable projects and import it within desired context.";
                      Errors.Add(m);
                    }
                    break;
            }
        }

        //-------
        private void ExportToBplusTree(string out_dbname, bool create_new, int[] lcids, IResEnum iter, bool update)
        {
        }
        //------
        private void ExportToUniResLite(string out_dbname, bool create_new, int[] lcids, IResEnum iter, bool update)
        {
            // Extensions are stripped as in ImportFromUniResLite. create_new chooses Initialize
            // over LoadExisting, and both pass a block size of 50.
            Storage.UniResStoreLiteWriter wd = new Storage.UniResStoreLiteWriter();
            foreach (string ext in wd.FileExtensions)
            {
                if (out_dbname.EndsWith(ext))
                {
                    out_dbname = out_dbname.Substring(0, out_dbname.Length - ext.Length);
                    break;
                }
            }
            //-----
            if (create_new) wd = Storage.UniResStoreLiteWriter.Initialize(out_dbname, CultureOptions, 50, false);
            else wd = Storage.UniResStoreLiteWriter.LoadExisting(out_dbname, CultureOptions, 50, false);
            Export(wd, out_dbname, lcids, iter, update);
        }
        //------
        private void ExportToXml(string out_dbname, bool create_new, int[] lcids, IResEnum iter, bool update)
        {
            Storage.UniResXmlStore wd;
            // create_new starts a fresh store; otherwise the existing one is opened for writing.
            if (create_new) wd = Storage.UniResXmlStore.Initialize(out_dbname, CultureOptions);
            else wd = Storage.UniResXmlStore.LoadExisting(out_dbname, CultureOptions);
            Export(wd, out_dbname, lcids, iter, update);
        }
        //-------
        private void ExportToDotNetRes(string out_dbname, ResStorageType dest_type, bool create_new, bool fileBased, int[] lcids, IResEnum iter, bool update)
        {
            IUniResStore wd;
            if (dest_type == ResStorageType.DotNetDll || dest_type == ResStorageType.DotNetFile)
            {
                // New .NET and WinRT destinations are always created with the override flag set to
                // true.
                if (create_new) wd = Storage.DotNetResStore.Initialize(out_dbname, fileBased, true, CultureOptions);
                else wd = Storage.DotNetResStore.LoadExisting(out_dbname, fileBased, CultureOptions);
            }
            else
            {
                if (create_new) wd = Storage.DotNetResXStore.Initialize(out_dbname, fileBased, true, CultureOptions);
                else wd = Storage.DotNetResXStore.LoadExisting(out_dbname, fileBased, CultureOptions);
            }
            Export(wd, out_dbname, lcids, iter, update);
        }
        //-------
        private void ExportToWinRTRes(string out_dbname, ResStorageType dest_type, bool create_new, bool fileBased, int[] lcids, IResEnum iter, bool update)
        {
            IUniResStore wd;
            if (create_new) wd = Storage.WinRTReswStore.Initialize(out_dbname, fileBased, true, CultureOptions);
            else wd = Storage.WinRTReswStore.LoadExisting(out_dbname, fileBased, CultureOptions);
            Export(wd, out_dbname, lcids, iter, update);
        }
        //------
        private void Export(IUniResStore wd, string out_dbname, int[] lcids, IResEnum iter, bool update)
        {
            // l is created here instead of in the export routines so that the catch block can dump
            // the batch that was still pending.
            Errors.Clear();
            List<ResItemBase> l = new List<ResItemBase>();
            try
            {
                // A null iterator exports everything the open writer holds; otherwise only the
                // resources the iterator lists are exported.
                if (iter == null) RawExport(wd, l, lcids, update);
                else SelectiveExport(wd, l, lcids, iter, update);
            }
            catch (Exception x)
            {
                if (l.Count > 0)
                {
                    string fpath = out_dbname.Substring(0, out_dbname.LastIndexOf('\\') + 1);
                    StreamWriter sw = new StreamWriter(fpath + "__tmp.dat", false, Encoding.UTF8);
                    foreach (ResStrItem s in l.OfType<ResStrItem>())
                        sw.WriteLine(s.Text);
                    sw.Close();
                }
                throw new Exception("Exception caught", x);
            }
            finally
            {
                // The destination is committed and shut down even after an exception, so blocks
                // written before the failure remain in it.
                wd.Commit();
                wd.ShutDown();
            }
        }
        //-------
        private void RawExport(IUniResStore wd, List<ResItemBase> l, int[] lcids, bool update)
        {
            // Walks every item of the open writer with FirstItem and GetNextItem. It applies the
            // same culture filter, trimming, stamping and block rules as Import, but writes into
            // the destination wd.
            byte[] resid;
            Hashtable seeds = new Hashtable();
            DBMessages[] batch_msg_list;
            bool halt = false;
            OnProgress("Resource DB Export, Counting ...", "items", 0, 0);
            decimal size = ResWriter.ItemCount(-1);
            int count = 0;
            OnProgress("Resource DB Export", "items", size, 0);
            ResItemBase item = ResWriter.FirstItem(out resid);
            if (item is ResStrItem) ((ResStrItem)item).Text = ((ResStrItem)item).Text.TrimEnd(trims);
            if (item != null)
            {
                item.ContextID = ContextID;
                item.ProjectID = ProjectID;
            }
            while (!halt && resid != null)
            {
                bool seed = (item is ResStrItem) ? ((ResStrItem)item).Seed : ((ResBinItem)item).Seed;
                item.Update = update;
                // Seed items are always selected, so every seed's ID ends up in seeds.
                bool sel = seed || IsSelected(item.LocID, lcids);
                if (sel)
                { 
                  l.Add(item);
                  if (seed) seeds[item.ID] = 1;
                }
                // A block is cut only at an item whose ID has its seed among the pending items,
                // once at least bulk_size items are waiting.
                if (l.Count >= bulk_size && seeds[item.ID] != null)
                {
                    count += l.Count;
                    decimal percent = ((decimal)BasePageSize * count) / size;
                    OnProgress("Resource DB Export", "items", size, percent);
                    l.Sort();
                    batch_msg_list = null;
                    wd.InsertResBlock(l.ToArray(), out batch_msg_list);
                    if (batch_msg_list != null)
                    {
                        for (int n = 0; n < batch_msg_list.Length; n++)
                        {
                            Errors.Add(batch_msg_list[n]);
                            if (!halt) halt = batch_msg_list[n].Error != "";
                        }
                    }
                    l.Clear();
                    // Destinations derived from UniResStoreBase are also committed when the
                    // running count is an exact multiple of BasePageSize * bulk_size, e.g. at 5000
                    // items if bulk_size were 50. A count that steps past such a multiple does not
                    // commit, and other destinations are committed only by Export.
                    if (wd is UniResStoreBase)
                    {
                        if (count > 0 && count % (BasePageSize * bulk_size) == 0)
                        {
                            OnProgress("Resource DB Export, commiting ... ", "items", size, percent);
                            wd.Commit();
                        }
                    }
                }
                // Items are read from ResWriter, not from wd; the destination is only written to.
                item = ResWriter.GetNextItem(out resid);
                if (resid != null)
                {
                    if (item is ResStrItem) ((ResStrItem)item).Text = ((ResStrItem)item).Text.TrimEnd(trims);
                    if (item.Note != null && item.Note.Trim() != "") item.Note = item.Note.TrimEnd(trims);
                    //---
                    item.ContextID = ContextID;
                    item.ProjectID = ProjectID;
                }
            }
            if (!halt && l.Count > 0)
            {
                batch_msg_list = null;
                l.Sort();
                count += l.Count;
                decimal percent = ((decimal)BasePageSize * count) / size;
                OnProgress("Resource DB Export", "items", size, percent);
                wd.InsertResBlock(l.ToArray(), out batch_msg_list);
                if (batch_msg_list != null)
                {
                    for (int n = 0; n < batch_msg_list.Length; n++)
                    {
                        Errors.Add(batch_msg_list[n]);
                        if (!halt) halt = batch_msg_list[n].Error != "";
                    }
                }
                l.Clear();
            }
            // Here seed IDs are kept across blocks and cleared only at the end.
            seeds.Clear();
        }
        //-------
        private bool IsSeed(ResItemBase itm)
        {
          // Anything that is not a ResStrItem is cast to ResBinItem, so other item types raise
          // InvalidCastException.
          return   (itm is ResStrItem) ? ((ResStrItem)itm).Seed : ((ResBinItem)itm).Seed;
        }
        //-------
        private void SelectiveExport(IUniResStore wd, List<ResItemBase> l, int[] lcids, IResEnum iter, bool update)
        {
            // Exports only the resources that iter lists. For each index it fetches every culture
            // variant of that resource ID from the open writer and handles them as one group.
            Hashtable seeds = new Hashtable();
            DBMessages[] batch_msg_list;
            bool halt = false;
            OnProgress("Resource DB Export, Counting ...", "items", 0, 0);
            // The progress total comes from the iterator's count, not from the writer's item
            // count.
            decimal size = iter.Count();
            int count = 0;
            OnProgress("Resource DB Export", "items", size, 0);
            ResItemIndex idx = iter.GetFirst(); 
            // The body runs once for the index from GetFirst before iter.NextItem is first called.
            do  
            {
              ResStrItem s = new ResStrItem();
              // The probe carries only the ID, hex-encoded from the index's raw bytes; the writer
              // returns the items stored under it.
              s.ID = idx.resid.HexEncode(); 
              ResItemBase[] items = ResWriter.CultureListItems(s);
              // Inside a do-while, continue jumps to the NextItem test, so a resource with no
              // items is skipped.
              if (items == null || items.Length == 0) continue;
              // The seed is swapped to index 0 so it enters l and seeds before its culture
              // variants. A group without any seed ends the whole export with an exception.
              if (!IsSeed(items[0]))
              {
                ResItemBase itm = items[0];
                bool found = false;
                //----
                for (int i=0;i<items.Length; i++) if (IsSeed(items[i]))
                  {
                    items[0] = items[i]; items[i] = itm; found = true;
                    break;
                  }
                if (!found) throw new Exception("The seed item is not found for \"" + itm.ID + "\"");
              }
              //-----
              foreach (ResItemBase item in items)
              {
                // Only selected items are trimmed, stamped and flagged, and each one is added to l
                // before that.
                if (IsSeed(item) || IsSelected(item.LocID, lcids)) l.Add(item);
                else continue;
                if (item is ResStrItem) ((ResStrItem)item).Text = ((ResStrItem)item).Text.TrimEnd(trims);
                if (item.Note != null && item.Note.Trim() != "") item.Note = item.Note.TrimEnd(trims);
                //---
                item.ContextID = ContextID;
                item.ProjectID = ProjectID;
                item.Update = update;
                if (IsSeed(item)) seeds[item.ID] = 1;
                // After a flush, l and seeds are cleared together. A group cut part-way therefore
                // does not flush again until a later seed arrives.
                if (l.Count >= bulk_size && seeds[item.ID] != null)
                {
                  count += l.Count;
                  decimal percent = ((decimal)BasePageSize * count) / size;
                  OnProgress("Resource DB Export", "items", size, percent);
                  l.Sort();
                  batch_msg_list = null;
                  wd.InsertResBlock(l.ToArray(), out batch_msg_list);
                  if (batch_msg_list != null)
                  {
                    for (int n = 0; n < batch_msg_list.Length; n++)
                    {
                      Errors.Add(batch_msg_list[n]);
                      if (!halt) halt = batch_msg_list[n].Error != "";
                    }
                  }
                  l.Clear(); seeds.Clear();
                  if (wd is UniResStoreBase)
                  {
                    if (count > 0 && count % (BasePageSize * bulk_size) == 0)
                    {
                      OnProgress("Resource DB Export, commiting ... ", "items", size, percent);
                      wd.Commit();
                    }
                  }
                }
              }
            } while (iter.NextItem(ref idx));
            // The last partial block is written as in RawExport, unless a block already failed.
            if (!halt && l.Count > 0)
            {
              batch_msg_list = null;
              l.Sort();
              count += l.Count;
              decimal percent = ((decimal)BasePageSize * count) / size;
              OnProgress("Resource DB Export", "items", size, percent);
              wd.InsertResBlock(l.ToArray(), out batch_msg_list);
              if (batch_msg_list != null)
              {
                for (int n = 0; n < batch_msg_list.Length; n++)
                {
                  Errors.Add(batch_msg_list[n]);
                  if (!halt) halt = batch_msg_list[n].Error != "";
                }
              }
              l.Clear(); seeds.Clear();
            }
        }
        //-------
        public override string[] GetPages(string culture, IResEnum iter, out StoreMatchState matchState, Nullable<Boolean> textOnly = null)
        {
            // Without a writer or a storage type there are no pages, and matchState is NoMatch.
            if (ResWriter == null || _stype == ResStorageType.Unknown)
            {
                matchState = StoreMatchState.NoMatch;
                return new string[0];
            }
            //-----------
            String pageroot = "Resource Page ";
            int page = 0;
            ArrayList a = new ArrayList();
            // Frames registered earlier, including those from CreatePage, are dropped, so page
            // names refer only to this listing.
            PageTable.Clear();
            // Any state other than HasMatch gives no pages, and the state is passed back to the
            // caller.
            matchState = ResWriter.InitPageFrames(iter);
            if (matchState != StoreMatchState.HasMatch)
                return new String[0];
            //----
            String n;
            ResPageFrame fr;
            // Each call asks for a frame of BasePageSize items. A frame the store does not name
            // gets "Resource Page " plus a running number, e.g. three unnamed frames become
            // "Resource Page 1" to "Resource Page 3".
            while (ResWriter.GetNextPageFrame(BasePageSize, out fr, out n, textOnly))
            {
                if (n == null) n = pageroot + (++page);
                PageTable[n] = fr;
                a.Add(n);
            }
            // The last frame left by GetNextPageFrame is kept as a page when it still has a lower
            // bound or sequence number, full or not. If nothing was listed at all, one empty page
            // is still added, so a matching store always yields at least one page name.
            if (fr.lowid != null || fr.lSeqNum != null)
            {
                if (n == null) n = pageroot + (++page);
                PageTable[n] = fr;
                a.Add(n);
            }
            else if (n == null && a.Count == 0)
            {
                n = pageroot + (++page);
                PageTable[n] = fr;
                a.Add(n);
            }
            return (string[])a.ToArray(typeof(String));
        }
        //-------
        public override void LoadPageItems(string page, ref Hashtable ResTable, ArrayList Lookup,
          out Hashtable multiples, Nullable<Boolean> textOnly = null)
        {
            // Uses DefaultCulture as the culture for the lookup.
            LoadPageItems(DefaultCulture, page, ref ResTable, Lookup, out multiples, textOnly);
        }
        //-------
        public override void LoadPageItems(string culture, string page, ref Hashtable ResTable, ArrayList Lookup,
          out Hashtable multiples, Nullable<Boolean> textOnly = null)
        {
            // A blank or null page leaves ResTable as it was passed and sets multiples to null.
            multiples = null;
            if (page == null || page.Trim() == "")
            { 
              return;
            }
            try
            {
                // A page name that GetPages or CreatePage did not register gives a null frame,
                // which is passed to the writer as it is.
                ResPageFrame frame = PageTable[page] as ResPageFrame;
                CultureInfo ci = new CultureInfo(culture);
                // A null textOnly asks for all items, true for text items only, and false for
                // binary data only.
                if (textOnly == null)
                    ResTable = ResWriter.GetItemList(frame, ci.LCID, out multiples);
                else if (textOnly == true)
                    ResTable = ResWriter.GetTextList(frame, ci.LCID, out multiples);
                else
                    ResTable = ResWriter.GetDataList(frame, ci.LCID, out multiples);
                if (Lookup != null) Lookup.Clear();
                ResItemTransaction tm = ResItemTransaction.None;
                // The app setting default_resitem_transaction_mode sets the mode for every loaded
                // text item. Only "atomic" or "reversible" match, compared case-sensitively; any
                // other value, or no setting, leaves None.
                if (ConfigurationManager.AppSettings["default_resitem_transaction_mode"] != null)
                {
                    if (ConfigurationManager.AppSettings["default_resitem_transaction_mode"] == "atomic")
                        tm = ResItemTransaction.Atomic;
                    else if (ConfigurationManager.AppSettings["default_resitem_transaction_mode"] == "reversible")
                        tm = ResItemTransaction.Reversible;
                }
                // A value is a single ResStrItem, a single ResBinItem, or an ArrayList of
                // ResStrItem entries sharing one key. Binary items get no mode and no Lookup
                // entry.
                foreach (DictionaryEntry de in ResTable)
                {
                    if (de.Value is ResStrItem)
                    {
                        ResStrItem itm = de.Value as ResStrItem;
                        itm.TransactMode = tm;
                        if (Lookup != null)
                        {
                            KeyVal kv = new KeyVal();
                            kv.Key = de.Key as string;
                            kv.Value = itm;
                            Lookup.Add(kv);
                            // Lookup is re-sorted after each single entry and once after each
                            // list, so it is sorted whenever this method returns.
                            Lookup.Sort();
                        }
                    }
                    else
                    {
                        if (de.Value is ResBinItem)
                        {
                            continue;
                        }
                        ArrayList l = de.Value as ArrayList;
                        foreach (Object o in l)
                        {
                            ResStrItem itm = (ResStrItem)o;
                            itm.TransactMode = tm;
                            if (Lookup != null)
                            {
                                KeyVal kv = new KeyVal();
                                kv.Key = de.Key as string;
                                kv.Value = itm;
                                Lookup.Add(kv);
                            }
                        }
                        if (Lookup != null) Lookup.Sort();
                    }
                }
            }
            catch (Exception x)
            {
                // Only the exception message is kept, and the failure is not passed on to the
                // caller.
                DBMessages m = new DBMessages();
                m.Error = x.Message;
                Errors.Add(m);
            }
        }
        //-------
        public override void ChangeTextStatus(long TextID, Boolean Accept, out DBMessages Msg)
        {
            ResWriter.ChangeTextStatus(TextID, Accept, out Msg);
        }
        //-------
        public override void SetTextResComment(long TextID, string Comment, Boolean Author)
        {
            ResWriter.SetTextResComment(TextID, Comment, Author);
        }
        //-------
        public override TextComment[] GetTextResComments(long TextID)
        {
            return ResWriter.GetTextResComments(TextID);
        }
        //-------
        public override void SavePage(string culture, string page, Hashtable ResTable)
        {
            // Nothing is saved without a culture or a table. Beyond this test, culture is not used
            // below.
            if (culture == null || culture.Trim() == null || ResTable == null) return;
            //----
            ArrayList l = new ArrayList();
            List<ResItemBase> ll = new List<ResItemBase>();
            Errors.Clear();
            //--------
            DBMessages[] batch_msg_list;
            bool halt = false;
            // a is reused for every single-item value, so one inner loop handles single items and
            // lists alike.
            ArrayList a = new ArrayList();
            //----
            ArrayList t;
            foreach (DictionaryEntry de in ResTable)
            {
                if (de.Value is ResStrItem)
                {
                    a.Clear(); a.Add(de.Value as ResStrItem);
                    t = a;
                }
                else if (de.Value is ResBinItem)
                {
                    a.Clear(); a.Add(de.Value as ResBinItem);
                    t = a;
                }
                else
                    t = de.Value as ArrayList;
                foreach (Object o in t)
                {
                    ResItemBase val = (ResItemBase)o;
                    if (val is ResStrItem)
                    {
                        ResStrItem rsv;
                        // IsModified hands back the copy to write, and the key goes into l so the
                        // item's flags can be reset later.
                        if (((ResStrItem)val).IsModified(out rsv))
                        {
                            ll.Add(rsv);
                            l.Add(de.Key as string);
                        }
                    }
                    else if (val is ResBinItem)
                    {
                        ResBinItem rbv;
                        if (((ResBinItem)val).IsModified(out rbv))
                        {
                            ll.Add(rbv);
                            l.Add(de.Key as string);
                        }
                    }
                    // A changed content type adds the item itself as well, so one item can appear
                    // twice in a block.
                    if (val.ContentTypeChanged)
                    {
                        ll.Add(val);
                        l.Add(de.Key as string);
                    }
                    // Text and binary items go to separate calls. The text call is made even when
                    // the block holds no text, while the data call only when it holds binary
                    // items.
                    if (ll.Count >= bulk_size)
                    {
                        batch_msg_list = null;
                        ResStrItem[] textItems = ll.OfType<ResStrItem>().ToArray();
                        ResWriter.AddTextResBlock(textItems, out batch_msg_list);
                        if (batch_msg_list != null)
                        {
                            for (int n = 0; n < batch_msg_list.Length; n++)
                            {
                                Errors.Add(batch_msg_list[n]);
                                if (!halt) halt = batch_msg_list[n].Error != "";
                            }
                        }
                        ResBinItem[] dataItems = ll.OfType<ResBinItem>().ToArray();
                        if (dataItems.Length > 0)
                        {
                            ResWriter.AddDataResBlock(dataItems, out batch_msg_list);
                            if (batch_msg_list != null)
                            {
                                for (int n = 0; n < batch_msg_list.Length; n++)
                                {
                                    Errors.Add(batch_msg_list[n]);
                                    if (!halt) halt = batch_msg_list[n].Error != "";
                                }
                            }
                        }
                        ll.Clear();
                    }
                    // An error in any block ends both loops, and items not yet gathered are not
                    // saved.
                    if (halt) break;
                }
                if (halt) break;
            }
            //------
            if (!halt && ll.Count > 0)
            {
                batch_msg_list = null;
                ResStrItem[] textItems = ll.OfType<ResStrItem>().ToArray();
                ResWriter.AddTextResBlock(textItems, out batch_msg_list);
                if (batch_msg_list != null)
                {
                    for (int n = 0; n < batch_msg_list.Length; n++)
                    {
                        Errors.Add(batch_msg_list[n]);
                        if (!halt) halt = batch_msg_list[n].Error != "";
                    }
                }
                //----
                ResBinItem[] dataItems = ll.OfType<ResBinItem>().ToArray();
                if (dataItems.Length > 0)
                {
                    ResWriter.AddDataResBlock(dataItems, out batch_msg_list);
                    if (batch_msg_list != null)
                    {
                        for (int n = 0; n < batch_msg_list.Length; n++)
                        {
                            Errors.Add(batch_msg_list[n]);
                            if (!halt) halt = batch_msg_list[n].Error != "";
                        }
                    }
                }
                ll.Clear();
            }
            //--------
            if (!halt)
            {
                // Flags are reset only when every block succeeded, so after a failure the modified
                // items keep their modified state for a later save. A key listed twice is simply
                // reset twice.
                foreach (string s in l)
                {
                    if (ResTable[s] is ResStrItem)
                    {
                        ResetText(ResTable[s] as ResStrItem);
                    }
                    else if (ResTable[s] is ResBinItem)
                    {
                        ResetData(ResTable[s] as ResBinItem);
                    }
                    else
                    {
                        ArrayList l1 = ResTable[s] as ArrayList;
                        foreach (Object o in l1)
                        {
                            ResItemBase val = (ResItemBase)o;
                            if (val is ResStrItem) ResetText(val as ResStrItem);
                            else ResetData(val as ResBinItem);
                        }
                    }
                }
            }
        }
        //-------
        private void ResetText(ResStrItem itm)
        {
            // Clears the item's modified state and its content-type flag, then the modified state
            // of each contender that has one.
            if (itm.Modified)
            {
                itm.Modified = false;
                itm.ResetState();
            }
            if (itm.ContentTypeChanged) itm.ContentTypeChanged = false;
            if (itm.Contenders != null)
            {
                foreach (ResOptStrItem o1 in itm.Contenders)
                {
                    if (o1.Modified)
                    {
                        o1.Modified = false;
                        o1.ResetState();
                    }
                }
            }
        }
        //-------
        private void ResetData(ResBinItem itm)
        {
            if (itm.Modified)
            {
                itm.Modified = false;
                itm.ResetState();
            }
            if (itm.ContentTypeChanged) itm.ContentTypeChanged = false;
            if (itm.Contenders != null)
            {
                foreach (ResOptBinItem o1 in itm.Contenders)
                {
                    if (o1.Modified)
                    {
                        o1.Modified = false;
                        o1.ResetState();
                    }
                }
            }
        }
        //-------
        public override void UpdateText(ResStrItem Item)
        {
            // LocID is turned into a culture name and stored on Item.Culture before the modified
            // copy is taken, so the copy carries it.
            CultureInfo ci = new CultureInfo(Item.LocID);
            Errors.Clear();
          //-------
            Item.Culture = ci.Name;
            DBMessages msg; ResStrItem rsitm;
            if (Item.IsModified(out rsitm))
            {
                ResWriter.AddTextRes(rsitm, out msg);
                // Flags are reset only when the writer returned no message.
                if (msg != null) Errors.Add(msg);
                else ResetText(Item);
            }
        }
        //-------
        public override void UpdateData(ResBinItem Item)
        {
            CultureInfo ci = new CultureInfo(Item.LocID);
            Errors.Clear();
        //-------
            Item.Culture = ci.Name;
            DBMessages msg; ResBinItem ritem;
            if (Item.IsModified(out ritem))
            {
                ResWriter.AddDataRes(ritem, out msg);
                if (msg != null) Errors.Add(msg);
                else ResetData(Item);
            }
        }
        //-------
        public override void UpdateContentType(ResItemBase ResItem, string ContentType)
        {
            Errors.Clear();
            DBMessages msg;
            // The item ID is stored hex-encoded, and the store expects raw bytes. The content type
            // written is the ContentType argument.
            byte[] resid = Utils.HexDecode(ResItem.ID);
            ResWriter.SetContentType(resid, ContentType, out msg);
            if (msg != null) Errors.Add(msg);
            else ResItem.ContentTypeChanged = false;
        }
        //-------
        public override string UpdateResID(ResItemBase Member)
        {
            return ResWriter.UpdateResID(Member);
        }
        //-------
        public override string GetPageRoot(string page)
        {
            // Page names serve as their own roots.
            return page;
        }
        //-------
        public override ResItemBase[] ListItems(string page_root, string resID)
        {
            ResStrItem p = new ResStrItem();
            //---
            p.Page = page_root;
            // The probe carries page and ID but no culture, and CultureListItems answers with the
            // items the writer lists for it.
            p.ID = resID;
            //---
            return ResWriter.CultureListItems(p);
        }
        //-------
        public override ResStrItem FindText(string culture, string page, string resID)
        {
            CultureInfo ci = new CultureInfo(culture);
            ResStrItem p = new ResStrItem();
            p.Page = page;
            p.ID = resID;
            p.LocID = ci.LCID;
            // The probe carries page, ID and the LCID of the given culture, and GetText answers
            // it.
            return ResWriter.GetText(p);
        }
        //-------
        public override void LookupText(ResStrItem item)
        {
            ResWriter.LookupText(item);
        }
        //-------
        public override ResItemBase FindItem(string culture, string page, string resID)
        {
            CultureInfo ci = new CultureInfo(culture);
            ResBinItem p = new ResBinItem();
            p.Page = page;
            p.ID = resID;
            p.LocID = ci.LCID;
            // Uses the same kind of probe as FindText, built as a ResBinItem and answered by
            // GetData.
            return ResWriter.GetData(p);
        }
        //-------
        public override void LookupItem(ResItemBase item)
        {
            ResWriter.LookupData(item);
        }
        //-------
        public override Boolean HasString(string str, string page)
        {
            if (currList == null) return false;
            // The .NET storage types keep one table per page in currList. The other storage
            // types keep one flat table, matching how Process fills it.
            if (StorageType != ResStorageType.DotNetFile && StorageType != ResStorageType.DotNetDll
              && StorageType != ResStorageType.DotNetX && StorageType != ResStorageType.DotNetDllX)
                return currList[str] != null;
            Hashtable t = currList[page] as Hashtable;
            if (t == null) return false;
            return t[str] != null;
        }
        //-------
        public override ResStrItem ListAltTexts(long TextID)
        {
            return ResWriter.GetAltTexts(TextID);
        }
        //-------
        public override ResStrItem ListAltTexts(long TextID, long projectId)
        {
            return ResWriter.GetAltTexts(TextID, projectId);
        }
        //-------
        public override void RemovePageItem(ResItemBase Item, string page, string ResID)
        {
            Errors.Clear();
            DBMessages msg;
            // The item's Seed flag is passed on, so RemoveItem knows whether it is removing a
            // seed.
            if (Item is ResStrItem && ((ResStrItem)Item).Seed
              || Item is ResBinItem && ((ResBinItem)Item).Seed)
            {
                ResWriter.RemoveItem(Item, true, out msg);
            }
            else
            {
                ResWriter.RemoveItem(Item, false, out msg);
            }
            if (msg != null) Errors.Add(msg);
        }
        //-------
        public override decimal GetVoterScore(long TextID)
        {
            return ResWriter.GetVoterScore(TextID);
        }
        //-------
        public override void ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg)
        {
            ResWriter.ScoreTextRes(TextID, Score, Comment, out Msg);
        }
        //-------
        public override TextMonitor[] ListTextResMonitors()
        {
            return ResWriter.ListTextResMonitors();
        }
        //-------
        public override void SetTextResMonitor(long[] TextID, Boolean[] On)
        {
            ResWriter.SetTextResMonitor(TextID, On);
        }
        //-------
        public override void SetTextResSelection(long TextID, Boolean On)
        {
            ResWriter.SetTextResSelection(TextID, On);
        }
        //-------
        public override void Process(string page, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref Boolean refresh)
        {
            // Errors is cleared, so afterwards it holds only this call's messages.
            Errors.Clear();
            if (currList == null) InitResource();
            DBMessages[] msgs = null;
            // For the .NET storage types, items are gathered per page in a sub-table created on
            // first use. Other types share the flat currList, which HasString reads the same way.
            if (StorageType == ResStorageType.DotNetX || StorageType == ResStorageType.DotNetFile
              || StorageType == ResStorageType.DotNetDllX || StorageType == ResStorageType.DotNetDll)
            {
                Hashtable l = currList[page] as Hashtable;
                if (l == null)
                {
                    l = new Hashtable();
                    currList[page] = l;
                }
                // The writer may change newstring and refresh through the ref arguments.
                ResWriter.Process(page, DefaultCulture, l, n, m, pos, ignored, oldstring, ref newstring, ref refresh, out msgs);
            }
            else
                ResWriter.Process(page, DefaultCulture, currList, n, m, pos, ignored, oldstring, ref newstring, ref refresh, out msgs);
            if (msgs != null && msgs.Length > 0) Errors.AddRange(msgs);
        }
        //-------
        public override void GetPreprocessed(XmlDocument doc, string page)
        {
            CultureInfo ci = new CultureInfo(DefaultCulture);
            // Selects resource elements that are children of elements whose type attribute is
            // "class". Their control and menu text entries become seed texts in the default
            // culture.
            XmlNodeList nl = doc.SelectNodes("//*[@type='class']/resource");
            ArrayList l = new ArrayList();
            Errors.Clear();
            //----batch processing -----
            DBMessages[] batch_msg_list;
            bool halt = false;
            //----
            foreach (XmlNode n in nl)
            {
                XmlNodeList controlTexts = n.SelectNodes(".//control/text");
                //----
                string guid;
                foreach (XmlNode n1 in controlTexts)
                {
                    // The guid attribute becomes the resource ID of the new text.
                    guid = n1.Attributes["guid"].Value;
                    foreach (XmlNode n0 in n1.ChildNodes)
                    {
                        // Only the first CDATA child becomes the text, and only when the page has
                        // no item with this ID in the default culture. The new item is a seed with
                        // Update left false.
                        if (n0.NodeType == XmlNodeType.CDATA)
                        {
                            if (!ItemExists(ci.LCID, page, guid))
                            {
                                ResStrItem rs = new ResStrItem();
                                rs.ID = guid;
                                rs.Text = n0.Value;
                                rs.LocID = ci.LCID;
                                rs.Seed = true;
                                rs.Update = false;
                                l.Add(rs);
                                break;
                            }
                        }
                    }
                }
                //----
                XmlNodeList menuTexts = n.SelectNodes(".//menu/text");
                //----
                foreach (XmlNode n1 in menuTexts)
                {
                    guid = n1.Attributes["guid"].Value;
                    foreach (XmlNode n0 in n1.ChildNodes)
                    {
                        if (n0.NodeType == XmlNodeType.CDATA)
                        {
                            if (!ItemExists(ci.LCID, page, guid))
                            {
                                ResStrItem rs = new ResStrItem();
                                rs.ID = guid;
                                rs.Text = n0.Value;
                                rs.LocID = ci.LCID;
                                rs.Seed = true;
                                rs.Update = false;
                                l.Add(rs);
                                break;
                            }
                        }
                    }
                }
                // The batch is checked after each resource element, so it can exceed bulk_size by
                // the texts of one element. An error stops the outer loop.
                if (l.Count >= bulk_size)
                {
                    ResWriter.AddTextResBlock(l.ToArray(typeof(ResStrItem)) as ResStrItem[], out batch_msg_list);
                    if (batch_msg_list != null)
                    {
                        for (int s = 0; s < batch_msg_list.Length; s++)
                        {
                            Errors.Add(batch_msg_list[s]);
                            if (!halt) halt = batch_msg_list[s].Error != "";
                        }
                    }
                    l.Clear();
                    if (halt) break;
                }
            }
            //------
            if (!halt && l.Count > 0)
            {
                // Messages from the final block are recorded but do not set halt, since nothing
                // follows it.
                ResWriter.AddTextResBlock(l.ToArray(typeof(ResStrItem)) as ResStrItem[], out batch_msg_list);
                if (batch_msg_list != null)
                {
                    for (int n = 0; n < batch_msg_list.Length; n++)
                    {
                        Errors.Add(batch_msg_list[n]);
                    }
                }
                l.Clear();
            }
        }
        //-------
        public override Boolean ClosePage()
        {
            return true;
        }
        //-------
        public override void StorageCommit()
        {
            // The table gathered by Process is cleared first, and the commit is skipped when no
            // database is open.
            if (currList != null) currList.Clear();
            if (!DBClosed && ResWriter != null) ResWriter.Commit();
        }
        //-------
        public override void StorageAbort()
        {
            if (currList != null) currList.Clear();
            // Works like StorageCommit but discards the writer's pending changes with Abort.
            if (!DBClosed && ResWriter != null) ResWriter.Abort();
        }
        //-------
        public override Boolean UpdateDefault(string page)
        {
            // Always reports success and does nothing with the page.
            return true;
        }
        //-------
        public override void SetWorkingDir(string WorkingDir)
        {
            // Applies the same trailing-backslash rule as the constructor.
            CurrWorkingDir = WorkingDir.TrimEnd('\\');
        }
        //-------
        public override void Shutdown()
        {
            // The writer is shut down only when it is open with a database loaded. The flags below
            // are reset every time, so commitOld does nothing until StorageType changes again.
            if (!DBClosed && _loadedDb.Count > 0)
            {
                ResWriter.ShutDown();
                _loadedDb.Clear();
            }
            oldStorageType = ResStorageType.Unknown;
            DBClosed = true;
        }
        //-------
        public override void Print(string indexfile, string datafile)
        {
          // Only an open database is printed, to the given index and data files.
          if (!DBClosed) ResWriter.Print(indexfile, datafile);
        }
    }
}
