/*
 * Reads and writes VimedSceneDesc records in the protocol buffers wire format, using the
 * SilentOrbit ProtocolParser helpers for varints, strings and keys. The public Deserialize
 * overloads all funnel into one of three readers. The stream reader stops at end of stream, the
 * length-delimited reader first reads a varint byte count, and DeserializeLength takes that count
 * from the caller. The three readers decode the same fields in the same way. Nested scenes and
 * transforms recurse through the length-delimited readers, and Serialize writes the same field
 * numbers in ascending order so its output reads back through any of them.
 */
using System;

namespace vim {

/// <summary>
/// A scene record that can hold further scene records of its own type in linked_scenes, so the data
/// forms a tree; each property maps to one protocol buffers field number, noted below where the
/// encoding matters.
/// </summary>
public class VimedSceneDesc {
    /// <summary>
    /// Field 1, written only when not null as a length-prefixed UTF-8 string; fields 2, 3, 5, 7, 8,
    /// 10, 11 and 12 use the same encoding.
    /// </summary>
    public string file_name {get; set;}
    public string import_guid {get; set;}
    public string source_id {get; set;}
    /// <summary>
    /// Field 4, a nested Transform_d message; when the target instance already has one, incoming
    /// data is merged into that object rather than replacing it.
    /// </summary>
    public Transform_d transform {get; set;}
    public string scene_id {get; set;}
    /// <summary>
    /// Field 6, repeated: each element is its own length-delimited record on the wire, and reading
    /// appends to the list without clearing what is already in it.
    /// </summary>
    public System.Collections.Generic.List<vim.VimedSceneDesc> linked_scenes {get; set;}
    public string props_file_name {get; set;}
    public string user_props_file_name {get; set;}
    /// <summary>
    /// Field 9, a varint written on every Serialize call, even when zero; a negative value is
    /// widened to ulong and so takes ten bytes.
    /// </summary>
    public int node_index {get; set;}
    public string full_path {get; set;}
    public string props_full_path {get; set;}
    public string user_props_full_path {get; set;}
    /// <summary>
    /// Field 14, a nested BoundingBoxXYZ message, merged into an existing object on read like
    /// transform.
    /// </summary>
    public BoundingBoxXYZ aabb {get; set;}
    /// <summary>
    /// Field 15; every reader sets this to -1 before decoding, so -1 is what remains when the field
    /// is absent from the input.
    /// </summary>
    public int ref_index {get; set;}
    /// <summary>
    /// Field 16, the first field number whose key needs two bytes on the wire; fields 16 to 23 are
    /// decoded in the multi-byte key branch of each reader.
    /// </summary>
    public string ref_scene_id {get; set;}
    public string source_name {get; set;}
    /// <summary>
    /// Field 18, encoded as fixed64 (eight raw bytes) rather than as a varint, and always written
    /// by Serialize.
    /// </summary>
    public ulong unique_id {get; set;}
    public string cad_model_id {get; set;}
    /// <summary>
    /// Field 20, a nested Transform_d message, handled like transform but with a two-byte key.
    /// </summary>
    public Transform_d cad_transform {get; set;}
    public string prev_props_full_path {get; set;}
    public string display_name {get; set;}
    /// <summary>
    /// Field 23, a varint boolean that Serialize always writes, so false values are present on the
    /// wire too.
    /// </summary>
    public bool invisible {get; set;}

/// <summary>
/// Creates a fresh instance and fills it from the stream until end of stream, treating the whole
/// remaining stream as one record.
/// </summary>
public static VimedSceneDesc Deserialize(System.IO.Stream stream)
{
    var instance = new VimedSceneDesc();
    Deserialize(stream, instance);
    return instance;
}

/// <summary>
/// Creates a fresh instance and reads a single record prefixed by its varint byte length, leaving
/// the stream positioned just after it.
/// </summary>
public static VimedSceneDesc DeserializeLengthDelimited(System.IO.Stream stream)
{
    var instance = new VimedSceneDesc();
    DeserializeLengthDelimited(stream, instance);
    return instance;
}

/// <summary>
/// Creates a fresh instance and reads exactly length bytes of fields, with no length prefix
/// expected in the stream.
/// </summary>
public static VimedSceneDesc DeserializeLength(System.IO.Stream stream, int length)
{
    var instance = new VimedSceneDesc();
    DeserializeLength(stream, length, instance);
    return instance;
}

/// <summary>
/// Treats the whole buffer as one record: the MemoryStream ends where the buffer does, so the
/// end-of-stream check ends the loop.
/// </summary>
public static VimedSceneDesc Deserialize(byte[] buffer)
{
    var instance = new VimedSceneDesc();
    using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
    return instance;
}

/// <summary>
/// Decodes into a caller-supplied instance, so fields absent from the buffer keep their previous
/// values, apart from ref_index, which is reset to -1.
/// </summary>
public static VimedSceneDesc Deserialize(byte[] buffer, VimedSceneDesc instance)
{
    using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
    return instance;
}

/// <summary>
/// Core unbounded reader: loops over keys until ReadByte reports end of stream, dispatching each
/// field by its key, and returns the same instance it was given.
/// </summary>
public static VimedSceneDesc Deserialize(System.IO.Stream stream, VimedSceneDesc instance)
{
    // Used only for the fixed64 field 18; the other fields are read straight from the stream
    // through ProtocolParser.
    var binaryReader = new System.IO.BinaryReader(stream);
    // Guarantees the list exists before field 6 entries are appended; an existing list is kept as
    // is.
    if (instance.linked_scenes == null)
        instance.linked_scenes = new System.Collections.Generic.List<vim.VimedSceneDesc>();
    // Reset before the loop so that a record without field 15 ends with -1 even when the instance
    // held another value.
    instance.ref_index = -1;
    while (true) {
        // End of stream between fields is the normal exit here; unlike the bounded readers, it is
        // not an error.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
            break;
        // Single-byte keys are matched directly: a key is (field << 3) | wire type, so 10 is field
        // 1 length-delimited, 72 is field 9 varint and 120 is field 15 varint.
        switch (keyByte) {
            case 10:
                instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 18:
                instance.import_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 26:
                instance.source_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 34:
                // Merge rather than replace: an existing transform object is passed in and updated
                // in place.
                if (instance.transform == null)
                    instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                else
                    Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                break;
            case 42:
                instance.scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 50:
                // Recursion through the length-delimited reader, which reads stream.Position, so a
                // record with linked scenes needs a stream that supports Position.
                instance.linked_scenes.Add(vim.VimedSceneDesc.DeserializeLengthDelimited(stream));
                break;
            case 58:
                instance.props_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 66:
                instance.user_props_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 72:
                // ReadUInt64 returns the full varint, and the cast keeps its low 32 bits; for
                // example, bytes 0xAC 0x02 decode to 300 and stay 300.
                instance.node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
            case 82:
                instance.full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 90:
                instance.props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 98:
                instance.user_props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                break;
            case 114:
                if (instance.aabb == null)
                    instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                else
                    BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                break;
            case 120:
                // Round trip of -1: Serialize writes (ulong)-1 = 18446744073709551615 as ten
                // varint bytes, and casting that back to int gives -1 in an unchecked context.
                instance.ref_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                break;
            default:
                // Keys that do not fit one byte are completed here from the first byte plus
                // continuation bytes; for example, 130 followed by 1 gives 0x02 + (1 << 7) = 130 =
                // (16 << 3) | 2, which is field 16, length-delimited.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        // Unrecognised field numbers are skipped according to their wire type, so
                        // records with extra fields still decode.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    case 0:
                        // Field number 0 cannot occur in valid protocol buffers data, so reaching
                        // it means the reader has lost its place in the stream.
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    case 16:
                        // Fields 16 to 23 are read only when the key carries the expected wire
                        // type; otherwise no value is assigned.
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            break;
                        instance.ref_scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 17:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            break;
                        instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                            break;
                        // Fixed64 is eight little-endian bytes, which matches BinaryReader's byte
                        // order for ReadUInt64.
                        instance.unique_id = binaryReader.ReadUInt64();
                        break;
                    case 19:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            break;
                        instance.cad_model_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 20:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            break;
                        if (instance.cad_transform == null)
                            instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
                        break;
                    case 21:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            break;
                        instance.prev_props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 22:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            break;
                        instance.display_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 23:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                            break;
                        // Any nonzero varint decodes as true.
                        instance.invisible = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                }
                break;
        }
    }

    return instance;
}

/// <summary>
/// Same field decoding as the unbounded reader, but confined to one record whose byte length is
/// read from the stream first.
/// </summary>
public static VimedSceneDesc DeserializeLengthDelimited(System.IO.Stream stream, VimedSceneDesc instance)
{
    var binaryReader = new System.IO.BinaryReader(stream);
    if (instance.linked_scenes == null)
        instance.linked_scenes = new System.Collections.Generic.List<vim.VimedSceneDesc>();
    instance.ref_index = -1;
    // The prefix must be consumed before Position is added; otherwise the limit would fall short
    // by the prefix's own length.
    long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
    // For example, a prefix of 12 read so that Position becomes 40 gives a limit of 52, and fields
    // are read while Position is below 52.
    limit += stream.Position;
    while (true) {
        // Needs a stream that reports Position, because every iteration compares it with the
        // limit.
        if (stream.Position < limit)  {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10:
                        instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.import_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.source_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        if (instance.transform == null)
                            instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                        break;
                    case 42:
                        instance.scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        // Each nested scene reads its own length prefix and limit, so its fields
                        // cannot spill into the parent's remaining bytes.
                        instance.linked_scenes.Add(vim.VimedSceneDesc.DeserializeLengthDelimited(stream));
                        break;
                    case 58:
                        instance.props_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 66:
                        instance.user_props_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 72:
                        instance.node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 82:
                        instance.full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 90:
                        instance.props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 98:
                        instance.user_props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 114:
                        if (instance.aabb == null)
                            instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                        else
                            BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                        break;
                    case 120:
                        instance.ref_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                        default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field) {
                            default:
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.ref_scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 17:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 18:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                                    break;
                                instance.unique_id = binaryReader.ReadUInt64();
                                break;
                            case 19:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.cad_model_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 20:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                if (instance.cad_transform == null)
                                    instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
                                else
                                    Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
                                break;
                            case 21:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.prev_props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 22:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                    break;
                                instance.display_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                break;
                            case 23:
                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                    break;
                                instance.invisible = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                                break;
                        }
                        break;
                }
        } else {
            // Ending exactly on the limit is success; if a field's data carried the position
            // beyond it, for example to 53 with a limit of 52, the record is rejected.
            if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
            break;
        }
    }
    
    
    return instance;
}

/// <summary>
/// Bounded reader for callers who already know the record length, for instance from their own
/// framing, so no prefix is read from the stream.
/// </summary>
public static VimedSceneDesc DeserializeLength(System.IO.Stream stream, int length, VimedSceneDesc instance)
{
    var binaryReader = new System.IO.BinaryReader(stream);
    if (instance.linked_scenes == null)
        instance.linked_scenes = new System.Collections.Generic.List<vim.VimedSceneDesc>();
    instance.ref_index = -1;
    // The limit is counted from the current position, so the stream must already be at the first
    // key of the record.
    long limit = stream.Position + length;
    while (true) {
        if (stream.Position < limit)  {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte) {
                case 10:
                    instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 18:
                    instance.import_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 26:
                    instance.source_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 34:
                    if (instance.transform == null)
                        instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                    else
                        Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                    break;
                case 42:
                    instance.scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 50:
                    instance.linked_scenes.Add(vim.VimedSceneDesc.DeserializeLengthDelimited(stream));
                    break;
                case 58:
                    instance.props_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 66:
                    instance.user_props_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 72:
                    instance.node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 82:
                    instance.full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 90:
                    instance.props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 98:
                    instance.user_props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                case 114:
                    if (instance.aabb == null)
                        instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    else
                        BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                    break;
                case 120:
                    instance.ref_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                    default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field) {
                        default:
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                        case 0:
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        case 16:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                break;
                            instance.ref_scene_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 17:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                break;
                            instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 18:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                                break;
                            instance.unique_id = binaryReader.ReadUInt64();
                            break;
                        case 19:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                break;
                            instance.cad_model_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 20:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                break;
                            if (instance.cad_transform == null)
                                instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
                            else
                                Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
                            break;
                        case 21:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                break;
                            instance.prev_props_full_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 22:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                break;
                            instance.display_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 23:
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                break;
                            instance.invisible = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                            break;
                    }
                    break;
            }
        } else {
            // Same check as the length-delimited reader: the last field must end exactly at the
            // caller's length.
            if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
            break;
        }
    }
    
    return instance;
}

/// <summary>
/// Writes fields in ascending field number order, omitting null strings and messages; fields 9, 15,
/// 18 and 23 are always written, whatever their values.
/// </summary>
public static void Serialize(System.IO.Stream stream, VimedSceneDesc instance)
{
    // Used only for the fixed64 unique_id; everything else goes through ProtocolParser or
    // WriteByte on the stream.
    var binaryWriter = new System.IO.BinaryWriter(stream);
    // A null string is left out entirely, which a reader sees as the field being absent; an empty
    // string is still written, with length 0.
    if (instance.file_name != null)
    {
        stream.WriteByte(10);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
    }

    if (instance.import_guid != null)
    {
        stream.WriteByte(18);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.import_guid));
    }

    if (instance.source_id != null)
    {
        stream.WriteByte(26);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.source_id));
    }

    if (instance.transform != null)
    {
        stream.WriteByte(34);
        // The nested message is serialized into a temporary buffer first because its byte length
        // must be written before its contents.
        using (var ms = new System.IO.MemoryStream())
        {
            vim.Transform_d.Serialize(ms, instance.transform);
            uint transformLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, transformLength);
            // GetBuffer can return an array longer than the data written, so only the first
            // transformLength bytes are copied.
            stream.Write(ms.GetBuffer(), 0, (int)transformLength);
        }
    }

    if (instance.scene_id != null)
    {
        stream.WriteByte(42);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.scene_id));
    }

    if (instance.linked_scenes != null)
    {
        // A repeated field is written as one key, length and record for each element, in list
        // order; an empty list writes nothing.
        foreach (var instance2 in instance.linked_scenes)
        {
            stream.WriteByte(50);
            using (var ms = new System.IO.MemoryStream())
            {
                vim.VimedSceneDesc.Serialize(ms, instance2);
                uint linkedscenesLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, linkedscenesLength);
                stream.Write(ms.GetBuffer(), 0, (int)linkedscenesLength);
            }
        }
    }

    if (instance.props_file_name != null)
    {
        stream.WriteByte(58);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.props_file_name));
    }

    if (instance.user_props_file_name != null)
    {
        stream.WriteByte(66);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.user_props_file_name));
    }

    // Always written, so a reader gets node_index back even when it is 0.
    stream.WriteByte(72);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.node_index);
    if (instance.full_path != null)
    {
        stream.WriteByte(82);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.full_path));
    }

    if (instance.props_full_path != null)
    {
        stream.WriteByte(90);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.props_full_path));
    }

    if (instance.user_props_full_path != null)
    {
        stream.WriteByte(98);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.user_props_full_path));
    }

    if (instance.aabb != null)
    {
        stream.WriteByte(114);
        using (var ms = new System.IO.MemoryStream())
        {
            vim.BoundingBoxXYZ.Serialize(ms, instance.aabb);
            uint aabbLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, aabbLength);
            stream.Write(ms.GetBuffer(), 0, (int)aabbLength);
        }
    }

    // Always written; -1 becomes the ten-byte varint that the readers cast back to -1.
    stream.WriteByte(120);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ref_index);
    if (instance.ref_scene_id != null)
    {
        // Two-byte key 130, 1 encodes field 16 with wire type 2, matching the multi-byte branch in
        // the readers.
        stream.WriteByte(130);
        stream.WriteByte(1);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ref_scene_id));
    }

    if (instance.source_name != null)
    {
        stream.WriteByte(138);
        stream.WriteByte(1);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.source_name));
    }

    // Key 145, 1 is (18 << 3) | 1, which is field 18, wire type fixed64; the eight value bytes
    // follow with no length prefix.
    stream.WriteByte(145);
    stream.WriteByte(1);
        // BinaryWriter writes ulong in little-endian order, which is the byte order that fixed64
        // requires.
        binaryWriter.Write(instance.unique_id);
    if (instance.cad_model_id != null)
    {
        stream.WriteByte(154);
        stream.WriteByte(1);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.cad_model_id));
    }

    if (instance.cad_transform != null)
    {
        stream.WriteByte(162);
        stream.WriteByte(1);
        using (var ms = new System.IO.MemoryStream())
        {
            vim.Transform_d.Serialize(ms, instance.cad_transform);
            uint cadtransformLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, cadtransformLength);
            stream.Write(ms.GetBuffer(), 0, (int)cadtransformLength);
        }
    }

    if (instance.prev_props_full_path != null)
    {
        stream.WriteByte(170);
        stream.WriteByte(1);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.prev_props_full_path));
    }

    if (instance.display_name != null)
    {
        stream.WriteByte(178);
        stream.WriteByte(1);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.display_name));
    }

    // Key 184, 1 is (23 << 3) | 0, which is field 23 as a varint, written even when invisible is
    // false.
    stream.WriteByte(184);
    stream.WriteByte(1);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.invisible);
}

/// <summary>
/// ToArray returns exactly the bytes written, unlike GetBuffer; the result can be passed to
/// Deserialize(byte[]).
/// </summary>
public static byte[] SerializeToBytes(vim.VimedSceneDesc instance)
{
    using (var ms = new System.IO.MemoryStream())
    {
        vim.VimedSceneDesc.Serialize(ms, instance);
        return ms.ToArray();
    }
}

}
}
