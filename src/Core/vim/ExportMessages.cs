// Protocol buffers messages of an export request, in the generated SilentOrbit form of the messages
// beside them (vim.ExportArgs.cs ExportArgs, CustomTypes.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using MessageReader = vimexp.MessageReader;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>A view or workset of the CAD model chosen for an export.</summary>
    public partial class ExportWorkset
    {
        /// <summary>
        /// Field 1, a length-delimited UTF-8 string. Serialize skips it when it is null, so null
        /// and "missing" look the same on the wire, while an empty string is still written as a
        /// zero-length entry.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Field 2, written and read like name. It is only left out of the output when it is null.
        /// </summary>
        public string uuid { get; set; }
        /// <summary>Whether the workset is open in the CAD (a night export defaults to the open ones).</summary>
        public bool open { get; set; }

        /// <summary>
        /// Wraps the whole buffer in a MemoryStream and reads into a fresh instance. The read
        /// passes bounded false with limit 0, so the buffer must hold the bare message with no
        /// length prefix, as SerializeToBytes produces it.
        /// </summary>
        public static ExportWorkset Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ExportWorkset());
        }

        /// <summary>
        /// Reads into an existing instance. ReadFields only assigns the fields whose keys appear,
        /// so any field absent from the buffer keeps the value the instance already had.
        /// </summary>
        public static ExportWorkset Deserialize(byte[] buffer, ExportWorkset instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// The stream form behind both buffer overloads: an unbounded read into the given instance.
        /// </summary>
        public static ExportWorkset Deserialize(Stream stream, ExportWorkset instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        /// <summary>
        /// For a workset nested in another message (ExportParams field 19), where a varint length
        /// comes before the fields.
        /// </summary>
        public static ExportWorkset DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ExportWorkset());
        }

        public static ExportWorkset DeserializeLengthDelimited(Stream stream, ExportWorkset instance)
        {
            // The prefix gives the byte count of the message. Adding the stream position after the
            // prefix turns it into an absolute end offset. For example, a prefix of 12 read with
            // the stream then at position 5 gives a limit of 17.
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// Shared body of every Deserialize overload. The callback runs once per key found by
        /// MessageReader.ReadFields. It returns true when it consumed the value, and false for an
        /// unknown field number or for a known field that arrived with an unexpected wire type.
        /// What happens to such keys is left to MessageReader.
        /// </summary>
        static ExportWorkset ReadFields(Stream stream, ExportWorkset instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        // The wire type is checked before reading because a value of the wrong
                        // type would be decoded with the wrong length and throw the stream out of
                        // step.
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.name = ProtocolParser.ReadString(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.uuid = ProtocolParser.ReadString(stream);
                        return true;
                    case 3:
                        // open is a bool sent as a varint, so a key with any other wire type is
                        // refused here rather than read.
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.open = ProtocolParser.ReadBool(stream);
                        return true;
                }
                return false;
            });
            return instance;
        }

        public static void Serialize(Stream stream, ExportWorkset instance)
        {
            // Unlike ExportParams, every field here is optional on the wire. A null string is left
            // out, and open is written only when it is true.
            if (instance.name != null)
            {
                MessageWriter.WriteKey(stream, 1, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.uuid != null)
            {
                MessageWriter.WriteKey(stream, 2, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.uuid));
            }
            // Because false is never written, reading back into a reused instance whose open was
            // true leaves it true. Only a fresh instance, or one reset beforehand, gets false
            // back.
            if (instance.open)
            {
                MessageWriter.WriteKey(stream, 3, Wire.Varint);
                ProtocolParser.WriteBool(stream, instance.open);
            }
        }

        /// <summary>
        /// Produces the unprefixed form that Deserialize(byte[]) expects. Inside ExportParams a
        /// workset is written through WriteLengthDelimited instead, so it can be read with
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(ExportWorkset instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>What an export takes from the CAD model (3D, views, sheets, levels...) and how it places it.</summary>
    public partial class ExportParams
    {
        public bool model3d { get; set; }
        public bool views { get; set; }
        public bool sheets { get; set; }
        /// <summary>
        /// Field 4, repeated: each name goes out under its own key. On read every entry is
        /// appended, so the list grows with each occurrence in the message.
        /// </summary>
        public List<string> string_sheets { get; set; }
        public bool all_sheets { get; set; }
        /// <summary>
        /// Field 6, sent as the enum's numeric value cast to ulong.
        /// </summary>
        public PositioningType positioning { get; set; }
        public bool point_cloud { get; set; }
        public bool levels { get; set; }
        /// <summary>The views (saved viewpoints) with the model: the ShareGUI's "views" option by the name the plug-ins read.</summary>
        public bool views_within_model { get { return views; } set { views = value; } }
        public bool rooms { get; set; }
        public bool grids { get; set; }
        public bool phases { get; set; }
        public bool render_appearance { get; set; }
        public EditorRenderAppearanceType render_appearance_type { get; set; }
        public bool export_dwf_to_pdf { get; set; }
        public bool overwrite_sheets_with_same_name { get; set; }
        public string view { get; set; }
        public string view_uuid { get; set; }
        /// <summary>
        /// Field 19, repeated: one length-delimited ExportWorkset message per entry, appended on
        /// read.
        /// </summary>
        public List<ExportWorkset> night_worksets { get; set; }
        public bool show_editor { get; set; }
        public bool sheets_from_linked_docs { get; set; }
        public SheetFormat sheet_format { get; set; }
        public bool night_sync_with_central_relinquish { get; set; }
        public bool night_suppress_all_popups { get; set; }
        /// <summary>
        /// Field 25, a nested message. On read it is merged into an existing object when there is
        /// one, rather than replaced.
        /// </summary>
        public ObjectDescripData file_descrip { get; set; }
        /// <summary>
        /// Field 26, sent as the numeric value of the flag combination. Test it with HasExportFlag.
        /// </summary>
        public ExportFlags exportFlags { get; set; }
        /// <summary>The user's model origin (ShareGUI's export options) and its rotation in degrees, that importers move the model by.</summary>
        public Vector3d origin_position { get; set; }
        /// <summary>
        /// Field 28, a fixed64 double. It is always written, so it always round-trips, including 0.
        /// </summary>
        public double origin_angle { get; set; }

        /// <summary>
        /// Each named flag holds one bit (bits 0 to 4), so any mix of them is a distinct value.
        /// </summary>
        [System.Flags]
        public enum ExportFlags
        {
            /// <summary>
            /// A mask of zero: HasExportFlag(NONE) is true for any exportFlags value, because x
            /// &amp; 0 is always 0.
            /// </summary>
            NONE = 0,
            FLAGS_DEFAULT_MODELMATRIX = 1 << 0,
            FlagCoordinatesPdfExport = 1 << 1,
            GroupByLevels = 1 << 2,
            enableDWFtoPDFConvertation = 1 << 3,
            onlySheetBinding = 1 << 4,
        }

        /// <summary>
        /// Field 22, sent as its numeric value.
        /// </summary>
        public enum SheetFormat
        {
            PNG = 0,
            DWF = 1,
        }

        /// <summary>
        /// Reads a bare ExportParams buffer into a new instance. It pairs with SerializeToBytes.
        /// </summary>
        public static ExportParams Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new ExportParams());
        }

        /// <summary>
        /// Reads into an existing instance. Scalars that are present overwrite it, but repeated
        /// fields append and file_descrip merges. SetTo resets those members before calling this.
        /// </summary>
        public static ExportParams Deserialize(byte[] buffer, ExportParams instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static ExportParams Deserialize(Stream stream, ExportParams instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static ExportParams DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new ExportParams());
        }

        /// <summary>
        /// Same length-prefix handling as ExportWorkset: the uint32 prefix plus the position after
        /// it gives the absolute end offset of the message.
        /// </summary>
        public static ExportParams DeserializeLengthDelimited(Stream stream, ExportParams instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        /// <summary>
        /// The two lists are created here, only when null, because cases 4 and 19 append to them
        /// without a null check. initSheetChoice runs before any key is read.
        /// </summary>
        static ExportParams ReadFields(Stream stream, ExportParams instance, bool bounded, long limit)
        {
            if (instance.string_sheets == null)
                instance.string_sheets = new List<string>();
            if (instance.night_worksets == null)
                instance.night_worksets = new List<ExportWorkset>();
            instance.initSheetChoice();
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.model3d = ProtocolParser.ReadBool(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.views = ProtocolParser.ReadBool(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.sheets = ProtocolParser.ReadBool(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Appends and never clears, so an instance read twice holds the sheets
                        // from both reads.
                        instance.string_sheets.Add(ProtocolParser.ReadString(stream));
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.all_sheets = ProtocolParser.ReadBool(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The number is cast straight to the enum. A value with no named member is
                        // kept as that bare number.
                        instance.positioning = (PositioningType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.point_cloud = ProtocolParser.ReadBool(stream);
                        return true;
                    case 8:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.levels = ProtocolParser.ReadBool(stream);
                        return true;
                    case 9:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Setting views_within_model writes views, the same member as field 2.
                        instance.views_within_model = ProtocolParser.ReadBool(stream);
                        return true;
                    case 10:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.rooms = ProtocolParser.ReadBool(stream);
                        return true;
                    case 11:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.grids = ProtocolParser.ReadBool(stream);
                        return true;
                    case 12:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.phases = ProtocolParser.ReadBool(stream);
                        return true;
                    case 13:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.render_appearance = ProtocolParser.ReadBool(stream);
                        return true;
                    case 14:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // Cast without a range check, like positioning. A number with no name in
                        // EditorRenderAppearanceType is kept as is.
                        instance.render_appearance_type = (EditorRenderAppearanceType)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 15:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.export_dwf_to_pdf = ProtocolParser.ReadBool(stream);
                        return true;
                    case 16:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.overwrite_sheets_with_same_name = ProtocolParser.ReadBool(stream);
                        return true;
                    case 17:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.view = ProtocolParser.ReadString(stream);
                        return true;
                    case 18:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        instance.view_uuid = ProtocolParser.ReadString(stream);
                        return true;
                    case 19:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // Each workset carries its own length prefix, which
                        // DeserializeLengthDelimited consumes. A new ExportWorkset is built and
                        // appended for every occurrence.
                        instance.night_worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                        return true;
                    case 20:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.show_editor = ProtocolParser.ReadBool(stream);
                        return true;
                    case 21:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.sheets_from_linked_docs = ProtocolParser.ReadBool(stream);
                        return true;
                    case 22:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.sheet_format = (SheetFormat)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 23:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.night_sync_with_central_relinquish = ProtocolParser.ReadBool(stream);
                        return true;
                    case 24:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.night_suppress_all_popups = ProtocolParser.ReadBool(stream);
                        return true;
                    case 25:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // The first occurrence creates the object. Any later one, or a read into
                        // an instance that already has one, merges into it through the instance
                        // overload.
                        if (instance.file_descrip == null)
                            instance.file_descrip = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
                        else
                            ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.file_descrip);
                        return true;
                    case 26:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // All bits are kept, including bits with no named flag.
                        instance.exportFlags = (ExportFlags)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 27:
                        if (key.WireType != Wire.LengthDelimited)
                            return false;
                        // The current value is copied to a local because a property cannot be
                        // passed by ref. Whatever the call returns is stored back.
                        var origin = instance.origin_position;
                        instance.origin_position = Vector3d.DeserializeLengthDelimited(stream, ref origin);
                        return true;
                    case 28:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        // BinaryReader reads the eight bytes as a little-endian double, which is
                        // the byte order protobuf uses for fixed64.
                        instance.origin_angle = new BinaryReader(stream).ReadDouble();
                        return true;
                }
                // Keys not matched above are offered first to readOptionField. Only when that
                // returns false are they offered to readSheetChoiceField. This is the read side of
                // the two write calls at the end of Serialize.
                return instance.readOptionField(key, stream) || instance.readSheetChoiceField(key, stream);
            });
            return instance;
        }

        /// <summary>
        /// Every scalar field is written even when it holds its default value, unlike
        /// ExportWorkset. Only null strings, null messages and empty lists are left out. Fields go
        /// out in number order 1 to 28, followed by the option and sheet-choice fields.
        /// </summary>
        public static void Serialize(Stream stream, ExportParams instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.model3d);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.views);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.sheets);
            // A null list is skipped the same way as an empty one. Each entry is UTF-8 encoded and
            // written with a length prefix by WriteBytes.
            if (instance.string_sheets != null)
                foreach (var item in instance.string_sheets)
                {
                    MessageWriter.WriteKey(stream, 4, Wire.LengthDelimited);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
                }
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.all_sheets);
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.positioning);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.point_cloud);
            MessageWriter.WriteKey(stream, 8, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.levels);
            MessageWriter.WriteKey(stream, 9, Wire.Varint);
            // The same views value is written a second time, under field 9.
            ProtocolParser.WriteBool(stream, instance.views_within_model);
            MessageWriter.WriteKey(stream, 10, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.rooms);
            MessageWriter.WriteKey(stream, 11, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.grids);
            MessageWriter.WriteKey(stream, 12, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.phases);
            MessageWriter.WriteKey(stream, 13, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.render_appearance);
            MessageWriter.WriteKey(stream, 14, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.render_appearance_type);
            MessageWriter.WriteKey(stream, 15, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.export_dwf_to_pdf);
            MessageWriter.WriteKey(stream, 16, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.overwrite_sheets_with_same_name);
            // A null view is left out, so reading into a reused instance keeps that instance's old
            // view. SetTo clears view and view_uuid for this reason.
            if (instance.view != null)
            {
                MessageWriter.WriteKey(stream, 17, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.view));
            }
            if (instance.view_uuid != null)
            {
                MessageWriter.WriteKey(stream, 18, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.view_uuid));
            }
            if (instance.night_worksets != null)
                foreach (var item in instance.night_worksets)
                {
                    MessageWriter.WriteKey(stream, 19, Wire.LengthDelimited);
                    // Each workset is written through WriteLengthDelimited, so that
                    // ExportWorkset.DeserializeLengthDelimited in case 19 can find where it ends.
                    MessageWriter.WriteLengthDelimited(stream, ms => ExportWorkset.Serialize(ms, item));
                }
            MessageWriter.WriteKey(stream, 20, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.show_editor);
            MessageWriter.WriteKey(stream, 21, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.sheets_from_linked_docs);
            MessageWriter.WriteKey(stream, 22, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sheet_format);
            MessageWriter.WriteKey(stream, 23, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.night_sync_with_central_relinquish);
            MessageWriter.WriteKey(stream, 24, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.night_suppress_all_popups);
            if (instance.file_descrip != null)
            {
                MessageWriter.WriteKey(stream, 25, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => ObjectDescripDataSerializer.Serialize(ms, instance.file_descrip));
            }
            MessageWriter.WriteKey(stream, 26, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.exportFlags);
            // Left out when null. A reader then keeps whatever origin_position its target instance
            // already held.
            if (instance.origin_position != null)
            {
                MessageWriter.WriteKey(stream, 27, Wire.LengthDelimited);
                MessageWriter.WriteLengthDelimited(stream, ms => Vector3d.Serialize(ms, instance.origin_position));
            }
            MessageWriter.WriteKey(stream, 28, Wire.Fixed64);
            // Written little-endian, matching the BinaryReader read in case 28.
            new BinaryWriter(stream).Write(instance.origin_angle);
            // Written after field 28. On read they reach the fallback after the switch, because
            // their field numbers match no case.
            instance.writeOptionFields(stream);
            instance.writeSheetChoiceFields(stream);
        }

        /// <summary>
        /// Bare message bytes with no length prefix, for Deserialize(byte[]) and for SetTo.
        /// </summary>
        public static byte[] SerializeToBytes(ExportParams instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Placement (4x4, rows m0x..m3x, translation in m3x) of a reference model that an exporter adds to the scene.</summary>
    public partial class SceneReferenceLocation
    {
        /// <summary>
        /// Field numbers run row by row: field = 4 × row + column + 1. For example, m23 is 4 × 2 +
        /// 3 + 1 = 12, which is case 12 below.
        /// </summary>
        public double m00 { get; set; }
        public double m01 { get; set; }
        public double m02 { get; set; }
        public double m03 { get; set; }
        public double m10 { get; set; }
        public double m11 { get; set; }
        public double m12 { get; set; }
        public double m13 { get; set; }
        public double m20 { get; set; }
        public double m21 { get; set; }
        public double m22 { get; set; }
        public double m23 { get; set; }
        public double m30 { get; set; }
        public double m31 { get; set; }
        public double m32 { get; set; }
        public double m33 { get; set; }

        public static SceneReferenceLocation Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SceneReferenceLocation());
        }

        public static SceneReferenceLocation Deserialize(byte[] buffer, SceneReferenceLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static SceneReferenceLocation Deserialize(Stream stream, SceneReferenceLocation instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SceneReferenceLocation DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SceneReferenceLocation());
        }

        public static SceneReferenceLocation DeserializeLengthDelimited(Stream stream, SceneReferenceLocation instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static SceneReferenceLocation ReadFields(Stream stream, SceneReferenceLocation instance, bool bounded, long limit)
        {
            // A single BinaryReader over the stream serves every callback, so each double is read
            // from wherever the key left the stream.
            var reader = new BinaryReader(stream);
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        // Every matrix entry must arrive as fixed64. A mismatch returns false,
                        // just like an unknown field.
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m00 = reader.ReadDouble();
                        return true;
                    case 2:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m01 = reader.ReadDouble();
                        return true;
                    case 3:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m02 = reader.ReadDouble();
                        return true;
                    case 4:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m03 = reader.ReadDouble();
                        return true;
                    case 5:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m10 = reader.ReadDouble();
                        return true;
                    case 6:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m11 = reader.ReadDouble();
                        return true;
                    case 7:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m12 = reader.ReadDouble();
                        return true;
                    case 8:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m13 = reader.ReadDouble();
                        return true;
                    case 9:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m20 = reader.ReadDouble();
                        return true;
                    case 10:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m21 = reader.ReadDouble();
                        return true;
                    case 11:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m22 = reader.ReadDouble();
                        return true;
                    case 12:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m23 = reader.ReadDouble();
                        return true;
                    case 13:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m30 = reader.ReadDouble();
                        return true;
                    case 14:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m31 = reader.ReadDouble();
                        return true;
                    case 15:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m32 = reader.ReadDouble();
                        return true;
                    case 16:
                        if (key.WireType != Wire.Fixed64)
                            return false;
                        instance.m33 = reader.ReadDouble();
                        return true;
                }
                return false;
            });
            return instance;
        }

        /// <summary>
        /// All 16 entries are always written, zeros included. Fields 1 to 15 take a one-byte key
        /// and field 16 a two-byte key ((16 &lt;&lt; 3) | 1 = 129, over 127), so a message is 15 ×
        /// 9 + 10 = 145 bytes.
        /// </summary>
        public static void Serialize(Stream stream, SceneReferenceLocation instance)
        {
            var writer = new BinaryWriter(stream);
            MessageWriter.WriteKey(stream, 1, Wire.Fixed64);
            writer.Write(instance.m00);
            MessageWriter.WriteKey(stream, 2, Wire.Fixed64);
            writer.Write(instance.m01);
            MessageWriter.WriteKey(stream, 3, Wire.Fixed64);
            writer.Write(instance.m02);
            MessageWriter.WriteKey(stream, 4, Wire.Fixed64);
            writer.Write(instance.m03);
            MessageWriter.WriteKey(stream, 5, Wire.Fixed64);
            writer.Write(instance.m10);
            MessageWriter.WriteKey(stream, 6, Wire.Fixed64);
            writer.Write(instance.m11);
            MessageWriter.WriteKey(stream, 7, Wire.Fixed64);
            writer.Write(instance.m12);
            MessageWriter.WriteKey(stream, 8, Wire.Fixed64);
            writer.Write(instance.m13);
            MessageWriter.WriteKey(stream, 9, Wire.Fixed64);
            writer.Write(instance.m20);
            MessageWriter.WriteKey(stream, 10, Wire.Fixed64);
            writer.Write(instance.m21);
            MessageWriter.WriteKey(stream, 11, Wire.Fixed64);
            writer.Write(instance.m22);
            MessageWriter.WriteKey(stream, 12, Wire.Fixed64);
            writer.Write(instance.m23);
            MessageWriter.WriteKey(stream, 13, Wire.Fixed64);
            writer.Write(instance.m30);
            MessageWriter.WriteKey(stream, 14, Wire.Fixed64);
            writer.Write(instance.m31);
            MessageWriter.WriteKey(stream, 15, Wire.Fixed64);
            writer.Write(instance.m32);
            MessageWriter.WriteKey(stream, 16, Wire.Fixed64);
            writer.Write(instance.m33);
        }

        /// <summary>
        /// The bare 145-byte form, with no length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(SceneReferenceLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>How clashes of the CAD model sync with the project issues (kept with the scene description).</summary>
    public partial class SyncClashesOptions
    {
        public bool not_close_missing { get; set; }
        public bool test_repeat { get; set; }
        /// <summary>
        /// Field 3. The property name is used as spelled wherever it is referenced.
        /// </summary>
        public bool AndvacedSearchClashGroups { get; set; }
        public bool MatchTestsByGUIDorName { get; set; }
        public bool UpdateClashPreview { get; set; }
        public bool ClashBoxHeightAsLevel { get; set; }
        /// <summary>
        /// Field 7, an int sent as a varint through a ulong cast. A negative value such as -1
        /// becomes 0xFFFFFFFFFFFFFFFF, a ten-byte varint, and the (int) cast on read turns it back
        /// into -1.
        /// </summary>
        public int ClashBoxScale { get; set; }

        public enum StatusNEnum
        {
            /// <summary>
            /// NUM follows the five statuses, so its value, 5, is their count.
            /// </summary>
            New, Active, Reviewed, Approved, Resolved, NUM
        }

        public enum StatusREnum
        {
            /// <summary>
            /// As with StatusNEnum, NUM equals 5, the number of names before it.
            /// </summary>
            Open, InProgress, Solved, Closed, Ignore, NUM
        }

        /// <summary>
        /// Bare buffer form, paired with SerializeToBytes.
        /// </summary>
        public static SyncClashesOptions Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, new SyncClashesOptions());
        }

        public static SyncClashesOptions Deserialize(byte[] buffer, SyncClashesOptions instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static SyncClashesOptions Deserialize(Stream stream, SyncClashesOptions instance)
        {
            return ReadFields(stream, instance, false, 0);
        }

        public static SyncClashesOptions DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new SyncClashesOptions());
        }

        /// <summary>
        /// Length-prefixed form, for when these options are nested in another message.
        /// </summary>
        public static SyncClashesOptions DeserializeLengthDelimited(Stream stream, SyncClashesOptions instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return ReadFields(stream, instance, true, limit + stream.Position);
        }

        static SyncClashesOptions ReadFields(Stream stream, SyncClashesOptions instance, bool bounded, long limit)
        {
            MessageReader.ReadFields(stream, bounded, limit, key =>
            {
                switch (key.Field)
                {
                    case 1:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.not_close_missing = ProtocolParser.ReadBool(stream);
                        return true;
                    case 2:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.test_repeat = ProtocolParser.ReadBool(stream);
                        return true;
                    case 3:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.AndvacedSearchClashGroups = ProtocolParser.ReadBool(stream);
                        return true;
                    case 4:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.MatchTestsByGUIDorName = ProtocolParser.ReadBool(stream);
                        return true;
                    case 5:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.UpdateClashPreview = ProtocolParser.ReadBool(stream);
                        return true;
                    case 6:
                        if (key.WireType != Wire.Varint)
                            return false;
                        instance.ClashBoxHeightAsLevel = ProtocolParser.ReadBool(stream);
                        return true;
                    case 7:
                        if (key.WireType != Wire.Varint)
                            return false;
                        // The 64-bit value is cut to its low 32 bits, which undoes the sign
                        // extension done by Serialize.
                        instance.ClashBoxScale = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                // Field numbers beyond 7 go to readMapping, the read side of writeMapping.
                return instance.readMapping(key, stream);
            });
            return instance;
        }

        /// <summary>
        /// Fields 1 to 7 are always written, defaults included. writeMapping then appends its own
        /// fields.
        /// </summary>
        public static void Serialize(Stream stream, SyncClashesOptions instance)
        {
            MessageWriter.WriteKey(stream, 1, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.not_close_missing);
            MessageWriter.WriteKey(stream, 2, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.test_repeat);
            MessageWriter.WriteKey(stream, 3, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.AndvacedSearchClashGroups);
            MessageWriter.WriteKey(stream, 4, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.MatchTestsByGUIDorName);
            MessageWriter.WriteKey(stream, 5, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.UpdateClashPreview);
            MessageWriter.WriteKey(stream, 6, Wire.Varint);
            ProtocolParser.WriteBool(stream, instance.ClashBoxHeightAsLevel);
            MessageWriter.WriteKey(stream, 7, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashBoxScale);
            // Written last, after field 7. On read these keys fall through the switch to
            // readMapping.
            instance.writeMapping(stream);
        }

        public static byte[] SerializeToBytes(SyncClashesOptions instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }


    /// <summary>
    /// Sent as its numeric value in ExportParams field 6.
    /// </summary>
    public enum PositioningType
    {
        ORIGIN = 0,
        PROJECT_BASE = 1,
        /// <summary>
        /// Three names share the value 2, so comparisons by value treat SHARED_COORDS,
        /// SharedCoordinates and POS_ShareCoords alike.
        /// </summary>
        SHARED_COORDS = 2, SharedCoordinates = SHARED_COORDS, POS_ShareCoords = SHARED_COORDS,
    }

    /// <summary>
    /// Sent as its numeric value in ExportParams field 14.
    /// </summary>
    public enum EditorRenderAppearanceType
    {
        BY_SCENE_NORMALS = 0,
        BY_MODEL_CAM_PARAMS = 1,
        BY_REND_APPEARANCE_LOCAL_FILE = 2,
    }

    public partial class ExportParams
    {
        /// <summary>
        /// True only when every bit of flag is set. With exportFlags = GroupByLevels |
        /// onlySheetBinding (4 | 16 = 20), testing GroupByLevels gives 20 &amp; 4 = 4, which is
        /// true. Testing GroupByLevels | FlagCoordinatesPdfExport (6) gives 20 &amp; 6 = 4, not 6,
        /// which is false.
        /// </summary>
        public bool HasExportFlag(ExportFlags flag)
        {
            return (exportFlags & flag) == flag;
        }

        /// <summary>Makes target a copy of these parameters.</summary>
        public void SetTo(ExportParams target)
        {
            // These members are cleared first because reading into a reused instance appends to
            // the lists, merges into file_descrip and keeps any string this instance leaves out as
            // null. Without the reset, the target would keep its own sheets, worksets and view
            // alongside this object's. origin_position is not cleared, so when this object's is
            // null the target keeps its own.
            target.string_sheets = null;
            target.night_worksets = null;
            target.view = target.view_uuid = null;
            target.file_descrip = null;
            // The copy is a serialize-then-deserialize round trip. Scalars are always written, so
            // each of them is overwritten in target.
            Deserialize(SerializeToBytes(this), target);
        }
    }
}
