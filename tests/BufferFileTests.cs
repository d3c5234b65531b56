/*
 * Checks the buffer file beneath the B+ tree. A file started after foreign bytes in a stream must
 * give back its sizes, root and free pointers, next buffer number and node contents when set up
 * again from that stream. Reads and writes past the end, and a too small buffer size, must raise
 * BufferFileException. BytesPointer is the minimal node pointer the tests store.
 */
using System;
using System.IO;
using GarreLix.BPlusTree64;
using Xunit;

namespace ResourceStorage.Tests
{
    /// <summary>
    /// A caller's node pointer: its data is a fixed run of bytes.
    /// </summary>
    class BytesPointer : NodeDataPointer
    {
        public byte[] Value = new byte[0];
        public override Type DataType { get { return typeof(byte[]); } }
        public override int maxSize { get { return 8; } }
        public override int size { get { return Value.Length; } set { } }
        public override bool FixSized { get { return true; } }
        public override object dataObj { get { return Value; } set { Value = (byte[])value; } }
        /// <summary>
        /// Always emits maxSize bytes, zero-padding a shorter Value; Deserialize takes exactly the
        /// length it is given.
        /// </summary>
        public override void Serialize(PointerType ptype, out byte[] buffer)
        {
            buffer = new byte[maxSize];
            Buffer.BlockCopy(Value, 0, buffer, 0, Value.Length);
        }
        public override object Deserialize(PointerType ptype, byte[] buffer, int istart, ref int length)
        {
            Value = new byte[length];
            Buffer.BlockCopy(buffer, istart, Value, 0, length);
            return Value;
        }
        /// <summary>
        /// Only the buffer number is carried over; Deserialize fills the data when the buffer is
        /// read.
        /// </summary>
        public override NodeDataPointer CreateInstance(long bufferNumber) { return new BytesPointer { nbuf = bufferNumber }; }
    }

    public class BufferFileTests
    {
        [Fact]
        public void NodesWrittenAfterOtherDataComeBackWhenTheFileIsReopened()
        {
            MemoryStream ms = new MemoryStream();
            // Three foreign bytes come first and the file starts at offset 3; the reopen must
            // leave them untouched.
            ms.Write(new byte[] { 7, 7, 7 }, 0, 3);
            // Data size 8 and node size 2, as the asserts below read them back, with root pointer
            // 1 and free pointer 2 kept in the header.
            BufferFile bf = BufferFile.InitializeBufferFileInStream(ms, 3, 8, 2, new BytesPointer { nbuf = 1 }, new BytesPointer { nbuf = 2 });
            for (byte i = 0; i < 3; i++)
            {
                BytesPointer p = new BytesPointer { nbuf = bf.nextBufferNumber(), Value = new byte[] { i, 1, 2, 3, 4, 5, 6, (byte)(10 * i) } };
                bf.setBuffer(p, false);
            }

            BytesPointer root = new BytesPointer(), free = new BytesPointer();
            int nodeSize, dataSize;
            BufferFile again = BufferFile.SetupFromExistingStream(ms, 3, root, free, out nodeSize, out dataSize);
            Assert.Equal(new byte[] { 7, 7, 7 }, new ArraySegment<byte>(ms.ToArray(), 0, 3));
            Assert.Equal(2, nodeSize);
            Assert.Equal(8, dataSize);
            Assert.Equal(1, root.nbuf);
            Assert.Equal(2, free.nbuf);
            // Three buffers were written, numbered 0 to 2, so the next number is 3.
            Assert.Equal(3, again.nextBufferNumber(true));
            for (byte i = 0; i < 3; i++)
            {
                BytesPointer p = new BytesPointer { nbuf = i };
                again.getBuffer(p, false);
                Assert.Equal(new byte[] { i, 1, 2, 3, 4, 5, 6, (byte)(10 * i) }, p.Value);
            }

            // The overloads without pointers and with an explicit buffer size read the same header.
            MemoryStream other = new MemoryStream();
            BufferFile.InitializeBufferFileInStream(other, 40, 0).setBuffer(new BytesPointer { nbuf = 0 }, false);
            Assert.Equal(1, BufferFile.SetupFromExistingStream(other, 40, 0).nextBufferNumber(true));
            // The overload with only a start offset reads the buffer size from the header: 1 + 16
            // per node times 2 + data size 8 gives 41, and subtracting 1 and 32 leaves 8.
            Assert.Equal(dataSize, BufferFile.SetupFromExistingStream(new MemoryStream(ms.ToArray()), 3).getNodeSize() - 1 - 16 * 2);
        }

        [Fact]
        public void ReadingOrWritingPastTheEndAndTooSmallBuffersAreRefused()
        {
            MemoryStream ms = new MemoryStream();
            // Start 0, data size 8, node size 1; only buffer 0 gets written.
            BufferFile bf = BufferFile.InitializeBufferFileInStream(ms, 0, 8, 1);
            bf.setBuffer(new BytesPointer { nbuf = 0 }, false);
            // Buffer 1 was never written, so reading it fails, and writing buffer 2 fails as it
            // lies past the end.
            Assert.Throws<BufferFileException>(() => bf.getBuffer(new BytesPointer { nbuf = 1 }, false));
            Assert.Throws<BufferFileException>(() => bf.setBuffer(new BytesPointer { nbuf = 2 }, false));
            // A buffer size one below MINBUFFERSIZE is refused at setup.
            Assert.Throws<BufferFileException>(() => BufferFile.SetupFromExistingStream(ms, BufferFileBase.MINBUFFERSIZE - 1, 0));
        }
    }
}
