using System.IO;

namespace ralveto
{
    /// <summary>
    /// The storage of a viewer scene in format 3 (vim.Scene3Def): its definition and the files it names, in a
    /// folder (the project folder; 016 SceneBuilder3.Convert writes it beside the older scene).
    /// </summary>
    public class FolderStorage3 : Storage
    {
        /// <summary>Folder of the scene; entry paths are relative to it.</summary>
        public string folderPath { get; protected set; }

        /// <summary>The scene definition; a new storage starts with an empty one.</summary>
        public vim.Scene3Def scene3Def;

        /// <summary>The scene whose definition is the file scene3DefName in folderPath; a missing file throws.</summary>
        public static FolderStorage3 Open(string folderPath, string scene3DefName)
        {
            using (var stream = File.OpenRead(Path.Combine(folderPath, scene3DefName)))
                return new FolderStorage3() { folderPath = folderPath, scene3Def = vim.Scene3Def.Deserialize(stream) };
        }

        /// <summary>A new scene in folderPath (made when missing; with deleteExisting, an existing folder is deleted first).</summary>
        public static FolderStorage3 Create(string folderPath, bool deleteExisting)
        {
            if (deleteExisting && Directory.Exists(folderPath))
                Directory.Delete(folderPath, true);
            Directory.CreateDirectory(folderPath);
            return new FolderStorage3() { folderPath = folderPath, scene3Def = new vim.Scene3Def() };
        }

        /// <summary>Full file path of an entry in the folder</summary>
        public string EntryFullFileName(string path)
        {
            return Path.Combine(folderPath, path);
        }

        public override string GetEntryName(string path, bool showLog)
        {
            return path;
        }

        /// <summary>The entry's file, for reading; null for an empty name, a missing file throws. The caller disposes it.</summary>
        public override Stream OpenEntry(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return File.OpenRead(EntryFullFileName(path));
        }

        /// <summary>A new file for the entry (an existing one is replaced); the caller disposes it.</summary>
        public Stream CreateEntry(string path)
        {
            string fullPath = EntryFullFileName(path);
            Utils.EnsureDirectory(fullPath);
            return File.Create(fullPath);
        }

        /// <summary>An entry is a whole file: its data starts at offset 0.</summary>
        public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {
            fullFileName = EntryFullFileName(path);
            offset = 0L;
            return true;
        }

        public override bool IsEntryExist(string entryName)
        {
            return File.Exists(EntryFullFileName(entryName));
        }

        private FolderStorage3()
        {
        }
    }
}
