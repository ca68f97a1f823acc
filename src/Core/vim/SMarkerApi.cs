/*
 * Converts the message between the plug-in and the other apps to and from protocol buffer fields
 * through the ProtoMessage base. ReadField is handed one key at a time and fills the property for
 * that field number, and Write emits fields 1 to 12 in number order. A marker or a clash test
 * travels as the byte array its own serializer produces, so nesting is left to SMarker and
 * ClashTest. The repeated fields 4 and 5 add one element per occurrence, and ClashTest follows the
 * same read and write pattern with two string fields.
 */
using System.Collections.Generic;
using System.IO;
using DorviLin;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Issue and document message between a CAD plug-in and the other apps: the plug-in's open
    /// document (broadcast), an issue to show or create, clash requests and answers. Fields: 1 code,
    /// 2 result, 3 marker, 4 markers, 5 clash_tests, 6 clash_import_xml, 7 clash_box_height_as_level,
    /// 8 clash_box_scale (fixed32 float), 9 file_name, 10 file_name_prev, 11 model_name.
    /// </summary>
    public class SMarkerApi : ProtoMessage<SMarkerApi>
    {
        /// <summary>
        /// Many names share a value (ten share 1, and pairs share 3, 4 and 5), so they compare
        /// equal and a switch can hold only one case per value; Enum.ToString on such a value may
        /// give any of its names, so don't rely on the text of a Code.
        /// </summary>
        public enum Code
        {
            /// <summary>The plug-in's active document is file_name (model_name); the plug-ins name it differently.</summary>
            CD_ACTIVE_FILE = 1,
            file_open = CD_ACTIVE_FILE,
            OpenFile = CD_ACTIVE_FILE,
            OnOpen = CD_ACTIVE_FILE,
            DOCUMENT_OPEN = CD_ACTIVE_FILE,
            DOCUMENT_OPENED = CD_ACTIVE_FILE,
            UpDocument = CD_ACTIVE_FILE,
            GetActiveFile = CD_ACTIVE_FILE,
            IMPORT_FILE_LOAD = CD_ACTIVE_FILE,
            PluginRequestExportTraverseSettings = CD_ACTIVE_FILE,
            connectorStart = CD_ACTIVE_FILE,
            /// <summary>The active document file_name_prev was saved as file_name.</summary>
            CD_ACTIVE_RENAMED_FILE = 2,
            CD_CLOSED_FILE = 3,
            file_close = CD_CLOSED_FILE,
            MarkerNew = 4,
            MARKER_NEW = MarkerNew,
            MarkerView = 5,
            MARKER_VIEW = MarkerView,
            MARKER_REFRESH = 6,
            ACTIVATE = 7,
            setMarkerEditingMode = 8,
            ClashesGetShort = 9,
            ClashesGetFull = 10,
            ClashesGetUpd = 11,
            GetHtmlClashes = 12,
            GetHtmlClashesPreview = 13,
            FinalizeImportExport = 14,
            NavisworksViews = 15,
            RPC_LOCKSTATE = 16,
        }

        /// <summary>
        /// Ok and success are the same value 0; result itself is a plain int, so numbers not listed
        /// here are still kept.
        /// </summary>
        public enum Result
        {
            Ok = 0,
            success = Ok,
        }

        public Code code { get; set; }
        public int result { get; set; }
        public SMarker marker { get; set; }
        public List<SMarker> markers { get; set; }
        public List<ClashTest> clash_tests { get; set; }
        public bool clash_import_xml { get; set; }
        public bool clash_box_height_as_level { get; set; }
        public float clash_box_scale { get; set; }
        public string file_name { get; set; }
        public string file_name_prev { get; set; }
        public string model_name { get; set; }
        /// <summary>MARKER_VIEW: what the CAD app is to do with the rest of the model (SMarkerViewFlags).</summary>
        public int changed_fields { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                // The number read is cast to Code without a check, so a value missing from the
                // enum is kept as a bare number.
                case 1: code = (Code)ProtocolParser.ReadUInt64(stream); return true;
                case 2: result = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 3: marker = SMarker.DeserializeLengthDelimited(stream); return true;
                // Each occurrence of field 4 adds one marker, creating the list on the first;
                // reading into an object that already has markers appends to them.
                case 4: (markers = markers ?? new List<SMarker>()).Add(SMarker.DeserializeLengthDelimited(stream)); return true;
                case 5: (clash_tests = clash_tests ?? new List<ClashTest>()).Add(ClashTest.DeserializeLengthDelimited(stream)); return true;
                case 6: clash_import_xml = ProtocolParser.ReadBool(stream); return true;
                case 7: clash_box_height_as_level = ProtocolParser.ReadBool(stream); return true;
                case 8: clash_box_scale = ReadFloat(stream); return true;
                case 9: file_name = ProtocolParser.ReadString(stream); return true;
                case 10: file_name_prev = ProtocolParser.ReadString(stream); return true;
                case 11: model_name = ProtocolParser.ReadString(stream); return true;
                case 12: changed_fields = (int)ProtocolParser.ReadUInt64(stream); return true;
            }
            // An unknown field number returns false, leaving that field to the caller of
            // ReadField.
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, (ulong)code);
            // The cast through long sign-extends, so a result of -1 goes out as the ten-byte
            // varint of 0xFFFFFFFFFFFFFFFF and comes back as -1 through the (int) cast in
            // ReadField; changed_fields is handled the same way.
            WriteVarint(stream, 2, (ulong)(long)result);
            WriteBytes(stream, 3, marker == null ? null : SMarker.SerializeToBytes(marker));
            // Each list item is its own field-4 record, in list order; a null list writes nothing
            // and reads back as null.
            if (markers != null)
                foreach (var m in markers)
                    WriteBytes(stream, 4, SMarker.SerializeToBytes(m));
            if (clash_tests != null)
                foreach (var t in clash_tests)
                    WriteBytes(stream, 5, ClashTest.SerializeToBytes(t));
            // Bools are always written, as varint 0 or 1, so false is sent explicitly rather than
            // left out.
            WriteVarint(stream, 6, clash_import_xml ? 1UL : 0UL);
            WriteVarint(stream, 7, clash_box_height_as_level ? 1UL : 0UL);
            WriteFloat(stream, 8, clash_box_scale);
            WriteString(stream, 9, file_name);
            WriteString(stream, 10, file_name_prev);
            WriteString(stream, 11, model_name);
            WriteVarint(stream, 12, (ulong)(long)changed_fields);
        }
    }

    /// <summary>A clash test of the CAD program (Navisworks): its name and id. Fields: 1 name, 2 guid.</summary>
    public class ClashTest : ProtoMessage<ClashTest>
    {
        public string name { get; set; }
        public string guid { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: name = ProtocolParser.ReadString(stream); return true;
                case 2: guid = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, name);
            WriteString(stream, 2, guid);
        }
    }
}
