/*
 * Defines the protocol-buffer messages that carry a relayed web request, a web socket's control
 * traffic, or a form item between processes. Each class pairs a Write that emits every field under
 * a fixed number with a ReadField that switches on the number read from the stream, so the two
 * must list the same numbers and wire types. Strings and byte arrays go length-delimited, while
 * ints, longs, bools and enums go as varints through a ulong. A request and its answer share one
 * message type, so one class travels both ways with different fields filled.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>A header or form value of a relayed web request.</summary>
    public class MsgNameValue : ProtoMessage<MsgNameValue>
    {
        /// <summary>
        /// Fields 1 and 2 on the wire; this pair is nested inside MsgWebRequest as fields 7 and 19.
        /// </summary>
        public string name { get; set; }
        public string value { get; set; }

        /// <summary>
        /// Matches the field number against the ones Write uses and reads that value; for any other
        /// number it returns false without reading from the stream.
        /// </summary>
        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: name = ProtocolParser.ReadString(stream); return true;
                case 2: value = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, name);
            WriteString(stream, 2, value);
        }
    }

    /// <summary>
    /// The viewer's web socket relayed by the ShareGUI (rpcTaskUploaderWebSocket): the first
    /// message opens it (url, proxy, log level, wait time in ticks); control messages then carry
    /// log lines and the open/close events both ways.
    /// </summary>
    public class MsgWebSocket : ProtoMessage<MsgWebSocket>
    {
        /// <summary>
        /// These numeric values travel as field 1, so both sides must agree on them; a message that
        /// never sets field 1 reads as connect, the 0 value.
        /// </summary>
        public enum Code { connect = 0, log = 1, open = 2, close = 3 }

        public Code code { get; set; }
        public string url { get; set; }
        public string proxy_url { get; set; }
        public string proxy_login { get; set; }
        public string proxy_pwd { get; set; }
        public int log_level { get; set; }
        /// <summary>
        /// Carried as a varint through ulong; a long comes back unchanged because the cast back
        /// keeps the same 64 bits.
        /// </summary>
        public long wait_time { get; set; }
        public string log_msg { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                // Any varint value is cast to Code, even one outside the four names.
                case 1: code = (Code)ProtocolParser.ReadUInt64(stream); return true;
                case 2: url = ProtocolParser.ReadString(stream); return true;
                case 3: proxy_url = ProtocolParser.ReadString(stream); return true;
                case 4: proxy_login = ProtocolParser.ReadString(stream); return true;
                case 5: proxy_pwd = ProtocolParser.ReadString(stream); return true;
                case 6: log_level = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 7: wait_time = (long)ProtocolParser.ReadUInt64(stream); return true;
                case 8: log_msg = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, (ulong)code);
            WriteString(stream, 2, url);
            WriteString(stream, 3, proxy_url);
            WriteString(stream, 4, proxy_login);
            WriteString(stream, 5, proxy_pwd);
            // A negative int is sign-extended to 64 bits first, so -1 becomes 18446744073709551615
            // (a ten-byte varint), and the (int) cast on read turns it back into -1.
            WriteVarint(stream, 6, (ulong)log_level);
            WriteVarint(stream, 7, (ulong)wait_time);
            WriteString(stream, 8, log_msg);
        }
    }

    /// <summary>A plain web request done for the viewer (rpcRequestUploaderWebRequestSimple) and its answer.</summary>
    public class MsgWebRequestSimple : ProtoMessage<MsgWebRequestSimple>
    {
        /// <summary>
        /// Url through ContentData (fields 1 to 6) describe the request; ResponceData and
        /// ExceptionMessage (fields 7 and 8) carry the answer.
        /// </summary>
        public string Url { get; set; }
        public bool KeepAlive { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public string ContentType { get; set; }
        public byte[] ContentData { get; set; }
        public byte[] ResponceData { get; set; }
        public string ExceptionMessage { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: Url = ProtocolParser.ReadString(stream); return true;
                // Any non-zero varint reads as true; Write only ever emits 1 or 0.
                case 2: KeepAlive = ProtocolParser.ReadUInt64(stream) != 0; return true;
                case 3: Timeout = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 4: UserAgent = ProtocolParser.ReadString(stream); return true;
                case 5: ContentType = ProtocolParser.ReadString(stream); return true;
                case 6: ContentData = ProtocolParser.ReadBytes(stream); return true;
                case 7: ResponceData = ProtocolParser.ReadBytes(stream); return true;
                case 8: ExceptionMessage = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, Url);
            WriteVarint(stream, 2, KeepAlive ? 1UL : 0UL);
            WriteVarint(stream, 3, (ulong)Timeout);
            WriteString(stream, 4, UserAgent);
            WriteString(stream, 5, ContentType);
            WriteBytes(stream, 6, ContentData);
            WriteBytes(stream, 7, ResponceData);
            WriteString(stream, 8, ExceptionMessage);
        }
    }

    /// <summary>A multipart form item of a relayed web request.</summary>
    public class MsgFormDataItem : ProtoMessage<MsgFormDataItem>
    {
        public string name { get; set; }
        public string filename { get; set; }
        public string content_type { get; set; }
        public string content_file_path { get; set; }
        public byte[] content { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: name = ProtocolParser.ReadString(stream); return true;
                case 2: filename = ProtocolParser.ReadString(stream); return true;
                case 3: content_type = ProtocolParser.ReadString(stream); return true;
                case 4: content_file_path = ProtocolParser.ReadString(stream); return true;
                case 5: content = ProtocolParser.ReadBytes(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, name);
            WriteString(stream, 2, filename);
            WriteString(stream, 3, content_type);
            WriteString(stream, 4, content_file_path);
            WriteBytes(stream, 5, content);
        }
    }

    /// <summary>
    /// A web request done for the viewer (rpcTaskUploaderWebRequest, the editor's server calls)
    /// and its answer: status, type, body (text, file or bytes), headers and error.
    /// </summary>
    public class MsgWebRequest : ProtoMessage<MsgWebRequest>
    {
        /// <summary>
        /// Fields 1 to 10 describe the request and fields 11 to 19 the answer, all in the same
        /// message type.
        /// </summary>
        public string Url { get; set; }
        public string ContentString { get; set; }
        public string ContentFilePath { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public string ResponseFilePath { get; set; }
        /// <summary>
        /// Repeated field 7: one wire entry per header, each one a serialized MsgNameValue.
        /// </summary>
        public List<MsgNameValue> Metadata { get; set; }
        public int Options { get; set; }
        public List<MsgFormDataItem> ContentData { get; set; }
        public bool asResponseStream { get; set; }
        public int ResponseStatusCode { get; set; }
        public string ResponseType { get; set; }
        public string Response { get; set; }
        public int Error { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorInfo { get; set; }
        public int webExceptionStatus { get; set; }
        public byte[] ResponseStream { get; set; }
        public List<MsgNameValue> ResponseMetadata { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: Url = ProtocolParser.ReadString(stream); return true;
                case 2: ContentString = ProtocolParser.ReadString(stream); return true;
                case 3: ContentFilePath = ProtocolParser.ReadString(stream); return true;
                case 4: Timeout = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 5: UserAgent = ProtocolParser.ReadString(stream); return true;
                case 6: ResponseFilePath = ProtocolParser.ReadString(stream); return true;
                // Each occurrence of field 7 appends one entry, and the list is created on the
                // first one, so it stays null when no header arrived.
                case 7: (Metadata = Metadata ?? new List<MsgNameValue>()).Add(MsgNameValue.Deserialize(ProtocolParser.ReadBytes(stream))); return true;
                case 8: Options = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 9: (ContentData = ContentData ?? new List<MsgFormDataItem>()).Add(MsgFormDataItem.Deserialize(ProtocolParser.ReadBytes(stream))); return true;
                case 10: asResponseStream = ProtocolParser.ReadUInt64(stream) != 0; return true;
                case 11: ResponseStatusCode = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 12: ResponseType = ProtocolParser.ReadString(stream); return true;
                case 13: Response = ProtocolParser.ReadString(stream); return true;
                case 14: Error = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 15: ErrorMessage = ProtocolParser.ReadString(stream); return true;
                case 16: ErrorInfo = ProtocolParser.ReadString(stream); return true;
                case 17: webExceptionStatus = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 18: ResponseStream = ProtocolParser.ReadBytes(stream); return true;
                // Same lazy append as field 7, here for the answer's headers.
                case 19: (ResponseMetadata = ResponseMetadata ?? new List<MsgNameValue>()).Add(MsgNameValue.Deserialize(ProtocolParser.ReadBytes(stream))); return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the fields in number order, though ReadField accepts them in any order.
        /// </summary>
        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, Url);
            WriteString(stream, 2, ContentString);
            WriteString(stream, 3, ContentFilePath);
            WriteVarint(stream, 4, (ulong)Timeout);
            WriteString(stream, 5, UserAgent);
            WriteString(stream, 6, ResponseFilePath);
            // A null list writes nothing, and ReadField then leaves it null; entry order is kept
            // because entries are written and appended in sequence.
            if (Metadata != null)
                foreach (var m in Metadata)
                    WriteBytes(stream, 7, MsgNameValue.SerializeToBytes(m));
            WriteVarint(stream, 8, (ulong)Options);
            if (ContentData != null)
                foreach (var item in ContentData)
                    WriteBytes(stream, 9, MsgFormDataItem.SerializeToBytes(item));
            // Bools go as varint 1 or 0.
            WriteVarint(stream, 10, asResponseStream ? 1UL : 0UL);
            WriteVarint(stream, 11, (ulong)ResponseStatusCode);
            WriteString(stream, 12, ResponseType);
            WriteString(stream, 13, Response);
            // A negative Error goes out as a ten-byte varint and reads back as the same value
            // through the (int) cast.
            WriteVarint(stream, 14, (ulong)Error);
            WriteString(stream, 15, ErrorMessage);
            WriteString(stream, 16, ErrorInfo);
            WriteVarint(stream, 17, (ulong)webExceptionStatus);
            WriteBytes(stream, 18, ResponseStream);
            if (ResponseMetadata != null)
                foreach (var m in ResponseMetadata)
                    WriteBytes(stream, 19, MsgNameValue.SerializeToBytes(m));
        }
    }
}
