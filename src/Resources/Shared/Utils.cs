using System;
using System.Security.Cryptography;
using System.Text;

namespace GarreLix.Resources.Shared
{
    public static class Utils
    {
        public static string HexEncode(this byte[] buf)
        {
            return HexEncode(buf, 0, buf.Length);
        }

        public static string HexEncode(byte[] buf, int start, int count)
        {
            StringBuilder sb = new StringBuilder(count * 2);
            for (int i = start; i < start + count && i < buf.Length; i++)
                sb.Append(buf[i].ToString("x2"));
            return sb.ToString();
        }

        public static byte[] HexDecode(string str)
        {
            byte[] buf = new byte[str.Length / 2];
            for (int i = 0; i < buf.Length; i++)
                buf[i] = Convert.ToByte(str.Substring(2 * i, 2), 16);
            return buf;
        }

        /// <summary>
        /// Little-endian, the layout of BufferFileBase; the seed flag is the top bit of the last byte.
        /// </summary>
        public static void StoreInt(int val, byte[] buf, int start)
        {
            GarreLix.BPlusTree64.BufferFileBase.Store(val, buf, start);
        }

        public static int RetrieveInt(byte[] buf, int start)
        {
            return GarreLix.BPlusTree64.BufferFileBase.Retrieve(buf, start);
        }

        /// <summary>
        /// The ID of a text is the MD5 hash of its UTF-8 bytes: the same text always gets the same
        /// ID. rawId receives the 16 bytes, the result is their hex form.
        /// </summary>
        public static string GetTextID(ref string text, ref byte[] rawId)
        {
            using (MD5 md5 = MD5.Create())
                rawId = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            return HexEncode(rawId);
        }
    }
}
