/*
 * Carries a CAD plug-in's view list, workset list and current view as one message of nested
 * ExportWorkset records. ReadField adds each field-1 or field-2 entry to its list, and Write emits
 * every list item and the current view as length-prefixed byte fields.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// A CAD plug-in's answer to OnGetViews: the model's views, its worksets and the view open now,
    /// from which the export and night-export options are chosen.
    /// Fields: 1 views, 2 worksets, 3 current_view.
    /// </summary>
    public class ExportNightViewsAndWorksets : DorviLin.ProtoMessage<ExportNightViewsAndWorksets>
    {
        public List<ExportWorkset> views { get; set; }
        public List<ExportWorkset> worksets { get; set; }
        public ExportWorkset current_view { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                // Each entry arrives under its own key, so each read appends, and the list stays
                // null until its first entry is read.
                case 1: (views = views ?? new List<ExportWorkset>()).Add(ExportWorkset.Deserialize(ProtocolParser.ReadBytes(stream))); return true;
                case 2: (worksets = worksets ?? new List<ExportWorkset>()).Add(ExportWorkset.Deserialize(ProtocolParser.ReadBytes(stream))); return true;
                // If field 3 appears more than once, the last value read wins.
                case 3: current_view = ExportWorkset.Deserialize(ProtocolParser.ReadBytes(stream)); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            // A null list writes nothing, so an empty list and a null one give the same bytes.
            if (views != null)
                foreach (var view in views)
                    WriteBytes(stream, 1, ExportWorkset.SerializeToBytes(view));
            if (worksets != null)
                foreach (var workset in worksets)
                    WriteBytes(stream, 2, ExportWorkset.SerializeToBytes(workset));
            if (current_view != null)
                WriteBytes(stream, 3, ExportWorkset.SerializeToBytes(current_view));
        }
    }
}
