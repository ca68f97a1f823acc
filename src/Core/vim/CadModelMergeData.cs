/*
 * Holds a record made of three strings, an optional Transform_d, a 64-bit unique_id and an int
 * traverse_index, and encodes it as protocol buffers fields 1 to 6. The three stream decoders
 * share the same field switch. They differ only in how they find the end of the message: the end
 * of the stream, a varint length prefix, or a length the caller gives. Serialize writes the fields
 * in field-number order. It skips the strings and the transform when they are null, but writes
 * unique_id and traverse_index every time, even when they are zero.
 */
#pragma warning disable CS1591, CS0612, CS3021


namespace vim
{

  public class CadModelMergeData
  {
    public string file_name { get; set; }
    public string cad_model_id { get; set; }
    /// <summary>
    /// Null means the field is absent. Serialize then omits field 3, and a decode that finds no
    /// field 3 leaves this null.
    /// </summary>
    public Transform_d cad_transform { get; set; }
    public ulong unique_id { get; set; }
    public int traverse_index { get; set; }
    public string display_name { get; set; }

    public static CadModelMergeData Deserialize(global::System.IO.Stream stream)
    {
      var result = new CadModelMergeData();
      Deserialize(stream, result);
      return result;
    }

    public static CadModelMergeData DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      var result = new CadModelMergeData();
      DeserializeLengthDelimited(stream, result);
      return result;
    }

    public static CadModelMergeData DeserializeLength(global::System.IO.Stream stream, int length)
    {
      var result = new CadModelMergeData();
      DeserializeLength(stream, length, result);
      return result;
    }

    public static CadModelMergeData Deserialize(byte[] buffer)
    {
      var result = new CadModelMergeData();
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, result);
      }
      return result;
    }

    public static CadModelMergeData Deserialize(byte[] buffer, CadModelMergeData instance)
    {
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, instance);
      }
      return instance;
    }

    /// <summary>
    /// Fills the given instance in place. Fields missing from the stream keep the values the
    /// instance already had. A string or scalar field that appears twice keeps the last value read.
    /// </summary>
    public static CadModelMergeData Deserialize(global::System.IO.Stream stream, CadModelMergeData instance)
    {
      // ReadUInt64 on this reader takes the eight bytes of field 4 in little-endian order, which
      // is the fixed64 layout. It shares the stream position with the ProtocolParser calls.
      // Disposing the reader would also close the caller's stream.
      var reader = new global::System.IO.BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // Tags 10, 18 and 50 are fields 1, 2 and 6 with wire type 2. ReadString reads a varint
          // byte count and then that many bytes as text, which Serialize writes as UTF-8.
          case 10:
            instance.file_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          case 18:
            instance.cad_model_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          // Tag 26 is field 3, a nested message. If a transform already exists, the existing
          // object is passed to the overload that takes an instance instead of being replaced, so
          // a second field 3 is read into the same object.
          case 26:
            if (instance.cad_transform == null)
              instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
            else
              Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
            break;
          // Tag 33 is field 4 with wire type 1 (4 << 3 | 1). That is a fixed eight-byte value, so
          // it bypasses the varint reader.
          case 33:
            instance.unique_id = reader.ReadUInt64();
            break;
          // Tag 40 is field 5 as a varint. Reading 64 bits and then casting to int undoes the sign
          // extension that Serialize applies. For example, -1 is written as 2^64-1, a ten-byte
          // varint, and casts back to -1.
          case 40:
            instance.traverse_index = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          case 50:
            instance.display_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          default:
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            break;
        }
      }
      return instance;
    }

    /// <summary>
    /// The prefix is read first and bounds the loop. If the stream ends before the bound, this
    /// throws EndOfStreamException. If a read overruns the bound, it throws
    /// InvalidOperationException.
    /// </summary>
    public static CadModelMergeData DeserializeLengthDelimited(global::System.IO.Stream stream, CadModelMergeData instance)
    {
      var reader = new global::System.IO.BinaryReader(stream);
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.file_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          case 18:
            instance.cad_model_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          case 26:
            if (instance.cad_transform == null)
              instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
            else
              Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
            break;
          case 33:
            instance.unique_id = reader.ReadUInt64();
            break;
          case 40:
            instance.traverse_index = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          case 50:
            instance.display_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          default:
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            break;
        }
      }
      return instance;
    }

    /// <summary>
    /// Works like the length-delimited reader, except the caller supplies the byte count and no
    /// prefix is read. A length of 0 returns the instance unchanged.
    /// </summary>
    public static CadModelMergeData DeserializeLength(global::System.IO.Stream stream, int length, CadModelMergeData instance)
    {
      var reader = new global::System.IO.BinaryReader(stream);
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.file_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          case 18:
            instance.cad_model_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          case 26:
            if (instance.cad_transform == null)
              instance.cad_transform = Transform_d.DeserializeLengthDelimited(stream);
            else
              Transform_d.DeserializeLengthDelimited(stream, instance.cad_transform);
            break;
          case 33:
            instance.unique_id = reader.ReadUInt64();
            break;
          case 40:
            instance.traverse_index = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            break;
          case 50:
            instance.display_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            break;
          default:
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            break;
        }
      }
      return instance;
    }

    public static void Serialize(global::System.IO.Stream stream, CadModelMergeData instance)
    {
      // Used only for field 4, which it writes as eight raw little-endian bytes directly after the
      // tag.
      var writer = new global::System.IO.BinaryWriter(stream);
      // Strings are UTF-8 encoded and written with a varint length prefix. An empty string still
      // writes its tag and a zero length, unlike null, which writes nothing.
      if (instance.file_name != null)
      {
        stream.WriteByte(10);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.file_name));
      }
      if (instance.cad_model_id != null)
      {
        stream.WriteByte(18);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cad_model_id));
      }
      if (instance.cad_transform != null)
      {
        stream.WriteByte(26);
        // The transform is buffered first so its length can be written before it. Only the first
        // nestedLength bytes of the array from GetBuffer are valid data.
        using (var nested = new global::System.IO.MemoryStream())
        {
          Transform_d.Serialize(nested, instance.cad_transform);
          uint nestedLength = (uint)nested.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, nestedLength);
          stream.Write(nested.GetBuffer(), 0, (int)nestedLength);
        }
      }
      stream.WriteByte(33);
      writer.Write(instance.unique_id);
      stream.WriteByte(40);
      // The int is widened to ulong by sign extension. Negative values therefore take ten varint
      // bytes, while values from 0 to 127 take one.
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.traverse_index);
      if (instance.display_name != null)
      {
        stream.WriteByte(50);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.display_name));
      }
    }

    public static byte[] SerializeToBytes(CadModelMergeData instance)
    {
      using (var memory = new global::System.IO.MemoryStream())
      {
        Serialize(memory, instance);
        return memory.ToArray();
      }
    }
  }

}

#pragma warning restore CS1591, CS0612, CS3021
