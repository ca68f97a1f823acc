/*
 * Turns AutoCAD material maps into scene textures: each image map's file is found by searching a
 * fixed list of locations, then registered in the current scene with its Id returned. Wood
 * textures are replaced by a fixed image file name. When no file is found, Guid.Empty is returned.
 */
namespace Evvirel
{
    using System;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.GraphicsInterface;
    using Autodesk.AutoCAD.Geometry;
    using System.IO;
    using vim = global::vim;
    using Bitmap = System.Drawing.Bitmap;
    using Image = System.Drawing.Image;
    using Color = System.Drawing.Color;
    using Imaging = System.Drawing.Imaging;
    using Encoding = System.Text.Encoding;
    internal class Textures {
        /// <summary>
        /// Picks Program Files (x86) when the process is 64-bit (pointer size 8) or runs under
        /// WOW64, where PROCESSOR_ARCHITEW6432 is set; otherwise it uses ProgramFiles.
        /// </summary>
        static string ProgramFolder
        {
            get
            {
                if (8 == IntPtr.Size
                    || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }
        /// <summary>
        /// Each folder ends in a backslash so a bare file name can be appended by plain
        /// concatenation.
        /// </summary>
        public static string MaterialsFolder2 { get { return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\2\\Mats\\"; } }
        public static string MaterialsFolder1 { get { return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\1\\Mats\\"; } }
        public static string MaterialsFolder3 { get { return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\3\\Mats\\"; } }
        /// <summary>
        /// Image-file maps use their own source file, and wood maps use a fixed image; any other
        /// map type gives Guid.Empty.
        /// </summary>
        public static vimexp.Guid GetDiffTexture(Material acad_mat) {
            ImageFileTexture t = acad_mat.Diffuse.Map.Texture as ImageFileTexture;
            if (t != null) {
                return AddTexture(GetTexturePath(t.SourceFileName));
            }
            else if (acad_mat.Diffuse.Map.Texture is WoodTexture) {
                //Wood
                return AddTexture(GetTexturePath("Woods - Plastics.Finish Carpentry.Wood.Red Birch.jpg"));
            }
            return vimexp.Guid.Empty;
        }
        public static vimexp.Guid GetBumpTexture(Material acad_mat) {
            ImageFileTexture t = acad_mat.Bump.Texture as ImageFileTexture;
            if (t != null) {
                return AddTexture(GetTexturePath(t.SourceFileName));
            }
            return vimexp.Guid.Empty;
        }
        /// <summary>
        /// Search order: the value as a full path, then the drawing's folder, then material folders
        /// 2, 1 and 3. Returns an empty string when none exists, which AddTexture turns into
        /// Guid.Empty.
        /// </summary>
        private static string GetTexturePath(String value) {
            //Check by absolute path
            if (System.IO.File.Exists(value))
            {
                return value;
            }
            // The fallback locations use only the file name, so any folder stored in the material
            // is ignored.
            var name = System.IO.Path.GetFileName(value);
            //Check by dwg dwg_file_path
            if (System.IO.File.Exists(System.IO.Path.Combine(vimexpProject.m_current_scene.m_dwg_file_path, name)))
            {
            return System.IO.Path.Combine(vimexpProject.m_current_scene.m_dwg_file_path, name);
            }
            //Check by MaterialsFoldre2
            if (System.IO.File.Exists(Textures.MaterialsFolder2 + name))
            {
                return Textures.MaterialsFolder2 + name;
            }
            //Check by MaterialsFoldre1
            if (System.IO.File.Exists(Textures.MaterialsFolder1 + name))
            {
                return Textures.MaterialsFolder1 + name;
            }
            //Check by MaterialsFoldre3
            if (System.IO.File.Exists(Textures.MaterialsFolder3 + name))
            {
                return Textures.MaterialsFolder3 + name;
            }
            return String.Empty;
        }
        /// <summary>
        /// Each call with a non-empty path builds a TextureDesc and adds it to the current scene.
        /// </summary>
        private static vimexp.Guid AddTexture(string texture_path) {
            if (!String.IsNullOrEmpty(texture_path)) {
                TextureDesc td = new TextureDesc(texture_path);
                vimexpProject.m_current_scene.Add(td);
                return td.Id;
            } else return vimexp.Guid.Empty;
        }
    }
}
