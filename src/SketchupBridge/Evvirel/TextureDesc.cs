/*
 * Looks for the texture file by name in the temp folder. If the file is present, Id is a hash of
 * its file name; otherwise Id stays empty, which callers test before using the texture.
 */
using System;
using System.IO;

using vimexp;
using vim.Vimexp2;
using Guid = vimexp.Guid;

namespace Evvirel
{
    class TextureDesc : SceneTexture
    {
        public TextureDesc(string texture_name)
        {
            base.Id = Guid.Empty;
            //check texture file on disk
            string path = Path.GetTempPath() + texture_name;
            if (File.Exists(path))
            {
                base.path = path;
                base.Id = Utils.IntToGUID((uint)(Path.GetFileName(this.path)).GetHashCode());
            }
        }
    }
}
