/*
 * Holds a project's description (scene list, paths, parameters, scene description, checkout flag
 * and exported identifier) and converts it to and from the protocol buffers wire format using the
 * SilentOrbit ProtocolParser helpers. Serialize writes each set field as a one-byte key followed
 * by its payload. Nested messages are first encoded into a MemoryStream so that their length can
 * be written ahead of them. The Deserialize overloads share one key-dispatch loop in three forms:
 * read to end of stream, read a varint length prefix and stop there, or stop after a caller-given
 * length.
 */
namespace vim {

 public class ProjectDef {
  
  /// <summary>
  /// Repeated field 1. Each element goes on the wire as its own keyed, length-prefixed message, and
  /// reading appends to the list rather than replacing it.
  /// </summary>
  public global::System.Collections.Generic.List<CadVimedScene> scenes { get; set; }

  public string project_path { get; set; }

  public ProjectParams prms { get; set; }

  public string project_root_path { get; set; }

  public string viewer_scene_def_name { get; set; }

  public SceneDescContent scene_desc { get; set; }

  /// <summary>
  /// Field 8 is a varint and has no null state, so Serialize writes it every time, false included.
  /// </summary>
  public bool checkout { get; set; }

  public string exported_cad_guid { get; set; }

  public string viewer_prop_db_path { get; set; }

  /// <summary>
  /// Writes fields in ascending field-number order. Null reference fields are left out entirely, so
  /// a reader merging into an existing instance keeps whatever value that instance already had for
  /// them.
  /// </summary>
  public static void Serialize(global::System.IO.Stream stream, ProjectDef instance)
  {
   if(instance.scenes != null)
   {
    foreach(var elem in instance.scenes)
    {
     // Field 1 with wire type 2 (length-delimited) encodes as (1 << 3) | 2, the single byte 10
     // that the readers below match on.
     global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteKey(stream, new global::SilentOrbit.ProtocolBuffers.Key(1, global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited));
     // The nested message goes to a scratch buffer first because its byte length must precede it
     // on the wire and is not known until it has been encoded.
     using (var memStream = new global::System.IO.MemoryStream())
     {
      global::vim.CadVimedScene.Serialize(memStream, elem);
      uint msgLength = (uint) memStream.Length;
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
      // GetBuffer exposes the backing array, which can be longer than the written data, so only
      // msgLength bytes are copied out.
      stream.Write(memStream.GetBuffer(), 0, (int)msgLength);
     }
    }
   }

  
   if(instance.project_path != null)
   {
    // 18 is (2 << 3) | 2, meaning field 2 and length-delimited. The string is written as a varint
    // byte count followed by its UTF-8 bytes.
    stream.WriteByte(18);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.project_path));
   }

  
   if(instance.prms != null)
   {
    stream.WriteByte(26);
    using (var memStream = new global::System.IO.MemoryStream())
    {
     global::vim.ProjectParams.Serialize(memStream, instance.prms);
     uint msgLength = (uint) memStream.Length;
     global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
     stream.Write(memStream.GetBuffer(), 0, (int)msgLength);
    }
   }

  
   if(instance.project_root_path != null)
   {
    stream.WriteByte(34);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.project_root_path));
   }

  
   if(instance.viewer_scene_def_name != null)
   {
    stream.WriteByte(42);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.viewer_scene_def_name));
   }

  
   if(instance.scene_desc != null)
   {
    stream.WriteByte(50);
    using (var memStream = new global::System.IO.MemoryStream())
    {
     global::vim.SceneDescContent.Serialize(memStream, instance.scene_desc);
     uint msgLength = (uint) memStream.Length;
     global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
     stream.Write(memStream.GetBuffer(), 0, (int)msgLength);
    }
   }

  
   {
    // 64 is (8 << 3) | 0, meaning field 8 with the varint wire type, so the bool takes one byte
    // after the key.
    stream.WriteByte(64);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.checkout);
   }

  
   if(instance.exported_cad_guid != null)
   {
    // 74 is (9 << 3) | 2 and 82 below is (10 << 3) | 2. Both fit in a one-byte key, as every field
    // number below 16 does.
    stream.WriteByte(74);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.exported_cad_guid));
   }

  
   if(instance.viewer_prop_db_path != null)
   {
    stream.WriteByte(82);
    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.viewer_prop_db_path));
   }

  }


  /// <summary>
  /// Encodes into a growable in-memory stream and returns a copy of exactly the written bytes.
  /// </summary>
  public static byte[] SerializeToBytes(ProjectDef instance)
  {
   using (var ms = new global::System.IO.MemoryStream())
   {
    global::vim.ProjectDef.Serialize(ms, instance);
    return ms.ToArray();
   }
  }

  /// <summary>
  /// Expects the message to fill the stream to its end. For a message embedded among other data,
  /// use the length-delimited or length-bounded forms.
  /// </summary>
  public static ProjectDef Deserialize(global::System.IO.Stream stream)
  {
   ProjectDef instance = new ProjectDef();
   Deserialize(stream, instance);
   return instance;
  }

  public static ProjectDef DeserializeLengthDelimited(global::System.IO.Stream stream)
  {
   ProjectDef instance = new ProjectDef();
   DeserializeLengthDelimited(stream, instance);
   return instance;
  }

  public static ProjectDef DeserializeLength(global::System.IO.Stream stream, int length)
  {
   ProjectDef instance = new ProjectDef();
   DeserializeLength(stream, length, instance);
   return instance;
  }

  public static ProjectDef Deserialize(byte[] buffer)
  {
   ProjectDef instance = new ProjectDef();
   using (var ms = new global::System.IO.MemoryStream(buffer))
    Deserialize(ms, instance);
   return instance;
  }

  public static ProjectDef Deserialize(byte[] buffer, ProjectDef instance)
  {
   using (var ms = new global::System.IO.MemoryStream(buffer))
    Deserialize(ms, instance);
   return instance;
  }

  /// <summary>
  /// Stops only at end of stream, so any bytes after the message would be decoded as more of its
  /// fields.
  /// </summary>
  public static ProjectDef Deserialize(global::System.IO.Stream stream, global::vim.ProjectDef instance)
  {
   // The list is created up front so that the field 1 case can append without a null check, even
   // when the input holds no scenes.
   if(instance.scenes == null)
    instance.scenes = new global::System.Collections.Generic.List<CadVimedScene>();

  
   while (true)
   {
    int keyByte = stream.ReadByte();
    // End of stream is the normal end of a top-level message, so a clean EOF between fields ends
    // the loop without error.
    if (keyByte == -1)
     break;


    // Each case matches the exact one-byte key that Serialize writes. A field sent with a
    // different wire type falls through to default.
    switch (keyByte)
    {
     case 10:
      
      instance.scenes.Add(global::vim.CadVimedScene.DeserializeLengthDelimited(stream));
      continue;
     case 18:
      
      // Scalar fields are overwritten, so if a key repeats, the last value read wins.
      instance.project_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 26:
      
      // A repeated field 3 merges into the existing parameters object instead of replacing it,
      // which follows protocol buffers merge rules for embedded messages.
      if(instance.prms == null)
       instance.prms = ProjectParams.DeserializeLengthDelimited(stream);
      else
       global::vim.ProjectParams.DeserializeLengthDelimited(stream, instance.prms);
      continue;
     case 34:
      
      instance.project_root_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 42:
      
      instance.viewer_scene_def_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 50:
      
      if(instance.scene_desc == null)
       instance.scene_desc = global::vim.SceneDescContent.DeserializeLengthDelimited(stream);
      else
       global::vim.SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc);
      continue;
     case 64:
      
      instance.checkout = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
      continue;
     case 74:
      
      instance.exported_cad_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 82:
      
      instance.viewer_prop_db_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     default:

      // Any key not matched above is decoded here from the byte already read plus any continuation
      // bytes.
      global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
      // Field number 0 is never valid in the wire format, so seeing it means the reader has lost
      // its place in the stream.
      if (key.Field == 0)
       throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");

      // Unmatched fields are skipped according to their wire type, so data that carries extra
      // fields can still be read.
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      continue;
    }
   }
  
   return instance;
  }

  /// <summary>
  /// Reads a varint length prefix, then decodes fields until exactly that many bytes have been
  /// consumed. The stream must support Position.
  /// </summary>
  public static ProjectDef DeserializeLengthDelimited(global::System.IO.Stream stream, ProjectDef instance)
  {
   if(instance.scenes == null)
    instance.scenes = new global::System.Collections.Generic.List<CadVimedScene>();

  
   long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
   // Turns the length into an absolute end position. For example, a prefix of 20 with Position at
   // 101 after reading it gives a limit of 121.
   limit += stream.Position;

   while (true)
   {
    // Landing exactly on the limit ends the message. Going past it means a field's payload crossed
    // the boundary, and that is raised as an error instead of being accepted.
    if (stream.Position >= limit)
    {
     if (stream.Position == limit)
      break;
     else
      throw new global::System.InvalidOperationException(@"Read past max limit");
    }

    int keyByte = stream.ReadByte();
    // Inside a bounded message, EOF before the limit means the data is truncated, so this throws
    // rather than ending quietly.
    if (keyByte == -1)
     throw new global::System.IO.EndOfStreamException();


    switch (keyByte)
    {
     case 10:
      
      instance.scenes.Add(global::vim.CadVimedScene.DeserializeLengthDelimited(stream));
      continue;
     case 18:
      
      instance.project_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 26:
      
      if(instance.prms == null)
       instance.prms = ProjectParams.DeserializeLengthDelimited(stream);
      else
       global::vim.ProjectParams.DeserializeLengthDelimited(stream, instance.prms);
      continue;
     case 34:
      
      instance.project_root_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 42:
      
      instance.viewer_scene_def_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 50:
      
      if(instance.scene_desc == null)
       instance.scene_desc = global::vim.SceneDescContent.DeserializeLengthDelimited(stream);
      else
       global::vim.SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc);
      continue;
     case 64:
      
      instance.checkout = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
      continue;
     case 74:
      
      instance.exported_cad_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 82:
      
      instance.viewer_prop_db_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     default:

      global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0)
       throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");

      global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      continue;
    }
   }
  
   return instance;
  }

  /// <summary>
  /// Runs the same loop as the length-delimited reader, but the byte count comes from the caller,
  /// for cases where the prefix has already been read.
  /// </summary>
  public static ProjectDef DeserializeLength(global::System.IO.Stream stream, int length, ProjectDef instance)
  {
   if(instance.scenes == null)
    instance.scenes = new global::System.Collections.Generic.List<CadVimedScene>();

  
   // Position is taken before any reading, so the limit marks the end of length bytes counted from
   // the current position.
   long limit = stream.Position + length;
   while (true)
   {
    if (stream.Position >= limit)
    {
     if (stream.Position == limit)
      break;
     else
      throw new global::System.InvalidOperationException(@"Read past max limit");
    }

    int keyByte = stream.ReadByte();
    if (keyByte == -1)
     throw new global::System.IO.EndOfStreamException();


    switch (keyByte)
    {
     case 10:
      
      instance.scenes.Add(global::vim.CadVimedScene.DeserializeLengthDelimited(stream));
      continue;
     case 18:
      
      instance.project_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 26:
      
      if(instance.prms == null)
       instance.prms = ProjectParams.DeserializeLengthDelimited(stream);
      else
       global::vim.ProjectParams.DeserializeLengthDelimited(stream, instance.prms);
      continue;
     case 34:
      
      instance.project_root_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 42:
      
      instance.viewer_scene_def_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 50:
      
      if(instance.scene_desc == null)
       instance.scene_desc = global::vim.SceneDescContent.DeserializeLengthDelimited(stream);
      else
       global::vim.SceneDescContent.DeserializeLengthDelimited(stream, instance.scene_desc);
      continue;
     case 64:
      
      instance.checkout = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
      continue;
     case 74:
      
      instance.exported_cad_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     case 82:
      
      instance.viewer_prop_db_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
      continue;
     default:

      global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0)
       throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");

      global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
      continue;
    }
   }
  
   return instance;
  }
}
}
