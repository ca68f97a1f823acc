/*
 * Stores a rectangle of four floats plus one float value, and encodes both as protocol buffers.
 * The outer struct uses field 1 for the nested Rect and field 2 for the value, and Rect uses
 * fields 1 to 4, all fixed 32-bit floats. Both types are structs, so each stream decoder takes its
 * target by ref and fills it in place. The overloads without a target start from default, where
 * every float is 0. The outer decoders pass a ref to the rect field into
 * Rect.DeserializeLengthDelimited, so the nested values land directly inside the outer struct.
 */
#pragma warning disable CS1591, CS0612, CS3021


namespace vim
{

  public struct SheetCalibrationArea
  {
    /// <summary>
    /// This is a field rather than a property because the decoders pass it by ref to
    /// Rect.DeserializeLengthDelimited, and C# does not allow a property to be passed by ref.
    /// </summary>
    public SheetCalibrationArea.Rect rect;
    public float calibrationValue { get; set; }

    public static SheetCalibrationArea Deserialize(global::System.IO.Stream stream)
    {
      var result = default(SheetCalibrationArea);
      Deserialize(stream, ref result);
      return result;
    }

    public static SheetCalibrationArea DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      var result = default(SheetCalibrationArea);
      DeserializeLengthDelimited(stream, ref result);
      return result;
    }

    public static SheetCalibrationArea DeserializeLength(global::System.IO.Stream stream, int length)
    {
      var result = default(SheetCalibrationArea);
      DeserializeLength(stream, length, ref result);
      return result;
    }

    public static SheetCalibrationArea Deserialize(byte[] buffer)
    {
      var result = default(SheetCalibrationArea);
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, ref result);
      }
      return result;
    }

    /// <summary>
    /// Returns a copy of the struct after filling it. Because the instance is passed by ref, the
    /// caller's variable also holds the result.
    /// </summary>
    public static SheetCalibrationArea Deserialize(byte[] buffer, ref SheetCalibrationArea instance)
    {
      using (var memory = new global::System.IO.MemoryStream(buffer))
      {
        Deserialize(memory, ref instance);
      }
      return instance;
    }

    /// <summary>
    /// Reads to the end of the stream. With no bytes, the instance comes back unchanged. A field
    /// seen twice keeps the last value read.
    /// </summary>
    public static SheetCalibrationArea Deserialize(global::System.IO.Stream stream, ref SheetCalibrationArea instance)
    {
      // ReadSingle reads four little-endian bytes, which is the fixed32 layout used by wire type
      // 5.
      var reader = new global::System.IO.BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // Tag 10 is field 1 as a nested message. Rect reads its own length prefix and updates
          // only the values it finds, so a second field 1 overwrites the rect value by value
          // rather than resetting it.
          case 10:
            SheetCalibrationArea.Rect.DeserializeLengthDelimited(stream, ref instance.rect);
            break;
          // Tag 21 is field 2 with wire type 5 (2 << 3 | 5), which is a raw four-byte float.
          case 21:
            instance.calibrationValue = reader.ReadSingle();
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

    public static SheetCalibrationArea DeserializeLengthDelimited(global::System.IO.Stream stream, ref SheetCalibrationArea instance)
    {
      var reader = new global::System.IO.BinaryReader(stream);
      // The limit is the prefix value plus the position after the prefix is read, so the loop ends
      // exactly when those bytes are consumed. It throws EndOfStreamException if the stream ends
      // first, and InvalidOperationException if a nested read crosses the limit.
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
            SheetCalibrationArea.Rect.DeserializeLengthDelimited(stream, ref instance.rect);
            break;
          case 21:
            instance.calibrationValue = reader.ReadSingle();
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

    public static SheetCalibrationArea DeserializeLength(global::System.IO.Stream stream, int length, ref SheetCalibrationArea instance)
    {
      var reader = new global::System.IO.BinaryReader(stream);
      // There is no prefix here; the caller's length alone sets the end. A negative length puts
      // the limit behind Position, so the first check throws InvalidOperationException.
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
            SheetCalibrationArea.Rect.DeserializeLengthDelimited(stream, ref instance.rect);
            break;
          case 21:
            instance.calibrationValue = reader.ReadSingle();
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

    public static void Serialize(global::System.IO.Stream stream, SheetCalibrationArea instance)
    {
      var writer = new global::System.IO.BinaryWriter(stream);
      // The rect goes to a scratch stream first so its size can be written before it. Four tagged
      // floats always make 20 bytes, so this writes 0x0A, 0x14 and then the rect.
      stream.WriteByte(10);
      using (var nested = new global::System.IO.MemoryStream())
      {
        SheetCalibrationArea.Rect.Serialize(nested, instance.rect);
        uint nestedLength = (uint)nested.Length;
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, nestedLength);
        stream.Write(nested.GetBuffer(), 0, (int)nestedLength);
      }
      // Field 2 follows as tag 21 and the float's four bytes, which makes the whole encoding 27
      // bytes.
      stream.WriteByte(21);
      writer.Write(instance.calibrationValue);
    }

    public static byte[] SerializeToBytes(SheetCalibrationArea instance)
    {
      using (var memory = new global::System.IO.MemoryStream())
      {
        Serialize(memory, instance);
        return memory.ToArray();
      }
    }

    /// <summary>
    /// The four float properties are fields 1 to 4, each with wire type 5. Each one is encoded as a
    /// tag byte plus four bytes.
    /// </summary>
    public struct Rect
    {
      public float x { get; set; }
      public float y { get; set; }
      public float width { get; set; }
      public float height { get; set; }

      public static SheetCalibrationArea.Rect Deserialize(global::System.IO.Stream stream)
      {
        var result = default(SheetCalibrationArea.Rect);
        Deserialize(stream, ref result);
        return result;
      }

      public static SheetCalibrationArea.Rect DeserializeLengthDelimited(global::System.IO.Stream stream)
      {
        var result = default(SheetCalibrationArea.Rect);
        DeserializeLengthDelimited(stream, ref result);
        return result;
      }

      public static SheetCalibrationArea.Rect DeserializeLength(global::System.IO.Stream stream, int length)
      {
        var result = default(SheetCalibrationArea.Rect);
        DeserializeLength(stream, length, ref result);
        return result;
      }

      public static SheetCalibrationArea.Rect Deserialize(byte[] buffer)
      {
        var result = default(SheetCalibrationArea.Rect);
        using (var memory = new global::System.IO.MemoryStream(buffer))
        {
          Deserialize(memory, ref result);
        }
        return result;
      }

      public static SheetCalibrationArea.Rect Deserialize(byte[] buffer, ref SheetCalibrationArea.Rect instance)
      {
        using (var memory = new global::System.IO.MemoryStream(buffer))
        {
          Deserialize(memory, ref instance);
        }
        return instance;
      }

      /// <summary>
      /// Decodes until the end of the stream into the referenced Rect. Fields that are not present
      /// keep their previous values.
      /// </summary>
      public static SheetCalibrationArea.Rect Deserialize(global::System.IO.Stream stream, ref SheetCalibrationArea.Rect instance)
      {
        var reader = new global::System.IO.BinaryReader(stream);
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          switch (keyByte)
          {
            // Tags 13, 21, 29 and 37 are (n << 3) | 5 for fields 1 to 4. For example, 29 = 3 << 3
            // | 5 is the width.
            case 13:
              instance.x = reader.ReadSingle();
              break;
            case 21:
              instance.y = reader.ReadSingle();
              break;
            case 29:
              instance.width = reader.ReadSingle();
              break;
            case 37:
              instance.height = reader.ReadSingle();
              break;
            // Any other tag goes through the generic key path and is skipped. This includes a
            // float field sent with a different wire type, such as field 1 as a varint (tag 8).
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

      public static SheetCalibrationArea.Rect DeserializeLengthDelimited(global::System.IO.Stream stream, ref SheetCalibrationArea.Rect instance)
      {
        var reader = new global::System.IO.BinaryReader(stream);
        // The outer struct calls this for its field 1. The prefix bounds the Rect, so reading
        // stops before the outer struct's next tag.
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
            case 13:
              instance.x = reader.ReadSingle();
              break;
            case 21:
              instance.y = reader.ReadSingle();
              break;
            case 29:
              instance.width = reader.ReadSingle();
              break;
            case 37:
              instance.height = reader.ReadSingle();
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

      public static SheetCalibrationArea.Rect DeserializeLength(global::System.IO.Stream stream, int length, ref SheetCalibrationArea.Rect instance)
      {
        var reader = new global::System.IO.BinaryReader(stream);
        // No prefix is read here, so the caller must pass the exact byte count of the Rect's
        // fields, for example 20 for a fully written Rect.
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
            case 13:
              instance.x = reader.ReadSingle();
              break;
            case 21:
              instance.y = reader.ReadSingle();
              break;
            case 29:
              instance.width = reader.ReadSingle();
              break;
            case 37:
              instance.height = reader.ReadSingle();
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

      public static void Serialize(global::System.IO.Stream stream, SheetCalibrationArea.Rect instance)
      {
        // Writes all four values every time, in field order: tag 13 and x, 21 and y, 29 and width,
        // 37 and height. That is 20 bytes in total.
        var writer = new global::System.IO.BinaryWriter(stream);
        stream.WriteByte(13);
        writer.Write(instance.x);
        stream.WriteByte(21);
        writer.Write(instance.y);
        stream.WriteByte(29);
        writer.Write(instance.width);
        stream.WriteByte(37);
        writer.Write(instance.height);
      }

      /// <summary>
      /// Always returns a 20-byte array, since Serialize writes a fixed four tagged floats.
      /// </summary>
      public static byte[] SerializeToBytes(SheetCalibrationArea.Rect instance)
      {
        using (var memory = new global::System.IO.MemoryStream())
        {
          Serialize(memory, instance);
          return memory.ToArray();
        }
      }
    }

  }

}

#pragma warning restore CS1591, CS0612, CS3021
