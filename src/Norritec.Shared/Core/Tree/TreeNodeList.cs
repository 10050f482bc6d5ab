/*
 * Linked list of tree nodes whose Add appends at the end, keeping insertion order.
 */
using System.Collections.Generic;

namespace Norritec.Shared.Core.Tree {
    public class TreeNodeList<T> : LinkedList<TreeNode<T>> {

        public TreeNodeList() : base() { }


        public void Add(TreeNode<T> node) {
            this.AddLast(node);
        }
    }
}
