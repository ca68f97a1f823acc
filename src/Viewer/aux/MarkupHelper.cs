using System.Collections.Generic;
using markup;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// Markups of issues: from vim markups to raw markups and back, the pin of a 2D issue (a regular
    /// issue's pin or a stamp) and how it is written into an issue, small 2D geometry.
    /// </summary>
    public static class MarkupHelper
    {
        /// <summary>Writes pin properties into an issue.</summary>
        public interface IIssuePinUpdateData
        {
            void ApplyTo(vim.Marker data, bool isOnSheet);
        }

        /// <summary>A pin found among the markups of a sheet, without its place in the list.</summary>
        public interface IIssuePinDataWithoutIndex
        {
            /// <summary>Where the pin is on the sheet.</summary>
            Vector2 pos { get; }
            float scale { get; }
            bool visible { get; }
            IIssuePinDataWithIndex WithIndex(int index);
        }

        /// <summary>A pin and its place among the issue's markups.</summary>
        public interface IIssuePinDataWithIndex : IIssuePinDataWithoutIndex
        {
            int index { get; }
            IIssuePinUpdateData GetApplyData();
        }

        /// <summary>The pin of a regular issue on a sheet.</summary>
        public class RegularIssuePinData : IIssuePinDataWithIndex
        {
            public Vector2 pos { get; private set; }
            public float scale { get; private set; }
            public bool visible { get; private set; }
            public int index { get; private set; }

            public RegularIssuePinData(Vector2 pos, float scale, bool visible, int index = 0)
            {
                this.pos = pos;
                this.scale = scale;
                this.visible = visible;
                this.index = index;
            }

            public IIssuePinDataWithIndex WithIndex(int i)
            {
                return new RegularIssuePinData(pos, scale, visible, i);
            }

            public IIssuePinUpdateData GetApplyData()
            {
                return new RegularIssueApplyData(scale, visible, index);
            }
        }

        /// <summary>The pin of a stamp on a sheet: also its colour and abbreviation.</summary>
        public class StampPinData : IIssuePinDataWithIndex
        {
            public Vector2 pos { get; private set; }
            public float scale { get; private set; }
            public ColorTypeEnum color { get; private set; }
            public string abbreviation { get; private set; }
            public bool visible { get; private set; }
            public int index { get; private set; }

            public StampPinData(Vector2 pos, float scale, ColorTypeEnum color, string abbreviation, bool visible, int index = 0)
            {
                this.pos = pos;
                this.scale = scale;
                this.color = color;
                this.abbreviation = abbreviation;
                this.visible = visible;
                this.index = index;
            }

            public IIssuePinDataWithIndex WithIndex(int i)
            {
                return new StampPinData(pos, scale, color, abbreviation, visible, i);
            }

            public IIssuePinUpdateData GetApplyData()
            {
                return new StampIssueApplyData(scale, color, abbreviation, visible, index);
            }
        }

        /// <summary>Writes a regular issue's pin (on a sheet only).</summary>
        public class RegularIssueApplyData : IIssuePinUpdateData
        {
            readonly float scale;
            readonly bool visible;
            readonly int index;

            public RegularIssueApplyData(float scale, bool visible, int index = 0)
            {
                this.scale = scale;
                this.visible = visible;
                this.index = index;
            }

            public void ApplyTo(vim.Marker data, bool isOnSheet)
            {
                if (isOnSheet)
                    data.pin = new vim.Marker.Pin(visible, scale, index);
            }
        }

        /// <summary>Writes a stamp's size, colour and abbreviation, and its pin when it is on a sheet.</summary>
        public class StampIssueApplyData : IIssuePinUpdateData
        {
            readonly float size;
            readonly ColorTypeEnum color;
            readonly string abbreviation;
            readonly bool visible;
            readonly int index;

            public StampIssueApplyData(float size, ColorTypeEnum color, string abbreviation, bool visible, int index = 0)
            {
                this.size = size;
                this.color = color;
                this.abbreviation = abbreviation;
                this.visible = visible;
                this.index = index;
            }

            public void ApplyTo(vim.Marker data, bool isOnSheet)
            {
                data.StampScale = size;
                data.StampColor = (int)color;
                data.StampAbbr = abbreviation;
                if (isOnSheet)
                    data.pin = new vim.Marker.Pin(visible, size, index);
            }
        }

        public static RawVimMarkupData CreateRaw(vim.Marker.Markup markup)
        {
            return markup != null ? new RawVimMarkupData(markup) : null;
        }

        /// <summary>The vim markups of raw markups, in order, as an issue stores them.</summary>
        public static List<vim.Marker.Markup> ConvertMarkupsForIssueSave(List<IRawData> raws)
        {
            var result = new List<vim.Marker.Markup>();
            if (raws == null)
                return result;
            foreach (var raw in raws)
            {
                if (raw == null)
                    continue;
                var markups = raw.GetVimMarkupDataForIssueSave();
                if (markups != null)
                    result.AddRange(markups);
            }
            return result;
        }

        /// <summary>
        /// The markups and the pin of a 2D issue from what the editor returns: the markups over the
        /// image then those over the sheet; the pin is the first pin markup over the sheet, its index
        /// the number of markups before it. No pin: pinData is null.
        /// </summary>
        public static void ExtractDataFor2DIssue(List<IRawData> markupsOverSheet, List<IRawData> markupsOverImage,
            out List<vim.Marker.Markup> markups, out IIssuePinDataWithIndex pinData)
        {
            markups = ConvertMarkupsForIssueSave(markupsOverImage);
            pinData = null;
            if (markupsOverSheet == null)
                return;
            foreach (var raw in markupsOverSheet)
            {
                if (raw == null)
                    continue;
                var pin = raw.IsIssue2DPin();
                if (pin != null)
                {
                    if (pinData == null)
                        pinData = pin.WithIndex(markups.Count);
                    continue;
                }
                var vimMarkups = raw.GetVimMarkupDataForIssueSave();
                if (vimMarkups != null)
                    markups.AddRange(vimMarkups);
            }
        }

        public static class Math2d
        {
            public const float Epsilon = 0.001f;

            public static bool ApproximatelySame(Vector2 a, Vector2 b, float epsilon = Epsilon)
            {
                return Mathf.Abs(a.x - b.x) <= epsilon && Mathf.Abs(a.y - b.y) <= epsilon;
            }

            public static bool ApproximatelySame(Vector3 a, Vector3 b, float epsilon = Epsilon)
            {
                return Mathf.Abs(a.x - b.x) <= epsilon && Mathf.Abs(a.y - b.y) <= epsilon && Mathf.Abs(a.z - b.z) <= epsilon;
            }

            /// <summary>The vector turned 90 degrees counter-clockwise.</summary>
            public static Vector2 MakeLeft(Vector2 v)
            {
                return new Vector2(-v.y, v.x);
            }

            /// <summary>The angle from a to b in radians, counter-clockwise positive.</summary>
            public static float SignedAngleRad(Vector2 a, Vector2 b)
            {
                return Mathf.Atan2(a.x * b.y - a.y * b.x, a.x * b.x + a.y * b.y);
            }
        }
    }
}
