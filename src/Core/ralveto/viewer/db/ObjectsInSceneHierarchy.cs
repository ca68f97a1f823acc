/*
 * Plain row with a long object id and parent id, two long IfcGuid fields and an AuthoringToolId
 * string; it has no SQLite attributes.
 */
namespace ralveto.viewer.db
{
    public class ObjectsInSceneHierarchy
    {
        public long EvvirelId { get; set; }
        public long ParentObject { get; set; }
        public long IfcGuid1 { get; set; }
        public long IfcGuid2 { get; set; }
        public string AuthoringToolId { get; set; }
    }  
}
