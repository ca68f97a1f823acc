using UnityEngine;

namespace markup
{
    /// <summary>A line (or an arrow) from pos1 to pos2, in sheet units.</summary>
    public class ArrowMarkupData : SingleShapeData
    {
        public Vector2 pos1;
        public Vector2 pos2;
        public ArrowheadTypeEnum eArrowStart = ArrowheadTypeEnum.None;
        public ArrowheadTypeEnum eArrowEnd = ArrowheadTypeEnum.None;

        public ArrowMarkupData(Vector2 pos1, Vector2 pos2)
        {
            this.pos1 = pos1;
            this.pos2 = pos2;
        }

        protected override int MarkupType { get { return MarkupTypeLine; } }

        protected override Vector2[] GetPoints()
        {
            return new[] { pos1, pos2 };
        }

        public override Rect GetBounds()
        {
            return Rect.MinMaxRect(Mathf.Min(pos1.x, pos2.x), Mathf.Min(pos1.y, pos2.y), Mathf.Max(pos1.x, pos2.x), Mathf.Max(pos1.y, pos2.y));
        }

        /// <summary>Near the line: within half its thickness (at least a few points).</summary>
        public override bool IsClicked(Vector2 pos)
        {
            var tolerance = Mathf.Max(strokeThickness, 0.004f);
            return new Edge(pos1, pos2).Distance(pos) <= tolerance;
        }
    }
}
