/*
 * Supplies the context and sub-entity traits for drawing a body through WD_BodyExportGeometry. The
 * context answers with the working database and plain drawing: no boundary clipping, no plot, no
 * PostScript output, nesting allowed. The traits object stores each value AutoCAD sets so it can
 * be read back, and passes material changes on to the geometry it was built with, so later
 * primitives are tagged with the material that was set last.
 */
using System;

namespace Evvirel
{
    /// <summary>
    /// Every property gives the same answer whatever entity was passed in, since none of them reads
    /// m_ent.
    /// </summary>
    public class WD_BodyExportContext : Autodesk.AutoCAD.GraphicsInterface.Context
    {
        private Autodesk.AutoCAD.DatabaseServices.Entity m_ent;

        public WD_BodyExportContext(Autodesk.AutoCAD.DatabaseServices.Entity ent)
            : base()
        {
            m_ent = ent;
        }

        /// <summary>
        /// Uses HostApplicationServices.WorkingDatabase, so the answer follows whichever database
        /// is current when AutoCAD asks, not the entity's own database.
        /// </summary>
        public override Autodesk.AutoCAD.DatabaseServices.Database Database
        {
            get
            {
                return Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            }
        }

        public override bool IsBoundaryClipping
        {
            get
            {
                return false;
            }
        }

        public override bool IsPlotGeneration
        {
            get
            {
                return false;
            }
        }

        public override bool IsPostScriptOut
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returning true lets nested drawables reach the geometry's Draw instead of being skipped.
        /// </summary>
        public override bool IsNesting
        {
            get
            {
                return true;
            }
        }
    }

   
    /// <summary>
    /// Apart from the material setter, which also updates the geometry, each property is a simple
    /// store, and nothing here is checked against anything else.
    /// </summary>
    class WD_BodyExportSubEntityTraits : Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits
    {
        /// <summary>
        /// Must be non-null before Material is assigned, because the setter writes through it.
        /// </summary>
        private WD_BodyExportGeometry m_geometry = null;

        public WD_BodyExportSubEntityTraits(WD_BodyExportGeometry geometry)
        {
            m_geometry = geometry;
        }

        /// <summary>
        /// The color index and TrueColor are kept in separate fields, and setting one leaves the
        /// other unchanged.
        /// </summary>
        short color;

        public override short Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        int drawFlags;

        public override int DrawFlags
        {
            get
            {
                return drawFlags;
            }
            set
            {
                drawFlags = value;
            }
        }

        Autodesk.AutoCAD.GraphicsInterface.Fill fill;

        public override Autodesk.AutoCAD.GraphicsInterface.Fill Fill
        {
            get
            {
                return fill;
            }
            set
            {
                fill = value;
            }
        }

        Autodesk.AutoCAD.GraphicsInterface.FillType fillType;

        public override Autodesk.AutoCAD.GraphicsInterface.FillType FillType
        {
            get
            {
                return fillType;
            }
            set
            {
                fillType = value;
            }
        }

        Autodesk.AutoCAD.DatabaseServices.ObjectId layer;

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId Layer
        {
            get
            {
                return layer;
            }
            set
            {
                layer = value;
            }
        }

        Autodesk.AutoCAD.DatabaseServices.ObjectId lineType;

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId LineType
        {
            get
            {
                return lineType;
            }
            set
            {
                lineType = value;
            }
        }

        double lineTypeScale;

        public override double LineTypeScale
        {
            get
            {
                return lineTypeScale;
            }
            set
            {
                lineTypeScale = value;
            }
        }

        Autodesk.AutoCAD.DatabaseServices.LineWeight lineWeight;

        public override Autodesk.AutoCAD.DatabaseServices.LineWeight LineWeight
        {
            get
            {
                return lineWeight;
            }
            set
            {
                lineWeight = value;
            }
        }

        Autodesk.AutoCAD.GraphicsInterface.Mapper mapper;

        public override Autodesk.AutoCAD.GraphicsInterface.Mapper Mapper
        {
            get
            {
                return mapper;
            }
            set
            {
                mapper = value;
            }
        }

        Autodesk.AutoCAD.DatabaseServices.ObjectId material;


        /// <summary>
        /// Besides storing the value, the setter copies it into the geometry's
        /// m_acad_current_matId, so each material change takes effect on the primitives drawn after
        /// it.
        /// </summary>
        public override Autodesk.AutoCAD.DatabaseServices.ObjectId Material
        {
            get
            {
                return material;
            }
            set
            {
                material = value;
                m_geometry.m_acad_current_matId = value;
            }
        }

        Autodesk.AutoCAD.DatabaseServices.PlotStyleDescriptor plotStyleDescriptor;

        public override Autodesk.AutoCAD.DatabaseServices.PlotStyleDescriptor PlotStyleDescriptor
        {
            get
            {
                return plotStyleDescriptor;
            }
            set
            {
                plotStyleDescriptor = value;
            }
        }

        bool sectionable;

        public override bool Sectionable
        {
            get
            {
                return sectionable;
            }
            set
            {
                sectionable = value;
            }
        }

        bool selectionOnlyGeometry;

        public override bool SelectionOnlyGeometry
        {
            get
            {
                return selectionOnlyGeometry;
            }
            set
            {
                selectionOnlyGeometry = value;
            }
        }

        IntPtr markerId;

        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }

        Autodesk.AutoCAD.GraphicsInterface.ShadowFlags shadowFlags;

        /// <summary>
        /// Reads always return 0, whatever value was last assigned to the field.
        /// </summary>
        public override Autodesk.AutoCAD.GraphicsInterface.ShadowFlags ShadowFlags
        {
            get
            {
                return 0;
            }
            set
            {
                shadowFlags = value;
            }
        }

        double thickness;

        /// <summary>
        /// Only stored here and read back unchanged; nothing in this class uses the thickness.
        /// </summary>
        public override double Thickness
        {
            get
            {
                return thickness;
            }
            set
            {
                thickness = value;
            }
        }

        Autodesk.AutoCAD.Colors.Transparency transparency;

        public override Autodesk.AutoCAD.Colors.Transparency Transparency
        {
            get
            {
                return transparency;
            }
            set
            {
                transparency = value;
            }
        }

        Autodesk.AutoCAD.Colors.EntityColor trueColor;

        public override Autodesk.AutoCAD.Colors.EntityColor TrueColor
        {
            get
            {
                return trueColor;
            }
            set
            {
                trueColor = value;
            }
        }

        Autodesk.AutoCAD.DatabaseServices.ObjectId visualStyle;

        public override Autodesk.AutoCAD.DatabaseServices.ObjectId VisualStyle
        {
            get
            {
                return visualStyle;
            }
            set
            {
                visualStyle = value;
            }
        }
    }

  


}
