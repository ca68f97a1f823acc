/*
 * Follows the same protocol buffers serializer pattern as the others but knows no
 * SMiscFileOperation fields. Every deserialize loop decodes each key, rejects field number 0 and
 * skips the value. Reading therefore only checks and consumes the input, and hands back the
 * instance unchanged. Serialize writes nothing, so SerializeToBytes always returns an empty array.
 */
namespace vim {

  #region Serializer

  public static class SMiscFileOperationSerializer {
    public static vim.SMiscFileOperation Deserialize(System.IO.Stream stream){
      vim.SMiscFileOperation instance = new vim.SMiscFileOperation();
      Deserialize(stream, instance);
      return instance;
    }
  
    public static vim.SMiscFileOperation DeserializeLengthDelimited(System.IO.Stream stream){
      vim.SMiscFileOperation instance = new vim.SMiscFileOperation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
  
    public static vim.SMiscFileOperation DeserializeLength(System.IO.Stream stream, int length){
      vim.SMiscFileOperation instance = new vim.SMiscFileOperation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
  
    public static vim.SMiscFileOperation Deserialize(byte[] buffer){
      vim.SMiscFileOperation instance = new vim.SMiscFileOperation();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
    /// <summary>
    /// The passed instance is returned untouched, since no field is ever assigned.
    /// </summary>
    public static vim.SMiscFileOperation Deserialize(byte[] buffer, vim.SMiscFileOperation instance){
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
  
    /// <summary>
    /// Consumes keys until ReadByte returns -1. The switch has only a default branch, so every
    /// field is skipped.
    /// </summary>
    public static vim.SMiscFileOperation Deserialize(System.IO.Stream stream, vim.SMiscFileOperation instance) 
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
      
        switch (keyByte)
        {
          default:
          {
            // ReadKey finishes a key that may take several varint bytes, starting from the byte
            // already read. SkipKey then reads past the value using the key's wire type.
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
  
    public static vim.SMiscFileOperation DeserializeLengthDelimited(System.IO.Stream stream, vim.SMiscFileOperation instance) 
    {
      // The varint prefix gives the body size, and limit is the absolute position where it ends.
      // Example: prefix 5 read at position 10 leaves Position 11, so limit is 16.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte)
          {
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
          // Ending exactly at limit leaves the stream on whatever follows.
          break;
        }
        else
        {
          // A skipped value reaching beyond limit means the prefix and the contents disagree.
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      
      return instance;
    }
  
    public static vim.SMiscFileOperation DeserializeLength(System.IO.Stream stream, int length, vim.SMiscFileOperation instance) 
    {
      // The caller's length replaces the prefix. A length of 0 returns at once without reading,
      // and a negative length puts limit behind Position, which throws.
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
    /// Writes nothing, so reading the empty output back gives a default instance.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.SMiscFileOperation instance)
    {
    }
  
    public static byte[] SerializeToBytes(vim.SMiscFileOperation instance)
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
