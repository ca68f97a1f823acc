/*
 * Keeps a box as centre, size and angle, and mirrors it into the base class's list of corner
 * points, which the base uses for drawing, handles and the issue record. SetPosition goes from
 * centre, size and angle to corners; FromVim goes back from the corners of a record to centre,
 * size and angle. The rect type picks the record type, the inspector and whether the text can be
 * edited.
 */
using UnityEngine;
using vim;

namespace markup
{
    /// <summary>
    /// An editable rectangle, ellipse or text box: its four corners (turned by its angle) are its
    /// points and handles. A text box can be locked against text edits (SetCanEditText).
    /// </summary>
    public class MPRect : MPShape
    {
        readonly eRectType type;
        readonly IUIData aux;
        Vector2 center;
        Vector2 size;
        float angle;
        bool canEditText = true;

        public MPRect(RectMarkupData data, IUIData aux) : base(aux != null ? aux.initialImgSize : Vector2.one)
        {
            this.aux = aux;
            type = data.type;
            text = data.text;
            // A zero or negative text size in the data keeps the base default.
            if (data.textSize > 0)
                textSize = data.textSize;
            eStrokeColor = data.eStrokeColor;
            eStrokeType = data.eStrokeType;
            eFillColor = data.eFillColor;
            eOpacity = data.eOpacity;
            SetPosition(data.center, data.size, data.rotation);
        }

        public eRectType RectType { get { return type; } }
        public Vector2 Center { get { return center; } }
        public Vector2 Size { get { return size; } }
        public float Angle { get { return angle; } }

        public override SMarker.MarkupType MarkupType
        {
            get
            {
                switch (type)
                {
                    case eRectType.ELLIPSE: return SMarker.MarkupType.Ellipse;
                    case eRectType.TEXT: return SMarker.MarkupType.Text;
                    default: return SMarker.MarkupType.Rect;
                }
            }
        }

        /// <summary>Places the box: centre and size in sheet units, angle in degrees.</summary>
        public void SetPosition(Vector2 newCenter, Vector2 newSize, float newAngle)
        {
            center = newCenter;
            size = newSize;
            angle = newAngle;
            var half = size * 0.5f;
            var q = Quaternion.Euler(0, 0, angle);
            points.Clear();
            // Corners are added as (-x,-y), (+x,-y), (+x,+y), (-x,+y) before turning, so
            // points[1]-points[0] is the width edge and points[3]-points[0] the height edge, which
            // FromVim relies on. For example centre (0,0), size (2,1) and angle 90 give a first
            // corner of (0.5,-1).
            points.Add(center + (Vector2)(q * new Vector3(-half.x, -half.y)));
            points.Add(center + (Vector2)(q * new Vector3(half.x, -half.y)));
            points.Add(center + (Vector2)(q * new Vector3(half.x, half.y)));
            points.Add(center + (Vector2)(q * new Vector3(-half.x, half.y)));
            renderShapeChanged = true;
        }

        /// <summary>Takes a record's box: its four corners give the centre, size and angle.</summary>
        public override void FromVim(SMarker.Markup data)
        {
            base.FromVim(data);
            // A record without exactly four points keeps the previous centre, size and angle,
            // though the base has already taken its points.
            if (points.Count != 4)
                return;
            Vector2 w = points[1] - points[0], h = points[3] - points[0];
            // The centre is the midpoint of the diagonal from corner 0 to corner 2. With the 90
            // degree corners from SetPosition's example, w is (0,2) and h is (-1,0), so the size
            // comes back as (2,1) and Atan2 gives 90.
            center = (points[0] + points[2]) * 0.5f;
            size = new Vector2(w.magnitude, h.magnitude);
            angle = Mathf.Atan2(w.y, w.x) * Mathf.Rad2Deg;
        }

        public void SetCanEditText(bool value)
        {
            canEditText = value;
        }

        /// <summary>
        /// Text is editable only for a text box that has not been locked with
        /// SetCanEditText(false).
        /// </summary>
        public override bool CanEditText { get { return type == eRectType.TEXT && canEditText; } }

        public override bool IsTextElement()
        {
            return type == eRectType.TEXT;
        }

        /// <summary>Inside the box (a box is hit on its area, not only its lines).</summary>
        public override bool IsClicked(Vector2 pos)
        {
            // Measured against the four sides as a closed path, including the side from the last
            // corner back to the first, with the base's click tolerance.
            return DistanceToPath(pos, true) <= HitDistance;
        }

        public override bool IsClickedOnText(Vector2 pos)
        {
            return IsTextElement() && IsClicked(pos);
        }

        public override void CallInspector(markup.create.IHasInspectors manager, bool dummyInspector, markup.create.InspectorOpenData openData)
        {
            switch (type)
            {
                // Each rect type opens its own inspector; a plain rectangle is the fallback.
                case eRectType.TEXT: manager.HandleShowText(this, dummyInspector, openData); break;
                case eRectType.ELLIPSE: manager.HandleShowEllipse(this, dummyInspector, openData); break;
                default: manager.HandleShowRect(this, dummyInspector, openData); break;
            }
        }
    }
}
