/*
 * Holds a lightweight reference to a stored link record (its ID plus a page number packed into
 * Pos) and loads the full LinkBase from the JointFile only when asked. Page numbers live in Pos as
 * big-endian bytes with leading zeros dropped, and buf_num converts between that form and a long.
 * Materialize goes through one static MemoryCache and lock shared by every instance, so repeated
 * requests for the same page within a ten-second sliding window get the same object instead of a
 * fresh read. Deserialize fills in only the ID from a serialized buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace GarreLix.FileSystem.Indexing
{
    public class LinkPtr: ILinkData
    {
        /// <summary>
        /// Static, so every LinkPtr in the process reads and fills the same cache.
        /// </summary>
        protected static MemoryCache data_cache = new MemoryCache("linkptr-cache", null);
        /// <summary>
        /// Guards data_cache so that only one thread builds and inserts a missing entry.
        /// </summary>
        protected static System.Threading.ReaderWriterLockSlim data_lock = new System.Threading.ReaderWriterLockSlim();
        protected TimeSpan cache_expire_time;

        byte[] m_Id;
        byte[] m_Pos;

        /// <summary>
        /// The page that links to this one, as Load sets it on the records it reads.
        /// </summary>
        public long prev_buf_num = -1;

        GarreLix.BPlusTree64.JointFile m_Store;

        #region ILinkData implementation
        public byte[] ID { get { return m_Id; } set { m_Id = value; } }

        public byte[] Pos { get { return m_Pos; } set { m_Pos = value; } }

        public long buf_num
        {
            get
            {
                long value = 0;
                long pos = 1;
                // Reads Pos as big-endian: {0x01, 0x02} gives 1*256 + 2 = 258, and an empty Pos
                // gives 0.
                for (int i = Pos.Length - 1; i >= 0; i--)
                {
                    value += Pos[i] * pos;
                    pos <<= 8;
                }
                return value;
            }

            set
            {
                Stack<byte> stk = new Stack<byte>();
                Stack<byte> stk_z = new Stack<byte>();
                long val = value;
                // Walks all eight bytes from least significant; zero bytes wait in stk_z and are
                // kept only once a nonzero byte turns up above them, so leading zeros drop out.
                for (int j = 0; j < 8; j++)
                {
                    byte b = (byte)(val & 0xff);
                    if (b != 0)
                    {
                        while (stk_z.Count > 0) stk.Push(stk_z.Pop());
                        stk.Push(b);
                    }
                    else
                        stk_z.Push(b);
                    val >>= 8;
                }
                // ToArray lists the last pushed, most significant byte first: 258 gives {0x01,
                // 0x02}, 0x010000 gives {0x01, 0x00, 0x00}, and 0 gives an empty array.
                Pos = stk.ToArray();
            }
        }

        public BPlusTree64.JointFile store
        {
            get { return m_Store; }
            set { m_Store = value; }
        }

        #endregion

        public void Deserialize(byte[] inbuf, int skip, out string err)
        {
            int offset = skip;
            int wholesize = BPlusTree64.BufferFileBase.RetrieveShort(inbuf, offset);
            // When the stored size exceeds the buffer, err is set and ID is left unchanged.
            if (wholesize > inbuf.Length)
            {
                err = "Incoming buffer is not large enough for the size read from the storage: " + wholesize;
                return;
            }
            err = "";

            // Skips four bytes from the size field, then reads a one-byte ID length followed by
            // that many ID bytes.
            offset += 4;
            int idsize = inbuf[offset]; offset++;
            ID = new byte[idsize];
            Buffer.BlockCopy(inbuf, offset, ID, 0, idsize);
        }

        public LinkBase Materialize()
        {
            bool write_in_progress = false;

            try
            {
                LinkBase result = null;
                // The key names the opened file as well as the page.
                string key = store.Name + ":" + buf_num;

                // Fast path: a page already cached is returned while holding only the shared read
                // lock.
                data_lock.EnterReadLock();
                result = data_cache[key] as LinkBase;
                data_lock.ExitReadLock();

                if(result == null)
                {
                    data_lock.EnterWriteLock();
                    write_in_progress = true;

                    // Checked again under the write lock, because another thread may have loaded
                    // the page between releasing the read lock and getting this one.
                    result = data_cache[key] as LinkBase;
                    if(result == null)
                    {
                        result = _materialize();
                        CacheItem itm = new CacheItem(key);
                        itm.Value = result;
                        CacheItemPolicy pol = new CacheItemPolicy();
                        // The entry is dropped after ten seconds without access.
                        pol.SlidingExpiration = TimeSpan.FromSeconds(10);
                        pol.Priority = CacheItemPriority.Default;
                        data_cache.Add(itm, pol);
                    }
                    data_lock.ExitWriteLock();
                    write_in_progress = false;
                } 

                return result;
            } finally
            {
                // Releases the write lock if _materialize or the cache insert throws, so other
                // threads do not stay blocked.
                if (write_in_progress) data_lock.ExitWriteLock();
            }
        }

        private LinkBase _materialize()
        {
            byte[] data = this.store.GetChunk(buf_num);
            LinkBase plink = LinkBase.GetInstance(data, 0);

            if (plink == null) //shouldn't hit this area ever
            {
                throw new Exception("Either the file is corrupted or the data type is nto registered");
            }

            // A record whose first byte is nonzero is returned without being deserialized or given
            // its page numbers.
            if (data[0] == 0x00)//0 is not encrypted
            {
                string err;
                plink.Deserialize(data, 1, out err);
                plink.buf_num = buf_num;
                plink.prev_buf_num = prev_buf_num;
                // The object was just read from the file, so it starts unmodified.
                plink.Dirty = false;
            }

            return plink;
        }
        

    }
}
