/*
 * Reads a DWF section content XML document and reports each Instance element at depth 2 to the
 * write handler, as its id and the Hash.Int value of its renderable reference. The root's version
 * is recorded at depth 0 when the root is SectionContent or ContentResource. An Instance at depth
 * 2 is parsed into currentInstance, and the end of that depth-2 element sends it through
 * OnObjectInstance and clears it.
 */
using System;
using System.Xml;
using vim;

namespace dwf
{
  internal sealed class DWFSectionContentReader : SimpleXmlReader
  {
    //
    // Enums
    [Flags]
    private enum ProviderType
    {
      eProvideNone = 0,
      eProvideVersion = (1 << 0),
      eProvideInstances = (1 << 4),

      eProvideAttributes = 0x0F,
      eProvideElements = 0xF0,

      eProvideAll = 0xFF,
    };


    //
    // Constructors
    public DWFSectionContentReader(IParseDWFWriteHandler _writeHandler)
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
            // The only top level elements we intend to support are the Section Content and Content Resource elements.
            if (name == DwfXml.Element_SectionContent || name == DwfXml.Element_ContentResource)
            {
              // This needs all four low bits of eProvideAttributes (0x0F), and eProvideAll has
              // them.
              if ((providerFlags & ProviderType.eProvideAttributes) == ProviderType.eProvideAttributes)
              {
                ProviderType nFound = ProviderType.eProvideNone;
                Utils.parseAttributes(reader, () =>
                {
                  if (((providerFlags & ProviderType.eProvideVersion) == ProviderType.eProvideVersion) && ((nFound & ProviderType.eProvideVersion) != ProviderType.eProvideVersion)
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
              // Clearing providerFlags affects only this version check, because the depth 1 and 2
              // handling does not read the flags.
              providerFlags = ProviderType.eProvideNone;
            }
          }
          break;
        case 1:
          {
            if (name == DwfXml.Element_Instances)
            {
              currentCollectionProvider = ProviderType.eProvideInstances;
            }
          }
          break;
        case 2:
          {
            // Any Instance at depth 2 is parsed, whatever its depth-1 parent is.
            if (name == DwfXml.Element_Instance)
            {
              currentInstance = new DwfElementInstance();
              currentInstance.ParseAttributes(reader);
            }
          }
          break;
      }
    }

    protected override void NotifyEndElementImpl()
    {
      switch (elementDepth)
      {
        case 0:
          {
            currentCollectionProvider = ProviderType.eProvideNone;
          }
          break;
        case 1:
          {
            currentCollectionProvider = ProviderType.eProvideNone;
          }
          break;
        case 2:
          {
            // end of an element instance object
            if (currentInstance != null)
            {
              // This runs at the end of any depth-2 element, but it reports only when an Instance
              // start left currentInstance set.
              writeHandler.OnObjectInstance(currentInstance.id, currentInstance.hashRenderableRef);
              currentInstance = null;
            }
          }
          break;
      }
    }


    //
    // Members
    private ProviderType providerFlags = ProviderType.eProvideAll;

    private DwfElementInstance currentInstance;
    private ProviderType currentCollectionProvider;

    //
    // Nested types

    class DwfElementInstance
    {
      public UInt32 hashRenderableRef;
      public String id;

      public void ParseAttributes(XmlReader reader)
      {
        uint nFound = 0;
        Utils.parseAttributes(reader, () =>
        {
          // These are two independent checks, each keeping the first occurrence. Without a
          // RenderableRef attribute the hash stays 0.
          if ((nFound & 0x1) == 0 && reader.Name == DwfXml.Attribute_ID)
          {
            nFound |= 0x1;
            id = reader.Value;
          }
          if ((nFound & 0x2) == 0 && reader.Name == DwfXml.Attribute_RenderableRef)
          {
            nFound |= 0x2;
            hashRenderableRef = Hash.Int(reader.Value);
          }
        });
      }
    }


  }
}
