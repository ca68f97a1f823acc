/*
 * Holds the element names, attribute names, namespace prefixes, manifest file name, relationship
 * type URIs and role strings that the XML readers in this namespace match against, DwfProperty
 * among them. All of them are mutable static fields rather than constants. Assigning one at run
 * time therefore changes what every reader that uses it matches.
 */
namespace dwf
{
public static class DwfXml
	{
		// /Manifest/References/FileReference
		public static string Attribute_Category = "category";
		/// <summary>
		/// Attribute names are camelCase and element names are PascalCase. XML names are
		/// case-sensitive, so the casing here must match the input exactly.
		/// </summary>
		public static string Attribute_Children = "children";
		public static string Attribute_ClassRefs = "classRefs";
		public static string Attribute_Closed = "closed";
		public static string Attribute_ContentElementRefs = "contentElementRefs";
		public static string Attribute_EntityRef = "entityRef";
		public static string Attribute_EntityRefs = "entityRefs";
		public static string Attribute_FeatureRefs = "featureRefs";
		public static string Attribute_GeometricVariation = "geometricVariation";
		/// <summary>
		/// Attribute_ID is the bare "id". Attribute_SchemaID and Attribute_SetID are separate
		/// names, so each must be looked up by its own field.
		/// </summary>
		public static string Attribute_ID = "id";
		public static string Attribute_Label = "label";
		public static string Attribute_Name = "name";
		public static string Attribute_Node = "node";
		public static string Attribute_Object = "object";
		public static string Attribute_Refs = "refs";
		public static string Attribute_RenderableRef = "renderableRef";
		public static string Attribute_SchemaID = "schemaId";
		public static string Attribute_SetID = "setId";
		public static string Attribute_Transparent = "transparent";
		public static string Attribute_Type = "type";
		public static string Attribute_Units = "units";
		public static string Attribute_Value = "value";
		public static string Attribute_Version = "version";
		public static string Attribute_Visible = "visible";
		/// <summary>
		/// Element names carry no prefix. Code that compares them against a reader's LocalName
		/// matches whatever namespace prefix the element has.
		/// </summary>
		public static string Element_Class = "Class";
		public static string Element_Classes = "Classes";
		public static string Element_Content = "Content";
		public static string Element_ContentResource = "ContentResource";
		public static string Element_Entities = "Entities";
		public static string Element_Entity = "Entity";
		public static string Element_Feature = "Feature";
		public static string Element_Features = "Features";
		public static string Element_GlobalObjectDefinition = "GlobalObjectDefinition";
		public static string Element_Group = "Group";
		public static string Element_Groups = "Groups";
		public static string Element_Instance = "Instance";
		public static string Element_Instances = "Instances";
		public static string Element_Object = "Object";
		public static string Element_ObjectDefinition = "ObjectDefinition";
		public static string Element_Objects = "Objects";
		public static string Element_PageObjectDefinition = "PageObjectDefinition";
		public static string Element_Properties = "Properties";
		public static string Element_Property = "Property";
		public static string Element_SectionContent = "SectionContent";
		public static string Element_SharedProperties = "SharedProperties";
		public static string Element_SpaceObjectDefinition = "SpaceObjectDefinition";
		/// <summary>
		/// The manifest file name is an ordinary lower-case string, so it must match an entry name
		/// exactly under plain string equality.
		/// </summary>
		public static string ManifestFileName = "manifest.xml";
		/// <summary>
		/// Each prefix keeps its trailing colon, so joining it to a local name gives a qualified
		/// name directly, for example Namespace_EModel + Element_Object gives "eModel:Object".
		/// </summary>
		public static string Namespace_DWF = "dwf:";
		public static string Namespace_ECommon = "eCommon:";
		public static string Namespace_EModel = "eModel:";
		public static string Namespace_EPlot = "ePlot:";
		/// <summary>
		/// The two relationship type URIs differ only in their last path segment, so each must be
		/// compared as a whole string.
		/// </summary>
		public static string RelationshipType_DocumentSequence = "http://schemas.autodesk.com/dwfx/2007/relationships/documentsequence";
		public static string RelationshipType_Document = "http://schemas.autodesk.com/dwfx/2007/relationships/document";
		/// <summary>
		/// Role values contain spaces, so they can only be attribute values, never element or
		/// attribute names.
		/// </summary>
		public static string RoleObjectDefinition = "object definition";
		public static string RoleSectionContent = "section content";
		public static string RoleContentDefinition = "content definition";
	}
}
