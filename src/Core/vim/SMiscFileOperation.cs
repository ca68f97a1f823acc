/*
 * Describes one operation on a miscellaneous file (its code, file type, remote flag, single in and
 * out markers, and in and out item lists) and converts it to and from protocol buffers wire
 * format. Every Deserialize entry point first resets the instance with PrepareForRead and then
 * hands each key byte to ReadField. It reads either until the stream ends or, in the
 * length-bounded forms, until ReadUntil reaches a computed limit. Serialize writes the same fields
 * with matching keys, nesting each SMiscFileItem as a length-prefixed block through WriteItem. The
 * callback, flag and project fields after the wire properties are never written or read.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{

    [global::System.Serializable]
    public class SMiscFileOperation
    {
        /// <summary>
        /// Add is 0, the same value PrepareForRead restores before each read.
        /// </summary>
        private vim.SMiscFileOperation.Code _code = vim.SMiscFileOperation.Code.Add;

        [global::System.ComponentModel.DefaultValue(vim.SMiscFileOperation.Code.Add)]
        public vim.SMiscFileOperation.Code code
        {
            get { return _code; }
            set { _code = value; }
        }

        /// <summary>
        /// The named values 0 to 9 are the wire numbers. The aliases after them reuse those
        /// numbers, so aliased names compare equal, and enum formatting in ToString may print any
        /// of the names that share a value.
        /// </summary>
        public enum Code
        {
            Add = 0,
            Delete = 1,
            GetChanges = 2,
            GetInfo = 3,
            Change = 4,
            SetHomeViewpoint = 5,
            AddBatch = 6,
            DeleteBatch = 7,
            HideBatch = 8,
            ChangeBatch = 9,
            // the names 029's MiscFilesWeb uses for these codes
            None = Add, kAdd = Add, Remove = Delete, Request = GetChanges, ViewpointGetChanges = GetInfo,
            ViewpointEdit = Change, kUpdate = Change, ViewpointNew = AddBatch, kAddJsonOnly = AddBatch,
            ViewpointRemoveBatch = DeleteBatch, RemovePack = DeleteBatch, ViewpointEditBatch = ChangeBatch, kUpdateJsonOnly = ChangeBatch,
        }

        /// <summary>
        /// A single nested item under field 2. When null, Serialize omits it and ReadField creates
        /// it on first read; later occurrences of field 2 are merged into that same object.
        /// </summary>
        private vim.SMiscFileItem _in_marker;

        public vim.SMiscFileItem in_marker
        {
            get { return _in_marker; }
            set { _in_marker = value; }
        }

        private vim.SMiscFileItem _out_marker;

        public vim.SMiscFileItem out_marker
        {
            get { return _out_marker; }
            set { _out_marker = value; }
        }

        /// <summary>
        /// PrepareForRead does not reset this, so reading into a reused instance keeps the old
        /// value unless the stream carries field 4.
        /// </summary>
        private bool _remote;

        public bool remote
        {
            get { return _remote; }
            set { _remote = value; }
        }

        private vim.SMiscFileOperation.FileType _type = vim.SMiscFileOperation.FileType.Unknown;

        [global::System.ComponentModel.DefaultValue(vim.SMiscFileOperation.FileType.Unknown)]
        public vim.SMiscFileOperation.FileType type
        {
            get { return _type; }
            set { _type = value; }
        }

        public enum FileType
        {
            Unknown = 0,
            VimTable = 1,
            Screenshot = 2,
            Marker = 3,
            Track = 4,
            Sound = 5,
            Sheets = 6,
            Views = 7,
        }

        /// <summary>
        /// Repeated field 6, where each wire occurrence appends one item. PrepareForRead creates
        /// the list only when it is null, so reading into a reused instance adds to its existing
        /// items.
        /// </summary>
        public global::System.Collections.Generic.List<SMiscFileItem> in_items { get; set; }

        public global::System.Collections.Generic.List<SMiscFileItem> out_items { get; set; }

        /// <summary>
        /// Maps between the two enums purely by numeric value: Sheets (6) becomes whichever member
        /// of the other enum has value 6, and a number with no member passes through unchanged.
        /// </summary>
        public ralveto.Project.FileType fileType { get => (ralveto.Project.FileType)type; set => type = (FileType)value; }

        public override string ToString()
        {
            return string.Format("{0}.{1}", fileType, code);
        }

        // not sent over the net
        public ralveto.ProjectReference projectReference;
        /// <summary>
        /// Neither Serialize nor ReadField handles these callbacks or the flags and references that
        /// follow, so they are lost on a round trip through bytes.
        /// </summary>
        public System.Action<amazon.lib.Result, ralveto.Project.MiscFileItem> answer;
        public System.Action<amazon.lib.ResultInfo, global::System.Collections.Generic.List<ralveto.Project.MiscFileItem>> answerBatch;
        public bool execute;
        public bool noInvokeListeners;

        // used internally
        public ralveto.Project project;
        public SSheets sheets;
        public SViewPoint viewpoint;

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this message alone. Use the
        /// length-delimited form when more data follows.
        /// </summary>
        public static SMiscFileOperation Deserialize(global::System.IO.Stream stream)
        {
            var instance = new SMiscFileOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static SMiscFileOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new SMiscFileOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SMiscFileOperation DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new SMiscFileOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SMiscFileOperation Deserialize(byte[] buffer)
        {
            return Deserialize(buffer, new SMiscFileOperation());
        }

        public static SMiscFileOperation Deserialize(byte[] buffer, SMiscFileOperation instance)
        {
            using (var memory = new global::System.IO.MemoryStream(buffer))
            {
                Deserialize(memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Each pass consumes the first byte of a field key, and ReadField reads the rest of that
        /// field. The message ends only when the stream ends cleanly between fields.
        /// </summary>
        public static SMiscFileOperation Deserialize(global::System.IO.Stream stream, SMiscFileOperation instance)
        {
            PrepareForRead(instance);
            int keyByte;
            while ((keyByte = stream.ReadByte()) != -1)
            {
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static SMiscFileOperation DeserializeLengthDelimited(global::System.IO.Stream stream, SMiscFileOperation instance)
        {
            PrepareForRead(instance);
            // The varint prefix counts bytes after itself. A prefix of 5 read at position 10
            // leaves Position at 11, giving a limit of 16. Reading Position needs a seekable
            // stream.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        public static SMiscFileOperation DeserializeLength(global::System.IO.Stream stream, int length, SMiscFileOperation instance)
        {
            PrepareForRead(instance);
            // The caller supplies the length here, so no prefix is read and the limit is measured
            // from the current position.
            long limit = stream.Position + length;
            ReadUntil(stream, limit, instance);
            return instance;
        }

        /// <summary>
        /// Only code and type are reset, so a message lacking those fields reads as Add and
        /// Unknown. Markers, remote and non-null lists keep their earlier content, so the new data
        /// merges into a reused instance.
        /// </summary>
        private static void PrepareForRead(SMiscFileOperation instance)
        {
            instance.code = Code.Add;
            instance.type = FileType.Unknown;
            if (instance.in_items == null)
                instance.in_items = new global::System.Collections.Generic.List<SMiscFileItem>();
            if (instance.out_items == null)
                instance.out_items = new global::System.Collections.Generic.List<SMiscFileItem>();
        }

        /// <summary>
        /// Stops exactly at limit. Running out of bytes early throws EndOfStreamException, and a
        /// field whose body crosses the limit leaves Position past it, which throws
        /// InvalidOperationException.
        /// </summary>
        private static void ReadUntil(global::System.IO.Stream stream, long limit, SMiscFileOperation instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
        }

        private static void ReadField(global::System.IO.Stream stream, int keyByte, SMiscFileOperation instance)
        {
            // Key bytes follow protocol buffers' (field number << 3) | wire type. So 8 is field 1
            // varint, 18 and 26 are fields 2 and 3 length-delimited, 32 and 40 are fields 4 and 5
            // varint, and 50 and 58 are fields 6 and 7 length-delimited.
            switch (keyByte)
            {
                case 8:
                    // The varint is narrowed to int and cast without checking, so a number with no
                    // named Code is stored as it is rather than rejected.
                    instance.code = (Code)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    if (instance.in_marker == null)
                        instance.in_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
                    else
                        SMiscFileItem.DeserializeLengthDelimited(stream, instance.in_marker);
                    break;
                case 26:
                    if (instance.out_marker == null)
                        instance.out_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
                    else
                        SMiscFileItem.DeserializeLengthDelimited(stream, instance.out_marker);
                    break;
                case 32:
                    instance.remote = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                    break;
                case 40:
                    instance.type = (FileType)(int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    break;
                case 50:
                    instance.in_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
                    break;
                case 58:
                    instance.out_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
                    break;
                default:
                    // Any other byte starts a key not handled above, and ReadKey may read more
                    // bytes for a multi-byte key. SkipKey then discards the field body so unknown
                    // fields are ignored. Field 0 never occurs in valid protocol buffers, so it
                    // signals a corrupt stream.
                    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(global::System.IO.Stream stream, SMiscFileOperation instance)
        {
            // Code, remote and type are written every time, even at their default values, while
            // markers and lists are written only when present. Fields go out in key order.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);
            if (instance.in_marker != null)
                WriteItem(stream, 18, instance.in_marker);
            if (instance.out_marker != null)
                WriteItem(stream, 26, instance.out_marker);
            stream.WriteByte(32);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.remote);
            stream.WriteByte(40);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
            if (instance.in_items != null)
            {
                // Each element becomes its own field-6 entry, which matches the reader appending
                // one item per occurrence. An empty list writes nothing.
                foreach (var item in instance.in_items)
                    WriteItem(stream, 50, item);
            }
            if (instance.out_items != null)
            {
                foreach (var item in instance.out_items)
                    WriteItem(stream, 58, item);
            }
        }

        private static void WriteItem(global::System.IO.Stream stream, byte keyByte, SMiscFileItem item)
        {
            stream.WriteByte(keyByte);
            // The item goes to a scratch buffer first because its byte length must be written
            // before its bytes. GetBuffer can be longer than the data, so only length bytes are
            // copied. For example, a 3-byte item writes the key, a length of 3, then those 3
            // bytes.
            using (var buffer = new global::System.IO.MemoryStream())
            {
                SMiscFileItem.Serialize(buffer, item);
                uint length = (uint)buffer.Length;
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                stream.Write(buffer.GetBuffer(), 0, (int)length);
            }
        }

        public static byte[] SerializeToBytes(SMiscFileOperation instance)
        {
            using (var memory = new global::System.IO.MemoryStream())
            {
                Serialize(memory, instance);
                // ToArray returns exactly the written bytes, unlike GetBuffer, which may include
                // unused capacity.
                return memory.ToArray();
            }
        }
    }

}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006

// vim: syntax=cs ts=4 sts=4 sw=4 sts=4 et
