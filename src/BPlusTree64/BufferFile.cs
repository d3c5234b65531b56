/*
 * Stores fixed-size buffers in a stream after a header placed at seekStart. Each buffer holds a
 * flag byte, DataSize bytes of a serialized NodeDataPointer, and NodeSize slots of 16 bytes.
 * Buffer n sits at seekStart + headersize + n * buffersize, where buffersize is either given
 * explicitly or derived from DataSize and NodeSize. The static Initialize methods build a
 * BufferFile and write a new header; the Setup methods build one and read the existing header.
 * nextBufferNumber hands out numbers past the end of the stream and counts them in virtualAddition
 * until setBuffer appends them; getBuffer refuses numbers not yet reached and setBuffer refuses to
 * skip ahead.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;

using GarreLix.FileSystem.Indexing;

namespace GarreLix.BPlusTree64
{
    public class BufferFile : BufferFileBase
    {

        /// <summary>
        /// Byte count of the serialized pointer kept after the flag byte in every buffer; set by
        /// the dataSize constructors or copied from the header by the four-argument readHeader, and
        /// left at zero otherwise.
        /// </summary>
        protected int DataSize;

        /// <summary>
        /// max size for each node
        /// one more than DataSize + 16 * NodeSize;
        /// </summary>
        public override int buffersize
        {
            get
            {   
                // With no explicit size, a buffer is one flag byte, DataSize data bytes and two
                // 8-byte values per node slot; for example DataSize 32 and NodeSize 4 give 1 + 32
                // + 64 = 97 bytes.
                if (_buffersize == -1)
                    return 1+DataSize + 16 * NodeSize;
                else
                    return _buffersize;
            }
        }
        
        /// <summary>
        /// -1 means the size is derived; only the bufferSize constructor sets an explicit value,
        /// which then takes precedence over DataSize and NodeSize.
        /// </summary>
        private int _buffersize = -1;
        
        public BufferFile(Stream fromfile) : this(fromfile, 0) { }

        /// <summary>
        /// Leaves DataSize and NodeSize unset, so SetupFromExistingStream reads the header right
        /// after construction.
        /// </summary>
        public BufferFile(Stream fromfile, long seekStart)
        {
            this.seekStart = seekStart;
            this.fromfile = fromfile;
            freeBlocks = new ArrayList();
        }

        public BufferFile(Stream fromfile, int bufferSize, long seekStart)
        {
            this.seekStart = seekStart;
            this.fromfile = fromfile;
            _buffersize = bufferSize;
            freeBlocks = new ArrayList();
        }

        public BufferFile(Stream fromfile, long seekStart, int dataSize, int nodeSize)
        {
            this.seekStart = seekStart;
            this.fromfile = fromfile;
            DataSize = dataSize;
            NodeSize = nodeSize;
            freeBlocks = new ArrayList();
        }

        public BufferFile(Stream fromfile, int dataSize, int nodeSize): this(fromfile, 0, dataSize, nodeSize) { }


        /// <summary>
        /// Writes the header through the parameterless setHeader before returning the file.
        /// </summary>
        public static BufferFile InitializeBufferFileInStream(Stream fromfile, int bufferSize, long startSeek)
        {
            BufferFile x = new BufferFile(fromfile, bufferSize, startSeek);           
            x.setHeader();
            return x;
        }
        public static BufferFile InitializeBufferFileInStream(Stream fromfile, long StartSeek, int dataSize, int nodeSize)
        {
            BufferFile x = new BufferFile(fromfile, StartSeek, dataSize, nodeSize);              
            x.setHeader();
            return x;
        }
        public static BufferFile InitializeBufferFileInStream(Stream fromfile, int dataSize, int nodeSize,
            NodeDataPointer rootSeek, NodeDataPointer freeSeek)
        {
            return InitializeBufferFileInStream(fromfile, 0, dataSize, nodeSize, rootSeek, freeSeek);
        }
        /// <summary>
        /// Writes the header through the override below, which builds it from rootSeek, freeSeek,
        /// DataSize and nodeSize and writes it at StartSeek.
        /// </summary>
        public static BufferFile InitializeBufferFileInStream(Stream fromfile, long StartSeek, int dataSize, int nodeSize,
            NodeDataPointer rootSeek, NodeDataPointer freeSeek)
        {            
            BufferFile x = new BufferFile(fromfile, StartSeek, dataSize, nodeSize);
            x.setHeader(rootSeek, freeSeek, nodeSize);
            return x;
        }

        public static BufferFile SetupFromExistingStream(Stream fromfile)
        {
            return SetupFromExistingStream(fromfile, 0);
        }
        public static BufferFile SetupFromExistingStream(Stream fromfile, long StartSeek)
        {
            BufferFile x = new BufferFile(fromfile, StartSeek);
            x.readHeader();        
            return x;
        }
                
        public static BufferFile SetupFromExistingStream(Stream fromfile, int bufferSize, long StartSeek)
        {
            BufferFile x = new BufferFile(fromfile, bufferSize, StartSeek);
            x.readHeader();        
            return x;
        }    
      
        
        public static BufferFile SetupFromExistingStream(Stream fromfile, NodeDataPointer rootSeek, NodeDataPointer freeSeek,
            out int nodeSize, out int dataSize)
        {
            return SetupFromExistingStream(fromfile, 0, rootSeek, freeSeek, out nodeSize, out dataSize);
        }
        public static BufferFile SetupFromExistingStream(Stream fromfile, long StartSeek, NodeDataPointer rootSeek, NodeDataPointer freeSeek,
            out int nodeSize, out int dataSize)
        {
            // DataSize and NodeSize come from the stored header through the readHeader override
            // and are also handed back to the caller.
            BufferFile x = new BufferFile(fromfile, StartSeek);
            x.readHeader(rootSeek, freeSeek, out dataSize, out nodeSize);
            return x;
        }


        /// <summary>
        /// Load header data values
        /// assuming the fromfile is initialized and set for headerloc;
        /// </summary>
        public override void readHeader(NodeDataPointer rootSeek, NodeDataPointer freeSeek,
            out int dataSize, out int nodeSize)
        {
            // The base call fills the out sizes; they are copied into this instance before
            // sanityCheck, because buffersize, and so the check, depends on them.
            base.readHeader(rootSeek, freeSeek, out dataSize, out nodeSize);
            DataSize = dataSize;
            NodeSize = nodeSize;
            sanityCheck();
        }

        protected override void setHeader(NodeDataPointer rootSeek, NodeDataPointer freeSeek, int nodeSize)
        {
            byte[] blob = base.makeHeader(rootSeek, freeSeek, DataSize, nodeSize);

            // The header always goes at seekStart, so buffer 0 starts headersize bytes later, as
            // bufferSeek computes.
            fromfile.Seek(seekStart, SeekOrigin.Begin);
            fromfile.Write(blob, 0, blob.Length);
        }

        public override void recordFreeBlock(NodeDataPointer dptr) { }

        /// <summary>
        /// Ignores dptr and passes allocated straight to the base parseFreeBuffer, returning its
        /// result.
        /// </summary>
        public override long allocateBuffer(ref long allocated, NodeDataPointer dptr)
        {
            return parseFreeBuffer(allocated);
        }

        public override void getBuffer(NodeDataPointer dptr, bool cache)
        {
            // peek avoids reserving a number; a buffer at or past the next number was never handed
            // out, for example nbuf 5 when the stream holds buffers 0 to 4 and none are reserved.
            if (dptr.nbuf >= nextBufferNumber(true))
            {
                throw new BufferFileException("last buffer is " + nextBufferNumber(true) + " not " + dptr.nbuf);
            }
            // The stream is read only when nothing real is cached or caching is off; a pointer
            // with cached bytes is left untouched.
            if (dptr.data == null || dptr.data == dummy_data || !cache)
            {                
                long pos = bufferSeek(dptr.nbuf);
                byte[] buf = new byte[buffersize];
                fromfile.Seek(pos, SeekOrigin.Begin); fromfile.Read(buf, 0, buffersize);
                // Offset 1 skips the flag byte that setBuffer writes first.
                dptr.Deserialize(PointerType.DataPointer, buf, 1, ref DataSize);
                // Without caching, dummy_data stands in for the bytes, so the next call reads the
                // stream again.
                if (!cache) dptr.data = dummy_data;
                else
                {
                    dptr.data = new byte[buffersize];
                    Buffer.BlockCopy(buf, 0, dptr.data, 0, buffersize);
                }
            }
        }

        public override void setBuffer(NodeDataPointer dptr, bool cache)//takes action to write at the end if necessary
        {
            // nbuf may equal the next number, an append, but not exceed it; on a buffer boundary,
            // numbers already reserved through nextBufferNumber count as reachable because the
            // peek adds virtualAddition.
            if (dptr.nbuf > nextBufferNumber(true))
            {
                throw new BufferFileException("cannot skip buffer numbers from "+ nextBufferNumber(true) +" to "+ dptr.nbuf);
            }
            byte[] b;
            dptr.Serialize(PointerType.DataPointer, out b);
            long pos = bufferSeek(dptr.nbuf);
            dptr.data = new byte[buffersize];
            // The whole buffer is rebuilt: the LEAF flag, the first DataSize bytes of the
            // serialized pointer, then the slot area.
            dptr.data[0] = LEAF;
            Array.Copy(b, 0, dptr.data, 1, DataSize);
            byte[] negBuf = new byte[8];
            int currOffset = 1 + DataSize;
            // Each of the NodeSize slots gets two 8-byte NullKeyValue entries, matching the 16 *
            // NodeSize part of buffersize, so any earlier slot contents are overwritten.
            for (int i = 0; i < NodeSize; i++)
            {
                Store(BplusIndexTreeDef.NullKeyValue, negBuf, 0);  
                Array.Copy(negBuf, 0, dptr.data, currOffset, 8); currOffset += 8;
            
                Store(BplusIndexTreeDef.NullKeyValue, negBuf, 0);
                Array.Copy(negBuf, 0, dptr.data, currOffset, 8); currOffset += 8;
            }

            long file_length = fromfile.Length;
            // Writing at or past the end appends: a gap is padded with zeros and the reserved
            // count drops by the buffers this write covers. With 5 buffers on disk and numbers 5,
            // 6 and 7 reserved (virtualAddition 3), writing nbuf 7 pads two buffers of zeros and
            // subtracts 1 + 2, leaving virtualAddition 0 and 8 buffers on disk.
            if (pos >= file_length)
            {
                fromfile.Seek(0, SeekOrigin.End);
                if (pos > file_length)                
                {                    
                    byte[] tmp = new byte[pos - file_length];
                    fromfile.Write(tmp, 0, tmp.Length);
                }
                virtualAddition -= 1 + (pos - file_length) / buffersize;
            }
            else fromfile.Seek(pos, SeekOrigin.Begin);
            // Writes exactly buffersize bytes, either at pos inside the file or at the new end.
            fromfile.Write(dptr.data, 0, buffersize);
            if (!cache) dptr.data = dummy_data;
        }

        protected override void sanityCheck()
        {
            // Runs only once the sizes are known, since buffersize depends on DataSize and
            // NodeSize.
            if (buffersize < BufferFileBase.MINBUFFERSIZE)
            {
                throw new BufferFileException("buffer size too small " + buffersize);
            }
            if (seekStart < 0)
            {
                throw new BufferFileException("can't start at negative position " + seekStart);
            }
        }

        protected override long bufferSeek(long bufferNumber)
        {            
            if (bufferNumber < 0)
                throw new BufferFileException("buffer number cannot be negative");
            // Buffers are packed back to back after the header; with seekStart 0, header size H
            // and buffersize 97, buffer 2 starts at H + 194.
            return seekStart + headersize + buffersize * bufferNumber;
        }

        public override long nextBufferNumber()
        {
            // The parameterless form reserves the number it returns whenever the stream ends on a
            // buffer boundary.
            return nextBufferNumber(false);
        }

        public override long nextBufferNumber(bool peek)
        {
            long file_length = fromfile.Length;
            // Counts whole buffers after the header. A partial trailing buffer (rem > 0) makes the
            // next number quotient + 1 without reserving anything. On an exact boundary the
            // numbers already reserved are added, and a non-peek call reserves one more; residue
            // 194 with buffersize 97 gives 2 + virtualAddition.
            long residue = file_length - headersize - seekStart;
            long quotient = residue / buffersize;
            long rem = residue % buffersize;
            long next_number;
            if (rem > 0)
            {
                return quotient + 1;
            }
            else
            {
                next_number = quotient + virtualAddition;
                if (!peek) virtualAddition++;
                return next_number;
            }
        }

        public override int getNodeSize()
        {
            // Returns the full buffer length, flag byte and slot area included, not the NodeSize
            // slot count.
            return buffersize;
        }
    }
}
