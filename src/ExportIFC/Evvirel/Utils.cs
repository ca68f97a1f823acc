using System;
using System.IO;
using amazon.lib;
using vim;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.Ifc;
using Xbim.IO;

namespace Evvirel
{
    /// <summary>The IFC export's helpers: a new model of one IFC file, placements from scene transforms, the log.</summary>
    static class Utils
    {
        public static void WriteToLog(string text)
        {
            Log.Write(text);
        }

        /// <summary>
        /// A model for one IFC file: a project named after it, lengths in millimetres, one 3D model context.
        /// IFC4 types make an IFC4 model, the others IFC2x3. Null when it cannot be made.
        /// </summary>
        public static IfcStore CreateandInitModel(string name, bool splitByLayers, ArgsExportIFC.IFCType ifc_type)
        {
            try
            {
                bool ifc4 = ifc_type == ArgsExportIFC.IFCType.IFC4 || ifc_type == ArgsExportIFC.IFCType.IFC4_xml;
                var editor = new XbimEditorCredentials
                {
                    ApplicationDevelopersName = "Daltalia LLC",
                    ApplicationFullName = "Evvirel IFC export",
                    ApplicationIdentifier = "Evvirel",
                    ApplicationVersion = typeof(ralveto.Utils).Assembly.GetName().Version.ToString(),
                    EditorsFamilyName = Environment.UserName,
                    EditorsOrganisationName = "Daltalia LLC",
                };
                var model = IfcStore.Create(editor, ifc4 ? XbimSchemaVersion.Ifc4 : XbimSchemaVersion.Ifc2X3, XbimStoreType.InMemoryModel);
                using (var txn = model.BeginTransaction("Initialise Model"))
                {
                    if (ifc4)
                        InitModel<Xbim.Ifc4.Kernel.IfcProject, Xbim.Ifc4.MeasureResource.IfcUnitAssignment, Xbim.Ifc4.MeasureResource.IfcSIUnit,
                            Xbim.Ifc4.RepresentationResource.IfcGeometricRepresentationContext>(model, name, EvvirelTransformT4Placement3D(model, null, 1));
                    else
                        InitModel<Xbim.Ifc2x3.Kernel.IfcProject, Xbim.Ifc2x3.MeasureResource.IfcUnitAssignment, Xbim.Ifc2x3.MeasureResource.IfcSIUnit,
                            Xbim.Ifc2x3.RepresentationResource.IfcGeometricRepresentationContext>(model, name, EvvirelTransformT2x3Placement3D(model, null, 1));
                    txn.Commit();
                }
                return model;
            }
            catch (Exception e)
            {
                WriteToLog($"CreateandInitModel {name}: {e}");
                return null;
            }
        }

        /// <summary>The project (named after the file), its length unit (millimetre) and its 3D model context, of the model's schema.</summary>
        static void InitModel<TProject, TUnits, TUnit, TContext>(IfcStore model, string name, Xbim.Ifc4.GeometryResource.IfcAxis2Placement3D origin)
            where TProject : Xbim.Ifc4.Kernel.IfcProject, new()
            where TUnits : Xbim.Ifc4.MeasureResource.IfcUnitAssignment, new()
            where TUnit : Xbim.Ifc4.MeasureResource.IfcSIUnit, new()
            where TContext : Xbim.Ifc4.RepresentationResource.IfcGeometricRepresentationContext, new()
        {
            var project = model.Instances.New<TProject>(p => { p.Name = Path.GetFileNameWithoutExtension(name); p.UnitsInContext = model.Instances.New<TUnits>(); });
            project.UnitsInContext.Units.Add(model.Instances.New<TUnit>(u => u.Prefix = Xbim.Ifc4.MeasureResource.IfcSIPrefix.MILLI));
            project.RepresentationContexts.Add(model.Instances.New<TContext>(c =>
            {
                c.ContextType = "Model";
                c.CoordinateSpaceDimension = 3;
                c.Precision = 1e-5;
                c.WorldCoordinateSystem = origin;
            }));
        }

        /// <summary>
        /// A placement of the model's schema from a scene transform (Y up, scene units) in IFC's frame (Z up,
        /// the model's units by scale): (x, y, z) becomes (x, -z, y), as the geometry does. No transform: the origin.
        /// </summary>
        static TPlacement Placement<TPlacement, TPoint, TDirection>(IfcStore model, Transform_d t, double scale)
            where TPlacement : Xbim.Ifc4.GeometryResource.IfcAxis2Placement3D, new()
            where TPoint : Xbim.Ifc4.GeometryResource.IfcCartesianPoint, new()
            where TDirection : Xbim.Ifc4.GeometryResource.IfcDirection, new()
        {
            var o = t == null ? new Vector3d(0, 0, 0) : t.Orig;
            var z = t == null ? new Vector3d(0, 1, 0) : t.BasisY;
            var x = t == null ? new Vector3d(1, 0, 0) : t.BasisX;
            return model.Instances.New<TPlacement>(p =>
            {
                p.Location = model.Instances.New<TPoint>(c => c.SetXYZ(o.x * scale, -o.z * scale, o.y * scale));
                p.Axis = model.Instances.New<TDirection>(d => d.SetXYZ(z.x, -z.z, z.y));
                p.RefDirection = model.Instances.New<TDirection>(d => d.SetXYZ(x.x, -x.z, x.y));
            });
        }

        public static Xbim.Ifc2x3.GeometryResource.IfcAxis2Placement3D EvvirelTransformT2x3Placement3D(IfcStore model, Transform_d t, double scale)
        {
            return Placement<Xbim.Ifc2x3.GeometryResource.IfcAxis2Placement3D, Xbim.Ifc2x3.GeometryResource.IfcCartesianPoint, Xbim.Ifc2x3.GeometryResource.IfcDirection>(model, t, scale);
        }

        public static Xbim.Ifc4.GeometryResource.IfcAxis2Placement3D EvvirelTransformT4Placement3D(IfcStore model, Transform_d t, double scale)
        {
            return Placement<Xbim.Ifc4.GeometryResource.IfcAxis2Placement3D, Xbim.Ifc4.GeometryResource.IfcCartesianPoint, Xbim.Ifc4.GeometryResource.IfcDirection>(model, t, scale);
        }
    }
}
