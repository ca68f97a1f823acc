/*
 * Reads and writes an ObjectDescripData as a protocol buffers message whose one known field,
 * number 1, repeats once per description. Each occurrence carries an EntryStringString with its
 * own length prefix, handed to EntryStringStringSerializer. The three deserialize loops differ
 * only in where they stop: end of stream, a length prefix read first, or a length the caller
 * gives. Decoded entries are appended, so reading into an existing instance adds to its list
 * instead of replacing it.
 */
using System.Collections.Generic;

namespace vim {

  #region Serializer

  public static class ObjectDescripDataSerializer {
    public static vim.ObjectDescripData Deserialize(System.IO.Stream stream){
      vim.ObjectDescripData instance = new vim.ObjectDescripData();
      Deserialize(stream, instance);
      return instance;
    }
  
    public static vim.ObjectDescripData DeserializeLengthDelimited(System.IO.Stream stream){
      vim.ObjectDescripData instance = new vim.ObjectDescripData();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
  
    public static vim.ObjectDescripData DeserializeLength(System.IO.Stream stream, int length){
      vim.ObjectDescripData instance = new vim.ObjectDescripData();
      DeserializeLength(stream, length, instance);
      return instance;
    }
  
    public static vim.ObjectDescripData Deserialize(byte[] buffer){
      vim.ObjectDescripData instance = new vim.ObjectDescripData();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
    public static vim.ObjectDescripData Deserialize(byte[] buffer, vim.ObjectDescripData instance){
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
  
  
    public static vim.ObjectDescripData Deserialize(System.IO.Stream stream, vim.ObjectDescripData instance) 
    {
      // The list is created before reading, so a message with no entries still yields an empty
      // list, not null.
      if(instance.descriptions == null)
        instance.descriptions = new List<vim.EntryStringString>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
      
        switch (keyByte)
        {
          // Tag 10 is field 1 with length-delimited data. The nested reader takes the entry's own
          // prefix and stops exactly at its end, which leaves the stream on the next outer key.
          case 10:
            instance.descriptions.Add(vim.EntryStringStringSerializer.DeserializeLengthDelimited(stream));
            continue;
          default:
          {
            // The key is decoded from this first byte and its value skipped by wire type, so
            // unknown fields are ignored. A field number of 0 marks the input as corrupt.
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
  
    public static vim.ObjectDescripData DeserializeLengthDelimited(System.IO.Stream stream, vim.ObjectDescripData instance) 
    {
      if(instance.descriptions == null)
        instance.descriptions = new List<vim.EntryStringString>();
      // Example: an outer prefix of 30 read at position 0 takes one byte, so limit becomes 31 and
      // the nested entries must end exactly there.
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
            case 10:
              instance.descriptions.Add(vim.EntryStringStringSerializer.DeserializeLengthDelimited(stream));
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
          // A nested entry that runs past the outer limit is caught here once control returns to
          // this loop.
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      
      return instance;
    }
  
    public static vim.ObjectDescripData DeserializeLength(System.IO.Stream stream, int length, vim.ObjectDescripData instance) 
    {
      if(instance.descriptions == null)
        instance.descriptions = new List<vim.EntryStringString>();
      // No prefix is read; limit is the caller's length counted from the current position.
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
              instance.descriptions.Add(vim.EntryStringStringSerializer.DeserializeLengthDelimited(stream));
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
    /// Null descriptions writes nothing, which reads back as an empty list.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.ObjectDescripData instance)
    {
      if(instance.descriptions != null)
      {
        foreach(var element in instance.descriptions)
        {
          stream.WriteByte(10);
          // Each entry is written to a scratch stream first, because its length must come before
          // it. GetBuffer may hold spare capacity, so only msLength2 bytes are copied.
          using (var ms = new System.IO.MemoryStream())
          {
            vim.EntryStringStringSerializer.Serialize(ms, element);
            uint msLength2 = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength2);
            stream.Write(ms.GetBuffer(), 0, (int)msLength2);
          }
        }
      }
    }
  
    /// <summary>
    /// Null or empty descriptions produce an empty array.
    /// </summary>
    public static byte[] SerializeToBytes(vim.ObjectDescripData instance)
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
