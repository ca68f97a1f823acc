using UnityEngine;
using vim;

namespace markup
{
    /// <summary>
    /// An editable line or arrow from pos1 to pos2 (its two handles). It can be locked in place
    /// (SetMovable: no more moves or handle drags).
    /// </summary>
    public class MPArrow : MPShape, IDraggableMarkup
    {
        readonly IUIData aux;
        readonly bool isArrow;
        bool movable = true;

        public MPArrow(ArrowMarkupData data, IUIData aux, bool isArrow) : base(aux != null ? aux.initialImgSize : Vector2.one)
        {
            this.aux = aux;
            this.isArrow = isArrow;
            eStrokeColor = data.eStrokeColor;
            eStrokeType = data.eStrokeType;
            eArrowStart = data.eArrowStart;
            eArrowEnd = data.eArrowEnd;
            points.Add(data.pos1);
            points.Add(data.pos2);
        }

        public bool IsArrow { get { return isArrow; } }

        public override SMarker.MarkupType MarkupType { get { return SMarker.MarkupType.Arrow; } }

        public Vector2 pos1 { get { return points[0]; } }
        public Vector2 pos2 { get { return points[1]; } }

        /// <summary>The middle of the line.</summary>
        public Vector2 Position { get { return (points[0] + points[1]) * 0.5f; } }

        /// <summary>The direction from pos1 to pos2 (unit; zero for a point).</summary>
        public Vector2 GetDirection()
        {
            return (pos2 - pos1).normalized;
        }

        public void SetHandlePosition(int handle, Vector2 pos)
        {
            if (handle < 0 || handle >= points.Count)
                return;
            points[handle] = pos;
            renderShapeChanged = true;
        }

        /// <summary>The handle dragged while the line is being drawn: its end.</summary>
        public HandleData GetCreationHandleData()
        {
            return new HandleData(new HandleIndex(1), pos2);
        }

        public void SetMovable(bool value)
        {
            movable = value;
        }

        bool IDraggableMarkup.Movable { get { return movable; } }

        void IDraggableMarkup.DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            if (movable)
                DragHandle(p1, p2, handle);
        }

        void IDraggableMarkup.Move(Vector2 offset)
        {
            if (movable)
                Move(offset);
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            if (isArrow)
                manager.HandleShowArrow(this, dummyInspector, openData);
            else
                manager.HandleShowLine(this, dummyInspector, openData);
        }
    }
}
