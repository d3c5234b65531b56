/*
 * Adds the write side to the binary resource store: text and binary items are written as archive
 * chunks and indexed in IdMap under distinct ids built from the item's decoded id, culture and
 * seed flag. Process rewrites source text, replacing matched string literals with Get_UNI_STR_RES
 * calls and batching the newly seen strings into AddTextResBlock. Most public mutators take
 * SyncRoot when Sync is set and then hand off to a private worker that takes no lock itself. Seed
 * items also get a culture-0 link to the same archive key, and a seed's culture cannot change
 * afterwards. Commit and Abort back the store up first, then commit or abort the index and then
 * the archive.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using GarreLix.Resources.Shared;
using GarreLix.FileSystem.Indexing;

namespace GarreLix.Resources.Storage
{
	#region UniResBinaryStoreWriter

	public abstract class UniResBinaryStoreWriter : UniResBinaryStoreReader
	{
		/// <summary>
		/// Number of new items Process collects before writing them with one AddTextResBlock call;
		/// any smaller remainder is written after the loop.
		/// </summary>
		int bulk_size = 100;

		/// <summary>
		/// Set once commit or abort has called backUp and cleared again when Commit or Abort
		/// finishes, so each Commit or Abort call backs up afresh.
		/// </summary>
		protected bool backedUp = false;

		# region read-write extentions
		/// <summary>
		/// Page frames are not created here: both the message and the result are null.
		/// </summary>
		public override ResPageFrame AddPageFrame(string PageName, int lcid, out DBMessages Msg) { Msg = null; return null; }

		/// <summary>
		/// Rewrites oldstring into newstring. Each global capture of the "str" group in match m is
		/// replaced with a Get_UNI_STR_RES call. When a textblock capture exists, the whole run
		/// from the first capture to the end of the match is replaced instead. pos is where the
		/// match starts in oldstring. currList maps each literal as found to its id, so repeated
		/// literals reuse one id and only first-seen strings become new seed items in culture. Msgs
		/// holds only the messages of the last batch written.
		/// </summary>
		public override void Process(string page, string culture, Hashtable currList, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref bool refresh, out DBMessages[] Msgs)
		{
			Msgs = null;

			int len = m.Groups["str"].Captures.Count;
			// With no captured strings newstring is left unassigned by this call.
			if (len == 0) return;

			StringBuilder buf = new StringBuilder(oldstring);
			int delta = 0;
			// Moves the first capture's index from the regex input into oldstring, e.g. pos 50,
			// match at 20 and capture at 23 give 53.
			int start = pos + m.Groups["str"].Captures[0].Index - m.Index;
			string blockText = "";

			ArrayList matchStrs = new ArrayList();
			// True when the textblock group is absent or captured nothing; each string is then
			// handled on its own, otherwise all strings are joined into one item.
			bool hasTextBlock = m.Groups["textblock"] == null || m.Groups["textblock"].Captures.Count == 0;

			ArrayList newMatchedStrs = new ArrayList();
			bool errorOccurred = false;

			// Pre-process individual matched strings
			for (int i = 0; i < len && !errorOccurred; ++i)
			{
				// Check ignore conditions
				bool global = true;
				// A capture whose index is listed in ignored is marked non-global, so the
				// replacement loop skips it; when strings are joined into a block its text is
				// still included.
				if (ignored != null)
				{
					for (int ig = 0; ig < ignored.Count; ++ig)
					{
						if (i == (int)ignored[ig])
						{
							global = false;
							break;
						}
					}
				}

				match_str ms = UniResStoreBase.NormalizeString(m.Groups["str"].Captures[i].Value);
				ms.global = global;

				ms.ipos = pos + m.Groups["str"].Captures[i].Index - m.Index;
				ms.oldstr = m.Groups["str"].Captures[i].Value;

				if (hasTextBlock)
				{
					matchStrs.Add(ms);
				}
				else
					blockText += ms.str;
			}

			if (!hasTextBlock)
			{
				match_str ms = new match_str();
				ms.str = blockText;
				ms.ipos = start;
				// Length from the first capture to the end of the match, e.g. a match at 20 of
				// length 30 with its first capture at 23 gives 27, so the block is replaced as one
				// piece.
				int mlen = m.Length - m.Groups["str"].Captures[0].Index + m.Index;
				ms.oldstr = oldstring.Substring(start, mlen);
				ms.global = true; // must be
				matchStrs.Add(ms);
			}

			// Scratch buffer passed by reference to Utils.GetTextID for every new string.
			byte[] rawId = null;
			foreach (match_str ms in matchStrs)
			{
				if (!ms.global) continue;

				// Looked up by the literal as found in the source, not by its normalized text.
				bool existed = currList[ms.oldstr] != null;

				string strBuild = "";
				string rs_id = "";
				if (!existed)
				{
					// ms.str is passed by reference, so the text stored and emitted below is
					// whatever GetTextID leaves in it.
					rs_id = Utils.GetTextID(ref ms.str, ref rawId);

					currList[ms.oldstr] = rs_id;
				}
				else
					rs_id = currList[ms.oldstr] as string;

				// Replace text in original string
				if (ms.start != "") strBuild += ms.start + "+";
				// Example: id 1A2B and text Hi give Get_UNI_STR_RES(_T("1A2B"),_T("Hi")); ms.start
				// and ms.end, when non-empty, are joined on with +.
				strBuild += "Get_UNI_STR_RES(_T(\"" + rs_id + "\"),_T(\"" + ms.str + "\"))";
				if (ms.end != "") strBuild += "+" + ms.end;


				// ipos is measured in oldstring, so delta, the total growth of earlier
				// replacements, shifts it into buf; this needs matchStrs in ascending position
				// order. Example: replacing 10 characters with 40 moves every later position by
				// 30.
				buf.Remove(ms.ipos + delta, ms.oldstr.Length);
				buf.Insert(ms.ipos + delta, strBuild);

				delta += strBuild.Length - ms.oldstr.Length;

				if (!existed)
				{
					// culture must be a name CultureInfo accepts, or the constructor throws; its
					// LCID becomes the culture of the new item.
					Debug.Assert(culture != "", "The default culture should be set");
					CultureInfo ci = new CultureInfo(culture);

					// Append new item to new res block
					ResStrItem ri = new ResStrItem();
					ri.ID = rs_id;
					ri.Text = ms.str;
					ri.LocID = ci.LCID;
					// New strings are seeds without the Update flag, so addTextRes creates their
					// link and culture-0 link but leaves an existing, placed one untouched.
					ri.Seed = true;
					ri.Update = false;

					newMatchedStrs.Add(ri);

					if (newMatchedStrs.Count >= bulk_size)
					{
						AddTextResBlock((ResStrItem[])newMatchedStrs.ToArray(typeof(ResStrItem)), out Msgs);
						// Any message with a non-empty Error marks the run as failed, which keeps
						// the final partial batch from being written.
						if (Msgs != null) for (int iM = 0; iM < Msgs.Length; ++iM) { if (!errorOccurred) errorOccurred = Msgs[iM].Error != ""; }

						newMatchedStrs.Clear();
					}
				}
			}

			if (!errorOccurred && newMatchedStrs.Count > 0)
			{
				AddTextResBlock((ResStrItem[])newMatchedStrs.ToArray(typeof(ResStrItem)), out Msgs);
				newMatchedStrs.Clear();
			}

			// Assigned even after a failed batch, so the caller still gets the rewritten text.
			newstring = buf.ToString();
		}

		/// <summary>
		/// Writes each item through AddTextRes and, when its ContentTypeChanged flag is set,
		/// applies its ContentType to the links sharing its id. The first message carrying an error
		/// or warning ends the loop, so later items are not written; all messages gathered up to
		/// then are returned.
		/// </summary>
		public override void AddTextResBlock(ResStrItem[] block, out DBMessages[] Msgs)
		{
			ArrayList pmsg = new ArrayList();

			foreach (ResStrItem item in block)
			{
				DBMessages msg;
				AddTextRes(item, out msg);

				if (msg != null)
				{
					pmsg.Add(msg);
					if (msg.Error != "" || msg.Warning != "")
					{
						break;
					}
				}

				if (item.ContentTypeChanged)
				{
					byte[] guid = Utils.HexDecode(item.ID);
					SetContentType(guid, item.ContentType, out msg);

					if (msg != null)
					{
						pmsg.Add(msg);
						if (msg.Error != "" || msg.Warning != "")
						{
							break;
						}
					}
				}
			}

			Msgs = (DBMessages[])pmsg.ToArray(typeof(DBMessages));
		}

		/// <summary>
		/// Takes SyncRoot only when Sync is set; addTextRes itself never locks.
		/// </summary>
		public override void AddTextRes(ResStrItem Item, out DBMessages Msg)
		{
			if (Sync)
				lock (SyncRoot)
				{
					addTextRes(Item, out Msg);
				}
			else
				addTextRes(Item, out Msg);
		}

		/// <summary>
		/// A missing link, or one whose LocIndex is -1, gets the text in a newly allocated archive
		/// chunk. An existing, placed link is rewritten in place only when Item.Update is set;
		/// otherwise the call changes nothing.
		/// </summary>
		private void addTextRes(ResStrItem Item, out DBMessages Msg)
		{
			Msg = null;

            byte[] guid;

			IndexTTree.HexDecode(Item.ID, out guid);

			byte[] dist_id = GetDistID(guid, Item.LocID, Item.Seed);
			LinkBase link = IdMap.SearchLink(dist_id);
			bool existed = link != null;

			if (!existed || link.LocIndex == -1)
			{
				long nkey = ArchiveNextKey();
				SetArchiveAt(nkey, Item.RawText, true);

				// A reused link is marked Dirty; a new one is added to IdMap only after its ID,
				// LocIndex and state are filled in.
				if (!existed)
					link = new ResMetaLink();
				else
					link.Dirty = true;

				link.ID = dist_id;
				link.LocIndex = nkey;
				((ResMetaLink)link).EncodingSeq = Item.EncodingSeq;

				UpdateState((ResMetaLink)link, Item);

				if (!existed)
					IdMap.Add(link);

				if (Item.Seed) // register new root family
				{
					// A seed is registered once per id: if GetDefault already finds a link, the
					// call throws.
					link = GetDefault(guid);
					// addTextResLink creates or repoints the culture-0 link derived from dist_id
					// so it refers to the same archive key.
					if (link == null)
						addTextResLink(dist_id, 0, nkey, Item, out Msg);
					else
						throw new Exception("Changing seeding text culture is not allowed");
				}

			}
			else if (Item.Update)
			{
				SetArchiveAt(link.LocIndex, Item.RawText, false);

				if (link is ResMetaLink)
					UpdateState((ResMetaLink)link, Item);
				else
					link.StorageUri = Item.ContentType;

				if (Item.Seed)
				{
					// On update a seed must keep the culture it was registered with; a different
					// LocID throws, a matching one repoints the culture-0 link.
					int si = GetDefaultCultureID(guid);
					if(si == Item.LocID)
						addTextResLink(dist_id, 0, link.LocIndex, Item, out Msg);
					else
						throw new Exception("Changing seeding text culture is not allowed");
				}
			}
		}

		/// <summary>
		/// Unlike AddTextResBlock, every item is written whatever the messages say, the lock is
		/// held once for the whole block, and content types are not applied.
		/// </summary>
		public override void AddDataResBlock(ResBinItem[] block, out DBMessages[] Msgs)
		{
			List<DBMessages> emsgs = new List<DBMessages>();

			if(Sync)
				lock (SyncRoot)
				{
					foreach (ResBinItem item in block)
					{
						DBMessages msg;
						addBinaryRes(item, out msg);
						if (msg != null) emsgs.Add(msg);
					}

					Msgs = emsgs.ToArray();
				}
			else
			{
				foreach (ResBinItem item in block)
				{
					DBMessages msg;
					addBinaryRes(item, out msg);
					if (msg != null) emsgs.Add(msg);
				}

				Msgs = emsgs.ToArray();
			}
		}


		public override void AddDataRes(ResBinItemBase Item, out DBMessages Msg)
		{
			if (Sync)
				lock (SyncRoot)
				{
					addBinaryRes(Item, out Msg);
				}
			else
				addBinaryRes(Item, out Msg);
		}

		/// <summary>
		/// Follows addTextRes for binary data: RawData goes to SetArchiveDataAt, and only a
		/// ResBinItem can be a seed; any other ResBinItemBase is treated as non-seed.
		/// </summary>
		private void addBinaryRes(ResBinItemBase Item, out DBMessages Msg)
		{
			Msg = null;

            byte[] guid;
            
            IndexTTree.HexDecode(Item.ID, out guid);
			
            bool seed = Item is ResBinItem ? ((ResBinItem)Item).Seed : false;
			byte[] dist_id = GetDistID(guid, Item.LocID, seed);
			LinkBase link = IdMap.SearchLink(dist_id);
			bool existed = link != null;

			if (!existed || link.LocIndex == -1)
			{
				long nkey = ArchiveNextKey();
				SetArchiveDataAt(nkey, Item.RawData, true);

				if (!existed)
					link = new ResMetaLink();
				else
					link.Dirty = true;

				link.ID = dist_id;
				link.LocIndex = nkey;
				((ResMetaLink)link).EncodingSeq = Item.EncodingSeq;

				UpdateState((ResMetaLink)link, Item);

				if (!existed)
					IdMap.Add(link);

				if (seed) // register new root family
				{
					link = GetDefault(guid);
					if (link == null)
						addTextResLink(dist_id, 0, nkey, Item, out Msg);
					else
						throw new Exception("Changing seeding text culture is not allowed");
				}

			}
			else if (Item.Update)
			{
				SetArchiveDataAt(link.LocIndex, Item.RawData, false);

				if (link is ResMetaLink)
					UpdateState((ResMetaLink)link, Item);
				else
					link.StorageUri = Item.ContentType;

				if (seed)
				{
					int si = GetDefaultCultureID(guid);
					if (si == Item.LocID)
						addTextResLink(dist_id, 0, link.LocIndex, Item, out Msg);
					else
						throw new Exception("Changing seeding text culture is not allowed");
				}
			}
		}
		
		/// <summary>
		/// Calls insertResItem without taking SyncRoot, carries on after failures, and returns only
		/// messages whose Error or Warning is not blank.
		/// </summary>
		public override void InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs)
		{
			ArrayList pmsg = new ArrayList();

			foreach (ResItemBase item in block)
			{
				DBMessages msg;
				insertResItem(item, out msg);
				if (msg != null && (!string.IsNullOrWhiteSpace(msg.Error) || !string.IsNullOrWhiteSpace(msg.Warning)))
					pmsg.Add(msg);
			}

			Msgs = (DBMessages[])pmsg.ToArray(typeof(DBMessages));
		}
		
		public override void InsertTextRes(ResStrItem Item, out DBMessages Msg)
		{
			if (Sync)
				lock (SyncRoot)
				{
					insertResItem(Item, out Msg);
				}
			else
				insertResItem(Item, out Msg);
		}

		/// <summary>
		/// Handles text and binary items in one path, picking SetArchiveAt or SetArchiveDataAt by
		/// type; an item that is neither a ResStrItem nor a ResBinItem fails the cast when reading
		/// Seed.
		/// </summary>
		private void insertResItem(ResItemBase Item, out DBMessages Msg)
		{
			byte[] guid = Utils.HexDecode(Item.ID);

			bool seed = Item is ResStrItem ? ((ResStrItem)Item).Seed : ((ResBinItem)Item).Seed;
            byte[] dist_id = GetDistID(guid, Item.LocID, seed);

			Msg = null;

			LinkBase link = IdMap.SearchLink(dist_id);
			bool existed = link != null;

			if (!existed || link.LocIndex == -1)
			{
				long nkey = ArchiveNextKey();
				if (Item is ResStrItem)
					SetArchiveAt(nkey, ((ResStrItem)Item).RawText, true);
				else
					SetArchiveDataAt(nkey, ((ResBinItem)Item).RawData, true);

				if (!existed)
					link = new ResMetaLink();
				else
					link.Dirty = true;

				link.ID = dist_id;
				link.LocIndex = nkey;

				UpdateState(link as ResMetaLink, Item);

				if (!existed)
                    IdMap.Add(link);

				// Register families
				if (seed)
				{
					link = GetDefault(guid);
					if (link == null)
						addTextResLink(dist_id, 0, nkey, Item, out Msg);
					else
						throw new Exception("Changing seeding text culture is not allowed");
				}
			}
			else if (Item.Update)
			{
				if (Item is ResStrItem)
					SetArchiveAt(link.LocIndex, ((ResStrItem)Item).RawText, false);
				else
					SetArchiveDataAt(link.LocIndex, ((ResBinItem)Item).RawData, false);

				if (link is ResMetaLink)
					UpdateState(link as ResMetaLink, Item);
				else
					link.StorageUri = Item.ContentType;

				if (seed)
				{
					int si = GetDefaultCultureID(guid);
					if (si == Item.LocID)
						addTextResLink(dist_id, 0, link.LocIndex, Item, out Msg);
					else
						throw new Exception("Changing seeding text culture is not allowed");
				}
			}
		}

		public override void AddTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg)
		{
			if (Sync)
				lock (SyncRoot)
				{
					addTextResLink(guid, lcid, key, item, out Msg);
				}
			else
				addTextResLink(guid, lcid, key, item, out Msg);
		}

		/// <summary>
		/// Creates, or repoints to key, the link for the distinct id of guid in culture lcid with
		/// no seed flag; every call in this class passes an already built distinct id and lcid 0.
		/// </summary>
		private void addTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg)
		{
			Msg = null;

			byte[] value_key = GetDistID(guid, lcid, false);
			LinkBase lb = IdMap.SearchLink(value_key);
			if (lb == null)
			{
				lb = new ResMetaLink();
				lb.ID = value_key;
				lb.LocIndex = key;

				UpdateState(lb as ResMetaLink, item);

				IdMap.Add(lb);
			}
			else
			{
				lb.LocIndex = key;

				if (lb is ResMetaLink)
					UpdateState(lb as ResMetaLink, item);
				else
					lb.StorageUri = item.ContentType;
			}
			
		}

		public override void SetContentType(byte[] guid, string contentType, out DBMessages Msg)
		{
			if (Sync)
				lock (SyncRoot)
				{
					setContentType(guid, contentType, out Msg);
				}
			else
				setContentType(guid, contentType, out Msg);
		}
			
		/// <summary>
		/// Walks the index from the default distinct id of guid. It visits the following keys of
		/// the same length while their first UniResIDLen bytes match, and sets the content type on
		/// each. It returns at the first non-matching key or at the end of the index. Nothing is
		/// done when the default link itself is missing.
		/// </summary>
		private void setContentType(byte[] guid, string contentType, out DBMessages Msg)
		{
			Msg = null;

			byte[] dist_id = GetDefaultDistID(guid);
			byte[] currid = dist_id;

			int length = dist_id.Length;
			int si = 0;

			IdMap.StartCategIter(dist_id);

			ILinkData next;

			ILinkData link = IdMap.SearchLink(dist_id);
			while (link != null)
			{
				currid = IdMap.NextKey(out next);

				// Keys whose length differs from the default id are stepped over.
				while (currid != null && currid.Length != length)
					currid = IdMap.NextKey(out next);

				if (currid == null || next == null || !IsMatch(dist_id, currid, UniResIDLen, ref si))
					return;

				// A LinkPtr is materialized before its type is checked.
				if (next is LinkPtr) next = ((LinkPtr)next).Materialize();

				if (next is ResMetaLink)
				{
					((ResMetaLink)next).ContentType = contentType;
				}
				else
					setBaseContentType((LinkBase)next, contentType);
			}
		}

		/// <summary>
		/// StorageUri holds content types separated by ';'. A new type is appended, but a last
		/// entry with the same primary type is replaced: "a;text/plain" with "text/html" gives
		/// "a;text/html", while "a;image/png" gives "a;image/png;text/html". With no ';' the type
		/// is always appended, so "text/plain" becomes "text/plain;text/html".
		/// </summary>
		private void setBaseContentType(LinkBase lnk, string ctype)
		{
			if (lnk.StorageUri == null || lnk.StorageUri.Trim() == "")
				lnk.StorageUri = ctype;
			else
			{
				int idx = lnk.StorageUri.LastIndexOf(';');
				if (idx == -1)
					lnk.StorageUri = lnk.StorageUri + ";" + ctype;
				else
				{
					string last = lnk.StorageUri.Substring(idx + 1).Trim();
					string[] comps = last.Split('/'), comps2 = ctype.Split('/');

					// A last entry without '/' is never replaced.
					if (comps.Length > 1)
					{
						if (comps[0].ToLower().Trim() == comps2[0].ToLower().Trim()) // primary content type=> replace remainder
							lnk.StorageUri = lnk.StorageUri.Substring(0, idx);
					}
					lnk.StorageUri = lnk.StorageUri + ";" + ctype;
				}
			}
		}

		/// <summary>
		/// Returns a free id for a seed item: the item's own ID when its distinct id is unused,
		/// else a variant with bytes 14 and 15 shifted. Non-seed items throw.
		/// </summary>
		public override string UpdateResID(ResItemBase Member)
		{
			bool seed = Member is ResStrItem ? ((ResStrItem)Member).Seed : ((ResBinItem)Member).Seed;
			if (!seed) throw new Exception("Familly ids should be generated using seed resource strings");

            byte[] guid;
			IndexTTree.HexDecode(Member.ID, out guid);
			byte[] dist_id = GetDistID(guid, Member.LocID, seed);

			if (!IdMap.Search(dist_id))
				return Member.ID;

			// Byte 15 is offset from 1 on the first pass so the taken id is not probed again, then
			// from 0; both bytes wrap at 256. Example: bytes 0x10 and 0xFF probe 0x10/0x00 first,
			// then 0x10/0x01. A slot is free when it has no link or its LocIndex is -1.
			int dinc = 1;
			byte ch1=dist_id[15], ch = dist_id[14];

			for (int hi = 0; hi < 256; ++hi)
			{
				for (int lo = dinc; lo < 256; ++lo)
				{
					dist_id[14] = (byte)((ch + hi)%256);
					dist_id[15] = (byte)((ch1 + lo) % 256);

					LinkBase lnk = IdMap.SearchLink(dist_id);
					long loc = lnk == null ? -1 : lnk.LocIndex;
					if (loc == -1)
						return IndexTTree.HexEncode(dist_id, 0, 15);
				}
				dinc = 0;
			}

			// Empty string when every probed combination is taken.
			return "";
		}
        
		public override void RemoveItem(ResItemBase item, bool all, out DBMessages Msg)
		{
			if (Sync)
				lock (SyncRoot)
				{
					removeItem(item, all, out Msg);
				}
			else
				removeItem(item, all, out Msg);
		}
		
		/// <summary>
		/// With all set, or an item culture of 0, every link under the id is removed with its
		/// archive chunk. Otherwise only the link for item.LocID is removed, and a missing link or
		/// a LocIndex of -1 leaves the store unchanged.
		/// </summary>
		private void removeItem(ResItemBase item, bool all, out DBMessages Msg)
		{
			Msg = null;

            byte[] guid;
            
            IndexTTree.HexDecode(item.ID, out guid);
			int li = all ? 0 : item.LocID;
			byte[] dist_id;
			LinkBase lb;
			long lk;

			if (li != 0)
			{
				dist_id = GetDistID(guid, li);
				lb = IdMap.SearchLink(dist_id);
				lk = lb == null ? -1 : lb.LocIndex;

				if (lk == -1)
					return;

				ArchiveRemoveAt(lk);

				lb.buf_num = -1;

                IdMap.Delete(dist_id);
			}
			else
			{
				byte[] dist_id2 = GetDefaultDistID(guid);
				int length = dist_id2.Length;
				dist_id = dist_id2;
				// Returns at once when the default id is not in the index.
				if (!IdMap.Search(dist_id))
					return;

				IdMap.StartCategIter(dist_id);

				int lsi = -1;
				// Walks keys in index order from the default id while their first UniResIDLen
				// bytes still match, removing only keys of the default id's length.
				while (dist_id != null && IsMatch(dist_id2, dist_id, UniResIDLen, ref lsi))
				{
					if (dist_id.Length == length)
					{
						lb = IdMap.SearchLink(dist_id);

						lk = lb == null ? -1 : lb.LocIndex;

						ArchiveRemoveAt(lk);

						lb.buf_num = -1;

                        IdMap.Delete(dist_id);
					}

					dist_id = IdMap.NextKey();
				}
			}
		}

		/// <summary>
		/// Commits under SyncRoot and clears backedUp so the next Commit or Abort backs up again;
		/// the 200 ms pause happens after the lock is released.
		/// </summary>
		public override void Commit()
		{
			lock (SyncRoot)
			{
				commit();
				backedUp = false;
			}

			System.Threading.Thread.Sleep(200);
		}

		/// <summary>
		/// Backs up first unless already done, then commits the index before the archive. Chunks
		/// whose keys IdMap lists as deleted are removed between the two, so ArchiveCommit includes
		/// their removal.
		/// </summary>
		private void commit()
		{
			if (!backedUp)
			{
				backUp();
				backedUp = true;
			}

			IdMap.Commit();

			if (IdMap.DeletedLocKeys != null && IdMap.DeletedLocKeys.Count > 0)
			{
				foreach (KeyValuePair<long, bool> p in IdMap.DeletedLocKeys)
					ArchiveRemoveAt(p.Key);
			}

			ArchiveCommit();
		}

		public override void Abort()
		{
			lock (SyncRoot)
			{
				abort();
				backedUp = false;
			}
			System.Threading.Thread.Sleep(200);
		}

		/// <summary>
		/// Same order as commit, with the index and then the archive aborted; the backup is still
		/// taken first.
		/// </summary>
		private void abort()
		{
			if (!backedUp)
			{
				backUp();
				backedUp = true;
			}

			IdMap.Abort();
			ArchiveAbort();
		}
		#endregion
	}
	#endregion
}
