using System;
using System.Collections.Generic;

namespace GarreLix.Resources.Shared
{
    /// <summary>
    /// Unknown (-1) means no type is chosen yet; StoreID is the int value of the type.
    /// </summary>
    public enum ResStorageType { Unknown = -1, NotSpecified, UniResLite, Xml, DotNetFile, DotNetX, DotNetDll, DotNetDllX, WinRT, RemoteSOAP }

    /// <summary>
    /// The binary store answers MatchOK and the XML store SM_READY or SM_ITEMEND; both sets name the
    /// same two states.
    /// </summary>
    public enum StoreMatchState { HasMatch, NoMatch, MatchOK = HasMatch, SM_READY = HasMatch, SM_ITEMEND = NoMatch }

    public class DBMessages
    {
        public string Error = "";
        public string Warning = "";
    }

    public class StoreInfo
    {
        public string Name;
        public string AssemblyID;
        public string BriefInfo;
        public string Description;
        public int StoreID;
        public string[] DBExtensions;
        public bool IsLocal = true;
        public int DataBlockSize = 50;
    }

    public class LoginStatus
    {
        public string Err = "";
        public bool Suc { get { return string.IsNullOrEmpty(Err); } }
    }

    public class ACulture
    {
        public string Code;
    }

    public class TextComment
    {
        public string CmtText;
    }

    public class KeyVal : IComparable
    {
        public string Key;
        public object Value;

        public int CompareTo(object obj)
        {
            return string.CompareOrdinal(Key, ((KeyVal)obj).Key);
        }
    }

    /// <summary>
    /// A page of items: the family IDs that bound it, or the sequence number where it starts.
    /// </summary>
    public class ResPageFrame
    {
        public byte[] lowid;
        public byte[] highid;
        public long? lSeqNum;
    }

    public class ResItemIndex
    {
        public byte[] resid;
        public decimal score;
    }

    /// <summary>
    /// A string literal found in source: its text, the literal as written and its position.
    /// </summary>
    public class match_str
    {
        public string str = "";
        public string oldstr = "";
        public int ipos;
        public bool global = true;
        public string start = "";
        public string end = "";
    }

    /// <summary>
    /// A query result handed in by the caller: item IDs in order, with their scores.
    /// </summary>
    public interface IResEnum
    {
        ResItemIndex GetFirst();
        bool NextItem(ref ResItemIndex idx);
        bool StartAt(ref ResItemIndex idx, bool findNext);
        int Count();
    }

    public interface IStrResBuilder
    {
    }

    public class SysEvent { }
    public delegate void IOProgressHandler(string Task, string Unit, decimal Total, decimal Per);
    public delegate void SvcIdleEventHandler(SysEvent e);
    public delegate void SvcStateEventHandler(SysEvent e);

    public class ProjectInfo { }
    public class ProjPeer { }
    public class UserMessage { }
    public class UserDupMessage { }
    public class MessageSender { }
    public class UserMessageTree { }
    public class TextMonitor { }
    public class OnlineStatus { }
}
