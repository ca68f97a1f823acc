using System.Collections.Generic;
using System.IO;

namespace vim
{
    /// <summary>
    /// An image cut into square tiles at several zoom levels (mip 0 is the finest): each level lists its
    /// tiles row by row by id. Its descriptor is a JSON file (Open); the viewer also builds one for a
    /// vector page in memory (016 SceneSheet).
    /// </summary>
    public class TiledImage
    {
        public class Row
        {
            public List<string> tileId;
        }

        public class Mip
        {
            public List<Row> row;
        }

        public string Name;
        public int width;
        public int height;
        /// <summary>Side of a tile in pixels, without its border.</summary>
        public int tileSize;
        /// <summary>Pixels each tile repeats of its neighbours on every side.</summary>
        public int borderSize;
        public List<Mip> mip;

        /// <summary>The tiled image described by the file at path (named after it); null when it is missing or unreadable.</summary>
        public static TiledImage Open(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            try
            {
                var image = LitJson.JsonMapper.ToObject<TiledImage>(File.ReadAllText(path));
                if (image == null)
                    return null;
                if (string.IsNullOrEmpty(image.Name))
                    image.Name = Path.GetFileNameWithoutExtension(path);
                return image;
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("TiledImage.Open {0} : {1}", path, e.Message);
                return null;
            }
        }

        /// <summary>Drops the levels; the image is not used after.</summary>
        public void Close()
        {
            mip = null;
        }
    }
}
