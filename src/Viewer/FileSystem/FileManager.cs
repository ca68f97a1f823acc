using System.IO;
using UnityEngine;

namespace FileSystem
{
    /// <summary>
    /// Remembers, per dialog key, the folder the user last picked a file from, so the next file
    /// dialog of that kind opens there (kept in PlayerPrefs).
    /// </summary>
    public static class FileManager
    {
        const string prefix = "FileManager.LastPath.";

        /// <summary>The outcome of a file pick.</summary>
        public class Result
        {
            public bool Ok;
            public string FullPath;
        }

        /// <summary>Stores the folder of path (or path itself when it is a folder).</summary>
        public static void SetLastPathForKey(string key, string path)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(path))
            {
                return;
            }
            var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            PlayerPrefs.SetString(prefix + key, folder ?? string.Empty);
            PlayerPrefs.Save();
        }

        /// <summary>The stored folder, or an empty string when none was stored or it no longer exists.</summary>
        public static string GetLastPathForKey(string key)
        {
            var folder = PlayerPrefs.GetString(prefix + key, string.Empty);
            return Directory.Exists(folder) ? folder : string.Empty;
        }
    }
}
