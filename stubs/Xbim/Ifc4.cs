// Stand-in for the IFC4 entities of Xbim.Essentials (not served by any registry), generated from the
// IFC4 schema's attribute order: only the entities, attributes and inverses that the IFC exporter (src/ExportIFC) uses. Each
// entity lists its attributes in schema order for the STEP writer (Xbim.Common.PersistEntity).
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.ActorResource;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.ActorResource
{
    /// <summary>
    /// Each entity keeps only the attributes the exporter sets and passes them, in schema order, to
    /// the STEP writer through Attributes. It writes null where Xbim.Essentials would offer a
    /// property that this stub leaves out. In Xbim, attributes are typed values such as labels and
    /// identifiers; most attributes here are plain strings, doubles and longs.
    /// </summary>
    public class IfcPersonAndOrganization : PersistEntity
    {
        public IfcPerson ThePerson { get; set; }
        public IfcOrganization TheOrganization { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // Roles has no property in this stub and is always written unset.
            a.AddRange(new object[] { ThePerson, TheOrganization, null });
        }
    }
    public class IfcPerson : PersistEntity
    {
        public string Identification { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // The remaining five person attributes have no property in this stub and are always
            // written unset, unlike Xbim, where they can be set.
            a.AddRange(new object[] { Identification, FamilyName, GivenName, null, null, null, null, null });
        }
    }
    public class IfcOrganization : PersistEntity
    {
        public string Identification { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // Roles and Addresses are always written unset in this stub.
            a.AddRange(new object[] { Identification, Name, Description, null, null });
        }
    }
}

namespace Xbim.Ifc4.GeometricConstraintResource
{
    public abstract class IfcObjectPlacement : PersistEntity
    {
    }
    public class IfcLocalPlacement : IfcObjectPlacement
    {
        public IfcObjectPlacement PlacementRelTo { get; set; }
        public IfcAxis2Placement3D RelativePlacement { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { PlacementRelTo, RelativePlacement });
        }
    }
}

namespace Xbim.Ifc4.GeometricModelResource
{
    public class IfcTriangulatedFaceSet : IfcRepresentationItem
    {
        public IfcCartesianPointList3D Coordinates { get; set; }
        public bool? Closed { get; set; }
        public ItemSet<ItemSet<IfcPositiveInteger>> CoordIndex { get; } = new ItemSet<ItemSet<IfcPositiveInteger>>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // The two null slots are attributes this stub offers no property for, so they are
            // always written unset.
            a.AddRange(new object[] { Coordinates, null, Closed, CoordIndex, null });
        }
    }
    public class IfcCartesianPointList3D : PersistEntity
    {
        public ItemSet<ItemSet<IfcLengthMeasure>> CoordList { get; } = new ItemSet<ItemSet<IfcLengthMeasure>>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { CoordList });
        }
    }
}

namespace Xbim.Ifc4.GeometryResource
{
    public abstract class IfcRepresentationItem : PersistEntity
    {
    }
    public class IfcCartesianPoint : IfcRepresentationItem
    {
        public ItemSet<double> Coordinates { get; } = new ItemSet<double>();
        public void SetXYZ(double x, double y, double z)
        {
            Coordinates.Clear();
            Coordinates.AddRange(new[] { x, y, z });
        }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Coordinates });
        }
    }
    public class IfcDirection : IfcRepresentationItem
    {
        public ItemSet<double> DirectionRatios { get; } = new ItemSet<double>();
        public void SetXYZ(double x, double y, double z)
        {
            DirectionRatios.Clear();
            DirectionRatios.AddRange(new[] { x, y, z });
        }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { DirectionRatios });
        }
    }
    public class IfcAxis2Placement3D : IfcRepresentationItem
    {
        public IfcCartesianPoint Location { get; set; }
        public IfcDirection Axis { get; set; }
        public IfcDirection RefDirection { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Location, Axis, RefDirection });
        }
    }
    public class IfcCartesianTransformationOperator3DnonUniform : IfcRepresentationItem
    {
        public IfcDirection Axis1 { get; set; }
        public IfcDirection Axis2 { get; set; }
        public IfcCartesianPoint LocalOrigin { get; set; }
        public double? Scale { get; set; }
        public IfcDirection Axis3 { get; set; }
        public double? Scale2 { get; set; }
        public double? Scale3 { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Axis1, Axis2, LocalOrigin, Scale, Axis3, Scale2, Scale3 });
        }
    }
    public class IfcMappedItem : IfcRepresentationItem
    {
        public IfcRepresentationMap MappingSource { get; set; }
        public IfcCartesianTransformationOperator3DnonUniform MappingTarget { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { MappingSource, MappingTarget });
        }
    }
    public class IfcRepresentationMap : PersistEntity
    {
        public IfcAxis2Placement3D MappingOrigin { get; set; }
        public IfcShapeRepresentation MappedRepresentation { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { MappingOrigin, MappedRepresentation });
        }
    }
}

namespace Xbim.Ifc4.Kernel
{
    public abstract class IfcRoot : PersistEntity, IRootEntity
    {
        public string GlobalId { get; set; }
        public IfcOwnerHistory OwnerHistory { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        void IRootEntity.SetOwnerHistory(PersistEntity ownerHistory) { OwnerHistory = (IfcOwnerHistory)ownerHistory; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { GlobalId, OwnerHistory, Name, Description });
        }
    }
    public abstract class IfcObjectDefinition : IfcRoot
    {
    }
    public abstract class IfcObject : IfcObjectDefinition
    {
        public string ObjectType { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { ObjectType });
        }
    }
    public abstract class IfcProduct : IfcObject
    {
        public IfcObjectPlacement ObjectPlacement { get; set; }
        public IfcProductDefinitionShape Representation { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { ObjectPlacement, Representation });
        }
    }
    public abstract class IfcRelationship : IfcRoot
    {
    }
    public class IfcRelAggregates : IfcRelationship
    {
        public IfcObjectDefinition RelatingObject { get; set; }
        public ItemSet<IfcObjectDefinition> RelatedObjects { get; } = new ItemSet<IfcObjectDefinition>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { RelatingObject, RelatedObjects });
        }
    }
    public class IfcRelDefinesByProperties : IfcRelationship
    {
        public ItemSet<IfcObjectDefinition> RelatedObjects { get; } = new ItemSet<IfcObjectDefinition>();
        public IfcPropertySet RelatingPropertyDefinition { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { RelatedObjects, RelatingPropertyDefinition });
        }
    }
    public class IfcPropertySet : IfcRoot
    {
        public ItemSet<IfcPropertySingleValue> HasProperties { get; } = new ItemSet<IfcPropertySingleValue>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { HasProperties });
        }
    }
    /// <summary>
    /// Derives directly from IfcObject in this stub, unlike Xbim, where IfcProject derives from
    /// IfcContext. The written order still matches, because ObjectType is followed by LongName,
    /// Phase, RepresentationContexts and UnitsInContext.
    /// </summary>
    public class IfcProject : IfcObject, IIfcProject
    {
        public string LongName { get; set; }
        public string Phase { get; set; }
        public ItemSet<IfcGeometricRepresentationContext> RepresentationContexts { get; } = new ItemSet<IfcGeometricRepresentationContext>();
        public IfcUnitAssignment UnitsInContext { get; set; }
        /// <summary>Decomposes the project into the building (an IfcRelAggregates of the project, made once).</summary>
        public void AddBuilding(IfcBuilding building)
        {
            var rel = Model.Instances.FirstOrDefault<IfcRelAggregates>(r => r.RelatingObject == this) ?? Model.Instances.New<IfcRelAggregates>(r => r.RelatingObject = this);
            rel.RelatedObjects.Add(building);
        }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { LongName, Phase, Optional(RepresentationContexts), UnitsInContext });
        }
    }
}

namespace Xbim.Ifc4.MeasureResource
{
    /// <summary>
    /// These enums declare only a few members, unlike Xbim's, which hold the full schema lists.
    /// Their numeric values therefore differ from Xbim's as well.
    /// </summary>
    public enum IfcUnitEnum { LENGTHUNIT, AREAUNIT, VOLUMEUNIT, PLANEANGLEUNIT }
    public enum IfcSIPrefix { MILLI, CENTI, KILO }
    public enum IfcSIUnitName { METRE, SQUARE_METRE, CUBIC_METRE, RADIAN }
    public class IfcSIUnit : PersistEntity
    {
        public IfcUnitEnum UnitType { get; set; } = IfcUnitEnum.LENGTHUNIT;
        public IfcSIPrefix? Prefix { get; set; }
        public IfcSIUnitName Name { get; set; } = IfcSIUnitName.METRE;
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Derived, UnitType, Prefix, Name });
        }
    }
    public class IfcUnitAssignment : PersistEntity
    {
        public ItemSet<IfcSIUnit> Units { get; } = new ItemSet<IfcSIUnit>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Units });
        }
    }
}

namespace Xbim.Ifc4.PresentationAppearanceResource
{
    public enum IfcSurfaceSide { POSITIVE, NEGATIVE, BOTH }
    public class IfcSurfaceStyle : PersistEntity
    {
        public string Name { get; set; }
        public IfcSurfaceSide Side { get; set; } = IfcSurfaceSide.BOTH;
        public ItemSet<IfcSurfaceStyleShading> Styles { get; } = new ItemSet<IfcSurfaceStyleShading>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Name, Side, Styles });
        }
    }
    public class IfcPresentationStyleAssignment : PersistEntity
    {
        public ItemSet<IfcSurfaceStyle> Styles { get; } = new ItemSet<IfcSurfaceStyle>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Styles });
        }
    }
    public class IfcStyledItem : IfcRepresentationItem
    {
        public IfcRepresentationItem Item { get; set; }
        public ItemSet<IfcPresentationStyleAssignment> Styles { get; } = new ItemSet<IfcPresentationStyleAssignment>();
        public string Name { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Item, Styles, Name });
        }
    }
    public class IfcColourRgb : PersistEntity
    {
        public string Name { get; set; }
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Name, Red, Green, Blue });
        }
    }
    public class IfcSurfaceStyleShading : PersistEntity, IIfcSurfaceStyleShading
    {
        public IfcColourRgb SurfaceColour { get; set; }
        public double? Transparency { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { SurfaceColour, Transparency });
        }
    }
}

namespace Xbim.Ifc4.ProductExtension
{
    public enum IfcElementCompositionEnum { COMPLEX, ELEMENT, PARTIAL }
    public enum IfcAssemblyPlaceEnum { SITE, FACTORY, NOTDEFINED }
    /// <summary>
    /// Only the two generic members exist here; Xbim's enum also lists the specific assembly kinds.
    /// </summary>
    public enum IfcElementAssemblyTypeEnum { USERDEFINED, NOTDEFINED }
    public abstract class IfcElement : IfcProduct
    {
        public string Tag { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Tag });
        }
    }
    public abstract class IfcSpatialStructureElement : IfcProduct
    {
        public string LongName { get; set; }
        public IfcElementCompositionEnum? CompositionType { get; set; }
        /// <summary>Inverse of IfcRelContainedInSpatialStructure.RelatingStructure.</summary>
        public IEnumerable<IfcRelContainedInSpatialStructure> ContainsElements => Model.Instances.Where<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure == this);
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { LongName, CompositionType });
        }
    }
    public class IfcSite : IfcSpatialStructureElement
    {
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // RefLatitude, RefLongitude, RefElevation, LandTitleNumber and SiteAddress have no
            // property in this stub and are always written unset.
            a.AddRange(new object[] { null, null, null, null, null });
        }
    }
    public class IfcBuilding : IfcSpatialStructureElement
    {
        public double? ElevationOfRefHeight { get; set; }
        public double? ElevationOfTerrain { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // BuildingAddress is always written unset in this stub.
            a.AddRange(new object[] { ElevationOfRefHeight, ElevationOfTerrain, null });
        }
    }
    public class IfcBuildingStorey : IfcSpatialStructureElement
    {
        public double? Elevation { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Elevation });
        }
    }
    public class IfcRelContainedInSpatialStructure : IfcRelationship
    {
        public ItemSet<IfcProduct> RelatedElements { get; } = new ItemSet<IfcProduct>();
        public IfcSpatialStructureElement RelatingStructure { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { RelatedElements, RelatingStructure });
        }
    }
    public class IfcElementAssembly : IfcElement
    {
        public IfcAssemblyPlaceEnum? AssemblyPlace { get; set; }
        public IfcElementAssemblyTypeEnum PredefinedType { get; set; } = IfcElementAssemblyTypeEnum.NOTDEFINED;
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { AssemblyPlace, PredefinedType });
        }
    }
}

namespace Xbim.Ifc4.PropertyResource
{
    public class IfcPropertySingleValue : PersistEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IfcValue NominalValue { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // Unit is always written unset in this stub.
            a.AddRange(new object[] { Name, Description, Typed(NominalValue), null });
        }
    }
}

namespace Xbim.Ifc4.RepresentationResource
{
    public class IfcGeometricRepresentationContext : PersistEntity
    {
        public string ContextIdentifier { get; set; }
        public string ContextType { get; set; }
        public long CoordinateSpaceDimension { get; set; }
        public double? Precision { get; set; }
        public IfcAxis2Placement3D WorldCoordinateSystem { get; set; }
        public IfcDirection TrueNorth { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { ContextIdentifier, ContextType, CoordinateSpaceDimension, Precision, WorldCoordinateSystem, TrueNorth });
        }
    }
    public class IfcShapeRepresentation : PersistEntity
    {
        public IfcGeometricRepresentationContext ContextOfItems { get; set; }
        public string RepresentationIdentifier { get; set; }
        public string RepresentationType { get; set; }
        public ItemSet<IfcRepresentationItem> Items { get; } = new ItemSet<IfcRepresentationItem>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { ContextOfItems, RepresentationIdentifier, RepresentationType, Items });
        }
    }
    public class IfcProductDefinitionShape : PersistEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public ItemSet<IfcShapeRepresentation> Representations { get; } = new ItemSet<IfcShapeRepresentation>();
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { Name, Description, Representations });
        }
    }
}

namespace Xbim.Ifc4.SharedBldgElements
{
    public class IfcBuildingElementProxy : IfcElement
    {
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // PredefinedType is always written unset, as this stub has no property for it.
            a.AddRange(new object[] { null });
        }
    }
}

namespace Xbim.Ifc4.UtilityResource
{
    public enum IfcChangeActionEnum { NOCHANGE, MODIFIED, ADDED, DELETED, NOTDEFINED }
    public class IfcApplication : PersistEntity
    {
        public IfcOrganization ApplicationDeveloper { get; set; }
        public string Version { get; set; }
        public string ApplicationFullName { get; set; }
        public string ApplicationIdentifier { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            a.AddRange(new object[] { ApplicationDeveloper, Version, ApplicationFullName, ApplicationIdentifier });
        }
    }
    public class IfcOwnerHistory : PersistEntity
    {
        public IfcPersonAndOrganization OwningUser { get; set; }
        public IfcApplication OwningApplication { get; set; }
        public IfcChangeActionEnum ChangeAction { get; set; } = IfcChangeActionEnum.ADDED;
        public long CreationDate { get; set; }
        protected override void Attributes(List<object> a)
        {
            base.Attributes(a);
            // State, LastModifiedDate, LastModifyingUser and LastModifyingApplication are always
            // written unset in this stub.
            a.AddRange(new object[] { OwningUser, OwningApplication, null, ChangeAction, null, null, null, CreationDate });
        }
    }
}
