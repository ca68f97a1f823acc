/*
 * Streams a DWF global content XML document through the SimpleXmlReader start and end callbacks,
 * and reports its entities, objects and shared property sets to the write handler. Depth 0 checks
 * for the Content root and records its version. Depth 1 picks the active collection, and deeper
 * elements build records on a stack of property containers. Each container push comes with a push
 * of its refs string onto a second stack, so both stacks keep the same height and are popped
 * together. When a record closes it is popped and sent on: objects through OnObject with the
 * enclosing record's hashed id as parent, and property sets through OnProperties, with nested sets
 * also registered in their enclosing container.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using vim;

namespace dwf
{
  /// <summary>
  /// The base class keeps elementDepth at 0 for the root in both its start and end callbacks, at 1
  /// for its children, and so on. An empty element gets its start and end callbacks at the same
  /// depth.
  /// </summary>
  internal sealed class DWFGlobalContentReader : SimpleXmlReader
  {
    //
    // Enums
    [Flags]
    private enum ProviderType
    {
      /// <summary>
      /// Each bit selects a part of the document to handle. A collection at depth 1 is handled only
      /// when its bit is set in providerFlags.
      /// </summary>
      eProvideNone = 0,
      eProvideClasses = (1 << 0),
      eProvideFeatures = (1 << 1),
      eProvideEntities = (1 << 2),
      eProvideObjects = (1 << 3),
      eProvideGroups = (1 << 4),
      eProvideSharedProperties = (1 << 5),

      eProvideVersion = (1 << 8),

      eProvideElements = 0xFF,
      /// <summary>
      /// The depth-0 test compares against the whole 0xF00 mask, so all four of these bits must be
      /// set, not just eProvideVersion.
      /// </summary>
      eProvideAttributes = 0xF00,

      /// <summary>
      /// When this bit is clear in providerFlags, Property elements are parsed with true as the
      /// second argument, which is the case under the default flags.
      /// </summary>
      eProvideCustomizeAttributes = (1 << 12),

      eProvideAll = 0xFFFF
    };

    private enum RefType
    {
      BaseClasses = 0,
      ChildEntities,
      Classes,
      ContentElements,
      Entity,
      Features,
      PropertySets,
    }


    //
    // Constructors
    public DWFGlobalContentReader(IParseDWFWriteHandler _writeHandler)
      : base(_writeHandler)
    {
    }


    //
    // DWFXML Methods
    protected override void NotifyStartElementImpl()
    {
      string name = reader.LocalName;
      switch (elementDepth)
      {
        case 0:
          {
            // all that is required is this XML file's version.
            if (name == DwfXml.Element_Content)
            {
              // The default providerFlags include every eProvideAttributes bit, so the version is
              // read. nFound makes sure only the first Version attribute is kept.
              if ((providerFlags & ProviderType.eProvideAttributes) == ProviderType.eProvideAttributes)
              {
                ProviderType nFound = ProviderType.eProvideNone;
                Utils.parseAttributes(reader, () =>
                {
                  if (((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion) && ((nFound & ProviderType.eProvideVersion) != ProviderType.eProvideVersion)
                  && (reader.Name == DwfXml.Attribute_Version))
                  {
                    nFound |= ProviderType.eProvideVersion;
                    version = reader.Value;
                  }
                });
              }
            }
            else
            {
              // A root other than Content clears every bit. Every depth-1 branch then fails, the
              // collection stays None, and nothing below is recorded or reported.
              providerFlags = ProviderType.eProvideNone;
            }
          }
          break;
        case 1:
          {
            // If providerFlags requests Classes, Features or Groups, those elements throw. The
            // default flags do not request them, so these elements take the final branch.
            if ((providerFlags & ProviderType.eProvideClasses) == ProviderType.eProvideClasses && name == DwfXml.Element_Classes)
            {
              // NOTE: Entities are unlikely to have referenced classes.  Happy to provide if we've got input files that use them.
              throw new NotImplementedException("Unsupported data type");
            }
            else if ((providerFlags & ProviderType.eProvideFeatures) == ProviderType.eProvideFeatures && name == DwfXml.Element_Features)
            {
              // NOTE: Entities are unlikely to use features.  Happy to provide if we've got input files that use them.
              throw new NotImplementedException("Unsupported data type");
            }
            else if ((providerFlags & ProviderType.eProvideEntities) == ProviderType.eProvideEntities && name == DwfXml.Element_Entities)
            {
              currentCollectionProvider = ProviderType.eProvideEntities;
            }
            else if ((providerFlags & ProviderType.eProvideObjects) == ProviderType.eProvideObjects && name == DwfXml.Element_Objects)
            {
              currentCollectionProvider = ProviderType.eProvideObjects;
            }
            else if ((providerFlags & ProviderType.eProvideGroups) == ProviderType.eProvideGroups && name == DwfXml.Element_Groups)
            {
              // NOTE: Groups are not supported.
              throw new NotImplementedException("Unsupported data type");
            }
            else if ((providerFlags & ProviderType.eProvideSharedProperties) == ProviderType.eProvideSharedProperties && name == DwfXml.Element_SharedProperties)
            {
              currentCollectionProvider = ProviderType.eProvideSharedProperties;
            }
            else
            {
              // Any other child, or one whose bit is not requested, clears the collection, so its
              // descendants are ignored at depth 2 and deeper.
              currentCollectionProvider = ProviderType.eProvideNone;
            }
          }
          break;
        case 2:
          {
            if (currentCollectionProvider == ProviderType.eProvideEntities && name == DwfXml.Element_Entity)
            {
              DwfEntity tempEntity = new DwfEntity();
              // The container's refs attribute, or an empty string, is pushed for each container
              // so the refs stack stays the same height as the container stack.
              string refs = String.Empty;
              // ParseAttributes leaves refs as String.Empty when the element has no refs
              // attribute.
              tempEntity.ParseAttributes(reader, ref refs);
              unresolveds.Push(refs);
              propertyContainer.Push(tempEntity);
            }
            else if (currentCollectionProvider == ProviderType.eProvideObjects && name == DwfXml.Element_Object)
            {
              // First time we've seen a contained element while using Entities... this attempts to clarify what our request is.
              DwfObject tempObject = new DwfObject();
              // This is a top-level object. Its parent field is never assigned on this path, so
              // ProvideObject reports 0 as its parent.
              string refs = String.Empty;
              tempObject.ParseAttributes(reader, ref refs);
              unresolveds.Push(refs);
              propertyContainer.Push(tempObject);
            }
            else if (currentCollectionProvider == ProviderType.eProvideSharedProperties && name == DwfXml.Element_Properties)
            {
              // when we encounter a content element that has content data (pages, paper, text, block, circle, arc, 
              // ellipse, path, contour, ink, polygon, polyline, polymarker, raster), we should expect a new set of properties
              // nested underneath;  These property sets are designed to be additive, such that when generating the 
              // composite set of properties you must combine the local parent property set and the instanced property set,
              // with a look aside in the instanced set against the property names defined in the parent (for means of
              // overriding only the differences).

              DwfPropertySet tempPropertySet = new DwfPropertySet();
              string refs = String.Empty;
              tempPropertySet.ParseAttributes(reader, ref refs);
              unresolveds.Push(refs);
              // TempPropertySet is now empty, since we haven't encountered any property data yet.  We'll
              // encounter a "Property" element next, when this pattern repeats.
              propertyContainer.Push(tempPropertySet);
            }
          }
          break;
        default:
          {
            // A nested object is pushed above its enclosing record, which becomes its parent when
            // it closes.
            if (currentCollectionProvider == ProviderType.eProvideObjects && name == DwfXml.Element_Object)
            {
              DwfObject tempObject = new DwfObject();
              string refs = String.Empty;
              tempObject.ParseAttributes(reader, ref refs);
              unresolveds.Push(refs);
              propertyContainer.Push(tempObject);
            }
            else if (currentCollectionProvider != ProviderType.eProvideNone && name == DwfXml.Element_Properties)
            {
              DwfPropertySet tempPropertySet = new DwfPropertySet();
              string refs = String.Empty;
              tempPropertySet.ParseAttributes(reader, ref refs);
              unresolveds.Push(refs);
              propertyContainer.Push(tempPropertySet);
            }
            else if (currentCollectionProvider != ProviderType.eProvideNone && name == DwfXml.Element_Property)
            {
              DwfProperty newProper = new DwfProperty();
              // The property goes into whichever record is on top of the stack, that is, the
              // innermost open Object, Entity or Properties. Peek throws if no record is open.
              newProper.ParseAttributes(reader, 0 == (providerFlags & ProviderType.eProvideCustomizeAttributes));
              propertyContainer.Peek().AddProperty(newProper);
            }
          }
          break;
      }
    }



    /// <summary>
    /// This runs after elementDepth has been decremented, so the depth matches the one the
    /// element's start callback saw.
    /// </summary>
    protected override void NotifyEndElementImpl()
    {
      string name = reader.LocalName;
      switch (elementDepth)
      {
        case 0:
          {
            // At the end of the root, any records still open are dropped, so a later ProcessFile
            // call starts from empty stacks.
            currentCollectionProvider = ProviderType.eProvideNone;
            while (propertyContainer.Count > 0)
              propertyContainer.Pop();

            while (unresolveds.Count > 0)
              unresolveds.Pop();

          }
          break;
        case 1:
          {
            currentCollectionProvider = ProviderType.eProvideNone;
          }
          break;
        case 2:
          {
            // The element name is not checked here. Any depth-2 element that ends inside an active
            // collection pops and reports the top record, and Provide or ProvideObject throws if
            // no record is open.
            if (currentCollectionProvider == ProviderType.eProvideEntities)
            {
              // Indicates end of entities element in the DWF.
              Provide();
            }
            else if (currentCollectionProvider == ProviderType.eProvideObjects)
            {
              // Indicates end of objects element in the DWF.
              ProvideObject();
            }
            else if (currentCollectionProvider == ProviderType.eProvideSharedProperties)
            {
              // Indicates end of SharedProperties in the dwf
              Provide();
            }

          }
          break;
        default:
          {
            if (currentCollectionProvider == ProviderType.eProvideObjects && name == DwfXml.Element_Object)
            {
              if (propertyContainer.Count == 0 || unresolveds.Count == 0)
              {
                throw new Exception("Malformed DWF Contents");
              }

              // The object is read before the pop, so after the pop the top of the stack is the
              // enclosing record.
              DwfObject currentContainer = (DwfObject)propertyContainer.Peek();
              propertyContainer.Pop();

              // The enclosing record's id goes through Hash.Int to become the parent, or the
              // parent is 0 when the stack is now empty. For example, Object B inside Object A
              // reports parent = Hash.Int(A.id).
              currentContainer.parent = (propertyContainer.Count > 0) ? Hash.Int((propertyContainer.Peek()).id) : 0;
              writeHandler.OnObject(currentContainer.id, unresolveds.Peek(), currentContainer.properties, currentContainer.hashEntity, currentContainer.parent);
              // The refs string is peeked before its pop. Because both stacks move in step, it
              // belongs to the object just popped.
              unresolveds.Pop();
            }
            else if (currentCollectionProvider != ProviderType.eProvideNone && name == DwfXml.Element_Properties)
            {
              // We've come to the end of a set of properties
              if (propertyContainer.Count == 0 || unresolveds.Count == 0)
              {
                throw new Exception("Malformed DWF Contents");
              }

              DwfPropertySet currentPropertySet = (DwfPropertySet)propertyContainer.Peek();
              propertyContainer.Pop();
              {
                // for recording the resultant hash!
                propertyContainer.Peek().AddContainer(Hash.Int(currentPropertySet.id));
              }

              // Unlike Provide, this call passes the set's containers, which stay null if the set
              // had no nested sets.
              writeHandler.OnProperties(currentPropertySet.id, unresolveds.Peek(), currentPropertySet.properties, currentPropertySet.containers);
              unresolveds.Pop();
            }
          }
          break;
      }
    }

    /// <summary>
    /// Reports and pops the record of a depth-2 Entity or shared Properties element. Only id, refs
    /// and properties are passed, so containers gathered from nested sets are not part of this
    /// call.
    /// </summary>
    void Provide()
    {
      if (propertyContainer.Count == 0 || unresolveds.Count == 0)
      {
        throw new Exception("Malformed DWF Contents");
      }

      DwfPropertyContainer propertySet = propertyContainer.Peek();
      writeHandler.OnProperties(propertySet.id, unresolveds.Peek(), propertySet.properties);
      propertyContainer.Pop();
      unresolveds.Pop();
    }


    void ProvideObject()
    {
      if (propertyContainer.Count == 0 || unresolveds.Count == 0)
      {
        throw new Exception("Malformed DWF Contents");
      }

      DwfObject propertySet = (DwfObject)(propertyContainer.Peek());
      // hashEntity is 0 when the object had no EntityRef attribute.
      writeHandler.OnObject(propertySet.id, unresolveds.Peek(), propertySet.properties, propertySet.hashEntity, propertySet.parent);
      propertyContainer.Pop();
      unresolveds.Pop();
    }


    //
    // Members
    private ProviderType providerFlags = ProviderType.eProvideEntities | ProviderType.eProvideObjects | ProviderType.eProvideSharedProperties | ProviderType.eProvideAttributes;

    /// <summary>
    /// This is the collection chosen at depth 1. While it is None, descendants are skipped.
    /// </summary>
    private ProviderType currentCollectionProvider;
    /// <summary>
    /// Holds the refs string for each open record and is kept at the same height as
    /// propertyContainer.
    /// </summary>
    private Stack<string> unresolveds = new Stack<string>();
    /// <summary>
    /// Holds the open records, with the innermost on top.
    /// </summary>
    private Stack<DwfPropertyContainer> propertyContainer = new Stack<DwfPropertyContainer>();

    private List<DwfEntity> entities = new List<DwfEntity>();
    private List<DwfObject> objects = new List<DwfObject>();

    //
    //  Nested types

    class DwfPropertyContainer
    {
      public String id;

      /// <summary>
      /// Both lists are created on the first add, so a record with no Property or nested set
      /// reports null rather than an empty list.
      /// </summary>
      public void AddProperty(DwfProperty property)
      {
        if (properties == null)
          properties = new List<IDefinedProperty>();
        properties.Add(property);
      }

      public void AddContainer(UInt32 containerId)
      {
        if (containers == null)
          containers = new List<UInt32>();
        containers.Add(containerId);
      }

      public List<IDefinedProperty> properties = null;
      public List<UInt32> containers = null;
    }

    class DwfPropertySet : DwfPropertyContainer
    {
      private bool closed;
      private string label;

      /// <summary>
      /// Has this container been closed for the production of properties.
      /// </summary>
      public bool IsClosed { get { return closed; } }


      /// <summary>
      /// Each nFound bit keeps only the first occurrence of its attribute. refs starts from the
      /// caller's value, so that value is handed back unchanged when there is no refs attribute.
      /// </summary>
      public virtual void ParseAttributes(XmlReader reader, ref string unresolved)
      {
        uint nFound = 0;
        string refs = unresolved;
        Utils.parseAttributes(reader, () =>
        {
          if ((nFound & 0x1) == 0 && (reader.Name == DwfXml.Attribute_ID))
          {
            nFound |= 0x1;
            id = reader.Value;
          }
          else if ((nFound & 0x2) == 0 && (reader.Name == DwfXml.Attribute_Label))
          {
            nFound |= 0x2;
            label = reader.Value;
          }
          else if ((nFound & 0x10) == 0 && (reader.Name == DwfXml.Attribute_Closed))
          {
            nFound |= 0x10;
            // Only the exact lowercase value "true" sets closed.
            closed = (reader.Value == "true") ? true : false;
          }
          else if ((nFound & 0x20) == 0 && (reader.Name == DwfXml.Attribute_Refs))
          {
            nFound |= 0x20;
            refs = reader.Value;
          }
        });
        unresolved = refs;

      }

    }

    class DwfContentElement : DwfPropertySet
    {

    }

    class DwfRenderable : DwfContentElement
    {

    }

    sealed class DwfEntity : DwfContentElement
    {
      public override void ParseAttributes(XmlReader reader, ref string unresolved)
      {
        base.ParseAttributes(reader, ref unresolved);
      }
    }

    sealed class DwfObject : DwfRenderable
    {
      /// <summary>
      /// This is assigned only when the object closes at depth 3 or deeper, and it is 0 otherwise.
      /// </summary>
      public UInt32 parent;
      public UInt32 hashEntity;


      public override void ParseAttributes(XmlReader reader, ref string unresolved)
      {
        // The base pass reads id, label, closed and refs. A second pass then takes the first
        // EntityRef through Hash.Int into hashEntity.
        base.ParseAttributes(reader, ref unresolved);
        
        uint nFound = 0;
        Utils.parseAttributes(reader, () =>
        {
          if ((nFound & 0x1) == 0 && (reader.Name == DwfXml.Attribute_EntityRef))
          {
            nFound |= 0x1;
            hashEntity = Hash.Int(reader.Value);
          }
        });
      }
    }

  }
}
