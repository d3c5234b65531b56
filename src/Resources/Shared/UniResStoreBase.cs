using System;
using System.Globalization;
using System.IO;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarreLix.Resources.Shared
{
    /// <summary>
    /// What every store shares: the seed culture, the cultures it serves, the lock that Sync turns
    /// on, the literal normalizing rule of the builder, and the caches of the lite stores.
    /// </summary>
    public abstract class UniResStoreBase
    {
        public const int UniResIDLen = 16;
        public const int UniResLCIDLen = 4;

        public static int SeedLCID = CultureInfo.InvariantCulture.LCID;
        public static readonly object SyncRoot = new object();

        public bool Sync = false;
        protected CultureInfo[] Cultures = new CultureInfo[0];

        protected bool control_concurrency = false;
        protected MemoryCache text_cache, data_cache;
        protected ReaderWriterLockSlim text_lock, data_lock;
        protected TimeSpan cache_expire_time = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The stores keep content type and dates of each item.
        /// </summary>
        public virtual bool HasMetaInfo { get { return true; } }

        public void SetCultures(CultureInfo[] cultures)
        {
            Cultures = cultures ?? new CultureInfo[0];
        }

        protected void SetupResourceLocks()
        {
            text_cache = new MemoryCache("unires-text-" + GetHashCode());
            data_cache = new MemoryCache("unires-data-" + GetHashCode());
            text_lock = new ReaderWriterLockSlim();
            data_lock = new ReaderWriterLockSlim();
        }

        protected string GetInstallPath()
        {
            return Path.GetDirectoryName(typeof(UniResStoreBase).Assembly.Location);
        }

        private static Regex _treg = new Regex("_T\\s*\\(\\s*[\"']");
        /// <summary>
        /// Strips a _T("...") wrapper or surrounding double quotes. For example, "  _T(\"abc\") "
        /// becomes abc: the match ends after the opening quote, the trailing ) and spaces are
        /// trimmed, and the last character is dropped. The wrapper is removed only when the match
        /// begins at the first non-whitespace character.
        /// </summary>
        public static match_str NormalizeString(string instr)
        {
            match_str m = new match_str();
            Match t = _treg.Match(instr);
            if (t.Success)
            {
                int i = 0;
                char c;
                // Counts leading whitespace so the match must start the string. instr is not empty
                // here, because the regex succeeded on it.
                while ((c = instr[i]) == ' ' || c == '\t' || c == '\r' || c == '\n')
                    ++i;
                if (t.Index == i)
                {
                    instr = instr.Substring(t.Index + t.Length);
                    instr = instr.TrimEnd();
                    m.str = instr.TrimEnd(')');
                    m.str = m.str.TrimEnd();
                    m.str = m.str.Substring(0, m.str.Length - 1);
                }
                else
                    m.str = instr;
            }
            else
            {
                if (instr.Trim().StartsWith("\""))
                {
                    instr = instr.Trim();
                    m.str = instr.Trim('"');
                }
                else m.str = instr;
            }
            return m;
        }
    }

    /// <summary>
    /// The key layout of the binary stores: a 16-byte item ID, then a 4-byte culture ID.
    /// </summary>
    public static class UniResConnectionStringHandler
    {
        public const int UniResIDLen = UniResStoreBase.UniResIDLen;
        public const int UniResLCIDLen = UniResStoreBase.UniResLCIDLen;
    }
}
