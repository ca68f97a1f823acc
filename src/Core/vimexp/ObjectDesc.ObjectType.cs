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
        }

        public ObjectType object_type;
    }
}
