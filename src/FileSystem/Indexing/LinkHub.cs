using System;
using System.Collections.Generic;
using System.Linq;
using GarreLix.BPlusTree64;

namespace GarreLix.FileSystem.Indexing
{
	/// <summary>
	/// Basic link plus a list of related IDs, using a one-byte count and a one-byte length per ID.
	/// </summary>
	public class LinkHub : LinkBase
	{
		// list of file IDs that are related to one another with some form of association
		// such as ownership, similar topics, ....
		public List<byte[]> RelatedIds = new List<byte[]>(); // 1 byte gives 255 max related files!

		public LinkHub() { }

		/// <summary>
		/// Example: a 35-byte base record with two 16-byte related IDs gives 35 + 1 + 2×(1+16) = 70
		/// bytes.
		/// </summary>
		public override byte[] Serialize(int head, int tail, out string err)
		{
			byte[] baseRecord = base.Serialize(head, tail, out err);
			if (baseRecord == null) return null;
			int i = baseRecord.Length + sizeof(byte) /* for related ID counter */;
			foreach (byte[] relId in RelatedIds)
			{
				i += sizeof(byte) /* for bytes of related ID */ + relId.Length;
			}

			byte[] buf = new byte[i];
			Buffer.BlockCopy(baseRecord, 0, buf, 0, baseRecord.Length - tail);
			// The size field is rewritten to cover the appended IDs, because the base wrote only
			// its own length.
			for (int m = head; m < head + 2; m++) buf[m] = 0;
			BufferFileBase.Store(i, buf, head);
			// The type byte must be set after Store, which rewrites the whole size field.
			buf[head + sizeof(int) - 1] = (byte)LinkType.LinkHub;

			// Count and lengths are single bytes, so at most 255 IDs of at most 255 bytes each.
			i = current_pos; buf[i] = (byte)RelatedIds.Count; i++;
			foreach (byte[] relId in RelatedIds)
			{
				buf[i] = (byte) relId.Length; i++;
				Buffer.BlockCopy(relId, 0, buf, i, relId.Length);
				i += relId.Length;
			}
			current_pos = i;

			return buf;
		}

		/// <summary>
		/// Reads the related IDs starting where the base fields ended.
		/// </summary>
		public override void Deserialize(byte[] inbuf, int skip, out string err)
		{
			base.Deserialize(inbuf, skip, out err);
			int i = current_pos;
			int ct = inbuf[i];
			i++;
			RelatedIds = new List<byte[]>();
			for (int j = 0; j < ct; j++)
			{
				byte sz = inbuf[i];
				i++;
				byte[] bc = new byte[sz];
				Buffer.BlockCopy(inbuf, i, bc, 0, sz);
				i += sz;
				RelatedIds.Add(bc);
			}
			current_pos = i;
		}
	}

	/// <summary>
	/// Like LinkHub, but the related-ID count is stored in two bytes.
	/// </summary>
	public class LargeLinkHub : LinkBase
	{
		// list of file IDs that are related to one another with some form of association
		// such as ownership, similar topics, ....
		public List<byte[]> RelatedIds = new List<byte[]>(); // 2 byte gives 65k max related files!

		public override byte[] Serialize(int head, int tail, out string err)
		{
			byte[] baseRecord = base.Serialize(head, tail, out err);
			if (baseRecord == null) return null;
			int i = baseRecord.Length + sizeof(Int16) /* for related ID counter */;
			foreach (byte[] relId in RelatedIds)
			{
				i += sizeof(Int16) /* for bytes of related ID */ + relId.Length;
			}

			byte[] buf = new byte[i];
			Buffer.BlockCopy(baseRecord, 0, buf, 0, baseRecord.Length - tail);
			for (int m = head; m < head + 2; m++) buf[m] = 0;
			BufferFileBase.Store(i, buf, head);
			buf[head + sizeof(int) - 1] = (byte)LinkType.LargeLinkHub;

			i = current_pos;
			// Each ID length still takes one byte, so each ID holds at most 255 bytes.
			BufferFileBase.Store((Int16)RelatedIds.Count, buf, i); i += sizeof(Int16);
			foreach (byte[] relId in RelatedIds)
			{
				buf[i] = (byte)relId.Length; i++;
				Buffer.BlockCopy(relId, 0, buf, i, relId.Length);
				i += relId.Length;
			}
			current_pos = i;

			return buf;
		}

		public override void Deserialize(byte[] inbuf, int skip, out string err)
		{
			base.Deserialize(inbuf, skip, out err);
			int i = current_pos;
			int ct = BufferFileBase.RetrieveShort(inbuf, i);
			i += sizeof(Int16);
			RelatedIds = new List<byte[]>();
			for (int j = 0; j < ct; j++)
			{
				byte sz = inbuf[i];
				i++;
				byte[] bc = new byte[sz];
				Buffer.BlockCopy(inbuf, i, bc, 0, sz);
				i += sz;
				RelatedIds.Add(bc);
			}
			current_pos = i;
		}
	}
}
