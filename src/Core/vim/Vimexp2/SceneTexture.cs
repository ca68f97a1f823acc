/*
 * Writes one texture's image file into the scene's binary output and registers its descriptor with
 * the scene definition. Save adds the descriptor to sceneDef.textures and records the writer's
 * current position as its storage offset. It then writes the file as a 32-bit length followed by
 * the raw bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using amazon.lib;
using vimexp;
using vim;

namespace vim.Vimexp2
{
    public class SceneTexture : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type
        {
            get { return VIMEXP_TYPE.TEXTURE; }
        }

        public UInt16 VIMEXP_object_version
        {
            get { return 1; }
        }

        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }

        public string path
        {
            get { return data.file_name; }
            set { data.file_name = value; }
        }
        
        /// <summary>
        /// Backing descriptor for Id and path. This same object is added to sceneDef.textures, so
        /// later changes to it show there too.
        /// </summary>
        public vimexp.TextureDesc data = new vimexp.TextureDesc();


        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                if (sceneDef.textures == null)
                    sceneDef.textures = new List<TextureDesc>();
                sceneDef.textures.Add(data);

                // The offset is taken before anything is written, so it points at this texture's
                // length prefix.
                data.storage = new vimexp.StorageDef {offset = writer.BaseStream.Position};

                FileStream stream = null;

                // A .jpg beside the source file takes its place. For example, C:\tex\wood.png
                // becomes C:\tex\wood.jpg when that file exists, and the path setter also stores
                // the new name in data.file_name.
                var jpgFn = Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + ".jpg";
                if (File.Exists(jpgFn))
                    path = jpgFn;

                try
                {
                    stream = File.OpenRead(path);
                    byte[] arr = new byte[stream.Length];
                    stream.Read(arr, 0, Convert.ToInt32(stream.Length));
                    writer.Write(arr.Length);
                    writer.Write(arr);

                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                }
            }
            catch (Exception ex)     
            {
                // I/O failures reach the caller; any other exception is reported only as a false
                // result.
                if (ex is IOException)
                    throw;
                return false;
            }

            return true;
        }

    }
}
