/*
 * Gives the markup editor's shapes a shared point model: a shape keeps its points relative to the
 * image width and derives from them drawing data, bounds, hit tests, handles and the issue record.
 * Editing is bracketed by saves: SavePositionData before a move or drag and GetChangePositionData
 * after it give the before and after point sets that undo and redo restore through
 * SetPositionFromData. SaveProps and LoadProps do the same for the inspector properties. Changes
 * raise renderShapeChanged or UpdateRenderShape, which UpdateIn reads and clears to report a
 * redraw. Create builds the subclass for a record's type and fills it with FromVim.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

namespace markup
{
    /// <summary>
    /// The points of a shape, saved before a move or resize and restored by undo / redo.
    /// </summary>
    public sealed class PointsPositionData : IPositionData
    {
        public readonly Vector2[] points;

        public PointsPositionData(IEnumerable<Vector2> points)
        {
            // The points are copied into an array, so later edits to the shape's list do not
            // change a saved position.
            this.points = points.ToArray();
        }

        public override bool Equals(object obj)
        {
            var other = obj as PointsPositionData;
            if (other == null || other.points.Length != points.Length)
                return false;
            for (int i = 0; i < points.Length; i++)
            {
                // Points count as equal within a distance of 1e-6 (a squared distance of 1e-12),
                // so float noise does not make an unchanged position look moved.
                if ((points[i] - other.points[i]).sqrMagnitude > 1e-12f)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // The hash starts from the count and folds in each point in order, so the same points
            // in another order hash differently.
            int hash = points.Length;
            foreach (var p in points)
                hash = hash * 31 + p.GetHashCode();
            return hash;
        }
    }

    /// <summary>
    /// A markup shape of the markup editor made of points (a pen stroke, a polyline, a callout, a
    /// pin): the points are kept relative to the image width (x and y divided by it), so the shape
    /// follows the image at any size. Each point is a handle. The shape keeps its inspector
    /// properties (text, colours, line, opacity, arrowheads) and converts to and from the issue's
    /// markup record (SMarker.Markup).
    /// </summary>
    public abstract class MPShape : IEditableMarkup
    {
        /// <summary>How near (in screen pixels) a click must be to hit a handle or a line.</summary>
        public const float HitDistancePx = 8f;

        /// <summary>
        /// Kept in image-width units: with an image 800 wide, the point (0.5, 0.25) is drawn at
        /// (400, 200).
        /// </summary>
        protected readonly List<Vector2> points = new List<Vector2>();
        /// <summary>
        /// Null until SavePositionData runs; GetChangePositionData then uses the current points as
        /// both before and after.
        /// </summary>
        PointsPositionData savedPosition;
        /// <summary>
        /// Indices into points of the handles the user has selected.
        /// </summary>
        readonly HashSet<int> selectedHandles = new HashSet<int>();
        bool handlesVisible;
        Props savedProps;

        /// <summary>The properties an inspector edits, saved and restored as one.</summary>
        struct Props
        {
            public string text;
            public ColorTypeEnum textColor, strokeColor, fillColor;
            public float textSize, strokeThickness, arrowSize;
            public TextAlignmentEnum textAlignment;
            public LineTypeEnum strokeType;
            public OpacityTypeEnum opacity;
            public ArrowheadTypeEnum arrowStart, arrowEnd;
            public bool calloutBorder;
        }

        protected MPShape(Vector2 imgSize)
        {
            // imgSize is set first because HitDistance and relative2gui scale by its width.
            this.imgSize = imgSize;
            eStrokeColor = ColorTypeEnum.Red;
            eTextColor = ColorTypeEnum.Red;
            eFillColor = ColorTypeEnum.White;
            eStrokeType = LineTypeEnum.Type1;
            eOpacity = OpacityTypeEnum.None;
            strokeThickness = 2f;
            textSize = 14f;
            arrowSize = 10f;
            // A new shape starts flagged, so the first UpdateIn reports it as changed.
            UpdateRenderShape = true;
        }

        /// <summary>The record type the shape is saved as.</summary>
        public abstract SMarker.MarkupType MarkupType { get; }

        /// <summary>Opens the shape's inspector through the manager's method for its kind.</summary>
        public abstract void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData);

        public IList<Vector2> Points { get { return points; } }

        #region drawing

        public Vector2 imgSize { get; private set; }
        public bool UpdateRenderShape { get; set; }
        public bool renderShapeChanged { get; set; }
        public bool selectionChanged { get; set; }
        public bool refreshRect { get; set; }
        public bool ShowSelection { get; set; }
        public virtual int partsCount { get { return points.Count > 0 ? 1 : 0; } }

        public Vector2 relative2gui(Vector2 relative)
        {
            // Both axes are scaled by the width alone, so the shape's proportions do not depend on
            // the image height.
            return relative * imgSize.x;
        }

        /// <summary>
        /// Turns the pixel tolerance into relative units: 8 px on an image 800 wide is 0.01; a zero
        /// width gives 0, so only exact hits count.
        /// </summary>
        protected float HitDistance { get { return imgSize.x > 0 ? HitDistancePx / imgSize.x : 0f; } }

        public virtual List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            // strokeColor already has the opacity folded into its alpha.
            var color = strokeColor;
            return new List<VectorDocumentProcessor.MarkupData>
            {
                new VectorDocumentProcessor.MarkupData
                {
                    markupType = (int)MarkupType,
                    color = color,
                    lineWidth = strokeThickness,
                    points = points.Select(relative2gui).ToArray(),
                    text = text,
                    fontSize = textSize
                }
            };
        }

        /// <summary>True when the shape changed since it was last drawn (the flag is taken).</summary>
        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            // Both flags are cleared here, so each change is reported by one UpdateIn call only.
            bool changed = UpdateRenderShape || renderShapeChanged;
            UpdateRenderShape = false;
            renderShapeChanged = false;
            return changed;
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            renderShapeChanged = true;
            return true;
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            renderShapeChanged = true;
        }

        public virtual IVectorMarkupDrawablePart TextExtentsPart_ToUpdate() { return null; }
        public virtual bool IsTextElement() { return false; }

        /// <summary>The measured size of the text (relative units), for shapes with text.</summary>
        public Vector2 textExtents { get; private set; }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            textExtents = new Vector2(tWidth, tHeight);
            renderShapeChanged = true;
        }

        public virtual Rect GetBounds()
        {
            // An empty shape has a zero rectangle at the origin.
            if (points.Count == 0)
                return new Rect();
            float minX = points.Min(p => p.x), maxX = points.Max(p => p.x);
            float minY = points.Min(p => p.y), maxY = points.Max(p => p.y);
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        public void OnBeforeRender()
        {
            // refreshRect is turned into an ordinary redraw request just before rendering.
            if (refreshRect)
            {
                refreshRect = false;
                renderShapeChanged = true;
            }
        }

        public void ChangeImageSize(Vector2 size)
        {
            imgSize = size;
            UpdateRenderShape = true;
        }

        /// <summary>On a line of the shape (or inside a closed one).</summary>
        public virtual bool IsClicked(Vector2 pos)
        {
            // The band is the pixel tolerance plus the stroke thickness scaled by the width: width
            // 800 and thickness 2 give 0.01 + 0.0025 = 0.0125. The path is open, so the last point
            // is not joined to the first.
            return DistanceToPath(pos, false) <= HitDistance + strokeThickness / Mathf.Max(1f, imgSize.x);
        }

        public void ClearView()
        {
            UpdateRenderShape = true;
        }

        public void DrawSelection()
        {
            selectionChanged = false;
        }

        public virtual IRawData Convert2Raw()
        {
            return aux.MarkupHelper.CreateRaw(new Marker.Markup(ToVim()));
        }

        #endregion

        #region editing

        public virtual IPinMarkup As2DPin() { return null; }
        public virtual StatActionType? StatisticsEvent { get { return null; } }
        public virtual bool CanEditText { get { return false; } }
        public bool Movable { get { return true; } }

        public MarkupChangePositionData GetChangePositionData()
        {
            // Before is the position saved by SavePositionData, after is the current points; with
            // no save both are the current points.
            return new MarkupChangePositionData(savedPosition ?? new PointsPositionData(points), new PointsPositionData(points));
        }

        public void SetPositionFromData(IPositionData pData)
        {
            // Data of another kind is ignored and the shape stays where it is.
            var data = pData as PointsPositionData;
            if (data == null)
                return;
            points.Clear();
            points.AddRange(data.points);
            renderShapeChanged = true;
        }

        public void SavePositionData()
        {
            savedPosition = new PointsPositionData(points);
        }

        public void SaveProps()
        {
            // Holds one copy, and a second SaveProps replaces the first; LoadProps before any
            // SaveProps restores the default struct, with null text and zero sizes.
            savedProps = new Props
            {
                text = text, textColor = eTextColor, strokeColor = eStrokeColor, fillColor = eFillColor,
                textSize = textSize, strokeThickness = strokeThickness, arrowSize = arrowSize,
                textAlignment = textAlignment, strokeType = eStrokeType, opacity = eOpacity,
                arrowStart = eArrowStart, arrowEnd = eArrowEnd, calloutBorder = hasCalloutBorder
            };
        }

        public void LoadProps()
        {
            text = savedProps.text;
            eTextColor = savedProps.textColor;
            eStrokeColor = savedProps.strokeColor;
            eFillColor = savedProps.fillColor;
            textSize = savedProps.textSize;
            strokeThickness = savedProps.strokeThickness;
            arrowSize = savedProps.arrowSize;
            textAlignment = savedProps.textAlignment;
            eStrokeType = savedProps.strokeType;
            eOpacity = savedProps.opacity;
            eArrowStart = savedProps.arrowStart;
            eArrowEnd = savedProps.arrowEnd;
            hasCalloutBorder = savedProps.calloutBorder;
            renderShapeChanged = true;
        }

        public virtual bool IsClickedOnText(Vector2 pos) { return false; }

        public Vector2 GetMassCenter()
        {
            // With no points the mass centre is the origin.
            if (points.Count == 0)
                return Vector2.zero;
            var sum = Vector2.zero;
            foreach (var p in points)
                sum += p;
            return sum / points.Count;
        }

        public bool IsShift()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        public Vector2 GetHandlePosition(HandleIndex handleIndex)
        {
            // An index outside the points, such as the -1 of the rotate handle these shapes lack,
            // falls back to the mass centre.
            return handleIndex.index >= 0 && handleIndex.index < points.Count ? points[handleIndex.index] : GetMassCenter();
        }

        /// <summary>These shapes do not rotate: no rotate handle.</summary>
        public int GetRotateHandleIndex() { return -1; }
        public bool IsRotationHandler(int handleIndx) { return false; }
        public void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative) { }

        public HandleData? GetHandleByPosition(Vector2 pos)
        {
            int best = -1;
            // Starts at the tolerance, so only points within HitDistance are candidates and the
            // nearest wins; the <= test lets a later point at an equal distance take over. For
            // points 0.004 and 0.006 from pos with tolerance 0.01, the first is chosen.
            float bestDistance = HitDistance;
            for (int i = 0; i < points.Count; i++)
            {
                float d = Vector2.Distance(points[i], pos);
                if (d <= bestDistance)
                {
                    best = i;
                    bestDistance = d;
                }
            }
            if (best < 0)
                return null;
            return new HandleData(new HandleIndex(best), points[best]);
        }

        public void ToggleSelection(HandleData handle, bool state)
        {
            // A set, so selecting one handle twice keeps a single entry.
            if (state)
                selectedHandles.Add(handle.index);
            else
                selectedHandles.Remove(handle.index);
            selectionChanged = true;
        }

        public void ToggleHandlesVisible(bool select)
        {
            handlesVisible = select;
            // Hiding the handles also drops their selection.
            if (!select)
                selectedHandles.Clear();
            selectionChanged = true;
        }

        public bool HandlesVisible { get { return handlesVisible; } }

        public virtual void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            // Handle numbers outside the points are ignored.
            if (handle < 0 || handle >= points.Count)
                return;
            // Only the pointer's movement from p1 to p2 is added, so the handle keeps its offset
            // from the pointer.
            points[handle] += p2 - p1;
            renderShapeChanged = true;
        }

        public void Move(Vector2 offset)
        {
            for (int i = 0; i < points.Count; i++)
                points[i] += offset;
            renderShapeChanged = true;
        }

        public void OnMouseUp()
        {
            renderShapeChanged = true;
        }

        public float minThickness { get { return 1f; } }
        public float maxThickness { get { return 20f; } }
        public float thiknessToInt { get { return 1f; } }
        public float minTextSize { get { return 8f; } }
        public float maxTextSize { get { return 72f; } }
        public float textSizeToInt { get { return 1f; } }

        public float ChangeTextSize(float curSize, float speed, float time)
        {
            // Grows by speed times time and stays within 8 to 72: 14 + 20 * 0.5 gives 24, and 70 +
            // 10 gives 72.
            return Mathf.Clamp(curSize + speed * time, minTextSize, maxTextSize);
        }

        #endregion

        #region properties

        public string text { get; set; }
        public ColorTypeEnum eTextColor { get; set; }
        public float textSize { get; set; }
        public TextAlignmentEnum textAlignment { get; set; }
        public float strokeThickness { get; set; }
        public Color strokeColor { get { return WithOpacity(ColorsDef.ConvertToColor(eStrokeColor)); } }
        public ColorTypeEnum eStrokeColor { get; set; }
        public LineTypeEnum eStrokeType { get; set; }
        public Color fillColor { get { return WithOpacity(ColorsDef.ConvertToColor(eFillColor)); } }
        public ColorTypeEnum eFillColor { get; set; }
        /// <summary>None is opaque; OpacityN is N*10 %.</summary>
        public float opacity { get { return eOpacity == OpacityTypeEnum.None ? 1f : (int)eOpacity / 10f; } }
        public OpacityTypeEnum eOpacity { get; set; }
        public float arrowSize { get; set; }
        public ArrowheadTypeEnum eArrowStart { get; set; }
        public ArrowheadTypeEnum eArrowEnd { get; set; }
        public bool hasCalloutBorder { get; set; }

        Color WithOpacity(Color color)
        {
            // Only alpha is scaled: an opacity of 0.3 turns alpha 1 into 0.3.
            color.a *= opacity;
            return color;
        }

        #endregion

        #region issue record

        /// <summary>The shape as the issue's markup record (points relative to the image width).</summary>
        public virtual SMarker.Markup ToVim()
        {
            // Points are written as stored, in units of the image width, and a null text is
            // written as an empty string.
            var data = new SMarker.Markup
            {
                type = MarkupType,
                stroke = new SMarker.MarkupStroke { color = (int)eStrokeColor, thickness = strokeThickness, type = (int)eStrokeType },
                fill = new SMarker.MarkupFill { color = (int)eFillColor, opacity = opacity },
                text_data = new SMarker.MarkupText { text = text ?? string.Empty, color = (int)eTextColor, size = textSize, alignment = (SMarker.MarkupAlignment)(int)textAlignment },
                arrow = new SMarker.MarkupArrow { size = arrowSize, startType = (int)eArrowStart, endType = (int)eArrowEnd },
                calloutBorder = hasCalloutBorder,
                points = points.Select(p => new SMarker.Vector2 { x = p.x, y = p.y }).ToList()
            };
            return data;
        }

        /// <summary>Takes the properties and points of a record.</summary>
        public virtual void FromVim(SMarker.Markup data)
        {
            // Each missing part of the record leaves its properties as they were, but the points
            // are always replaced and end up empty when the record has none.
            if (data.stroke != null)
            {
                eStrokeColor = (ColorTypeEnum)data.stroke.color;
                strokeThickness = data.stroke.thickness;
                eStrokeType = (LineTypeEnum)data.stroke.type;
            }
            if (data.fill != null)
            {
                eFillColor = (ColorTypeEnum)data.fill.color;
                // An opacity of 1 or more means opaque (None); below that it is rounded to tenths
                // and kept within 1 to 10, so 0.34 gives 3 and 0.01 gives 1.
                eOpacity = data.fill.opacity >= 1f ? OpacityTypeEnum.None : (OpacityTypeEnum)Mathf.Clamp(Mathf.RoundToInt(data.fill.opacity * 10f), 1, 10);
            }
            if (data.text_data != null)
            {
                text = data.text_data.text;
                eTextColor = (ColorTypeEnum)data.text_data.color;
                textSize = data.text_data.size;
                textAlignment = (TextAlignmentEnum)(int)data.text_data.alignment;
            }
            if (data.arrow != null)
            {
                arrowSize = data.arrow.size;
                eArrowStart = (ArrowheadTypeEnum)data.arrow.startType;
                eArrowEnd = (ArrowheadTypeEnum)data.arrow.endType;
            }
            hasCalloutBorder = data.calloutBorder;
            points.Clear();
            if (data.points != null)
                points.AddRange(data.points.Select(p => new Vector2(p.x, p.y)));
            UpdateRenderShape = true;
        }

        /// <summary>
        /// The shape of a record: pen, polyline, callout, arrow (a line when it has no arrowheads),
        /// rectangle, ellipse or text box; null for a record of no kind.
        /// </summary>
        public static MPShape Create(SMarker.Markup data, Vector2 imgSize)
        {
            MPShape shape;
            switch (data.type)
            {
                case SMarker.MarkupType.Pen: shape = new MPPen(imgSize); break;
                case SMarker.MarkupType.Polyline: shape = new MPPolyline(imgSize); break;
                case SMarker.MarkupType.Callout: shape = new MPCallout(imgSize); break;
                case SMarker.MarkupType.Arrow:
                    // A record becomes an arrow when either end has a non-zero head type; both
                    // zero, or no arrow data, gives a plain line.
                    bool heads = data.arrow != null && (data.arrow.startType != 0 || data.arrow.endType != 0);
                    // Shapes are built from empty data at the origin with no UI data; the real
                    // image size and the record's values are applied after the switch.
                    shape = new MPArrow(new ArrowMarkupData(Vector2.zero, Vector2.zero), null, heads);
                    break;
                case SMarker.MarkupType.Rect: shape = new MPRect(new RectMarkupData(eRectType.RECT, Vector2.zero), null); break;
                case SMarker.MarkupType.Ellipse: shape = new MPRect(new RectMarkupData(eRectType.ELLIPSE, Vector2.zero), null); break;
                case SMarker.MarkupType.Text: shape = new MPRect(new RectMarkupData(eRectType.TEXT, Vector2.zero), null); break;
                default: return null;
            }
            // FromVim runs last, so the record's properties and points are the ones left in the
            // shape.
            shape.ChangeImageSize(imgSize);
            shape.FromVim(data);
            return shape;
        }

        #endregion

        /// <summary>Distance from pos to the shape's lines (closed: 0 inside).</summary>
        protected float DistanceToPath(Vector2 pos, bool closed)
        {
            // An empty shape is infinitely far away, so it is never clicked.
            if (points.Count == 0)
                return float.MaxValue;
            if (points.Count == 1)
                return Vector2.Distance(points[0], pos);
            float best = float.MaxValue;
            // A closed path has one extra side, from the last point back to the first through the
            // modulo below.
            int count = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < count; i++)
                best = Mathf.Min(best, DistanceToSegment(pos, points[i], points[(i + 1) % points.Count]));
            return best;
        }

        protected static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            // A zero-length segment is treated as its start point.
            if (lengthSq < 1e-12f)
                return Vector2.Distance(p, a);
            // t is where p falls along a to b, clamped to the segment: p (1,1), a (0,0), b (2,0)
            // give t 0.5, the foot (1,0) and a distance of 1.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSq);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
