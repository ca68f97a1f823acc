// Stand-in for Xbim.Essentials (not served by any registry): the defined types (measures, labels), the
// interfaces and the schema factories of IFC2x3 and IFC4 that the IFC exporter (src/ExportIFC) uses.
using Xbim.Common;
using Xbim.Ifc;

namespace Xbim.Ifc4.Interfaces
{
    /// <summary>
    /// Declares no members, unlike Xbim's, where the project interface exposes its attributes such
    /// as LongName and UnitsInContext.
    /// </summary>
    public interface IIfcProject { }
    public interface IIfcSurfaceStyleShading { }
}

namespace Xbim.Ifc2x3.Interfaces
{
    public interface IIfcProject : Xbim.Ifc4.Interfaces.IIfcProject { }
    public interface IIfcSurfaceStyleShading : Xbim.Ifc4.Interfaces.IIfcSurfaceStyleShading { }
}

namespace Xbim.Ifc4.MeasureResource
{
    public interface IfcValue : IExpressValue { }

    public struct IfcLabel : IfcValue
    {
        readonly string value;
        /// <summary>
        /// Only this constructor makes a label in this stub, whereas Xbim's IfcLabel also converts
        /// implicitly from a string.
        /// </summary>
        public IfcLabel(string value) { this.value = value; }
        public string TypeName => "IFCLABEL";
        public object Value => value;
    }

    public struct IfcLengthMeasure : IExpressValue
    {
        readonly double value;
        public IfcLengthMeasure(double value) { this.value = value; }
        public static explicit operator IfcLengthMeasure(double value) { return new IfcLengthMeasure(value); }
        public string TypeName => "IFCLENGTHMEASURE";
        public object Value => value;
    }

    public struct IfcPositiveInteger : IExpressValue
    {
        readonly long value;
        public IfcPositiveInteger(long value) { this.value = value; }
        public static explicit operator IfcPositiveInteger(long value) { return new IfcPositiveInteger(value); }
        public string TypeName => "IFCPOSITIVEINTEGER";
        public object Value => value;
    }
}

namespace Xbim.Ifc2x3.MeasureResource
{
    public interface IfcValue : Xbim.Ifc4.MeasureResource.IfcValue { }

    public struct IfcLabel : IfcValue
    {
        readonly string value;
        public IfcLabel(string value) { this.value = value; }
        public string TypeName => "IFCLABEL";
        public object Value => value;
    }
}

namespace Xbim.Ifc4
{
    /// <summary>The IFC4 schema of a store: its header name; IFC4 roots need no owner history, and get none.</summary>
    public class EntityFactoryIfc4 : IEntityFactory
    {
        public string SchemaName => "IFC4";

        public PersistEntity NewOwnerHistory(IfcStore store, XbimEditorCredentials editor)
        {
            return null;
        }
    }
}

namespace Xbim.Ifc2x3
{
    using Xbim.Ifc2x3.ActorResource;
    using Xbim.Ifc2x3.UtilityResource;

    /// <summary>The IFC2x3 schema of a store: its header name and the owner history its new roots get.</summary>
    public class EntityFactoryIfc2x3 : IEntityFactory
    {
        public string SchemaName => "IFC2X3";

        public PersistEntity NewOwnerHistory(IfcStore store, XbimEditorCredentials editor)
        {
            var org = store.Instances.New<IfcOrganization>(o => o.Name = editor.EditorsOrganisationName);
            var developer = store.Instances.New<IfcOrganization>(o => o.Name = editor.ApplicationDevelopersName);
            var user = store.Instances.New<IfcPersonAndOrganization>(p =>
            {
                p.ThePerson = store.Instances.New<IfcPerson>(q => { q.FamilyName = editor.EditorsFamilyName; q.GivenName = editor.EditorsGivenName; });
                p.TheOrganization = org;
            });
            var app = store.Instances.New<IfcApplication>(a =>
            {
                a.ApplicationDeveloper = developer;
                a.Version = editor.ApplicationVersion;
                a.ApplicationFullName = editor.ApplicationFullName;
                a.ApplicationIdentifier = editor.ApplicationIdentifier;
            });
            return store.Instances.New<IfcOwnerHistory>(h => { h.OwningUser = user; h.OwningApplication = app; h.CreationDate = store.CreationTime; });
        }
    }
}
