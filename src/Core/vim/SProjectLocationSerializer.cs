/*
 * Reads and writes an SProjectLocation as a protocol buffers message of four doubles, fields 1 to
 * 4, each stored as 8 fixed bytes. The fields are EastWest, NorthSouth, Angle and Elevation. A
 * BinaryReader or BinaryWriter wraps the same stream, so tag bytes read by ReadByte and the
 * doubles read through it share one position. Serialize writes all four fields, so its output is
 * 36 bytes: four tag bytes plus four 8-byte values.
 */
namespace vim {

  #region Serializer

  public static class SProjectLocationSerializer {
    public static vim.SProjectLocation Deserialize(System.IO.Stream stream){
      vim.SProjectLocation instance = new vim.SProjectLocation();
      Deserialize(stream, instance);
      return instance;
    }
  
    public static vim.SProjectLocation DeserializeLengthDelimited(System.IO.Stream stream){
      vim.SProjectLocation instance = new vim.SProjectLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
  
    public static vim.SProjectLocation DeserializeLength(System.IO.Stream stream, int length){
      vim.SProjectLocation instance = new vim.SProjectLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
  
    public static vim.SProjectLocation Deserialize(byte[] buffer){
      vim.SProjectLocation instance = new vim.SProjectLocation();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
    public static vim.SProjectLocation Deserialize(byte[] buffer, vim.SProjectLocation instance){
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
  
    public static vim.SProjectLocation Deserialize(System.IO.Stream stream, vim.SProjectLocation instance) 
    {
      // br is not disposed, because disposing a BinaryReader built this way would also close
      // stream. ReadDouble takes the next 8 bytes as a little-endian IEEE double, which matches
      // the protocol buffers 64-bit layout.
      var br = new System.IO.BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
      
        switch (keyByte)
        {
          // 9 = (1 << 3) | 1, field 1 with the 64-bit wire type; 17, 25 and 33 are fields 2, 3 and
          // 4 the same way. A field seen twice keeps its last value.
          case 9:
            instance.EastWest = br.ReadDouble();
            continue;
          case 17:
            instance.NorthSouth = br.ReadDouble();
            continue;
          case 25:
            instance.Angle = br.ReadDouble();
            continue;
          case 33:
            instance.Elevation = br.ReadDouble();
            continue;
          // Other keys, including multi-byte ones, are decoded and skipped. A field number of 0
          // means the data is corrupt.
          default:
          {
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0) 
            {
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }             
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          }
        }
      }
  
      return instance;
    }
  
    public static vim.SProjectLocation DeserializeLengthDelimited(System.IO.Stream stream, vim.SProjectLocation instance) 
    {
      var br = new System.IO.BinaryReader(stream);
      // Limit is the absolute end of the body. Example: the 36-byte body written by Serialize has
      // a one-byte prefix of 36; read at position 0, limit becomes 37.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          // The stream ended before the prefixed length. Running out inside ReadDouble would
          // instead surface from the BinaryReader.
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 9:
              instance.EastWest = br.ReadDouble();
            continue;
            case 17:
              instance.NorthSouth = br.ReadDouble();
            continue;
            case 25:
              instance.Angle = br.ReadDouble();
            continue;
            case 33:
              instance.Elevation = br.ReadDouble();
            continue;
            default:
            {
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0) 
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
          
        }
        else if (stream.Position == limit)
        {
          break;
        }
        else
        {
          // A double straddling limit leaves Position past it, and that is rejected here.
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      
      return instance;
    }
  
    public static vim.SProjectLocation DeserializeLength(System.IO.Stream stream, int length, vim.SProjectLocation instance) 
    {
      var br = new System.IO.BinaryReader(stream);
      // The caller passes the body length directly, and 36 covers a full message written by
      // Serialize.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 9:
              instance.EastWest = br.ReadDouble();
            continue;
            case 17:
              instance.NorthSouth = br.ReadDouble();
            continue;
            case 25:
              instance.Angle = br.ReadDouble();
            continue;
            case 33:
              instance.Elevation = br.ReadDouble();
            continue;
            default:
            {
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0) 
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
          
        }
        else if (stream.Position == limit)
        {
          break;
        }
        else
        {
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      
      return instance;
    }
  
  
    /// <summary>
    /// Fields are written even when zero, unlike the null checks in the string serializers, so
    /// decoding this output sets all four. bw is left undisposed so stream stays open for the
    /// caller.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.SProjectLocation instance)
    {
      var bw = new System.IO.BinaryWriter(stream);
      stream.WriteByte(9);
      bw.Write(instance.EastWest);
      stream.WriteByte(17);
      bw.Write(instance.NorthSouth);
      stream.WriteByte(25);
      bw.Write(instance.Angle);
      stream.WriteByte(33);
      bw.Write(instance.Elevation);
    }
  
    /// <summary>
    /// Returns a 36-byte array for any instance.
    /// </summary>
    public static byte[] SerializeToBytes(vim.SProjectLocation instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  #endregion
  
}
