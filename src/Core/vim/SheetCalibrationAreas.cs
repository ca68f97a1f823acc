/*
 * Wraps a list of SheetCalibrationArea structs as repeated field 1 of a protocol buffers message.
 * The decoders make sure the list exists and then add one entry for each tag 10. Each entry is
 * decoded by SheetCalibrationArea.DeserializeLengthDelimited from its own length prefix, and
 * unknown fields are skipped. The decoders differ only in where the message ends. Serialize writes
 * one length-prefixed entry per element, in list order.
 */
#pragma warning disable CS1591, CS0612, CS3021


namespace vim
{

  public class SheetCalibrationAreas
  {
    /// <summary>
    /// A public field. Null and empty both serialize to zero bytes. Decoding into an existing
    /// instance appends to any items already in the list rather than replacing them.
    /// </summary>
    public global::System.Collections.Generic.List<SheetCalibrationArea> list;

    public static SheetCalibrationAreas Deserialize(global::System.IO.Stream stream)
    {
      var result = new SheetCalibrationAreas();
      Deserialize(stream, result);
      return result;
    }

    public static SheetCalibrationAreas DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      var result = new SheetCalibrationAreas();
      DeserializeLengthDelimited(stream, result);
      return result;
    }

    public static SheetCalibrationAreas DeserializeLength(global::System.IO.Stream stream, int length)
    {
      var result = new SheetCalibrationAreas();
      DeserializeLength(stream, length, result);
      return result;
    }

    public static SheetCalibrationAreas Deserialize(byte[] buffer)
    {
      var result = new SheetCalibrationAreas();
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, result);
      }
      return result;
    }

    public static SheetCalibrationAreas Deserialize(byte[] buffer, SheetCalibrationAreas instance)
    {
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, instance);
      }
      return instance;
    }

    /// <summary>
    /// Reads until the end of the stream, so the rest of the stream is read as this one message.
    /// Zero bytes give an empty list.
    /// </summary>
    public static SheetCalibrationAreas Deserialize(global::System.IO.Stream stream, SheetCalibrationAreas instance)
    {
      if (instance.list == null)
        instance.list = new global::System.Collections.Generic.List<SheetCalibrationArea>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        if (keyByte == 10)
        {
          // The element is a struct, so Add stores a copy. To change an area later, read the item,
          // modify it and assign it back by index.
          instance.list.Add(SheetCalibrationArea.DeserializeLengthDelimited(stream));
          continue;
        }
        // Tags other than 10 are read in full and their payloads are skipped. Field 0 is rejected
        // as invalid input.
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static SheetCalibrationAreas DeserializeLengthDelimited(global::System.IO.Stream stream, SheetCalibrationAreas instance)
    {
      if (instance.list == null)
        instance.list = new global::System.Collections.Generic.List<SheetCalibrationArea>();
      // The prefix gives the byte count of the list's body, and the loop stops exactly there. It
      // throws if a nested area reads past that point or the stream ends first.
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
        if (keyByte == 10)
        {
          instance.list.Add(SheetCalibrationArea.DeserializeLengthDelimited(stream));
          continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static SheetCalibrationAreas DeserializeLength(global::System.IO.Stream stream, int length, SheetCalibrationAreas instance)
    {
      if (instance.list == null)
        instance.list = new global::System.Collections.Generic.List<SheetCalibrationArea>();
      // Bounded by the caller's length instead of a prefix, for a body whose size is already
      // known.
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
          instance.list.Add(SheetCalibrationArea.DeserializeLengthDelimited(stream));
          continue;
        }
        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static void Serialize(global::System.IO.Stream stream, SheetCalibrationAreas instance)
    {
      if (instance.list == null)
        return;
      foreach (var area in instance.list)
      {
        stream.WriteByte(10);
        // Each area is encoded into a scratch stream so its size can be written before it. A fully
        // written area is 27 bytes, so each element takes 29 bytes: 0x0A, 0x1B, then the 27 bytes.
        using (var nested = new global::System.IO.MemoryStream())
        {
          SheetCalibrationArea.Serialize(nested, area);
          uint nestedLength = (uint)nested.Length;
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, nestedLength);
          stream.Write(nested.GetBuffer(), 0, (int)nestedLength);
        }
      }
    }

    /// <summary>
    /// Example: a list of two areas gives a 58-byte array, and an empty or null list gives an empty
    /// one.
    /// </summary>
    public static byte[] SerializeToBytes(SheetCalibrationAreas instance)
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
