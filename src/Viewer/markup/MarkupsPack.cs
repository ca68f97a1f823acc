/*
 * IVectorPack unpacks render data for given extents; IMarkupsPack also unpacks raw markups sized
 * to a sheet.
 */
using System.Collections.Generic;
using TinyVectorGraphics.Paths;
using UnityEngine;

namespace markup
{
    public enum MarkupLayerType
    { 
        SHEET,
        IMAGE
    }
    
    public interface IMarkupsPack : IVectorPack
    {
        List<IRawData> Unpack(Vector2 sheetSize);
    }

    public interface IVectorPack
    {
        List<VectorDocumentProcessor.MarkupData> UnpackVector(Vector2 extents);
    }
}
