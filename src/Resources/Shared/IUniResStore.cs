/*
 * Declares what a resource store offers: account and online state, projects and messages, walking
 * and querying items by culture and page, and adding, updating and removing text and binary items.
 * It also covers review and scoring of texts, and the calls Commit, Abort and ShutDown. Most write
 * calls report through DBMessages out parameters instead of return values, and block calls give
 * one per item.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;

namespace GarreLix.Resources.Shared
{
    /// <summary>
    /// What UniStrResBuilder asks of a resource store.
    /// </summary>
    public interface IUniResStore
    {
        bool AutoIdleCommit { get; set; }
        bool ExternPaging { get; }
        /// <summary>
        /// UniResStoreBase declares a virtual HasMetaInfo that answers true.
        /// </summary>
        bool HasMetaInfo { get; }
        string[] FileExtensions { get; }
        /// <summary>
        /// UniResStoreBase has a SetCultures of this shape, which turns a null array into an empty
        /// one.
        /// </summary>
        void SetCultures(CultureInfo[] cultures);
        void SetSchema(string schema);
        LoginStatus ResetAccount(string LoginStr);
        void ChangeOnlineStatus(OnlineStatus status);
        /// <summary>
        /// The client is a proxy class from the System.Web.Services SOAP library.
        /// </summary>
        void SyncClient(SoapHttpClientProtocol client);
        long[] ListContextSubscription();
        void UpdateContext(bool InclGlobal, out DBMessages msg);
        void UpdateContextSubscription(bool Add, out DBMessages msg);
        ProjectInfo UpdateProject(ProjectInfo Project, out DBMessages Msg);
        ProjectInfo[] ListProjects(bool IncludeGlobal, out bool AddProject);
        void SetProjects(ProjectInfo[] projects, bool Append);
        ProjPeer[] ListProjectPeers();
        UserMessage[] DownloadMessages(bool NewOnly, bool OutGoing);
        void UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs);
        UserMessage[] GetReplyMessages(long MsgID);
        string GetUserMessageDetails(long MsgID, bool Delete, ref UserDupMessage[] DupMsgs, out MessageSender[] ForwardChain);
        MessageSender[] GetUserMessageTrace(long MsgID);
        long[] SendMessage(long[] Receivers, bool Forward, UserMessage Msg);
        void DeleteMessages(long[] IDList);

        int ItemCount(int lcid);
        bool ItemExists(int lcid, string ResID, string page);
        /// <summary>
        /// Both give back an item and, through resid, the bytes of its key.
        /// </summary>
        ResItemBase FirstItem(out byte[] resid);
        ResItemBase GetNextItem(out byte[] resid);
        ResItemBase[] CultureListItems(ResItemBase itm);
        ResStrItem GetText(ResItemBase itm);
        void LookupText(ResStrItem itm);
        ResItemBase GetData(ResItemBase itm);
        void LookupData(ResItemBase itm);
        ResStrItem GetAltTexts(long TextID);
        ResStrItem GetAltTexts(long TextID, long projectId);

        /// <summary>
        /// In the answer, MatchOK and SM_READY equal HasMatch and SM_ITEMEND equals NoMatch, so
        /// either naming compares the same.
        /// </summary>
        StoreMatchState InitPageFrames(IResEnum iter);
        /// <summary>
        /// textOnly is null when left out. A ResPageFrame bounds its page by lowid and highid, or
        /// starts at lSeqNum.
        /// </summary>
        bool GetNextPageFrame(int MaxItems, out ResPageFrame page, out string name, bool? textOnly = null);
        ResPageFrame AddPageFrame(string PageName, int lcid, out DBMessages Msg);
        /// <summary>
        /// Each list call returns one Hashtable and gives a second one through multiples.
        /// </summary>
        Hashtable GetItemList(ResPageFrame page, int lcid, out Hashtable multiples);
        Hashtable GetTextList(ResPageFrame page, int lcid, out Hashtable multiples);
        Hashtable GetDataList(ResPageFrame page, int lcid, out Hashtable multiples);

        /// <summary>
        /// newstring and refresh are in-out, so the caller's values go in and may come back
        /// changed, while Msgs is set by the call.
        /// </summary>
        void Process(string page, string culture, Hashtable currList, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref bool refresh, out DBMessages[] Msgs);
        /// <summary>
        /// Block calls report through an array of DBMessages, and single-item calls through one
        /// DBMessages.
        /// </summary>
        void AddTextResBlock(ResStrItem[] block, out DBMessages[] Msgs);
        void AddDataResBlock(ResBinItem[] block, out DBMessages[] Msgs);
        void AddTextRes(ResStrItem Item, out DBMessages Msg);
        void AddDataRes(ResBinItemBase Item, out DBMessages Msg);
        void InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs);
        /// <summary>
        /// Names the item by its raw ID bytes instead of a ResItemBase.
        /// </summary>
        void SetContentType(byte[] guid, string contentType, out DBMessages Msg);
        string UpdateResID(ResItemBase Member);
        void RemoveItem(ResItemBase item, bool all, out DBMessages Msg);

        void ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg);
        void SetTextResComment(long TextID, string Comment, bool Author);
        TextComment[] GetTextResComments(long TextID);
        decimal GetVoterScore(long TextID);
        void ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg);
        TextMonitor[] ListTextResMonitors();
        void SetTextResMonitor(long[] TextID, bool[] On);
        void SetTextResSelection(long TextID, bool On);

        /// <summary>
        /// Commit and Abort take no item, so they act on the store as a whole. Print takes the
        /// paths of an index file and a data file.
        /// </summary>
        void Commit();
        void Abort();
        void ShutDown();
        void Print(string indexfile, string datafile);
    }
}
