/*
 * Scene texture whose id is hashed from the file name alone; a missing file leaves an empty id and
 * no path.
 */
using System;
using System.IO;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    class TextureDesc : SceneTexture
    {
        public TextureDesc(string texture_path)
        {
            Id = (vimexp.Guid)System.Guid.Empty;
            if (File.Exists(texture_path))
            {
                path = texture_path;
                // Files with the same name in different folders get the same id.
                Id = vimexp.Utils.IntToGUID((UInt32)Path.GetFileName(path).GetHashCode());
            }
        }
    }
}
