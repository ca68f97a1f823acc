/*
 * Holds a list of CadModelMergeData records and converts it to and from the protocol buffers wire
 * format, with the list stored as repeated field 1. Every Deserialize overload ends in one of
 * three loops over the same tags. One reads to the end of the stream, one reads a varint length
 * prefix and stops after that many bytes, and one stops after a length the caller gives. Each
 * field 1 entry goes to CadModelMergeData.DeserializeLengthDelimited, which reads that entry's own
 * length prefix. Serialize is the inverse: it writes one length-prefixed entry per model, in list
 * order.
 */
#pragma warning disable CS1591, CS0612, CS3021


namespace vim
{

  public class CadMergeData
  {
    /// <summary>
    /// Null is accepted on write and produces no output. Every Deserialize path creates an empty
    /// list first, so a decoded object never has a null list.
    /// </summary>
    public global::System.Collections.Generic.List<CadModelMergeData> models { get; set; }

    public static CadMergeData Deserialize(global::System.IO.Stream stream)
    {
      var result = new CadMergeData();
      Deserialize(stream, result);
      return result;
    }

    public static CadMergeData DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      var result = new CadMergeData();
      DeserializeLengthDelimited(stream, result);
      return result;
    }

    public static CadMergeData DeserializeLength(global::System.IO.Stream stream, int length)
    {
      var result = new CadMergeData();
      DeserializeLength(stream, length, result);
      return result;
    }

    public static CadMergeData Deserialize(byte[] buffer)
    {
      var result = new CadMergeData();
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, result);
      }
      return result;
    }

    /// <summary>
    /// Decodes into an instance the caller supplies. The stream loop only calls Add, so any models
    /// already in its list are kept and the decoded ones are appended after them.
    /// </summary>
    public static CadMergeData Deserialize(byte[] buffer, CadMergeData instance)
    {
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, instance);
      }
      return instance;
    }

    /// <summary>
    /// Reads until ReadByte returns -1, so everything left in the stream is treated as one message.
    /// An empty stream gives an instance with an empty list.
    /// </summary>
    public static CadMergeData Deserialize(global::System.IO.Stream stream, CadMergeData instance)
    {
      if (instance.models == null)
        instance.models = new global::System.Collections.Generic.List<CadModelMergeData>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        // 10 is the tag byte for field 1 with wire type 2 (1 << 3 | 2), which marks a
        // length-delimited nested message.
        if (keyByte == 10)
        {
          instance.models.Add(CadModelMergeData.DeserializeLengthDelimited(stream));
          continue;
        }
        // Any other tag is decoded in full, since it may span several varint bytes starting with
        // keyByte, and its payload is skipped. This lets unknown fields be ignored. Field 0 cannot
        // occur in valid protocol buffers input, so it stops the read.
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static CadMergeData DeserializeLengthDelimited(global::System.IO.Stream stream, CadMergeData instance)
    {
      if (instance.models == null)
        instance.models = new global::System.Collections.Generic.List<CadModelMergeData>();
      // The varint prefix counts the bytes that follow it, so adding Position after reading it
      // gives the absolute end. This needs a stream that reports Position. Example: a prefix of 5
      // that ends at offset 3 gives a limit of 8.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Landing exactly on the limit ends the message. A child read that runs past the limit
        // means the prefix and the content disagree, so it throws.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          throw new global::System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        if (keyByte == 10)
        {
          instance.models.Add(CadModelMergeData.DeserializeLengthDelimited(stream));
          continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static CadMergeData DeserializeLength(global::System.IO.Stream stream, int length, CadMergeData instance)
    {
      if (instance.models == null)
        instance.models = new global::System.Collections.Generic.List<CadModelMergeData>();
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
        if (keyByte == 10)
        {
          instance.models.Add(CadModelMergeData.DeserializeLengthDelimited(stream));
          continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static void Serialize(global::System.IO.Stream stream, CadMergeData instance)
    {
      if (instance.models == null)
        return;
      foreach (var model in instance.models)
      {
        stream.WriteByte(10);
        // The child is written to a scratch stream first because its length must come before it
        // and is only known afterwards. GetBuffer may return an array larger than the data, so
        // only nestedLength bytes are copied. Example: a 40-byte child gives 0x0A, 0x28 and then
        // the 40 bytes.
        using (var nested = new global::System.IO.MemoryStream())
        {
          CadModelMergeData.Serialize(nested, model);
          uint nestedLength = (uint)nested.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, nestedLength);
          stream.Write(nested.GetBuffer(), 0, (int)nestedLength);
        }
      }
    }

    /// <summary>
    /// Returns an array sized to exactly the bytes written. A null models list gives an empty
    /// array.
    /// </summary>
    public static byte[] SerializeToBytes(CadMergeData instance)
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
