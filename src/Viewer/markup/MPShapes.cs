using System.Collections.Generic;
using UnityEngine;
using vim;
using MarkupHelper = aux.MarkupHelper;

namespace markup
{
    /// <summary>A free-hand pen stroke: moved as a whole (its points are no handles).</summary>
    public class MPPen : MPShape
    {
        public MPPen(Vector2 imgSize) : base(imgSize) { }

        public override SMarker.MarkupType MarkupType { get { return SMarker.MarkupType.Pen; } }

        /// <summary>Adds the next point of the stroke being drawn.</summary>
        public void AddPoint(Vector2 point)
        {
            points.Add(point);
            renderShapeChanged = true;
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            Move(p2 - p1);
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            manager.HandleShowPen(this, dummyInspector, openData);
        }
    }

    /// <summary>A polyline: every corner is a handle.</summary>
    public class MPPolyline : MPShape
    {
        public MPPolyline(Vector2 imgSize) : base(imgSize) { }

        public override SMarker.MarkupType MarkupType { get { return SMarker.MarkupType.Polyline; } }

        public void AddPoint(Vector2 point)
        {
            points.Add(point);
            renderShapeChanged = true;
        }

        /// <summary>Drops the last corner (the one following the mouse while drawing).</summary>
        public void RemoveLastPoint()
        {
            if (points.Count > 0)
            {
                points.RemoveAt(points.Count - 1);
                renderShapeChanged = true;
            }
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            manager.HandleShowPolyline(this, dummyInspector, openData);
        }
    }

    /// <summary>
    /// A callout: a text box with a leader line to the point it comments. Points: the leader's tip,
    /// then two opposite corners of the box.
    /// </summary>
    public class MPCallout : MPShape
    {
        public const int TipHandle = 0;

        public MPCallout(Vector2 imgSize) : base(imgSize)
        {
            hasCalloutBorder = true;
            eArrowEnd = ArrowheadTypeEnum.Type1;
        }

        public MPCallout(Vector2 imgSize, Vector2 tip, Rect box) : this(imgSize)
        {
            points.Add(tip);
            points.Add(box.min);
            points.Add(box.max);
        }

        public override SMarker.MarkupType MarkupType { get { return SMarker.MarkupType.Callout; } }
        public override bool CanEditText { get { return true; } }
        public override bool IsTextElement() { return true; }

        public Rect Box
        {
            get
            {
                if (points.Count < 3)
                    return new Rect();
                return Rect.MinMaxRect(Mathf.Min(points[1].x, points[2].x), Mathf.Min(points[1].y, points[2].y),
                    Mathf.Max(points[1].x, points[2].x), Mathf.Max(points[1].y, points[2].y));
            }
        }

        /// <summary>The point of the box the leader starts from: the box point nearest to the tip.</summary>
        public Vector2 LeaderStart
        {
            get
            {
                var box = Box;
                var tip = points.Count > 0 ? points[TipHandle] : box.center;
                return new Vector2(Mathf.Clamp(tip.x, box.xMin, box.xMax), Mathf.Clamp(tip.y, box.yMin, box.yMax));
            }
        }

        public override bool IsClicked(Vector2 pos)
        {
            return IsClickedOnText(pos) || points.Count > 0 && DistanceToSegment(pos, LeaderStart, points[TipHandle]) <= HitDistance;
        }

        public override bool IsClickedOnText(Vector2 pos)
        {
            return points.Count >= 3 && Box.Contains(pos);
        }

        public override List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            var data = base.GetRenderData();
            var box = Box;
            data[0] = new VectorDocumentProcessor.MarkupData
            {
                markupType = (int)MarkupType,
                color = strokeColor,
                lineWidth = strokeThickness,
                points = new[] { relative2gui(points.Count > 0 ? points[TipHandle] : box.center), relative2gui(LeaderStart), relative2gui(box.min), relative2gui(box.max) },
                text = text,
                fontSize = textSize
            };
            return data;
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            manager.HandleShowCallout(this, dummyInspector, openData);
        }
    }

    /// <summary>
    /// The pin of a regular issue on a sheet, edited among the markups: its place (the one handle),
    /// size and visibility. It is saved as the issue's pin, not as a markup record.
    /// </summary>
    public class PinEditableShape : MPShape, IPinMarkup, IDraggableAndSelectableMarkup
    {
        public const float DefaultPinSize = 1f;

        public PinEditableShape(Vector2 imgSize, Vector2 position, float size = DefaultPinSize, bool visible = true) : base(imgSize)
        {
            points.Add(position);
            PinSize = size;
            PinVisible = visible;
        }

        /// <summary>Pins are no markup record; the type is only reported for drawing.</summary>
        public override SMarker.MarkupType MarkupType { get { return SMarker.MarkupType.None; } }

        public bool PinVisible { get; set; }
        public Vector2 PinPosition { get { return points.Count > 0 ? points[0] : Vector2.zero; } }
        public float PinSize { get; set; }
        public virtual bool isStampPin { get { return false; } }

        public override IPinMarkup As2DPin() { return this; }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            Move(p2 - p1);
        }

        public override bool IsClicked(Vector2 pos)
        {
            return PinVisible && points.Count > 0 && Vector2.Distance(points[0], pos) <= HitDistance * Mathf.Max(1f, PinSize * 2f);
        }

        /// <summary>The pin as the pin data of a 2D issue.</summary>
        public virtual MarkupHelper.IIssuePinDataWithoutIndex GetPinData()
        {
            return new MarkupHelper.RegularIssuePinData(PinPosition, PinSize, PinVisible);
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            manager.HandleShowRegularPin(this, openData);
        }

        public override IRawData Convert2Raw()
        {
            return new PinRawData(this);
        }
    }

    /// <summary>The pin of a stamp on a sheet: also its colour and abbreviation.</summary>
    public class StampEditableShape : PinEditableShape
    {
        public StampEditableShape(Vector2 imgSize, Vector2 position, float size, ColorTypeEnum color, string abbreviation, bool visible = true)
            : base(imgSize, position, size, visible)
        {
            stampColor = color;
            this.abbreviation = abbreviation;
        }

        public ColorTypeEnum stampColor { get; set; }
        public string abbreviation { get; private set; }
        public override bool isStampPin { get { return true; } }

        public override MarkupHelper.IIssuePinDataWithoutIndex GetPinData()
        {
            return new MarkupHelper.StampPinData(PinPosition, PinSize, stampColor, abbreviation, PinVisible);
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            manager.HandleShowStampPin(this, openData);
        }
    }

    /// <summary>The raw form of an issue's pin among its markups: it rebuilds the pin and gives its pin data.</summary>
    public class PinRawData : IRawData
    {
        readonly Vector2 imgSize;
        readonly MarkupHelper.IIssuePinDataWithoutIndex pin;

        public PinRawData(PinEditableShape shape)
        {
            imgSize = shape.imgSize;
            pin = shape.GetPinData();
        }

        public IDrawbleMarkup GetDrawbleMarkup()
        {
            return Build(imgSize);
        }

        public IEditableMarkup GetEditableMarkup(IUIData viewData)
        {
            return Build(viewData != null ? viewData.initialImgSize : imgSize);
        }

        PinEditableShape Build(Vector2 size)
        {
            var stamp = pin as MarkupHelper.StampPinData;
            if (stamp != null)
                return new StampEditableShape(size, stamp.pos, stamp.scale, stamp.color, stamp.abbreviation, stamp.visible);
            return new PinEditableShape(size, pin.pos, pin.scale, pin.visible);
        }

        /// <summary>A pin is saved as the issue's pin, not among its markup records.</summary>
        public IEnumerable<Marker.Markup> GetVimMarkupDataForIssueSave()
        {
            yield break;
        }

        public MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin()
        {
            return pin;
        }
    }
}
