using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Web.Services.Protocols;
using System.Security.Cryptography;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml;
using GarreLix.Resources.Shared;
using GarreLix.FileSystem.Indexing;
using GarreLix.BPlusTree64;

namespace GarreLix.Resources.Storage
{
	/// <summary>
	/// This base class implements the general functionality of a binary file stream language resource store. (Though readonly)
	/// The concrete store readers and writers inherit from this and implement the archive specific functions.
	/// </summary>
	public abstract class UniResBinaryStoreReader : UniResStoreBase, IUniResStore
	{
		/// <summary>
		/// Indicates that the last block is in the current buffer, there is no need for a further read call.
		/// </summary>
		public bool IsEnd 
		{
			get { return isEnd; }
			set { isEnd = value; }
		}

		/// <summary>
		/// The extern paging access can be done on many instances, in this case
		/// every (client)paging call can have its own paging state.
		/// The other option is an internal paging implementation, but in this case
		/// there can be only one instance in charge for paging.
		/// </summary>
		public bool ExternPaging { get { return false; } }

		/// <summary>
		/// For store readers automatic idle commits are always off.
		/// </summary>
		public bool AutoIdleCommit { get { return false; } set { } }


		/// <summary>
		/// This is a buffer area where items are collected for a block strore operation.
		/// </summary>
		protected BinResBlock currBlock
		{
			get
			{
				BinResBlock cb;
				// Blocks are kept per thread, keyed by the managed thread's hash code, so
				// concurrent iterations on separate threads do not share a buffer. A thread that
				// has never iterated gets a fresh empty block.
				int tid = Thread.CurrentThread.GetHashCode();
				// The table is created lazily, once even when threads race, and the first caller
				// stores its block here. Later lookups and inserts go through SyncRoot.
				if(currBlocks==null)
				{
					Interlocked.CompareExchange(ref currBlocks, new Hashtable(), null);
					cb = new BinResBlock();
					lock(currBlocks.SyncRoot)
						currBlocks[tid]=cb;
				}
				else
				{
					lock(currBlocks.SyncRoot)
						cb = currBlocks[tid] as BinResBlock;
					if(cb==null)
					{
						cb = new BinResBlock();
						lock(currBlocks.SyncRoot)
							currBlocks[tid]=cb;
					}
				}
				return cb;
			}
			set 
			{
				// Assigning a block replaces this thread's entry only. Blocks of other threads are
				// kept.
				if(currBlocks==null)
					Interlocked.CompareExchange(ref currBlocks, new Hashtable(), null);
				int tid = Thread.CurrentThread.GetHashCode();
				lock(currBlocks.SyncRoot)
					currBlocks[tid]=value;
			}
		}

		private Hashtable currBlocks = null;


		/// <summary>
		/// Sets the database schema.
		/// </summary>
		/// <param name="schema">A string representation of the database schema</param>
		/// <remarks>This is just a helper function, there is no internal implementation.
		/// The UniRes Web Service interface operates with a similarly named function SetSchema.</remarks>
		public void SetSchema(string schema)
		{
		}


		/// <summary>
		/// A helper function for the UniRes web service.
		/// </summary>
		/// <param name="LoginStr">User login name plus password</param>
		public LoginStatus LoginStore(string LoginStr) 
		{
			return new LoginStatus() { Err="" };
		}

		/// <summary>
		/// A helper function for the UniRes web service.
		/// </summary>
		/// <param name="LoginStr">User login name plus password</param>
		public LoginStatus ResetAccount(string LoginStr)
		{
			return new LoginStatus() { Err="" };
		}


		/// <summary>
		/// For file based query interfaces this happens not very often.
		/// For file based store interfaces this is true, there is only one instance per user.
		/// </summary>
		public void ChangeOnlineStatus(OnlineStatus status)
		{
		}

		/// <summary>
		/// A helper function.
		/// </summary>
		/// <param name="client"></param>
		public void SyncClient(SoapHttpClientProtocol client)
		{
		}


		/// <summary>
		/// Sometime this item is needed in order to define a static connection to another peer or name server.
		/// </summary>
		/// <param name="projects">A list of project descriptions</param>
		/// <param name="Append">False, the list should completely replace the existing one.</param>
		public void SetProjects(ProjectInfo[] projects, bool Append)
		{
		}

		/// <summary>
		/// This is a rudimentary implementation.
		/// </summary>
		/// <param name="Project">The modified project</param>
		/// <param name="Msg">NULL</param>
		/// <returns>The changed project</returns>
		public ProjectInfo UpdateProject(ProjectInfo Project, out DBMessages Msg)
		{
			Msg = null;
			return null;
		}

		/// <summary>
		/// This is a rudimentary implementation.
		/// </summary>
		/// <param name="IncludeGlobal">Ignored for this implementation</param>
		/// <param name="AddProject">False.</param>
		/// <returns>null</returns>
		public ProjectInfo[] ListProjects(bool IncludeGlobal, out bool AddProject)
		{
			AddProject = false;
			return null;
		}

		/// <summary>
		/// Ignored.
		/// </summary>
		/// <returns>An empty array.</returns>
		public long[] ListContextSubscription()
		{
			return new long[0];
		}

		/// <summary>
		/// A rudimentary implementation.
		/// </summary>
		/// <param name="InclGlobal">Ignored</param>
		/// <param name="msg">NULL</param>
		public void UpdateContext(bool InclGlobal, out DBMessages msg)
		{
			msg = null;
		}

		/// <summary>
		/// A rudimentary implementation.
		/// </summary>
		/// <param name="Add">Ignored</param>
		/// <param name="msg">NULL</param>
		public void UpdateContextSubscription(bool Add, out DBMessages msg)
		{
			msg = null;
		}

		/// <summary>
		/// A rudimentary implementation.
		/// </summary>
		/// <param name="lcids">ignored</param>
		public void SetCultureFilter(int[] lcids)
		{
		}

		/// <summary>
		/// A rudimentary implementation returns an empty array.
		/// </summary>
		public ProjPeer[] ListProjectPeers()
		{
			return new ProjPeer[0];
		}


		public UserMessage[] DownloadMessages(bool NewOnly, bool OutGoing)
		{
			return new UserMessage[0];
		}


		public void UpdateLocalMessages(long[] PubMsgs, long[] UserMsgs)
		{
		}


		public UserMessage[] GetReplyMessages(long MsgID)
		{
			return new UserMessage[0];
		}

		public string GetUserMessageDetails(long MsgID, bool Delete, ref UserDupMessage[] DupMsgs, out MessageSender[] ForwardChain)
		{
			ForwardChain = null;
			return "";
		}


		public MessageSender[] GetUserMessageTrace(long MsgID)
		{
			return null;
		}

		
		public UserMessageTree GetUserMessageTree(long MsgID)
		{
			return null;
		}


		public long[] SendMessage(long[] Receivers, bool Forward, UserMessage Msg)
		{
			return new long[0];
		}


		public void DeleteMessages(long[] IDList)
		{
		}

		/// <summary>
		/// Check wether a translated text exists for a given culture ID
		/// </summary>
		/// <param name="lcid">The culture identifier.</param>
		/// <param name="ResID">The language item's unique resource identifier.</param>
		/// <returns>TRUE, the item exists.</returns>
		public bool ItemExists(int lcid, string ResID, string page)
		{
			byte[] buf;
			// The hex id is decoded to bytes, and the key is built without the seed bit, so this
			// finds only the non-seed entry for lcid. The page argument is not used.
			IndexTTree.HexDecode(ResID, out buf);
			byte[] guid = GetDistID(buf, lcid);
			return IdMap.Search(guid);
		}

		/// <summary>
		/// Counts how many items are in the store. If a LCID is given only for
		/// this culture. lcid=-1 counts the items of all cultures.
		/// </summary>
		/// <param name="lcid">language filter</param>
		/// <returns>the number of items within the filter range</returns>
		public int ItemCount(int lcid)
		{
			if(Sync)
				lock(SyncRoot)
					return itemCount(lcid);
			else
				return itemCount(lcid);
		}

		private int itemCount(int lcid)
		{
			// Every key in the map is walked, so the cost grows with the whole store. Keys whose
			// culture field is 0 or negative are never counted. An lcid of -1 counts every
			// culture, including seed entries.
			byte[] key = IdMap.GetFirstKey();
			int count=0;
			while(key!=null)
			{
				bool seed;
				// The culture field is read at offset 16 with the seed bit masked, so a seed entry
				// counts under its plain lcid.
				int nlcid = GetCultureID(key, UniResIDLen, out seed);
				if(nlcid>0)
				{
					if(lcid==-1)
						count++;
					else if(nlcid==lcid)
						count++;
				}
				key = IdMap.NextKey();
			}
			return count;
		}




		/// <summary>
		/// A helper function for the store readers for enhanced soap interface metadata.
		/// </summary>
		/// <param name="lnk">returns the verified link</param>
		/// <param name="itm">this is the source</param>
		protected void UpdateState(ResMetaLink lnk, ResItemBase itm)
		{
			lnk.ContentType = itm.ContentType;
			lnk.CreatedAt = itm.CreateAt;
			lnk.LastAccess = itm.LastAccess;
			lnk.LastModified = itm.LastModified;
			lnk.EncodingSeq = itm.EncodingSeq;
		}


		/// <summary>
		/// A helper function for the store readers for enhanced soap interface metadata.
		/// </summary>
		/// <param name="itm">returns the confirmed metadata contend of the link</param>
		/// <param name="lnk">this is the source.</param>
		protected void UpdateState(ResItemBase itm, ResMetaLink lnk)
		{
			itm.ContentType = lnk.ContentType;
			itm.CreateAt = lnk.CreatedAt;
			itm.LastModified = lnk.LastModified;
			itm.LastAccess = lnk.LastAccess;
			itm.EncodingSeq = lnk.EncodingSeq;
		}

		/// <summary>
		/// A helper function for the store readers for enhanced soap interface metadata.
		/// </summary>
		/// <param name="lnka">the confirmed target link</param>
		/// <param name="lnkb">the source link</param>
		protected void UpdateState(ResMetaLink lnka, ResMetaLink lnkb)
		{
			lnka.ContentType = lnkb.ContentType;
			lnka.CreatedAt = lnkb.CreatedAt;
			lnka.LastAccess = lnkb.LastAccess;
			lnka.LastModified = lnkb.LastModified;
			lnka.EncodingSeq = lnkb.EncodingSeq;
		}

		/// <summary>
		/// FirstItem(..) returns a resource item with actual data, or null. The item that comes back
		/// has been positioned at the beginning of a block so that succesive GetNextItem() calls deliver actual data
		/// from the block and get respectively refilled with data.
		/// </summary>
		/// <param name="resid">The binary item id.</param>
		/// <returns>The item with actual data and language id.</returns>
		public ResItemBase FirstItem(out byte[] resid)
		{
			if(Sync)
				lock(SyncRoot)
					return firstItem(out resid);
			else
				return firstItem(out resid);
		}

		private ResItemBase firstItem(out byte[] resid)
		{
			ILinkData link;
			resid = IdMap.GetFirstKey(out link);
			if(resid==null)
				return null;
			getItemBlock(resid);
			ResItemBase itm=null;
			if(currBlock!=null)
				itm = currBlock.Get(out resid);
			return itm;
		}

		/// <summary>
		/// This fills currBlock for the next item group after resid. The 16-byte id prefix decides
		/// which keys belong to the same item. Keys whose length is not slen (28) are not culture
		/// entries, so they are skipped, or they pass their storage location to the previous meta
		/// link. The seed culture, or the first entry of a group when no seed culture is seen
		/// (curlcid -1), becomes one queued item. The method stops when the map ends, and then
		/// IsLast is set, or when the next key starts a seed group.
		/// </summary>
		private void getItemBlock(byte[] resid)
		{
			ILinkData item = IdMap.SearchLink(resid);
			ILinkData groupItem;
			int slen = 28;
			byte[] prvkey=resid;
			int curlcid;
			// This first skips any run of non-28-byte keys so that the block loop starts on a real
			// culture key. Each run is one 16-byte prefix.
			while(resid!=null && resid.Length!=slen) 
			{
				curlcid = -1;
				IdMap.StartCategIter(resid, true);
				// IsMatch compares only the first 16 bytes, so this steps past every key of the
				// prefix held in prvkey.
				while(resid!=null && IsMatch(prvkey, 0, resid, 0, UniResIDLen, ref curlcid))
				{
					resid = IdMap.NextKey(out item);
				}
				prvkey = resid;
			}
			if(resid==null)
			{
				currBlock = new BinResBlock();
				currBlock.IsLast = true;
				return;
			}
			groupItem = item;
			while(true)
			{
				IdMap.StartCategIter(resid, true);
				// Each pass replaces this thread's block. Items from an earlier pass that the
				// caller has not taken are dropped.
				currBlock = new BinResBlock();
				curlcid = -1;
				resid = IdMap.NextKey(out item);
				if(resid==null)
				{
					currBlock.IsLast = true;
					return;
				}
				bool reOpen=false;
				while(IsMatch(prvkey, 0, resid, 0, UniResIDLen, ref curlcid))
				{
					// A key of a different length inside the group means the group still needs its
					// storage location copied onto the meta link found before it. After that, the
					// scan moves on to the next 28-byte key and the block is rebuilt from there.
					if(resid!=null && resid.Length!=slen)
					{
						//execute only on fresh stores, that have not seen a compress operation
						if(item is LinkPtr )
							item = (item as LinkPtr).Materialize();
						if(groupItem is LinkPtr)
							groupItem = (groupItem as LinkPtr).Materialize();
						(groupItem as LinkBase).StorageUri = (item as LinkBase).StorageUri;
						if(groupItem is ResMetaLink)
						{
							UpdateState(groupItem as ResMetaLink, item as ResMetaLink);
							(groupItem as ResMetaLink).ContentType = (item as ResMetaLink).ContentType;
						}
						while(resid!=null && resid.Length!=slen) 
							resid = IdMap.NextKey(out item);
						if(resid==null)
						{
							currBlock.IsLast = true;
							return;
						}
						reOpen=true;
						break;
					}
					if(item is LinkPtr)
						item = (item as LinkPtr).Materialize();

					long itmkey = (item as LinkBase).LocIndex;
					// Only the seed culture, or an entry read while no culture has been detected
					// yet, is queued. Other translations of the item are skipped here and can be
					// reached through CultureListItems.
					if(curlcid==-1 || curlcid==SeedLCID)
					{
						string typ = getContentType(item as LinkBase, true);

						ResItemBase itm;
						if(typ.StartsWith("text/"))
							itm = new ResStrItem();
						else
							itm = new ResBinItem();
						itm.Modified=false;
						// The hex id is made from key bytes 0..15 only. With the arguments (0,
						// 15), this assumes HexEncode takes an inclusive end index. The culture
						// bytes are not part of the id.
						itm.ID = IndexTTree.HexEncode(resid, 0, 15);
						bool seed;
						itm.LocID = GetCultureID(resid, UniResConnectionStringHandler.UniResIDLen, out seed);
						if(itm is ResStrItem)
						{
							(itm as ResStrItem).InitText(GetArchiveAt(itmkey));
							(itm as ResStrItem).Seed = seed;
						}
						else
						{
							(itm as ResBinItem).InitData(GetArchiveDataAt(itmkey));
							(itm as ResBinItem).Seed = seed;
						}
						if(item is ResMetaLink)
							UpdateState(itm, item as ResMetaLink);
						else
							itm.ContentType = typ;
						// CultureInfo throws for an lcid the platform does not know, so a corrupt
						// culture field stops the whole block.
						System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(itm.LocID);
						itm.Culture = ci.Name;
						currBlock.ItemList.Enqueue(itm);
						currBlock.BinID.Enqueue(resid);
					}
					resid = IdMap.NextKey(out item);
					if(resid==null)
					{
						currBlock.IsLast = true;
						return;
					}
				}
				// When the scan stops on a 28-byte key whose run is a seed run, that key starts
				// the next block and is kept for the next call through IdMap.curr_key. Otherwise
				// the following prefix runs are skipped and the loop builds again.
				if(!reOpen && resid!=null && resid.Length==slen && curlcid==UniResStoreBase.SeedLCID)
				{
					currBlock.SeedLcid = UniResStoreBase.SeedLCID;
					return;
				}
				prvkey = resid;
				while(resid!=null && resid.Length!=slen) 
				{
					curlcid = -1;
					IdMap.StartCategIter(resid, true);
					while(resid!=null && IsMatch(prvkey, 0, resid, 0, UniResIDLen, ref curlcid))
					{
						resid = IdMap.NextKey(out item);
					}
					prvkey = resid;
				}
				if(resid==null)
				{
					currBlock.IsLast = true;
					return;
				}
				groupItem = item;

			}
		}

		/// <summary>
		/// A helper for paging.
		/// </summary>
		/// <param name="lnk">Used to determine the content type.</param>
		/// <returns>The content type.</returns>
		protected string getContentType(LinkBase lnk)
		{
			return getContentType(lnk, false);
		}

		protected string getContentType(LinkBase lnk, bool full)
		{
			if(lnk is ResMetaLink)
			{
				return (lnk as ResMetaLink).ContentType;
			}

			// A link without a storage URI counts as plain text.
			if(lnk.StorageUri==null || lnk.StorageUri.Trim()=="")
				return "text/plain";

			// When there is a ';' the content type is what follows it. Trim removes only spaces,
			// tabs and commas.
			int idx = lnk.StorageUri.IndexOf(";");
			string ctype;
			if(idx==-1)
				ctype=lnk.StorageUri.ToLower().Trim(new char[] {' ', '\t', ','});
			else
				ctype=lnk.StorageUri.ToLower().Substring(idx + 1).Trim(new char[] {' ', '\t', ','});
			if(full)
				return ctype;
			// Without full, only the first comma-separated part is returned. For example,
			// "text/plain,utf-8" gives "text/plain".
			string[] parts = ctype.Split(new char[] {','});
			return parts[0];
		}




		/// <summary>
		/// This is the unchanged signature of IUniResLookup.GetNextItem().
		/// </summary>
		/// <param name="resid">Returns the item id</param>
		public ResItemBase GetNextItem(out byte[] resid)
		{
			if(Sync)
				lock(SyncRoot)
					return getNextItem(out resid);
			else
				return getNextItem(out resid);
		}

		private ResItemBase getNextItem(out byte[] resid)
		{
			ResItemBase itm = currBlock.Get(out resid);

			if(itm==null && !currBlock.IsLast)
			{
				// A block that has been used up, and is not the last one, is refilled from the
				// map's current cursor. This relies on no other map iteration having moved that
				// cursor since the last block was built.
				getItemBlock(IdMap.curr_key);
				itm = currBlock.Get(out resid);
			}
			return itm;
		}

		/// <summary>
		/// This function is an access point for a translated text
		/// </summary>
		/// <param name="itm">The item that we want to see the text of</param>
		/// <returns>The translated text</returns>
		public ResStrItem GetText(ResItemBase itm)
		{
			byte[] guid;
			IndexTTree.HexDecode(itm.ID, out guid);
			if(Sync)
				lock(SyncRoot)
					return getText(guid, itm.LocID);
			else
				return getText(guid, itm.LocID);
		}

		/// <summary>
		/// A variant function that performs a potentially better performing lookup within a given window
		/// and ignores any query and mapping parameters operating upon one page exclusively.
		/// </summary>
		public void LookupText(ResStrItem itm)
		{
			if(Sync)
				lock(SyncRoot)
					lookupText(itm);
			else
				lookupText(itm);
		}

		private ResStrItem getText(byte[] guid, int lcid)
		{
			byte[] key = GetDistID(guid, lcid);
			LinkBase lnk = IdMap.SearchLink(key);
			if(lnk==null)
				return null;
			ResStrItem itm = new ResStrItem();
			itm.ID = IndexTTree.HexEncode(key, 0, 15);
			// itm.Seed receives the stored key's seed flag: the search key never has it set.
			itm.LocID = GetCultureID(lnk.ID, UniResIDLen, out itm.Seed);
			itm.InitText(GetArchiveAt(lnk.LocIndex));
			if(lnk is ResMetaLink)
			{
				itm.ContentType = (lnk as ResMetaLink).ContentType;
				UpdateState(itm, lnk as ResMetaLink);
			}
			else
				itm.ContentType = getContentType(lnk, true);
			itm.ContentTypeChanged = false;
			return itm;


		}

		private void lookupText(ResStrItem itm)
		{
			byte[] guid;
			IndexTTree.HexDecode(itm.ID, out guid);
			byte[] key = GetDistID(guid, itm.LocID);
			LinkBase lnk = IdMap.SearchLink(key);
			if(lnk==null)
				return;
			itm.InitText(GetArchiveAt(lnk.LocIndex));
			if(lnk is ResMetaLink)
			{
				itm.ContentType = (lnk as ResMetaLink).ContentType;
				UpdateState(itm, lnk as ResMetaLink);
			}
			else
				itm.ContentType = getContentType(lnk, true);
			itm.ContentTypeChanged = false;
		}


		public ResItemBase GetData(ResItemBase itm)
		{
			byte[] guid;
			IndexTTree.HexDecode(itm.ID, out guid);
			if(Sync)
				lock(SyncRoot)
					return getData(guid, itm.LocID);
			else
				return getData(guid, itm.LocID);
		}

		/// <summary>
		/// A variant function that performs a potentially better performing lookup within a given window
		/// and ignores any query and mapping parameters operating upon one page exclusively.
		/// </summary>
		public void LookupData(ResItemBase itm)
		{
			if(Sync)
				lock(SyncRoot)
					lookupData(itm);
			else
				lookupData(itm);
		}

		private ResItemBase getData(byte[] guid, int lcid)
		{
			byte[] key = GetDistID(guid, lcid);
			LinkBase lnk = IdMap.SearchLink(key);
			if(lnk==null)
				return null;
			ResBinItem itm = new ResBinItem();
			itm.ID = IndexTTree.HexEncode(key, 0, 15);
			itm.LocID = GetCultureID(lnk.ID, UniResIDLen, out itm.Seed);
			itm.InitData(GetArchiveDataAt(lnk.LocIndex));
			if(lnk is ResMetaLink)
			{
				itm.ContentType = (lnk as ResMetaLink).ContentType;
				UpdateState(itm, lnk as ResMetaLink);
			}
			else
				itm.ContentType = getContentType(lnk, true);
			itm.ContentTypeChanged = false;
			return itm;
		}

		private void lookupData(ResItemBase _itm)
		{
			// The as-cast gives null for an item that is not a ResBinItem, and the next line then
			// throws.
			ResBinItem itm = _itm as ResBinItem;
			byte[] guid;
			IndexTTree.HexDecode(itm.ID, out guid);
			byte[] key = GetDistID(guid, itm.LocID);
			LinkBase lnk = IdMap.SearchLink(key);
			if(lnk==null)
				return;
			itm.InitData(GetArchiveDataAt(lnk.LocIndex));
			if(lnk is ResMetaLink)
			{
				itm.ContentType = (lnk as ResMetaLink).ContentType;
				UpdateState(itm, lnk as ResMetaLink);
			}
			else
				itm.ContentType = getContentType(lnk, true);
			itm.ContentTypeChanged = false;
		}


		public ResStrItem GetAltTexts(long TextID)
		{
			return GetAltTexts(TextID, -1);
		}

		/// <summary>
		/// Retrieves alernative text translations together with the given query text.
		/// Alternate translations are reorted by a voter score and the difference between
		/// query text, and its stored version.
		/// </summary>
		/// <param name="TextID">The unique identifier of a (translated) text item</param>
		/// <param name="projectId">a language project environment to be applied to this query</param>
		/// <returns>A list of alternative translations</returns>
		public ResStrItem GetAltTexts(long TextID, long projectId)
		{
			if(Sync)
				lock(SyncRoot)
					return getAltTexts(TextID, projectId);
			else
				return getAltTexts(TextID, projectId);
		}

		private ResStrItem getAltTexts(long TextID, long projectId)
		{
			return null;
		}

		/// <summary>
		/// This is a convenient functions that collects some areas within a stored whole text.
		/// </summary>
		/// <param name="page">A frame definition.</param>
		/// <param name="multiples">Returns all language resource textitems.</param>
		/// <returns>The segmented text.</returns>
		public Hashtable GetItemList(ResPageFrame page, out Hashtable multiples)
		{
			return GetItemList(page, 0, out multiples);
		}

		/// <summary>
		/// This is a convenient functions that collects some areas within a stored whole text.
		/// </summary>
		/// <param name="page">A frame definition.</param>
		/// <param name="lcid">A language resource selection.</param>
		/// <param name="multiples">Returns all language resource textitems.</param>
		/// <returns>The segmented text.</returns>
		public Hashtable GetItemList(ResPageFrame page, int lcid, out Hashtable multiples)
		{
			multiples = new Hashtable();
			Hashtable items;
			if(Sync)
				lock(SyncRoot)
					items = getItemList(page, true, lcid, true);
			else
				items = getItemList(page, true, lcid, true);
			return items;
		}

		/// <summary>
		/// This is a convenient functions that collects some areas within a stored whole text.
		/// </summary>
		/// <param name="page">A frame definition.</param>
		/// <param name="multiples">Returns all language resource textitems.</param>
		/// <returns>The segmented text.</returns>
		public Hashtable GetTextList(ResPageFrame page, out Hashtable multiples)
		{
			return GetTextList(page, 0, out multiples);
		}

		/// <summary>
		/// This is a convenient functions that collects some areas within a stored whole text.
		/// </summary>
		/// <param name="page">A frame definition.</param>
		/// <param name="lcid">A language resource selection.</param>
		/// <param name="multiples">Returns all language resource textitems.</param>
		/// <returns>The segmented text.</returns>
		public Hashtable GetTextList(ResPageFrame page, int lcid, out Hashtable multiples)
		{
			multiples = new Hashtable();
			Hashtable items;
			if(Sync)
				lock(SyncRoot)
					items = getItemList(page, true, lcid, false);
			else
				items = getItemList(page, true, lcid, false);
			return items;
		}

		/// <summary>
		/// This is a convenient functions that collects some areas within a stored whole text.
		/// </summary>
		/// <param name="page">A frame definition.</param>
		/// <param name="multiples">Returns all language resource textitems.</param>
		/// <returns>The segmented text.</returns>
		public Hashtable GetDataList(ResPageFrame page, out Hashtable multiples)
		{
			return GetDataList(page, 0, out multiples);
		}

		/// <summary>
		/// This is a convenient functions that collects some areas within a stored whole text.
		/// </summary>
		/// <param name="page">A frame definition.</param>
		/// <param name="lcid">A language resource selection.</param>
		/// <param name="multiples">Returns all language resource textitems.</param>
		/// <returns>The segmented data.</returns>
		public Hashtable GetDataList(ResPageFrame page, int lcid, out Hashtable multiples)
		{
			multiples = new Hashtable();
			Hashtable items;
			if(Sync)
				lock(SyncRoot)
					items = getItemList(page, false, lcid, false);
			else
				items = getItemList(page, false, lcid, false);
			return items;
		}

		/// <summary>
		/// This builds the items of one page, keyed by hex item id. Without a registered
		/// enumerator, it walks the map from page.lowid until page.highid's prefix is reached. With
		/// an enumerator, it follows query hits from page.lowid and takes each hit's score. Only
		/// entries whose culture equals lcid make an item. includeAll turns off the text or binary
		/// filtering that istext selects.
		/// </summary>
		private Hashtable getItemList(ResPageFrame page, bool istext, int lcid, bool includeAll=false)
		{
			IResEnum enumer = hiterators[Thread.CurrentThread.GetHashCode()] as IResEnum;

			ILinkData item;
			byte[] curr;
			// When the page's seed culture is the requested lcid, the keys are built with the seed
			// bit set. Otherwise lookups in query mode would miss the seed entry.
			bool dfltlang = getDefaultCultureID(page.lowid)==lcid;
			Hashtable items = new Hashtable();
			int ctr=0;
			decimal score = -1;

			ResItemIndex k=null;

			if(enumer==null)
			{
				curr = GetDefaultDistID(page.lowid);
				IdMap.StartCategIter(curr, true);
			}
			else
			{
				k = new ResItemIndex();
				k.resid=page.lowid;
				// When the enumerator cannot be positioned at page.lowid, the result is an empty
				// table, not an error.
				if(!enumer.StartAt(ref k,true))
					return items;
				score = k.score;
				curr = GetDistID(page.lowid, lcid, dfltlang);
			}
			byte[] prv = curr;
			int ilen = prv.Length;
			item = IdMap.SearchLink(curr);
			bool ok=false;
			while(!ok)
			{
				int tlcid;
				//test for working through the prv key range
				int seedLCID = -1;
				// Without a query the keys come in order, so a family past highid ends the page
				// when the page's last family was removed.
				if(enumer==null && page.highid!=null && string.CompareOrdinal(IndexTTree.HexEncode(prv, 0, 15), IndexTTree.HexEncode(page.highid, 0, 15))>0)
					break;
				// ok becomes true once the current range reaches the page's upper prefix, so this
				// pass is the last. A null highid means the page runs to the end of the map.
				if(page.highid!=null)
					ok = IsMatch(prv, page.highid, UniResIDLen, ref seedLCID);
				//get seed language item
				ResItemBase itm = null;
				while(IsMatch(prv, curr, UniResIDLen, ref seedLCID))
				{
					if(curr.Length==ilen)
					{
						// tlcid is read from the current key, and dfltlang is reused to receive
						// that key's seed flag. From here on it no longer means the page default.
						tlcid = GetCultureID(curr, UniResIDLen, out dfltlang);
						if(tlcid==lcid && item !=null)
						{
							if(item is LinkPtr)
								item = (item as LinkPtr).Materialize();

							string contentType= getContentType(item as LinkBase, true);
							if(contentType.StartsWith("text/"))
							{
								itm = new ResStrItem();
								(itm as ResStrItem).Seed = dfltlang;
							}
							else
							{
								itm = new ResBinItem();
								(itm as ResBinItem).Seed = dfltlang;
							}
							// Culture 0 holds the family defaults, which are the seed texts.
							System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(tlcid == 0 ? SeedLCID : tlcid);
							itm.Culture = ci.Name;
							itm.Editable = true;
							itm.Modified = false;
							itm.ArchiveKey = (item as LinkBase).LocIndex;
							itm.ID = IndexTTree.HexEncode(curr, 0, 15);
							itm.LocID = tlcid;
							itm.ContentType = contentType;
							itm.ContentTypeChanged = false;
							if(itm.ContentType.StartsWith("text/"))
								(itm as ResStrItem).InitText(GetArchiveAt((item as LinkBase).LocIndex));
							else
								(itm as ResBinItem).InitData(GetArchiveDataAt((item as LinkBase).LocIndex));
							// SeqNo numbers items in the order they are produced, starting at 0
							// for each call.
							itm.SeqNo = ctr++;
							itm.Score = score;
							if(item is ResMetaLink)
								UpdateState(itm, item as ResMetaLink);
						}

					}
					if(enumer==null)
					{
						curr = IdMap.NextKey(out item);
						if(item is LinkPtr)
							item = (item as LinkPtr).Materialize();
						// This skips keys that are not 28 bytes long, and, unless includeAll is
						// set, entries whose content type does not match the text or data
						// selection.
						while(curr!=null && (curr.Length!=ilen || !includeAll && ((istext && !getContentType(item as LinkBase).StartsWith("text/")) || (!istext && getContentType(item as LinkBase).StartsWith("text/")))))
						{
							if(item is LinkPtr)
								item = (item as LinkPtr).Materialize();

							curr = IdMap.NextKey(out item);
						}
						if(curr==null)
						{
							ok=true;
							break;
						}
					}
					else
					{
						if(!ok)
						{
							// In query mode this advances to the next hit that has an entry for
							// lcid and matches the type filter. When the hits run out, ok is set
							// and curr is cleared, which ends the outer loop.
							do
							{
								ok = !enumer.NextItem(ref k);
								if(ok)
								{
									break;
								}
								score = k.score;
								curr = GetDistID(k.resid, lcid, dfltlang);
								item = IdMap.SearchLink(curr);
							}
							while(item==null || (!includeAll && ((istext && !getContentType(item as LinkBase).StartsWith("text/")) || (!istext && getContentType(item as LinkBase).StartsWith("text/")))));
							if(ok)
								curr = null;
							break;
						}
						break;
					}
				}
				//insert seed language item
				//special situation:
				//om multi-cultural mode, there is no seed language item, but a default items is to be compiled
				if(itm!=null)
					if(enumer!=null || (enumer==null && seedLCID==UniResStoreBase.SeedLCID))
					{
						items[itm.ID]=itm;
					}
				prv = curr;
			}
			return items;
		}

		private bool IsNull(byte[] buf, int start, int len)
		{
			for(int i=start; i<start+len; i++)
			{
				if(buf[i]!=0)
					return false;
			}
			return true;
		}

		protected bool IsMatch(byte[] bufa, byte[] bufb, int len, ref int seedId)
		{
			return IsMatch(bufa, 0, bufb, 0, len, ref seedId);
		}

		/// <summary>
		/// This compares len bytes from ia and ib. A side too short for the range counts as no
		/// match, not as an error. When seedId is still -1 and bufb is long enough to hold a
		/// culture field, seedId is set to that culture's lcid if the seed bit is set. Callers use
		/// this to find out, as a side effect, whether the run they are walking is a seed run.
		/// </summary>
		protected bool IsMatch(byte[] bufa, int ia, byte[] bufb, int ib, int len, ref int seedId)
		{
			if(ia+len>bufa.Length || ib+len>bufb.Length)
				return false;
			// The culture is read from offset ib+UniResIDLen, the layout of the id comparison below.
			if(seedId==-1 && bufb.Length>UniResIDLen+ib+UniResConnectionStringHandler.UniResLCIDLen)
			{   //if we expect a language id on buf[0] and buf has one, we get the lcid of the GUID.
				//but we have to check whether the search on buf can include seed GUIDs or whether it shouldnt
				bool seed;
				int tlcid = GetCultureID(bufb, ib+UniResConnectionStringHandler.UniResIDLen, out seed);
				if(seed)
					seedId = tlcid;
			}
			for(int i=0; i<len; i++)
			{
				if(bufa[ia+i] != bufb[ib+i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// This equivalent function to GetItemList sets up a row of pages whithin a
		/// given size area of the text that can be returned via GetNextPageFrame().
		/// </summary>
		/// <param name="iter">A query interface object to the latest catched result frame</param>
		/// <returns>A state of the UniRes result operation.</returns>
		public StoreMatchState InitPageFrames(IResEnum iter)
		{
			// This registers the enumerator for the calling thread, or clears it with null. Paging
			// and item lists on this thread then follow query hits instead of map order.
			hiterators[Thread.CurrentThread.GetHashCode()]=iter;
			if(iter==null)
			{
				// With no query, this resets the map cursor to the first key. getNextPageFrame
				// starts from IdMap.curr_key.
				IdMap.GetFirstKey();
			}
			else
			{
				iter.GetFirst();
			}
			IsEnd = false;
			return StoreMatchState.MatchOK;
		}

		/// <summary>
		/// Role:
		/// For paging of a whole text, or better a hitlist of texts.
		/// First call InitPageFrames(...), e.g after a query. The a series of
		/// GetNextPageFrame(int MaxItems, out ResPageFrame page) till the last appplicable
		/// page is returned per parameter. The data is always returned seed language first,
		/// then text or data, then all translations. If a page has again different contextual
		/// scores, the sequence in which the query is called starts allover again.
		/// </summary>
		/// <param name="MaxItems">Pagesize granularity, the most translation that may be returned</param>
		/// <param name="page">Optional result from a hit list with window borders and the seed language text.</param>
		/// <param name="name">Optional page name</param>
		public bool GetNextPageFrame(int MaxItems, out ResPageFrame page, out string name, bool? textOnly = null)
		{
			name = null;
			if(Sync)
				lock(SyncRoot)
					return getNextPageFrame(MaxItems, out page, textOnly);
			else
				return getNextPageFrame(MaxItems, out page, textOnly);
		}

		/// <summary>
		/// A page spans up to MaxItems item groups. lowid is the first item's 16-byte prefix and
		/// highid is the prefix of the item that reaches MaxItems. When fewer items remain, the
		/// frame is not returned, IsEnd is set and the result is false. A false result with a null
		/// lowid means no item was left at the start.
		/// </summary>
		private bool getNextPageFrame(int MaxItems, out ResPageFrame page, bool? textOnly = null)
		{
			ResItemIndex resItem = null;
			ILinkData item = null;

			page = new ResPageFrame();
			IResEnum enumer = hiterators[Thread.CurrentThread.GetHashCode()] as IResEnum;
			//query the next empty guid
			page.highid=null;
			int slen = 28;
			byte[] curr;
			int ctr=0;
			page.lowid = new byte[UniResIDLen];
			byte[] prevKey = new byte[UniResIDLen];
			if(enumer==null)
				curr = IdMap.curr_key;
			else
			{
				if(enumer.NextItem(ref resItem))
				{
					curr = GetDefaultDistID(resItem.resid);
					item = IdMap.SearchLink(curr);
					// (not neccessarily best practice) CPU/IO tradeoff: we skip 
					//items that were added after query without being extra transmited to the query processor
					//when the query was available.
					while(item==null || (textOnly!=null && textOnly.Value==true && !getContentType(item as LinkBase).StartsWith("text/")) || (textOnly!=null && textOnly.Value==false && getContentType(item as LinkBase).StartsWith("text/")))
					{
						if(!enumer.NextItem(ref resItem))
						{
							curr = null;
							break;
						}
						curr = GetDefaultDistID(resItem.resid);
						item = IdMap.SearchLink(curr);
					}
				}
				else
					curr = null;
			}
			//the end of map has been reached, no pages available
			if(curr==null)
			{
				page.lowid=null;
				return false;
			}

			ctr++;
			Buffer.BlockCopy(curr, 0, page.lowid, 0, UniResIDLen);
			Buffer.BlockCopy(curr, 0, prevKey, 0, UniResIDLen);

			while (ctr <= MaxItems)
			{
				if(enumer==null)
				{
					while(true)
					{
						int slcid = -1;
						//step to the next item as long as the prevKey item id must match 
						//with the item currently found.
						while(IsMatch(prevKey, 0, curr, 0, UniResIDLen, ref slcid))
						{
							curr = IdMap.NextKey(out item);
							//end of the stored pages
							if(curr==null)
							{
								IsEnd=true;
								return false;
							}
						}
						if(item is LinkPtr)
							item = (item as LinkPtr).Materialize();
						//if we find the seed GUID and (textOnly ==null or textOnly==false and not a text),(textOnly==true and a text) then the page record starts with this kind of item
						//otherwise we step in front of the next occurence of a seed item, and from there we take everything in the next possible frame.
						if(!(curr.Length==slen && slcid==SeedLCID && ((textOnly==null) || (textOnly!=null && textOnly.Value==false && !getContentType(item as LinkBase).StartsWith("text/")) || (textOnly!=null && textOnly.Value==true && getContentType(item as LinkBase).StartsWith("text/")))))
							Buffer.BlockCopy(curr, 0, prevKey, 0, UniResIDLen);
						else
							break;
					}
				}
				else if(ctr<MaxItems)
				{
					if(enumer.NextItem(ref resItem))
					{
						curr = GetDefaultDistID(resItem.resid);
						item = IdMap.SearchLink(curr);
						while(item==null || (textOnly!=null && textOnly.Value==true && !getContentType(item as LinkBase).StartsWith("text/")) || (textOnly!=null && textOnly.Value==false && getContentType(item as LinkBase).StartsWith("text/")))
						{
							if(!enumer.NextItem(ref resItem))
							{
								IsEnd=true;
								return false;
							}
							curr = GetDefaultDistID(resItem.resid);
							item = IdMap.SearchLink(curr);
						}
					}
					else
					{
						IsEnd=true;
						return false;
					}
				}

				Buffer.BlockCopy(curr, 0, prevKey, 0, UniResIDLen);
				ctr++;
				// For example, with MaxItems 3 the first item makes ctr 1, and highid is taken
				// when the count reaches 3.
				if(ctr==MaxItems)
				{
					page.highid = new byte[UniResIDLen];
					Buffer.BlockCopy(curr, 0, page.highid, 0, UniResIDLen);
				}

			}
			return true;
		}

		public ResItemBase[] CultureListItems(ResItemBase itm)
		{
			if(Sync)
				lock(SyncRoot)
					return cultureListItems(itm.ID);
			else
				return cultureListItems(itm.ID);
		}

		private ResItemBase[] cultureListItems(string resID)
		{
			byte[] buf;
			IndexTTree.HexDecode(resID, out buf);
			// Culture 0 gives the lowest 28-byte key for this item, so the iteration starts before
			// all of its culture entries.
			byte[] guid = GetDistID(buf, 0);
			int bufLen = guid.Length;
			IdMap.StartCategIter(guid, true);

			ILinkData lnk;

			List<ResItemBase> cl = new List<ResItemBase>();

			int tlcid = -1;
			while(true)
			{
				guid = IdMap.NextKey(out lnk);
				// Keys of other lengths are skipped and do not end the scan. The scan ends at the
				// first 28-byte key of another item, or at the end of the map.
				if(guid!=null && guid.Length!=bufLen)
				{
					continue;
				}
				else if(guid!=null && IsMatch(buf, guid, UniResIDLen, ref tlcid))
				{
					if(lnk is LinkPtr)
						lnk = (lnk as LinkPtr).Materialize();
					string typ = getContentType(lnk as LinkBase);
					ResItemBase ritem;
					if(typ.StartsWith("text/"))
						ritem = new ResStrItem();
					else
						ritem = new ResBinItem();
					long archiveKey = (lnk as LinkBase).LocIndex;
					bool seed;
					int lcid = GetCultureID(guid, UniResIDLen, out seed);
					System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(lcid);
					if(ritem is ResStrItem)
						(ritem as ResStrItem).Seed = seed;
					else
						(ritem as ResBinItem).Seed = seed;
					ritem.ID = IndexTTree.HexEncode(guid, 0, 15);
					ritem.LocID = lcid;
					ritem.ContentType = getContentType(lnk as LinkBase, true);
					ritem.ContentTypeChanged = false;
					ritem.Culture = ci.Name;
					ritem.Editable = true;
					ritem.Modified = false;
					ritem.ArchiveKey = archiveKey;

					if(ritem is ResStrItem)
						(ritem as ResStrItem).InitText(GetArchiveAt(archiveKey));
					else
						(ritem as ResBinItem).InitData(GetArchiveDataAt(archiveKey));
					cl.Add(ritem);
					if(lnk is ResMetaLink)
						UpdateState(ritem, lnk as ResMetaLink);
				}
				else
				{
					break;
				}

			}
			return cl.ToArray();
		}


		/// <summary>
		/// The function should query the default culture for a given GUID. Default Culture is the
		/// first item without a LCID in the GUID.
		/// </summary>
		/// <param name="guid">The language item's identifier</param>
		/// <returns>The default culture</returns>
		protected LinkBase GetDefault(byte[] guid)
		{
			// This is the same all-zero culture key as GetDefaultDistID.
			byte[] buf = new byte[28];
			Buffer.BlockCopy(guid, 0, buf, 0, UniResIDLen);
			Array.Clear(buf, UniResIDLen, 12);
			return IdMap.SearchLink(buf);
		}

		/// <summary>
		/// Not supported by this store, Msg is always null.
		/// </summary>
		public void ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg)
		{
			Msg = null;
		}

		/// <summary>
		/// Sets a comment to a language resource.
		/// </summary>
		/// <param name="TextID">The language resource the comment relates to</param>
		/// <param name="Comment">The comment text</param>
		/// <param name="Author">The comment is only relayed to the author or is seen by all surfers.</param>
		public void SetTextResComment(long TextID, string Comment, bool Author)
		{
		}

		/// <summary>
		/// Return all comments on a translated text
		/// </summary>
		/// <param name="TextID">The unique identifier of a (translated) text item</param>
		/// <returns>The comments</returns>
		public TextComment[] GetTextResComments(long TextID)
		{
			return new TextComment[0];
		}

		/// <summary>
		/// Closes any open file stream objects.
		/// </summary>
		public void ShutDown()
		{
			// The archive is closed before the index, under SyncRoot when Sync is set.
			if(Sync)
				lock(SyncRoot)
				{
					ArchiveShutdown();
					IdMap.Shutdown();
				}
			else
			{
				ArchiveShutdown();
				IdMap.Shutdown();
			}
		}

		
		/// <summary>
		/// Constructs a key from language resource item id and a culture id.
		/// </summary>
		/// <param name="guid">The resource item id.</param>
		/// <param name="lcid">The culture id.</param>
		/// <returns>The map key</returns>
		protected byte[] GetDistID(byte[] guid, int lcid)
		{
			return GetDistID(guid, lcid, false);
		}

		/// <summary>
		/// Constructs a key from language resource item id and a culture id.
		/// </summary>
		/// <param name="guid">The resource item id.</param>
		/// <param name="lcid">The culture id.</param>
		/// <returns>The map key</returns>
		protected byte[] GetDistID(byte[] guid, int lcid, bool seed)
		{
			// Map keys are 28 bytes: the 16-byte item id, then the culture id written at offset 16
			// by BufferFileBase.Store, then 8 zero bytes. A 16-byte guid is required, because only
			// bytes 0..15 are copied.
			byte[] buf = new byte[28];
			Buffer.BlockCopy(guid, 0, buf, 0, UniResIDLen);
			BufferFileBase.Store(lcid, buf, UniResIDLen);
			Array.Clear(buf, 20, 8);
			if(seed)
				buf[19]|=(byte)128;
			return buf;
		}

		/// <summary>
		/// Convenient access function to retrieve the lcid of the neutral/seed culture from
		/// a list of available languages.
		/// </summary>
		/// <param name="guid">A GUID without a language id</param>
		/// <returns>The id of the neutral culture in this list</returns>
		public int GetDefaultCultureID(byte[] guid)
		{
			if(Sync)
				lock(SyncRoot)
					return getDefaultCultureID(guid);
			else
				return getDefaultCultureID(guid);
		}

		private int getDefaultCultureID(byte[] guid)
		{
			byte[] item = GetDefaultDistID(guid);
			int iLen = item.Length;

			// A missing item starts the scan at the next key.
			IdMap.StartCategIter(item, true);

			ILinkData lnk;
			do
			{
				item = IdMap.NextKey(out lnk);
				// Keys of a length other than 28 are not culture entries of an item and are
				// skipped without being checked.
				if(item!=null && item.Length!=iLen)
				{
					continue;
				}
				else if(item!=null)
				{
					// Past the item's own keys there is no seed of it.
					int none = 0;
					if(!IsMatch(guid, 0, item, 0, UniResIDLen, ref none))
						break;
					byte c = item[19];
					// This is true only when bit 7 of byte 19 is set, meaning this culture entry
					// is the seed. Bit 7 is masked off before the lcid is read and restored
					// afterwards, because item is the key returned by the map.
					if((c | 128) == c)
					{
						item[19] = (byte)(item[19]&127);
						int lcid = BufferFileBase.Retrieve(item, UniResIDLen);
						item[19] = (byte)(item[19]|128);
						return lcid;
					}
				}
			} while(item!=null);
			// This returns -1 when no entry of the item with the same 28-byte length carries the
			// seed bit, including when the item does not exist.
			return -1;
		}

		protected byte[] GetDefaultDistID(byte[] guid)
		{
			byte[] buf = new byte[28];
			Buffer.BlockCopy(guid, 0, buf, 0, UniResIDLen);
			Array.Clear(buf, UniResIDLen, 12);
			return buf;
		}

		protected int GetCultureID(byte[] buf, int start, out bool seed)
		{
			// The seed flag is the high bit of the last culture byte. It is cleared for the read
			// so the returned lcid never includes it, and then set again, because the caller's
			// buffer is changed in place for the moment of the read.
			seed = (buf[start + UniResLCIDLen-1] & 127) != buf[start + UniResLCIDLen-1];
			if(seed)
			{
				buf[start + UniResLCIDLen-1] = (byte)(buf[start + UniResLCIDLen-1] & 127);
				int lcid = BufferFileBase.Retrieve(buf, start);
				buf[start + UniResLCIDLen-1] = (byte)(buf[start + UniResLCIDLen-1] | 128);
				return lcid;
			}
			else
				return BufferFileBase.Retrieve(buf, start);
		}

		protected static string GetExceptInfo(Exception e)
		{
			string buf="";
			// This walks the whole InnerException chain, outermost first, and returns an empty
			// string for null.
			for(;e!=null;e=e.InnerException)
			{
				buf+="Exception: "+e.GetType()+" caught!\r\n";
				buf+=e.Message+"\r\n"+e.Source+"\r\n"+e.StackTrace+"\r\n\r\n";
			}
			return buf;
		}

		/// <summary>
		/// Not supported by this store, Msg is always null.
		/// </summary>
		/// <param name="TextID">The translated text item unique identifier</param>
		/// <param name="Score">A user scoring</param>
		/// <param name="Comment">A user can make a comment while Scoring.</param>
		public void ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg)
		{
			Msg=null;
		}

		public decimal GetVoterScore(long TextID)
		{
			return -1;
		}

		public TextMonitor[] ListTextResMonitors()
		{
			return new TextMonitor[0];
		}

		public void SetTextResMonitor(long[] TextID, bool[] On)
		{
		}

		public void SetTextResSelection(long TextID, bool On)
		{
		}

		public abstract string[] FileExtensions { get; }

		public virtual void Process(string page, string culture, Hashtable currList, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref bool refresh, out DBMessages[] Msgs)
		{
			// Readers refuse every write. Writer subclasses override these.
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual ResPageFrame AddPageFrame(string PageName, int lcid, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual void AddTextResBlock(ResStrItem[] block, out DBMessages[] Msgs)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual void AddDataResBlock(ResBinItem[] block, out DBMessages[] Msgs)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual void AddDataRes(ResBinItemBase Item, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual void AddTextRes(ResStrItem Item, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual void AddTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		public virtual void InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		/// <summary>
		/// Insert a new translation text item into the store.
		/// </summary>
		/// <param name="Item">A text language resource item.</param>
		/// <param name="Msg">Diagnostics.</param>
		public virtual void InsertTextRes(ResStrItem Item, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		/// <summary>
		/// After the language resource item has its first localized translation it gets its on lanugage resource id.
		/// This value is the first used translation in the root language.
		/// </summary>
		/// <param name="Member">The resource content item.</param>
		/// <returns>The new resource id.</returns>
		public virtual string UpdateResID(ResItemBase Member)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		/// <summary>
		/// During update time the content type of a resource item may have been specified for the first time.
		/// </summary>
		/// <param name="guid">The resource id which has to be changed.</param>
		/// <param name="contentType">The values for ContentType and ContentTypeChaned are now provided.</param>
		/// <param name="Msg">Diagnostics</param>
		public virtual void SetContentType(byte[] guid, string contentType, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}

		/// <summary>
		/// Delete a row from the text language resource store.
		/// </summary>
		/// <param name="item">The primary key of the text page.</param>
		/// <param name="all">The whole personal page is deleted.</param>
		/// <param name="Msg">Diagnostics.</param>
		public virtual void RemoveItem(ResItemBase item, bool all, out DBMessages Msg)
		{
			throw new Exception("Not implemented, use the writer class!");
		}


		/// <summary>
		/// The semantic of this function depends on the underlying real persistence layer. Possibilites are:
		///  - A DBMS client: A DBMS client can communicate with the server in a transaction managed mode, then
		///    this function commits the transaction, and starts a new one, to enable safe non global load between to calls.
		///  - A Stream File system: This function may save stream file data onto the device, e.g. at larger intervals.
		/// </summary>
		public virtual void Commit()
		{
		}

		/// <summary>
		/// If some command atomicity is enabled, this methods performs a rollback to the state after the last commit.
		/// </summary>
		public virtual void Abort()
		{
		}

		/// <summary>
		/// Debugging
		/// </summary>
		/// <param name="indexfile"></param>
		/// <param name="datafile"></param>
		public void Print(string indexfile, string datafile)
		{
			StreamWriter wr = new StreamWriter(indexfile);
			wr.Write(IdMap.Print());
			wr.Close();
			wr = new StreamWriter(datafile);
			wr.Write(ArchivePrint());
			wr.Close();
		}

		protected bool isEnd  = false;
		protected Hashtable Pages = new Hashtable();
		protected string didxname, dataname;
		protected IndexTTree IdMap;

		private Hashtable	hiterators = new Hashtable();

		protected abstract string GetArchiveAt(long key);
		protected abstract byte[] GetArchiveDataAt(long key);
		protected abstract void SetArchiveAt(long key, string val, bool newKey);
		protected abstract void SetArchiveDataAt(long key, byte[] val, bool newKey);
		protected abstract void ArchiveRemoveAt(long key);
		protected abstract long ArchiveNextKey();
		protected abstract void ArchiveCommit();
		protected abstract void ArchiveAbort();
		protected abstract void ArchiveShutdown();
		protected abstract string ArchivePrint();
		protected abstract void backUp();

	}

}
