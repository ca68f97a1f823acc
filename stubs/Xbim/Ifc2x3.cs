// Stand-in for the IFC2x3 entities of Xbim.Essentials (not served by any registry): an entity that IFC4
// also has is IFC4's class (Ifc4.cs) under its IFC2x3 namespace, with the same attributes unless a class
// below says otherwise; the faceted-brep entities, which only the IFC2x3 export uses, are written out.
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc2x3.ActorResource;
using Xbim.Ifc2x3.GeometricConstraintResource;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.GeometryResource;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.PresentationAppearanceResource;
using Xbim.Ifc2x3.PresentationResource;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc2x3.PropertyResource;
using Xbim.Ifc2x3.RepresentationResource;
using Xbim.Ifc2x3.TopologyResource;
using Xbim.Ifc2x3.UtilityResource;

namespace Xbim.Ifc2x3.ActorResource
{
    /// <summary>
    /// Each IFC2x3 type here only subclasses its IFC4 counterpart and inherits that type's
    /// attributes and write order, so an IFC2x3 object is also an instance of the IFC4 type. In
    /// Xbim.Essentials the two schemas' classes are unrelated. Only the faceted-brep and topology
    /// entities and the two overrides below define members of their own.
    /// </summary>
    public class IfcPersonAndOrganization : Xbim.Ifc4.ActorResource.IfcPersonAndOrganization { }
    public class IfcPerson : Xbim.Ifc4.ActorResource.IfcPerson { }
    public class IfcOrganization : Xbim.Ifc4.ActorResource.IfcOrganization { }
}

namespace Xbim.Ifc2x3.GeometricConstraintResource
{
    public abstract class IfcObjectPlacement : Xbim.Ifc4.GeometricConstraintResource.IfcObjectPlacement { }
    public class IfcLocalPlacement : Xbim.Ifc4.GeometricConstraintResource.IfcLocalPlacement { }
}

namespace Xbim.Ifc2x3.GeometricModelResource
{
    public class IfcFacetedBrep : Xbim.Ifc4.GeometryResource.IfcRepresentationItem
    {
        public IfcClosedShell Outer { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Outer });
        }
    }
}

namespace Xbim.Ifc2x3.GeometryResource
{
    public abstract class IfcRepresentationItem : Xbim.Ifc4.GeometryResource.IfcRepresentationItem { }
    public class IfcCartesianPoint : Xbim.Ifc4.GeometryResource.IfcCartesianPoint { }
    public class IfcDirection : Xbim.Ifc4.GeometryResource.IfcDirection { }
    public class IfcAxis2Placement3D : Xbim.Ifc4.GeometryResource.IfcAxis2Placement3D { }
    public class IfcCartesianTransformationOperator3DnonUniform : Xbim.Ifc4.GeometryResource.IfcCartesianTransformationOperator3DnonUniform { }
    public class IfcMappedItem : Xbim.Ifc4.GeometryResource.IfcMappedItem { }
    public class IfcRepresentationMap : Xbim.Ifc4.GeometryResource.IfcRepresentationMap { }
}

namespace Xbim.Ifc2x3.Kernel
{
    public abstract class IfcRoot : Xbim.Ifc4.Kernel.IfcRoot { }
    public abstract class IfcObjectDefinition : Xbim.Ifc4.Kernel.IfcObjectDefinition { }
    public abstract class IfcObject : Xbim.Ifc4.Kernel.IfcObject { }
    public abstract class IfcProduct : Xbim.Ifc4.Kernel.IfcProduct { }
    public abstract class IfcRelationship : Xbim.Ifc4.Kernel.IfcRelationship { }
    public class IfcRelAggregates : Xbim.Ifc4.Kernel.IfcRelAggregates { }
    public class IfcRelDefinesByProperties : Xbim.Ifc4.Kernel.IfcRelDefinesByProperties { }
    public class IfcPropertySet : Xbim.Ifc4.Kernel.IfcPropertySet { }
    public class IfcProject : Xbim.Ifc4.Kernel.IfcProject, Xbim.Ifc2x3.Interfaces.IIfcProject { }
}

namespace Xbim.Ifc2x3.MeasureResource
{
    public class IfcSIUnit : Xbim.Ifc4.MeasureResource.IfcSIUnit { }
    public class IfcUnitAssignment : Xbim.Ifc4.MeasureResource.IfcUnitAssignment { }
}

namespace Xbim.Ifc2x3.PresentationAppearanceResource
{
    public class IfcSurfaceStyle : Xbim.Ifc4.PresentationAppearanceResource.IfcSurfaceStyle { }
    public class IfcPresentationStyleAssignment : Xbim.Ifc4.PresentationAppearanceResource.IfcPresentationStyleAssignment { }
    public class IfcStyledItem : Xbim.Ifc4.PresentationAppearanceResource.IfcStyledItem { }
    public class IfcSurfaceStyleShading : Xbim.Ifc4.PresentationAppearanceResource.IfcSurfaceStyleShading, Xbim.Ifc2x3.Interfaces.IIfcSurfaceStyleShading
    {
        /// <summary>IFC2x3's shading has no Transparency.</summary>
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // Drops the last attribute the base wrote, which is Transparency only while
            // Transparency stays the final one the IFC4 base adds.
            a.RemoveAt(a.Count - 1);
        }
    }
}

namespace Xbim.Ifc2x3.PresentationResource
{
    public class IfcColourRgb : Xbim.Ifc4.PresentationAppearanceResource.IfcColourRgb { }
}

namespace Xbim.Ifc2x3.ProductExtension
{
    public enum IfcElementCompositionEnum { COMPLEX, ELEMENT, PARTIAL }
    public abstract class IfcElement : Xbim.Ifc4.ProductExtension.IfcElement { }
    public abstract class IfcSpatialStructureElement : Xbim.Ifc4.ProductExtension.IfcSpatialStructureElement { }
    public class IfcSite : Xbim.Ifc4.ProductExtension.IfcSite { }
    public class IfcBuilding : Xbim.Ifc4.ProductExtension.IfcBuilding
    {
        /// <summary>
        /// Nullable in this stub, although IFC2x3 makes CompositionType mandatory. The casts map
        /// between the two enums by underlying value, which keeps the names aligned only because
        /// both declare COMPLEX, ELEMENT, PARTIAL in that order.
        /// </summary>
        public new IfcElementCompositionEnum? CompositionType
        {
            get { return (IfcElementCompositionEnum?)base.CompositionType; }
            set { base.CompositionType = (Xbim.Ifc4.ProductExtension.IfcElementCompositionEnum?)value; }
        }
    }
    public class IfcBuildingStorey : Xbim.Ifc4.ProductExtension.IfcBuildingStorey { }
    public class IfcRelContainedInSpatialStructure : Xbim.Ifc4.ProductExtension.IfcRelContainedInSpatialStructure { }
    public class IfcElementAssembly : Xbim.Ifc4.ProductExtension.IfcElementAssembly { }
    public class IfcBuildingElementProxy : Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy { }
}

namespace Xbim.Ifc2x3.PropertyResource
{
    public class IfcPropertySingleValue : Xbim.Ifc4.PropertyResource.IfcPropertySingleValue { }
}

namespace Xbim.Ifc2x3.RepresentationResource
{
    public class IfcGeometricRepresentationContext : Xbim.Ifc4.RepresentationResource.IfcGeometricRepresentationContext { }
    public class IfcShapeRepresentation : Xbim.Ifc4.RepresentationResource.IfcShapeRepresentation { }
    public class IfcProductDefinitionShape : Xbim.Ifc4.RepresentationResource.IfcProductDefinitionShape { }
}

namespace Xbim.Ifc2x3.TopologyResource
{
    public class IfcClosedShell : PersistEntity
    {
        public ItemSet<IfcFace> CfsFaces { get; } = new ItemSet<IfcFace>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { CfsFaces });
        }
    }
    public class IfcFace : PersistEntity
    {
        public ItemSet<IfcFaceBound> Bounds { get; } = new ItemSet<IfcFaceBound>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Bounds });
        }
    }
    public class IfcFaceBound : PersistEntity
    {
        public IfcPolyLoop Bound { get; set; }
        public bool Orientation { get; set; } = true;
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Bound, Orientation });
        }
    }
    public class IfcPolyLoop : PersistEntity
    {
        public ItemSet<Xbim.Ifc4.GeometryResource.IfcCartesianPoint> Polygon { get; } = new ItemSet<Xbim.Ifc4.GeometryResource.IfcCartesianPoint>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Polygon });
        }
    }
}

namespace Xbim.Ifc2x3.UtilityResource
{
    public class IfcApplication : Xbim.Ifc4.UtilityResource.IfcApplication { }
    public class IfcOwnerHistory : Xbim.Ifc4.UtilityResource.IfcOwnerHistory { }
}
