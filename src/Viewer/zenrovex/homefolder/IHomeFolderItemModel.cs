using zenrovex.maingallery;

namespace zenrovex.homefolder
{
    /// <summary>
    /// A shortcut of the gallery's home folder that a document service offers (a folder or project of
    /// Box, Forge, Procore): its title, and what the main gallery opens when it is chosen (null when
    /// it cannot be opened now).
    /// </summary>
    public interface IHomeFolderItemModel
    {
        string Title { get; }
        BaseOpenData GetOpenData();
    }
}
