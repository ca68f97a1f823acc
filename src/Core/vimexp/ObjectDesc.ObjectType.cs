namespace vimexp
{
    /// <summary>The kind of building object an exporter gives a scene object (from its host's category); kept in memory only, no reader takes it from the scene.</summary>
    public partial class ObjectDesc
    {
        public enum ObjectType
        {
            Invalid = -1,
            None = 0,
            Walls,
            WallsAndInsets,
            Doors,
            Windows,
            Floors,
            Ceilings,
            Roofs,
            Columns,
            Stairs,
            Railings,
            Furniture,
            Accessories,
            Planting,
            Entourage,
            Topography,
            Pads,
            Levels,
            // The AutoCAD (017) and Navisworks (008) exporters' names.
            OT_Unknown = None,
            unknown = None,
            OT_MeshObject = 100,
            Element,
            MOT_KEY,
            GEOMETRY,
            SE_GEOM_SCENE,
            STRING,
            // The ArchiCAD (012), Vectorworks (013) and SketchUp (009) bridges' names.
            Light,
            Room,
            Mesh,
            HelpGeometry,
            XREF,
            Ceiling = Ceilings,
            // The Inventor add-in's (028) names: a mesh, with its own header (adds no kind).
            MESH = Mesh,
            CUSTOM_HEADER = None,
        }

        public ObjectType object_type;
    }
}
