using System;
using System.IO;
using SQLite;

namespace ralveto
{
    // ralveto.Utils members that the project storage uses.
    public static partial class Utils
    {
        /// <summary>Byte-wise equality; two nulls are equal, a null and an array are not.</summary>
        public static bool IsEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; ++i)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Location of a file of the project: fileName is its path relative to folder; hash and
        /// size are read from fullPath, or from folder/fileName when fullPath is null.
        /// </summary>
        public static vim.ItemLocation LocalItemLocation(string fileName, string folder, string fullPath = null)
        {
            return UpdateItemLocation(new vim.ItemLocation(), fileName, folder, false, fullPath);
        }

        /// <summary>
        /// Sets file_name, hash and size of loc (a new one when null) from the file folder/fileName.
        /// A file whose hash or size changed loses its cloud copy data unless keepCloud is set.
        /// </summary>
        public static vim.ItemLocation UpdateItemLocation(vim.ItemLocation loc, string fileName, string folder, bool keepCloud, string fullPath = null)
        {
            if (loc == null) loc = new vim.ItemLocation();
            loc.file_name = fileName;
            string path = fullPath ?? Path.Combine(folder ?? "", fileName ?? "");
            ulong hash = 0;
            long size = 0;
            if (File.Exists(path)) {
                size = new FileInfo(path).Length;
                hash = vim.Hash.file(0, path);
            }
            if (!keepCloud && (hash != loc.hash || size != loc.size)) {
                loc.cloud_hash = 0;
                loc.cloud_size = 0;
                loc.cloud_flags = 0;
            }
            loc.hash = hash;
            loc.size = size;
            return loc;
        }

        /// <summary>The GUID whose 16 bytes are the two halves, low half first.</summary>
        public static Guid GuidFromInts(ulong low, ulong high)
        {
            var bytes = new byte[16];
            BitConverter.GetBytes(low).CopyTo(bytes, 0);
            BitConverter.GetBytes(high).CopyTo(bytes, 8);
            return new Guid(bytes);
        }

        public static void IntsFromGuid(Guid guid, out ulong low, out ulong high)
        {
            var bytes = guid.ToByteArray();
            low = BitConverter.ToUInt64(bytes, 0);
            high = BitConverter.ToUInt64(bytes, 8);
        }

        public static partial class GlobalConfig
        {
            /// <summary>The working-folder database (CAD links, import log, GC settings).</summary>
            public static string WorkingFolderDBPath
            {
                get { return Path.Combine(WorkingFolder, "WorkingFolder.db"); }
            }

            /// <summary>Journal mode of a project database: the rollback journal is truncated, not deleted, after each transaction.</summary>
            public static void SQLite3SetJournalMode(SQLiteConnection dbc)
            {
                dbc.ExecuteScalar<string>("PRAGMA journal_mode = TRUNCATE");
            }
        }
    }
}
