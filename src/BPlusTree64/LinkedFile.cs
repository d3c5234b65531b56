using System;
using System.Collections.Generic;
using System.IO;

namespace GarreLix.BPlusTree64
{
    /// <summary>
    /// A file of chunks of any length, kept in blocks of a fixed size. A chunk's key is the number of
    /// its first block; longer chunks chain more blocks. Freed blocks are reused first.
    /// The header at seekStart holds the block size, the head of the free list and the first item's
    /// key; each block holds a state byte, the next block's number (-1 at the end), the count of
    /// bytes it holds, and those bytes. Every change is written to the stream at once.
    /// </summary>
    public class LinkedFile
    {
        protected const int HEADERSIZE = 4 + 8 + 8;
        private const int BLOCKHEAD = 1 + 8 + 4;
        private const byte INUSE = 1, FREE = 2;

        protected Stream fromfile;
        protected long seekStart;
        protected int blockSize;
        protected long freeHead = BplusIndexTreeDef.NULLBUFFERNUMBER;
        protected long firstItem = BplusIndexTreeDef.NULLBUFFERNUMBER;

        /// <summary>
        /// Names this opening of the file: what is cached of its chunks is told apart from another
        /// file's, and from the same file's once it is opened again.
        /// </summary>
        public readonly string Name = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Since the last Commit: the bytes each block of that time held before it was first written
        /// again, and the file's length and header then. Nothing is kept before the first Commit.
        /// </summary>
        private Dictionary<long, byte[]> undo = new Dictionary<long, byte[]>();
        private long undoLength = -1, undoFree, undoFirst;

        private int payload { get { return blockSize - BLOCKHEAD; } }

        public static LinkedFile InitializeLinkedFileInStream(Stream fromfile, int blockSize, long seekStart)
        {
            LinkedFile f = new LinkedFile();
            f.Initialize(fromfile, blockSize, seekStart);
            return f;
        }

        public static LinkedFile SetupFromExistingStream(Stream fromfile, long seekStart)
        {
            LinkedFile f = new LinkedFile();
            f.Setup(fromfile, seekStart);
            return f;
        }

        protected void Initialize(Stream stream, int size, long start)
        {
            if (size <= BLOCKHEAD)
                throw new LinkedFileException("block size too small " + size);
            fromfile = stream;
            blockSize = size;
            seekStart = start;
            fromfile.SetLength(seekStart + HEADERSIZE);
            writeHeader();
        }

        protected void Setup(Stream stream, long start)
        {
            fromfile = stream;
            seekStart = start;
            byte[] header = new byte[HEADERSIZE];
            fromfile.Seek(seekStart, SeekOrigin.Begin);
            if (fromfile.Read(header, 0, HEADERSIZE) != HEADERSIZE)
                throw new LinkedFileException("no header at position " + seekStart);
            blockSize = BufferFileBase.Retrieve(header, 0);
            freeHead = BufferFileBase.RetrieveLong(header, 4);
            firstItem = BufferFileBase.RetrieveLong(header, 12);
        }

        protected void writeHeader()
        {
            byte[] header = new byte[HEADERSIZE];
            BufferFileBase.Store(blockSize, header, 0);
            BufferFileBase.Store(freeHead, header, 4);
            BufferFileBase.Store(firstItem, header, 12);
            fromfile.Seek(seekStart, SeekOrigin.Begin);
            fromfile.Write(header, 0, HEADERSIZE);
        }

        private long blockCount
        {
            get { return (fromfile.Length - seekStart - HEADERSIZE) / blockSize; }
        }

        private byte[] readBlock(long number)
        {
            if (number < 0 || number >= blockCount)
                throw new LinkedFileException("no block " + number);
            byte[] block = new byte[blockSize];
            fromfile.Seek(seekStart + HEADERSIZE + number * blockSize, SeekOrigin.Begin);
            fromfile.Read(block, 0, blockSize);
            return block;
        }

        private void writeBlock(long number, byte state, long next, byte[] data, int start, int length)
        {
            if (undoLength != -1 && !undo.ContainsKey(number) && number < (undoLength - seekStart - HEADERSIZE) / blockSize)
                undo[number] = readBlock(number);
            byte[] block = new byte[blockSize];
            block[0] = state;
            BufferFileBase.Store(next, block, 1);
            BufferFileBase.Store(length, block, 9);
            if (length > 0) Buffer.BlockCopy(data, start, block, BLOCKHEAD, length);
            fromfile.Seek(seekStart + HEADERSIZE + number * blockSize, SeekOrigin.Begin);
            fromfile.Write(block, 0, blockSize);
        }

        /// <summary>
        /// The key that the next StoreNewChunk(data, start, length) stores at.
        /// </summary>
        public long PeekNextBuffer()
        {
            return freeHead != BplusIndexTreeDef.NULLBUFFERNUMBER ? freeHead : blockCount;
        }

        /// <summary>
        /// Takes a block for a new chunk: the first free one, or a new one at the end.
        /// </summary>
        protected long allocateBlock()
        {
            long number = PeekNextBuffer();
            long next = BplusIndexTreeDef.NULLBUFFERNUMBER;
            if (number == freeHead)
            {
                freeHead = BufferFileBase.RetrieveLong(readBlock(number), 1);
                writeHeader();
            }
            writeBlock(number, INUSE, next, null, 0, 0);
            return number;
        }

        public long StoreNewChunk(byte[] data, int start, int length)
        {
            long key = allocateBlock();
            StoreNewChunk(key, data, start, length);
            return key;
        }

        /// <summary>
        /// Stores the bytes at the chunk that starts at key, reusing its blocks, taking more when it
        /// grows and freeing those it no longer needs. The key stays the chunk's key.
        /// </summary>
        public void StoreNewChunk(long key, byte[] data, int start, int length)
        {
            long number = key;
            long next = BufferFileBase.RetrieveLong(readBlock(number), 1);
            int done = 0;
            while (true)
            {
                int part = Math.Min(payload, length - done);
                bool more = done + part < length;
                if (more && next == BplusIndexTreeDef.NULLBUFFERNUMBER)
                    next = allocateBlock();
                else if (!more && next != BplusIndexTreeDef.NULLBUFFERNUMBER)
                {
                    DeallocateBuffer(next, true);
                    next = BplusIndexTreeDef.NULLBUFFERNUMBER;
                }
                writeBlock(number, INUSE, next, data, start + done, part);
                done += part;
                if (!more) return;
                number = next;
                next = BufferFileBase.RetrieveLong(readBlock(number), 1);
            }
        }

        /// <summary>
        /// Gives back exactly the bytes stored at key.
        /// </summary>
        public byte[] GetChunk(long key)
        {
            MemoryStream ms = new MemoryStream();
            for (long number = key; number != BplusIndexTreeDef.NULLBUFFERNUMBER; )
            {
                byte[] block = readBlock(number);
                if (block[0] != INUSE)
                    throw new LinkedFileException("block " + number + " holds no data");
                ms.Write(block, BLOCKHEAD, BufferFileBase.Retrieve(block, 9));
                number = BufferFileBase.RetrieveLong(block, 1);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Frees the block at key, and with chain the blocks that follow it. A block that is already
        /// free is left as it is, so freeing a key twice changes nothing.
        /// </summary>
        public void DeallocateBuffer(long key, bool chain)
        {
            long number = key;
            while (number >= 0 && number < blockCount)
            {
                byte[] block = readBlock(number);
                if (block[0] != INUSE) return;
                long next = BufferFileBase.RetrieveLong(block, 1);
                writeBlock(number, FREE, freeHead, null, 0, 0);
                freeHead = number;
                writeHeader();
                if (!chain) return;
                number = next;
            }
        }

        /// <summary>
        /// Writes all through to the file and makes this state the one that Abort goes back to.
        /// </summary>
        public void Commit()
        {
            fromfile.Flush();
            undo.Clear();
            undoLength = fromfile.Length;
            undoFree = freeHead;
            undoFirst = firstItem;
        }

        /// <summary>
        /// Puts back the blocks, length and header of the last Commit.
        /// </summary>
        public void Abort()
        {
            if (undoLength == -1) return;
            foreach (KeyValuePair<long, byte[]> block in undo)
            {
                fromfile.Seek(seekStart + HEADERSIZE + block.Key * blockSize, SeekOrigin.Begin);
                fromfile.Write(block.Value, 0, blockSize);
            }
            fromfile.SetLength(undoLength);
            freeHead = undoFree;
            firstItem = undoFirst;
            writeHeader();
            Commit();
        }

        public void Shutdown()
        {
            if (fromfile == null) return;
            fromfile.Flush();
            fromfile.Close();
            fromfile = null;
        }
    }

    /// <summary>
    /// The page file of the index trees: a LinkedFile whose header also keeps the buffer number of
    /// the first item of the index chain.
    /// </summary>
    public class JointFile : LinkedFile
    {
        public long FirstItemSeek
        {
            get { return firstItem; }
            set { firstItem = value; }
        }

        public static JointFile InitializeInStream(Stream fromfile, int bufferSize, long startPos)
        {
            JointFile f = new JointFile();
            f.Initialize(fromfile, bufferSize, startPos);
            return f;
        }

        public static JointFile SetupFromStream(Stream fromfile, long startPos)
        {
            JointFile f = new JointFile();
            f.Setup(fromfile, startPos);
            return f;
        }

        public void setHeader()
        {
            writeHeader();
            // The index trees set the header last on each commit.
            fromfile.Flush();
        }

        public long AllocateBuffer()
        {
            return allocateBlock();
        }

        public void ReleaseBuffers(long bufferNumber)
        {
            DeallocateBuffer(bufferNumber, true);
        }
    }
}
