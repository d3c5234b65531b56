namespace GarreLix.FileSystem.Indexing
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    
    //8-bit unit-tree node

    public class IndexTreeNode<NodeSetProvider>
        where NodeSetProvider : class, IndexTree.INodeSetProvider<NodeSetProvider>, new()
    {
        /// <summary>
        /// Only the top node keeps a weak reference to the root; every other node reaches it
        /// through its parent chain, so the root is not held alive by its nodes.
        /// </summary>
        private WeakReference _root = null;
        /// <summary>
        /// The parent link is weak, so a child never keeps its parent alive; Parent returns null
        /// once the parent has been collected.
        /// </summary>
        private WeakReference _parent = null;

        private NodeSetProvider _setProvider = null;
        private int node_count = 0;

        private List<ILinkData> ilist = null;

        private int level;

        public IndexTreeRoot<NodeSetProvider> Root
        {
            get
            {
                // A node with no reachable parent is treated as the top node and reads its own
                // root reference; others walk up one level per call.
                return (Parent == null) ?
                    (_root.Target as IndexTreeRoot<NodeSetProvider>) : Parent.Root;
            }
            set
            {
                // The setter has no effect on a node that has a parent, because the getter never
                // reads _root for such a node.
                if (Parent == null)
                    _root = (value == null) ? null : (new WeakReference(value));
            }
        }

        internal IndexTreeNode<NodeSetProvider> Parent
        {
            get
            {
                return (_parent == null) ?
                    null : (_parent.Target as IndexTreeNode<NodeSetProvider>);
            }
            set
            {
                _parent = (value == null) ? null : (new WeakReference(value));
            }
        }

        internal NodeSetProvider SetProvider
        {
            get
            {
                // The node set is created lazily from the root on first access and cached, so
                // Root must be reachable the first time SetProvider is read.
                if (_setProvider == null)
                    _setProvider = Root.CreateNodeSet() as NodeSetProvider;
                return _setProvider;
            }
        }

        private string unit_tab
        {
            get { return IndexTreeRoot<NodeSetProvider>.unit_tab; }
        }

        public IndexTreeNode(IndexTreeRoot<NodeSetProvider> root)
        {
            Root = root;
            level = 0;

            SetProvider.CreateSet();
        }

        public IndexTreeNode(IndexTreeNode<NodeSetProvider> parent, int lev)
        {
            Parent = parent;
            Root = parent.Root;
            level = lev;

            // Nodes below TermLev always branch through a node set; a node at TermLev or deeper
            // starts as a flat list of links in ilist.
            if (lev < IndexTreeRoot<NodeSetProvider>.TermLev)
            {
                SetProvider.CreateSet();
            }
            else ilist = new List<ILinkData>();
        }

        public void Add(ILinkData distindx)
        {
            var root = Root;

            // A read-only tree still accepts items while it is initializing, so it can be loaded.
            if (root.ReadOnly && !root.IsInitializing)
                throw new Exception("Items can not be added to the read only tree!");

            // Link pointers may only be added during initialization, and only after they have a
            // storage position.
            if (!root.IsInitializing && (distindx is LinkPtr))
                throw new Exception("Adding a link pointer is not allowed!");
            if ((distindx is LinkPtr) && (distindx as LinkPtr).Pos == null)
                throw new Exception("The added link pointer is not persisted yet.");

            int pos = -1;
            List<ILinkData> curr_list = null;

            //never be equal to null
            if (_search(distindx.ID, ref curr_list, ref pos))
            {
                // With Idempotence set, adding an existing ID changes nothing. Otherwise the
                // existing link is replaced in place.
                if (!root.Idempotence) //not all indexes may need to be idempotent (in case of frame tree), but the container does
                {
                    //note that the strong identity (ID) should never be gotten changed
                    ILinkData replaced = null;
                    if (!root.IsInitializing)
                    {
                        replaced = curr_list[pos];
                        if (replaced is LinkPtr)
                            replaced = (replaced as LinkPtr).Materialize();
                    }

                    curr_list[pos] = distindx;

                    //changing state info to recover when aborted: a committed link (one that has
                    // a buffer of its own) is restored on abort, and its buffer released on commit
                    if (!root.IsInitializing && replaced.buf_num != -1 && replaced.buf_num != distindx.buf_num)
                        root.RecoverOnAbort[replaced as LinkBase] = true;
                }
            }
            //never be equal to null
            else if (pos != -1)
            {
                // Not found but a predecessor exists: the item goes right after position pos while
                // the list is below Threshold. Otherwise it goes down through _add, which may
                // split the list into child nodes.
                if (curr_list.Count < IndexTreeRoot<NodeSetProvider>.Threshold)
                {
                    if (pos < curr_list.Count - 1) curr_list.Insert(pos + 1, distindx);
                    else curr_list.Add(distindx);
                    if (!root.IsInitializing)
                    {
                        // The page of the predecessor link is marked changed, because inserting
                        // after it alters that page.
                        var link = curr_list[pos];
                        //just in case:
                        if (link.buf_num != -1)
                            root.ChangedBuffer[link.buf_num] = true;
                    }
                }
                else
                    _add(distindx);

                // A newly added link is freed if the transaction aborts.
                if (!root.IsInitializing)
                    root.FreeOnAbort[distindx as LinkBase] = true;
            }
            //never be equal to null
            else//pos == -1
            {
                //because of lazy load, we should load the current list. Don't ever miss null,
                //unless curr_list is the first entry which not yet created. curr_list[0] may be set a null
                //for item {0123} in case of appociating a new frame of 0.8[0123].

                if (curr_list != null)
                {
                    if (curr_list.Count > 0)
                    {
                        if (curr_list.Count < IndexTreeRoot<NodeSetProvider>.Threshold)
                        {
                            // Inserted at the front, so the link that was first moves to index 1,
                            // and its previous page is marked changed.
                            curr_list.Insert(0, distindx);
                            if (!root.IsInitializing)
                            {
                                var temp = curr_list[1];
                                if (temp is LinkPtr)
                                    temp = (temp as LinkPtr).Materialize();
                                if ((temp as LinkBase).prev_buf_num != -1)
                                    root.ChangedBuffer[(temp as LinkBase).prev_buf_num] = true;
                            }
                        }
                        else
                            _add(distindx);
                    }
                    else//arborted because of the last configuration (never be occured, just in case)
                    {
                        curr_list.Add(distindx);
                    }
                    
                }
                else
                    _add(distindx);

                if (!root.IsInitializing)
                    root.FreeOnAbort[distindx as LinkBase] = true;
            }
        }

        // this: prev node of the target node
        // this.level == distindx.ID[this.level] --> this.level + 1 == distindx.ID[this.level + 1]
        private void _add(ILinkData distindx)
        {
            var root = Root;

            // Descend while this node branches: either above TermLev, or a terminal-level node
            // that has already been split into children, which node_count > 0 shows.
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                var id = distindx.ID;
                var unit = id[level];

                var node = SetProvider.IsCreated ?
                    SetProvider.Get_Node(unit) : null;

                if (node == null)
                {
                    //next level as well has either child tree nodes or the distinguish index set (list) being a lower threshold
                    node = new IndexTreeNode<NodeSetProvider>(this, level + 1);
                    var setProvider = SetProvider;
                    if (!setProvider.IsCreated)
                        setProvider.CreateSet();
                    setProvider.Set_Node(node, unit);

                    // node_count counts the child slots in use. At terminal levels it is the only
                    // sign that the node branches instead of holding an ilist.
                    node_count++;

                    //changing of curr-page (when container) if needed
                    if (!root.IsInitializing)
                    {
                        int pos = -1;

                        // The page of the last link before the new child slot is marked changed,
                        // because the new subtree follows it in key order.
                        var list = _fromPrevNode(unit, ref pos);
                        if (list != null)
                        {
                            var link = list[pos];
                            //just in case
                            if (link.buf_num != -1)
                                root.ChangedBuffer[link.buf_num] = true;
                        }
                    }
                }

                node._add(distindx);

                //changing of curr-page (when container) if needed
                if (!root.IsInitializing)
                {
                    // A list that has just received its first item also dirties the preceding
                    // link's page.
                    if (node.ilist != null && node.ilist.Count == 1)
                    {
                        int pos = -1;

                        var list = _fromPrevNode(unit, ref pos);
                        if (list != null)
                        {
                            var link = list[pos];
                            //just in case
                            if (link.buf_num != -1)
                                root.ChangedBuffer[link.buf_num] = true;
                        }
                    }
                }

            }
            else
            {
                //index set file is created when the first item is appociate
                if (ilist == null)
                {
                    ilist = new List<ILinkData>();
                    ilist.Add(distindx);
                }
                else
                {
                    //distindex set gets managed synchronizedly
                    int pos = -1;

                    // When the item is missing, pos is the index of the largest smaller entry, or
                    // -1 if the new item sorts before the whole list.
                    if (!_linearSearch(distindx.ID, ref pos))
                    {
                        //if match is not found, POS bubbles up through 
                        //the previous call stack in which the previous
                        //node's POS refers to the next node whose value
                        //is greater than the new value

                        if (pos != -1)
                        {
                            if (pos < ilist.Count - 1)
                                ilist.Insert(pos + 1, distindx);
                            else
                                ilist.Add(distindx);

                            if (!root.IsInitializing)
                            {
                                var link = ilist[pos];
                                if (link.buf_num != -1)
                                    root.ChangedBuffer[link.buf_num] = true;
                            }
                        }
                        else
                        {
                            if (ilist.Count > 0)
                            {
                                ilist.Insert(0, distindx);

                                if (!root.IsInitializing)
                                {
                                    //only in case the update is caused by the addition to the first element
                                    var temp = ilist[1];
                                    if (temp is LinkPtr)
                                        temp = (temp as LinkPtr).Materialize();
                                    if ((temp as LinkBase).prev_buf_num != -1)
                                        root.ChangedBuffer[(temp as LinkBase).prev_buf_num] = true;
                                }
                            }
                            else
                            {
                                //initial state (never be occured just in case)
                                ilist.Add(distindx);
                            }
                            
                        }
                    }
                    else //in case of modify, add is called after the index chanin is built
                    {
                        if (!root.Idempotence)
                        {
                            ILinkData replaced = null;
                            // as in Add: the replaced link is read, and a committed one is kept for
                            // abort, only when not initializing.
                            if (!root.IsInitializing)
                            {
                                replaced = ilist[pos];
                                if (replaced is LinkPtr)
                                    replaced = (replaced as LinkPtr).Materialize();
                            }
                            ilist[pos] = distindx;

                            if (!root.IsInitializing && replaced.buf_num != -1 && replaced.buf_num != distindx.buf_num)
                                root.RecoverOnAbort[replaced as LinkBase] = true;
                        }
                    }

                }
                //index set is managed with a index set file (list must be cleaned if empty)
                if (ilist.Count > IndexTreeRoot<NodeSetProvider>.Threshold)
                {
                    var id = distindx.ID;
                    var setProvider = SetProvider;
                    setProvider.CreateSet();

                    foreach (var item in ilist)
                    {
                        var unit = item.ID[level];

                        var node = setProvider.Get_Node(unit);
                        if (node == null)
                        {
                            node = new IndexTreeNode<NodeSetProvider>(this, level + 1);
                            setProvider.Set_Node(node, unit);

                            // The child's node_count is raised for the duration of its first _add,
                            // so that call descends instead of opening its own ilist.
                            node_count++;
                            node.node_count++;

                            node._add(item);

                            node.node_count--;
                        }
                        else
                            node._add(item);
                    }
                    ilist.Clear();
                    ilist = null;
                }
            }
        }

        public bool HasChildren()
        {
            // a split child keeps the empty ilist of its constructor while it branches
            return node_count > 0 || (ilist != null && ilist.Count > 0);
        }

        public void Delete(string idstr)
        {
            byte[] id;

            IndexTreeRoot<NodeSetProvider>.HexDecode(idstr, out id);
            Delete(id);
        }

        public void Delete(byte[] id)
        {
            var root = Root;
            if (root.ReadOnly)
                throw new Exception("Items can not be deleted from the read only tree!");

            // Delete must begin at level 0 so that the merge state and page tracking start from
            // the top.
            if (level != 0) throw new Exception("Delete an item through the root node!");

            bool merge = false;


            //not only _delete, but also _search returns ilist having the searched value
            List<ILinkData> curr_list = null;
            int pos = -1;

            // The link is captured before _delete, because _delete removes it from the list.
            if (_search(id, ref curr_list, ref pos))
            {
                var lnk = curr_list[pos];
                if (lnk == null) throw new Exception("Something is wrong");

                //why not before _delete: in case of deferred deletion, lnk.--rm_LinkTable returns false and do abnormal behavior.
                _delete(id, ref merge);

                if (lnk is LinkPtr)
                    lnk = (lnk as LinkPtr).Materialize();

                // The deleted link is released only when the change commits.
                root.FreeOnCommit[lnk as LinkBase] = true;
            }
        }

        private void _delete(byte[] id, ref bool merge)
        {
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                var unit = id[level];

                var node = SetProvider.Get_Node(unit);
                if (node == null)
                    return;

                node._delete(id, ref merge);

                //for only root node in which node == null after adding the first item
                if (!node.HasChildren())
                {
                    SetProvider.Delete_Node(unit);
                    node_count--;
                }

                //merge: determinded by the merge of the child node
                if (merge && level >= IndexTreeRoot<NodeSetProvider>.TermLev)
                {
                    //check the last child: if the total container is less than threshold, the last child node merges
                    //to this node, and the node's child set are materialized to an ilist. Upon calling delete (this
                    //method is recursively called), only lower level index lists gets merged into this node.

                    int list_num = 0;
                    bool all_merge = true;

                    for (int i = 0; i < IndexTTree.MaxByte && all_merge; i++)
                    {
                        node = SetProvider.Get_Node(i);

                        //'node' is a not nodes more than and equal to threshold yet.
                        //therefore, these nodes functions as a 1st level index set for
                        //the real(indexed) item, wherein size is small.

                        if (node == null) continue;

                        // All children must be plain lists, with a node_count of 0, for a merge to
                        // happen.
                        all_merge = all_merge && node.node_count == 0;
                        // a child that has split since has no ilist, and all_merge stops the merge
                        if (node.ilist != null) list_num += node.ilist.Count;
                    }


                    //if total container is less than threshold, this node as well subordinates of the sub-node
                    if (all_merge && list_num < IndexTreeRoot<NodeSetProvider>.Threshold)
                    {
                        if (ilist == null)
                        {
                            ilist = new List<ILinkData>();
                        }
                        else
                        {
                            ilist.Clear();
                        }

                        for (int i = 0; i < IndexTTree.MaxByte; i++)
                        {
                            node = SetProvider.Get_Node(i);

                            if (node != null)
                                for (int j = 0; j < node.ilist.Count; j++)
                                    ilist.Add(node.ilist[j]);

                            SetProvider.Delete_Node(i);
                        }

                        SetProvider.DestroySet();
                        node_count = 0;
                    }

                }
                // merge is reset so that only the node directly above a leaf ever evaluates it.
                merge = false;

            }
            else
            {
                //changing of curr-page (when container) if needed
                var pos = -1;
                _linearSearch(id, ref pos);
                if (pos != -1)
                {
                    var lnk = ilist[pos];
                    if (lnk is LinkPtr)
                        lnk = (lnk as LinkPtr).Materialize();

                    // The page referenced by the removed link's prev_buf_num is marked changed
                    // before the link is removed.
                    if ((lnk as LinkBase).prev_buf_num != -1)
                        Root.ChangedBuffer[(lnk as LinkBase).prev_buf_num] = true;

                    ilist.RemoveAt(pos);
                }

                merge = (ilist.Count <= 1);
            }
        }


        public void Clear()
        {
            if (level != 0) throw new Exception("Clear the tree through the root node!");

            _clear();
        }

        private void _clear()
        {
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                    SetProvider.Delete_Node(i);
                node_count = 0;

                // A terminal-level node that had split goes back to an empty list once its
                // children are cleared.
                if (level >= IndexTreeRoot<NodeSetProvider>.TermLev && SetProvider.IsCreated)
                {
                    ilist = new List<ILinkData>();

                    SetProvider.DestroySet();
                    node_count = 0;
                }
            }
            else
            {
                ilist.Clear();
            }
        }

        public void DeleteAll()
        {
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                {
                    var node = SetProvider.Get_Node(i);
                    if (node != null)
                    {
                        node.DeleteAll();
                        SetProvider.Delete_Node(i);
                    }
                }

                SetProvider.DestroySet();
            }
            else
            {
                ilist.Clear();
                ilist = null;
            }
        }

        public bool Search(string idstr)
        {
            byte[] id;
            IndexTreeRoot<NodeSetProvider>.HexDecode(idstr, out id);

            return _search(id);
        }

        public bool Search(byte[] id)
        {
            return _search(id);
        }

        public LinkBase SearchLink(byte[] id)
        {
            if (level != 0) throw new Exception("Search an item through the root node!");

            var pos = -1;
            List<ILinkData> list = null;
            if (_search(id, ref list, ref pos))
            {
                var lnk = list[pos];

                if (lnk is LinkPtr)
                    lnk = (lnk as LinkPtr).Materialize();

                return lnk as LinkBase; 
            }
            else return null;
        }

        public LinkBase LowerBound(string idstr, out bool found)
        {
            //exact match: found=true & return=LinkBase
            //lower bound: found=false & return=LinkBase
            //item missing: found=false & return=null

            byte[] id;
            IndexTreeRoot<NodeSetProvider>.HexDecode(idstr, out id);

            return LowerBound(id, out found);
        }

        public LinkBase LowerBound(byte[] id, out bool found)
        {
            //exact match: found=true & return=LinkBase
            //lower bound: found=false & return=LinkBase
            //item missing: found=false & return=null
            found = false;
            // pos = -2 tells _search that this is a lower-bound lookup, so a miss yields the
            // nearest lower entry through _fromPrevNode.
            var pos = -2;
            List<ILinkData> list = null;
            found = _search(id, ref list, ref pos);

            // pos stays -1 only when no lower entry exists anywhere; the link at pos is then
            // either the exact match or the lower bound.
            if (pos != -1)
            {
                var lnk = list[pos];

                if (lnk is LinkPtr)
                    lnk = (lnk as LinkPtr).Materialize();

                return lnk as LinkBase; 
            }
            else return null;
        }

        public byte[] GetFirstKey()
        {
            ILinkData lnk;
            return GetFirstKey(out lnk);
        }

        /// <summary>
        /// This also starts iteration: the key found is stored in root.curr_key for NextKey.
        /// </summary>
        public byte[] GetFirstKey(out ILinkData lnk)
        {
            var root = Root;

            for (int i = 0; i < IndexTTree.MaxByte; i++)
            {
                var node = SetProvider.Get_Node(i);
                if (node != null)
                {
                    root.curr_key = node._firstKey(out lnk);
                    return root.curr_key;
                }
            }

            lnk = null;
            return null;
        }

        private byte[] _firstKey(out ILinkData lnk)
        {
            lnk = null;

            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                {
                    var node = SetProvider.Get_Node(i);
                    if (node != null)
                        return node._firstKey(out lnk);
                }
                return null;
            }
            else
            {
                return (ilist.Count == 0) ? null : (lnk = ilist[0]).ID;
            }
        }

        public byte[] FirstKeyAfter(byte[] id)
        {
            ILinkData lnk;
            return FirstKeyAfter(id, out lnk);
        }

        public byte[] FirstKeyAfter(byte[] id, out ILinkData lnk)
        {
            lnk = null;

            if (level != 0) throw new Exception("Search an item through the root node!");

            // The scan starts at the first byte of id; a slot after it holds only larger keys, so
            // its smallest key is taken.
            int unit = id[level];
            var root = Root;

            for (int i = unit; i < IndexTTree.MaxByte; i++)
            {
                var node = SetProvider.Get_Node(i);
                if (node == null) continue;

                root.curr_key = (unit == i) ?
                    node._firstKeyAfter(id, out lnk) : node._firstKey(out lnk);
                // a slot with nothing after id leaves the search to the next slot
                if (root.curr_key != null)
                    return root.curr_key;
            }

            return null;
        }

        private byte[] _firstKeyAfter(byte[] id, out ILinkData lnk)
        {
            lnk = null;

            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                int unit = id[level];

                for (int i = unit; i < IndexTTree.MaxByte; i++)
                {
                    var node = SetProvider.Get_Node(i);
                    if (node == null) continue;

                    var key = (unit == i) ?
                        node._firstKeyAfter(id, out lnk) : node._firstKey(out lnk);
                    // a slot with nothing after id leaves the search to the next slot
                    if (key != null) return key;
                }

                return null;
            }
            else
            {
                #region forward scanning
                //there can be frames having same high index bit string, for example, [111]-[10], [111]-[011]


                var origin = -1;
                bool next;
                bool found = false;

                // A matched key is skipped, and the next entry of the same length is returned.
                // When the scan stops before a larger entry (next), the entry right after
                // origin is the answer.
                var matched = _linearScan(id, ref origin, out next);

                if (matched)
                {
                    while (origin < ilist.Count - 1)
                    {
                        ++origin;
                        lnk = ilist[origin];
                        if (id.Length == lnk.ID.Length)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (found)
                        return lnk.ID;

                    else if (origin != ilist.Count - 1)
                        return null;
                }

                else
                {
                    if (next)
                    {
                        lnk = ilist[origin + 1];
                        return lnk.ID;
                    }
                    else if (origin != ilist.Count - 1)
                        return null;
                }

                #endregion

                
                // This list is exhausted, so the search moves to the next occupied slot in the
                // ancestors.
                return nextBlockFirstKey(id, out lnk);
            }
        }

        #region for Id-indexed container
        public void StartCategIter(string cat_idstr)
        {
            StartCategIter(cat_idstr, false);
        }

        public void StartCategIter(string cat_idstr, bool findnext)
        {
            byte[] cat_id;

            IndexTreeRoot<NodeSetProvider>.HexDecode(cat_idstr, out cat_id);

            StartCategIter(cat_id, findnext);
        }

        public void StartCategIter(byte[] cat_id)
        {
            StartCategIter(cat_id, false);
        }

        /// <summary>
        /// If the key is missing and findnext is true, iteration starts at the next existing key;
        /// if findnext is false, an exception is thrown.
        /// </summary>
        public void StartCategIter(byte[] cat_id, bool findnext)
        {
            byte[] existing_frame;
            int pos = -1;
            List<ILinkData> list = null;
            long addr = -1;
            if (_search(cat_id, ref list, ref pos))
            {
                var lnk = list[pos];
                if (lnk is LinkPtr)
                    list[pos] = (lnk as LinkPtr).Materialize();
                addr = (list[pos] as LinkBase).LocIndex;
            }
            if (addr != -1)
                existing_frame = cat_id;
            else
            {
                if (findnext)
                {
                    if (pos == -1)
                    {
                        if (list == null || list.Count == 0)
                            existing_frame = FirstKeyAfter(cat_id);
                        else
                        {
                            var lnk = list[0];
                            existing_frame = lnk.ID;
                        }
                    }
                    else if (pos < list.Count - 1)
                    {
                        var lnk = list[pos + 1];
                        existing_frame = lnk.ID;
                    }
                    else
                        existing_frame = FirstKeyAfter(cat_id);
                }
                else
                    throw new Exception("The starting key does not exist!");
            }

            Root.curr_key = existing_frame;
        }

        public byte[] NextKey()
        {
            ILinkData lnk;
            return NextKey(out lnk);
        }

        public byte[] NextKey(out ILinkData lnk)
        {
            var root = Root;
            var key = root.curr_key;

            // A cursor past the last key stays there.
            lnk = null;
            if (key != null) key = _firstKeyAfter(key, out lnk);
            root.curr_key = key;

            return key;
        }

        private byte[] nextBlockFirstKey(byte[] id, out ILinkData lnk)
        {
            lnk = null;

            IndexTreeNode<NodeSetProvider> parentNode = Parent;

            while (parentNode != null)
            {
                int index = -1;

                //the current node link scan is over, therefore, we should lookup the index link from the parent node,
                //beginning with the parent id
                for (int i = id[parentNode.level] + 1; i < IndexTTree.MaxByte; i++)
                {
                    var node = parentNode.SetProvider.Get_Node(i);
                    if (node != null)
                    {
                        index = i;
                        break;
                    }
                }

                if (index != -1)
                {
                    return parentNode.SetProvider.Get_Node(index)._firstKey(out lnk);
                }
                else
                {
                    //the current node is done, therefore, move to the parent node level above
                    if (parentNode.Parent != null)
                        parentNode = parentNode.Parent;
                    else
                        return null;
                }
            }

            return null;
        }
        #endregion


        private bool _search(byte[] id)
        {
            int pos = -1;
            List<ILinkData> list = null;

            return _search(id, ref list, ref pos);
        }

        internal bool _search(byte[] id, ref List<ILinkData> list, ref int pos)
        {
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                int unit = id[level];

                // pos == -2 marks a LowerBound call. Plain searches leave list null on a miss at a
                // branching level.
                bool first_search = (pos == -2);//this is called from LowerBound

                var node = SetProvider.Get_Node(unit);

                //LowerBound (return subordinates of the prev node)
                if (node == null)
                {
                    if (first_search)
                        list = _fromPrevNode(unit, ref pos);
                    return false;
                }

                bool found = SetProvider.Get_Node(unit)._search(id, ref list, ref pos);

                // A miss with no smaller entry inside the subtree falls back to the previous
                // sibling slots of this node.
                if (!found && pos == -1 && first_search)
                    list = _fromPrevNode(unit, ref pos);

                return found;
            }
            else
            {
                bool found = _linearSearch(id, ref pos);

                //LowerBound
                list = ilist;

                return found;
            }
        }

        private List<ILinkData> _fromPrevNode(int ipos, ref int pos)
        {
            // The walk goes backwards from slot ipos-1 to 0, taking the last entry of the first
            // non-empty subtree.
            for (; ipos > 0; ipos--)
            {
                var node = SetProvider.Get_Node(ipos - 1);
                if (node != null)
                {
                    var list = node._followLast(ref pos);
                    if (list != null)
                    {
                        return list;
                    }
                }
            }
            pos = -1;
            return null;
        }

        private List<ILinkData> _followLast(ref int pos)
        {
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                for (int i = IndexTTree.MaxByte; i > 0; i--)
                {
                    var node = SetProvider.Get_Node(i - 1);
                    if (node != null)
                    {
                        var list = node._followLast(ref pos);
                        if (list != null)
                            return list;
                    }
                }
                return null;
            }
            else
            {
                // pos is the last index, which is -1 when the list is empty.
                pos = ilist.Count - 1;
                return ilist;
            }
        }

        private bool _linearSearch(byte[] id, ref int pos)
        {
            bool next;
            return _linearScan(id, ref pos, out next);
        }

        private bool _linearScan(byte[] id, ref int pos, out bool next)
        {
            next = false;

            int i = 0;
            int unit = level;
            int len = ilist.Count;

            if (len == 0)
            {
                pos = -1; return false;
            }

            var first = ilist[0];
            var last = ilist[len - 1];

            //matching part of the indexes is omitted (early-returns)
            if (level < id.Length)
            {
                // A quick range check on the first and last links at this level's byte, before the
                // full scan.
                if (id[unit] < first.ID[unit])
                {
                    pos = -1;// previous node holds greater than or equal to the ilist
                    next = true;
                    return false;
                }
                if (id[unit] > last.ID[unit])
                {
                    pos = len - 1; // next node holds less than the ilist
                    return false;
                }
            }

            while (i < len)
            {
                var lnk = ilist[i];

                //compared elements differ by length, but originated from the same entry (ex. 52 and 0x5234, etc)
                if (id.Length != lnk.ID.Length)
                {
                    ++i;
                    continue;
                }

                for (int j = unit; j < lnk.ID.Length; j++)
                {
                    //nodes having previous have previous key (c.f. var n1), unless the needle having smaller bit

                    var prev_lhs = _getMaskedByte(j - 1, lnk.ID);
                    var lhs = _getMaskedByte(j, lnk.ID);
                    var prev_rhs = _getMaskedByte(j - 1, id);
                    var rhs = _getMaskedByte(j, id);

                    //compare the current bit
                    if (lhs < rhs) //[N + 1] looking forward => 0123
                    {
                        //when missing, prev index of lhs == prev index of rhs
                        while (lhs < rhs)
                        {
                            if (i == len - 1)
                            {
                                pos = i; return false; //less infimum of the end of the ilist
                            }

                            lnk = ilist[++i];

                            // the bytes before j may differ too: the first that differs decides
                            for (int k = unit; k < j && prev_lhs == prev_rhs; k++)
                            { prev_lhs = _getMaskedByte(k, lnk.ID); prev_rhs = _getMaskedByte(k, id); }
                            lhs = _getMaskedByte(j, lnk.ID);

                            //missing condition check
                            if (lhs > rhs || prev_lhs > prev_rhs)
                            {
                                next = true;
                                pos = i - 1; return false; //not found, supremum
                            }
                        }
                    }
                    else if (lhs > rhs)
                    {
                        next = true;
                        pos = i - 1; return false;//not found, supremum
                    }
                }
                //cannot reach here unless breaked, without supersceding the lnk.lID.Length
                if (lnk.ID.Length == id.Length)
                {
                    pos = i;
                    next = pos < ilist.Count - 1;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When root.id_mask holds an entry for pos, the byte at pos is ANDed with that mask before
        /// comparison; otherwise the raw byte is used.
        /// </summary>
        private byte _getMaskedByte(int pos, byte[] bf)
        {
            var root = Root;
            if (root.id_mask == null || !root.id_mask.ContainsKey(pos))
                return bf[pos];
            else
            {
                return (byte)(bf[pos] & root.id_mask[pos]);
            }
        }

        public void Print(StringBuilder sb)
        {
            print(sb);
        }

        public void Print(StringBuilder sb, string tab)
        {
            // The indent text is static, so setting it here affects every tree of the same type.
            IndexTreeRoot<NodeSetProvider>.unit_tab = tab;
            print(sb);
        }

        private void print(StringBuilder sb)
        {
            if (level < IndexTreeRoot<NodeSetProvider>.TermLev || node_count > 0)
            {
                bool first_align = true;
                
                for (int i = 0; i < IndexTTree.MaxByte; i++)
                {
                    var node = SetProvider.Get_Node(i);
                    if (node == null)
                    {
                        if (first_align)
                        {
                            sb.Append(_tabSpace());
                            first_align = false;
                        }
                        sb.Append(".");
                    }
                    else
                    {
                        var hex = i.ToString("x");
                        if (hex.Length == 1) hex = "0" + hex;
                        sb.Append("\r\n" + _tabSpace() + hex + "\r\n");

                        node.print(sb);

                        first_align = true;
                    }
                }
            }
            else
            {
                foreach (ILinkData link in ilist)
                {
                    var item = link is LinkPtr ? (link as LinkPtr).Materialize() : link as LinkBase;
                    sb.Append(_tabSpace() + IndexTreeRoot<NodeSetProvider>.HexEncode(item.ID, 0, level - 1) +
                        ":" + IndexTreeRoot<NodeSetProvider>.HexEncode(item.ID, level) +
                        " --> " + item.LocIndex + " (page: " + item.buf_num +
                        ", prev page: " + item.prev_buf_num +
                        ", dirty: " + item.Dirty + ")" + "\r\n");
                }
            }
        }

        private string _tabSpace()
        {
            string str_tabbed = "";
            for (int i = 0; i < level; i++)
                str_tabbed += unit_tab;
            return str_tabbed;
        }
    }
}
