using System.Xml.Serialization;

namespace dwf.DwfManifest
{
    // The parts of the DWF 6.0 package manifest (manifest.xml, namespace "DWF-Manifest:6.0") that
    // DWFPackage reads with XmlSerializer: global contents and each section's table of contents.
    // Elements and attributes not declared here are skipped by the serializer.

    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public class AllPropertyContent
    {
    }

    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public enum SimplePropertyType
    {
        @string
    }

    /// <summary>An interface the package offers (ePlot, eModel...).</summary>
    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public class Interface
    {
    }

    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public class Dependencies
    {
    }

    /// <summary>A global content file of the package.</summary>
    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public class Content
    {
        [XmlAttribute]
        public string href;
    }

    /// <summary>A section (sheet or model) with the resources listed in its Toc.</summary>
    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public class Section
    {
        [XmlArrayItem("Resource", IsNullable = false)]
        public Resource[] Toc;
    }

    /// <summary>A file of a section; role says what it holds ("object definition", "section content"...).</summary>
    [XmlType(Namespace = "DWF-Manifest:6.0")]
    public class Resource
    {
        [XmlAttribute]
        public string role;

        [XmlAttribute]
        public string href;
    }
}
