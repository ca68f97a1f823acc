using System.Collections.Generic;

namespace dwf
{
    /// <summary>
    /// Receives what the DWF readers find, in document order: property sets (with the ids they
    /// refer to), objects and object instances. ObjectDBWriter writes them into SQLite.
    /// </summary>
    public interface IParseDWFWriteHandler
    {
        void OnBegin();
        void OnEnd();

        /// <summary>A property set; refs is a whitespace separated list of the ids of the sets it extends.</summary>
        void OnProperties(string id, string refs, List<IDefinedProperty> properties);
        /// <summary>As above, plus the hashed ids of the property sets nested in it.</summary>
        void OnProperties(string id, string refs, List<IDefinedProperty> properties, List<uint> propertyContainerRefs);

        /// <summary>An object of an object definition file.</summary>
        void OnObject(IDefinedObject defObject);
        /// <summary>An instance of an object definition file.</summary>
        void OnObjectInstance(IDefinedObject defObject);

        /// <summary>An object of global content; refId is the hashed entity it refers to, parentId the hashed enclosing object (0 at top level).</summary>
        void OnObject(string id, string refs, List<IDefinedProperty> properties, uint refId, uint parentId);
        /// <summary>An instance of section content; objectId is the hashed renderable it shows.</summary>
        void OnObjectInstance(string id, uint objectId);
    }

    /// <summary>One property (category, name, value) with the hashes of its strings.</summary>
    public interface IDefinedProperty
    {
        string Name { get; }
        string Value { get; }
        string Category { get; }
        uint HashName { get; }
        uint HashValue { get; }
        uint HashCategory { get; }
    }

    /// <summary>An object or instance of an object definition file.</summary>
    public interface IDefinedObject
    {
        string Id { get; }
        List<IDefinedProperty> Properties { get; }
        /// <summary>The refs attributes of its nested Properties elements, one string each.</summary>
        List<string> Refs { get; }
        /// <summary>Hashed id of the object an instance shows; 0 for an object.</summary>
        uint InstanceObjectId { get; }
        /// <summary>Whitespace separated ids of an instance's children; null for an object.</summary>
        string InstanceChildrenId { get; }
    }
}
