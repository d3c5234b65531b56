using System;
using System.Collections;
using System.IO;

namespace GarreLix.BPlusTree64
{
    /// <summary>
    /// Base of the fixed-size buffer files. The header at seekStart holds the buffer size, the data
    /// size, the node size and the buffer numbers of the root and free pointers; buffers follow it.
    /// All numbers are stored little-endian.
    /// </summary>
    public abstract class BufferFileBase
    {
        /// <summary>
        /// The smallest buffer: the leaf flag and one pair of 8-byte node slots.
        /// </summary>
        public const int MINBUFFERSIZE = 17;
        public const byte LEAF = 1;
        protected const int HEADERSIZE = 4 + 4 + 4 + 8 + 8;

        protected Stream fromfile;
        protected long seekStart = 0;
        protected int NodeSize;
        protected ArrayList freeBlocks;
        protected int headersize = HEADERSIZE;
        /// <summary>
        /// Buffer numbers handed out by nextBufferNumber() that are not written yet.
        /// </summary>
        protected long virtualAddition = 0;
        /// <summary>
        /// Marks a pointer whose buffer is not cached, so the next read goes to the stream.
        /// </summary>
        protected static readonly byte[] dummy_data = new byte[0];

        public abstract int buffersize { get; }

        public abstract void getBuffer(NodeDataPointer dptr, bool cache);
        public abstract void setBuffer(NodeDataPointer dptr, bool cache);
        public abstract void recordFreeBlock(NodeDataPointer dptr);
        public abstract long allocateBuffer(ref long allocated, NodeDataPointer dptr);
        public abstract long nextBufferNumber();
        public abstract long nextBufferNumber(bool peek);
        public abstract int getNodeSize();
        protected abstract long bufferSeek(long bufferNumber);
        protected abstract void sanityCheck();
        protected abstract void setHeader(NodeDataPointer rootSeek, NodeDataPointer freeSeek, int nodeSize);

        public void setHeader()
        {
            setHeader(null, null, NodeSize);
        }

        public void readHeader()
        {
            int dataSize, nodeSize;
            readHeader(null, null, out dataSize, out nodeSize);
        }

        protected byte[] makeHeader(NodeDataPointer rootSeek, NodeDataPointer freeSeek, int dataSize, int nodeSize)
        {
            byte[] header = new byte[HEADERSIZE];
            Store(buffersize, header, 0);
            Store(dataSize, header, 4);
            Store(nodeSize, header, 8);
            Store(rootSeek == null ? BplusIndexTreeDef.NULLBUFFERNUMBER : rootSeek.nbuf, header, 12);
            Store(freeSeek == null ? BplusIndexTreeDef.NULLBUFFERNUMBER : freeSeek.nbuf, header, 20);
            return header;
        }

        /// <summary>
        /// Reads the header at seekStart: gives back the data and node sizes and sets the buffer
        /// numbers of the root and free pointers that are passed in.
        /// </summary>
        public virtual void readHeader(NodeDataPointer rootSeek, NodeDataPointer freeSeek, out int dataSize, out int nodeSize)
        {
            byte[] header = new byte[HEADERSIZE];
            fromfile.Seek(seekStart, SeekOrigin.Begin);
            if (fromfile.Read(header, 0, HEADERSIZE) != HEADERSIZE)
                throw new BufferFileException("no header at position " + seekStart);
            dataSize = Retrieve(header, 4);
            nodeSize = Retrieve(header, 8);
            NodeSize = nodeSize;
            if (rootSeek != null) rootSeek.nbuf = RetrieveLong(header, 12);
            if (freeSeek != null) freeSeek.nbuf = RetrieveLong(header, 20);
        }

        /// <summary>
        /// A buffer number that was allocated before is taken as it is; otherwise the next one.
        /// </summary>
        protected long parseFreeBuffer(long allocated)
        {
            return allocated >= 0 ? allocated : nextBufferNumber();
        }

        public static void Store(int val, byte[] buf, int start)
        {
            for (int i = 0; i < 4; i++)
                buf[start + i] = (byte)(val >> (8 * i));
        }

        public static void Store(short val, byte[] buf, int start)
        {
            buf[start] = (byte)val;
            buf[start + 1] = (byte)(val >> 8);
        }

        public static void Store(long val, byte[] buf, int start)
        {
            for (int i = 0; i < 8; i++)
                buf[start + i] = (byte)(val >> (8 * i));
        }

        public static void StoreInt64(long val, byte[] buf, int start)
        {
            Store(val, buf, start);
        }

        public static int Retrieve(byte[] buf, int start)
        {
            int val = 0;
            for (int i = 0; i < 4; i++)
                val |= buf[start + i] << (8 * i);
            return val;
        }

        public static short RetrieveShort(byte[] buf, int start)
        {
            return (short)(buf[start] | (buf[start + 1] << 8));
        }

        public static long RetrieveLong(byte[] buf, int start)
        {
            long val = 0;
            for (int i = 0; i < 8; i++)
                val |= (long)buf[start + i] << (8 * i);
            return val;
        }

        public static long RetrieveInt64(byte[] buf, int start)
        {
            return RetrieveLong(buf, start);
        }
    }
}
