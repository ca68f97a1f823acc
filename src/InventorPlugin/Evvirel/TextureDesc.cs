/*
 * Locates a texture file for the exporter, falling back from the given path to three shared
 * material library folders, and gives it an Id derived from the file name alone. isValid records
 * whether any candidate was found.
 */
using System;
using System.IO;
using vimexp;
using vim;

namespace Evvirel
{
	public class TextureDesc: vim.Vimexp2.SceneTexture
	{
        static string ProgramFolder { get { return Environment.GetEnvironmentVariable("ProgramFiles"); } }
        static string ProgramFolderX86 { get { return Environment.GetEnvironmentVariable("ProgramFiles(x86)"); } }
        /// <summary>
        /// Each folder property prefers the ProgramFiles location when that directory exists, and
        /// otherwise returns the x86 location without checking it.
        /// </summary>
        public static string MaterialsFolder2 
		{
            get
            {
                string apr2 = @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\";
                if (Directory.Exists(ProgramFolder + apr2)) { return ProgramFolder + apr2; }
                return ProgramFolderX86 + apr2;
            }
        }
        public static string MaterialsFolder1
        {
            get
            {
                string apr1 = @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\";
                if (Directory.Exists(ProgramFolder + apr1)) { return ProgramFolder + apr1; }
                return ProgramFolderX86 + apr1;
            }
        }
        public static string MaterialsFolder3
        {
            get
            {
                string apr3 = @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\";
                if (Directory.Exists(ProgramFolder + apr3)) { return ProgramFolder + apr3; }
                return ProgramFolderX86 + apr3;
            }
        }

        public bool isValid = false;
        public TextureDesc(string _path) {
            path = _path;
            string file = Path.GetFileName(_path);
            // The lookup order is the given path, then folders 1, 3 and 2 by bare file name. If
            // none exists, the miss is logged, Id stays unset, isValid stays false and path keeps
            // the last folder-2 candidate.
            if (File.Exists(path) == false) {
                path = Path.Combine(MaterialsFolder1, file);
                if (File.Exists(path) == false) {
                    path = Path.Combine(MaterialsFolder3, file);
                    if (File.Exists(path) == false) {
                        path = Path.Combine(MaterialsFolder2, file);
                        if (File.Exists(path) == false) {
                            amazon.lib.Log.Write("Can't find texture by path:{0}", _path); return;
                        }
                    }
                }
            }
            // Only the file name is hashed, so the same name found in different folders gets the
            // same Id.
            Id = vimexp.Utils.LongToGUID(Hash.Long(Path.GetFileName(path)));
            isValid = true;
		}
	}
}
