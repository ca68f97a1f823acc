namespace vim
{
    /// <summary>Names of object properties and descriptions shared by exporters and the project.</summary>
    public static partial class Constants
    {
        /// <summary>Description key of a CAD document's model name.</summary>
        public const string ModelName = "ModelName";
    }
}
