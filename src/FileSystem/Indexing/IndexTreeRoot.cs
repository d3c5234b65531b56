/*
 * Keeps an in-memory index tree of link records and persists it in a JointFile as a chain of
 * chunks. Each chunk holds a flag byte, a serialized record and, in its last 8 bytes, the buffer
 * number of the next chunk. Load and LazyLoad walk that chain from the stored first item and add
 * each live record; Save walks the tree in key order and rewrites only chunks whose record is
 * dirty or whose next pointer must change. FreeOnAbort, FreeOnCommit and RecoverOnAbort hold
 * records that Abort removes, adds back or restores and whose buffers Commit releases, and both
 * then clear that bookkeeping. Static helpers pack longs and hex strings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using GarreLix.BPlusTree64;

namespace GarreLix.FileSystem.Indexing
{
    /// <summary>
    /// Implementation of a B Plus Index Tree. The Split threshold is set at 100 and the Terminal level as 3. 
    /// </summary>
    public class IndexTreeRoot<NodeSetProvider> where NodeSetProvider : class, IndexTree.INodeSetProvider<NodeSetProvider>, new()
    {

        public static DateTime TimeStamp;
        /// <summary>
        /// Created on first use through EntryEntity and dropped by DeleteAll, so the next access
        /// starts from an empty node.
        /// </summary>
        private IndexTreeNode<NodeSetProvider> _entry = null;       
        public bool Idempotence = false;
        public bool ReadOnly = false;
               
        /// <summary>
        /// LocalKey relative to the Index - respects Physical Deletion
        /// </summary>
        internal Dictionary<long, bool> DeletedLocKeys = null;

        /// <summary>
        /// Records whose additions Abort undoes by deleting their IDs; a record also present here
        /// is not added back from FreeOnCommit.
        /// </summary>
        internal Dictionary<LinkBase, bool> FreeOnAbort = null;
        /// <summary>
        /// Records whose buffers Commit_Actions releases before saving; Abort adds back those not
        /// also listed in FreeOnAbort.
        /// </summary>
        internal Dictionary<LinkBase, bool> FreeOnCommit = null;

        private bool _isInitializing = false;
       
        /// <summary>
        /// Replaced records kept for rollback: Abort writes each back into its slot by ID, while
        /// Commit releases its buffer and notes its LocIndex in DeletedLocKeys.
        /// </summary>
        protected Dictionary<LinkBase, bool> _RecoverOnAbort = null;
        /// <summary>
        /// Buffer numbers whose chunk must be rewritten on the next Save although their record is
        /// clean, because the record after them lost its buffer; Commit_Actions fills it from
        /// prev_buf_num.
        /// </summary>
        protected Dictionary<long, bool> _ChangedBuffer = null;
        protected Dictionary<int, byte> _id_mask = null;

        /// <summary>
        /// Null after Shutdown or StreamClosed; Commit then returns without saving or clearing the
        /// bookkeeping.
        /// </summary>
        private JointFile stream = null;

        public IndexTreeRoot()
        {
            FreeOnAbort = new Dictionary<LinkBase, bool>();
            FreeOnCommit = new Dictionary<LinkBase, bool>();
            RecoverOnAbort = new Dictionary<LinkBase, bool>();
            ChangedBuffer = new Dictionary<long, bool>();
        }

        internal IndexTreeNode<NodeSetProvider> EntryEntity
        {
            get
            {
                if (_entry == null) _entry = new IndexTreeNode<NodeSetProvider>(this);
                return _entry;
            }
        }

        public bool IsInitializing
        {
            get { return _isInitializing; }
            set { _isInitializing = value; }
        }
        
        /// <summary>
        /// Bookkeeping for Deletes
        /// To restore Deletes on Commits to the tree store quickly before an Operational Abort
        /// </summary>
        internal Dictionary<LinkBase, bool> RecoverOnAbort
        {
            get { return _RecoverOnAbort; }
            set { _RecoverOnAbort = value; }
        }

        /// <summary>
        /// Buf_nums for which the value changed
        /// act as a bitmap for Bufferfiles
        /// </summary>
        internal Dictionary<long, bool> ChangedBuffer
        {
            get { return _ChangedBuffer; }
            set { _ChangedBuffer = value; }
        }

        internal Dictionary<int, byte> id_mask
        {
            get { return _id_mask; }
            set { _id_mask = value; }
        }

        private Dictionary<int, byte[]> cur_key_store = new Dictionary<int, byte[]>();
        public byte[] curr_key
        {
            get
            {
                // The key is kept per managed thread ID under a lock on this instance; reading
                // before the calling thread has set a key throws KeyNotFoundException, and entries
                // are never removed here.
                int thrid = Thread.CurrentThread.ManagedThreadId;
                lock(this)
                    return cur_key_store[thrid];
            }
            set
            {
                int thrid = Thread.CurrentThread.ManagedThreadId;
                lock(this)
                    cur_key_store[thrid] = value;
            }
        }

        private static int _termlev = -1;
        public static int TermLev
        {
            get
            {
                // Until a value is set, the TTTTermLevel setting is read on every call and not
                // cached; a missing or non-integer setting gives 3.
                if (_termlev == -1)
                {
                    if (ConfigurationManager.AppSettings["TTTTermLevel"] is null)
                        return 3;
                    else if (Int32.TryParse(ConfigurationManager.AppSettings["TTTTermLevel"], out int val))
                        return val;
                    else
                        return 3;
                }
                else
                    return _termlev;
            }
            

            // Set directly or through Init; being static in a generic class, it applies to every
            // tree with the same NodeSetProvider type.
            set { _termlev = value; }
        }
        /// <summary>
        /// Threshold defines the limit at which a split is done in a tree, in each Tree
        /// </summary>
        public static int Threshold = 100;

        internal static string unit_tab = "   "; /** abstracts the unit of an indented tree print */

        

        public static IndexTreeRoot<NodeSetProvider> InitializeInStream(FileStream _stream)
        {
            return InitializeInStream(_stream, 0);
        }
        public static IndexTreeRoot<NodeSetProvider> InitializeInStream(FileStream _stream, long StartPos)
        {
            // Writes a fresh JointFile header at StartPos and returns an empty tree bound to it;
            // no records are read.
            return new IndexTreeRoot<NodeSetProvider> { stream = JointFile.InitializeInStream(_stream, 65, StartPos) };
        }

        public static IndexTreeRoot<NodeSetProvider> SetupFromExistingStream(FileStream _stream, bool LazyLoading = false)
        {
            return SetupFromExistingStream(_stream, 0, LazyLoading);
        }

        public static IndexTreeRoot<NodeSetProvider> SetupFromExistingStream(FileStream _stream, long StartPos, bool LazyLoading = false)
        {
            IndexTreeRoot<NodeSetProvider> itr = new IndexTreeRoot<NodeSetProvider>();
            itr.stream = JointFile.SetupFromStream(_stream, StartPos);
            // IsInitializing is true only while the chunk chain is read and is cleared before the
            // tree is returned.
            itr.IsInitializing = true;
            // With LazyLoading the records stay LinkPtr placeholders, which Save materializes when
            // it reaches them; otherwise every record is deserialized now.
            if (!LazyLoading) itr.Load(); else itr.LazyLoad();
            itr.IsInitializing = false;
            return itr;
        }
        internal IndexTree.INodeSetProvider<NodeSetProvider> CreateNodeSet()
        {
            // Relies on the new() constraint to create a fresh node set of the provider type.
            return new NodeSetProvider();
        }


        public void Load()
        {
            // Follows the next-buffer numbers that Save writes into each chunk's last 8 bytes,
            // stopping at NULLBUFFERNUMBER.
            Int64 cur_buf_num = stream.FirstItemSeek;
            Int64 last_buf_num = -1;
            while (cur_buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER)
            {
                byte[] chunk = stream.GetChunk(cur_buf_num);
                // GetInstance runs before the flag test, so a null result throws even for a chunk
                // that would be skipped.
                LinkBase l = LinkBase.GetInstance(chunk, 0);
                if (l == null) { throw new Exception("Either the file is corrupted or the data type is nto registered"); }
                // A chunk is taken in only when its first byte is 0; any other is passed over.
                if (chunk[0] == 0)
                {                  
                    l.Deserialize(chunk, 1, out string err);
                    // last_buf_num advances only on taken chunks, so a skipped chunk never becomes
                    // a prev_buf_num; Dirty is cleared because the record matches what is stored.
                    l.buf_num = cur_buf_num;
                    l.prev_buf_num = last_buf_num;
                    l.Dirty = false;
                    EntryEntity.Add(l);
                    last_buf_num = cur_buf_num;
                    cur_buf_num = BufferFileBase.RetrieveLong(chunk, chunk.Length - 8);
                }
                else
                    cur_buf_num = BufferFileBase.RetrieveLong(chunk, chunk.Length - 8);

            }
        }
        /// <summary>
        /// Same as @Load, except lazy instantiation of nodes happens on demand via LocalDataPtr(0) to Materialize to
        /// LinkBase(1)
        /// </summary>
        public void LazyLoad()
        {
            Int64 cur_buf_num = stream.FirstItemSeek;
            Int64 last_buf_num = -1;
            while (cur_buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER)
            {
                byte[] chunk = stream.GetChunk(cur_buf_num);
                // Unlike Load, each chunk becomes a LinkPtr given the stream as its store, no type
                // lookup is made, and Dirty is not touched.
                LinkPtr l = new LinkPtr();
                l.store = this.stream;
                if (chunk[0] == 0)
                {                  
                    l.Deserialize(chunk, 1, out string err);
                    l.buf_num = cur_buf_num;
                    l.prev_buf_num = last_buf_num;
                    this.Add(l);
                    last_buf_num = cur_buf_num;
                    cur_buf_num = BufferFileBase.RetrieveLong(chunk, chunk.Length - 8);
                }
                else
                    cur_buf_num = BufferFileBase.RetrieveLong(chunk, chunk.Length - 8);
            }
        }

        public void Save()
        {
            // Runs first so that buffers of removed records are released and their predecessors
            // marked in ChangedBuffer before the chain is rewritten.
            Commit_Actions();

            // Records are visited in key order, so the chain on disk follows key order from
            // FirstItemSeek.
            curr_key = GetFirstKey();
            int index = -1;
            List<ILinkData> list = null;
            LinkBase l = null;
            ILinkData ldata;
            long last_buf_num = BplusIndexTreeDef.NULLBUFFERNUMBER;
            if (curr_key != null && _search(curr_key, ref  list, ref  index))
            {
                ldata = list[index];
                // A lazy placeholder is replaced in its list by the materialized record before its
                // buffer is used.
                if (ldata is LinkPtr) list[index] = (ldata as LinkPtr).Materialize();
                l = list[index] as LinkBase;
                // A record never stored before gets a buffer now, and that number becomes the head
                // of the chain.
                if (l.buf_num == BplusIndexTreeDef.NULLBUFFERNUMBER) l.buf_num = stream.AllocateBuffer();                                
                stream.FirstItemSeek = l.buf_num;
            }
            else
            {
                // An empty tree stores NULLBUFFERNUMBER as the first item, so Load and LazyLoad
                // read nothing back.
                stream.FirstItemSeek = BplusIndexTreeDef.NULLBUFFERNUMBER;
                stream.setHeader();
                return;
            }
            while (true)
            {
                // prev_buf_num is refreshed on every pass so that a later delete can name the
                // chunk whose next pointer must be rewritten.
                l.prev_buf_num = last_buf_num;
                last_buf_num = l.buf_num;
                bool to_be_saved = false;
                byte[] chunk = null;
                // A chunk is rewritten when its record changed or when ChangedBuffer marks its
                // next pointer as stale; otherwise the stored chunk, pointer included, is kept.
                bool changed = l.buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER && ChangedBuffer.ContainsKey(l.buf_num);
                if (l.Dirty || changed)
                {
                    to_be_saved = true;
                    l.Dirty = false;
                    // Serialize leaves byte 0 for the flag and 8 trailing bytes for the
                    // next-buffer number; flag 0 is what Load and LazyLoad accept.
                    chunk = l.Serialize(1, 8, out string err);
                    // a record that cannot be serialized stops the save with the reason
                    if (err != "" && chunk == null)
                        throw new Exception(err);
                    chunk[0] = 0;
                    if (changed) ChangedBuffer.Remove(l.buf_num);
                }

                // At the last record the next pointer is NULLBUFFERNUMBER, which ends the chain
                // for Load.
                if (NextKey() == null)
                {
                    if (to_be_saved)
                    {
                        Array.Clear(chunk, chunk.Length - 8, 8);
                        BufferFileBase.Store(BplusIndexTreeDef.NULLBUFFERNUMBER, chunk, chunk.Length - 8);
                        stream.StoreNewChunk(last_buf_num, chunk, 0, chunk.Length);
                    }
                    break;
                }                
                index = -1;
                list = null;
                // The next record is found by searching curr_key, not from NextKey's return value.
                _search(curr_key, ref  list, ref  index);

                ldata = list[index];
                if (ldata is LinkPtr) list[index] = (ldata as LinkPtr).Materialize();
                // A next record without a buffer gets one now. The current chunk must then be
                // written too, because its next pointer changes, and the new record is marked
                // Dirty so it is written when the loop reaches it.
                if (ldata.buf_num == BplusIndexTreeDef.NULLBUFFERNUMBER)
                {
                    ldata.buf_num = stream.AllocateBuffer();
                    (ldata as LinkBase).Dirty = true;//link is placed at the end - it too is DIRTY
                    to_be_saved = true;
                    if (chunk == null)
                    {
                        chunk = l.Serialize(1, 8, out string err);
                        chunk[0] = 0;
                    }

                }

                if (to_be_saved)
                {
                    // The trailing 8 bytes are cleared and set to the next record's buffer number,
                    // then the chunk is stored in the current record's buffer, last_buf_num.
                    Array.Clear(chunk, chunk.Length - 8, 8);
                    BufferFileBase.Store(ldata.buf_num, chunk, chunk.Length - 8);

                    stream.StoreNewChunk(last_buf_num, chunk, 0, chunk.Length);                                    
                }
                l = list[index] as LinkBase;
            }
            // The header is written last, after every chunk, so it records the FirstItemSeek
            // chosen above.
            stream.setHeader();

        }

        /// <summary>
        /// Init changes statics shared by all trees of this NodeSetProvider type.
        /// </summary>
        public static void Init(int TermLevel)
        {
            TermLev = TermLevel;
        }
        public static void Init(int TermLevel, int SplitThreshold)
        {
            TermLev = TermLevel;
            Threshold = SplitThreshold;
        }

        public void Commit()
        {
            if (stream is null) return;
            Save();
            // The bookkeeping is cleared only after Save returns; if Save throws, it stays in
            // place for Abort.
            ResetBookKeeping();
        }
        public void Abort()
        {
            Abort_Actions();
            ResetBookKeeping();
        }
        public void Shutdown()
        {
            if (stream is object)
            {
                // The stream is shut down before the tree is emptied; DeleteAll then drops the
                // entry node, so later calls start from an empty tree.
                stream.Shutdown();
                stream = null;
            }
            DeleteAll();
        }

        public string Print()
        {
            StringBuilder sb = new StringBuilder();
            EntryEntity.Print(sb);
            return sb.ToString();
        }

        public string Print(string tab)
        {
            StringBuilder sb = new StringBuilder();
            EntryEntity.Print(sb, tab);
            return sb.ToString();
        }

        /// <summary>
        /// Releases the buffers of records freed on commit and of replaced originals, marks their
        /// predecessors for rewriting, and collects the local keys of replaced records.
        /// </summary>
        private void Commit_Actions()
        {
            // Tracks the buffers already released in this pass, so each buffer goes to
            // ReleaseBuffers at most once even when both dictionaries hold the same number.
            Dictionary<long, bool> localToDeleteBufKeys = new Dictionary<long, bool>();
            foreach (KeyValuePair<LinkBase, bool> pair in FreeOnCommit)
            {
                LinkBase lnk = pair.Key;
                // The predecessor's chunk still points at the removed buffer, so Save must rewrite
                // it.
                if (lnk.prev_buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER)
                    ChangedBuffer[lnk.prev_buf_num] = true;//we cannot have the clean buffer key in both dictionaries
                if (localToDeleteBufKeys.ContainsKey(lnk.buf_num)) continue; else if (lnk.buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER) { stream.ReleaseBuffers(lnk.buf_num); localToDeleteBufKeys.Add(lnk.buf_num, true); }
            }
            // DeletedLocKeys is rebuilt only when there are replacements; otherwise the keys from
            // an earlier commit are kept.
            if (RecoverOnAbort.Count > 0)
            {
                if (DeletedLocKeys is null) DeletedLocKeys = new Dictionary<long, bool>();
                else DeletedLocKeys.Clear();
            }
            foreach (KeyValuePair<LinkBase, bool> pair in RecoverOnAbort)
            {
                LinkBase lnk = pair.Key;
                if(lnk.prev_buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER)
                    ChangedBuffer[lnk.prev_buf_num] = true;//we cannot have the clean buffer key in both dictionaries
                if (localToDeleteBufKeys.ContainsKey(lnk.buf_num)) continue; 
                else
                {
                    if(lnk.buf_num != BplusIndexTreeDef.NULLBUFFERNUMBER) { stream.ReleaseBuffers(lnk.buf_num); localToDeleteBufKeys.Add(lnk.buf_num, true); }
                    // Only a LocIndex other than -1 is recorded, and a record skipped by the check
                    // above adds none.
                    if (lnk.LocIndex != -1) DeletedLocKeys[lnk.LocIndex] = true;
                }

            }
        }

        /// <summary>
        /// Rolls back in order: removes the additions, adds back the records that were to be freed
        /// on commit, then restores the replaced records in place.
        /// </summary>
        private void Abort_Actions()//undo the effect of FreeOnAbort
        {
            // The deletes below queue what they remove in FreeOnCommit, and an addition that was
            // deleted again stays gone, so the records to add back are taken first.
            List<LinkBase> deleted = new List<LinkBase>();
            foreach (LinkBase link in FreeOnCommit.Keys)
                if (!FreeOnAbort.ContainsKey(link)) deleted.Add(link);
            foreach (KeyValuePair<LinkBase, bool> pair in FreeOnAbort)
            {
                LinkBase link = pair.Key;
                Delete(link.ID);//delete the additions on Add
            }
            foreach (LinkBase link in deleted)//undo the effect of the deletes in adjustevent on trees
                Add(link);

            //undo the effect of replacements
            foreach (KeyValuePair<LinkBase, bool> pair in RecoverOnAbort)
            {
                LinkBase link = pair.Key;
                int index = -1;
                List<ILinkData> list = null;
                // Each saved original goes back into the slot found by its ID, after the additions
                // and deletes are undone, so the restored object is the one left in the tree.
                _search(link.ID, ref  list, ref  index);
                list[index] = link;
            }

        }
        
        private void ResetBookKeeping()
        {
            // DeletedLocKeys is not cleared here, so it keeps describing the last commit that had
            // replacements.
            FreeOnAbort.Clear();
            RecoverOnAbort.Clear();
            FreeOnCommit.Clear();
            ChangedBuffer.Clear();
        }

        public void StreamClosed()
        {
            // Only forgets the stream; it is not shut down here.
            stream = null;
        }

        public void Add(ILinkData distindx)
        {
            EntryEntity.Add(distindx);
        }

        public void Delete(string idstr)
        {
            EntryEntity.Delete(idstr);
        }

        public void Delete(byte[] id)
        {
            EntryEntity.Delete(id);
        }

        public void DeleteAll()
        {
            EntryEntity.DeleteAll();
            _entry = null;
        }

        public bool Search(string idstr)
        {
            return EntryEntity.Search(idstr);
        }

        public bool Search(byte[] id)
        {
            return EntryEntity.Search(id);
        }

        public LinkBase SearchLink(byte[] id)
        {
            return EntryEntity.SearchLink(id);
        }

        public LinkBase LowerBound(string idstr, out bool found)
        {
            return EntryEntity.LowerBound(idstr, out found);
        }

        public LinkBase LowerBound(byte[] id, out bool found)
        {
            return EntryEntity.LowerBound(id, out found);
        }

        // direction forward
        public byte[] GetFirstKey()
        {
            return EntryEntity.GetFirstKey();
        }

        public byte[] GetFirstKey(out ILinkData lnk)
        {            
            return EntryEntity.GetFirstKey(out lnk);
        }

        //smaller to larger, could be o(n) time performance depending on span of the keys
        public byte[] FirstKeyAfter(byte[] id)
        {
            return EntryEntity.FirstKeyAfter(id);
        }

        public byte[] FirstKeyAfter(byte[] id, out ILinkData lnk)
        {            
            return EntryEntity.FirstKeyAfter(id, out lnk);
        }

        public void StartCategIter(string cat_idstr)
        {
            EntryEntity.StartCategIter(cat_idstr);
        }

        public void StartCategIter(string cat_idstr, bool findnext)
        {
            EntryEntity.StartCategIter(cat_idstr, findnext);
        }

        public void StartCategIter(byte[] cat_id)
        {
            EntryEntity.StartCategIter(cat_id, false);
        }

        public void StartCategIter(byte[] cat_id, bool findnext)
        {
            EntryEntity.StartCategIter(cat_id,findnext);
        }

        public byte[] NextKey()
        {
            return EntryEntity.NextKey();
        }

        public byte[] NextKey(out ILinkData lnk)
        {            
            return EntryEntity.NextKey(out lnk);
        }


        /// <summary>
        /// Iterative Search that goes down the list
        /// </summary>
        bool _search(byte[] id, ref List<ILinkData> list, ref int pos)
        {
            // Fills list and pos with the list holding id and its index there; Save and
            // Abort_Actions index list[pos] directly after the call.
            return EntryEntity._search(id, ref  list, ref  pos);
        }

        public static void LongPutBuffer(byte[] buf, int start, int size, long val)
        {
            // Writes val little-endian, at most 8 bytes and never past size; val 0x0102 with size
            // - start = 2 stores 02 01, and any higher bytes of val are dropped.
            int rem = size - start >= 8 ? 8 : size - start;
            Array.Clear(buf, start, rem);
            for (int i = 0; i < 8 && i < rem; i++)
            {
                buf[start + i] = (byte)((val >> (i * 8)) & 0xFF);
            }
        }

        public static long GetBufferLong(byte[] buf, int start, int size)
        {
            long val = 0;
            // Reads little-endian, up to 8 bytes, stopping at size; bytes 02 01 give 258, and
            // fewer than 8 bytes are not sign-extended.
            for (int i = 0; i < 8 && (i + start) < size; i++)
            {
                long a = buf[start + i];
                val += (a << (8 * i));
            }

            return val;
        }

        public static string HexEncode(byte[] buf, int start)
        {
            // end defaults to the last index, so everything from start onward is encoded.
            return HexEncode(buf, start, buf.Length - 1);
        }

        public static string HexEncode(byte[] buf, int start, int end)
        {
            string res = "";
            // Each byte becomes two lowercase hex digits from start to end inclusive, clipped to
            // the array; {0x0A, 0xFF} gives 0aff.
            for (int i = start; i < buf.Length && i <= end; i++)
            {
                string t = buf[i].ToString("x");
                if (t.Length == 1)
                    t = "0" + t;//guaranteed that this is the max that will be added
                res += t;
            }
            return res;
        }
        public static void HexDecode(string Str, out byte[] byteVal)
        {
            //I'm assuming Str consists only of
            //valid 2-Char hex encodings. Add checks if this isn't true.
            byteVal = new byte[Str.Length / 2];
            // Each pair of characters becomes one byte; an odd-length string makes the final
            // Substring call throw.
            for (int strindex = 0; strindex < Str.Length; strindex += 2)
            {
                //"CA" hex to int => 202
                string s = Str.Substring(strindex, 2);
                byteVal[strindex / 2] = (byte)
                int.Parse(s, System.Globalization.NumberStyles.HexNumber);
            }
        }

    }

}
