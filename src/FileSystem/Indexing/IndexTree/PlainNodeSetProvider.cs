/*
 * Stores index tree nodes in a flat 256-slot array addressed by position. CreateSet must run
 * before Get_Node, Set_Node or Delete_Node, because they index the array directly.
 */
namespace GarreLix.FileSystem.Indexing.IndexTree
{
    public class PlainNodeSetProvider : INodeSetProvider<PlainNodeSetProvider>
    {
        private IndexTreeNode<PlainNodeSetProvider>[] nodes = null;

        public bool IsCreated
        {
            get
            {
                return (nodes != null);
            }
        }
        public void CreateSet()
        {
            // Valid positions are 0 to 255; any other position throws IndexOutOfRangeException.
            nodes = new IndexTreeNode<PlainNodeSetProvider>[256];
        }

        public void DestroySet()
        {
            // After this call IsCreated is false and every accessor throws until CreateSet runs
            // again.
            nodes = null;
        }
        public IndexTreeNode<PlainNodeSetProvider> Get_Node(int ipos)
        {
            return nodes[ipos];
        }

        public void Set_Node(IndexTreeNode<PlainNodeSetProvider> n, int ipos)
        {
            nodes[ipos] = n;
        }
        public void Delete_Node(int ipos)
        {
            nodes[ipos] = null;
        }
    }
}
