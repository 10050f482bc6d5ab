/*
 * Holds one value of type T in a tree node with a parent reference and a lazily created linked
 * list of children. AddChild numbers children with a per-node counter starting at 1, and adding,
 * removing and clearing children run under the node's own mutex. Parent and children are not
 * linked to each other: adding a child does not set its Parent, and setting Parent does not add
 * the node to any child list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Norritec.Shared.Core.Tree {

    /// <summary>
    /// Tree node
    /// </summary>
    public class TreeNode<T> : IDisposable {

        private T node;
        private TreeNode<T> parent;
        private TreeNodeList<T> childrens;
        public UInt32 Key;

        /// <summary>
        /// Next key AddChild hands out; it only advances when an add succeeds, and removals never
        /// lower it, so keys are not reused.
        /// </summary>
        private UInt32 keyIndex = 1;

        /// <summary>
        /// A Mutex is re-entrant for its owning thread, which is what lets AddChild hold it while
        /// AddChildByKey waits on it again; each wait must be released on the same thread.
        /// </summary>
        protected Mutex TreeMutex = new Mutex(false);


        /// <summary>
        /// Default constructor
        /// </summary>
        public TreeNode() { }


        public TreeNode(T node) : this(node, null) { }

        /// <summary>
        /// The given list is used as the child list itself, not copied, and its nodes keep whatever
        /// Key they already have.
        /// </summary>
        public TreeNode(T node, TreeNodeList<T> childrens) {
            this.node = node;
            this.childrens = childrens;
        }



        #region IDisposable Interface

        /// <summary>
        /// Releases the mutex; any later add or remove call will throw ObjectDisposedException when
        /// it waits on it.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (this.TreeMutex != null) {
                this.TreeMutex.Dispose();
            }
        }

        public void Dispose() {
            this.Dispose(true);
        }

        #endregion IDisposable Interface


        public T Node {
            get { return this.node; }
            set { this.node = value; }
        }


        public TreeNode<T> Parent {
            get { return this.parent; }
            set {
                if (value == this.parent) { return; }
                this.parent = value;
            }
        }

        /// <summary>
        /// Exposes the live list without taking the mutex, so it reflects later changes.
        /// </summary>
        public IEnumerable<TreeNode<T>> Childrens {
            get {
                if (this.childrens == null) { return Enumerable.Empty<TreeNode<T>>(); }
                return this.childrens.AsEnumerable<TreeNode<T>>();
            }
        }

        public bool HasChildren() {
            if (this.childrens == null) { return false; }
            return this.childrens.Count > 0;
        }

        public int Count() {
            if (this.childrens == null) { return 0; }
            return this.childrens.Count;
        }


        public bool AddChild(TreeNode<T> node) {
            this.TreeMutex.WaitOne();
            bool result = this.AddChildByKey(keyIndex, node);
            if (result) { keyIndex++; }
            this.TreeMutex.ReleaseMutex();
            return result;
        }

        /// <summary>
        /// Sets node.Key to the given key with no uniqueness check, so keys passed here can repeat
        /// those from AddChild, and it does not advance keyIndex. A null node returns false.
        /// </summary>
        public bool AddChildByKey(UInt32 key, TreeNode<T> node) {

            if (node == null) {
                return false;
            }

            this.TreeMutex.WaitOne();
            if (this.childrens == null) {
                this.childrens = new TreeNodeList<T>();
            }

            /// add node
            node.Key = key;
            this.childrens.Add(node);
            this.TreeMutex.ReleaseMutex();

            return true;
        }


        public TreeNode<T> GetLastChild() {
            if (this.childrens == null || this.childrens.Count == 0) {
                return default(TreeNode<T>);
            }

            return this.childrens.Last();
        }

        /// <summary>
        /// Removes the first matching occurrence and reports whether one was found; the remaining
        /// children keep their keys.
        /// </summary>
        public bool RemoveChild(TreeNode<T> node) {

            if (node == null) {
                return false;
            }

            this.TreeMutex.WaitOne();
            if (this.childrens == null) {
                this.TreeMutex.ReleaseMutex();
                return false;
            }

            bool result = this.childrens.Remove(node);
            this.TreeMutex.ReleaseMutex();
            return result;
        }

        public bool RemoveLastChild() {
            this.TreeMutex.WaitOne();
            if (this.childrens == null || this.childrens.Count == 0) {
                this.TreeMutex.ReleaseMutex();
                return false;
            }

            this.childrens.RemoveLast();
            this.TreeMutex.ReleaseMutex();
            return true;
        }


        public void RemoveAllChildren() {
            this.TreeMutex.WaitOne();
            if (this.childrens != null) {
                this.childrens.Clear();
            }
            this.TreeMutex.ReleaseMutex();
        }
    }
}
