using System;

namespace GarreLix.Resources.Shared
{
    public enum ResItemTransaction { None, Atomic, Reversible }

    /// <summary>
    /// One resource item of a family: a seed culture and its translations share the 32-hex-digit ID.
    /// Items sort by ID, a seed before its translations, then by culture.
    /// </summary>
    public abstract class ResItemBase : IComparable
    {
        public string ID = "";
        public int LocID;
        public string Culture = "";
        public string Page = "";
        public string Note = "";
        public string EncodingSeq = null;
        public DateTime CreateAt = DateTime.UtcNow;
        public DateTime LastModified = DateTime.UtcNow;
        public DateTime LastAccess = DateTime.UtcNow;
        public long ArchiveKey = -1;
        public int SeqNo;
        public decimal Score = -1;
        public bool Editable;
        public bool Modified;
        public bool Update;
        public bool ContentTypeChanged;
        public long ContextID = -1;
        public long ProjectID = -1;
        public ResItemTransaction TransactMode = ResItemTransaction.None;

        private string _contentType;
        protected ResItemBase(string contentType) { _contentType = contentType; }

        /// <summary>
        /// Setting another content type marks it changed, so the stores apply it to the family.
        /// </summary>
        public string ContentType
        {
            get { return _contentType; }
            set
            {
                if (value != _contentType) ContentTypeChanged = true;
                _contentType = value;
            }
        }

        protected abstract bool IsSeed { get; }

        /// <summary>
        /// Takes the current content as the saved state: the item no longer counts as changed.
        /// </summary>
        public void ResetState()
        {
            Modified = false;
            ContentTypeChanged = false;
        }

        public int CompareTo(object obj)
        {
            ResItemBase other = (ResItemBase)obj;
            int c = string.CompareOrdinal(ID, other.ID);
            if (c != 0) return c;
            if (IsSeed != other.IsSeed) return IsSeed ? -1 : 1;
            return LocID.CompareTo(other.LocID);
        }
    }

    public abstract class ResStrItemBase : ResItemBase
    {
        private string _text = "";
        protected ResStrItemBase() : base("text/plain") { }

        public string Text
        {
            get { return _text; }
            set { _text = value; Modified = true; }
        }
        public string RawText
        {
            get { return Text; }
            set { Text = value; }
        }
        /// <summary>
        /// Sets the text as loaded from a store, without marking the item modified.
        /// </summary>
        public void InitText(string text) { _text = text; }
    }

    public abstract class ResBinItemBase : ResItemBase
    {
        private byte[] _data = new byte[0];
        protected ResBinItemBase() : base("application/octet-stream") { }

        public byte[] RawData
        {
            get { return _data; }
            set { _data = value; Modified = true; }
        }
        public void InitData(byte[] data) { _data = data; }
    }

    /// <summary>
    /// A contending translation of a text item.
    /// </summary>
    public class ResOptStrItem : ResStrItemBase
    {
        protected override bool IsSeed { get { return false; } }
    }

    public class ResOptBinItem : ResBinItemBase
    {
        protected override bool IsSeed { get { return false; } }
    }

    public class ResStrItem : ResStrItemBase
    {
        public bool Seed;
        public ResOptStrItem[] Contenders;
        protected override bool IsSeed { get { return Seed; } }

        public bool IsModified(out ResStrItem item)
        {
            item = this;
            return Modified;
        }
    }

    public class ResBinItem : ResBinItemBase
    {
        public bool Seed;
        public ResOptBinItem[] Contenders;
        protected override bool IsSeed { get { return Seed; } }

        public bool IsModified(out ResBinItem item)
        {
            item = this;
            return Modified;
        }
    }
}
