using System;
using System.Xml.Serialization;

namespace dwf.DwfManifest
{
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "DWF-Manifest:6.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "DWF-Manifest:6.0", IsNullable = false, ElementName = "Property")]
    public class SimplePropertyContent : AllPropertyContent
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(dwf.DwfManifest.SimplePropertyType.@string)]
        public dwf.DwfManifest.SimplePropertyType type;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string units;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string value;

        public SimplePropertyContent()
        {
            this.type = DwfManifest.SimplePropertyType.@string;
        }
    }

    /// <remarks/>
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DWF-Manifest:6.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "DWF-Manifest:6.0", IsNullable = false)]
    public class Manifest
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Interface", IsNullable = false)]
        public Interface[] Interfaces;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("AnyProperty", IsNullable = false)]
        public AllPropertyContent[] Properties;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Content", IsNullable = false)]
        public Content[] Contents;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Section", IsNullable = false)]
        public Section[] Sections;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Dependencies")]
        public Dependencies[] Dependencies;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string objectId;
    }
}
