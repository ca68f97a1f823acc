using aux;

namespace issue
{
    /// <summary>
    /// Pictures of issues (the snapshot gallery and the creation of new issues from pictures).
    /// </summary>
    public static class TextureGaleryAndCreator
    {
        /// <summary>Names given to issues and pictures made without one.</summary>
        public static class ImageNameController
        {
            /// <summary>The title of an issue created without a title.</summary>
            public static string DefaultMarkerTitle { get { return UserText.GetLocalizedString("New issue"); } }
        }
    }
}
