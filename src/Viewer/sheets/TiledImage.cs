using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
/// <summary>
/// A sheet picture cut into square tiles at several zoom levels (mips, the finest first): each level
/// is rows of tile ids. Tiles of a tiled file are read from its folder (id.png); a picture drawn from a
/// vector page has no folder, its tiles are rendered by the sheet.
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
    public int tileSize;
    public int borderSize;
    public int width;
    public int height;
    public List<Mip> mip;

    /// <summary>The folder of the tile files; null for a picture drawn from a vector page.</summary>
    public string tilesFolder;
    public string tileExtension = ".png";

    bool closed;

    public bool IsClosed { get { return closed; } }

    /// <summary>Reads a tile's bytes (on a worker thread); null when it has no file.</summary>
    public void RequestSheetTile(string tileId, Action<byte[]> callback)
    {
        if (closed || string.IsNullOrEmpty(tilesFolder))
        {
            callback(null);
            return;
        }
        var path = Path.Combine(tilesFolder, tileId + tileExtension);
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            byte[] data = null;
            try
            {
                if (!closed && File.Exists(path))
                    data = File.ReadAllBytes(path);
            }
            catch (IOException)
            {
                data = null;
            }
            UnityDispatcher.BeginInvoke(() => callback(closed ? null : data));
        });
    }

    public void Close()
    {
        closed = true;
    }

    /// <summary>
    /// The tiled picture of a legacy sheet: a folder of tiles named "mip column row" (.png), mip 0
    /// the finest. Null when the folder has no tile 0 0 0.
    /// </summary>
    public static TiledImage Open(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return null;
        var image = new TiledImage { Name = Path.GetFileName(folder), tilesFolder = folder, mip = new List<Mip>() };
        var first = Path.Combine(folder, "0 0 0" + image.tileExtension);
        if (!File.Exists(first))
            return null;
        var tex = new UnityEngine.Texture2D(2, 2);
        tex.LoadImage(File.ReadAllBytes(first));
        image.tileSize = tex.width;
        for (int level = 0; ; ++level)
        {
            var m = new Mip { row = new List<Row>() };
            for (int c = 0; File.Exists(Path.Combine(folder, level + " " + c + " 0" + image.tileExtension)); ++c)
            {
                var row = new Row { tileId = new List<string>() };
                for (int r = 0; File.Exists(Path.Combine(folder, level + " " + c + " " + r + image.tileExtension)); ++r)
                    row.tileId.Add(level + " " + c + " " + r);
                m.row.Add(row);
            }
            if (m.row.Count == 0)
                break;
            image.mip.Add(m);
        }
        var top = image.mip[0];
        image.width = top.row.Count * image.tileSize;
        image.height = top.row[0].tileId.Count * image.tileSize;
        return image;
    }
}
}
