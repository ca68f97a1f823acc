/*
 * Checks that deleting a folder node from a catalog tree empties the folder and returns each
 * removed node.
 */
using documents;
using Xunit;

namespace Viewer.Tests
{
    public class DocumentTreeTests
    {
        [Fact]
        public void DeletingAFolderDeletesAndReportsAllItsChildren()
        {
            var root = new CatalogNode("Viewpoints");
            var folder = new CatalogNode("Level 1");
            root.AddChild(folder);
            var a = new CatalogNode("A");
            var b = new CatalogNode("B");
            var c = new CatalogNode("C");
            folder.AddChild(a);
            folder.AddChild(b);
            folder.AddChild(c);

            var deleted = root.DeleteChild(folder);

            Assert.Equal(0, folder.ChildrenCount);
            // Four is the folder itself plus A, B and C; the Contains checks cover the three
            // children.
            Assert.Equal(4, deleted.Count);
            Assert.Contains(a, deleted);
            Assert.Contains(b, deleted);
            Assert.Contains(c, deleted);
        }
    }
}
