/*
 * Declares the data a Diff marker carries: reporter, title, status, tags, camera, selections,
 * sheet, stamp settings and many nested SMarker parts. It also provides static overloads that
 * build or fill a Diff from a stream or byte array. Each overload either creates a new Diff or
 * wraps a byte array in a MemoryStream, then delegates to the stream overload of the same name
 * that takes an instance.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public partial class SMarker
    {

        public partial class Diff
        {

            /// <summary>
            /// Unlike the members around it, sectioncuts is a plain public field rather than an
            /// auto-property, so it can be passed by ref.
            /// </summary>
            public List<SMarker.Plane> sectioncuts;
            public string reporter { get; set; }

            public List<SMarker.Line> lines { get; set; }

            public string title { get; set; }

            public SMarker.StatusEnum status { get; set; }

            public string assigned { get; set; }

            public List<string> watchers { get; set; }

            public SMarker.VisibilityEnum visibility { get; set; }

            public List<string> tags { get; set; }

            /// <summary>
            /// deadline is a DateTime struct, so it is never null; unless assigned, it holds
            /// default(DateTime), which is DateTime.MinValue.
            /// </summary>
            public DateTime deadline { get; set; }

            public SMarker.CameraTransform camera { get; set; }

            public SMarker.Snapshot snapshot { get; set; }

            public List<SMarker.Selection> selections { get; set; }

            public SMarker.Sheet sheet { get; set; }

            public SMarker.Clash clash { get; set; }

            public SMarker.VisSelect vis_select { get; set; }

            public SMarker.ColorSelect color_select { get; set; }

            public SMarker.PhaseSelect phase_select { get; set; }

            public int version { get; set; }

            public SMarker.PriorityEnum priority { get; set; }

            public SMarker.Bind3d bind3d { get; set; }

            public SMarker.SelectionStorage selections_storage { get; set; }

            public SMarker.ClashStorage clash_storage { get; set; }

            public SMarker.InternalProperties internal_properties { get; set; }

            public int stamp_color { get; set; }

            public string stamp_abbr { get; set; }

            public float stamp_scale { get; set; }

            public SMarker.Procore procore { get; set; }

            public SMarker.Pin pin { get; set; }

            public SMarker.ZENROVEXLinks zenrovex_links { get; set; }

            public SMarker.CompareSheet compare_sheet { get; set; }

            /// <summary>
            /// Always builds a new Diff, so nothing from an earlier parse carries over.
            /// </summary>
            public static Diff Deserialize(Stream stream)
            {
                var instance = new Diff();
                Deserialize(stream, instance);
                return instance;
            }

            public static Diff DeserializeLengthDelimited(Stream stream)
            {
                var instance = new Diff();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static Diff DeserializeLength(Stream stream, int length)
            {
                var instance = new Diff();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The MemoryStream is disposed once parsing returns; the caller's array is only read
            /// from.
            /// </summary>
            public static Diff Deserialize(byte[] buffer)
            {
                var instance = new Diff();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills the caller's instance instead of a new one and returns that same reference.
            /// Fields absent from the buffer keep whatever values the instance already had.
            /// </summary>
            public static Diff Deserialize(byte[] buffer, Diff instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
        }
    }
}
