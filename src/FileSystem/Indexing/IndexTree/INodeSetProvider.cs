/*
 * Defines a store of index tree nodes addressed by integer position, whose type parameter is the
 * implementing class itself.
 */
namespace GarreLix.FileSystem.Indexing.IndexTree
{
    public interface INodeSetProvider<NodeSetProvider>
            where NodeSetProvider : class, INodeSetProvider<NodeSetProvider>, new()
    {
        bool IsCreated { get; }
        void CreateSet();
        void DestroySet();
        IndexTreeNode<NodeSetProvider> Get_Node(int ipos);
        void Set_Node(IndexTreeNode<NodeSetProvider> n, int ipos);
        void Delete_Node(int ipos);
    }
}
