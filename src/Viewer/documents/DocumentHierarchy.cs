/*
 * Models a tree of documents and catalogs whose nodes cache their ids and keep a child order
 * persisted in folder documents. A CatalogNode keeps an ordered child list in which an optional
 * FakeCatalogNode sits at index 0. That leaf stores the catalog's order as a hierarchy.order
 * description entry in its Folder document. Deleting from a catalog removes whole subtrees, then
 * prunes catalogs left empty up the parent chain and returns the removed nodes. ReasignOrder
 * renumbers children by position and saves them, and ReorderChildrenContainer sorts them by that
 * order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using static ralveto.Project;

namespace documents {
    /// <summary>
    /// base type for nodes(DocumentCatalogs or Document) of document hierarchy
    /// </summary>
    public abstract class DocumentNode : INode {
        /// <summary>
        /// ToString indents each tree level by four of these spaces.
        /// </summary>
        protected const char indentSymbol = ' ';
        protected const int indentMultiplyer = 4;
        private string _id = null;
        /// <summary>
        /// node type
        /// </summary>
        public DocumentNodeTypeEnum NodeType { get; protected set; }
        /// <summary>
        /// Get node title
        /// </summary>
        private string _title = string.Empty;
        /// <summary>
        /// Changing the title clears this node's cached id, because a node without a document
        /// builds its id from its title.
        /// </summary>
        public virtual string Title { get { return _title; } set {
                if (_title == value) return;
                _title = value;
                ResetId();
            }
        }
        public void ResetId() {
            _id = null;
        }
        /// <summary>
        /// identificator of node. if node has document document id is path
        /// </summary>
        public virtual string Id {
            // Computed lazily and cached. A node with a document uses the document's full path.
            // Otherwise the id is the parent's id, a slash and the title, so parent A with title B
            // gives A/B. A parentless node without a document gets an empty string when its title
            // is empty and null otherwise, and a null result is recomputed on every read.
            get {
                if (_id == null) {
                    if(Document != null) {
                        _id = aux.TypeHelper.FullPath(Document);
                    } else {
                        DocumentNode parentDocNode = Parent as DocumentNode;
                        _id = parentDocNode != null ? string.Format("{0}/{1}", parentDocNode.Id, Title) : ((string.IsNullOrEmpty(Title)) ? string.Empty : null);
                    }
                }
                return _id;
            }
        }
        /// <summary>
        /// document data object
        /// </summary>
        public virtual IDocument Document { get; protected internal set; }
        /// <summary>
        /// The base behavior only drops the cached id, so it is rebuilt from the new document data.
        /// </summary>
        public virtual void UpdateDataFromDocument() {
            ResetId();
        }
        /// <summary>
        /// One buffer shared by every node: ToString clears it and the recursive ToString(int)
        /// appends to it, so the whole tree prints into a single string.
        /// </summary>
        private static StringBuilder toStringBuffer = new StringBuilder();
        protected DocumentNode(DocumentNodeTypeEnum nodeType) {
            NodeType = nodeType;
        }

        public override string ToString() {
            toStringBuffer.Length = 0;
            ToString(0);
            return toStringBuffer.ToString();
        }

        /// <summary>
        /// Writes one line per node with its type, order and quoted id, then recurses into the
        /// children one level deeper; every child is cast to DocumentNode.
        /// </summary>
        public virtual void ToString(int indent) {
            string indentString = indent > 0 ? new string(indentSymbol, indent * indentMultiplyer) : string.Empty;
            toStringBuffer.AppendFormat("{0}{1}: #{2} - '{3}'\n", indentString,
                                        NodeType, Order, Id);
            for (int i = 0; i < ChildrenCount; i++) {
                DocumentNode child = GetChild(i) as DocumentNode;
                child.ToString(indent + 1);
            }
        }

        /// <summary>
        /// Walks up through Parent links from this node; returns true when node is this node or one
        /// of its ancestors, and false for null.
        /// </summary>
        public bool IsThatARelative(INode node) {
            if (node == null) return false;
            INode current = this;
            while (current != null) {
                if (current == node) return true;
                current = current.Parent;
            }
            return false;
        }

        /// <summary>
        /// node order
        /// </summary>
        abstract public int Order { get; internal set; }
        /// <summary>
        /// parent node
        /// </summary>
        virtual public INode Parent { get; protected internal set; }
        /// <summary>
        /// chilren count of node
        /// </summary>
        abstract public int ChildrenCount { get; }
        /// <summary>
        /// return child by index
        /// </summary>
        abstract public INode GetChild(int index);
        /// <summary>
        /// return index for child
        /// </summary>
        abstract public int IndexOf(INode child);
    }

    /// <summary>
    /// Leaf node that stores the order of its catalog in the folder document
    /// </summary>
    public class FakeCatalogNode : DocumentNode {
        /// <summary>
        /// Description key under which the catalog order is stored as a decimal string.
        /// </summary>
        private const string hierarchyOrderKey = "hierarchy.order";
        private int _order = 0;
        public override int Order {
            get { return _order; }
            // On a change, writes the order into the Folder's description entry, creating the
            // description object, its list or the entry as needed. It then saves the document and
            // logs an error if the save fails. For a document that is not a Folder, only the
            // in-memory value changes.
            internal set {
                if (_order == value) return;
                _order = value;
                Folder folderDoc = Document as Folder;
                if (folderDoc == null) return;
                if (folderDoc.desc == null) folderDoc.desc = new vim.ObjectDescripData();
                if (folderDoc.desc.descriptions == null) folderDoc.desc.descriptions = new List<vim.EntryStringString>();
                var entry = GetEntry(folderDoc.desc.descriptions, hierarchyOrderKey);
                if (entry != null) {
                    entry.value = _order.ToString();
                } else {
                    folderDoc.desc.descriptions.Add(new vim.EntryStringString() {
                        key = hierarchyOrderKey,
                        value = _order.ToString()
                    });
                }
                if (!folderDoc.SaveChanges()) {
                    Debug.LogErrorFormat("couldn't save changes in db for node: {0} | {1}", Title, Id);
                }
            }
        }
        public override ralveto.Project.IDocument Document {
            get {
                return base.Document;
            }
            // Assigning a different document reloads the stored order from it; assigning the same
            // document again does nothing.
            protected internal set {
                if (base.Document == value) return;
                base.Document = value;
                UpdateDataFromDocument();
            }
        }
        /// <summary>
        /// True when the folder already has an order entry, whatever its value.
        /// </summary>
        public bool IsOrderWasReasigned {
            get {
                Folder folderDoc = Document as Folder;
                if (folderDoc == null || folderDoc.desc == null || folderDoc.desc.descriptions == null) return false;
                var entry = GetEntry(folderDoc.desc.descriptions, hierarchyOrderKey);
                return entry != null;
            }
        }
        /// <summary>
        /// Every fake node reads as a dot, whatever was assigned.
        /// </summary>
        public override string Title {
            get {
                return ".";
            }
            set {
                //не хранится
            }
        }
        public FakeCatalogNode(ralveto.Project.IDocument data) : base(DocumentNodeTypeEnum.FakeCatalog) {
            Document = data;
        }
        public override int ChildrenCount {
            get {
                return 0;
            }
        }
        public override INode GetChild(int index) {
            return null;
        }
        public override int IndexOf(INode child) {
            return 0;
        }
        /// <summary>
        /// Takes the first entry with the order key; if its value does not parse as an integer, the
        /// previous order is kept.
        /// </summary>
        public override void UpdateDataFromDocument() {
            base.UpdateDataFromDocument();
            Folder folderDoc = Document as Folder;
            if (folderDoc == null) return;
            if (folderDoc.desc == null || folderDoc.desc.descriptions == null) return;
            foreach (var desc in folderDoc.desc.descriptions) {
                if (hierarchyOrderKey == desc.key) {
                    int orderVal = -1;
                    if (!int.TryParse(desc.value, out orderVal)) break;
                    _order = orderVal;
                    break;
                }
            }
        }
        private vim.EntryStringString GetEntry(List<vim.EntryStringString> descriptions, string key) {
            foreach (var desc in descriptions) {
                if (key == desc.key) return desc;
            }
            return null;
        }
    }

    /// <summary>
    /// Dispatch and catalog document node for document hierarchy
    /// </summary>
    public class CatalogNode : DocumentNode {
        private int _order = 0;
        /// <summary>
        /// The getter returns the first child only when it is a FakeCatalogNode. The setter either
        /// replaces an existing fake node at index 0, detaching it and calling Remove on its
        /// document, or inserts the new node at index 0, so the fake node stays first.
        /// </summary>
        public DocumentNode FakeNode {
            get { return children != null && children.Count > 0 ? children[0] as FakeCatalogNode : null; }
            private set {
                FakeCatalogNode oldNode = FakeNode as FakeCatalogNode;
                if (oldNode == value) return;
                if (children == null) {
                    children = new List<DocumentNode>() { value };
                } else {
                    if (oldNode != null) {
                        oldNode.Parent = null;
                        if (oldNode.Document != null) {
                            oldNode.Document.Remove();
                        }
                        children[0] = value;
                    } else {
                        children.Insert(0, value);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the fake node's order when there is one, otherwise the local field. Setting stores
        /// the value locally and passes it to the fake node, which persists it. Without a fake node
        /// the change stays in memory only and is logged as an error.
        /// </summary>
        public override int Order {
            get {
                if (FakeNode == null) return _order;
                return FakeNode.Order;
            }
            internal set {
                if (Order == value) return;
                int oldOrder = _order;
                _order = value;
                if (FakeNode != null) {
                    FakeNode.Order = value;
                } else {
                    Debug.LogErrorFormat("_____________ fakeNode == null and order will not saved: {0} => {1}\nfor: {2} | {3}", oldOrder, _order, Title, Id);
                }
            }
        }
        protected List<DocumentNode> children = null;
        public override int ChildrenCount {
            get {
                if (children == null) return 0;
                return children.Count;
            }
        }
        public override INode GetChild(int index) {
            if (children == null || index < 0 || index >= children.Count) return null;
            return children[index];
        }
        public override int IndexOf(INode child) {
            if (children == null || child == null) return -1;
            return children.FindIndex(el => el == child);
        }
        /// <summary>
        /// The first child creates the list directly. After that, a child already present is
        /// ignored and a fake node goes to index 0 through FakeNode. Other children are inserted at
        /// index when it is below the current count and appended otherwise; for example, index 5
        /// with 3 children appends. Parent is set last.
        /// </summary>
        public virtual void AddChild(DocumentNode child, int index = -1) {
            if (children == null) {
                children = new List<DocumentNode>() { child };
            } else {
                if (children.Contains(child)) return;
                if (child.NodeType == DocumentNodeTypeEnum.FakeCatalog) {
                    FakeNode = child;
                } else {
                    if (index != -1 && children.Count > index) {
                        children.Insert(index, child);
                    } else {
                        children.Add(child);
                    }
                }
            }
            child.Parent = this;
        }
        /// <summary>
        /// Clears the child's Parent only if it points here; unlike DeleteChild, it neither deletes
        /// the subtree nor prunes empty catalogs.
        /// </summary>
        public virtual void RemoveChild(DocumentNode child) {
            if (child.Parent == this) child.Parent = null;
            children.Remove(child);
        }
        /// <summary>
        /// Removes the child and collects it, plus all its descendants when it is a catalog, then
        /// prunes this catalog if it is now empty. The child's Parent is cleared first, so when the
        /// recursive deletes empty it, its own OptimizeTree finds no parent and stops. For example,
        /// with root R holding only catalog C, and C holding only D, C.DeleteChild(0) returns D and
        /// then C.
        /// </summary>
        public virtual List<DocumentNode> DeleteChild(int index) {
            DocumentNode child = children[index];
            if (child.Parent == this) child.Parent = null;
            children.RemoveAt(index);
            var listOfDelete = new List<DocumentNode>() { child };
            if (child == FakeNode) {
                FakeNode = null;
            } else if (child is CatalogNode) {
                var childCatalog = child as CatalogNode;
                // Each recursive delete removes a child, so this loop walks from the last index down.
                for (int cnt = childCatalog.ChildrenCount - 1; cnt >= 0; cnt--) {
                    listOfDelete.AddRange(childCatalog.DeleteChild(cnt));
                }
            }
            List<DocumentNode> listOfRelocatedDocs = OptimizeTree();
            if (listOfRelocatedDocs != null) listOfDelete.AddRange(listOfRelocatedDocs);
            return listOfDelete;
        }
        /// <summary>
        /// Runs the same cascade as the index overload but finds the child by reference and has no
        /// fake-node branch.
        /// </summary>
        public virtual List<DocumentNode> DeleteChild(DocumentNode child) {
            if (child.Parent == this) child.Parent = null;
            children.Remove(child);
            var listOfDelete = new List<DocumentNode>() { child };
            if (child is CatalogNode) {
                var childCatalog = child as CatalogNode;
                for (int cnt = childCatalog.ChildrenCount - 1; cnt >= 0; cnt--) {
                    listOfDelete.AddRange(childCatalog.DeleteChild(cnt));
                }
            }
            List<DocumentNode> listOfRelocatedDocs = OptimizeTree();
            if (listOfRelocatedDocs != null) listOfDelete.AddRange(listOfRelocatedDocs);
            return listOfDelete;
        }
        /// <summary>
        /// Returns null while this catalog still has any child, a fake node included, or has no
        /// catalog parent. Otherwise the parent deletes this catalog and the method returns
        /// whatever that deletion removed.
        /// </summary>
        public List<DocumentNode> OptimizeTree() {
            if (ChildrenCount > 0) return null;
            CatalogNode parent = Parent as CatalogNode;
            if (parent == null) return null;
            return parent.DeleteChild(this);
        }

        public CatalogNode(string title) : base(DocumentNodeTypeEnum.Catalog) {
            Title = title;
        }
        protected CatalogNode(DocumentNodeTypeEnum type) : base(type) {
        }
        /// <summary>
        /// Renumbers direct children only, then saves each changed node that has a document. The
        /// titles of saved nodes are logged in one message, and each failed save is logged as an
        /// error. For a catalog the changed node is its fake node, whose Order setter has already
        /// saved once.
        /// </summary>
        public void ReasignOrder(Func<CatalogNode, DocumentNode> fakeCatalogBuilder) {
            var listOfWasChanged = new List<DocumentNode>();
            ReasignOrder(listOfWasChanged, fakeCatalogBuilder);
            string msg = string.Empty;
            foreach (var node in listOfWasChanged) {
                if (node.Document == null) {
                    continue;
                }
                if (node.Document.SaveChanges()) {
                    if (string.IsNullOrEmpty(msg)) {
                        msg = "was reassigned:\n" + node.Title;
                    } else {
                        msg += "\n" + node.Title;
                    }
                    continue;
                }
                Debug.LogErrorFormat("can't save changes in DB for viewpoint: {0})", node.Id);
            }
            if (!string.IsNullOrEmpty(msg)) Debug.Log(msg);
        }

        /// <summary>
        /// A child's position becomes its new order, and a fake node at index 0 is skipped. So with
        /// children fake, A (order 5), B (order 1), A becomes 1 and B becomes 2. A catalog without
        /// a fake node gets one from fakeCatalogBuilder, whose return value is ignored: the builder
        /// must attach the node itself, otherwise the catalog is logged and skipped.
        /// </summary>
        private void ReasignOrder(IList<DocumentNode> changedNodes, Func<CatalogNode, DocumentNode> fakeCatalogBuilder) {
            if (children == null) return;
            for (int cnt = 0; cnt < children.Count; cnt++) {
                DocumentNode child = children[cnt];
                if (child.Order != cnt && child.NodeType != DocumentNodeTypeEnum.FakeCatalog) {
                    if (child.NodeType == DocumentNodeTypeEnum.Catalog) {
                        CatalogNode childCatalog = child as CatalogNode;

                        if(childCatalog.FakeNode == null && fakeCatalogBuilder != null) {
                            fakeCatalogBuilder(childCatalog);
                        }

                        child = childCatalog.FakeNode;

                        if (child == null) {
                            Debug.LogErrorFormat("can't create fake folder for: {0}", childCatalog.Id);
                            continue;
                        }
                    }
                    child.Order = cnt;
                    changedNodes.Add(child);
                }
            }
        }
        /// <summary>
        /// Sorts the child list in place using Compare, so positions match orders again before
        /// ReasignOrder reads them.
        /// </summary>
        public void ReorderChildrenContainer() {
            children.Sort(Compare);
        }
        /// <summary>
        /// Fake nodes sort first, then lower Order, then title by culture-aware string.Compare; for
        /// example, two nodes of order 2 titled b and a put a first.
        /// </summary>
        int Compare(DocumentNode x, DocumentNode y) {
            if (x is FakeCatalogNode) return -1;
            if (y is FakeCatalogNode) return 1;
            int xOrder = x.Order, yOrder = y.Order;
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            else if (y == null) return 1;
            else if (xOrder != yOrder) {
                if (xOrder <= yOrder) {
                    return -1;
                }
                return 1;
            }
            return string.Compare(x.Title, y.Title);
        }
    }
}
