/*
 * Keeps an ordered index of byte-array keys in memory as a 256-way trie. Nodes above TermLev
 * branch on one key byte per level, and deeper nodes hold a sorted list that is scanned linearly
 * and splits into children once it grows past Threshold. Only the level-0 root accepts Add,
 * Delete, Search and the iteration calls; child nodes reach the root's bookkeeping dictionaries
 * through properties that redirect on level. Entries can be persisted to a JointFile as a chain of
 * pages, each ending in the number of the next page; Save rewrites the chain in key order and Load
 * or LazyLoad follows it back. Changes made since the last Commit are queued so Abort can undo
 * them and Commit can release pages that are no longer used.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Configuration;

using GarreLix.BPlusTree64;

namespace GarreLix.FileSystem.Indexing
{
	/// <summary>
	/// Each instance is one trie node. A node acts as a branch, looking up children in nodes, when
	/// level is below TermLev or node_count is above zero; otherwise it is a leaf whose entries sit
	/// in ilist sorted by key.
	/// </summary>
	public class IndexTTree
    {       
        /// <summary>
        /// LocIndex given to every record PopulateTree reads when initialize is true, replacing the
        /// location stored in the file.
        /// </summary>
        public const int EmptySlot = -1000;
        /// <summary>
        /// Slot count of a branch node, one slot per key byte value 0 to 255, so nodes[id[level]]
        /// always indexes within range.
        /// </summary>
        public const int MaxByte = 256;

        /// <summary>
        /// Set by PopulateTree only after a successful read; if the file fails to open or parse,
        /// the old value stays.
        /// </summary>
        public DateTime TimeStamp;

        /// <summary>
        /// When true, adding a key that already exists leaves the stored entry in place and drops
        /// the new one; the default replaces it.
        /// </summary>
        public bool Idempotence = false;
        /// <summary>
        /// Makes Add throw except while IsInitializing, so Load and LazyLoad can still fill a
        /// read-only tree. Delete throws whenever this is set.
        /// </summary>
        public bool ReadOnly = false;

        /// <summary>
        /// Filled by Commit_Actions with the LocIndex of replaced entries taken from
        /// RecoverOnAbort. It is recreated or cleared only when that queue is non-empty, so after a
        /// commit with no replacements it still holds the earlier values.
        /// </summary>
        public Dictionary<long, bool> DeletedLocKeys = null;

        /// <summary>
        /// Root-only queue of items added since the last Commit or Abort; Abort deletes them again
        /// by key. Child nodes never allocate it.
        /// </summary>
        protected Dictionary<LinkBase, bool> FreeOnAbort = null;
        /// <summary>
        /// Root-only queue of items removed by Delete. Commit releases their pages, and Abort
        /// re-adds those that are not also in FreeOnAbort.
        /// </summary>
        protected Dictionary<LinkBase, bool> FreeOnCommit = null;

        /// <summary>
        /// Null on the root itself; every deeper node points at the level-0 tree so it can reach
        /// the shared bookkeeping.
        /// </summary>
        protected IndexTTree root = null;  
        /// <summary>
        /// Number of non-null child slots. A node at or below TermLev with node_count above zero is
        /// a split leaf that now routes like a branch.
        /// </summary>
        private int node_count = 0;

        /// <summary>
        /// Depth of this node, with the root at 0. A branch routes on id[level], and a leaf
        /// compares keys from byte level onward.
        /// </summary>
        private int level;
        /// <summary>
        /// Child slots indexed by key byte. This is null on a plain leaf and set back to null when
        /// a split leaf merges again.
        /// </summary>
        private IndexTTree[] nodes = null;
        /// <summary>
        /// Entries of a leaf, kept sorted by key. This is null once the leaf has split.
        /// </summary>
        private List<ILinkData> ilist = null;

        /// <summary>
        /// Indentation repeated once per level by _tabSpace; each node reads its own copy.
        /// </summary>
        private string unit_tab = "   ";

        /// <summary>
        /// Only the root's copy is meaningful; IsInitializing reads and writes it from any node.
        /// </summary>
        private bool _isInitializing = false;
        /// <summary>
        /// Weak back link to the node whose slot holds this one; the root has none.
        /// </summary>
        private WeakReference _parent = null;

        /// <summary>
        /// Backing fields for RecoverOnAbort, ChangedBuffer and id_mask. Only the root's are set,
        /// and the properties below redirect children to them.
        /// </summary>
        protected Dictionary<LinkBase, bool> _RecoverOnAbort = null;
        protected Dictionary<long, bool> _ChangedBuffer = null;
        protected Dictionary<int, Byte> _id_mask = null;

        /// <summary>
        /// The iteration cursor per managed thread id, so each thread can keep its own position;
        /// only the root's store is used by the public iteration calls.
        /// </summary>
        Dictionary<int, byte[]> cur_key_store = new Dictionary<int, byte[]>();

        /// <summary>
        /// JointFile backing the tree. It is null for trees built in memory or from a raw file, and
        /// Commit does nothing while it is null.
        /// </summary>
        private JointFile stream = null;

		public enum NodeType
		{
			Data = 0,
			Index = 1
		}

        // maximal depth of the tree for which the index tree is used, otherwise a linear search is performed
		private static int _termlev = -1;
        // a node splits after this size is reached
		public static int Threshold = 100;

        /// <summary>
        /// The value -1 means unset: the getter then reads the TTTTermLevel app setting and falls
        /// back to 3 when the setting is missing or not an integer. Every branch/leaf test reads
        /// this property live, so changing it after a tree holds nodes changes how existing nodes
        /// are classified.
        /// </summary>
        public static int TermLev
        {
            get 
            {
                // The setting is parsed on each access and never stored in _termlev.
                if (_termlev == -1)
                {
                    // if there is nothing in the config file return 3 - the default
                    if (ConfigurationManager.AppSettings["TTTTermLevel"] == null)
                        return 3;
                    else
                    {
                        int v;
                        if(Int32.TryParse(ConfigurationManager.AppSettings["TTTTermLevel"], out v))
                            return v;
                        else
                            return 3;
                    }
                }
                else
                    return _termlev; 
            }
            set { _termlev = value; }
        }
              
		/// <summary>
		/// Creates an empty root: level 0 with its bookkeeping dictionaries and, when TermLev is
		/// above 0, an array of 256 empty slots.
		/// </summary>
		public IndexTTree(): this(0, null)
		{
		}            
        /// <summary>
        /// Builds a root and loads the raw record file, keeping each record's stored location as
        /// its LocIndex.
        /// </summary>
        public IndexTTree(string rawfile): this(0, null)
        {
            PopulateTree(rawfile, false, false, false);
        }
        /// <summary>
        /// With initialize true, every LocIndex becomes EmptySlot instead of the stored location.
        /// </summary>
        public IndexTTree(string rawfile, bool initialize): this(0, null)
		{
            PopulateTree(rawfile, initialize, false, false);
		}		        

        public static IndexTTree InitializeInStream(FileStream _stream)
        {
            return InitializeInStream(_stream, 0);
        }
        /// <summary>
        /// Lays out a new JointFile in the stream at StartPos and returns a tree over it. Nothing
        /// is read back, so the tree starts with no entries.
        /// </summary>
        public static IndexTTree InitializeInStream(FileStream _stream, long StartPos)
        {
            IndexTTree tree = new IndexTTree();
            tree.stream = JointFile.InitializeInStream(_stream, 65, StartPos);
            return tree;
        }

        public static IndexTTree SetupFromExistingStream(FileStream _stream, bool LazyLoading=false)
        {
            return SetupFromExistingStream(_stream, 0, LazyLoading);
        }
        /// <summary>
        /// Attaches to a JointFile already in the stream and rebuilds the index from its page
        /// chain, either fully or as lazy LinkPtr entries.
        /// </summary>
        public static IndexTTree SetupFromExistingStream(FileStream _stream, long StartPos, bool LazyLoading = false)
        {
            IndexTTree tree = new IndexTTree();
            tree.stream = JointFile.SetupFromStream(_stream, StartPos);
            // While this flag is set, Add skips the read-only check, accepts LinkPtr entries and
            // queues nothing for Commit or Abort, so the loaded state counts as committed.
            tree.IsInitializing = true;
            if (!LazyLoading)
                tree.Load();
            else
                tree.LazyLoad();
            tree.IsInitializing = false;
            return tree;
        }

        /// <summary>
        /// Reads a raw record file into the tree and returns true whenever no exception escapes.
        /// Sync skips the read when the file is not newer than TimeStamp, and ClearOld empties the
        /// tree first.
        /// </summary>
        public bool PopulateTree(string rawfile, bool initialize, bool Sync, bool ClearOld)
        {
            FileInfo finfo = new FileInfo(rawfile);

            // update only if the file has been updated
            if (Sync)
            {
                // TimeStamp is this tree's own: the time of the file it last loaded.
                if (TimeStamp >= finfo.LastWriteTimeUtc)
                {
                    // nothing to do
                    return true;
                }
            }

            // Without ClearOld the records merge into the existing entries: an equal key replaces
            // the stored entry unless Idempotence is set.
            if (ClearOld)
                this.Clear();

            // The file is opened read-only and closed in the finally block even when parsing
            // throws; TimeStamp is then left unchanged.
            FileStream strm = new FileStream(rawfile, FileMode.Open, FileAccess.Read);
            bool retval;
            try { retval = PopulateTree(strm, initialize); }
            finally { strm.Close(); }
            TimeStamp = finfo.LastWriteTimeUtc;
            strm = null;

            return retval;
        }

        /// <summary>
        /// Parses records laid out as [length:1][type:1][id:length][location:8]. For example, a
        /// 4-byte id makes a 14-byte record. The loop stops at the end of the stream or at the
        /// first null id.
        /// </summary>
        private bool PopulateTree(FileStream strm, bool initialize)
        {
            long pos = 0;
            long strmlen = strm.Length;

            byte[] lenbuf = new byte[8];
            // home in the beginning
            strm.Seek(0, SeekOrigin.Begin);

            while (pos < strmlen)
            {
                // The type byte is read only to move past it; its value is not used.
                int len = strm.ReadByte();
                Byte type = (Byte)strm.ReadByte();

                // advance the cursor on the stream
                int advance = len + 10;

                byte[] id = new byte[len];
                strm.Read(id, 0, len);

                // An all-zero id, or a zero-length one, ends the list even before the end of the
                // stream.
                if (IsNullId(id))
                    break;

                strm.Read(lenbuf, 0, 8);
                // The location is stored least significant byte first.
                long loct = GetBufferLong(lenbuf, 0, 8);
                
                LinkBase instance = new LinkBase();
                instance.Dirty = false;
                instance.ID = id;
                if(initialize)
                    instance.LocIndex = EmptySlot;
                else
                    instance.LocIndex = loct;

                // Add runs with IsInitializing false here, so a ReadOnly tree throws and each
                // record is queued in FreeOnAbort like a normal insert.
                Add(instance);

                pos += advance;
            }

            return true;
        }

        /// <summary>
        /// True when every byte is zero, and also for an empty array.
        /// </summary>
        private bool IsNullId(byte[] id)
        {
            for (int i = 0; i < id.Length; i++)
            {
                if (id[i] != 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Every node forwards to the root's flag, so setting it through any node affects the whole
        /// tree.
        /// </summary>
        private bool IsInitializing
        {
            get 
            {
                if (this.level == 0)
                    return this._isInitializing; 
                else
                    return this.root._isInitializing; 
            }
            set 
            {
                if (this.level == 0)
                    this._isInitializing = value;
                else
                    this.root._isInitializing = value; 
            }
        }

        /// <summary>
        /// The getter returns null on the root, and also once the weakly held parent has been
        /// collected; either case ends the upward walk in nextBlockFirstKey.
        /// </summary>
        public IndexTTree Parent
        {
            get 
            {
                if (this._parent != null)
                {
                    return this._parent.Target as IndexTTree;
                }
                else
                {
                    return null;
                }
            }
            set 
            {
                if (value == null)
                    this._parent = null;
                else
                    this._parent = new WeakReference(value); 
            }
        }

        /// <summary>
        /// Children read the root's dictionary, and a set on a child is ignored; ChangedBuffer and
        /// id_mask below follow the same rule.
        /// </summary>
        protected Dictionary<LinkBase, bool> RecoverOnAbort
        {
            get 
            {
                if (this.level == 0)
                    return this._RecoverOnAbort;
                else
                    return root._RecoverOnAbort; 
            }
            set 
            {
                if (level == 0)
                    this._RecoverOnAbort = value; 
            }
        }

        /// <summary>
        /// Page numbers whose stored content must be rewritten at the next Save because the page's
        /// forward link to the next item changes. Save removes each entry as it rewrites that page.
        /// </summary>
        protected Dictionary<long, bool> ChangedBuffer
        {
            get 
            {
                if (this.level == 0)
                    return this._ChangedBuffer;
                else
                    return root._ChangedBuffer; 
            }
            set 
            {
                if (level == 0)
                    this._ChangedBuffer = value; 
            }
        }

        /// <summary>
        /// Maps a key byte position to a mask that is ANDed into that byte before leaf comparisons;
        /// null means no masking.
        /// </summary>
        protected Dictionary<int, Byte> id_mask 
        {
            get 
            {
                if (this.level == 0)
                    return this._id_mask; 
                else
                    return root._id_mask; 
            }
            set 
            {
                if (level == 0)
                    this._id_mask = value; 
            }
        }

        /// <summary>
        /// The lock guards the dictionary shared by all threads. Reading on a thread that never set
        /// the cursor throws, because the Dictionary indexer does not create missing keys.
        /// </summary>
        public byte[] curr_key
        {
            get 
            {
                int thrid = Thread.CurrentThread.ManagedThreadId;
                lock (this)
                {
                    return cur_key_store[thrid];
                }
            }
            set 
            {
                int thrid = Thread.CurrentThread.ManagedThreadId;
                lock (this)
                {
                    cur_key_store[thrid] = value;
                }
            }
        }

        /// <summary>
        /// r is the root for children and is ignored at level 0. A node starts as a branch with 256
        /// empty slots when lev is below TermLev, and otherwise as a leaf with an empty list.
        /// </summary>
        private IndexTTree(int lev, IndexTTree r)
		{
			level = lev;

			if(lev == 0)
			{                
                // Only the root gets bookkeeping; id_mask and DeletedLocKeys stay null until first
                // use.
                this.RecoverOnAbort = new Dictionary<LinkBase, bool>();
                this.FreeOnAbort = new Dictionary<LinkBase, bool>();
                this.FreeOnCommit = new Dictionary<LinkBase, bool>();
                this.ChangedBuffer = new Dictionary<long, bool>();

				root = null;
			}
			else
				root = r;

			if(lev < TermLev)
				nodes = new IndexTTree[MaxByte];
            else
                ilist = new List<ILinkData>();
		}

        /// <summary>
        /// Sets process-wide statics that every tree reads live, so calling this after trees hold
        /// data changes how their existing nodes are classified.
        /// </summary>
        public static void Init(int TermLevel)
        {
            IndexTTree.TermLev = TermLevel;
        }

        public static void Init(int TermLevel, int SplitThreshold)
        {
            IndexTTree.TermLev = TermLevel;
            IndexTTree.Threshold = SplitThreshold;
        }

        /// <summary>
        /// A tree with no stream returns before ResetBookKeeping, so its queues keep growing and a
        /// later Abort undoes everything since construction or the last Abort.
        /// </summary>
        public void Commit()
        {
            if (stream == null)
            {
                return;
            }

            // Save runs Commit_Actions first, so released pages are freed before the chain is
            // rewritten. The queues are cleared only after Save returns, and an exception inside
            // Save leaves them intact.
            Save();
            ResetBookKeeping();
        }


        /// <summary>
        /// Needs no stream: it restores only the in-memory entries and then empties the queues.
        /// </summary>
        public void Abort()
        {
            Abort_Actions();
            ResetBookKeeping();
        }

        /// <summary>
        /// Shuts the stream down before dropping every node. No Save runs here, so uncommitted
        /// changes are not written.
        /// </summary>
        public void Shutdown()
        {
            if (stream != null)
            {
                stream.Shutdown();
                stream = null;
            }

            // DeleteAll leaves even the root with nodes set to null, unlike Clear, which keeps the
            // root's slot array.
            this.DeleteAll();
        }

        /// <summary>
        /// This releases the pages of deleted items and of items that were replaced. A page
        /// shared by several items is released only once, which is why CommittedBuffer tracks them.
        /// The page before each removed item is marked changed so its forward link gets rewritten.
        /// </summary>
        private void Commit_Actions()
        {
            // Pages already released in this pass, so a page reached from both queues, or shared
            // by several entries, is released once.
            Dictionary<long, bool> CommittedBuffer = new Dictionary<long, bool>();

            foreach (KeyValuePair<LinkBase, bool> kv in this.FreeOnCommit)
            {
                LinkBase n = kv.Key;
                if (n.prev_buf_num != -1)
                {
                    ChangedBuffer[n.prev_buf_num] = true;
                }
                if (CommittedBuffer.ContainsKey(n.buf_num))
                {
                    continue;
                }
                // A value of -1 means the item was never written, so there is no page to free.
                if (n.buf_num != -1)
                {
                    stream.ReleaseBuffers(n.buf_num);
                    CommittedBuffer.Add(n.buf_num, true);
                }
            }
            if (this.RecoverOnAbort.Count > 0)
            {
                if (this.DeletedLocKeys == null)
                    this.DeletedLocKeys = new Dictionary<long, bool>();
                else
                    this.DeletedLocKeys.Clear();
            }
            foreach (KeyValuePair<LinkBase, bool> kv in this.RecoverOnAbort)
            {
                LinkBase n = kv.Key;
                if (n.prev_buf_num != -1)
                {
                    ChangedBuffer[n.prev_buf_num] = true;
                }
                // if the deleted item's buffer is already released, skip it
                if (CommittedBuffer.ContainsKey(n.buf_num))
                {
                    continue;
                }
                if (n.buf_num != -1)
                {
                    stream.ReleaseBuffers(n.buf_num);
                    CommittedBuffer.Add(n.buf_num, true);
                }
                // An entry whose page was already released above leaves through the continue, so
                // its LocIndex is not recorded.
                if (n.LocIndex != -1)
                    DeletedLocKeys[n.LocIndex] = true;
            }
        }

        /// <summary>
        /// Rollback runs in this order: first remove items added since the last commit, then
        /// re-add deleted items, then put replaced items back into their slots. Deletes happen
        /// before re-adds so an item that was deleted and then added again ends up with its
        /// original entry, and a replacement deleted since is back in its slot to be replaced.
        /// </summary>
        private void Abort_Actions()
        {
            // The deletes below queue what they remove in FreeOnCommit, and an item added since the
            // last commit stays gone even when it was deleted again, so the re-adds are taken first.
            List<LinkBase> deleted = new List<LinkBase>();
            // An item in FreeOnCommit but not in FreeOnAbort existed at the last commit and is
            // re-added below; membership in FreeOnAbort marks an item as new.
            foreach (LinkBase n in this.FreeOnCommit.Keys)
                if (!this.FreeOnAbort.ContainsKey(n)) deleted.Add(n);
            foreach (KeyValuePair<LinkBase, bool> kv in this.FreeOnAbort)
            {
                LinkBase n = kv.Key;
                // Delete removes whatever entry now holds this key and throws on a ReadOnly tree;
                // what it queues is discarded by ResetBookKeeping in Abort.
                Delete(n.ID);
            }

            // Add runs without IsInitializing, so it queues these items in FreeOnAbort again, and
            // Abort then clears that queue.
            foreach (LinkBase n in deleted)
                Add(n);

			int pos;
			List<ILinkData> list;
            foreach (KeyValuePair<LinkBase, bool> kv in this.RecoverOnAbort)
            {
                LinkBase n = kv.Key;

                pos = -1;
                list = null;
                // _search locates the slot now holding the key, and the saved entry is written
                // back in place with its own buf_num and prev_buf_num.
                _search(n.ID, ref list, ref pos);
                list[pos] = n;
            }
        }

        /// <summary>
        /// Writes the whole index as a page chain in key order: each page holds one serialized
        /// item, with byte 0 set to 0 and the next item's page number in its last 8 bytes. Only
        /// items that are dirty, whose page is in ChangedBuffer, or whose successor just got a page
        /// are rewritten; the others keep their pages as they are.
        /// </summary>
        protected virtual void Save()
        {
            Commit_Actions();

            // This moves the calling thread's iteration cursor, so an iteration in progress on
            // that thread loses its position.
            curr_key = GetFirstKey();

            int pos = -1;
			List<ILinkData> list = null;
			LinkBase edit = null;
			ILinkData temp;
			long prev = -1;

			if (curr_key != null && _search(curr_key, ref list, ref pos))
			{
				temp = list[pos];
				// A lazily loaded entry is materialized and stored back so it can be serialized
				// and edited.
				if (temp is LinkPtr)
					list[pos] = (temp as LinkPtr).Materialize();
				edit = list[pos] as LinkBase;

				// A first item that was never written gets a page now, since FirstItemSeek must
				// name a real page.
				if (edit.buf_num == -1)
				{
					edit.buf_num = stream.AllocateBuffer();
				}

				stream.FirstItemSeek = edit.buf_num;
			}
			else
			{
				// Empty tree: the header records -1 as the first page, which Load and LazyLoad
				// treat as an empty chain.
				stream.FirstItemSeek = -1;
				stream.setHeader();
                return;
			}

            string err = "";
                        
            while (true)
            {
                // prev_buf_num is refreshed on every pass, so it matches the chain as written even
                // for items whose page is not rewritten.
                edit.prev_buf_num = prev;
                prev = edit.buf_num;
                bool change = false;
                byte[] buf = null;
                // A page in ChangedBuffer is rewritten even when its item is unchanged, because
                // its forward link may now need a different page number.
                bool movedBuff = (edit.buf_num != -1 && ChangedBuffer.ContainsKey(edit.buf_num));
                if (edit.Dirty || movedBuff)
                {
                    change = true;
                    edit.Dirty = false;
                    // The buffer leaves room for the flag byte at 0 and the 8-byte link at the
                    // end, and both are filled in below.
                    buf = edit.Serialize(1, 8, out err);
                    // buffer is empty: the item cannot be stored, and the save stops with the reason
                    if (err != "" && buf == null)
                        throw new Exception(err);
                    // A first byte of 0 marks a data page; Load and LazyLoad pass over pages with
                    // any other first byte.
                    buf[0] = 0;
                
                    if (movedBuff)
                        ChangedBuffer.Remove(edit.buf_num);
                }
                
                if (NextKey() == null)
                {
                    if (change)
                    {
                        // For the last item, NULLBUFFERNUMBER goes in the link so the chain ends
                        // here.
                        Array.Clear(buf, buf.Length - 8, 8);
                        BufferFileBase.Store(BplusIndexTreeDef.NULLBUFFERNUMBER, buf, buf.Length - 8);
                        stream.StoreNewChunk(prev, buf, 0, buf.Length);
                    }
                    
                    break;
                }

                // search has to be done over again since Index has been updated
                pos = -1;
                list = null;
                _search(curr_key, ref list, ref pos);
                temp = list[pos];
                if (temp is LinkPtr)
                    list[pos] = (temp as LinkPtr).Materialize();

                // A successor with no page gets one now. The current item's page must then point
                // at it, so change is forced and buf is built if it was not already.
                if (temp.buf_num == -1)
                {
                    temp.buf_num = stream.AllocateBuffer();
                    (temp as LinkBase).Dirty = true;
                    change = true;

					if (buf == null)
					{
						buf = edit.Serialize(1, 8, out err);
						buf[0] = 0;
					}
                }
                
                if (change)
                {
                    Array.Clear(buf, buf.Length - 8, 8);
                    // The successor's page number goes in the last 8 bytes, and the buffer is
                    // stored at prev, which is the current item's page.
                    BufferFileBase.Store(temp.buf_num, buf, buf.Length - 8);
                    stream.StoreNewChunk(prev, buf, 0, buf.Length);
                }

                // The successor, now materialized, becomes the item for the next pass.
                edit = list[pos] as LinkBase;
            }

			// Persists FirstItemSeek with the rest of the header.
			stream.setHeader();
        }
        
        /// <summary>
        /// Load follows the chain from FirstItemSeek, adding each item with its own page and the
        /// page that links to it. The loop ends on the -1 trailer. A page whose first byte is not 0
        /// is passed over.
        /// </summary>
        protected virtual void Load()
        {
            long c = stream.FirstItemSeek;
            // p is the last data page loaded. A skipped page does not update it, so the next
            // item's prev_buf_num names the data page before the skipped one.
            long p = -1;

            while (c != -1)
            {
                byte[] buf = stream.GetChunk(c);
                
                // The item type is read from the page itself; null means no registered type
                // matches it.
                LinkBase l = LinkBase.GetInstance(buf, 0);
				if (l == null)
				{
					throw new Exception ("Either the file is corrupted or the data type is nto registered");
				}
                // we do not load PseudoNode
                if (buf[0] == 0)
                {
                    string err = "";
                    l.Deserialize(buf, 1, out err);
                    // Page numbers come from the chain walk, and Dirty is cleared because the item
                    // matches what is on disk.
                    l.buf_num = c;
                    l.prev_buf_num = p;
                    l.Dirty = false;
                    // Save wrote the pages in key order, so each Add lands at the end of its leaf;
                    // IsInitializing keeps these adds out of the queues.
                    this.Add(l);
                    p = c;
                    c = BufferFileBase.RetrieveLong(buf, buf.Length - 8);
                }
                else
                    c = BufferFileBase.RetrieveLong(buf, buf.Length - 8);
            }
        }
        
        /// <summary>
        /// Like Load, but each entry is stored as a LinkPtr bound to the stream and is only
        /// materialized on access. The same rule applies: a page whose first byte is not 0 is
        /// passed over.
        /// </summary>
        protected virtual void LazyLoad()
        {
            long c = stream.FirstItemSeek;
            long p = -1;

            while (c != -1)
            {
                byte[] buf = stream.GetChunk(c);
                
                LinkPtr lptr = new LinkPtr();
                // Each pointer is given the stream; Add accepts these pointers only because
                // IsInitializing is set during loading.
                lptr.store = this.stream;
                // we do not load PseudoNode
                if (buf[0] == 0)
                {
                    string err = "";
                    lptr.Deserialize(buf, 1, out err);
                    lptr.buf_num = c;
                    lptr.prev_buf_num = p;
                    this.Add(lptr);
                    p = c;
                    c = BufferFileBase.RetrieveLong(buf, buf.Length - 8);
                }
                else
                    c = BufferFileBase.RetrieveLong(buf, buf.Length - 8);
            }
        }

        /// <summary>
        /// DeletedLocKeys is not cleared here, so it keeps the last commit's results until a later
        /// commit that has replacements.
        /// </summary>
        private void ResetBookKeeping()
        {
            this.FreeOnAbort.Clear();
            this.RecoverOnAbort.Clear();
            this.FreeOnCommit.Clear();
            this.ChangedBuffer.Clear();
        }

        /// <summary>
        /// For example, SetMaskedByte(3, 0xF0) makes keys that differ only in the low four bits of
        /// byte 3 compare equal in leaf scans. Branches still route on the raw byte, so a mask on a
        /// byte below the leaf's level does not merge subtrees.
        /// </summary>
        public void SetMaskedByte(int pos, Byte mask)
        {
            if (this.id_mask == null)
                this.id_mask = new Dictionary<int, byte>();
            this.id_mask[pos] = mask;
        }

        /// <summary>
        /// Add must be called on the root. If the key already exists, the entry is replaced unless
        /// Idempotence is set. A replaced committed entry is queued in RecoverOnAbort,
        /// and each new item is queued in FreeOnAbort.
        /// </summary>
        public void Add(ILinkData distindx)
        {
            if (ReadOnly && !IsInitializing)
                throw new Exception("Items can not be added to the read only tree!");

            if (this.level != 0)
                throw new Exception("Add an item to the root node!");

            if (!IsInitializing && distindx is LinkPtr)
                throw new Exception("Adding a link pointer is not allowed!");

            int pos = -1;
            List<ILinkData> list = null;


            // On a miss, pos is the index of the last entry ordered before the key in the returned
            // leaf list, or -1 when the key goes first. list is null when routing stopped at an
            // empty branch slot.
            if (this._search(distindx.ID, ref list, ref pos))
            {
                if (!Idempotence)
                {
                    ILinkData replaced = null;
                    if (!IsInitializing)
                    {
                        replaced = list[pos];
                        if (replaced is LinkPtr)
                            replaced = (replaced as LinkPtr).Materialize();
                    }
                    list[pos] = distindx;
                    // it's an update: a committed entry (one that has a page of its own) is
                    // queued, so Abort puts it back and Commit releases its page.
                    if (!IsInitializing && replaced.buf_num != -1 && replaced.buf_num != distindx.buf_num)
                        this.RecoverOnAbort[replaced as LinkBase] = true;
                }
            }
            else if (pos != -1)
            {
                // Fast path: while the leaf is under Threshold the entry goes straight into it,
                // and no split check is needed.
                if (list.Count < Threshold)
                {
                    if (pos < list.Count - 1)
                        list.Insert(pos + 1, distindx);
                    else
                        list.Add(distindx);
                    // The entry just before the new one gets a new successor, so its page is
                    // marked for rewriting.
                    if (!IsInitializing)
                    {
                        ILinkData l = list[pos];
                        if (l.buf_num != -1)
                            ChangedBuffer[l.buf_num] = true;
                    }
                }
                else
                    this._add(distindx);
                // it's a new item
                if (!IsInitializing)
                    FreeOnAbort[distindx as LinkBase] = true;
            }
            else
            {
                // No leaf was reached, so _add builds the missing nodes along the key.
                if (list == null)
                    this._add(distindx);
                else if (list.Count > 0)
                {
                    if (list.Count < Threshold)
                    {
                        // The new entry is now first in this leaf, so the page that linked to the
                        // old first entry (its prev_buf_num) must link here instead.
                        list.Insert(0, distindx);
                        if (!IsInitializing)
                        {
                            ILinkData lnk1 = list[1];
                            if (lnk1 is LinkPtr)
                                lnk1 = (lnk1 as LinkPtr).Materialize();
                            if ((lnk1 as LinkBase).prev_buf_num != -1)
                                ChangedBuffer[(lnk1 as LinkBase).prev_buf_num] = true;
                        }
                    }
                    else
                        this._add(distindx);
                }
                else
                {
                    // An empty leaf takes the entry directly, with no neighbour page to mark.
                    list.Add(distindx);                    
                }
                if (!IsInitializing)
                    FreeOnAbort[distindx as LinkBase] = true;
            }
        }

        /// <summary>
        /// Recursive insert used by Add when a path must be built or a list split. A branch routes
        /// on id[level] and creates the child when it is missing; a leaf inserts in key order and
        /// splits once its list exceeds Threshold.
        /// </summary>
        private void _add(ILinkData distindx)
        {
            // A LinkPtr is accepted only when its Pos is set.
            if (distindx is LinkPtr && (distindx as LinkPtr).Pos == null)
                throw new Exception("The added link pointer is not persisted yet.");

            if (this.level < TermLev || node_count > 0)
            {
                byte[] id = distindx.ID;

                int pos = id[level];

                IndexTTree node = (nodes == null) ? null : nodes[pos];
                if (node == null)
                {
                    // The root passes itself, since its own root field is null; deeper nodes pass
                    // the shared root.
                    if (this.level == 0)
                        node = new IndexTTree(level + 1, this);
                    else
                        node = new IndexTTree(level + 1, this.root);
                    node.Parent = this;

                    if (nodes == null)
                        nodes = new IndexTTree[IndexTTree.MaxByte];
                    nodes[pos] = node;
                    node_count++;

                    // slot switch of the new and previous nodes
                    int prepos = -1;
                    // A new slot can fall between existing entries in key order. The last entry
                    // under the nearest lower slot gets a new successor, so its page is marked;
                    // only this node's own lower slots are searched.
                    if (!IsInitializing)
                    {
                        List<ILinkData> list = _fromPrevNode(pos, ref prepos);
                        if (list != null)
                        {
                            ILinkData temp = list[prepos];
                            if (temp.buf_num != -1)
                                ChangedBuffer[temp.buf_num] = true;
                        }
                    }
                }

                node._add(distindx);

                if (!IsInitializing)
                {
                    if (node.ilist != null && node.ilist.Count == 1)
                    {
                        // slot switch of the new and previous nodes
                        int prepos = -1;
                        {
                            List<ILinkData> list = _fromPrevNode(pos, ref prepos);
                            if (list != null)
                            {
                                ILinkData temp = list[prepos];
                                if (temp.buf_num != -1)
                                    ChangedBuffer[temp.buf_num] = true;
                            }
                        }
                    }
                }
            }
            else
            {
                if (ilist == null)
                {
                    ilist = new List<ILinkData>();
                    ilist.Add(distindx);
                }
                else
                {
                    int pos = -1;
                    // Same ordered insert as Add: the entry goes after pos, or first when pos is
                    // -1, and the neighbour whose forward link changes is marked.
                    if (!_linearSearch(distindx.ID, ref pos))
                    {
                        if (pos != -1)
                        {
                            if (pos < ilist.Count - 1)
                                ilist.Insert(pos + 1, distindx);
                            else
                                ilist.Add(distindx);
                            if (!IsInitializing)
                            {
                                ILinkData l = ilist[pos];
                                if (l.buf_num != -1)
                                    ChangedBuffer[l.buf_num] = true;
                            }
                        }
                        else if (ilist.Count > 0)
                        {
                            ilist.Insert(0, distindx);
                            if (!IsInitializing)
                            {
                                ILinkData lnk1 = ilist[1];
                                if (lnk1 is LinkPtr)
                                    lnk1 = (lnk1 as LinkPtr).Materialize();
                                if ((lnk1 as LinkBase).prev_buf_num != -1)
                                    ChangedBuffer[(lnk1 as LinkBase).prev_buf_num] = true;
                            }
                        }
                        else
                            ilist.Add(distindx);
                    }
                    else if (!Idempotence)
                    {
                        ILinkData replaced = null;
                        // As in Add, the old entry is read, and a committed one kept for abort,
                        // only when not initializing.
                        if (!IsInitializing)
                        {
                            replaced = ilist[pos];
                            if (replaced is LinkPtr)
                                replaced = (replaced as LinkPtr).Materialize();
                        }
                        ilist[pos] = distindx;
                        if (!IsInitializing && replaced.buf_num != -1 && replaced.buf_num != distindx.buf_num)
                            this.RecoverOnAbort[replaced as LinkBase] = true;
                    }
                }

                // make the current node a parent node
                if (ilist.Count > IndexTTree.Threshold)
                {
                    byte[] id = distindx.ID;

                    // Split: with Threshold 100, the 101st entry turns this node into a branch on
                    // byte level. Each entry moves to the child for its byte in list order, so
                    // every child stays sorted.
                    nodes = new IndexTTree[IndexTTree.MaxByte];

                    foreach (ILinkData ndx in ilist)
                    {
                        int pos = ndx.ID[level];

                        if (nodes[pos] == null)
                        {
                            IndexTTree node = new IndexTTree(this.level + 1, this.root);
                            node.Parent = this;
                            nodes[pos] = node;
                            node_count++;
                            // The temporary increment makes the new child take the branch path, so
                            // it routes this entry to a grandchild on the next key byte. Left at 1
                            // after the decrement, it routes later entries for this slot the same
                            // way.
                            nodes[pos].node_count++;
                            nodes[pos]._add(ndx);
                            nodes[pos].node_count--;
                        }
                        else
                            nodes[pos]._add(ndx);
                    }

                    // The entries now live only in the children; with node_count above zero, every
                    // later call treats this node as a branch.
                    ilist.Clear();
                    ilist = null;
                }
            }
        }

        /// <summary>
        /// A leaf counts as having children when it has entries. A branch counts when it has any
        /// child nodes, even a split child that keeps the empty list of its constructor.
        /// </summary>
        public bool HasChildren()
        {
            if (this.ilist == null || node_count > 0)
                return node_count > 0;
            else
                return ilist.Count > 0;
        }


        public void Delete(string idstr)
        {
            byte[] buf;
            HexDecode(idstr, out buf);
            Delete(buf);
        }

        /// <summary>
        /// Removes the key through the root and queues the removed item in FreeOnCommit, so Commit
        /// frees its page and Abort can put it back. A missing key does nothing.
        /// </summary>
        public void Delete(byte[] id)
        {
            // Unlike Add, this check has no exception for initialization.
            if (ReadOnly)
                throw new Exception("Items can not be deleted from the read only tree!");

            if (this.level != 0)
                throw new Exception("Delete an item through the root node!");

            bool merge = false;
            List<ILinkData> list = null;
            int pos = -1;

            if (this._search(id, ref list, ref pos))
            {
                // The entry is read before _delete removes it from the list.
                ILinkData lnk = list[pos];
                if (lnk == null)
                    throw new Exception("Something is wrong");
                _delete(id, ref merge);
                if (lnk is LinkPtr)
                    lnk = (lnk as LinkPtr).Materialize();
                FreeOnCommit[lnk as LinkBase] = true;
            }
        }

        /// <summary>
        /// Walks down by id[level] to the leaf and removes the entry there. merge comes back true
        /// from a leaf left with at most one entry, and only the node directly above it acts on
        /// that flag.
        /// </summary>
        private void _delete(byte[] id, ref bool merge)
        {
            if (!(this.level >= TermLev && node_count <= 0))
            {
                int pos = id[level];

                IndexTTree node = nodes[pos];

                if (node == null)
                    return;

                node._delete(id, ref merge);

                // A child left with nothing is unlinked, so empty subtrees do not remain.
                if (!node.HasChildren())
                {
                    nodes[pos] = null;
                    node_count--;
                }

                // Only a node at or below TermLev can collapse back into a leaf; branches above
                // TermLev keep their slot array.
                if (merge && level >= TermLev)
                {
                    int c = 0;
                    bool f = true;
                    for (int i = 0; i < IndexTTree.MaxByte && f; i++)
                    {
                        if (nodes[i] != null)
                        {
                            node = nodes[i];
                            if (f)
                                f = (node.node_count == 0);
                            // A child that has split since has no list; f then stops the merge.
                            if (node.ilist != null)
                                c += node.ilist.Count;
                        }
                    }

                    // Example with Threshold 100: children holding 40 and 1 entries give c = 41,
                    // so both lists are copied here in slot order, which keeps the combined list
                    // sorted, and this node becomes a plain leaf again.
                    if (f && c < IndexTTree.Threshold)
                    {
                        if (this.ilist == null)
                        {
                            ilist = new List<ILinkData>();
                        }
                        else
                        {
                            ilist.Clear();
                        }

                        for (int i = 0; i < IndexTTree.MaxByte; i++)
                        {
                            node = nodes[i];
                            if (node != null)
                            {
                                for (int j = 0; j < node.ilist.Count; j++)
                                {
                                    ilist.Add(node.ilist[j]);
                                }
                            }
                            nodes[i] = null;
                        }

                        nodes = null;
                        node_count = 0;
                    }
                }

                // Reset so that ancestors further up do not merge on the same delete.
                merge = false;

            }
            else
            {
                int pos = -1;

                // Delete calls this only after _search has found the key, so pos is the matching
                // entry.
                this._linearSearch(id, ref pos);

                if (pos != -1)
                {
                    ILinkData l = ilist[pos];
                    if (l is LinkPtr)
                        l = (l as LinkPtr).Materialize();
                    if ((l as LinkBase).prev_buf_num != -1)
                        ChangedBuffer[(l as LinkBase).prev_buf_num] = true;
                    ilist.RemoveAt(pos);
                }
                merge = ilist.Count <= 1;
            }
        }

        /// <summary>
        /// Empties the tree in memory only; the bookkeeping queues and the stream are left
        /// untouched.
        /// </summary>
        public void Clear()
        {
            if (this.level != 0)
                throw new Exception("Clear the tree through the root node!");

            this._clear();
        }

        /// <summary>
        /// Clear removes every entry and child node. A node that had been split below TermLev is
        /// set back to a single empty list.
        /// </summary>
        private void _clear()
        {
            // Children are unlinked rather than walked, so their subtrees are just dropped.
            if (this.level < TermLev || node_count > 0)
            {
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                    nodes[i] = null;
                node_count = 0;

                // re-initialize
                if (this.level >= TermLev && nodes != null)
                {
                    // A split leaf goes back to an empty list, while the root and other nodes
                    // above TermLev keep an array of empty slots.
                    ilist = new List<ILinkData>();
                    nodes = null;
                    node_count = 0;
                }
            }
            else
            {
                ilist.Clear();
            }

        }

        /// <summary>
        /// Detaches the stream without shutting it down; Commit then returns without saving.
        /// </summary>
        public void StreamClosed()
        {
            this.stream = null;
        }

        public void DeleteAll()
        {
            this._deleteAll();
        }

        /// <summary>
        /// Walks every subtree, clearing leaf lists and nulling slot arrays, so no node keeps
        /// references to entries afterwards.
        /// </summary>
        private void _deleteAll()
        {
            if (this.level < TermLev || node_count > 0)
            {
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                {
                    if (nodes[i] != null)
                    {
                        nodes[i]._deleteAll();
                        nodes[i] = null;
                    }
                }
                nodes = null;
            }
            else
            {
                ilist.Clear();
                ilist = null;
            }

        }

        /// <summary>
        /// The string is decoded two hex characters per byte before the lookup.
        /// </summary>
        public bool Search(string idstr)
        {
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            byte[] id;
            HexDecode(idstr, out id);
			return this.Search(id);
        }

        /// <summary>
        /// True only for an exact key match, with masked bytes compared after masking.
        /// </summary>
        public bool Search(byte[] id)
        {
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            return _search(id);
        }

        public LinkBase SearchLink(byte[] id)
        {
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            int pos = -1;
            List<ILinkData> list = null;
            if(_search(id, ref list, ref pos))
            {
                // The materialized entry is returned but not written back into the list, so a
                // lazily loaded entry stays a LinkPtr.
                ILinkData lnk = list[pos];
                if (lnk is LinkPtr)
                    lnk = (lnk as LinkPtr).Materialize();
                return lnk as LinkBase;
            }
            else
                return null;
        }

        // returns the element whose id is greater or equal
        public LinkBase LowerBound(string idstr, out bool found)
        {
            // Decodes the hex string and uses the byte-array overload.
            byte[] id;
            HexDecode(idstr, out id);
            return LowerBound(id, out found);
        }

        // returns the element whose id is greater or equal
        public LinkBase LowerBound(byte[] id, out bool found)
        {
            found = false;
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            // The value -2 tells _search to fall back to the last entry under the nearest lower
            // non-empty slot when the key's own slot is empty. For a missing key, the result is
            // the entry at the pos _search leaves, which within a leaf is the last entry ordered
            // before the key.
            int pos = -2;
            List<ILinkData> list = null;
            found = this._search(id, ref list, ref pos);
            if (pos != -1)
            {
                ILinkData lnk = list[pos];
                if (lnk is LinkPtr)
                    lnk = (lnk as LinkPtr).Materialize();
                return lnk as LinkBase;
            }
            else
                return null;
        }

        public byte[] GetFirstKey()
        {
            ILinkData lnk;
            return GetFirstKey(out lnk);
        }
        /// <summary>
        /// Returns the smallest key by descending into the lowest non-empty slot at each level, and
        /// sets the calling thread's cursor to it. With no children at all, null is returned and
        /// the cursor is left as it was.
        /// </summary>
        public byte[] GetFirstKey(out ILinkData lnk)
        {
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            for (int i = 0; i < IndexTTree.MaxByte; i++)
            {
                if (nodes[i] != null)
                {
                    // Track curr_key for how ever you wish to iterate the tree
                    curr_key = nodes[i]._firstKey(out lnk);
                    return curr_key;
                }
            }
            lnk = null;
            return null;
        }

        /// <summary>
        /// Descends lowest slot first to the first entry of the leftmost leaf; an empty leaf yields
        /// null.
        /// </summary>
        private byte[] _firstKey(out ILinkData lnk)
        {
            lnk = null;
            if (this.level < TermLev || node_count > 0)
            {
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                {
                    if (nodes[i] != null)
                        return nodes[i]._firstKey(out lnk);
                }

                return null;
            }
            else
            {
                if (ilist.Count == 0)
                    return null;
                else
                {
                    lnk = ilist[0];
                    return lnk.ID;
                }
            }
        }

        public byte[] FirstKeyAfter(byte[] id)
        {
            ILinkData lnk;
            return FirstKeyAfter(id, out lnk);
        }
        /// <summary>
        /// Finds the smallest key strictly after id, starting from id's root slot. When no slot
        /// from id[0] onward holds a node, null is returned and the cursor is not changed.
        /// </summary>
        public byte[] FirstKeyAfter(byte[] id, out ILinkData lnk)
        {
            lnk = null;
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            int pos = id[level];
            for (int i = pos; i < IndexTTree.MaxByte; i++)
            {
                if (nodes[i] != null)
                {
                    // Track curr_key for how ever you wish to iterate the tree; a slot with
                    // nothing after id leaves the search to the next slot.
                    if (pos == i)
                        curr_key = nodes[i]._firstKeyAfter(id, out lnk);
                    else
                        curr_key = nodes[i]._firstKey(out lnk);
                    if (curr_key != null)
                        return curr_key;
                }
            }

            return null;
        }

        /// <summary>
        /// Branches try id's own slot for a later key and then the first key of each later slot.
        /// Leaves use _linearScan and, when their entries run out, continue through
        /// nextBlockFirstKey.
        /// </summary>
        private byte[] _firstKeyAfter(byte[] id, out ILinkData lnk)
        {
            lnk = null;
            if (this.level < TermLev || node_count > 0)
            {
                int pos = id[level];

                for (int i = pos; i < IndexTTree.MaxByte; i++)
                {
                    if (nodes[i] != null)
                    {
                        byte[] key = (pos == i) ? nodes[i]._firstKeyAfter(id, out lnk) : nodes[i]._firstKey(out lnk);
                        // a slot with nothing after id leaves the search to the next slot
                        if (key != null)
                            return key;
                    }
                }

                return null;

            }
            else
            {
                int pos = -1;
                bool match = false, near;
                bool found = this._linearScan(id, ref pos, out near);
                // The key is past every entry here, because pos is the last index. An empty leaf
                // also goes on to the next subtree, since its pos of -1 equals Count - 1.
                if (!found)
                {
                    if (!near)
                    {
                        if (pos == ilist.Count - 1)
                            return nextBlockFirstKey(id, out lnk);
                        else
                            return null;
                    }
                    else
                    {
                        // near means ilist[pos + 1] is the first entry ordered after id.
                        lnk = ilist[pos + 1];
                        return lnk.ID;
                    }
                }
                else
                {
                    // On a match, the next entry with the same key length is taken, and entries of
                    // other lengths are passed over.
                    while (pos < ilist.Count - 1)
                    {
                        lnk = ilist[++pos];
                        if (lnk.ID.Length == id.Length)
                        {
                            match = true;
                            break;
                        }

                    }

                    if (match)
                        return lnk.ID;
                    else if (pos == ilist.Count - 1)
                        return nextBlockFirstKey(id, out lnk);
                    else
                        return null;
                }

            }

        }

        public void StartCategIter(string cat_idstr)
        {
            StartCategIter(cat_idstr, false);
        }
        public void StartCategIter(string cat_idstr, bool findnext)
        {
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            byte[] cat_id;
            HexDecode(cat_idstr, out cat_id);

            StartCategIter(cat_id, findnext);
        }

        public void StartCategIter(byte[] cat_id)
        {
            StartCategIter(cat_id, false);
        }
        /// <summary>
        /// Positions the calling thread's cursor at cat_id so NextKey continues from there.
        /// </summary>
        public void StartCategIter(byte[] cat_id, bool findnext)
        {
            if (this.level != 0)
                throw new Exception("Search an item through the root node!");

            int pos = -1;
            List<ILinkData> list = null;
            long loct = -1;            
            ILinkData lnk;
            if (this._search(cat_id, ref list, ref pos))
            {
                lnk = list[pos];
                if (lnk is LinkPtr)
                    list[pos] = (lnk as LinkPtr).Materialize();
                // The materialized entry is stored back in the list, unlike in SearchLink.
                loct = (list[pos] as LinkBase).LocIndex;
            }
            // Only LocIndex -1 counts as absent; EmptySlot (-1000) entries from an initialized
            // PopulateTree are still a valid start.
            if (loct != -1)
                curr_key = cat_id;                
            else
            {
                // With findnext, the cursor goes to the first key after cat_id instead. A present
                // key with LocIndex -1 leaves pos on itself, so the entry after it is chosen.
                if (findnext)
                {
                    if (pos == -1)
                    {
                        // pos is -1 when cat_id sorts before the leaf's first entry, or when no
                        // leaf was reached and FirstKeyAfter has to search the slots.
                        if (list == null || list.Count == 0)
                            curr_key = FirstKeyAfter(cat_id);
                        else
                        {
                            lnk = list[0];
                            curr_key = lnk.ID;
                        }
                    }
                    else if (pos < list.Count - 1)
                    {
                        lnk = list[pos + 1];
                        curr_key = lnk.ID;
                    }
                    else
                        curr_key = FirstKeyAfter(cat_id);
                }
                else
                    throw new Exception("The starting key does not exist!");
            }
        }

        public byte[] NextKey()
        {
            ILinkData lnk;
            return NextKey(out lnk);
        }
        public byte[] NextKey(out ILinkData lnk)
        {
            // _firstKeyAfter is called on the root, which takes the branch path, so the cursor
            // moves to the next key in order. A cursor past the last key stays there.
            lnk = null;
            // curr_key must already be set on this thread, by GetFirstKey, FirstKeyAfter,
            // StartCategIter or Save; otherwise the getter throws.
            if (curr_key != null) curr_key = _firstKeyAfter(curr_key, out lnk);
            return curr_key;
        }

        /// <summary>
        /// Finds the key after id with the same leaf logic as _firstKeyAfter. In a branch it
        /// recurses into the first non-null slot from id[level] onward and, when that yields
        /// nothing, falls back to the first key of the next non-null slot; found reports whether a
        /// key was produced.
        /// </summary>
        private byte[] _nextkey(byte[] id, ref bool found, out ILinkData lnk)
        {
            found = false;
            lnk = null;
            if (this.level < TermLev || node_count > 0)
            {
                int pos = id[level];

                byte[] nkey = null;
                while (!found)
                {
                    IndexTTree node = null;
                    while (node == null && pos < IndexTTree.MaxByte)
                        node = nodes[pos++];

                    found = (node != null);
                    if (!found)
                        return null;

                    nkey = node._nextkey(id, ref found, out lnk);
                    if (nkey == null && pos < IndexTTree.MaxByte)
                    {
                        node = nodes[pos++];
                        while (node == null && pos < IndexTTree.MaxByte)
                            node = nodes[pos++];
                        found = (node != null);
                        if (!found)
                            return null;
                        nkey = node._firstKey(out lnk);
                        found = (nkey != null);
                        if (!found)
                            return null;
                    }
                }

                return nkey;
            }
            else
            {
                int pos = -1;
                bool near;
                bool matched = this._linearScan(id, ref pos, out near);
                if (!matched)
                {
                    if (!near)
                    {
                        if (pos == ilist.Count - 1)
                            return nextBlockFirstKey(id, out lnk);
                        else
                            return null;
                    }
                    else
                    {
                        lnk = ilist[pos + 1];
                        return lnk.ID;
                    }
                }
                else
                {
                    while (pos < ilist.Count - 1)
                    {
                        lnk = ilist[++pos];
                        if (lnk.ID.Length == id.Length)
                        {
                            found = true;
                            break;
                        }

                    }

                    if (found)
                        return lnk.ID;
                    else if (pos == ilist.Count - 1)
                        return nextBlockFirstKey(id, out lnk);
                    else
                        return null;
                }

            }
        }

        // go bottom-up
        // this way of traversing is really expensive
        private byte[] nextBlockFirstKey(byte[] id, out ILinkData lnk)
        {
            lnk = null;
            // Climbs the Parent links. At each ancestor, the first non-null slot after id's byte
            // at that ancestor's level holds the next subtree, whose first key is returned.
            // Example: a leaf at level 3 runs out, its parent at level 2 scans slots id[2]+1 to
            // 255, and if all are empty the grandparent scans from id[1]+1.
            IndexTTree cur = this.Parent;
            while (cur != null)
            {                
                int pos = -1;
                for (int i = id[cur.level] + 1; i < IndexTTree.MaxByte; i++)
                {
                    if (cur.nodes[i] != null)
                    {
                        pos = i;
                        break;
                    }
                }
                if (pos != -1)
                    return cur.nodes[pos]._firstKey(out lnk);
                else
                {
                    if (cur.Parent != null)
                        cur = cur.Parent;
                    else
                        return null;
                }
            }
            return null;
        }

        private bool _search(byte[] id)
        {            
            int pos = -1;
			List<ILinkData> list = null;
            return _search(id, ref list, ref pos);
        }
        /// <summary>
        /// Routes on id[level] down to the leaf, where _linearSearch fills pos and list becomes
        /// that leaf's list. When routing stops at an empty slot, list stays null unless pos was
        /// -2; Add reads that null as the cue to build the path with _add.
        /// </summary>
        private bool _search(byte[] id, ref List<ILinkData> list, ref int pos)
        {
            if (!(this.level >= TermLev && node_count <= 0))
            {
                int slot = id[level];

                IndexTTree node = nodes[slot];

                bool neg = (pos == -2);
                if (node == null)
                {
                    if (neg)
                        list = _fromPrevNode(slot, ref pos);
                    return false;
                }
                else
                {
                    bool found = node._search(id, ref list, ref pos);
                    if (!found && pos == -1 && neg)
                        list = _fromPrevNode(slot, ref pos);
                    return found;
                }
            }
            else
            {
                bool found = _linearSearch(id, ref pos);
                list = ilist;
                return found;
            }
        }

        /// <summary>
        /// Scans this node's slots below ipos from high to low and returns the list holding the
        /// last entry of the first non-empty one, with pos on that entry. It returns null with pos
        /// -1 when there is none; slots of ancestors are not searched.
        /// </summary>
        private List<ILinkData> _fromPrevNode(int ipos, ref int pos)
        {
            while (ipos > 0)
            {
                IndexTTree node = nodes[--ipos];
                if (node != null)
                {
                    List<ILinkData> list = node._followLast(ref pos);
                    if (list != null)
                        return list;
                }
            }
            pos = -1;
            return null;
        }
        /// <summary>
        /// Descends highest slot first to the rightmost leaf and sets pos to its last index, which
        /// is -1 when that leaf is empty.
        /// </summary>
        private List<ILinkData> _followLast(ref int pos)
        {
            if (this.level < TermLev || node_count > 0)
            {
                int ipos = IndexTTree.MaxByte;

                while (ipos > 0)
                {
                    IndexTTree node = nodes[--ipos];
                    if (node != null)
                    {
                        List<ILinkData> list = node._followLast(ref pos);
                        if (list != null)
                            return list;
                    }
                }
                return null;
            }
            else
            {
                pos = ilist.Count - 1;
                return ilist;
            }
        }

        private bool _linearSearch(byte[] id, ref int pos)
        {
            bool near;
            return _linearScan(id, ref pos, out near);
        }
        /// <summary>
        /// Returns true with pos on the matching entry. On a miss, pos is the last entry ordered
        /// before id, or -1 when id goes first, and next says an entry after pos sorts after id.
        /// Example at level 2: with entries 10 20 05 and 10 20 09, searching 10 20 07 finds 05
        /// smaller, moves on to 09, which is larger, and returns pos 0 with next true.
        /// </summary>
        private bool _linearScan(byte[] id, ref int pos, out bool next)
        {
            next = false;
            int i = 0;
            int level = this.level;
            int count = ilist.Count;

            if (count == 0)
            {
                pos = -1;
                return false;
            }

            ILinkData lnk = ilist[0];
            ILinkData last = ilist[count - 1];

            // Quick bounds on the raw byte at this level, against the first and last entries only.
            if (this.level < id.Length)
            {
                if (id[level] < lnk.ID[level])
                {
                    pos = -1;
                    next = true;
                    return false;
                }
                if (id[level] > last.ID[level])
                {
                    pos = count - 1;
                    return false;
                }
            }
            while (i < count)
            {
                lnk = ilist[i];
                // Entries of another length are never compared; if every entry has another length,
                // the scan returns false with pos unchanged.
                if (id.Length != lnk.ID.Length)
                {
                    ++i;
                    continue;
                }
                // Bytes below level are skipped, because every entry here was routed to this leaf
                // by them.
                int j = level;
                while (j < lnk.ID.Length)
                {
                    Byte bef_b = _getMaskedByte(j - 1, lnk.ID);
                    Byte cur_b = _getMaskedByte(j, lnk.ID);

                    Byte bef_b1 = _getMaskedByte(j - 1, id);
                    Byte cur_b1 = _getMaskedByte(j, id);

                    // The entry is smaller at byte j, so the scan moves forward while later
                    // entries stay smaller there.
                    if (cur_b < cur_b1)
                    {
                        while (cur_b < cur_b1)
                        {
                            // Every remaining entry is smaller, so the key belongs after the last
                            // one.
                            if (i == count - 1)
                            {
                                pos = i;
                                return false;
                            }
                            lnk = ilist[++i];

                            // The bytes before j may differ too: the first that differs decides.
                            for (int k = level; k < j && bef_b == bef_b1; k++)
                            { bef_b = _getMaskedByte(k, lnk.ID); bef_b1 = _getMaskedByte(k, id); }
                            cur_b = _getMaskedByte(j, lnk.ID);

                            // This entry is past the key, so the key sits between entries i - 1
                            // and i.
                            if (cur_b > cur_b1 || bef_b > bef_b1)
                            {
                                next = true;
                                pos = i - 1;
                                return false;
                            }
                        }
                    }
                    else if (cur_b > cur_b1)
                    {
                        pos = i - 1;
                        next = true;
                        return false;
                    }
                    j++;
                }
                // A full match at i; next tells whether another entry follows it.
                if (j == id.Length)
                {
                    pos = i;
                    next = pos < (ilist.Count - 1);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Applies the root's mask for this byte position, if one is set; other bytes are returned
        /// as they are.
        /// </summary>
        private Byte _getMaskedByte(int pos, byte[] bf)
        {
            if (id_mask == null || !id_mask.ContainsKey(pos))
                return bf[pos];
            else
            {
                return (Byte)(bf[pos] & id_mask[pos]);
            }
        }

        /// <summary>
        /// Dumps the trie as text. A branch prints a dot for each empty slot and the hex slot
        /// number before each child; a leaf prints one line per entry.
        /// </summary>
        public string Print()
        {
            StringBuilder sb = new StringBuilder();
            print(sb);

            return sb.ToString();
        }

        public string Print(string tab)
        {
            // Only this node's unit_tab changes; each child indents with its own.
            this.unit_tab = tab;
            StringBuilder sb = new StringBuilder();
            print(sb);

            return sb.ToString();
        }

        private void print(StringBuilder sb)
        {
            if (this.level < TermLev || node_count > 0)
            {
                bool first = true;

                for (int i = 0; i < IndexTTree.MaxByte; i++)
                {
                    if (nodes[i] == null)
                    {
                        if (first)
                        {
                            sb.Append(_tabSpace());
                            first = false;
                        }
                        sb.Append(".");
                    }
                    else
                    {
                        // Slot numbers are printed as two lowercase hex digits.
                        string istr = i.ToString("x");
                        if (istr.Length == 1)
                            istr = "0" + istr;
                        sb.Append("\r\n" + _tabSpace() + istr + "\r\n");
                        nodes[i].print(sb);
                        first = true;
                    }
                }
            }
            else
            {
                foreach (ILinkData item in ilist)
                {
                    // Materializing here does not store the result back, so printing leaves lazy
                    // entries lazy.
                    LinkBase elem = item is LinkPtr ? (item as LinkPtr).Materialize() : item as LinkBase;
                    // The key is shown split at this leaf's level: the bytes that routed it here,
                    // a colon, then the bytes compared within the leaf.
                    sb.Append(_tabSpace() + HexEncode(elem.ID, 0, level - 1) + ":" + HexEncode(elem.ID, level) + " --> " + elem.LocIndex + " (page: " + elem.buf_num + ", prev page: " + elem.prev_buf_num + ", dirty: " + elem.Dirty + ")\r\n");
                }
            }
        }

        private string _tabSpace()
        {
            string ret = "";
            for (int i = 0; i < this.level; i++)
                ret += this.unit_tab;
            return ret;
        }

        /// <summary>
        /// Writes val least significant byte first into buf[start] up to but not including
        /// buf[size], at most 8 bytes. For example, 258 gives 02 01 followed by zeros.
        /// </summary>
        public static void LongPutBuffer(byte[] buf, int start, int size, long val)
        {
            int len = (size - start >= 8) ? 8 : (size - start);
            Array.Clear(buf, start, len);
            for (int i = 0; i < 8 && i < len; i++)
            {                /* write LSB */
                buf[start + i] = (byte)((val >> (i * 8)) & 0xff);
            }
        }
        /// <summary>
        /// Reads back what LongPutBuffer wrote; size is the exclusive end index, not a byte count.
        /// Bytes 02 01 00 00 00 00 00 00 give 258.
        /// </summary>
        public static long GetBufferLong(byte[] buf, int start, int size)
        {
            long retval = 0;
            int k = 0;
            /* it's LSB */
            while (k < 8 && k + start < size)
            {
                long val = buf[start + k];
                retval += val << (k * 8);
                k++;
            }

            return retval;
        }

        public static string HexEncode(byte[] buf, int start)
        {
            return HexEncode(buf, start, buf.Length - 1);
        }
        /// <summary>
        /// Two lowercase hex digits per byte, from start through end inclusive and clipped to the
        /// buffer; for example, bytes 0A FF give "0aff", and an end below start gives "".
        /// </summary>
        public static string HexEncode(byte[] buf, int start, int end)
        {
            string outstr = "";
            int val;

            for (int i = start; i < buf.Length && i <= end; i++)
            {
                val = buf[i];
                string r = val.ToString("x");
                if (r.Length == 1)
                    r = "0" + r;
                outstr += r;
            }

            return outstr;
        }

        /// <summary>
        /// Parses two hex characters per byte, so "0aff" gives bytes 0A FF. An odd-length string
        /// makes the last Substring call throw, and non-hex characters make int.Parse throw.
        /// </summary>
        public static void HexDecode(String Str, out byte[] byteVal)
        {
            int i = 0;
            byteVal = new byte[Str.Length / 2];
            for (i = 0; i < Str.Length; i += 2)
            {
                string s = Str.Substring(i, 2);
                byteVal[i / 2] = (byte)int.Parse(s, System.Globalization.NumberStyles.HexNumber);
            }
        }
    }
}
