/*
 * Reads and writes a StorageDef as a protocol buffer message with four varint fields: blob_index
 * (field 1), offset (2), lenght (3) and format (4). The three stream readers use the same decoding
 * loop and differ only in where they stop: at end of stream, after a varint length prefix, or
 * after a byte count the caller gives. The byte-array overloads and the overloads without an
 * instance wrap a MemoryStream or a new StorageDef and delegate to them. Serialize omits format
 * when it is RAW, so every reader first resets format to RAW.
 */
namespace vim {

  public static class StorageDefSerializer {
    public static StorageDef Deserialize(System.IO.Stream stream) {
      StorageDef instance = new StorageDef();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static StorageDef DeserializeLengthDelimited(System.IO.Stream stream) {
      StorageDef instance = new StorageDef();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static StorageDef DeserializeLength(System.IO.Stream stream, int length) {
      StorageDef instance = new StorageDef();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static StorageDef Deserialize(byte[] buffer) {
      StorageDef instance = new StorageDef();
      // The whole array is read as one message, because the MemoryStream's end marks the message
      // end.
      using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static StorageDef Deserialize(byte[] buffer, StorageDef instance) {
      using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Reads until ReadByte returns -1, so the stream must hold nothing after this message; a
    /// repeated field overwrites the earlier value.
    /// </summary>
    public static StorageDef Deserialize(System.IO.Stream stream, StorageDef instance) {
      instance.format = StorageDef.Format.RAW;
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        // A key byte is (field number << 3) | wire type, so 8, 16, 24 and 32 are fields 1 to 4
        // with wire type 0 (varint); for example 24 = 3 << 3 | 0.
        switch (keyByte) {
          case 8:
            // The 64-bit varint is narrowed to int, so -1 written as 2^64-1 reads back as -1.
            instance.blob_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.offset = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.lenght = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.format = (StorageDef.Format) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        // Any other byte is parsed as a full key, which can span more bytes for field numbers
        // above 15, and its value is skipped by wire type.
        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }
    
    public static StorageDef DeserializeLengthDelimited(System.IO.Stream stream, StorageDef instance) {
      instance.format = StorageDef.Format.RAW;
      // The varint prefix gives the message length, and limit becomes the absolute position where
      // the message ends, so the stream must support Position.
      long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        // Landing exactly on limit ends the message, and overshooting it throws; unlike the
        // unbounded reader, end of stream before limit is an error.
        if (stream.Position >= limit) {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte) {
          case 8:
            instance.blob_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.offset = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.lenght = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.format = (StorageDef.Format) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }
    
    public static StorageDef DeserializeLength(System.IO.Stream stream, int length, StorageDef instance) {
      instance.format = StorageDef.Format.RAW;
      // The byte count comes from the caller instead of the stream; for example, Position 10 and
      // length 6 stop the loop at 16.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position >= limit) {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte) {
          case 8:
            instance.blob_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.offset = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.lenght = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.format = (StorageDef.Format) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }
    
    public static void Serialize(System.IO.Stream stream, StorageDef instance) {
      // Fields go out in ascending order, each as a one-byte key and a varint; casting to ulong
      // makes a negative value take ten bytes.
      stream.WriteByte(8);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.blob_index);
      stream.WriteByte(16);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
      stream.WriteByte(24);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lenght);
      // Leaving out a RAW format shortens the output and relies on readers treating a missing
      // field 4 as RAW.
      if (instance.format != StorageDef.Format.RAW) {
        stream.WriteByte(32);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
      }
    }
    
    public static byte[] SerializeToBytes(StorageDef instance) {
      using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        // ToArray returns only the bytes written, not the stream's whole internal buffer.
        return ms.ToArray();
      }
    }
  }
}
