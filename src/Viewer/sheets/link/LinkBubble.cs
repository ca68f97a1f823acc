/*
 * Shows one text box on a link drawer, reading "detail / sheet", and removes it again. Its size,
 * text size and stroke are fixed point values divided by widthPoints, so they scale with the sheet
 * width in points. AddMarkup removes any earlier box first, so each bubble puts at most one box in
 * the drawer.
 */
using markup;
using UnityEngine;

namespace link
{
    /// <summary>The bubble shown over a hovered link: the target's detail and sheet numbers.</summary>
    public class LinkBubble
    {
        readonly float widthPoints;
        RectMarkupData box;

        public LinkBubble(float widthPoints)
        {
            // A zero or negative width would break the divisions below, so 1 is used instead.
            this.widthPoints = widthPoints > 0 ? widthPoints : 1f;
        }

        public bool Shown { get { return box != null; } }
        public string Text { get { return box != null ? box.text : null; } }

        /// <summary>Shows the bubble at position (sheet units); pivot is the bubble's point put there (0..1, null: centre).</summary>
        public void AddMarkup(Sheet2SheetLinks drawer, Vector2 position, Vector2? pivot, string detailNumber, string sheetNumber)
        {
            RemoveMarkup(drawer);
            var size = new Vector2(60f, 24f) / widthPoints;
            var p = pivot ?? new Vector2(0.5f, 0.5f);
            // With widthPoints 1000 the size is 0.06 by 0.024. Pivot (0.5, 1) shifts the centre by
            // -0.012 in y.
            var center = position + new Vector2((0.5f - p.x) * size.x, (0.5f - p.y) * size.y);
            box = new RectMarkupData(eRectType.TEXT, center, size, 0f, detailNumber + " / " + sheetNumber);
            box.textSize = 12f / widthPoints;
            box.eFillColor = ColorTypeEnum.White;
            box.eOpacity = OpacityTypeEnum.Opacity100;
            box.eStrokeColor = ColorTypeEnum.Blue;
            box.strokeThickness = 1f / widthPoints;
            drawer.AddMarkup(box);
        }

        public void RemoveMarkup(Sheet2SheetLinks drawer)
        {
            if (box == null)
                return;
            drawer.RemoveMarkup(box);
            box = null;
        }
    }
}
