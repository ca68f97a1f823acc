/*
 * Keeps a tree of DocumentNode objects that mirrors the project's documents, with each document
 * placed under catalog nodes built from the folder part of its path. Subscribe attaches handlers
 * to the project manager's added, removed, changed and closed document events. Those handlers
 * locate nodes by UUID with Find, create missing folders through FindOrCreateCatalog, reorder the
 * affected catalogs and raise OnHierarchyWasChanged once per batch. Removals also raise
 * OnNodesWereDeleted with the removed nodes. Subclasses supply the concrete nodes through the
 * Build overloads, and the base constructor already calls one of them through Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ralveto.Project;
using Debug = UnityEngine.Debug;

namespace documents
{
    public abstract class DocumentsManager
    {
        DocumentNode _root;

        public DocumentNode Root
        {
            get { return _root; }
            // Assigning the current root again does nothing. Any new root raises
            // OnHierarchyWasChanged, so every Reset notifies listeners.
            private set
            {
                if (_root == value)
                    return;

                _root = value;
                FireOnWasChanged();
            }
        }

        public event Action OnHierarchyWasChanged;
        public event Action<ICollection<DocumentNode>> OnNodesWereDeleted;

        protected void FireOnWasChanged()
        {
            if (OnHierarchyWasChanged != null)
                OnHierarchyWasChanged();
        }

        protected void FireOnWasDeleted(ICollection<DocumentNode> nodes)
        {
            if (OnNodesWereDeleted != null)
                OnNodesWereDeleted(nodes);
        }

        //------------------------------------

        internal abstract FakeCatalogNode CreateFakeFolderNode(List<string> fullPath);

        /// <summary>
        /// Factories for concrete nodes. Reset needs Build(Root), and FindExistCatalog only walks
        /// the tree when that root is a CatalogNode. FindOrCreateCatalog casts the Build(Catalog,
        /// title) result to CatalogNode and uses it directly, so that overload must return one.
        /// </summary>
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type);
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type, string title);
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type, IDocument rawData);

        //------------------------------------

        public DocumentsManager()
        {
            // This runs the subclass's Build override before the subclass constructor body has
            // run, so Build must not depend on state set there.
            Reset();
        }

        public virtual void Subscribe()
        {
            // With no project manager nothing is attached. Each call adds the handlers again, so
            // Subscribe and Unsubscribe have to be paired.
            if (ProjectManager.Instance == null)//SUB-5591
                return;

            ProjectManager.Instance.Prj4_AddedDocuments += AddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments += RemoveDocuments;
            ProjectManager.Instance.Prj4_ChangedDocuments += ChangeDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments += CloseDocuments;//SUB-3086, SUB-3087, SUB-3089
        }

        public virtual void Unsubscribe()
        {
            if (ProjectManager.Instance == null)//SUB-5591
                return;

            ProjectManager.Instance.Prj4_AddedDocuments -= AddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments -= RemoveDocuments;
            ProjectManager.Instance.Prj4_ChangedDocuments -= ChangeDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments -= CloseDocuments;//SUB-3086, SUB-3087, SUB-3089
        }

        public virtual void ResetEvents()
        {
            // Only hierarchy listeners are dropped; OnNodesWereDeleted keeps its subscribers.
            OnHierarchyWasChanged = null;
        }

        public virtual void Reset()
        {
            Root = Build(DocumentNodeTypeEnum.Root);
        }

        //------------------------------------

        protected DocumentNode Find(string id, INode root)
        {
            // Depth-first search that returns the first match in child order. Item and FakeCatalog
            // nodes are leaves here and match on their document's UUID. Any other node matches on
            // its own Id and otherwise searches its children.
            if (string.IsNullOrEmpty(id))
                return null;

            var node = root as DocumentNode;
            if (node == null)
                return null;

            switch (node.NodeType)
            {
                case DocumentNodeTypeEnum.Item:
                case DocumentNodeTypeEnum.FakeCatalog:
                    if (node.Document == null || node.Document.UUID != id)
                        return null;
                    return node;

                default:
                    if (node.Id == id)
                        return node;

                    if (node.ChildrenCount == 0)
                        return null;

                    for (var i = 0; i < node.ChildrenCount; i++)
                    {
                        var child = root.GetChild(i);
                        var res = Find(id, child);
                        if (res != null)
                            return res;
                    }
                    break;
            }
            return null;
        }

        protected virtual CatalogNode FindOrCreateCatalog(List<string> fullPath, FakeCatalogNode fakeCatalog)
        {
            // For example, with path ["A","B","C"] and only A present, FindExistCatalog returns A
            // with index 1. The loop then creates B and C and returns C.
            var currentIndex = -1;
            var currentParent = FindExistCatalog(fullPath, out currentIndex);

            // An index of -1 means the whole path already exists (or is empty). In that case
            // fakeCatalog is not attached here.
            if (currentIndex == -1)
                return currentParent;

            while (currentIndex < fullPath.Count)
            {
                var folderName = fullPath[currentIndex];
                var item = Build(DocumentNodeTypeEnum.Catalog, folderName) as CatalogNode;
                // Only the last new folder receives fakeCatalog as a child. It is inserted at
                // fakeCatalog.Order, or -1 when there is none. Intermediate folders are appended
                // and their parent is reordered.
                if (currentIndex == fullPath.Count - 1)
                {
                    if (fakeCatalog != null)
                        item.AddChild(fakeCatalog);
                    var index = fakeCatalog != null ? fakeCatalog.Order : -1;
                    currentParent.AddChild(item, index);
                }
                else
                {
                    currentParent.AddChild(item);
                    currentParent.ReorderChildrenContainer();
                }

                currentParent = item;
                currentIndex++;
            }
            return currentParent;
        }

        protected CatalogNode FindExistCatalog(List<string> fullPath, out int index)
        {
            var currentCatalog = Root as CatalogNode;
            // The index starts at 0 for a non-empty path and ends as the position of the first
            // segment that has no matching catalog title. It ends as -1 when every segment
            // matched.
            index = fullPath == null || fullPath.Count == 0 ? -1 : 0;

            if (currentCatalog == null || index == -1)
                return currentCatalog;

            while (index < fullPath.Count)
            {
                var folderName = fullPath[index];
                CatalogNode targetFolder = null;
                for (int i = 0; i < currentCatalog.ChildrenCount; i++)
                {
                    var catalogItem = currentCatalog.GetChild(i) as CatalogNode;

                    // Non-catalog children are skipped, and the first catalog whose Title equals
                    // the segment wins.
                    if (catalogItem == null || catalogItem.Title != folderName)
                        continue;

                    targetFolder = catalogItem;
                    break;
                }

                if (targetFolder == null)
                    return currentCatalog;

                currentCatalog = targetFolder;
                index++;
            }
            index = -1;
            return currentCatalog;
        }

        //------------------------------------

        private void AddDocuments(List<IDocument> documents)
        {
            var newItems = new List<DocumentNode>();
            foreach (var document in documents)
            {
                // Documents already present by UUID are skipped. Because each new node is added
                // immediately, a repeated UUID later in the same batch is skipped too.
                if (Find(document.UUID, Root) != null)
                    continue;

                var newItem = Add(document);
                if (newItem != null)
                    newItems.Add(newItem);
            }

            if (newItems.Count > 0)
            {
                foreach (var item in newItems)
                {
                    // Reordering happens after the whole batch is inserted. A FakeCatalog also
                    // reorders its grandparent, because FindOrCreateCatalog may have inserted the
                    // new folder there by the fake node's Order.
                    var parentCatalog = item.Parent as CatalogNode;
                    parentCatalog.ReorderChildrenContainer();//SUB-5181
                    if (item.NodeType == DocumentNodeTypeEnum.FakeCatalog && parentCatalog.Parent is CatalogNode)
                        (parentCatalog.Parent as CatalogNode).ReorderChildrenContainer();
                }
                FireOnWasChanged();
            }
        }

        private void RemoveDocuments(List<IDocument> documents)
        {
            // Each removal raises its own deletion event. The hierarchy event fires once, and only
            // if something was removed.
            bool needFire = false;
            foreach (var document in documents)
                if (Remove(document))
                    needFire = true;
            if (needFire)
                FireOnWasChanged();
        }

        protected virtual void ChangeDocuments(List<DocumentChange> changes)
        {
            var changedItems = new List<DocumentNode>();
            foreach (var item in changes)
            {
                // The fields flags tell Change whether the path moved. Nodes that are not found or
                // that fail are left out of the reorder pass.
                var changedItem = Change(item.doc, item.fields);
                if (changedItem != null)
                    changedItems.Add(changedItem);
            }

            if (changedItems.Count > 0)
            {
                foreach (var item in changedItems)
                {
                    var parentCatalog = item.Parent as CatalogNode;
                    parentCatalog.ReorderChildrenContainer();//SUB-5181
                    if (item.NodeType == DocumentNodeTypeEnum.FakeCatalog && parentCatalog.Parent is CatalogNode)
                        (parentCatalog.Parent as CatalogNode).ReorderChildrenContainer();
                }
                FireOnWasChanged();
            }
        }

        protected virtual void CloseDocuments(List<IDocument> documents)//SUB-3086, SUB-3087, SUB-3089
        {
            // The list is ignored: the tree is rebuilt from an empty root, and the Root setter
            // raises the hierarchy event.
            Reset();
        }

        protected virtual DocumentNode Add(IDocument item)
        {
            if (item == null)
                return null;

            try
            {
                var fullPath = item.path;
                // Folder documents become FakeCatalog nodes; every other document becomes an Item.
                var docType = item is Folder ? DocumentNodeTypeEnum.FakeCatalog : DocumentNodeTypeEnum.Item;
                var documentNode = Build(docType, item);
                // The last path element is the document's own entry, so dropping it leaves the
                // folder chain. For example, ["Docs","Plans","plan1"] gives ["Docs","Plans"]. An
                // empty path makes RemoveAt throw, which is logged and returns null.
                var lipPath = new List<string>(fullPath);
                lipPath.RemoveAt(lipPath.Count - 1);
                var fakeFolder = documentNode as FakeCatalogNode;
                var parent = FindOrCreateCatalog(lipPath, fakeFolder);
                if (parent == null)
                    return null;
                // The node is inserted at its own Order position within the parent catalog.
                parent.AddChild(documentNode, documentNode.Order);
                return documentNode;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        protected virtual bool Remove(IDocument item)
        {
            if (item == null)
                return false;

            try
            {
                var id = item.UUID;
                var node = Find(id, Root);
                if (node == null)
                    return false;

                // Whatever DeleteChild reports as removed is what deletion listeners receive.
                var deletedNodes = (node.Parent as CatalogNode).DeleteChild(node);// SUB-5181
                FireOnWasDeleted(deletedNodes);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        protected virtual DocumentNode Change(IDocument item, DocumentChange.Field chageType)
        {
            if (item == null)
                return null;

            try
            {
                var id = item.UUID;
                var node = Find(id, Root);
                if (node == null)
                    return null;

                // Node data is refreshed for every change. Only a Path flag can move the node to
                // another catalog.
                node.UpdateDataFromDocument();
                if (chageType.Has(DocumentChange.Field.Path))
                {
                    var oldCatalog = node.Parent as CatalogNode;
                    var fullPath = new List<string>(item.path);
                    fullPath.RemoveAt(fullPath.Count - 1);
                    var fakeFolder = node as FakeCatalogNode;
                    var newCatalog = FindOrCreateCatalog(fullPath, fakeFolder);

                    // After moving, OptimizeTree on the old catalog may remove nodes. Deletion
                    // listeners are told only when it returns a collection.
                    if (newCatalog != oldCatalog)
                    {
                        oldCatalog.RemoveChild(node);
                        newCatalog.AddChild(node, node.Order);
                        var deletedNodes = oldCatalog.OptimizeTree();
                        if (deletedNodes != null)
                            FireOnWasDeleted(deletedNodes);
                    }
                }
                // The node is returned even when it did not move, so ChangeDocuments still
                // reorders its catalog.
                return node;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        //------------------------------------

        public virtual IList<DocumentNode> DeleteNodes(IList<DocumentNode> nodes)
        {
            var deletedNodes = new List<DocumentNode>(nodes.Count);
            foreach (var node in nodes)
            {
                // Nodes without a catalog parent are skipped. All removals are reported in one
                // deletion event and returned.
                var catalog = node.Parent as CatalogNode;
                if (catalog != null)
                {
                    var removedNodes = catalog.DeleteChild(node);
                    deletedNodes.AddRange(removedNodes);
                }
            }

            if (deletedNodes.Count > 0)
                FireOnWasDeleted(deletedNodes);
                
            return deletedNodes;
        }

        internal static void ChangePath(DocumentNode node, string folderPath)
        {
            // A catalog refreshes its Id and then passes that Id as the folder path to each child,
            // recursing down the subtree. Items and fake catalogs rewrite their document path, and
            // other node types are left untouched.
            switch (node.NodeType)
            {
                case DocumentNodeTypeEnum.Catalog:
                    node.ResetId();
                    for (var i = 0; i < node.ChildrenCount; i++)
                        ChangePath(node.GetChild(i) as DocumentNode, node.Id);
                    return;                    

                case DocumentNodeTypeEnum.Item:
                case DocumentNodeTypeEnum.FakeCatalog:
                    break;

                default:
                    return;
            }

            var path = node.Document.path;
            var title = node.Title;
            // The document's path list is cleared and refilled in place. Splitting "A//B/" on '/'
            // keeps only "A" and "B", and the title is then appended, giving ["A","B",title].
            path.Clear();
            foreach (var pathStep in folderPath.Split('/'))
            {
                if (!string.IsNullOrEmpty(pathStep))
                    path.Add(pathStep);
            }
            path.Add(title);
            node.ResetId();

            // A failed save leaves the changed path in memory and only logs an error.
            if (!node.Document.SaveChanges())
                Debug.LogErrorFormat("can't save changes (new path: {0}) for: {1}", folderPath, node.Id);
        }
    }
}
