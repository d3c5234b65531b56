/*
 * Reads and writes a weighted link record, holding a byte ID, a location index, a weak flag and an
 * optional storage URI, in a length-prefixed byte buffer. Serialize and Deserialize walk the same
 * field order. Each leaves current_pos just past the URI so that subclass overrides can continue
 * from there. The static order field is shared by every instance. It is packed into the weight
 * bytes when a record is written, reset on each read, and sets the sign of CompareTo.
 */
using System;
using System.Linq;
using System.Text;
using GarreLix.BPlusTree64;
using GarreLix.Resources;

namespace GarreLix.FileSystem.Indexing
{
	[Serializable]
	public class LinkBase : IComparable, ILinkData
	{
		public byte[] ID { get; set; }
		public long buf_num { get { return __buf_num; } set { __buf_num = value; } }
		private long __buf_num = -1;

		public long prev_buf_num = -1, LocIndex = -1;

		public string StorageUri = "";

		public bool Dirty = true;
		public bool Weak = false;

		private UInt32 _weight = 0;
		public virtual UInt32 Weight 
		{ 
			get { return _weight; }
			set { _weight = value; }
		}

		public LinkBase() { }

		public LinkBase(string idstr, long idx)
		{
			byte[] ba; IndexTTree.HexDecode(idstr, out ba);
			ID = ba;
			LocIndex = idx;
		}

		public static LinkBase GetInstance(byte[] sdata, int istart)
		{
			LinkType lk = (LinkType)sdata[istart + 1 + sizeof(int) - 1];
			// Any type byte not listed in the switch yields null instead of an instance.
			switch (lk)
			{
				case LinkType.BasicLink:
					return new LinkBase();
				case LinkType.ResMetaLink:
					return new ResMetaLink();
				case LinkType.LinkHub:
					return new LinkHub();
				case LinkType.LargeLinkHub:
					return new LargeLinkHub();
				default: return null;
			}
		}

		public virtual byte[] Serialize(int head, int tail, out string err)
		{
			err = "";

			// For example, a 16-byte ID with URI "abc" and no head or tail gives 4+1+16+8 = 29,
			// plus 4 for the weight = 33, plus 2+3 for the URI = 38 bytes.
			int c = 4 /* size of this link (fixed) */ + 1 /* link type */ + ID.Length /* ID of file */ + 8 /* Loc Index (fixed) */;
			c += sizeof(int); // weight
			byte[] uri_bytes = null;
			Int16 uri_len = 0;
			if (StorageUri != "")
			{
				uri_bytes = Encoding.UTF8.GetBytes(StorageUri);
				uri_len = (Int16)uri_bytes.Length;
				// A URI of 127 or more bytes is cut to 127 and the record is still written, with
				// only a warning in err.
				if (uri_len >= 127) { uri_len = 127; err = "The StorageUri is truncated since its too long"; }
			}
			c += 2 + uri_len;

			c += head + tail;

			int maxsize = 32 * 1024;
			// Records of 32 KiB or more are refused: the result is null and the reason is in err.
			if (c >= maxsize)
			{
				err += "The size of the link is tool large for the current format, not stored!";
				return null;
			}

			// Writing starts at head, so the first head bytes and the last tail bytes stay zero.
			int i = head;
			byte[] ba = new byte[c];
			BufferFileBase.Store(c, ba, i); i += sizeof(int);
			// Clears the size field's last byte, which the hub serializers overwrite with their
			// link type.
			ba[i-1] = 0;
			ba[i] = (byte)ID.Length; i++;
			Buffer.BlockCopy(ID, 0, ba, i, ID.Length); i += ID.Length;
			BufferFileBase.StoreInt64(LocIndex, ba, i);
			i += sizeof(Int64);
			{
				BufferFileBase.Store((int)Weight, ba, i);
				i += sizeof(int);
				// Bit 7 of the weight's last byte carries the static order flag.
				ba[i - 1] = (byte)(ba[i - 1] | (byte)(order << 7));
			}
			{
				BufferFileBase.Store(uri_len, ba, i);
				i += 2;
				// The URI length is at most 127, so bit 7 of its last byte is free to hold the
				// Weak flag.
				ba[i - 1] = (byte)(ba[i - 1] | (Weak ? (byte)128 : (byte)0));
			}

			current_pos = i;
			if (uri_len > 0)
			{
				Buffer.BlockCopy(uri_bytes, 0, ba, i, uri_len);
				i += uri_len;
			}			
			
			current_pos = i;
			return ba;
		}

		protected int current_pos = 0;
		public virtual void Deserialize(byte[] inbuf, int skip, out string err)
		{
			byte x = inbuf[skip + sizeof(int) - 1];
			if (GetType() == typeof(LinkBase))
			{
				if (x != (byte)LinkType.BasicLink)
				{
					err = "The data at the specified storage does not has the proper signature of the type <LinkBase>, deserialization aborted...";
					return;
				}
				else
				{
					// The signature byte is cleared in the caller's buffer before the size is
					// read.
					inbuf[skip + sizeof(int) - 1] = 0;
				}
			}

			int i = skip, len;
			len = BufferFileBase.RetrieveShort(inbuf, i);
			if (len > inbuf.Length) {
				err = "Incoming buffer is not large enough for the size read from the storage: " + len;
				return;
			}

			err = "";
			i += sizeof(Int32);

			int sz = inbuf[i];
			ID = new byte[sz]; i++;
			Buffer.BlockCopy(inbuf, i, ID, 0, sz); i += sz;
			LocIndex = BufferFileBase.RetrieveInt64(inbuf, i);
			i += sizeof(long);

			if (inbuf[i + sizeof(int) - 1] == (inbuf[i + sizeof(int) - 1] | 128))
			{
				// Clears the flag bit in inbuf and sets the shared static order, so this affects
				// comparisons of all links.
				inbuf[i + sizeof(int) - 1] = (byte)(inbuf[i + sizeof(int) - 1] & 127);
				order = 1;
			}
			else order = 0;
			Weight = (uint)BufferFileBase.Retrieve(inbuf, i);
			i += sizeof(int);

			if (inbuf[i+2-1] == (inbuf[i+2-1] | 128))
			{
				Weak = true;
				inbuf[i + 2 - 1] = (byte)(inbuf[i + 2 - 1] & 127);
			}
			else Weak = false;
			int sz2 = BufferFileBase.RetrieveShort(inbuf, i);
			i += sizeof(Int16);
			if (sz2 > 0)
			{
				StorageUri = Encoding.UTF8.GetString(inbuf, i, sz2);
				i += sz2;
			}
			current_pos = i;
		}

		public static int order = 1;
		/// <summary>
		/// Compares weight first, then ID bytes over the shorter length only, and multiplies the
		/// sign by order.
		/// </summary>
		public int CompareTo(Object obj)
		{
			int l = ID.Length;
			LinkBase link = obj as LinkBase;

			if (this._weight != link.Weight)
			{
				if (this._weight > link.Weight) return order;
				else return -order;
			}

			for (int i = 0; i < l && i < link.ID.Length; i++)
			{
				if (ID[i] > link.ID[i]) return order;
				if (ID[i] < link.ID[i]) return -order;
			}
			return 0;
		}
	}
}
