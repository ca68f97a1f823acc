namespace Evvirel
{
    using System;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.GraphicsInterface;

    /// <summary>
    /// Defines the <see cref="EvvirelSubEntityTraits" /> class.
    /// </summary>
    internal class EvvirelSubEntityTraits : SubEntityTraits
    {
        /// <summary>
        /// The m_color.
        /// </summary>
        private short color;

        /// <summary>
        /// The m_drawFlags.
        /// </summary>
        private int drawFlags;

        /// <summary>
        /// The m_fill.
        /// </summary>
        private Fill fill;

        /// <summary>
        /// The m_fillType.
        /// </summary>
        private FillType fillType;

        /// <summary>
        /// The m_layer.
        /// </summary>
        private ObjectId layer;

        /// <summary>
        /// The m_lineType.
        /// </summary>
        private ObjectId lineType;

        /// <summary>
        /// The m_lineTypeScale.
        /// </summary>
        private double lineTypeScale;

        /// <summary>
        /// The m_lineWeight.
        /// </summary>
        private LineWeight lineWeight;

        /// <summary>
        /// The m_mapper.
        /// </summary>
        private Mapper mapper;

        /// <summary>
        /// The m_material.
        /// </summary>
        private ObjectId material;

        /// <summary>
        /// The m_plotStyleDescriptor.
        /// </summary>
        private PlotStyleDescriptor plotStyleDescriptor;

        /// <summary>
        /// The m_sectionable.
        /// </summary>
        private bool sectionable;

        /// <summary>
        /// The m_selectionOnlyGeometry.
        /// </summary>
        private bool selectionOnlyGeometry;

        /// <summary>
        /// The m_selectionOnlyGeometry_marker_id.
        /// </summary>
        private IntPtr markerId;

        /// <summary>
        /// The m_shadowFlags.
        /// </summary>
        private ShadowFlags shadowFlags;

        /// <summary>
        /// The m_thickness.
        /// </summary>
        private double thickness;

        /// <summary>
        /// The m_transparency.
        /// </summary>
        private Transparency transparency;

        /// <summary>
        /// The m_trueColor.
        /// </summary>
        private EntityColor trueColor;

        /// <summary>
        /// The m_visualStyle.
        /// </summary>
        private ObjectId visualStyle;
        /// <summary>
        /// The traits object is tied to a single geometry. It forwards the material id there so
        /// that Mesh and Shell tag their output with it.
        /// </summary>
        private EvvirelWorldGeometry m_geometry;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="EvvirelSubEntityTraits"/> class.
        /// </summary>
        /// <param name="geometry">The geometry<see cref="EvvirelWorldGeometry"/>.</param>
        public EvvirelSubEntityTraits(EvvirelWorldGeometry geometry)
        {
            this.m_geometry = geometry;
        }

        /// <summary>
        /// Gets or sets the Color.
        /// </summary>
        public override short Color
        {
            get
            {
                return this.color;
            }
            set
            {
                this.color = value;
            }
        }

        /// <summary>
        /// Gets or sets the DrawFlags.
        /// </summary>
        public override int DrawFlags
        {
            get
            {
                return this.drawFlags;
            }
            set
            {
                this.drawFlags = value;
            }
        }

        /// <summary>
        /// Gets or sets the Fill.
        /// </summary>
        public override Fill Fill
        {
            get
            {
                return this.fill;
            }
            set
            {
                this.fill = value;
            }
        }

        /// <summary>
        /// Gets or sets the FillType.
        /// </summary>
        public override FillType FillType
        {
            get
            {
                return this.fillType;
            }
            set
            {
                this.fillType = value;
            }
        }

        /// <summary>
        /// Gets or sets the Layer.
        /// </summary>
        public override ObjectId Layer
        {
            get
            {
                return this.layer;
            }
            set
            {
                this.layer = value;
            }
        }

        /// <summary>
        /// Gets or sets the LineType.
        /// </summary>
        public override ObjectId LineType
        {
            get
            {
                return this.lineType;
            }
            set
            {
                this.lineType = value;
            }
        }

        /// <summary>
        /// Gets or sets the LineTypeScale.
        /// </summary>
        public override double LineTypeScale
        {
            get
            {
                return this.lineTypeScale;
            }
            set
            {
                this.lineTypeScale = value;
            }
        }

        /// <summary>
        /// Gets or sets the LineWeight.
        /// </summary>
        public override LineWeight LineWeight
        {
            get
            {
                return this.lineWeight;
            }
            set
            {
                this.lineWeight = value;
            }
        }

        /// <summary>
        /// Gets or sets the Mapper.
        /// </summary>
        public override Mapper Mapper
        {
            get
            {
                return this.mapper;
            }
            set
            {
                this.mapper = value;
            }
        }

        /// <summary>
        /// Gets or sets the Material.
        /// </summary>
        public override ObjectId Material
        {
            get
            {
                return this.material;
            }
            set
            {
                // The id is kept both here and on the geometry. Readers of the geometry see only
                // the latest value, set before the following Mesh or Shell call.
                this.material = value;
                this.m_geometry.m_acad_current_matId = value;
            }
        }

        /// <summary>
        /// Gets or sets the PlotStyleDescriptor.
        /// </summary>
        public override PlotStyleDescriptor PlotStyleDescriptor
        {
            get
            {
                return this.plotStyleDescriptor;
            }
            set
            {
                this.plotStyleDescriptor = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Sectionable.
        /// </summary>
        public override bool Sectionable
        {
            get
            {
                return this.sectionable;
            }
            set
            {
                this.sectionable = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether SelectionOnlyGeometry.
        /// </summary>
        public override bool SelectionOnlyGeometry
        {
            get
            {
                return this.selectionOnlyGeometry;
            }
            set
            {
                this.selectionOnlyGeometry = value;
            }
        }

        /// <summary>
        /// The SetSelectionMarker.
        /// </summary>
        /// <param name="mrkrId">The mrkrId<see cref="IntPtr"/>.</param>
        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            // The marker is stored but never read back. Selection markers have no effect on
            // export.
            this.markerId = mrkrId;
        }

        /// <summary>
        /// Gets or sets the ShadowFlags.
        /// </summary>
        public override ShadowFlags ShadowFlags
        {
            get
            {
                // The getter always reports cast-and-receive, whatever was set. The stored value
                // is ignored.
                return ShadowFlags.ShadowsCastAndReceive;
            }
            set
            {
                this.shadowFlags = value;
            }
        }

        /// <summary>
        /// Gets or sets the Thickness.
        /// </summary>
        public override double Thickness
        {
            get
            {
                return this.thickness;
            }
            set
            {
                this.thickness = value;
            }
        }

        /// <summary>
        /// Gets or sets the Transparency.
        /// </summary>
        public override Transparency Transparency
        {
            get
            {
                return this.transparency;
            }
            set
            {
                this.transparency = value;
            }
        }

        /// <summary>
        /// Gets or sets the TrueColor.
        /// </summary>
        public override EntityColor TrueColor
        {
            get
            {
                return this.trueColor;
            }
            set
            {
                this.trueColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the VisualStyle.
        /// </summary>
        public override ObjectId VisualStyle
        {
            get
            {
                return this.visualStyle;
            }
            set
            {
                this.visualStyle = value;
            }
        }
    }
}
