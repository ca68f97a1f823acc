namespace vim
{
    /// <summary>Names of object properties and descriptions shared by exporters and the project.</summary>
    public static partial class Constants
    {
        /// <summary>Description key of a CAD document's model name.</summary>
        public const string ModelName = "ModelName";

        /// <summary>Keys of an object's name, category and family properties, as the exporters write them.</summary>
        public const string Name = "Name";
        public const string CategoryName = "Category";
        public const string FamilyName = "Family Name";
    }
}
