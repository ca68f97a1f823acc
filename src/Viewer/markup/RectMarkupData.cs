/*
 * Describes a rectangle, ellipse or text box by centre, size and rotation, and turns that into the
 * four corner points that the base class draws, hit-tests and saves. A text box takes its size
 * from measured text extents rather than from the caller.
 */
using UnityEngine;

namespace markup
{
    /// <summary>A rectangle, an ellipse or a text box, centred at center (sheet units), turned by rotation (degrees).</summary>
    public class RectMarkupData : SingleShapeData
    {
        /// <summary>
        /// Selects the markup kind; any value other than ELLIPSE or TEXT is drawn and saved as a
        /// rectangle.
        /// </summary>
        public eRectType type;
        public Vector2 center;
        public Vector2 size;
        public float rotation;
        public string text;
        public float textSize = 0.012f;

        /// <summary>
        /// Starts with zero size, no rotation and no text; a text box gets its size later through
        /// RefreshWithTextExtents.
        /// </summary>
        public RectMarkupData(eRectType type, Vector2 center)
            : this(type, center, Vector2.zero, 0f, null)
        {
        }

        public RectMarkupData(eRectType type, Vector2 center, Vector2 size)
            : this(type, center, size, 0f, null)
        {
        }

        public RectMarkupData(eRectType type, Vector2 center, Vector2 size, float rotation, string text = null)
        {
            this.type = type;
            this.center = center;
            this.size = size;
            this.rotation = rotation;
            this.text = text;
        }

        protected override int MarkupType
        {
            get
            {
                switch (type)
                {
                    case eRectType.ELLIPSE: return MarkupTypeEllipse;
                    case eRectType.TEXT: return MarkupTypeText;
                    default: return MarkupTypeRect;
                }
            }
        }

        protected override string Text { get { return text; } }
        protected override float FontSize { get { return textSize; } }

        public override bool IsTextElement()
        {
            return type == eRectType.TEXT;
        }

        /// <summary>A text box takes the size of its text.</summary>
        public override void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            // Rectangles and ellipses keep their own size, so measured text never resizes them.
            if (!IsTextElement())
                return;
            size = new Vector2(tWidth, tHeight);
            renderShapeChanged = true;
        }

        protected override Vector2[] GetPoints()
        {
            // Corners start at (-half.x, -half.y), run counter-clockwise in a y-up frame and are
            // rotated about the centre. For example, size (2,1) at rotation 90 around (0,0) gives
            // (0.5,-1), (0.5,1), (-0.5,1), (-0.5,-1).
            var half = size * 0.5f;
            var q = Quaternion.Euler(0, 0, rotation);
            var corners = new[] { new Vector2(-half.x, -half.y), new Vector2(half.x, -half.y), new Vector2(half.x, half.y), new Vector2(-half.x, half.y) };
            for (int i = 0; i < corners.Length; ++i)
                corners[i] = center + (Vector2)(q * (Vector3)corners[i]);
            return corners;
        }

        public override Rect GetBounds()
        {
            // The bounds are axis-aligned around the rotated corners, so the example above gives
            // bounds 1 wide and 2 tall; a rotation that is not a multiple of 90 gives a box larger
            // than the shape.
            var pts = GetPoints();
            Vector2 min = pts[0], max = pts[0];
            foreach (var p in pts)
            {
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
