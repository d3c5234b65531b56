/*
 * Plain records for a storage region, each holding a position, a size and a commit state starting
 * at No; the linked variant also holds previous and next positions, both starting at -1.
 */
using System;

namespace GarreLix.BPlusTree64
{
    public class LinkedFreeBlocks
    {
        public long pos;
        public Int32 size;
        public long prev_pos = -1;
        public long next_pos = -1;
        public CommitState state = CommitState.No;
    }
    public class DeclaredBlock
    {
        public long pos;
        public Int32 size;
        public CommitState state = CommitState.No;
    }
}
