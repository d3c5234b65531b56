namespace GarreLix.FileSystem.Indexing
{
    public interface ILinkData
    {
        byte[] ID { get; set; }
        long buf_num { get; set; }
    }

    /// <summary>
    /// Implicit values follow declared order: BasicLink 0, ResMetaLink 1, LinkHub 2, LargeLinkHub 3.
    /// </summary>
    public enum LinkType { BasicLink, ResMetaLink, LinkHub, LargeLinkHub }
}
