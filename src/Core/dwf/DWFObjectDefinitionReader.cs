/*
 * Reads a DWF object definition XML document through the SimpleXmlReader callbacks, and reports
 * its property sets, object definitions and object instances to the write handler. Depth 0 accepts
 * one of four object-definition roots and records its version, and depth 1 selects the Properties,
 * Objects or Instances collection. Depth 2 builds one property, object or instance, and depths 3
 * and 4 attach refs strings and properties to the current object. A depth-1 Properties collection
 * is gathered in currentID, currentRefs and currentProperties and reported when it closes. Each
 * object or instance is held in currentObject, then reported and dropped when its depth-2 element
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using vim;


namespace dwf
{
  internal sealed class DWFObjectDefinitionReader : SimpleXmlReader
  {
    //
    // Enums
    [Flags]
    private enum ProviderType
    {
      eProvideNone = 0,
      eProvideVersion = (1 << 0),
      eProvideProperties = (1 << 1),
      eProvideObjects = (1 << 2),
      eProvideInstances = (1 << 3),

      /// <summary>
      /// eProvideAttributes is just the version bit in this reader.
      /// </summary>
      eProvideAttributes = eProvideVersion,
      eProvideElements = eProvideProperties | eProvideObjects | eProvideInstances,

      /// <summary>
      /// eProvideAll (0xFF) includes this 0x10 bit, so under the default flags Property elements
      /// get false as their second argument.
      /// </summary>
      eProvideCustomizeAttributes = 0x10,

      eProvideAll = 0xFF,
    };


    //
    // Constructors
    public DWFObjectDefinitionReader(IParseDWFWriteHandler _writeHandler)
      : base (_writeHandler)
    {
    }


    //
    // Methods

    protected override void NotifyStartElementImpl()
    {
      string name = reader.LocalName;
      switch (elementDepth)
      {
        case 0:
          {
            // The only top level elements we intend to support are the main collection, Object Definitions, and Version.
            if (name == DwfXml.Element_PageObjectDefinition || name == DwfXml.Element_SpaceObjectDefinition || name == DwfXml.Element_ObjectDefinition || name == DwfXml.Element_GlobalObjectDefinition)
            {
              if ((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion)
              {
                ProviderType nFound = ProviderType.eProvideNone;
                Utils.parseAttributes(reader, () =>
                {
                  if ((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion && (nFound & ProviderType.eProvideVersion) != ProviderType.eProvideVersion
                  && reader.Name == DwfXml.Attribute_Version)
                  {
                    nFound |= ProviderType.eProvideVersion;
                    version = reader.Value;
                  }
                });
              }
            }
            else
            {
              // A root with any other name clears every flag, so no depth-1 branch matches,
              // currentObject stays null, and nothing is collected.
              providerFlags = ProviderType.eProvideNone;
            }
          }
          break;
        case 1:
          {
            if ((providerFlags & ProviderType.eProvideProperties) == ProviderType.eProvideProperties && name == DwfXml.Element_Properties)
            {
              // There is no first-occurrence mask here, so a repeated ID or Refs attribute
              // overwrites the earlier value. A missing one stays null from the previous reset.
              Utils.parseAttributes(reader, () =>
              {
                if (reader.Name == DwfXml.Attribute_ID)
                {
                  currentID = reader.Value;
                }
                else if (reader.Name == DwfXml.Attribute_Refs)
                {
                  currentRefs = reader.Value;
                }
              });
              currentCollectionProvider = ProviderType.eProvideProperties;
              // A fresh list is made for each Properties collection and handed to OnProperties
              // when the collection ends.
              currentProperties = new List<IDefinedProperty>();
            }
            else if ((providerFlags & ProviderType.eProvideObjects) == ProviderType.eProvideObjects && name == DwfXml.Element_Objects)
            {
              currentCollectionProvider = ProviderType.eProvideObjects;
            }
            else if ((providerFlags & ProviderType.eProvideInstances) == ProviderType.eProvideInstances && name == DwfXml.Element_Instances)
            {
              currentCollectionProvider = ProviderType.eProvideInstances;
            }
            else
            {
              currentCollectionProvider = ProviderType.eProvideNone;
            }
          }
          break;
        case 2:
          {
            if (currentCollectionProvider == ProviderType.eProvideProperties && name == DwfXml.Element_Property)
            {
              DwfProperty newProperty = new DwfProperty();
              newProperty.ParseAttributes(reader, 0 == (providerFlags & ProviderType.eProvideCustomizeAttributes));
              currentProperties.Add(newProperty);
            }
            else if (currentCollectionProvider == ProviderType.eProvideObjects && name == DwfXml.Element_Object)
            {
              // Note: On the read side, I think it'll work out much nicer to keep everything in sequence, and build trees later if the writer expects that.
              currentObject = new DefinedObject();
              // DefinedObject.ParseAttributes does not read its second argument.
              currentObject.ParseAttributes(reader, false);
            }
            else if (currentCollectionProvider == ProviderType.eProvideInstances && name == DwfXml.Element_Instance)
            {
              // The pre-increment numbers the first instance 1. instanceSequence is never reset,
              // so numbering carries on across Instances collections and ProcessFile calls on the
              // same reader.
              currentObject = new DefinedObjectInstance(++instanceSequence);
              currentObject.ParseAttributes(reader, false);
            }
          }
          break;
        case 3:
          {
            // A Properties child of the current object contributes only its refs string, added
            // once for each such element.
            if (currentObject != null && (providerFlags & ProviderType.eProvideProperties) == ProviderType.eProvideProperties
              && name == DwfXml.Element_Properties)
            {
              Utils.parseAttributes(reader, () =>
              {
                if (reader.Name == DwfXml.Attribute_Refs)
                {
                  currentObject.AddDefinedPropertyRefs(reader.Value);
                }
              });
            }
          }
          break;
        case 4:
          {
            // The name of the depth-3 element between the object and this Property is not checked.
            if (currentObject != null && name == DwfXml.Element_Property)
            {
              DwfProperty newProperty = new DwfProperty();
              newProperty.ParseAttributes(reader, 0 == (providerFlags & ProviderType.eProvideCustomizeAttributes));
              currentObject.AddDefinedProperty(newProperty);
            }
          }
          break;
      }
    }

    protected override void NotifyEndElementImpl()
    {
      switch (elementDepth)
      {
        case 1:
          {
            // The collected set is reported once, when the depth-1 Properties element ends. The
            // fields are then cleared so the next collection starts empty.
            if (currentCollectionProvider == ProviderType.eProvideProperties)
            {
              // Indicates end to Properties element.
              writeHandler.OnProperties(currentID, currentRefs, currentProperties);

              // Reset
              currentID = null;
              currentRefs = null;
              currentProperties = null;
            }
            // The collection is cleared for every depth-1 end, so elements that follow are ignored
            // until the next recognised collection.
            currentCollectionProvider = ProviderType.eProvideNone;
          }
          break;
        case 2:
          {
            // Property elements need nothing at their end, because they were stored when they
            // started.
            if (currentCollectionProvider == ProviderType.eProvideProperties)
            {
            }
            else if (currentCollectionProvider == ProviderType.eProvideObjects && currentObject != null)
            {
              // OnObject receives the whole object, including any properties and refs added at
              // depths 3 and 4.
              writeHandler.OnObject(currentObject);
              currentObject = null;
            }
            else if (currentCollectionProvider == ProviderType.eProvideInstances && currentObject != null)
            {
              writeHandler.OnObjectInstance(currentObject);
              currentObject = null;
            }
          }
          break;
      }
    }


    //
    // Members
    private ProviderType providerFlags = ProviderType.eProvideAll;

    /// <summary>
    /// Holds the object or instance being built between the start and end of its depth-2 element,
    /// and is null otherwise.
    /// </summary>
    private DefinedObject currentObject = null;

    private ProviderType currentCollectionProvider;
    /// <summary>
    /// Counter behind the sequence number given to each DefinedObjectInstance.
    /// </summary>
    private uint instanceSequence;
    private String currentID;
    private string currentRefs;
    private List<IDefinedProperty> currentProperties = null;


    //
    // Nested Types

    private class DefinedObject : IDefinedObject
    {
      //
      // IDefinedObject interface
      public string Id
      {
        get;
        set;
      }

      public List<IDefinedProperty> Properties
      {
        get;
        set;
      }

      public List<string> Refs
      {
        get;
        set;
      }

      //
      // Instance Sequence Allocator

      public virtual uint InstanceSequence { get { return 0; } set { } }
      /// <summary>
      /// A plain object reports 0, 0 and null for these instance properties and ignores assignments
      /// to them. DefinedObjectInstance overrides them to store values.
      /// </summary>
      public virtual uint InstanceObjectId { get { return 0; } set { } }
      public virtual string InstanceChildrenId { get { return null; } set { } }


      //
      // Constructors

      public DefinedObject()
      {
        Id = null;
        // Both lists are created here, so AddDefinedProperty and AddDefinedPropertyRefs need no
        // null checks.
        Properties = new List<IDefinedProperty>();
        Refs = new List<string>();
      }


      //
      // Methods

      public void AddDefinedProperty(IDefinedProperty property)
      {
        Properties.Add(property);
      }

      public void AddDefinedPropertyRefs(string refs)
      {
        Refs.Add(refs);
      }

      public virtual void ParseAttributes(XmlReader reader, bool bIgnoreCustomizeAttribute = false)
      {
        uint nFound = 0;
        Utils.parseAttributes(reader, () =>
        {
          if ((nFound & 0x1) == 0 && reader.Name == DwfXml.Attribute_ID)
          {
            nFound |= 0x1;
            // Only the first ID attribute is kept.
            Id = reader.Value;
          }
        });
      }

    }

    private sealed class DefinedObjectInstance : DefinedObject
    {
      //
      // Properties

      // Instance Sequence Allocator
      public override uint InstanceSequence { get; set; }
      public override uint InstanceObjectId { get; set; }
      public override string InstanceChildrenId { get; set; }



      //
      // Constructors

      /// <summary>
      /// Due to limitations of the DWFX Object Schema and our needs, we introduce a local sequence number per instance.  Caveat, if multiple Instance lists are provided there may
      /// be some collision in both directions.  A quick fix would be to use some combination of the list-id and the local sequence number.
      /// </summary>
      /// <param name="nSequence"></param>
      public DefinedObjectInstance(uint nSequence)
      {
        InstanceSequence = nSequence;
        InstanceObjectId = 0;
        InstanceChildrenId = null;
      }

      //
      // Methods

      public override void ParseAttributes(XmlReader reader, bool bIgnoreCustomizeAttribute = false)
      {
        // The base pass reads ID first, so the GUID fallback below sees whether one was present.
        base.ParseAttributes(reader, bIgnoreCustomizeAttribute);

        uint nFound = 0;
        Utils.parseAttributes(reader, () =>
        {
          if ((nFound & 0x1) == 0 && reader.Name == DwfXml.Attribute_Object)
          {
            nFound |= 0x1;
            // The Object attribute is stored as its Hash.Int value, while Children is kept as the
            // raw string. The first occurrence of each wins.
            InstanceObjectId = Hash.Int(reader.Value);
          }
          else if ((nFound & 0x4) == 0 && reader.Name == DwfXml.Attribute_Children)
          {
            nFound |= 0x4;
            InstanceChildrenId = reader.Value;
          }
        });

        // HACK - In DWFX in at least one case (ObjectDefinition-Instance-Set in XpsPRint.dwfx - an optional description has been omitted), this string is null.
        // So we fill it in so we don't have to deal with it on the .NET side, nor generate many more interfaces to support optional descriptions.
        // It would be better if we had these descriptions present in the DWFX, but for short term solution, this works.
        if (string.IsNullOrEmpty(Id))
        {
          // A missing or empty ID becomes a fresh random GUID string, so such instances get
          // distinct ids that change from run to run.
          Id = Guid.NewGuid().ToString();
        }
      }
    }


  }
}
