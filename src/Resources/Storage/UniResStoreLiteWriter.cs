using System;
using System.Linq;
using System.Text;
using System.Runtime.Caching;
using System.IO;

using GarreLix.FileSystem.Indexing;
using GarreLix.BPlusTree64;

namespace GarreLix.Resources.Storage
{
    public class UniResStoreLiteWriter : UniResBinaryStoreWriter
    {
        private static String[] fexts = { ".didxl", ".datal" };
        public override String[] FileExtensions
        {
            get { return fexts; }
        }
        private LinkedFile Archive;          //for Resource data


        /// <summary>
        /// Get the text chunk serialized at this key in the archive
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        override protected string GetArchiveAt(long key)
        {
            if (!control_concurrency || key == -1) return _getArchiveAt(key);
            bool wr = false;
            try
            {
                String str = "";
                String keystr = key.ToString();
                // check cache for key value first
                text_lock.EnterReadLock();
                str = text_cache[keystr] as String;
                text_lock.ExitReadLock();

                if (str == null)
                {
                    text_lock.EnterWriteLock();
                    wr = true;
                    // set up write lock for control under concurrency 
                    str = text_cache[keystr] as String;
                    if (str == null)
                    {
                        str = _getArchiveAt(key);

                        CacheItem item = new CacheItem(keystr); item.Value = str;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.SlidingExpiration = cache_expire_time;
                        policy.Priority = CacheItemPriority.Default;
                        text_cache.Add(item, policy);
                    }
                    text_lock.ExitWriteLock();
                    wr = false;
                }

                return str;
            }
            finally
            {
                if (wr) text_lock.ExitWriteLock();
            }
        }
        private string _getArchiveAt(long key)
        {
            return key == -1 ? null : Encoding.UTF8.GetString(Archive.GetChunk(key));
        }

        /// <summary>
        /// Get the binary data blob serialized at this key in the archive
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        protected override byte[] GetArchiveDataAt(long key)
        {
            if (!control_concurrency || key == -1) return _getArchiveDataAt(key);
            bool wr = false;
            try
            {
                byte[] dat = null;
                String keystr = key.ToString();
                // check cache for key value first
                data_lock.EnterReadLock();
                dat = data_cache[keystr] as byte[];
                data_lock.ExitReadLock();

                if (dat == null)
                {
                    data_lock.EnterWriteLock();
                    wr = true;
                    // set up write lock for control under concurrency 
                    dat = data_cache[keystr] as byte[];
                    if (dat == null)
                    {
                        dat = _getArchiveDataAt(key);

                        CacheItem item = new CacheItem(keystr); item.Value = dat;
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.SlidingExpiration = cache_expire_time;
                        policy.Priority = CacheItemPriority.Default;
                        data_cache.Add(item, policy);
                    }
                    data_lock.ExitWriteLock();
                    wr = false;

                }


                return dat;
            }
            finally
            {
                if (wr) data_lock.ExitWriteLock();
            }
        }
        private byte[] _getArchiveDataAt(long key)
        {
            return key == -1 ? null : Archive.GetChunk(key);
        }

        /// <summary>
        /// Add a text chunk into the archive at this key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        override protected void SetArchiveAt(long key, String val, bool newKey)
        {
            bool wr = false;
            try
            {
                if (control_concurrency) { text_lock.EnterWriteLock(); wr = true; text_cache.Remove(key.ToString()); }
                byte[] data = Encoding.UTF8.GetBytes(val);
                if (!newKey) Archive.StoreNewChunk(key, data, 0, data.Length);
                else Archive.StoreNewChunk(data, 0, data.Length);
                if (wr) { text_lock.ExitWriteLock(); wr = false; }
            }
            finally
            {
                if (wr) { text_lock.ExitWriteLock(); wr = false; }
            }

        }

        /// <summary>
        /// Add a binary data blob into the archive at this key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        override protected void SetArchiveDataAt(long key, byte[] val, bool newKey)
        {
            bool wr = false;
            try
            {
                if (control_concurrency) { data_lock.EnterWriteLock(); wr = true; data_cache.Remove(key.ToString()); }
                if (!newKey) Archive.StoreNewChunk(key, val, 0, val.Length);
                else Archive.StoreNewChunk(val, 0, val.Length);
                if (wr) { data_lock.ExitWriteLock(); wr = false; }
            }
            finally
            {
                if (wr) { data_lock.ExitWriteLock(); wr = false; }
            }
        }

        /// <summary>
        /// Remove try archive and text at this key, ignore if none existed
        /// </summary>
        /// <param name="key"></param>
        override protected void ArchiveRemoveAt(long key)
        {
            Archive.DeallocateBuffer(key, true);
        }

        override protected long ArchiveNextKey()
        {
            return Archive.PeekNextBuffer();
        }



        override protected void ArchiveCommit()
        {
            Archive.Commit();
        }

        override protected void ArchiveAbort()
        {
            Archive.Abort();
            if (control_concurrency)
                foreach (MemoryCache cache in new MemoryCache[] { text_cache, data_cache })
                    foreach (String key in cache.Select(entry => entry.Key).ToList()) cache.Remove(key);
        }

        override protected void ArchiveShutdown()
        {
            Archive.Abort();
            Archive.Shutdown();
        }

        protected override String ArchivePrint()
        {
            return "";
        }


        //-------------------------------------------------------------------------
        // initialize this store for given named files..
        public static UniResStoreLiteWriter Initialize(String db_name, System.Globalization.CultureInfo[] cultureOps, int blocksize = 50, bool concurrency_control = false)
        {
            UniResStoreLiteWriter rs = new UniResStoreLiteWriter();
            rs.SetCultures(cultureOps);
            if (db_name.ToLower().EndsWith(rs.FileExtensions[0].ToLower())) db_name = db_name.Substring(0, db_name.Length - rs.FileExtensions[0].Length);
            else if (db_name.ToLower().EndsWith(rs.FileExtensions[1].ToLower())) db_name = db_name.Substring(0, db_name.Length - rs.FileExtensions[1].Length);
            FileStream didx = new FileStream(db_name + rs.FileExtensions[0], FileMode.Create, FileAccess.ReadWrite);
            FileStream docs = new FileStream(db_name + rs.FileExtensions[1], FileMode.Create, FileAccess.ReadWrite);
            rs.IdMap = IndexTTree.InitializeInStream(didx);
            rs.IdMap.SetMaskedByte(19, 127);

            rs.Archive = LinkedFile.InitializeLinkedFileInStream(docs, blocksize, 0);
            rs.Archive.Commit();

            rs.didxname = db_name + rs.FileExtensions[0];
            rs.dataname = db_name + rs.FileExtensions[1];
            rs.backedUp = false;

            if (concurrency_control)
            {
                rs.control_concurrency = true;
                rs.SetupResourceLocks();
            }

            return rs;
        }
        // setup this store from existing existing named file set..
        public static UniResStoreLiteWriter LoadExisting(String db_name, System.Globalization.CultureInfo[] cultureOps, int blocksize = 50, bool concurrency_control = false)
        {
            UniResStoreLiteWriter rs = new UniResStoreLiteWriter();
            rs.SetCultures(cultureOps);
            if (db_name.ToLower().EndsWith(rs.FileExtensions[0].ToLower())) db_name = db_name.Substring(0, db_name.Length - rs.FileExtensions[0].Length);
            else if (db_name.ToLower().EndsWith(rs.FileExtensions[1].ToLower())) db_name = db_name.Substring(0, db_name.Length - rs.FileExtensions[1].Length);
            if (!File.Exists(db_name + rs.FileExtensions[0])) return Initialize(db_name, cultureOps, blocksize, concurrency_control);

            FileStream didx = new FileStream(db_name + rs.FileExtensions[0], FileMode.Open, FileAccess.ReadWrite);
            FileStream docs;
            try { docs = new FileStream(db_name + rs.FileExtensions[1], FileMode.Open, FileAccess.ReadWrite); }
            catch { didx.Close(); throw; }
            rs.IdMap = IndexTTree.SetupFromExistingStream(didx, false);
            rs.IdMap.SetMaskedByte(19, 127);

            rs.Archive = LinkedFile.SetupFromExistingStream(docs, 0);
            rs.Archive.Commit();

            rs.didxname = db_name + rs.FileExtensions[0];
            rs.dataname = db_name + rs.FileExtensions[1];
            rs.backedUp = false;

            if (concurrency_control)
            {
                rs.control_concurrency = true;
                rs.SetupResourceLocks();
            }

            return rs;
        }

        protected override void backUp()
        {
#if __MonoCS__
            return;
#else
            if (System.Configuration.ConfigurationManager.AppSettings["unires-lite-store-backup"] != null &&
                System.Configuration.ConfigurationManager.AppSettings["unires-lite-store-backup"]=="false") return;
            int ind = didxname.LastIndexOf('\\');
            String dir; String f1; String f2;
            if (ind != -1) //we have a path in the file
            {
                dir = didxname.Substring(0, ind) + "\\__backups";
                f1 = didxname.Substring(ind + 1);
                f2 = dataname.Substring(ind + 1);
            }
            else
            {
                dir = System.IO.Directory.GetCurrentDirectory().TrimEnd(new char[] { '\\' }) + "\\__backups";
                f1 = didxname; f2 = dataname;
            }

            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            backUp(dir, f1);
            backUp(dir, f2);
#endif
        }
        private void backUp(string dir, string fn)
        {
            System.Collections.ArrayList bkpath = new System.Collections.ArrayList();
            String[] bkup_paths = System.IO.Directory.GetFiles(dir, fn + "_*");
            foreach (String pat in bkup_paths)
            {
                int ind = pat.LastIndexOf('_');
                String ver = pat.Substring(ind + 1);
                BackupFileInfo fp = new BackupFileInfo();
                fp.name = pat; fp.version = int.Parse(ver);
                bkpath.Add(fp);
            }
            bkpath.Sort();
            if (bkpath.Count > 10)
            {
                int rem = bkpath.Count - 10;
                for (int i = 0; i < rem; i++)
                {
                    BackupFileInfo fp = bkpath[0] as BackupFileInfo;
                    System.IO.File.Delete(fp.name);
                    bkpath.RemoveAt(0);
                }
            }
            int nextnum = 1;
            if (bkpath.Count > 0)
            {
                BackupFileInfo fp = bkpath[bkpath.Count - 1] as BackupFileInfo;
                nextnum = fp.version + 1;
            }
            String bkdb = dir + "\\.." + "\\" + fn;
            String target = dir + "\\" + fn + "_" + nextnum;
            System.IO.File.Copy(bkdb, target);

        }
    }
}
