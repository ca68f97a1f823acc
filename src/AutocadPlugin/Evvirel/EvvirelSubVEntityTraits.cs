/*
 * Trait object that stores each value a drawable assigns and returns it unchanged on read, with
 * one side effect: assigning Material also copies the id into the owning EvvirelViewGeometry's
 * m_acad_current_matId. Mesh and Shell on that geometry read the shared field when they build each
 * MaterialDesc, so a drawable has to set Material before it emits the primitives that material
 * applies to. Every other trait is plain storage that nothing here interprets, and each starts at
 * its type's default value until assigned.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

using System;

namespace Evvirel
{
    /// <summary>
    /// Getters return exactly what was last set; no trait value is checked or normalised.
    /// </summary>
    class EvvirelSubVEntityTraits : SubEntityTraits
    {
        /// <summary>
        /// Geometry whose current-material field is kept in step with Material; the Material setter
        /// dereferences it, so it has to be non-null by then.
        /// </summary>
        EvvirelViewGeometry m_geometry = null;

        public EvvirelSubVEntityTraits(EvvirelViewGeometry geometry)
        {
            m_geometry = geometry;
        }

        short color;

        public override short Color
        {
            get { return color; }
            set { color = value; }
        }

        int drawFlags;

        public override int DrawFlags
        {
            get { return drawFlags; }
            set { drawFlags = value; }
        }

        Fill fill;

        public override Fill Fill
        {
            get { return fill; }
            set { fill = value; }
        }

        FillType fillType;

        public override FillType FillType
        {
            get { return fillType; }
            set { fillType = value; }
        }

        ObjectId layer;

        public override ObjectId Layer
        {
            get { return layer; }
            set { layer = value; }
        }

        ObjectId lineType;

        public override ObjectId LineType
        {
            get { return lineType; }
            set { lineType = value; }
        }

        double lineTypeScale;

        public override double LineTypeScale
        {
            get { return lineTypeScale; }
            set { lineTypeScale = value; }
        }

        LineWeight lineWeight;

        public override LineWeight LineWeight
        {
            get { return lineWeight; }
            set { lineWeight = value; }
        }

        Mapper mapper;

        public override Mapper Mapper
        {
            get { return mapper; }
            set { mapper = value; }
        }

        ObjectId material;

        public override ObjectId Material
        {
            get { return material; }
            // The local copy and the geometry's field change together, so a later Mesh or Shell
            // call on the geometry picks up this id until Material is set again.
            set { material = value; m_geometry.m_acad_current_matId = value; }
        }

        PlotStyleDescriptor plotStyleDescriptor;

        public override PlotStyleDescriptor PlotStyleDescriptor
        {
            get { return plotStyleDescriptor; }
            set { plotStyleDescriptor = value; }
        }

        bool sectionable;

        public override bool Sectionable
        {
            get { return sectionable; }
            set { sectionable = value; }
        }

        bool selectionOnlyGeometry;

        public override bool SelectionOnlyGeometry
        {
            get { return selectionOnlyGeometry; }
            set { selectionOnlyGeometry = value; }
        }

        IntPtr markerId;

        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }

        ShadowFlags shadowFlags;

        public override ShadowFlags ShadowFlags
        {
            get { return shadowFlags; }
            set { shadowFlags = value; }
        }

        double thickness;

        public override double Thickness
        {
            get { return thickness; }
            set { thickness = value; }
        }

        Transparency transparency;

        public override Transparency Transparency
        {
            get { return transparency; }
            set { transparency = value; }
        }

        EntityColor trueColor;

        public override EntityColor TrueColor
        {
            get { return trueColor; }
            set { trueColor = value; }
        }

        ObjectId visualStyle;

        public override ObjectId VisualStyle
        {
            get { return visualStyle; }
            set { visualStyle = value; }
        }
    }
}
