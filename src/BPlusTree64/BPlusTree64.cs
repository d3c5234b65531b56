/*
 * Declares an exception that carries only a message, and a set of long constants that the buffer
 * file and index tree use as markers, such as NULLBUFFERNUMBER ending a chunk chain.
 */
using System;

using GarreLix.FileSystem.Indexing;

namespace GarreLix.BPlusTree64
{
    public class LinkedFileException : ApplicationException
    {
        public LinkedFileException(string message): base(message) { }
    }
      
    public class BplusIndexTreeDef
    {
        public const long NULLBUFFERNUMBER = -1;
        public const long NULLVALUE = Int32.MinValue;
        public const long DBNULLVALUE = 0x40000000;
        public const long NoOp = -2;
        public const long EmptyKeyValue = 0;
        public const long NullKeyValue = -1;
    }
}
