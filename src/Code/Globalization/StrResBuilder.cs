/*
 * Declares the contract for a resource-string store: storage creation and loading, page parsing,
 * import and export, item lookup and transaction control are left abstract. Optional features such
 * as messaging, text comments, scoring and subscriptions get do-nothing or empty-result bodies, so
 * a subclass overrides only what it supports. Instances also hold shared state: the default
 * culture, the working directory, the storage type, a lazily created login status, an error list
 * and a progress event. FinalCommit fixes one call order, committing storage before shutting it
 * down.
 */
using System;
using System.Threading;
using System.Resources;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections;
using System.Globalization;
using System.Security.Principal;
using System.Security.Permissions;

using System.Runtime.Remoting;

using GarreLix.Resources.Shared;

namespace GarreLix.Code.Globalization
{
    /// <summary>
    /// Required database CRUD functions
    /// </summary>
    public abstract class StrResBuilder : IStrResBuilder
    {
       public int StoreID;

       public abstract bool UseFileResource
            { get;  set;}
        /// <summary>
        /// The getter returns false and the setter discards its value, so assigning true has no
        /// effect unless a subclass overrides both accessors.
        /// </summary>
        public virtual bool AutoIdleCommit
        { get { return false; } set { } }


        public abstract bool ExternPaging
        {
            get;
        }



        public abstract bool IsLoaded
        {
            get;
        }
        public abstract string DatabaseName
        {
            get;
        }


        public abstract string this[string str]
        {	
             get;
        }


        public abstract event SvcIdleEventHandler RemoteIdleEvent;
        public abstract event SvcStateEventHandler RemoteStateEvent;

        /// <summary>
        /// Starts as an empty string, so DefaultCulture reads "" until a culture has been assigned.
        /// </summary>
        private string _defcul = "";
        public string DefaultCulture
        {
            set
            {
                // The CultureInfo is built before any field changes, so an unknown or null name
                // throws here and leaves both _defcul and SeedLCID as they were; for example,
                // "en-US" yields LCID 1033.
                CultureInfo c = new CultureInfo(value);
                _defcul = value;
                // SeedLCID is reached through the type name, so this assignment changes state
                // shared by every instance, not just this builder.
                UniResStoreBase.SeedLCID = c.LCID;
            }
            get { return _defcul; }
        }

        private string _workingDir = null;

        public string CurrWorkingDir
        {
            // Only stores the path; it does not call the abstract SetWorkingDir, so the two are
            // not kept in step here.
            set { _workingDir = value; }
            get { return _workingDir; }
        }


        /// <summary>
        /// Starts as Unknown and is protected, so subclasses can change it directly without going
        /// through the virtual StorageType setter.
        /// </summary>
        protected ResStorageType _stype = ResStorageType.Unknown;

        public virtual ResStorageType StorageType
        {
            get { return _stype; }
            set { _stype = value; }
        }

        public ArrayList Errors
        {
            // Returns the live list held in errors rather than a copy, so whatever callers add or
            // clear is seen by every later reader.
            get { return errors; }
        }

        private LoginStatus _lstatus = null;


        public LoginStatus AccStatus
        {
            get
            {
                // The first read creates the status object; setting AccStatus to null makes the
                // next read create a fresh one instead of returning null.
                if (_lstatus == null)
                    _lstatus = new LoginStatus();
                return _lstatus;
            }
            set { _lstatus = value; }
        }

        private IOProgressHandler _progressHandler = null;

        public event IOProgressHandler Progress
        {
            add
            {
                // Lock-free subscribe: take a snapshot, build the combined delegate, then publish
                // it only if the field still holds that snapshot.
                IOProgressHandler c = _progressHandler;
                IOProgressHandler start;
                do
                {
                    start = c;
                    IOProgressHandler comparand = (IOProgressHandler)Delegate.Combine(start, value);
                    // CompareExchange returns the value it found; if another thread changed the
                    // field in between, c differs from start and the loop retries with that newer
                    // list, so no concurrent subscription is lost.
                    c = Interlocked.CompareExchange<IOProgressHandler>(ref _progressHandler, comparand, start);
                }
                while (c != start);
            }
            remove
            {
                IOProgressHandler c = _progressHandler;
                IOProgressHandler start;
                do
                {
                    start = c;
                    // Delegate.Remove drops the last occurrence of value; if value was never
                    // added, the same list comes back and the exchange succeeds on the first pass.
                    IOProgressHandler comparand = (IOProgressHandler)Delegate.Remove(start, value);
                    c = Interlocked.CompareExchange<IOProgressHandler>(ref _progressHandler, comparand, start);
                }
                while (c != start);
            }
        }

        /// <summary>
        /// Subclasses call this to report progress; all four arguments go to the subscribers
        /// unchanged.
        /// </summary>
        protected virtual void OnProgress(string Task, string Unit, decimal Total, decimal Per)
        {
            // Reads the field once, so a remove on another thread cannot leave it null at the call.
            IOProgressHandler handler = _progressHandler;
            if (handler != null)
                handler(Task, Unit, Total, Per);
        }

        /// <summary>
        /// Public field with an empty-string default.
        /// </summary>
        public string ContextInfo = "";

        /// <summary>
        /// The base does nothing, so a store without index support ignores the call.
        /// </summary>
        public virtual void GenerateIndices(
            string out_dir,
            bool create_new,
            string culture
            )
        { 
            //default: no implementation
        }

        public virtual void InitPlugins(string config)
        {
            //default: no implementation
        }

        /// <summary>
        /// Returns an empty array rather than null, so callers can loop over the result without a
        /// null check.
        /// </summary>
        public virtual StoreInfo[] ListStoreInfo()
        {
            //default: no implementation
            return new StoreInfo[] { };
        }

        public virtual void SetSchema(string schema)
        {
            //Default: no implementation.
        }

        public virtual void SetSound(bool On)
        {
            //Default: not implemented
        }

        /// <summary>
        /// Empty array by default, matching ListStoreInfo, so callers can iterate without a null
        /// check.
        /// </summary>
        public virtual long[] ListContextSubscription()
        {
            return new long[] { };
        }

        public virtual void UpdateContextSubscription(bool Add)
        {
        }
        
        public virtual void ChangeOnlineStatus(OnlineStatus status)
        {
        }

        /// <summary>
        /// Both the returned project and the out message are null in the default, so callers must
        /// check for null before using either.
        /// </summary>
        public virtual ProjectInfo UpdateProject(ProjectInfo Project, out DBMessages Msg)
        {
            Msg = null;
            return null;
        }

        // Working with resource projects

        public abstract ProjectInfo[] ListProjects(bool IncludeGlobal, out bool AddProject);
            
        public abstract void SetProjects(ProjectInfo[] projects, bool Append);

        /// <summary>
        /// Getter yields -1 and setter ignores its value; ProjectID below behaves the same way.
        /// </summary>
        public virtual long ContextID { get { return -1; } set { } }

        public virtual long ProjectID { get { return -1; } set { } }
        //internal implementation:
        public abstract void SetWriter(ResStorageType storage_type); 

        //EAS methods:
        public virtual UserMessage[] DownloadMessages(bool NewOnly) //grab new msgs
        {
            // The base has no messages to download, so it returns an empty array.
            return new UserMessage[] { };
        }

        public virtual void UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs)
        {
        }


        public virtual UserMessage[] GetReplyMessages(long MsgID)
        {
            return new UserMessage[] { };
        }

        public virtual UserMessage[] DownloadMessages(bool NewOnly, bool OutGoing) //grab new SENT(OutGoing) msgs
        {
            return new UserMessage[] { };
        }

        public virtual string GetUserMessageDetails(long MsgID, bool Delete, ref UserDupMessage[] DupMsgs,
             out MessageSender[] ForwardChain) //detailed msg
        {
            // ForwardChain must be assigned because it is an out parameter; the ref DupMsgs array
            // is left as the caller passed it.
            ForwardChain = null;
            return "";
        }


        /// <summary>
        /// Unlike most list-style defaults here, this returns null, not an empty array.
        /// </summary>
        public virtual MessageSender[] GetUserMessageTrace(long MsgID)
        {
            return null;
        }


        /// <summary>
        /// Not virtual, so a subclass cannot override it and can only hide it with new; through a
        /// StrResBuilder reference it returns null.
        /// </summary>
        public UserMessageTree GetUserMessageTree(long MsgID)
        {
            return null;
        }


        public virtual long[] SendMessage(long[] Receivers, bool Forward, UserMessage Msg)
        {
            // No receivers are reported by default, so the result is an empty array.
            return new long[] { };
        }

        public virtual void DeleteMessages(long[] IDList)
        {
        }

        //translation evaluation/comment:
        public virtual void ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg)
        {
            // The out message is set to null because out parameters must be assigned even when
            // nothing is done.
            Msg = null;
        }

        public virtual ResStrItem ListAltTexts(long TextID)
        {
            // Returns null, not an empty item; the overload that takes a project id does the same.
            return null;
        }

        public virtual ResStrItem ListAltTexts(long TextID, long projectId)
        {
            return null;
        }

        public virtual void SetTextResComment(long TextID, string Comment, bool Author)
        {
        }

        public virtual TextComment[] GetTextResComments(long TextID)
        {
            return new TextComment[] { };
        }

        public virtual void ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg)
        {
            // The score and comment are ignored; only the required out message is assigned, as
            // null.
            Msg = null;
        }

        public virtual TextMonitor[] ListTextResMonitors()
        {
            return new TextMonitor[] { };
        }

        public virtual void SetTextResMonitor(long[] TextID, bool[] On)
        {
        }

        public virtual void SetTextResSelection(long TextID, bool On)
        {
        }

        /// <summary>
        /// Returns -1 rather than zero when no subclass supplies a score.
        /// </summary>
        public virtual decimal GetVoterScore(long TextID)
        {
            return -1M;
        }

        #region IStrResBuilder Members


        //set the resource culture / create resource db
        public abstract void SetCultures(ACulture[] Cultures);

        public abstract string[] GetFileExtensions(ResStorageType ResType);
      

        public abstract void UpdateContext(bool InclGlobal);        // a user might have a new server contexts,
        // so update the available acquaintances.

        public abstract void CreateDatabase(string dbname); // default does not override

        public abstract void CreateDatabase(string dbname, bool Override);

        public abstract void CreateDatabase(string dbname, StoreInfo store);

        public abstract void CreateDatabase(string dbname, bool Override, StoreInfo store);


        public abstract void LoadDatabase(string dbname);

        public abstract void ReadDatabase(string dbname); // load without commit
        public abstract void ReloadDatabase(string dbname); // reload after commit

        public abstract void LoadDatabase(string dbname, StoreInfo store);

        public abstract void ReadDatabase(string dbname, StoreInfo store);
        public abstract void ReloadDatabase(string dbname, StoreInfo store);

        public abstract void ResetAccount(string dbname);

        // init/delete page
        public abstract void CreatePage(string page_root, string culture);

        public abstract void SyncClient(System.Web.Services.Protocols.SoapHttpClientProtocol client);

        // initialize the resource
        public abstract void InitResource();

        // initialize the page

        public abstract bool InitPage(string page_root, string culture);

        public abstract void ImportResources(string in_dbname, ResStorageType src_type, int[] lcids, bool update);


        public abstract void ExportResources(
                                     string out_dbname,
                                     ResStorageType dest_type,
                                     bool create_new,
                                     int[] lcids, //culture select may refer to different cultures
                                     IResEnum iter,
                                     bool update);

        public abstract ProjPeer[] ListProjectPeers();

        // query

        public abstract bool ItemExists(string culture, string page, string ResID);
        public abstract bool ItemExists(int lcid, string page, string ResID);
        public abstract int ItemCount(int lcid);

        // Parsing issues

        public abstract void Process(
               string page, // info only
               XmlNode n,
               Match m, int pos,
               ArrayList ignored,
               string oldstring,
               ref string newstring,
               ref bool refresh);

        public abstract void GetPreprocessed(XmlDocument doc, string page);

        // transaction control

        public abstract bool ClosePage();

        public abstract void StorageCommit();

        public abstract void StorageAbort();

        public virtual void FinalCommit(string dbinfo)
        {
            // Commit runs before Shutdown; if StorageCommit throws, Shutdown is skipped. The
            // dbinfo argument is not used by this default.
            StorageCommit();
            Shutdown();
        }

        // default resource
        public abstract bool UpdateDefault(string page);

        // list all pages for a culture:

        public abstract string[] GetPages(string culture, IResEnum iter, out StoreMatchState matchState, bool? textOnly = null);

        // get items

        public abstract void LoadPageItems(
                        string page,
                        ref Hashtable ResTable,
                        ArrayList Lookup,
                        out Hashtable multiples, bool? textOnly = null);

        public abstract void LoadPageItems(
                        string culture,
                        string page,
                        ref Hashtable ResTable,
                        ArrayList Lookup,
                        out Hashtable multiples, bool? textOnly = null);

        // save/remove
        public abstract void RemovePageItem(ResItemBase strItm, string page, string ResID);

        public abstract void SavePage(string culture, string page, Hashtable ResTable); //saving resources back

        public abstract void UpdateText(ResStrItem strItm);
        public abstract void UpdateData(ResBinItem binItm);
        public abstract void UpdateContentType(ResItemBase ResItem, string ContentType);

        public abstract ResItemBase[] ListItems(string page_root, string resID); //lookup res items from all pages with this id
        
        public abstract ResItemBase FindItem(string culture, string page, string resID);

        public abstract ResStrItem FindText(string culture, string page, string resID);

        public abstract void LookupItem(ResItemBase item); // fill in local record info
            
        public abstract void LookupText(ResStrItem item);

        // resource redundancy detection
        public abstract bool HasString(string str, string page);

        // resource paging

        public abstract string GetPageRoot(string page);

        public abstract void SetWorkingDir(string WorkingDir);

        public abstract void Shutdown(); // shut down the storage exclusively for maintainence

        
        #endregion

        #region IStrResBuilder Members


        public virtual string UpdateResID(ResItemBase Member)
        {
            // Returns the item's existing ID unchanged; a null Member throws
            // NullReferenceException.
            return Member.ID;
        }

        #endregion

        #region IStrResBuilder Members

        /// <summary>
        /// Created when the object is constructed, so Errors never returns null unless a subclass
        /// reassigns this field.
        /// </summary>
        private ArrayList errors = new ArrayList();

        /// <summary>
        /// Flattens an exception chain into one text block, outermost exception first.
        /// </summary>
        protected string GetExceptInfo(Exception e)
        {
            string msg = "";
            // Each pass appends the type, message, source and stack trace, then steps to
            // InnerException. An exception wrapping one inner exception yields two blocks
            // separated by a blank line, and a null argument yields "".
            while (e != null)
            {
                msg += "Exception: " + e.GetType() + " caught!\r\n";
                msg += e.Message + "\r\n";
                msg += e.Source + "\r\n";
                msg += e.StackTrace + "\r\n\r\n";
                e = e.InnerException;
            }

            return msg;
        }


        public abstract string[] FileExtensions
        {
            get;
        }

        public abstract bool HasMetaInfo
        {
            get;
        }


        public abstract bool DynamicPages
        {
            get;
        }

        #endregion

        
        /// <summary>
        /// Protected default of 20 that subclasses can read or change; nothing in this class reads
        /// it.
        /// </summary>
        protected int bulk_size = 20;

        #region IStrResBuilder Members


        /// <summary>
        /// The base prints nothing, so calling this on a store that does not override it has no
        /// effect.
        /// </summary>
        public virtual void Print(
            string indexfile,
            string datafile
            )
        {
        }

        #endregion
    }
}
