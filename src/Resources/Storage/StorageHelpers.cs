/*
 * Small holder and ordering types for the storage layer: a block pairing queued items with their
 * binary map keys, and two records that sort by GUID string and by version number.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using GarreLix.Resources.Shared;

namespace GarreLix.Resources.Storage
{
    /// <summary>
    /// A batch of items that the binary reader hands out one at a time, with their map keys.
    /// </summary>
    public class BinResBlock
    {
        public Queue<ResItemBase> ItemList = new Queue<ResItemBase>();
        public Queue<byte[]> BinID = new Queue<byte[]>();
        public bool IsLast = false;
        public int SeedLcid = -1;

        /// <summary>
        /// Items and keys are dequeued in step, so both queues must be filled in the same order; an
        /// empty block gives null for both.
        /// </summary>
        public ResItemBase Get(out byte[] resid)
        {
            if (ItemList.Count == 0)
            {
                resid = null;
                return null;
            }
            resid = BinID.Dequeue();
            return ItemList.Dequeue();
        }
    }

    public class XmlStorageItemNode : IComparable
    {
        public string guid;
        public XmlNode node;

        public int CompareTo(object obj)
        {
            // An ordinal comparison, so GUID strings sort by character code regardless of culture.
            return string.CompareOrdinal(guid, ((XmlStorageItemNode)obj).guid);
        }
    }

    public class BackupFileInfo : IComparable
    {
        public string name;
        public int version;

        public int CompareTo(object obj)
        {
            // Orders by version alone, so a sort puts the lowest version first.
            return version.CompareTo(((BackupFileInfo)obj).version);
        }
    }
}
