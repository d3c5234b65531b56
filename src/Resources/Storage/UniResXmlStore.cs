/*
 * Keeps localized resource texts in one in-memory XmlDocument and writes it back to a file on
 * Commit. The document has a dbroot root holding an indices section of map elements and a texts
 * section of block elements, and each block holds one item element per culture. Stores are opened
 * through Load, Initialize or LoadExisting, and reads query the document with XPath and turn item
 * nodes into ResStrItem or ResBinItem objects through getResItem. addTextRes adds each item
 * together with a map whose numeric key and absolute positional path point back at it, and
 * removeItem and UpdateIndices rewrite those paths when positions shift. Paging walks a cached,
 * sorted block list or a per-thread iterator, and public members take UniResStoreBase.SyncRoot
 * when Sync is set before calling their lower-case private versions.
 */
#define DEBUG
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using System.Linq;
using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Storage
{
	/// <summary>
	/// The fields below are cursors shared across calls, so one instance keeps one position for
	/// FirstItem/GetNextItem and one for paging, no matter which caller moved them last.
	/// </summary>
	public class UniResXmlStore : UniResStoreBase, IUniResStore
	{
		/// <summary>
		/// Index 0 is the only extension, and both the temporary name and the filename setter use
		/// it.
		/// </summary>
		private static string[] fexts = { ".xunires" };
		public string[] FileExtensions { get { return fexts; } }

		protected bool isEnd = false;
		public bool IsEnd
		{
			get { return isEnd; }
			set { isEnd = value; }
		}
		/// <summary>
		/// Reports false, so paging is done by this store's own GetNextPageFrame.
		/// </summary>
		public bool ExternPaging { get { return false; } }
		/// <summary>
		/// Always reads false and ignores any value set, so changes reach disk only through Commit
		/// or ShutDown.
		/// </summary>
		public bool AutoIdleCommit { get { return false; } set { } }

		private string _filename = "";
		protected string filename
		{
			get
			{
				// With no name given, the first tmp_N file that does not exist yet in the install
				// folder is used, where N counts up from 1.
				if (_filename == "")
				{
					// The path is joined with backslashes, so the name follows Windows path form.
					string location = this.GetInstallPath() + "\\" + "tmp_";
					int i = 0;
					do
					{
						// For the install folder the first candidate is <install>\tmp_1.xunires;
						// when that exists, tmp_2.xunires is tried, and so on until a free name is
						// found.
						_filename = location + (++i) + fexts[0];
					} while (File.Exists(_filename));
				}
				return _filename;
			}
			set
			{
				// The extension check ignores case, and the extension is appended only when it is
				// missing.
				if (value.ToLower().EndsWith(fexts[0]))
					_filename = value;
				else
					_filename = value + fexts[0];
			}
		}

		protected Hashtable Pages = new Hashtable();
		/// <summary>
		/// The whole store lives in this document. ShutDown sets it to null, and commit then does
		/// nothing.
		/// </summary>
		private XmlDocument xdb = null;
		/// <summary>
		/// Cursor of FirstItem/GetNextItem; getNextItem starts from it, so FirstItem has to run
		/// first.
		/// </summary>
		private XmlNode currNode = null;
		/// <summary>
		/// Position in ItemNodeList for paging; -1 before initPageFrames runs and after list mode
		/// hands out its last frame.
		/// </summary>
		private int currBlockIndex = -1;
		/// <summary>
		/// Cached block entries sorted by XmlStorageItemNode's ordering; null means not built yet.
		/// addTextRes, removeItem and abort keep it in step with the document.
		/// </summary>
		private List<XmlStorageItemNode> ItemNodeList = null;
		/// <summary>
		/// Maps a thread's hash code to the IResEnum handed to InitPageFrames on that thread; a
		/// thread with no entry pages in list mode.
		/// </summary>
		private Hashtable hiterators = new Hashtable();
		/// <summary>
		/// First iterator entry, taken in initPageFrames and consumed by the next getNextPageFrame
		/// call.
		/// </summary>
		private ResItemIndex first_ri = null;

		/// <summary>
		/// Number of new items Process gathers before each AddTextResBlock call.
		/// </summary>
		private int bulk_size = 100;

		public UniResXmlStore()
		{
			xdb = null;
		}
		public UniResXmlStore(XmlDocument xdoc)
		{
			xdb = xdoc;
		}
		public UniResXmlStore(XmlDocument xdoc, string fname)
		{
			xdb = xdoc;
			// Goes through the setter, so the extension is appended when it is missing.
			this.filename = fname;
		}

		public void SetSchema(string schema)
		{
		}

		/// <summary>
		/// Throws from XmlDocument.Load when the file is missing or not well-formed. The cultures
		/// are set before the name and the load.
		/// </summary>
		public static UniResXmlStore Load(string fname, System.Globalization.CultureInfo[] cultureOps)
		{
			XmlDocument xdoc = new XmlDocument();
			// Setting the resolver to null keeps external DTDs and entities from being fetched
			// while the file loads.
			xdoc.XmlResolver = null;
			UniResXmlStore db = new UniResXmlStore(xdoc);
			db.SetCultures(cultureOps);
			db.filename = fname;
			// Loads from db.filename, which carries the extension the setter appended.
			xdoc.Load(db.filename);
			return db;
		}

		/// <summary>
		/// Builds the empty skeleton in memory only; nothing is written until Commit or ShutDown.
		/// </summary>
		public static UniResXmlStore Initialize(string fname, System.Globalization.CultureInfo[] cultureOps)
		{
			XmlDocument xdoc = new XmlDocument();
			UniResXmlStore db = new UniResXmlStore(xdoc);
			db.SetCultures(cultureOps);
			db.filename = fname;
			// The two sections every XPath query here starts from: indices for key maps and texts
			// for blocks.
			xdoc.LoadXml("<dbroot><indices></indices><texts></texts></dbroot>");
			return db;
		}

		public static UniResXmlStore LoadExisting(string fname, System.Globalization.CultureInfo[] cultureOps)
		{
			// The store's file is the name with its extension added where it is missing.
			if (!File.Exists(new UniResXmlStore(null, fname).filename))
				return UniResXmlStore.Initialize(fname, cultureOps);
			else
				return Load(fname, cultureOps);
		}

		/// <summary>
		/// Accepts any login string and reports no error.
		/// </summary>
		public LoginStatus LoginStore(string LoginStr)
		{
			return new LoginStatus() { Err = "" };
		}

		public LoginStatus ResetAccount(string LoginStr)
		{
			return new LoginStatus() { Err = "" };
		}

		public void ChangeOnlineStatus(OnlineStatus status)
		{
		}

		public void SyncClient(SoapHttpClientProtocol client)
		{
		}

		public void SetProjects(ProjectInfo[] projects, bool Append)
		{
		}

		public ProjectInfo UpdateProject(ProjectInfo Project, out DBMessages Msg)
		{
			Msg = null;
			return null;
		}

		public ProjectInfo[] ListProjects(bool IncludeGlobal, out bool AddProject)
		{
			AddProject = false;
			return null;
		}

		public long[] ListContextSubscription()
		{
			return new long[0];
		}

		public void UpdateContext(bool InclGlobal, out DBMessages msg)
		{
			msg = null;
		}

		public void UpdateContextSubscription(bool Add, out DBMessages msg)
		{
			msg = null;
		}

		public void SetCultureFilter(int[] lcids)
		{
		}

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
		/// The page argument is not used; the culture is matched as the attribute string.
		/// </summary>
		public bool ItemExists(int lcid, string ResID, string page)
		{
			XmlNodeList nlist;

			// True when the block with this guid has an item for this culture.
			nlist = xdb.SelectNodes("/dbroot/texts/block[@guid='" + ResID + "']/item[@lcid='" + lcid + "']");
			return (nlist != null && nlist.Count > 0);
		}

		public int ItemCount(int lcid)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return itemCount(lcid);
				}
			}
			else
				return itemCount(lcid);
		}

		/// <summary>
		/// A culture of -1 counts every item. With two blocks each holding items for 1033 and 1031,
		/// itemCount(-1) is 4 and itemCount(1033) is 2.
		/// </summary>
		private int itemCount(int lcid)
		{
			XmlNode text_node;
			XmlNodeList nlist;
			int cnt;

			cnt = 0;
			text_node = xdb.SelectSingleNode("/dbroot/texts");
			foreach (XmlNode bn in text_node.ChildNodes)
			{
				// Text and other non-block children of texts are skipped.
				if (bn.LocalName != "block")
					continue;
				nlist = bn.SelectNodes(lcid == -1 ? "item" : "item[@lcid='" + lcid + "']");
				cnt += nlist.Count;
			}

			return cnt;
		}

		public ResItemBase FirstItem(out byte[] resid)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return firstItem(out resid);
				}
			}
			else
				return firstItem(out resid);
		}

		/// <summary>
		/// Resets the cursor to the start. If the first block has no item element, null comes back
		/// without looking at later blocks.
		/// </summary>
		private ResItemBase firstItem(out byte[] resid)
		{
			XmlNode block;
			XmlNode item_node;

			block = this.xdb.SelectSingleNode("/dbroot/texts/block[1]");
			item_node = block == null ? null : block.SelectSingleNode("item[1]");
			// Skips ahead past items of non-text blocks, so the first item returned is always
			// text.
			currNode = nextTextNode(item_node);
			resid = null;
			if (currNode == null)
				return null;
			return getResItem(currNode, out resid);
		}

		/// <summary>
		/// Skips text and other nodes and returns the next element sibling with the same local
		/// name, or null if there is none.
		/// </summary>
		private XmlNode nextSibling(XmlNode n)
		{
			string name = n.LocalName;
			
			n = n.NextSibling;
			while (n != null)
			{
				if (n.NodeType == XmlNodeType.Element && n.LocalName == name)
					break;
				n = n.NextSibling;
			}

			return n;
		}

		/// <summary>
		/// Mirror of nextSibling, walking backward to the previous element with the same local
		/// name.
		/// </summary>
		private XmlNode prevSibling(XmlNode n)
		{
			string name = n.LocalName;
			
			n = n.PreviousSibling;
			while (n != null)
			{
				if (n.NodeType == XmlNodeType.Element && n.LocalName == name)
					break;
				n = n.PreviousSibling;
			}

			return n;
		}
		
		/// <summary>
		/// Returns the first item at or after ni whose block's content type is text, moving on to
		/// the following blocks as needed. It returns null when none is left.
		/// </summary>
		private XmlNode nextTextNode(XmlNode ni)
		{
			XmlAttribute ct_attr;
			XmlNode block;

			if (ni == null)
				return null;
			block = ni.ParentNode;
			while (true)
			{
				// The parent is read again on each pass because ni may have moved into a later
				// block.
				ct_attr = ni.ParentNode.Attributes["content-type"];
				// A missing content-type counts as text.
				if (ct_attr == null || ct_attr.Value.ToLower().StartsWith("text/"))
				{
					break;
				}
				ni = nextSibling(ni);
				if (ni == null)
				{
					block = nextSibling(block);
					if (block == null)
						return null;
					ni = block.SelectSingleNode("item[1]");
				}
			}

			return ni;
		}

		/// <summary>
		/// Needs the block's guid attribute and the item's lcid, seed and key attributes, and
		/// throws when any is missing. The content type and timestamps come from the block, not the
		/// item.
		/// </summary>
		private ResItemBase getResItem(XmlNode ni, out byte[] resid)
		{
			XmlNode block = ni.ParentNode;
			XmlNode data_node = ni.SelectSingleNode("data");
			XmlNode note_node = ni.SelectSingleNode("note");
			XmlAttribute ct_attr = ni.ParentNode.Attributes["content-type"];
			ResItemBase bi = null;
			string guid = block.Attributes["guid"].Value;
			int LocID = Int32.Parse(ni.Attributes["lcid"].Value);
			bool seed = ni.Attributes["seed"].Value == "true";
			// The guid attribute is hex text; it is decoded to bytes so the distinct id can be
			// packed.
			byte[] _guid = Utils.HexDecode(guid);

			// resid packs the guid bytes, the culture and the seed flag as GetDistID lays them
			// out.
			resid = GetDistID(_guid, LocID, seed);

			if (ct_attr == null || ct_attr.Value.ToLower().StartsWith("text/"))
			{
				// A missing content type or one starting with "text/" gives a string item; any
				// other type gives a binary item decoded from Base64.
				bi = new ResStrItem();
				(bi as ResStrItem).InitText(getNodeText(data_node));
				(bi as ResStrItem).Seed = seed;
			}
			else
			{
				bi = new ResBinItem();
				(bi as ResBinItem).InitData(getNodeData(data_node));
				(bi as ResBinItem).Seed = seed;
			}
			if (ct_attr != null)
			{
				bi.ContentType = ct_attr.Value.ToLower();
				// The flag is cleared so that an item just read does not make AddTextResBlock call
				// SetContentType when it is stored again.
				bi.ContentTypeChanged = false;
			}
			if (ni.ParentNode.Attributes["created"] != null)
				bi.CreateAt = new DateTime(Int64.Parse(ni.ParentNode.Attributes["created"].Value), DateTimeKind.Utc).ToUniversalTime();
			if (ni.ParentNode.Attributes["last-modified"] != null)
				bi.LastModified = new DateTime(Int64.Parse(ni.ParentNode.Attributes["last-modified"].Value), DateTimeKind.Utc).ToUniversalTime();
			if (ni.ParentNode.Attributes["last-access"] != null)
				bi.LastAccess = new DateTime(Int64.Parse(ni.ParentNode.Attributes["last-access"].Value), DateTimeKind.Utc).ToUniversalTime();
			if (ni.ParentNode.Attributes["encoding-seq"] != null)
				bi.EncodingSeq = ni.ParentNode.Attributes["encoding-seq"].Value;
			bi.ID = guid;
			bi.LocID = LocID;
			bi.ArchiveKey = Int64.Parse(ni.Attributes["key"].Value);
			bi.Note = getNodeText(note_node);

			return bi;
		}

		/// <summary>
		/// Same reading as getResItem but fills an object the caller already has. itm has to be a
		/// ResStrItem for a text block and a ResBinItem otherwise, because the as cast gives null
		/// for the other type.
		/// </summary>
		private void updateResItem(XmlNode ni, ResItemBase itm)
		{
			XmlNode block = ni.ParentNode;
			XmlNode data_node = ni.SelectSingleNode("data");
			XmlNode note_node = ni.SelectSingleNode("note");
			XmlAttribute ct_attr = ni.ParentNode.Attributes["content-type"];
			string guid = block.Attributes["guid"].Value;
			int LocID = Int32.Parse(ni.Attributes["lcid"].Value);
			bool seed = ni.Attributes["seed"].Value == "true";
			byte[] _guid = Utils.HexDecode(guid);
			byte[] distID = GetDistID(_guid, LocID, seed);

			if (ct_attr == null || ct_attr.Value.ToLower().StartsWith("text/"))
			{
				(itm as ResStrItem).InitText(getNodeText(data_node));
				(itm as ResStrItem).Seed = seed;
			}
			else
			{
				(itm as ResBinItem).InitData(getNodeData(data_node));
				(itm as ResBinItem).Seed = seed;
			}
			if (ct_attr != null)
				itm.ContentType = ct_attr.Value.ToLower();
			if (ni.ParentNode.Attributes["created"] != null)
				itm.CreateAt = new DateTime(Int64.Parse(ni.ParentNode.Attributes["created"].Value), DateTimeKind.Utc).ToUniversalTime();
			if (ni.ParentNode.Attributes["last-modified"] != null)
				itm.LastModified = new DateTime(Int64.Parse(ni.ParentNode.Attributes["last-modified"].Value), DateTimeKind.Utc).ToUniversalTime();
			if (ni.ParentNode.Attributes["last-access"] != null)
				itm.LastAccess = new DateTime(Int64.Parse(ni.ParentNode.Attributes["last-access"].Value), DateTimeKind.Utc).ToUniversalTime();
			if (ni.ParentNode.Attributes["encoding-seq"] != null)
				itm.EncodingSeq = ni.ParentNode.Attributes["encoding-seq"].Value;
			itm.ID = guid;
			itm.LocID = LocID;
			itm.ArchiveKey = Int64.Parse(ni.Attributes["key"].Value);
			itm.Note = getNodeText(note_node);
		}
		
		/// <summary>
		/// Returns only the first CDATA child and turns the stored marker back into "]]&gt;"; an
		/// element without CDATA gives "". n itself must not be null.
		/// </summary>
		private string getNodeText(XmlNode n)
		{
			foreach (XmlNode cn in n.ChildNodes)
			{
				if (cn.NodeType == XmlNodeType.CDATA)
				{
					return cn.Value.Replace("]_]_>_", "]]>");
				}
			}
			return "";
		}

		/// <summary>
		/// Trims the CDATA text and decodes it as Base64, so malformed content throws
		/// FormatException. An element without CDATA gives null.
		/// </summary>
		private byte[] getNodeData(XmlNode n)
		{
			string str;

			foreach (XmlNode cn in n.ChildNodes)
			{
				if (cn.NodeType == XmlNodeType.CDATA)
				{
					str = cn.Value.Replace("]_]_>_", "]]>").Trim();
					return Convert.FromBase64String(str);
				}
			}
			return null;
		}

		public ResItemBase GetNextItem(out byte[] resid)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return getNextItem(out resid);
				}
			}
			else
				return getNextItem(out resid);
		}

		/// <summary>
		/// Steps forward from currNode. When the current block runs out it moves to the first item
		/// of the next block, and it returns null at the end of the texts.
		/// </summary>
		private ResItemBase getNextItem(out byte[] resid)
		{
			// Needs currNode to be set by FirstItem or an earlier GetNextItem.
			XmlNode ni = nextSibling(currNode);
			resid = null;

			if (ni == null)
			{
				XmlNode block = currNode.ParentNode;
				while (true)
				{
					block = nextSibling(block);
					if (block == null)
						return null;
					// Blocks with no item element are passed over until one with an item is found.
					ni = block.SelectSingleNode("item[1]");
					if (ni != null)
						break;
				}
			}
			// nextTextNode may go on past non-text items into later blocks before the item is
			// read.
			currNode = nextTextNode(ni);
			return getResItem(currNode, out resid);
		}

		/// <summary>
		/// Looks up by the item's ID and LocID and returns a new object; the argument is not
		/// changed.
		/// </summary>
		public ResStrItem GetText(ResItemBase itm)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return getText(itm.ID, itm.LocID);
				}
			}
			else
				return getText(itm.ID, itm.LocID);
		}
		
		/// <summary>
		/// Unlike GetText, fills the given item in place and leaves it unchanged when no match
		/// exists.
		/// </summary>
		public void LookupText(ResStrItem itm)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					lookupText(itm);
				}
			}
			else
				lookupText(itm);
		}

		/// <summary>
		/// Culture 0 picks the block's seed item whatever its culture. The result is cast to
		/// ResStrItem, so a non-text block throws InvalidCastException.
		/// </summary>
		private ResStrItem getText(string strguid, int lcid)
		{
			XmlNode ni;

			if (lcid != 0)
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + strguid + "']/item[@lcid='" + lcid + "']");
			else
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + strguid + "']/item[@seed='true']");
			if (ni == null)
				return null;
			byte[] resid;
			return (ResStrItem)getResItem(ni, out resid);
		}

		private void lookupText(ResStrItem itm)
		{
			XmlNode ni;

			if (itm.LocID != 0)
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + itm.ID + "']/item[@lcid='" + itm.LocID + "']");
			else
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + itm.ID + "']/item[@seed='true']");
			if (ni == null)
				return;
			updateResItem(ni, itm);
		}

		public ResItemBase GetData(ResItemBase itm)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return getData(itm.ID, itm.LocID);
				}
			}
			else
				return getData(itm.ID, itm.LocID);
		}
		
		public void LookupData(ResItemBase itm)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					lookupData(itm);
				}
			}
			else
				lookupData(itm);
		}

		/// <summary>
		/// Same lookup as getText, but the result keeps the type getResItem chose, string or
		/// binary.
		/// </summary>
		private ResItemBase getData(string strguid, int lcid)
		{
			XmlNode ni;

			if (lcid != 0)
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + strguid + "']/item[@lcid='" + lcid + "']");
			else
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + strguid + "']/item[@seed='true']");
			if (ni == null)
				return null;
			byte[] resid;
			return getResItem(ni, out resid);
		}
		private void lookupData(ResItemBase itm)
		{
			XmlNode ni;

			if (itm.LocID != 0)
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + itm.ID + "']/item[@lcid='" + itm.LocID + "']");
			else
				ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + itm.ID + "']/item[@seed='true']");
			if (ni == null)
				return;
			updateResItem(ni, itm);
		}

		/// <summary>
		/// Passes -1 as the project id to the two-argument overload.
		/// </summary>
		public ResStrItem GetAltTexts(long TextID)
		{
			return GetAltTexts(TextID, -1);
		}

		public ResStrItem GetAltTexts(long TextID, long projectId)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return getAltTexts(TextID, projectId);
				}
			}
			else
				return getAltTexts(TextID, projectId);
		}

		/// <summary>
		/// Always returns null.
		/// </summary>
		private ResStrItem getAltTexts(long TextID, long projectId)
		{
			return null;
		}

		/// <summary>
		/// Uses culture 0, which lists each block's seed item.
		/// </summary>
		public Hashtable GetItemList(ResPageFrame page, out Hashtable multiples)
		{
			return GetItemList(page, 0, out multiples);
		}
		public Hashtable GetItemList(ResPageFrame page, int lcid, out Hashtable multiples)
		{
			Hashtable hlist;

			multiples = new Hashtable();
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					// The multiples table made above is replaced by the one getItemList returns.
					hlist = getItemList(page, lcid, true, out multiples, true);
				}
			}
			else
			{
				hlist = getItemList(page, lcid, true, out multiples, true);
			}

			return hlist;
		}
		public Hashtable GetTextList(ResPageFrame page, out Hashtable multiples)
		{
			return GetTextList(page, 0, out multiples);
		}
		public Hashtable GetTextList(ResPageFrame page, int lcid, out Hashtable multiples)
		{
			Hashtable hlist;

			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					hlist = getItemList(page, lcid, true, out multiples, false);
				}
			}
			else
			{
				hlist = getItemList(page, lcid, true, out multiples, false);
			}

			return hlist;
		}
		/// <summary>
		/// Calls getItemList with istext false, so every call throws.
		/// </summary>
		public Hashtable GetDataList(ResPageFrame page, out Hashtable multiples)
		{
			return GetDataList(page, 0, out multiples);
		}
		public Hashtable GetDataList(ResPageFrame page, int lcid, out Hashtable multiples)
		{
			Hashtable hlist;

			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					hlist = getItemList(page, lcid, false, out multiples, false);
				}
			}
			else
			{
				hlist = getItemList(page, lcid, false, out multiples, false);
			}

			return hlist;
		}

		/// <summary>
		/// Without an iterator for this thread it scans the cached blocks whose guid lies in the
		/// page's range. With one, it walks the iterator from page.lowid. Results are keyed by text
		/// id, and SeqNo numbers them in the order they were added.
		/// </summary>
		private Hashtable getItemList(ResPageFrame page, int lcid, bool istext, out Hashtable multiples, bool includeAll = false)
		{
			// Only text can be listed; requests for binary data throw.
			if (!istext)
				throw new Exception("binary data can not be handled by xml store...");

			IResEnum iter = hiterators[Thread.CurrentThread.GetHashCode()] as IResEnum;

			string lowguid = Utils.HexEncode(page.lowid);
			string highguid = page.highid != null ? Utils.HexEncode(page.highid) : "";
			multiples = new Hashtable();
			Hashtable hlist = new Hashtable();
			// The texts section; only the iterator branch below uses it.
			XmlNodeList nlist = this.xdb.SelectNodes("/dbroot/texts");
			int seqNo = 0;
			if (iter == null)
			{
				List<XmlStorageItemNode> curNodeList = new List<XmlStorageItemNode>();
				// Built on the first call in list mode from every block, not only those in range,
				// so later calls can filter the cached copy.
				if (ItemNodeList == null)
				{
					ItemNodeList = new List<XmlStorageItemNode>();
					XmlNode block = this.xdb.SelectSingleNode("/dbroot/texts/block[1]");
					while (block != null)
					{
						string guid = block.Attributes["guid"].Value;
						XmlStorageItemNode entry = new XmlStorageItemNode();
						entry.guid = guid;
						entry.node = block;
						// Keeps blocks whose guid falls between the page bounds, both ends
						// inclusive. The hex strings are compared as strings, and an empty high
						// bound leaves the range open-ended.
						if ((string.Compare(lowguid, guid) <= 0) &&
							(highguid == "" || string.Compare(highguid, guid) >= 0))
							curNodeList.Add(entry);
						ItemNodeList.Add(entry);
						block = nextSibling(block);
					}

					// This sort fixes the order in which SeqNo is handed out.
					curNodeList.Sort();
					ItemNodeList.Sort();
				}
				else
				{
					// Once the cached list exists, the range is taken from it by the same
					// comparison, so a bound whose block was removed still holds.
					for (int i = 0; i < ItemNodeList.Count; i++)
					{
						XmlStorageItemNode entry = ItemNodeList[i];
						string guid = entry.node.Attributes["guid"].Value;
						if ((string.Compare(lowguid, guid) <= 0) &&
							(highguid == "" || string.Compare(highguid, guid) >= 0))
							curNodeList.Add(entry);
					}
				}
				for (int bi = 0; bi < curNodeList.Count; bi++)
				{
					bool seed = false;

					XmlStorageItemNode entry = curNodeList[bi];
					XmlNode item_node;
					if (lcid == 0)
					{
						// Culture 0 selects each block's seed item, whatever its actual culture.
						item_node = entry.node.SelectSingleNode("item[@seed='true']");
						seed = true;
					}
					else
					{
						item_node = entry.node.SelectSingleNode("item[@lcid='" + lcid + "']");
						if (item_node != null)
							seed = item_node.Attributes["seed"] != null && item_node.Attributes["seed"].Value == "true";
					}
					if (item_node == null)
						continue;
					byte[] resid;
					ResStrItem ri = getResItem(item_node, out resid) as ResStrItem;
					// The culture name is taken from the item's own LocID. An id the system does
					// not know makes the CultureInfo constructor throw.
					System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo(ri.LocID);
					ri.Culture = Culture.Name;
					ri.Editable = true;
					ri.Modified = false;
					ri.Seed = seed;
					ri.SeqNo = seqNo++;
					hlist[ri.ID] = ri;
				}
			}
			else
			{
				ResItemIndex ri = new ResItemIndex();
				ri.resid = page.lowid;
				// StartAt positions the iterator at the page's low id; when it fails the list is
				// empty.
				if (!iter.StartAt(ref ri, true))	// the guid under the blockid
					return hlist;
				do
				{
					string guid = Utils.HexEncode(ri.resid);
					// The given culture is used literally, so with culture 0 only items stored
					// with lcid 0 match here.
					XmlNode item_node = nlist[0].SelectSingleNode("block[@guid='" + guid + "']/item[@lcid='" + lcid + "']/data");
					if (item_node == null)
						continue;
					// data's parent is the item and its parent is the block, which holds the
					// content type.
					XmlAttribute ct_attr = item_node.ParentNode.ParentNode.Attributes["content-type"];
					if (ct_attr != null && !ct_attr.Value.StartsWith("text/"))
						continue;

					bool seed = false;
					XmlAttribute seed_attr;
					if (lcid == 0)
						seed = true;
					else
					{
						seed_attr = item_node.ParentNode.Attributes["seed"];
						seed = seed_attr != null && seed_attr.Value == "true";
					}
					ResStrItem ri2 = new ResStrItem();
					ri2.ID = guid;
					// The culture here comes from the argument, not from the stored item.
					System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo(lcid);
					ri2.InitText(getNodeText(item_node));
					XmlNode noteNode = item_node.ParentNode.SelectSingleNode("note");
					if (noteNode != null)
						ri2.Note = getNodeText(noteNode);
					ri2.Culture = Culture.Name;
					ri2.LocID = lcid;
					ri2.Editable = true;
					ri2.Modified = false;
					ri2.Seed = seed;
					// The score comes from the iterator's entry for this guid.
					ri2.Score = ri.score;
					ri2.SeqNo = seqNo++;
					hlist[ri2.ID] = ri2;
				} while (iter.NextItem(ref ri));
			}

			return hlist;
		}

		public StoreMatchState InitPageFrames(IResEnum iter)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return initPageFrames(iter);
				}
			}
			else
			{
				return initPageFrames(iter);
			}
		}
		
		private StoreMatchState initPageFrames(IResEnum iter)
		{
			XmlNodeList nlist;

			// Iterators are stored per thread, keyed by the current thread's hash code, so
			// getItemList and getNextPageFrame on the same thread pick up this iterator.
			hiterators[Thread.CurrentThread.GetHashCode()] = iter;
			// Rebuilding the list and resetting the index restarts paging from the first block.
			currBlockIndex = 0;
			ItemNodeList = new List<XmlStorageItemNode>();
			XmlStorageItemNode entry;
			// Only blocks that have a seed item in the seed culture become pages. Blocks without
			// one are left out of paging.
			nlist = xdb.SelectNodes("/dbroot/texts/block/item[@lcid='" + SeedLCID + "' and @seed='true']/..");
			foreach (XmlNode bn in nlist)
			{
				entry = new XmlStorageItemNode();
				entry.guid = bn.Attributes["guid"].Value;
				entry.node = bn;
				ItemNodeList.Add(entry);
			}
			ItemNodeList.Sort();

			// With no matching block, paging ends at once and no iterator entry is taken.
			if (ItemNodeList.Count == 0)
				return StoreMatchState.SM_ITEMEND;
			// Moves the index to the first block that has text.
			nextTextNode(ref currBlockIndex);
			if (iter != null)
				first_ri = iter.GetFirst();

			return StoreMatchState.SM_READY;
		}

		/// <summary>
		/// Advances gidx to the next block that has at least one text item. Blocks with only binary
		/// items are skipped, and gidx equals Count when no such block is left.
		/// </summary>
		private void nextTextNode(ref int gidx)
		{
			while (gidx < ItemNodeList.Count)
			{
				XmlStorageItemNode entry = ItemNodeList[gidx];
				XmlNode n = entry.node.SelectSingleNode("item[1]");
				do
				{
					// The content type is read from the block, not from each item.
					XmlAttribute ct_attr = entry.node.Attributes["content-type"];
					if (ct_attr == null || ct_attr.Value.ToLower().StartsWith("text/"))
					{
						return;
					}
					n = nextSibling(n);
				} while (n != null);
				gidx += 1;
			}
		}

		/// <summary>
		/// name is always null.
		/// </summary>
		public bool GetNextPageFrame(int MaxItems, out ResPageFrame page, out string name, Nullable<bool> textOnly = null)
		{
			name = null;

			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return getNextPageFrame(MaxItems, out page, textOnly);
				}
			}
			else
				return getNextPageFrame(MaxItems, out page, textOnly);
		}

		/// <summary>
		/// In list mode, with MaxItems 3 and five text blocks, the first call takes blocks 0 to 2,
		/// sets lowid to block 0's guid and highid to block 2's, and returns true with the index at
		/// 3. The second call takes blocks 3 and 4; the count stops at 2, so highid stays null, and
		/// it returns false with the index set to -1.
		/// </summary>
		private bool getNextPageFrame(int MaxItems, out ResPageFrame page, Nullable<bool> TextOnly = null)
		{
			ResItemIndex ri = null;
			int itemCount;
			bool findFirst;
			page = new ResPageFrame();
			XmlAttribute ct_attr = null;

			IResEnum iter = hiterators[Thread.CurrentThread.GetHashCode()] as IResEnum;

			// Paging is set up lazily on the first call if InitPageFrames was not called.
			if (ItemNodeList == null)
				initPageFrames(iter);
			page.lowid = null;
			page.highid = null;
				// Reaching the end of the list returns false without filling the page, so the
				// caller has to treat false as "no further frame".
				if (currBlockIndex == ItemNodeList.Count)
					return false;
			if (iter == null)
			{
				XmlStorageItemNode entry = ItemNodeList[currBlockIndex++];
				nextTextNode(ref currBlockIndex);
				itemCount = 1;
				page.lowid = Utils.HexDecode(entry.node.Attributes["guid"].Value);
				// With MaxItems 1 the single block is both ends of the frame.
				if (itemCount == MaxItems)
					page.highid = Utils.HexDecode(entry.node.Attributes["guid"].Value);
				while (itemCount < MaxItems && currBlockIndex < ItemNodeList.Count)
				{
					entry = ItemNodeList[currBlockIndex++];
					nextTextNode(ref currBlockIndex);
					itemCount++;
					if (itemCount == MaxItems)
						page.highid = Utils.HexDecode(entry.node.Attributes["guid"].Value);
				}

				// In list mode false means this frame reached the end. currBlockIndex is set to -1 so
				// that the next call does not read past the list.
				if (currBlockIndex == ItemNodeList.Count)
				{
					currBlockIndex = -1;
					return false;
				}
				else
					return true;
			}
			else
			{
				// In iterator mode only entries whose block has a seed item count, and entries
				// whose data has a non-text content type are skipped.
				itemCount = 0;
				findFirst = true;
				// The iterator's first entry was taken in initPageFrames and is not repeated by
				// NextItem, so it is counted here once and then cleared.
				if (first_ri != null)
				{
					string g = Utils.HexEncode(first_ri.resid);
					XmlNode item_node = xdb.DocumentElement.SelectSingleNode("texts/block[@guid='" + g + "']/item[@seed='true']");
					if (item_node != null)
					{
						itemCount++;
						page.lowid = first_ri.resid;
						findFirst = false;
					}
					first_ri = null;
				}
				while (iter.NextItem(ref ri))
				{
					string g = Utils.HexEncode(ri.resid);
					XmlNode item_node = xdb.DocumentElement.SelectSingleNode("texts/block[@guid='" + g + "']/item[@seed='true']");
					if (item_node == null)
						continue;
					// Here the content type is read from the data element, while other lookups
					// read it from the block.
					ct_attr = item_node.SelectSingleNode("data/@content-type") as XmlAttribute;
					if (ct_attr != null && !ct_attr.Value.StartsWith("text/"))
						continue;

					if (findFirst)
					{
						page.lowid = ri.resid;
						findFirst = false;
					}
					itemCount++;
					if (itemCount == MaxItems)
					{
						page.highid = ri.resid;
						// A full frame returns true. When the iterator runs out first it returns
						// false, with lowid possibly set and highid still null.
						return true;
					}
				}
				return false;
			}
		}
		
		/// <summary>
		/// Always returns null with no message.
		/// </summary>
		public ResPageFrame AddPageFrame(string PageName, int lcid, out DBMessages Msg)
		{
			Msg = null;
			return null;
		}

		public ResItemBase[] CultureListItems(ResItemBase itm)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return cultureListItems(itm.ID);
				}
			}
			else
				return cultureListItems(itm.ID);

		}
		/// <summary>
		/// Returns every item of the block, text or binary, each with its culture name filled in;
		/// an unknown guid gives an empty array.
		/// </summary>
		private ResItemBase[] cultureListItems(string resID)
		{
			List<ResItemBase> rilist = new List<ResItemBase>();
			XmlNode block = this.xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + resID + "']");
			if (block == null) return rilist.ToArray();
			XmlNodeList nlist = block.SelectNodes("item");
			byte[] resid;
			foreach (XmlNode n in nlist)
			{
				ResItemBase ri = getResItem(n, out resid);
				System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo(ri.LocID);
				ri.Culture = Culture.Name;
				ri.Editable = true;
				ri.Modified = false;
				rilist.Add(ri);
			}
			return rilist.ToArray();
		}

		private long getItemKey(XmlNode node)
		{
			return Int64.Parse(node.Attributes["key"].Value);
		}

		/// <summary>
		/// For the first item of the second block this gives
		/// "/dbroot[1]/texts[1]/block[2]/item[1]", the form stored in map paths.
		/// </summary>
		private string getNodePath(XmlNode node)
		{
			string path = getNodeID(node);
			XmlNode N = node.ParentNode;
			// Climbs until it reaches the document itself, so the result is an absolute path
			// starting at the root element.
			while (N != xdb)
			{
				path = getNodeID(N) + "/" + path;
				N = N.ParentNode;
			}
			path = "/" + path;

			return path;
		}

		/// <summary>
		/// Builds a 1-based XPath step from the node's position among same-named siblings, such as
		/// "block[3]".
		/// </summary>
		private string getNodeID(XmlNode node)
		{
			int cnt = 1;
			string name = node.LocalName;
			while (node != null)
			{
				// prevSibling only returns elements with the same name, so each step it takes adds
				// one to the count.
				node = prevSibling(node);
				if (node != null && node.LocalName == name)
					cnt += 1;
			}

			return name + "[" + cnt + "]";
		}

		public void ChangeTextStatus(long TextID, bool Accept, out DBMessages Msg)
		{
			Msg = null;
		}

		/// <summary>
		/// Finds the item through its map's stored path and replaces the first CDATA of its note.
		/// An unknown key, or a path that no longer selects a node, does nothing.
		/// </summary>
		public void SetTextResComment(long TextID, string Comment, bool Author)
		{
			XmlNode key_node = xdb.SelectSingleNode("/dbroot/indices/map[@key='" + TextID + "']");
			if (key_node == null)
				return;
			string path = key_node.Attributes["path"].Value;
			XmlNode item_node = xdb.SelectSingleNode(path);
			if (item_node != null)
			{
				XmlNode note_node = item_node.SelectSingleNode("note");
				foreach (XmlNode cnode in note_node.ChildNodes)
				{
					if (cnode.NodeType == XmlNodeType.CDATA)
					{
						cnode.Value = Comment;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Returns at most one comment, the note's first CDATA text as stored.
		/// </summary>
		public TextComment[] GetTextResComments(long TextID)
		{
			XmlNode key_node = xdb.SelectSingleNode("/dbroot/indices/map[@key='" + TextID + "']");
			if (key_node == null)
				return new TextComment[0];
			string path = key_node.Attributes["path"].Value;
			XmlNode item_node = xdb.SelectSingleNode(path);
			if (item_node != null)
			{
				XmlNode note_node = item_node.SelectSingleNode("note");
				foreach (XmlNode cnode in note_node.ChildNodes)
				{
					if (cnode.NodeType == XmlNodeType.CDATA)
					{
						TextComment c = new TextComment();
						c.CmtText = cnode.Value;
						return new TextComment[] { c };
					}
				}
			}
			return new TextComment[0];
		}

		/// <summary>
		/// Takes the lock whatever Sync is. After it the document is null, so a second ShutDown
		/// returns at once.
		/// </summary>
		public void ShutDown()
		{
			if (xdb == null)
				return;
			lock (UniResStoreBase.SyncRoot)
			{
				commit();
				this.xdb = null;
			}
		}

		/// <summary>
		/// Packs without the seed bit.
		/// </summary>
		protected byte[] GetDistID(byte[] guid, int lcid)
		{
			return GetDistID(guid, lcid, false);
		}
		/// <summary>
		/// Packs a 28-byte distinct id: bytes 0-15 hold the guid, bytes 16-19 the culture id and
		/// bytes 20-27 stay zero. A seed item also sets the top bit of byte 19.
		/// </summary>
		protected byte[] GetDistID(byte[] guid, int lcid, bool seed)
		{
			byte[] buf = new byte[28];
			// Copies UniResIDLen bytes of the guid, so the guid array must have at least that
			// many.
			Buffer.BlockCopy(guid, 0, buf, 0, UniResIDLen);
			Utils.StoreInt(lcid, buf, UniResIDLen);
			Array.Clear(buf, 20, 8);
			if (seed)
				buf[19] |= 0x80;
			return buf;
		}

		public int GetDefaultCultureID(byte[] guid)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					return getDefaultCultureID(guid);
				}
			}
			else
				return getDefaultCultureID(guid);
		}

		/// <summary>
		/// Reads only the first 16 bytes of guid, so a full 28-byte distinct id can be passed.
		/// Returns -1 when the block has no seed item.
		/// </summary>
		private int getDefaultCultureID(byte[] guid)
		{
			string strguid = Utils.HexEncode(guid, 0, 16);
			XmlNode ni = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + strguid + "']/item[@seed='true']");
			if (ni == null)
				return -1;
			return Int32.Parse(ni.Attributes["lcid"].Value);
		}

		/// <summary>
		/// Keeps the guid and zeroes everything after it, so the culture is 0 and no seed bit is
		/// set.
		/// </summary>
		protected byte[] GetDefaultDistID(byte[] guid)
		{
			byte[] buf = new byte[28];

			Buffer.BlockCopy(guid, 0, buf, 0, UniResIDLen);
			Array.Clear(buf, UniResIDLen, 12);

			return buf;
		}

		protected int GetCultureID(byte[] buf, int start, out bool seed)
		{
			// The seed flag is the top bit of the last culture byte. It is masked off only while
			// the integer is read and then put back, so the caller's buffer ends up unchanged.
			seed = (buf[start + UniResLCIDLen - 1] & 0x7F) != buf[start + UniResLCIDLen - 1];
			if (seed)
			{
				buf[start + UniResLCIDLen - 1] = (byte)(buf[start + UniResLCIDLen - 1] & 0x7f);
				int cid = Utils.RetrieveInt(buf, start);
				buf[start + UniResLCIDLen - 1] = (byte)(buf[start + UniResLCIDLen - 1] | 0x80);
				return cid;
			}
			return Utils.RetrieveInt(buf, start);
		}

		/// <summary>
		/// Walks the inner-exception chain from the outermost exception inward, adding type,
		/// message, source and stack trace for each.
		/// </summary>
		protected static string GetExceptInfo(Exception e)
		{
			string res = "";
			while (e != null)
			{
				res += "Exception: " + e.GetType() + " caught!\r\n";
				res += e.Message + "\r\n";
				res += e.Source + "\r\n";
				res += e.StackTrace + "\r\n\r\n";
				e = e.InnerException;

			}

			return res;
		}

		public void ScoreTextRes(long TextID, decimal Score, string Comment, out DBMessages Msg)
		{
			Msg = null;
		}

		/// <summary>
		/// Always returns -1.
		/// </summary>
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

		/// <summary>
		/// Replaces string literals matched in oldstring with Get_UNI_STR_RES calls and stores each
		/// new literal as a seed text. Capture positions are their offsets within the match shifted
		/// by pos, and currList carries ids between calls.
		/// </summary>
		public void Process(string page, string culture, Hashtable currList, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref bool refresh, out DBMessages[] Msgs)
		{
			int loop_cnt;
			StringBuilder sb = new StringBuilder(oldstring);
			int offset = 0;
			// With pos 10, m.Index 4 and the first capture at index 9, sbegin is 15.
			int sbegin = pos + m.Groups["str"].Captures[0].Index - m.Index;
			ArrayList strs;
			string blockText = "";
			strs = new ArrayList();
			// Simple mode, with no textblock captures, replaces each literal on its own. Block
			// mode joins all of them into one text.
			bool simple = (m.Groups["textblock"] == null) || (m.Groups["textblock"].Captures.Count == 0);
			ArrayList rilist = new ArrayList();
			bool stop = false;
			byte[] textBytes = null;

			Msgs = null;
			loop_cnt = m.Groups["str"].Captures.Count;
			// With no captures, newstring is left as passed and Msgs stays null.
			if (loop_cnt == 0)
				return;
			for (int i = 0; i < loop_cnt && !stop; i++)
			{
				bool incl = true;
				if (ignored != null)
				{
					// ignored holds capture indexes. In block mode the flag is not used, so
					// ignored pieces still join the block text.
					for (int j = 0; j < ignored.Count; j++)
					{
						if (i == (int)ignored[j])
						{
							incl = false;
							break;
						}
					}
				}
				// NormalizeString supplies the text plus any start and end pieces around it.
				match_str x = NormalizeString(m.Groups["str"].Captures[i].Value);
				x.global = incl;
				x.ipos = pos + m.Groups["str"].Captures[i].Index - m.Index;
				x.oldstr = m.Groups["str"].Captures[i].Value;
				if (simple)
				{
					strs.Add(x);
				}
				else
					blockText += x.str;
			}
			if (!simple)
			{
				match_str x = new match_str();
				x.str = blockText;
				x.ipos = sbegin;
				// In block mode a single entry covers everything from the first captured string to
				// the end of the match, and the captured pieces are joined into one text.
				int len = m.Length - m.Groups["str"].Captures[0].Index + m.Index;
				x.oldstr = oldstring.Substring(sbegin, len);
				x.global = true;
				strs.Add(x);
			}
			foreach (match_str x in strs)
			{
				if (!x.global)
					continue;
				// currList maps source literal to text id, so a literal that repeats in the same
				// run reuses its id and is not stored a second time.
				bool newitem = currList[x.oldstr] == null;
				string replacement = "";
				string tid = "";
				if (!newitem)
				{
					tid = currList[x.oldstr] as string;
				}
				else
				{
					// GetTextID works out the id from the text and may change x.str through its
					// ref parameter.
					tid = Utils.GetTextID(ref x.str, ref textBytes);
					currList[x.oldstr] = tid;
				}

				if (x.start != "")
					replacement += x.start + "+";
				// Puts the resource call in place of the literal, keeping any surrounding
				// concatenation pieces, for example start + Get_UNI_STR_RES(_T("id"),_T("text")) +
				// end.
				replacement += "Get_UNI_STR_RES(_T(\"" + tid + "\"),_T(\"" + x.str + "\"))";
				if (x.end != "")
					replacement += "+" + x.end;

				// offset carries the running length change from earlier replacements, so positions
				// taken from the original string still line up after the builder has grown or
				// shrunk.
				sb.Remove(x.ipos + offset, x.oldstr.Length);
				sb.Insert(x.ipos + offset, replacement);
				// Example: a 5-character literal replaced by 40 characters makes offset 35, so the
				// next literal's original ipos is shifted by 35 in the builder.
				offset += replacement.Length - x.oldstr.Length;
				if (newitem)
				{
					ResStrItem ri;

					// The DEBUG define at the top of the file keeps this assertion active in every
					// build of this file.
					Debug.Assert(culture != "", "The default culture should be set");
					// The culture is given by name and stored as its numeric LCID.
					System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo(culture);

					ri = new ResStrItem();
					ri.ID = tid;
					ri.Text = x.str;
					ri.LocID = Culture.LCID;
					ri.Seed = true;
					// Update false tells insertTextRes not to overwrite existing data. addTextRes
					// is later reached through AddTextRes with update true.
					ri.Update = false;
					rilist.Add(ri);
					// New items are flushed in batches of bulk_size. An error message in a batch
					// stops the loop and also skips the final flush.
					if (rilist.Count >= bulk_size)
					{
						AddTextResBlock((ResStrItem[])rilist.ToArray(typeof(ResStrItem)), out Msgs);
						if (Msgs != null)
						{
							for (int j = 0; j < Msgs.Length; j++)
							{
								if (!stop)
									stop = Msgs[j].Error != "";
							}
						}
						rilist.Clear();
					}
				}
			}
			// What is left over is flushed last, and its messages replace those of earlier batches
			// in Msgs.
			if (!stop && rilist.Count > 0)
			{
				AddTextResBlock((ResStrItem[])rilist.ToArray(typeof(ResStrItem)), out Msgs);
				rilist.Clear();
			}
			newstring = sb.ToString();
		}

		/// <summary>
		/// Applies a changed content type before the text and collects only messages carrying an
		/// error or warning. No lock is held across the loop; each store call takes its own.
		/// </summary>
		public void AddTextResBlock(ResStrItem[] block, out DBMessages[] Msgs)
		{
			ArrayList msg = new ArrayList();
			byte[] resid;

			foreach (ResStrItem ri in block)
			{
				if (ri.ContentTypeChanged)
				{
					resid = Utils.HexDecode(ri.ID);
					DBMessages m;
					SetContentType(resid, ri.ContentType, out m);
					if (m != null && (m.Error != "" || m.Warning != ""))
						msg.Add(m);
				}
				DBMessages Msg;
				AddTextRes(ri, out Msg);
				if (Msg != null && (Msg.Error != "" || Msg.Warning != ""))
					msg.Add(Msg);
			}
			Msgs = (DBMessages[])msg.ToArray(typeof(DBMessages));
		}

		/// <summary>
		/// Always stores with update true, so an existing item's data is overwritten.
		/// </summary>
		public void AddTextRes(ResStrItem Item, out DBMessages Msg)
		{
			// A new non-seed item with an empty archive key takes its text and note from the first
			// contender.
			if (!Item.Seed && Item.ArchiveKey == -1 && Item.Contenders != null && Item.Contenders.Length >= 1)
			{
				Item.RawText = Item.Contenders[0].RawText;
				Item.Note = Item.Contenders[0].Note;
			}
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					addTextRes(Item, true, out Msg);
				}
			}
			else
			{
				addTextRes(Item, true, out Msg);
			}
		}

		/// <summary>
		/// Called with a block node. An existing content type is never overwritten, timestamps
		/// always are, and encoding-seq is written only when the item has one.
		/// </summary>
		private void updateItemNode(ResItemBase itm, XmlNode ni)
		{
			XmlAttribute attr;
			attr = ni.Attributes["content-type"];
			if (attr == null)
			{
				attr = ni.OwnerDocument.CreateAttribute("content-type");
				attr.Value = itm.ContentType;
				ni.Attributes.Append(attr);
			}
			
			attr = ni.Attributes["created"];
			if (attr == null)
			{
				attr = ni.OwnerDocument.CreateAttribute("created");
				ni.Attributes.Append(attr);
			}
			// Stored as UTC ticks, the form getResItem parses back.
			attr.Value = itm.CreateAt.ToUniversalTime().Ticks.ToString();
			
			attr = ni.Attributes["last-modified"];
			if (attr == null)
			{
				attr = ni.OwnerDocument.CreateAttribute("last-modified");
				ni.Attributes.Append(attr);
			}
			attr.Value = itm.LastModified.ToUniversalTime().Ticks.ToString();
			
			attr = ni.Attributes["last-access"];
			if (attr == null)
			{
				attr = ni.OwnerDocument.CreateAttribute("last-access");
				ni.Attributes.Append(attr);
			}
			attr.Value = itm.LastAccess.ToUniversalTime().Ticks.ToString();
			
			if (itm.EncodingSeq != null)
			{
				attr = ni.Attributes["encoding-seq"];
				if (attr == null)
				{
					attr = ni.OwnerDocument.CreateAttribute("encoding-seq");
					ni.Attributes.Append(attr);
				}
				attr.Value = itm.EncodingSeq;
			}
		}

		/// <summary>
		/// Item.ID is the block's guid as hex. A new block has no item to search, so the item is
		/// always created. RawText must not be null, since it is escaped with Replace.
		/// </summary>
		private void addTextRes(ResStrItem Item, bool update, out DBMessages Msg)
		{
			Msg = null;

			string seed = Item.Seed ? "true" : "false";
			XmlNode block = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + Item.ID + "']");
			XmlNode itm = null;

			if (Item.Note == null)
				Item.Note = "";
			if (block == null)
			{
				XmlNode blocks = xdb.SelectSingleNode("/dbroot/texts");
				block = xdb.CreateElement("block");
				blocks.AppendChild(block);
				XmlAttribute attr = xdb.CreateAttribute("guid");
				attr.Value = Item.ID;
				block.Attributes.Append(attr);

				// The new block gets content type and timestamps from the first item stored for
				// it.
				updateItemNode(Item, block);

				// Keeps the cached page list in step with new blocks. Sort depends on the ordering
				// of XmlStorageItemNode.
				if (ItemNodeList != null)
				{
					XmlStorageItemNode entry = new XmlStorageItemNode();
					entry.node = block;
					entry.guid = Item.ID;
					ItemNodeList.Add(entry);
					ItemNodeList.Sort();
				}
			}
			else
			{
				updateItemNode(Item, block);
				// Matches on both culture and seed flag, so a seed and a non-seed item for the
				// same culture count as separate items.
				itm = block.SelectSingleNode("item[@lcid='" + Item.LocID + "' and @seed='" + seed + "']");
			}
			if (itm == null)
			{
				XmlNode indices = xdb.SelectSingleNode("/dbroot/indices");
				// Keys are issued as the last map's key plus one, starting at 1 when the indices
				// are empty. This only stays unique while the map elements are kept in ascending
				// key order.
				XmlNode lastKey = indices.LastChild;
				long key;
				if (lastKey == null)
					key = 1;
				else
					key = Int64.Parse(lastKey.Attributes["key"].Value) + 1;
				XmlNode map_node = xdb.CreateElement("map");
				indices.AppendChild(map_node);
				XmlAttribute attr = xdb.CreateAttribute("key");
				// The map gets the same key as the item, so the two can be matched later through
				// the key attribute.
				map_node.Attributes.Append(attr);
				attr.Value = key.ToString();
				XmlAttribute path_attr = xdb.CreateAttribute("path");
				map_node.Attributes.Append(path_attr);
				itm = xdb.CreateElement("item");
				block.AppendChild(itm);
				attr = xdb.CreateAttribute("lcid");
				attr.Value = Item.LocID.ToString();
				itm.Attributes.Append(attr);
				attr = xdb.CreateAttribute("seed");
				attr.Value = seed;
				itm.Attributes.Append(attr);
				attr = xdb.CreateAttribute("key");
				attr.Value = key.ToString();
				itm.Attributes.Append(attr);
				// The path is computed only after the item has been appended, so its positional
				// index counts the new node as well. For the second item of a block that gives
				// "item[2]".
				path_attr.Value = getNodePath(itm);

				XmlNode data_node = xdb.CreateElement("data");
				itm.AppendChild(data_node);
				XmlCDataSection cdata_sec = xdb.CreateCDataSection("");
				data_node.AppendChild(cdata_sec);
				// A CDATA section cannot hold "]]>", so it is stored escaped as "]_]_>_".
				// getNodeText and getNodeData turn the marker back into "]]>" when reading.
				cdata_sec.Value = Item.RawText.Replace("]]>", "]_]_>_");
				XmlNode note_node = xdb.CreateElement("note");
				itm.AppendChild(note_node);
				XmlCDataSection cdata2_sec = xdb.CreateCDataSection("");
				note_node.AppendChild(cdata2_sec);
				cdata2_sec.Value = Item.Note.Replace("]]>", "]_]_>_");
			}
			else
			{
				// With update false the stored text is kept, but the note is still overwritten
				// below.
				if (update)
				{
					XmlNode data_node = itm.SelectSingleNode("data");
					foreach (XmlNode cn in data_node.ChildNodes)
					{
						if (cn.NodeType == XmlNodeType.CDATA)
						{
							cn.Value = Item.RawText.Replace("]]>", "]_]_>_");
							break;
						}
					}
				}
				XmlNode note_node = itm.SelectSingleNode("note");
				foreach (XmlNode cn in note_node.ChildNodes)
				{
					if (cn.NodeType == XmlNodeType.CDATA)
					{
						cn.Value = Item.Note.Replace("]]>", "]_]_>_");
						break;
					}
				}
			}
		}

		/// <summary>
		/// AddDataRes always sets its message to null, so the returned array is empty.
		/// </summary>
		public void AddDataResBlock(ResBinItem[] block, out DBMessages[] Msgs)
		{
			List<DBMessages> msg = new List<DBMessages>();

			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					foreach (ResBinItem ri in block)
					{
						DBMessages Msg;
						AddDataRes(ri, out Msg);
						if (Msg != null)
							msg.Add(Msg);
					}
				}
			}
			else
			{
				foreach (ResBinItem ri in block)
				{
					DBMessages Msg;
					AddDataRes(ri, out Msg);
					if (Msg != null)
						msg.Add(Msg);
				}
			}
			Msgs = msg.ToArray();
		}

		/// <summary>
		/// Does nothing and reports no message.
		/// </summary>
		public void AddDataRes(ResBinItemBase Item, out DBMessages Msg)
		{
			Msg = null;
		}

		/// <summary>
		/// Keeps the input order: each run of text items is inserted before the binary item that
		/// follows it. insertTextRes is called directly, so SyncRoot is not taken here.
		/// </summary>
		public void InsertResBlock(ResItemBase[] block, out DBMessages[] Msgs)
		{
			ArrayList msg = new ArrayList();
			List<ResStrItem> rblock = new List<ResStrItem>();

			foreach (ResItemBase ri in block)
			{
				if (ri is ResStrItem)
					rblock.Add(ri as ResStrItem);
				else
				{
					if (rblock.Count > 0)
					{
						foreach (ResStrItem rb in rblock)
						{
							DBMessages Msg;
							insertTextRes(rb, out Msg);
							if (Msg != null && (!string.IsNullOrWhiteSpace(Msg.Error) || !string.IsNullOrWhiteSpace(Msg.Warning)))
								msg.Add(Msg);
						}
						rblock.Clear();
					}
					DBMessages Msg2;
					AddDataRes(ri as ResBinItem, out Msg2);
					if (Msg2 != null && (!string.IsNullOrWhiteSpace(Msg2.Error) || !string.IsNullOrWhiteSpace(Msg2.Warning)))
						msg.Add(Msg2);
				}
			}

			if (rblock.Count > 0)
			{
				foreach (ResStrItem rb in rblock)
				{
					DBMessages Msg;
					insertTextRes(rb, out Msg);
					if (Msg != null && (!string.IsNullOrWhiteSpace(Msg.Error) || !string.IsNullOrWhiteSpace(Msg.Warning)))
						msg.Add(Msg);
				}
				rblock.Clear();
			}

			Msgs = (DBMessages[])msg.ToArray(typeof(DBMessages));
		}

		public void InsertTextRes(ResStrItem Item, out DBMessages Msg)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					insertTextRes(Item, out Msg);
				}
			}
			else
				insertTextRes(Item, out Msg);
		}

		/// <summary>
		/// Unlike AddTextRes, passes the item's own Update flag, so existing data is overwritten
		/// only when Update is true.
		/// </summary>
		private void insertTextRes(ResStrItem Item, out DBMessages Msg)
		{
			if (!Item.Seed && Item.ArchiveKey == -1 && Item.Contenders != null && Item.Contenders.Length >= 1)
			{
				Item.RawText = Item.Contenders[0].RawText;
				Item.Note = Item.Contenders[0].Note;
			}
			addTextRes(Item, Item.Update, out Msg);
		}

		public void AddTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					addTextResLink(guid, lcid, key, item, out Msg);
				}
			}
			else
				addTextResLink(guid, lcid, key, item, out Msg);
		}

		private void addTextResLink(byte[] guid, int lcid, long key, ResItemBase item, out DBMessages Msg)
		{
			Msg = null;
		}

		public void SetContentType(byte[] guid, string contentType, out DBMessages Msg)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					setContentType(guid, contentType, out Msg);
				}
			}
			else
				setContentType(guid, contentType, out Msg);
		}

		/// <summary>
		/// Overwrites the block's content type and stamps the current UTC ticks as last-modified on
		/// each item element. An unknown guid does nothing.
		/// </summary>
		private void setContentType(byte[] guid, string contentType, out DBMessages Msg)
		{
			Msg = null;
			string gstr = Utils.HexEncode(guid);
			XmlNode block = xdb.DocumentElement.SelectSingleNode("texts/block[@guid='" + gstr + "']");
			if (block == null)
				return;
			XmlAttribute attr = block.Attributes["content-type"];
			if (attr == null)
			{
				attr = xdb.CreateAttribute("content-type");
				block.Attributes.Append(attr);
			}
			attr.Value = contentType;
			XmlNodeList nlist = block.SelectNodes("item");
			foreach (XmlNode n in nlist)
			{
				attr = n.Attributes["last-modified"];
				if (attr == null)
				{
					attr = xdb.CreateAttribute("last-modified");
					n.Attributes.Append(attr);
				}
				attr.Value = DateTime.UtcNow.Ticks.ToString();
			}
		}

		/// <summary>
		/// Non-seed members throw. When no item exists for this id and culture, the id itself is
		/// returned.
		/// </summary>
		public string UpdateResID(ResItemBase Member)
		{
			if ((Member is ResStrItem && !(Member as ResStrItem).Seed)
				|| (Member is ResBinItem && !(Member as ResBinItem).Seed))
				throw new Exception("Familly ids should be generated using seed resource strings");
			XmlNode item_node = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + Member.ID + "']/item[@lcid='" + Member.LocID + "']");
			if (item_node == null)
				return Member.ID;
			byte[] newid = Utils.HexDecode(Member.ID);

			int j = 1;
			byte b1 = newid[15];
			// Walks the last two bytes of the id as a counter, starting one past the current
			// value; the first candidate with no item for this culture is returned, and "" comes
			// back when every combination is already taken.
			byte b = newid[14];
			// Example: with last bytes 0x10 0xFE the candidates run 0x10 0xFF, 0x10 0x00 and so
			// on; the next outer step starts again at j 0, giving 0x11 0xFE.
			for (int i = 0; i < 256; i++)
			{
				for (; j < 256; j++)
				{
					newid[14] = (byte)((b + i) % 256);
					newid[15] = (byte)((b1 + j) % 256);
					string newStrId = Utils.HexEncode(newid);
					XmlNode item_node2 = xdb.SelectSingleNode("/dbroot/texts/block[@guid='" + newStrId + "']/item[@lcid='" + Member.LocID + "']");
					if (item_node2 == null)
						return newStrId;
				}
				j = 0;
			}

			return "";
		}

		public void RemoveItem(ResItemBase item, bool all, out DBMessages Msg)
		{
			if (Sync)
			{
				lock (UniResStoreBase.SyncRoot)
				{
					removeItem(item, all, out Msg);
				}
			}
			else
				removeItem(item, all, out Msg);
		}

		/// <summary>
		/// item must be a ResStrItem, since its Seed flag is read through the cast. An unknown
		/// archive key returns with no message.
		/// </summary>
		private void removeItem(ResItemBase item, bool all, out DBMessages Msg)
		{
			Msg = null;

			// remove the index
			XmlNode key_node = xdb.SelectSingleNode("/dbroot/indices/map[@key='" + item.ArchiveKey + "']");
			if (key_node == null)
				return;
			XmlNode parent = key_node.ParentNode;
			ResStrItem sitem = item as ResStrItem;

			string path = key_node.Attributes["path"].Value;
			// A seed item can be removed on its own only when it is the block's last item.
			// Removing it then also removes the whole block. With all set, the block and the maps
			// of all its items are removed together.
			if (sitem.Seed)
			{
				if (!all)
				{
					XmlNode item_node = xdb.SelectSingleNode(path);
					XmlNode block = item_node.ParentNode;
					XmlNode prev = prevSibling(item_node);
					XmlNode next = nextSibling(item_node);
					if (prev != null || next != null)
					{
						Msg = new DBMessages();
						Msg.Error = "There are still non-seed item left!";
					}
					else
					{
						block.RemoveChild(item_node);
						parent.RemoveChild(key_node);

						XmlNodeList itm_list = block.SelectNodes("item");
						XmlNode blocks = block.ParentNode;
						// The next block is found before removal, so UpdateIndices starts at the
						// first block that moved up.
						XmlNode sibling = nextSibling(block);
						blocks.RemoveChild(block);

						// The cached page list holds block nodes, so a removed block is also taken
						// out of it to keep paging from returning it.
						if (ItemNodeList != null)
						{
							for (int i = 0; i < ItemNodeList.Count; i++)
							{
								XmlStorageItemNode entry = ItemNodeList[i];
								if (entry.guid == item.ID)
								{
									ItemNodeList.RemoveAt(i);
									break;
								}
							}
						}

						if (sibling != null)
							UpdateIndices(sibling);
					}
				}
				else
				{
					XmlNode item_node = xdb.SelectSingleNode(path);
					XmlNode block = item_node.ParentNode;
					XmlNodeList itm_list = block.SelectNodes("item");
					foreach (XmlNode itm in itm_list)
					{
						// Every item of the block has its map removed, which keeps no map pointing
						// at a removed node.
						string key = itm.Attributes["key"].Value;
						XmlNode ki = xdb.SelectSingleNode("/dbroot/indices/map[@key='" + key + "']");
						parent.RemoveChild(ki);
					}

					XmlNode blocks = block.ParentNode;
					XmlNode sibling = nextSibling(block);
					blocks.RemoveChild(block);

					if (ItemNodeList != null)
					{
						for (int i = 0; i < ItemNodeList.Count; i++)
						{
							XmlStorageItemNode entry = ItemNodeList[i];
							if (entry.guid == item.ID)
							{
								ItemNodeList.RemoveAt(i);
								break;
							}
						}
					}

					if (sibling != null)
						UpdateIndices(sibling);
				}
			}
			else
			{
				XmlNode item_node = xdb.SelectSingleNode(path);
				XmlNode block = item_node.ParentNode;
				block.RemoveChild(item_node);
				// Removing one item shifts the position of every later item in the same block.
				// Each later map of that block therefore has the last bracketed index in its path
				// lowered by one, for example ".../item[3]" becomes ".../item[2]"; the maps of
				// other blocks keep theirs.
				string block_path = path.Substring(0, path.LastIndexOf('['));
				// Only maps after the removed one are scanned, so this relies on the later items
				// of a block having maps later in the indices.
				XmlNode ks = nextSibling(key_node);
				while (ks != null)
				{
					string str;
					str = ks.Attributes["path"].Value;
					int pos1 = str.LastIndexOf('[');
					if (str.Substring(0, pos1) != block_path)
					{
						ks = nextSibling(ks);
						continue;
					}
					int pos2 = str.IndexOf(']', pos1);
					// For "/dbroot[1]/texts[1]/block[2]/item[3]" the prefix up to the last '[' is
					// compared with block_path, and the number 3 between the brackets is read.
					int num = Int32.Parse(str.Substring(pos1 + 1, pos2 - pos1 - 1));
					num -= 1;
					str = str.Remove(pos1 + 1, pos2 - pos1 - 1);
					str = str.Insert(pos1 + 1, num.ToString());
					ks.Attributes["path"].Value = str;
					ks = nextSibling(ks);
				}
				parent.RemoveChild(key_node);
			}
		}

		/// <summary>
		/// Removing a block moves every later block up by one position. The stored paths are
		/// absolute, like "/dbroot[1]/texts[1]/block[5]/item[2]", so each later block's maps need
		/// their block index lowered by one.
		/// </summary>
		private void UpdateIndices(XmlNode block)
		{
			// Matches the first block[N] in a path, which is the block step in these absolute
			// paths.
			Regex rgx = new Regex(@"block\[(?<pos>\d+)\]",RegexOptions.Compiled);
			// Maps key text to map node so each item's map is found without a fresh XPath query.
			Hashtable maps = new Hashtable();
			XmlNodeList nlist = xdb.DocumentElement.SelectNodes("indices/map");
			foreach (XmlNode n in nlist)
			{
				maps[n.Attributes["key"].Value] = n;
			}
			while (block != null)
			{
				nlist = block.SelectNodes("item");
				foreach (XmlNode n in nlist)
				{
					XmlNode map = maps[n.Attributes["key"].Value] as XmlNode;
					string path = map.Attributes["path"].Value;
					Match m = rgx.Match(path);
					int bpos = Int32.Parse(m.Groups["pos"].Value);
					bpos -= 1;
					path = path.Remove(m.Groups["pos"].Index, m.Groups["pos"].Length);
					path = path.Insert(m.Groups["pos"].Index, bpos.ToString());
					map.Attributes["path"].Value = path;
				}
				block = nextSibling(block);
			}
		}

		/// <summary>
		/// Takes the lock whatever Sync is.
		/// </summary>
		public void Commit()
		{
			lock (UniResStoreBase.SyncRoot)
			{
				commit();
			}
		}

		private void commit()
		{
			if (xdb == null)
				return;
			// The backup step runs before the file is overwritten.
			backUp();
			// The whole document is rewritten with UTF-8 and three-space indentation.
			XmlTextWriter tw = new XmlTextWriter(filename, Encoding.UTF8);
			tw.Formatting = Formatting.Indented;
			tw.Indentation = 3;
			// Passing false leaves comments out of the file.
			FormatXml(tw, false);
			tw.Close();
		}

		/// <summary>
		/// Takes the lock whatever Sync is.
		/// </summary>
		public void Abort()
		{
			lock (UniResStoreBase.SyncRoot)
			{
				abort();
			}
		}
		private void abort()
		{
			// Throws away all changes in memory by reloading the file last saved, or by starting
			// empty when none was saved yet. The cached page list held the discarded nodes.
			xdb = new XmlDocument();
			xdb.XmlResolver = null;
			ItemNodeList = null;
			if (File.Exists(filename))
				xdb.Load(filename);
			else
				xdb.LoadXml("<dbroot><indices></indices><texts></texts></dbroot>");
		}

		/// <summary>
		/// The backup folder is __backups next to the store file, or in the current directory when
		/// the name has no folder part; it is created when missing.
		/// </summary>
		private void backUp()
		{
			ArrayList flist = new ArrayList();

			int i = filename.LastIndexOf('\\');
			string dir, name;
			if (i != -1)
			{
				dir = filename.Substring(0, i) + "\\" + "__backups";
				name = filename.Substring(i + 1);
			}
			else
			{
				dir = Directory.GetCurrentDirectory().TrimEnd('\\') + "\\" + "__backups";
				name = filename;
			}
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
			backUp(dir, name);
		}

		private void backUp(string dir, string fn)
		{
		}

		public void Print(string indexfile, string datafile)
		{
		}

		/// <summary>
		/// Writes the XML declaration and then only the document's element children, so
		/// document-level comments and processing instructions are not written.
		/// </summary>
		protected void FormatXml(XmlWriter w, bool KeepComments)
		{
			w.WriteStartDocument();
			foreach (XmlNode m in xdb.ChildNodes)
			{
				if (m.NodeType == XmlNodeType.Element)
				{
					WriteNode(m, w, KeepComments);
				}
			}
		}

		/// <summary>
		/// Recurses through elements, writing attributes with an empty namespace and keeping only
		/// text, CDATA, elements and, when asked, comments; whitespace nodes are dropped and the
		/// writer adds indentation.
		/// </summary>
		private void WriteNode(XmlNode n, XmlWriter w, bool KeepComments)
		{
			w.WriteStartElement(n.Name);
			foreach (XmlAttribute attr in n.Attributes)
			{
				w.WriteStartAttribute(attr.Name, "");
				w.WriteString(attr.Value);
				w.WriteEndAttribute();
			}
			foreach (XmlNode m in n.ChildNodes)
			{
				if (m.NodeType == XmlNodeType.Text)
					w.WriteString(m.InnerText);
				else if (m.NodeType == XmlNodeType.CDATA)
				{
					try
					{
						// When this throws and the text contains "]]>", the escaped form is
						// written instead; otherwise nothing is written for that section.
						w.WriteCData(m.InnerText);
					}
					catch { if (m.InnerText.IndexOf("]]" + ">") != -1) { w.WriteCData(m.InnerText.Replace("]]" + ">", "]_]_>_")); } }
				}
				else if (KeepComments && m.NodeType == XmlNodeType.Comment)
					w.WriteComment(m.InnerText);
				else if (m.NodeType == XmlNodeType.Element)
					WriteNode(m, w, KeepComments);
			}
			w.WriteEndElement();
		}
	}
}
