/*
 * Wraps a texture path as a scene texture whose Id hashes only the file name.
 */
using System.IO;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    class TextureDesc : SceneTexture
    {
        public TextureDesc(string _path)
        {
            this.path = _path;
            this.Id = vimexp.Utils.LongToGUID(vim.Hash.Long(Path.GetFileName(this.path)), 0);
        }
    }
}
