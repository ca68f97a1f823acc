/*
 * Wraps a texture file path as a scene texture whose Id comes from hashing only the file name, so
 * the folder part of the path doesn't affect it.
 */
namespace Evvirel {
    using Runtime = Autodesk.AutoCAD.Runtime;
    using vim = global::vim;
    using Xaml = System.Windows.Markup.XamlReader;
    using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;
    using fDialog = System.Windows.Forms.FolderBrowserDialog;
    public class TextureDesc : vim.Vimexp2.SceneTexture {
        public TextureDesc(string _path) {
            this.path = _path;
            this.Id = vimexp.Utils.LongToGUID(vim.Hash.Long(System.IO.Path.GetFileName(this.path)), 0ul);
        }
    }
}
