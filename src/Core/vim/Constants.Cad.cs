namespace vim
{
    public static partial class Constants
    {
        /// <summary>Key of an object's id in its host (AutoCAD: the handle).</summary>
        public const string Id = "Id";

        /// <summary>Key of a light's colour temperature (kelvin).</summary>
        public const string FBXColorTemperature = "Color Temperature";
    }
}
