/*
 * Reads and writes an EntryStringString as a protocol buffers message with key as field 1 and
 * value as field 2, both strings. Every Deserialize overload either builds a new instance or fills
 * a given one, then runs one of three loops. The first stops at end of stream, the second at the
 * end of a varint length prefix, and the third after a length the caller gives. Serialize writes
 * only non-null strings, and SerializeToBytes runs it into a MemoryStream.
 */
namespace vim {

  #region Serializer

  public static class EntryStringStringSerializer {
    public static vim.EntryStringString Deserialize(System.IO.Stream stream){
      vim.EntryStringString instance = new vim.EntryStringString();
      Deserialize(stream, instance);
      return instance;
    }
  
    public static vim.EntryStringString DeserializeLengthDelimited(System.IO.Stream stream){
      vim.EntryStringString instance = new vim.EntryStringString();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
  
    public static vim.EntryStringString DeserializeLength(System.IO.Stream stream, int length){
      vim.EntryStringString instance = new vim.EntryStringString();
      DeserializeLength(stream, length, instance);
      return instance;
    }
  
    public static vim.EntryStringString Deserialize(byte[] buffer){
      vim.EntryStringString instance = new vim.EntryStringString();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
    /// <summary>
    /// Fills the instance it is given instead of a new one, so any field missing from buffer keeps
    /// its earlier value.
    /// </summary>
    public static vim.EntryStringString Deserialize(byte[] buffer, vim.EntryStringString instance){
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
  
    /// <summary>
    /// Reads keys until ReadByte returns -1, so the message must fill the rest of the stream; any
    /// bytes after it would be read as more fields.
    /// </summary>
    public static vim.EntryStringString Deserialize(System.IO.Stream stream, vim.EntryStringString instance) 
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
      
        switch (keyByte)
        {
          // A key byte is (field << 3) | wire type: 10 = (1 << 3) | 2, field 1 with
          // length-delimited data. A repeated field overwrites the earlier value.
          case 10:
            instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Other keys may span several varint bytes. ReadKey decodes the key from this first
          // byte, and SkipKey moves past its value by wire type. Field number 0 cannot occur in
          // valid protocol buffers data.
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
  
    public static vim.EntryStringString DeserializeLengthDelimited(System.IO.Stream stream, vim.EntryStringString instance) 
    {
      // The body starts after its varint byte length, so adding Position gives the absolute end.
      // Example: prefix 7 read at position 20 leaves Position 21, so limit is 28.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          // The stream ended before limit, so the body is shorter than its prefix said.
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
            case 18:
              instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
          // Stopping exactly on limit leaves the stream at the next item, so callers can read
          // several of these back to back.
          break;
        }
        else
        {
          // A value whose data runs over limit leaves Position past it, and that is rejected here.
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      
      return instance;
    }
  
    public static vim.EntryStringString DeserializeLength(System.IO.Stream stream, int length, vim.EntryStringString instance) 
    {
      // The caller supplies the length and no prefix is read. A length of 0 returns at once, and a
      // negative one throws.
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
            case 10:
              instance.key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
            case 18:
              instance.value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
    /// Null strings are left out, but an empty string is still written as its tag and a zero
    /// length, so it reads back as empty, not null. 18 = (2 &lt;&lt; 3) | 2. group and key0 are
    /// never written.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.EntryStringString instance)
    {
      if (instance.key != null)
      {
        stream.WriteByte(10);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.key));
      }
      
      if (instance.value != null)
      {
        stream.WriteByte(18);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.value));
      }
    }
  
    /// <summary>
    /// An instance with both strings null gives an empty array.
    /// </summary>
    public static byte[] SerializeToBytes(vim.EntryStringString instance)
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
