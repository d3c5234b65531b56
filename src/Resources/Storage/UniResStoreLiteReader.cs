/*
 * Opens a resource store read-only from a pair of files: an index tree of links and a linked file
 * of archive chunks addressed by the links' LocIndex. Text chunks are decoded as UTF-8 and binary
 * chunks returned as bytes; with concurrency control both are cached per key with a sliding
 * expiry. Every method that would write or remove throws, commit and abort do nothing, and
 * ArchiveNextKey only peeks at the next buffer.
 */
using System;

using System.IO;
using System.Text;
using System.Runtime.Caching;
using System.Globalization;
using System.Security.Cryptography;

using GarreLix.BPlusTree64;
using GarreLix.FileSystem.Indexing;

namespace GarreLix.Resources.Storage
{
	public class UniResStoreLiteReader : UniResBinaryStoreReader
	{
		/// <summary>
		/// Chunk file read by key; opened in Load and shut down by ArchiveShutdown.
		/// </summary>
		private LinkedFile Archive;

		/// <summary>
		/// Index file extension first, data file extension second; Load relies on this order.
		/// </summary>
		static string[] fexts = { ".didxl", ".datal" };

		public override string[] FileExtensions { get { return fexts; } }

		/// <summary>
		/// Double-checked cache: a read lock looks the key up, and on a miss the write lock is
		/// taken and the cache checked again before the archive is read, so concurrent misses on
		/// one key read it once. The locked flag lets finally release the write lock if reading or
		/// caching throws.
		/// </summary>
		protected override string GetArchiveAt(long key)
		{
			// Without concurrency control the archive is read directly on each call and nothing is
			// cached; nor is the null of a key of -1.
			if (!control_concurrency || key == -1) return _getArchiveAt(key);

			bool locked = false;

			try
			{
				string st = "";
				string skey = key.ToString();

				text_lock.EnterReadLock();
				st = text_cache[skey] as string;
				text_lock.ExitReadLock();
				if (st == null)
				{
					text_lock.EnterWriteLock();
					locked = true;
					st = text_cache[skey] as string;
					if (st == null)
					{
						st = _getArchiveAt(key);
						CacheItem item = new CacheItem(skey);
						item.Value = st;
						CacheItemPolicy policy = new CacheItemPolicy();
						policy.SlidingExpiration = cache_expire_time;
						policy.Priority = CacheItemPriority.Default;
						text_cache.Add(item, policy);
					}
					text_lock.ExitWriteLock();
					locked = false;
				}

				return st;
			}
			finally
			{
				if (locked) text_lock.ExitWriteLock();
			}
		}

		private string _getArchiveAt(long key)
		{
			// Chunks are decoded as UTF-8.
			return key != -1 ? Encoding.UTF8.GetString(Archive.GetChunk(key)) : null;
		}

		/// <summary>
		/// Same caching scheme as GetArchiveAt, using the byte cache and its own lock.
		/// </summary>
		protected override byte[] GetArchiveDataAt(long key)
		{
			if (!control_concurrency || key == -1) return _getArchiveDataAt(key);

			bool locked = false;

			try
			{
				byte[] bs = null;
				string skey = key.ToString();

				data_lock.EnterReadLock();
				bs = data_cache[skey] as byte[];
				data_lock.ExitReadLock();
				if (bs == null)
				{
					data_lock.EnterWriteLock();
					locked = true;
					bs = data_cache[skey] as byte[];
					if (bs == null)
					{
						bs = _getArchiveDataAt(key);
						CacheItem item = new CacheItem(skey);
						item.Value = bs;
						CacheItemPolicy policy = new CacheItemPolicy();
						policy.SlidingExpiration = cache_expire_time;
						policy.Priority = CacheItemPriority.Default;
						data_cache.Add(item, policy);
					}
					data_lock.ExitWriteLock();
					locked = false;
				}

				return bs;
			}
			finally
			{
				if (locked) data_lock.ExitWriteLock();
			}
		}

		private byte[] _getArchiveDataAt(long key)
		{
			return key != -1 ? Archive.GetChunk(key) : null;
		}

		protected override void SetArchiveAt(long key, string val, bool newKey)
		{
			throw new Exception("Read only storage can not be modified!");
		}

		protected override void SetArchiveDataAt(long key, byte[] val, bool newKey)
		{
			throw new Exception("Read only storage can not be modified!");
		}

		protected override void ArchiveRemoveAt(long key) { throw new Exception("Read only storage can not be modified!"); }

		/// <summary>
		/// Only peeks; no buffer is reserved.
		/// </summary>
		protected override long ArchiveNextKey() { return Archive.PeekNextBuffer(); }

		protected override void ArchiveCommit() { }
		protected override void ArchiveAbort() { }

		protected override void ArchiveShutdown() { Archive.Shutdown(); }

		protected override string ArchivePrint() { return ""; }

		/// <summary>
		/// Strips either extension from db_name case-insensitively, e.g. res.DIDXL becomes res,
		/// then opens res.didxl and res.datal for reading while sharing them for reading and
		/// writing. If the data file cannot be opened, the index stream is closed before the error
		/// is rethrown.
		/// </summary>
		public static UniResStoreLiteReader Load(string db_name, CultureInfo[] cultureOps, bool concurrency_control = false)
		{
			UniResStoreLiteReader rs = new UniResStoreLiteReader();

			rs.SetCultures(cultureOps);

			if (db_name.ToLower().EndsWith(rs.FileExtensions[0].ToLower())) db_name = db_name.Substring(0, db_name.Length - rs.FileExtensions[0].Length);
			else if (db_name.ToLower().EndsWith(rs.FileExtensions[1].ToLower())) db_name = db_name.Substring(0, db_name.Length - rs.FileExtensions[1].Length);

			FileStream dfs = new FileStream(db_name + rs.FileExtensions[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			FileStream bfs;
			try { bfs = new FileStream(db_name + rs.FileExtensions[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
			catch { dfs.Close(); throw; }
			
			rs.IdMap = IndexTTree.SetupFromExistingStream(dfs, false);
			rs.IdMap.ReadOnly = true;
			rs.IdMap.SetMaskedByte(19, 0x7f);
			
			rs.Archive = LinkedFile.SetupFromExistingStream(bfs, 0);
			
			rs.didxname = db_name + rs.FileExtensions[0];
			rs.dataname = db_name + rs.FileExtensions[1];

			// Caches and locks are set up only on request; without them every read goes straight
			// to the file.
			if (concurrency_control)
			{
				rs.control_concurrency = true;
				rs.SetupResourceLocks();
			}

			return rs;
		}

		protected override void backUp()
		{
		}
	}
}
