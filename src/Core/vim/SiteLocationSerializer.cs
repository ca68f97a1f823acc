/*
 * Encodes a SiteLocation as four protocol buffers double fields numbered 1 to 4 with the 64-bit
 * wire type: Latitude, Longitude, Angle and Elevation. Decoding reads a tag byte straight from the
 * stream, then lets a BinaryReader over that same stream take the 8 value bytes. Unknown keys are
 * skipped and field 0 is rejected. The plain form reads to end of stream. The length-delimited and
 * explicit-length forms stop at an absolute limit and fail if a value crosses it. Encoding writes
 * every field unconditionally.
 */
namespace vim {

  #region Serializer

  public static class SiteLocationSerializer {
    public static vim.SiteLocation Deserialize(System.IO.Stream stream){
      vim.SiteLocation instance = new vim.SiteLocation();
      Deserialize(stream, instance);
      return instance;
    }
  
    public static vim.SiteLocation DeserializeLengthDelimited(System.IO.Stream stream){
      vim.SiteLocation instance = new vim.SiteLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
  
    public static vim.SiteLocation DeserializeLength(System.IO.Stream stream, int length){
      vim.SiteLocation instance = new vim.SiteLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
  
    public static vim.SiteLocation Deserialize(byte[] buffer){
      vim.SiteLocation instance = new vim.SiteLocation();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
    /// <summary>
    /// Decoding into an existing instance leaves any field absent from buffer at its previous
    /// value.
    /// </summary>
    public static vim.SiteLocation Deserialize(byte[] buffer, vim.SiteLocation instance){
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
  
    public static vim.SiteLocation Deserialize(System.IO.Stream stream, vim.SiteLocation instance) 
    {
      // br and the loop read from one stream, so each ReadDouble consumes the 8 bytes right after
      // the tag byte just read.
      var br = new System.IO.BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
      
        switch (keyByte)
        {
          // Example: byte 9 followed by eight little-endian bytes of a double sets Latitude and
          // moves Position forward 9 bytes in all.
          case 9:
            instance.Latitude = br.ReadDouble();
            continue;
          case 17:
            instance.Longitude = br.ReadDouble();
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
  
    public static vim.SiteLocation DeserializeLengthDelimited(System.IO.Stream stream, vim.SiteLocation instance) 
    {
      var br = new System.IO.BinaryReader(stream);
      // ReadUInt32 consumes the varint prefix first, so limit counts from the first body byte.
      // Example: prefix 36 at position 4 leaves Position 5 and limit 41.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          // Reaching end of stream before limit means the body is shorter than its prefix said.
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 9:
              instance.Latitude = br.ReadDouble();
            continue;
            case 17:
              instance.Longitude = br.ReadDouble();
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
          // Arriving exactly at limit ends the loop with the stream on the next item.
          break;
        }
        else
        {
          // Reached when the last value read, such as an 8-byte double, ran beyond limit.
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      
      return instance;
    }
  
    public static vim.SiteLocation DeserializeLength(System.IO.Stream stream, int length, vim.SiteLocation instance) 
    {
      var br = new System.IO.BinaryReader(stream);
      // With length 0 the loop ends at once and the instance is unchanged. A negative length puts
      // limit behind Position and throws.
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
              instance.Latitude = br.ReadDouble();
            continue;
            case 17:
              instance.Longitude = br.ReadDouble();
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
    /// The writer is not disposed, since that would close stream. Zero values are still written as
    /// a tag and 8 bytes.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.SiteLocation instance)
    {
      var bw = new System.IO.BinaryWriter(stream);
      stream.WriteByte(9);
      bw.Write(instance.Latitude);
      stream.WriteByte(17);
      bw.Write(instance.Longitude);
      stream.WriteByte(25);
      bw.Write(instance.Angle);
      stream.WriteByte(33);
      bw.Write(instance.Elevation);
    }
  
    /// <summary>
    /// Each call yields 36 bytes: 4 × (1 tag byte + 8 value bytes).
    /// </summary>
    public static byte[] SerializeToBytes(vim.SiteLocation instance)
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
