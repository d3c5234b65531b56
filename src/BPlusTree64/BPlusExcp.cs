/*
 * Declares four exception types, each deriving from System.ApplicationException and passing its
 * message unchanged to the base constructor, with no extra state.
 */
namespace GarreLix.BPlusTree64
{
    using System;
    
    //Summary:
    //  B-group exceptions

    public class BplusTreeException : System.ApplicationException
    {
        public BplusTreeException(string message)
            : base(message)
        { }
    }

    /// <summary>
    /// This is a sibling of BplusTreeException, not a subclass, so a catch for BplusTreeException
    /// does not catch it; only ApplicationException covers all four.
    /// </summary>
    public class BplusTreeKeyMissing : System.ApplicationException
    {
        public BplusTreeKeyMissing(string message)
            : base(message)
        { }
    }

    public class BplusTreeBadKeyValue : System.ApplicationException
    {
        public BplusTreeBadKeyValue(string message)
            : base(message)
        { }
    }

    public class BufferFileException : System.ApplicationException
    {
        public BufferFileException(string message)
            : base(message)
        { }
    }
}
