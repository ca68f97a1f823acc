/*
 * Computes the 2D extent of the title block instances placed on a sheet and caches it by the
 * sheet's UniqueId for the life of this object. GetTitleBlockExtents returns the cached value when
 * there is one. Otherwise it calls CollectTitleBlocksExtentsForSheet, which stores its result,
 * null included, before returning it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using vim;

namespace Evvirel
{
    public class TitleBlocks
    {
        public BoundingBox2 GetTitleBlockExtents(ViewSheet vs)
        {
            // A sheet without a document yields null and is not cached.
            if (vs.Document == null)
                return null;

            string key = vs.UniqueId;
            BoundingBox2 res;
            // A cached null counts as a hit too, so sheets without title block boxes are not
            // collected again.
            if (_sheetTitleBlockExtentsById.TryGetValue(key, out res))
            {
                // pick from the cache
                return res;
            }

            // calculate and save it to the cache
            return CollectTitleBlocksExtentsForSheet(vs);
        }
        
        private BoundingBox2 CollectTitleBlocksExtentsForSheet(ViewSheet vs)
        {
            var document = vs.Document;
            FilteredElementCollector collector = new FilteredElementCollector(document);
            collector.OfCategory(BuiltInCategory.OST_TitleBlocks);
            collector.OfClass(typeof(FamilyInstance));
            var viewId = vs.Id;
            // Only title block family instances owned by this sheet view are included.
            collector.OwnedByView(viewId);
            var view = document.GetElement(viewId) as View;

            // Stays null until the first non-null box, so a sheet with no measurable title block
            // gives null.
            BoundingBox2 res = null;
            foreach (var element in collector)
            {
                var box = element.get_BoundingBox(view);
                if (box != null)
                {
                    if (res == null)
                    {
                        res = BoundingBox2.Create();
                    }
                    // Only the X and Y of each box's min and max corners are added, so Z is
                    // dropped.
                    res.AddPoint(box.Min.X, box.Min.Y);
                    res.AddPoint(box.Max.X, box.Max.Y);
                }
                else
                {
                    amazon.lib.Log.Warning("CollectDocumentTitleBlocksExtents: titleblock bounding box is null!");
                }
            }

            string key = vs.UniqueId;
            _sheetTitleBlockExtentsById[key] = res;
            return res;
        }
        
        private readonly Dictionary<string, BoundingBox2> _sheetTitleBlockExtentsById =
            new Dictionary<string, BoundingBox2>();
    }
}
