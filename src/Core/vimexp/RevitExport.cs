namespace vimexp
{
    public partial class SceneDesc
    {
        /// <summary>The site's latitude and north rotation in whole degrees; kept in memory only, no reader takes them from the scene.</summary>
        public int obsolete_latitude;
        public int obsolete_rotation;
    }

    public partial class Component
    {
        /// <summary>A light's colour temperature in kelvin; kept in memory only.</summary>
        public int color_temperature;
    }
}
