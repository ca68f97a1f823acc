/*
 * Defines one message type and its nested SProgress, with code to read and write them in the
 * protocol buffers wire format through ProtocolParser. The message carries paths, a result code, a
 * command code, integer flags, an optional progress report, a camera and other nested parts.
 * Serialize writes fields in ascending field-number order and frames each nested part with a
 * varint length taken from a scratch MemoryStream. The three readers share one field switch and
 * differ only in where they stop: at end of stream, after a varint length prefix, or after a
 * length the caller gives. Every reader first resets res and code, then overwrites scalars and
 * merges nested messages into objects already present, so one instance can be filled again from
 * new data.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vim
{
  /// <summary>
  /// Each field has a number from 1 to 16. The one-byte cases in the readers are (field &lt;&lt; 3)
  /// | wire type. For example, 10 is field 1 with wire type 2 (length-delimited), and 40 is field 5
  /// with wire type 0 (varint).
  /// </summary>
  public class SSaveVimProj
  {
    /// <summary>
    /// Values travel as plain varints and are cast back without a range check, so a number outside
    /// this list still lands in res. The trailing names reuse the values of Cancelled, UnknownError
    /// and DeserializeError, so a value read from the data compares equal under either name.
    /// </summary>
    public enum ResultCode
    {
      Ok = 0,
      IOError = 1,
      UnauthorizedAccess = 2,
      UnknownError = 3,
      DeserializeError = 4,
      Cancelled = 5,
      Skip = 6,
      // 025's names (Belbevik's pipe)
      UserCanceled = Cancelled, DataError = UnknownError, ParseError = DeserializeError
    }

    /// <summary>
    /// Sent in the code field. Several uppercase names alias existing members: EXPORT_PROJECT
    /// equals DoImport (4) and SEND_PROGRESS equals Progress (7). QUIT and OPEN_PROJECT_FROM_VIM
    /// add the new values 10 and 11.
    /// </summary>
    public enum Code
    {
      Save = 0,
      ShowExportWindow = 1,
      CheckConvert = 2,
      SplitVimed = 3,
      DoImport = 4,
      DoConvert = 5,
      OpenProject = 6,
      Progress = 7,
      DoEdit = 8,
      AnswerRequest = 9,
      // 025's names (Belbevik's pipe); the host's quit and its open of a .vim file
      SAVE_PROJECT_INFO = Save, SPLIT_VIMED = SplitVimed, EXPORT_PROJECT = DoImport, OPEN_PROJECT = OpenProject, SEND_PROGRESS = Progress, EDIT_PROJECT = DoEdit,
      QUIT = 10, OPEN_PROJECT_FROM_VIM = 11
    }

    /// <summary>
    /// Members are distinct powers of two, so they can be combined with bitwise OR into one number;
    /// for example, Sheets | Convert gives 9.
    /// </summary>
    public enum Flags
    {
      None = 0,
      Sheets = 1,
      RunLighter = 2,
      OverwriteScene = 4,
      Convert = 8,
      NoConvertViewer = 16,
      CheckFarScene = 32
    }

    /// <summary>
    /// Field 1 (key 10). It is written only when not null, as UTF-8 bytes behind a byte-count
    /// prefix.
    /// </summary>
    public string projectPath { get; set; }
    public string origFilePath { get; set; }
    /// <summary>
    /// Field 3 (key 26). When it is present on read, it is merged into an existing object rather
    /// than replacing it.
    /// </summary>
    public SPlanesExport planesExp { get; set; }
    public vim.SiteLocation siteLocation { get; set; }
    /// <summary>
    /// Field 5 (key 40). It is always written, even when it is Ok. Every reader resets it to Ok
    /// first, so a message without this field reads as Ok.
    /// </summary>
    public SSaveVimProj.ResultCode res { get; set; }
    public string ErrorMessage { get; set; }
    public string workingFloder { get; set; }
    /// <summary>
    /// Field 8 (key 64). It is always written and reset to Save (0) before each read.
    /// </summary>
    public SSaveVimProj.Code code { get; set; }
    /// <summary>
    /// Field 9 (key 72). It is always written but not reset before a read, so a reused instance
    /// keeps its old value when the field is absent. A negative value is sign-extended when cast to
    /// ulong and goes out as a ten-byte varint; the (int) cast on read truncates it back, so -1
    /// round-trips as -1.
    /// </summary>
    public int out_flags { get; set; }
    public string sourceId { get; set; }
    public ProjectDef project_def { get; set; }
    public ExportArgs export_args { get; set; }
    /// <summary>
    /// Field 13 (key 104). It is written and read like out_flags: always written, cast through
    /// ulong, and not reset before a read.
    /// </summary>
    public int res2 { get; set; }
    public string bucketName { get; set; }
    /// <summary>
    /// Field 15 (key 122). Holds the nested SProgress message and is written only when not null.
    /// </summary>
    public SSaveVimProj.SProgress progress { get; set; }
    /// <summary>
    /// Field 16 is the only field whose key needs two bytes (130, 1). Readers therefore reach it
    /// through the default branch, not through a one-byte case.
    /// </summary>
    public vim.CameraTransform camera { get; set; }

    /// <summary>
    /// Reads until the stream reports end of data, so the stream must hold this message and nothing
    /// after it.
    /// </summary>
    public static SSaveVimProj Deserialize(Stream stream)
    {
      SSaveVimProj instance = new SSaveVimProj();
      vim.SSaveVimProj.Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint length prefix before the fields, which lets the message sit inside a larger
    /// stream.
    /// </summary>
    public static SSaveVimProj DeserializeLengthDelimited(Stream stream)
    {
      SSaveVimProj instance = new SSaveVimProj();
      vim.SSaveVimProj.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// The caller supplies the byte count instead of a prefix being read from the stream.
    /// </summary>
    public static SSaveVimProj DeserializeLength(Stream stream, int length)
    {
      SSaveVimProj instance = new SSaveVimProj();
      vim.SSaveVimProj.DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// Treats the whole buffer as one message and disposes the wrapping MemoryStream once parsing
    /// ends.
    /// </summary>
    public static SSaveVimProj Deserialize(byte[] buffer)
    {
      SSaveVimProj instance = new SSaveVimProj();
      using (MemoryStream ms = new MemoryStream(buffer))
        vim.SSaveVimProj.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Merges the buffer's fields into the given instance and returns that same instance.
    /// </summary>
    public static SSaveVimProj Deserialize(byte[] buffer, SSaveVimProj instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        return vim.SSaveVimProj.Deserialize(ms, instance);
    }

    /// <summary>
    /// Unbounded reader. A field missing from the data leaves the instance's current value, except
    /// res and code, which are reset first. If a scalar field appears twice, the later value wins.
    /// </summary>
    public static SSaveVimProj Deserialize(Stream stream, SSaveVimProj instance)
    {
      instance.res = SSaveVimProj.ResultCode.Ok;
      instance.code = SSaveVimProj.Code.Save;
      int keyByte;
      // ReadByte returns -1 only at end of stream, and this is the loop's only normal exit.
      while ((keyByte = stream.ReadByte()) != -1)
      {
        switch (keyByte)
        {
          case 10:
            instance.projectPath = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.origFilePath = ProtocolParser.ReadString(stream);
            continue;
          case 26:
            // The null check chooses between allocating a new nested object and merging into the
            // one already set, so earlier values survive unless the data overrides them.
            if (instance.planesExp == null)
              instance.planesExp = SPlanesExport.DeserializeLengthDelimited(stream);
            else
              SPlanesExport.DeserializeLengthDelimited(stream, instance.planesExp);
            continue;
          case 34:
            if (instance.siteLocation == null)
              instance.siteLocation = vim.SiteLocationSerializer.DeserializeLengthDelimited(stream);
            else
              vim.SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
            continue;
          case 40:
            // The varint is cast straight to the enum with no validation.
            instance.res = (SSaveVimProj.ResultCode) ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.ErrorMessage = ProtocolParser.ReadString(stream);
            continue;
          case 58:
            instance.workingFloder = ProtocolParser.ReadString(stream);
            continue;
          case 64:
            instance.code = (SSaveVimProj.Code) ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.out_flags = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 82:
            instance.sourceId = ProtocolParser.ReadString(stream);
            continue;
          case 90:
            if (instance.project_def == null)
              instance.project_def = ProjectDef.DeserializeLengthDelimited(stream);
            else
              ProjectDef.DeserializeLengthDelimited(stream, instance.project_def);
            continue;
          case 98:
            if (instance.export_args == null)
              instance.export_args = ExportArgs.DeserializeLengthDelimited(stream);
            else
              ExportArgs.DeserializeLengthDelimited(stream, instance.export_args);
            continue;
          case 104:
            instance.res2 = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 114:
            instance.bucketName = ProtocolParser.ReadString(stream);
            continue;
          case 122:
            if (instance.progress == null)
              instance.progress = SSaveVimProj.SProgress.DeserializeLengthDelimited(stream);
            else
              SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance.progress);
            continue;
          // Any key that is not one of the single bytes above lands here. This covers multi-byte
          // keys such as field 16, and known field numbers with an unexpected wire type, such as
          // byte 8 (field 1, varint), which the inner default then skips.
          default:
            // The first key byte has already been consumed, so it is passed in for ReadKey to
            // finish decoding the varint key.
            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
            switch (key.Field)
            {
              // Field number 0 is not valid in the format, so reading it means the stream is
              // misaligned or corrupt.
              case 0:
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              // Field 16 is the camera, and only the length-delimited wire type takes the parsing
              // path below.
              case 16:
                if (key.WireType != Wire.LengthDelimited)
                  break;
                if (instance.camera == null)
                {
                  instance.camera = vim.CameraTransform.DeserializeLengthDelimited(stream);
                  continue;
                }
                vim.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                continue;
              // Any other field number is skipped according to its wire type, so unknown fields do
              // not stop parsing.
              default:
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Reads a varint length first and stops at Position + length, so the stream must support
    /// Position. For example, a one-byte prefix of 12 at Position 100 leaves Position at 101,
    /// giving a limit of 113.
    /// </summary>
    public static SSaveVimProj DeserializeLengthDelimited(Stream stream, SSaveVimProj instance)
    {
      instance.res = SSaveVimProj.ResultCode.Ok;
      instance.code = SSaveVimProj.Code.Save;
      long messageLength = (long) ProtocolParser.ReadUInt32(stream);
      long limit = stream.Position + messageLength;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        // In a bounded reader, running out of bytes before the limit is an error rather than a
        // normal stop.
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.projectPath = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.origFilePath = ProtocolParser.ReadString(stream);
            continue;
          case 26:
            if (instance.planesExp == null)
              instance.planesExp = SPlanesExport.DeserializeLengthDelimited(stream);
            else
              SPlanesExport.DeserializeLengthDelimited(stream, instance.planesExp);
            continue;
          case 34:
            if (instance.siteLocation == null)
              instance.siteLocation = vim.SiteLocationSerializer.DeserializeLengthDelimited(stream);
            else
              vim.SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
            continue;
          case 40:
            instance.res = (SSaveVimProj.ResultCode) ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.ErrorMessage = ProtocolParser.ReadString(stream);
            continue;
          case 58:
            instance.workingFloder = ProtocolParser.ReadString(stream);
            continue;
          case 64:
            instance.code = (SSaveVimProj.Code) ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.out_flags = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 82:
            instance.sourceId = ProtocolParser.ReadString(stream);
            continue;
          case 90:
            if (instance.project_def == null)
              instance.project_def = ProjectDef.DeserializeLengthDelimited(stream);
            else
              ProjectDef.DeserializeLengthDelimited(stream, instance.project_def);
            continue;
          case 98:
            if (instance.export_args == null)
              instance.export_args = ExportArgs.DeserializeLengthDelimited(stream);
            else
              ExportArgs.DeserializeLengthDelimited(stream, instance.export_args);
            continue;
          case 104:
            instance.res2 = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 114:
            instance.bucketName = ProtocolParser.ReadString(stream);
            continue;
          case 122:
            if (instance.progress == null)
              instance.progress = SSaveVimProj.SProgress.DeserializeLengthDelimited(stream);
            else
              SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance.progress);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if (key.WireType != Wire.LengthDelimited)
                  break;
                if (instance.camera == null)
                {
                  instance.camera = vim.CameraTransform.DeserializeLengthDelimited(stream);
                  continue;
                }
                vim.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                continue;
              default:
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
            continue;
        }
      }
      // The loop also ends when a field's bytes carry Position beyond the limit. That case is
      // rejected here instead of quietly eating into whatever follows.
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Same bounds check as DeserializeLengthDelimited, but the length comes from the caller, so no
    /// prefix is read and the limit starts at the current Position.
    /// </summary>
    public static SSaveVimProj DeserializeLength(Stream stream, int length, SSaveVimProj instance)
    {
      instance.res = SSaveVimProj.ResultCode.Ok;
      instance.code = SSaveVimProj.Code.Save;
      long messageLength = (long) length;
      long limit = stream.Position + messageLength;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.projectPath = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.origFilePath = ProtocolParser.ReadString(stream);
            continue;
          case 26:
            if (instance.planesExp == null)
              instance.planesExp = SPlanesExport.DeserializeLengthDelimited(stream);
            else
              SPlanesExport.DeserializeLengthDelimited(stream, instance.planesExp);
            continue;
          case 34:
            if (instance.siteLocation == null)
              instance.siteLocation = vim.SiteLocationSerializer.DeserializeLengthDelimited(stream);
            else
              vim.SiteLocationSerializer.DeserializeLengthDelimited(stream, instance.siteLocation);
            continue;
          case 40:
            instance.res = (SSaveVimProj.ResultCode) ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.ErrorMessage = ProtocolParser.ReadString(stream);
            continue;
          case 58:
            instance.workingFloder = ProtocolParser.ReadString(stream);
            continue;
          case 64:
            instance.code = (SSaveVimProj.Code) ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.out_flags = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 82:
            instance.sourceId = ProtocolParser.ReadString(stream);
            continue;
          case 90:
            if (instance.project_def == null)
              instance.project_def = ProjectDef.DeserializeLengthDelimited(stream);
            else
              ProjectDef.DeserializeLengthDelimited(stream, instance.project_def);
            continue;
          case 98:
            if (instance.export_args == null)
              instance.export_args = ExportArgs.DeserializeLengthDelimited(stream);
            else
              ExportArgs.DeserializeLengthDelimited(stream, instance.export_args);
            continue;
          case 104:
            instance.res2 = (int) ProtocolParser.ReadUInt64(stream);
            continue;
          case 114:
            instance.bucketName = ProtocolParser.ReadString(stream);
            continue;
          case 122:
            if (instance.progress == null)
              instance.progress = SSaveVimProj.SProgress.DeserializeLengthDelimited(stream);
            else
              SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance.progress);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if (key.WireType != Wire.LengthDelimited)
                  break;
                if (instance.camera == null)
                {
                  instance.camera = vim.CameraTransform.DeserializeLengthDelimited(stream);
                  continue;
                }
                vim.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                continue;
              default:
                ProtocolParser.SkipKey(stream, key);
                continue;
            }
            continue;
        }
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Writes fields in ascending field-number order. Strings and nested messages are written only
    /// when not null, while res, code, out_flags and res2 are always written, even when zero.
    /// </summary>
    public static void Serialize(Stream stream, SSaveVimProj instance)
    {
      if (instance.projectPath != null)
      {
        stream.WriteByte(10);
        // WriteBytes puts a varint count of bytes, not characters, before the UTF-8 data; for
        // example, "é" counts as 2.
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.projectPath));
      }
      if (instance.origFilePath != null)
      {
        stream.WriteByte(18);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.origFilePath));
      }
      if (instance.planesExp != null)
      {
        stream.WriteByte(26);
        // The nested message is written to a scratch stream first so its length is known before
        // the prefix. A 7-byte body goes out as 26, 7, then the 7 bytes.
        using (MemoryStream memoryStream = new MemoryStream())
        {
          SPlanesExport.Serialize((Stream) memoryStream, instance.planesExp);
          uint length = (uint) memoryStream.Length;
          ProtocolParser.WriteUInt32(stream, length);
          // GetBuffer returns the internal array, which may be longer than the data, so only
          // length bytes are copied out.
          stream.Write(memoryStream.GetBuffer(), 0, (int) length);
        }
      }
      if (instance.siteLocation != null)
      {
        stream.WriteByte(34);
        using (MemoryStream memoryStream = new MemoryStream())
        {
          vim.SiteLocationSerializer.Serialize((Stream) memoryStream, instance.siteLocation);
          uint length = (uint) memoryStream.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(memoryStream.GetBuffer(), 0, (int) length);
        }
      }
      // Written unconditionally, so an Ok result still costs two bytes (40, 0).
      stream.WriteByte(40);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.res);
      if (instance.ErrorMessage != null)
      {
        stream.WriteByte(50);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ErrorMessage));
      }
      if (instance.workingFloder != null)
      {
        stream.WriteByte(58);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.workingFloder));
      }
      stream.WriteByte(64);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.code);
      stream.WriteByte(72);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.out_flags);
      if (instance.sourceId != null)
      {
        stream.WriteByte(82);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.sourceId));
      }
      if (instance.project_def != null)
      {
        stream.WriteByte(90);
        using (MemoryStream memoryStream = new MemoryStream())
        {
          ProjectDef.Serialize((Stream) memoryStream, instance.project_def);
          uint length = (uint) memoryStream.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(memoryStream.GetBuffer(), 0, (int) length);
        }
      }
      if (instance.export_args != null)
      {
        stream.WriteByte(98);
        using (MemoryStream memoryStream = new MemoryStream())
        {
          ExportArgs.Serialize((Stream) memoryStream, instance.export_args);
          uint length = (uint) memoryStream.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(memoryStream.GetBuffer(), 0, (int) length);
        }
      }
      stream.WriteByte(104);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.res2);
      if (instance.bucketName != null)
      {
        stream.WriteByte(114);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.bucketName));
      }
      if (instance.progress != null)
      {
        stream.WriteByte(122);
        using (MemoryStream memoryStream = new MemoryStream())
        {
          SSaveVimProj.SProgress.Serialize((Stream) memoryStream, instance.progress);
          uint length = (uint) memoryStream.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(memoryStream.GetBuffer(), 0, (int) length);
        }
      }
      // A null camera ends serialization here, since field 16 is the last field written.
      if (instance.camera == null)
        return;
      // This is the two-byte varint key for field 16 with wire type 2. (16 << 3) | 2 = 130 needs a
      // continuation byte: low seven bits 2 with the high bit set gives 130, then 1.
      stream.Write(new byte[2]{ (byte) 130, (byte) 1 }, 0, 2);
      using (MemoryStream memoryStream = new MemoryStream())
      {
        vim.CameraTransform.Serialize((Stream) memoryStream, instance.camera);
        uint length = (uint) memoryStream.Length;
        ProtocolParser.WriteUInt32(stream, length);
        stream.Write(memoryStream.GetBuffer(), 0, (int) length);
      }
    }

    /// <summary>
    /// ToArray returns a copy trimmed to exactly the bytes written.
    /// </summary>
    public static byte[] SerializeToBytes(SSaveVimProj instance)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        vim.SSaveVimProj.Serialize((Stream) ms, instance);
        return ms.ToArray();
      }
    }
    /// <summary>
    /// Nested progress report with three fields. Its key bytes are 13 (field 1, wire type 5, fixed
    /// 32-bit), 18 (field 2, length-delimited) and 24 (field 3, varint).
    /// </summary>
    public class SProgress
    {
      /// <summary>
      /// Field 1. It is always written as four raw bytes after key 13.
      /// </summary>
      public float value { get; set; }

      /// <summary>
      /// Field 2. It is written only when not null.
      /// </summary>
      public string message { get; set; }

      /// <summary>
      /// Field 3. It is always written and reset to Save before each read; value and message are
      /// not reset.
      /// </summary>
      public SSaveVimProj.Code code { get; set; }

      /// <summary>
      /// Reads to the end of the stream, so the stream must hold only this message.
      /// </summary>
      public static SSaveVimProj.SProgress Deserialize(Stream stream)
      {
        SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
        vim.SSaveVimProj.SProgress.Deserialize(stream, instance);
        return instance;
      }

      /// <summary>
      /// This is the overload SSaveVimProj calls for field 15. It reads the length prefix and then
      /// the body.
      /// </summary>
      public static SSaveVimProj.SProgress DeserializeLengthDelimited(Stream stream)
      {
        SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
        vim.SSaveVimProj.SProgress.DeserializeLengthDelimited(stream, instance);
        return instance;
      }

      public static SSaveVimProj.SProgress DeserializeLength(Stream stream, int length)
      {
        SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
        vim.SSaveVimProj.SProgress.DeserializeLength(stream, length, instance);
        return instance;
      }

      public static SSaveVimProj.SProgress Deserialize(byte[] buffer)
      {
        SSaveVimProj.SProgress instance = new SSaveVimProj.SProgress();
        using (MemoryStream ms = new MemoryStream(buffer))
          vim.SSaveVimProj.SProgress.Deserialize(ms, instance);
        return instance;
      }

      public static SSaveVimProj.SProgress Deserialize(byte[] buffer, SSaveVimProj.SProgress instance)
      {
        using (MemoryStream ms = new MemoryStream(buffer))
          return vim.SSaveVimProj.SProgress.Deserialize(ms, instance);
      }

      /// <summary>
      /// The BinaryReader is created without using, because disposing it would by default close the
      /// stream shared with ProtocolParser. Scalar fields absent from the data keep their earlier
      /// values, except code.
      /// </summary>
      public static SSaveVimProj.SProgress Deserialize(Stream stream, SSaveVimProj.SProgress instance)
      {
        BinaryReader binaryReader = new BinaryReader(stream);
        instance.code = SSaveVimProj.Code.Save;
        int keyByte;
        while ((keyByte = stream.ReadByte()) != -1)
        {
          switch (keyByte)
          {
            // Wire type 5 carries a fixed four-byte value, which BinaryReader reads as a
            // little-endian float.
            case 13:
              instance.value = binaryReader.ReadSingle();
              continue;
            case 18:
              instance.message = ProtocolParser.ReadString(stream);
              continue;
            case 24:
              instance.code = (SSaveVimProj.Code) ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              // Only field 0 is rejected. Every other unmatched key is skipped, including field
              // numbers 1 to 3 when they arrive with a different wire type.
              switch (key.Field)
              {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }

      /// <summary>
      /// Bounded reader used for nested reads. It stops at Position + prefix length and throws if a
      /// field runs past that point.
      /// </summary>
      public static SSaveVimProj.SProgress DeserializeLengthDelimited(Stream stream, SSaveVimProj.SProgress instance)
      {
        BinaryReader binaryReader = new BinaryReader(stream);
        instance.code = SSaveVimProj.Code.Save;
        long messageLength = (long) ProtocolParser.ReadUInt32(stream);
        long limit = stream.Position + messageLength;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new EndOfStreamException();
          switch (keyByte)
          {
            case 13:
              instance.value = binaryReader.ReadSingle();
              continue;
            case 18:
              instance.message = ProtocolParser.ReadString(stream);
              continue;
            case 24:
              instance.code = (SSaveVimProj.Code) ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field)
              {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        if (stream.Position != limit)
          throw new InvalidOperationException("Read past max limit");
        return instance;
      }

      /// <summary>
      /// Bounded by a caller-given length instead of a prefix, with the same overrun check.
      /// </summary>
      public static SSaveVimProj.SProgress DeserializeLength(Stream stream, int length, SSaveVimProj.SProgress instance)
      {
        BinaryReader binaryReader = new BinaryReader(stream);
        instance.code = SSaveVimProj.Code.Save;
        long messageLength = (long) length;
        long limit = stream.Position + messageLength;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new EndOfStreamException();
          switch (keyByte)
          {
            case 13:
              instance.value = binaryReader.ReadSingle();
              continue;
            case 18:
              instance.message = ProtocolParser.ReadString(stream);
              continue;
            case 24:
              instance.code = (SSaveVimProj.Code) ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field)
              {
                case 0:
                  throw new IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        if (stream.Position != limit)
          throw new InvalidOperationException("Read past max limit");
        return instance;
      }

      /// <summary>
      /// Writes fields 1, 2 and 3 in order. A zero value still costs five bytes (key 13 plus four
      /// data bytes), and code always costs at least two.
      /// </summary>
      public static void Serialize(Stream stream, SSaveVimProj.SProgress instance)
      {
        BinaryWriter binaryWriter = new BinaryWriter(stream);
        stream.WriteByte(13);
        // BinaryWriter emits the float as four little-endian bytes, which matches the fixed 32-bit
        // wire type declared by key 13. The writer is left undisposed so the target stream stays
        // open.
        binaryWriter.Write(instance.value);
        if (instance.message != null)
        {
          stream.WriteByte(18);
          ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.message));
        }
        stream.WriteByte(24);
        ProtocolParser.WriteUInt64(stream, (ulong) instance.code);
      }

      /// <summary>
      /// Serializes into a fresh MemoryStream and returns a copy holding exactly the written bytes.
      /// </summary>
      public static byte[] SerializeToBytes(SSaveVimProj.SProgress instance)
      {
        using (MemoryStream ms = new MemoryStream())
        {
          vim.SSaveVimProj.SProgress.Serialize((Stream) ms, instance);
          return ms.ToArray();
        }
      }
    }
  }
}
