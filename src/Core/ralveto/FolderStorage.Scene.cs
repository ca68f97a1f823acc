using System.IO;

namespace ralveto
{
    // The storage of a viewer scene: its definition (blobs, colliders...) and the files it names, in a
    // folder. The cloud code converts older viewer scenes through it (029 Utils, ViewerScene44).
    public abstract partial class Storage
    {
        /// <summary>Definition of the scene the storage holds; null for a project storage.</summary>
        public vim.SceneDef sceneDef;
    }

    public partial class FolderStorage
    {
        /// <summary>
        /// The scene whose definition is the file sceneDefName in folderPath; its entries are the files
        /// of that folder. A missing folder or file throws (DirectoryNotFound/FileNotFound).
        /// </summary>
        public static FolderStorage Open(string folderPath, string sceneDefName)
        {
            using (var stream = File.OpenRead(Path.Combine(folderPath, sceneDefName)))
                return new FolderStorage() { folderPath = folderPath, sceneDef = vim.SceneDef.Deserialize(stream) };
        }

        /// <summary>A new file for the entry (an existing one is replaced); the caller disposes it.</summary>
        public Stream CreateEntry(string path)
        {
            string fullPath = EntryFullFileName(path);
            Utils.EnsureDirectory(fullPath);
            return File.Create(fullPath);
        }
    }
}
