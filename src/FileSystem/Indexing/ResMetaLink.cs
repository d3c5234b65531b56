/*
 * Extends the base link record with resource metadata. Serialize builds the base record, copies it
 * into a larger buffer, restamps the length and link type, then appends the content type, three
 * dates and encoding sequence starting at current_pos. Deserialize reads the same fields back in
 * the same order from current_pos. Both leave current_pos just past the encoding sequence, so the
 * field order in the two methods must stay in step.
 */
using System;
using System.Text;
using GarreLix.BPlusTree64;

namespace GarreLix.FileSystem.Indexing
{
    /// <summary>
    /// Basic link plus the metadata of a resource item: its content type, the three times and its
    /// encoding sequence, appended after the base fields the way LinkHub appends its related IDs.
    /// Each string is a 2-byte length (-1 for null) and its UTF-8 bytes, each time 8 bytes.
    /// </summary>
    public class ResMetaLink : LinkBase
    {
        public string ContentType = "text/plain";
        public DateTime CreatedAt, LastModified, LastAccess;
        public string EncodingSeq = null;

        /// <summary>
        /// For ContentType "text/plain" (10 UTF-8 bytes) and a null EncodingSeq, the buffer grows
        /// by 24 + 4 + 10 = 38 bytes over the base record. A null base record passes straight out
        /// with its err.
        /// </summary>
        public override byte[] Serialize(int head, int tail, out string err)
        {
            byte[] baseRecord = base.Serialize(head, tail, out err);
            if (baseRecord == null) return null;
            byte[] ctype = ContentType == null ? null : Encoding.UTF8.GetBytes(ContentType);
            byte[] eseq = EncodingSeq == null ? null : Encoding.UTF8.GetBytes(EncodingSeq);
            int i = baseRecord.Length + 3 * sizeof(long) + 2 * sizeof(short)
                + (ctype == null ? 0 : ctype.Length) + (eseq == null ? 0 : eseq.Length);

            byte[] buf = new byte[i];
            Buffer.BlockCopy(baseRecord, 0, buf, 0, baseRecord.Length - tail);
            // The total length is written at head, then its highest byte is overwritten with the
            // link type, so only the low three bytes keep the length.
            BufferFileBase.Store(i, buf, head);
            buf[head + sizeof(int) - 1] = (byte)LinkType.ResMetaLink;

            i = current_pos;
            i = storeString(ctype, buf, i);
            foreach (DateTime t in new DateTime[] { CreatedAt, LastModified, LastAccess })
            {
                // ToBinary keeps the DateTimeKind together with the ticks, and FromBinary restores
                // it when reading.
                BufferFileBase.StoreInt64(t.ToBinary(), buf, i);
                i += sizeof(long);
            }
            current_pos = storeString(eseq, buf, i);
            return buf;
        }

        /// <summary>
        /// A null string is written as length -1 with no bytes, which tells it apart from an empty
        /// string of length 0.
        /// </summary>
        private static int storeString(byte[] str, byte[] buf, int i)
        {
            BufferFileBase.Store((short)(str == null ? -1 : str.Length), buf, i);
            i += sizeof(short);
            if (str == null) return i;
            Buffer.BlockCopy(str, 0, buf, i, str.Length);
            return i + str.Length;
        }

        public override void Deserialize(byte[] inbuf, int skip, out string err)
        {
            base.Deserialize(inbuf, skip, out err);
            int i = current_pos;
            ContentType = retrieveString(inbuf, ref i);
            CreatedAt = DateTime.FromBinary(BufferFileBase.RetrieveInt64(inbuf, i)); i += sizeof(long);
            LastModified = DateTime.FromBinary(BufferFileBase.RetrieveInt64(inbuf, i)); i += sizeof(long);
            LastAccess = DateTime.FromBinary(BufferFileBase.RetrieveInt64(inbuf, i)); i += sizeof(long);
            EncodingSeq = retrieveString(inbuf, ref i);
            current_pos = i;
        }

        /// <summary>
        /// Moves i past the length and the bytes, so the caller carries on at the next field; a
        /// negative length uses up only the two length bytes.
        /// </summary>
        private static string retrieveString(byte[] buf, ref int i)
        {
            int len = BufferFileBase.RetrieveShort(buf, i);
            i += sizeof(short);
            if (len < 0) return null;
            string s = Encoding.UTF8.GetString(buf, i, len);
            i += len;
            return s;
        }
    }
}
