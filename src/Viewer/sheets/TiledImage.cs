using System;
using System.Collections.Generic;
using System.IO;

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
}
