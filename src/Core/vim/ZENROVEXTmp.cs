/*
 * Manages a scratch folder under GlobalConfig.WorkingFolder: Insert copies a file into it and
 * returns the copy's path, and Clean deletes its files.
 */
using System;
using System.IO;
using amazon.lib;
using static ralveto.Utils;

namespace vim
{
    /// <summary>
    /// Temporary folder for ZENROVEX files
    /// </summary>
    public static class ZENROVEXTmp
    {
        public const string Folder = "cdetmp";

        public static string FullPath
        {
            get
            {
                // Computed on first use and cached, so a later change to WorkingFolder is not
                // picked up.
                if (_full_path == null)
                    _full_path = Path.Combine( GlobalConfig.WorkingFolder, Folder );
                return _full_path;
            }
        }

        static string _full_path = null;

        /// <summary>
        /// Deletes only the top-level files and leaves subfolders; every failure, including a
        /// missing folder, is ignored.
        /// </summary>
        public static void Clean()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(FullPath);
                FileInfo[] files = di.GetFiles();
                foreach (FileInfo fi in files)
                {
                    try { fi.Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the destination path, also when the copy was skipped, or null after logging any
        /// exception.
        /// </summary>
        public static string Insert(string from_full_path, string file_name)
        {
            string ret = null;
            try
            {
                if (!Directory.Exists(FullPath))
                {
                    Directory.CreateDirectory(FullPath);
                }
                var dest = Path.Combine(FullPath, file_name);
                if (File.Exists(dest))
                {
                    bool copy_file = true;
                    FileInfo fi1 = new FileInfo(from_full_path);
                    FileInfo fi2 = new FileInfo(dest);
                    // An existing file with the same length and last write time is treated as the
                    // same file and not copied.
                    if (fi1.Length == fi2.Length && fi1.LastWriteTimeUtc == fi2.LastWriteTimeUtc)
                    {
                        copy_file = false;
                    }
                    if (copy_file)
                        File.Copy(from_full_path, dest, overwrite: true);
                }
                else
                {
                    File.Copy(from_full_path, dest);
                }
                ret = dest;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return ret;
        }
    }
}
