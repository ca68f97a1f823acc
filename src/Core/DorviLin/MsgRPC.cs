/*
 * Defines the envelope that each RPC step travels in and the progress report a running task sends.
 * MsgRPC names the step by its code and ties it to its call through marker. It also carries a
 * method name, an opaque data payload and a result code. MsgProgress carries a fraction, a text
 * and two counters. Both read and write through the ProtoMessage base.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// One step of an RPC call (see RPC): the call, its answer, task progress, cancel and pipe data.
    /// Fields: 1 code, 2 marker, 3 method, 4 data, 5 result.
    /// </summary>
    public class MsgRPC : ProtoMessage<MsgRPC>
    {
        /// <summary>
        /// These numbers are the wire values of field 1, so an existing member must keep its
        /// number. An unlisted value still casts into Code on read without an error.
        /// </summary>
        public enum Code
        {
            action = 0,
            request = 1,
            answer = 2,
            task_request = 3,
            task_cancel = 4,
            task_answer = 5,
            task_progress = 6,
            task_request_pipe = 7,
            task_data_pipe_from_host = 8,
            task_control_pipe_from_host = 9,
            task_data_pipe_to_host = 10,
            task_control_pipe_to_host = 11,
        }

        public Code code { get; set; }
        /// <summary>Pairs an answer with its call; numbered by the caller.</summary>
        public int marker { get; set; }
        public string method { get; set; }
        public byte[] data { get; set; }
        /// <summary>An RPC.Result value.</summary>
        public int result { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: code = (Code)ProtocolParser.ReadUInt64(stream); return true;
                case 2: marker = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 3: method = ProtocolParser.ReadString(stream); return true;
                case 4: data = ProtocolParser.ReadBytes(stream); return true;
                case 5: result = (int)ProtocolParser.ReadUInt64(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, (ulong)code);
            // Varint fields are written even when they are zero, while method and data are left
            // out when null. A negative marker or result goes out sign-extended and reads back
            // intact through the (int) cast in ReadField.
            WriteVarint(stream, 2, (ulong)(long)marker);
            WriteString(stream, 3, method);
            WriteBytes(stream, 4, data);
            WriteVarint(stream, 5, (ulong)(long)result);
        }
    }

    /// <summary>
    /// Progress of a running task, sent to its caller. Fields: 1 progress (fixed32 float), 2 info,
    /// 3 operation, 4 complete, 5 total.
    /// </summary>
    public class MsgProgress : ProtoMessage<MsgProgress>
    {
        public float progress { get; set; }
        public string info { get; set; }
        public int operation { get; set; }
        public long complete { get; set; }
        public long total { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                // Field 1 is fixed32 rather than a varint. ReadFloat takes exactly four raw bytes
                // after the key and throws EndOfStreamException if fewer remain.
                case 1: progress = ReadFloat(stream); return true;
                case 2: info = ProtocolParser.ReadString(stream); return true;
                case 3: operation = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 4: complete = (long)ProtocolParser.ReadUInt64(stream); return true;
                case 5: total = (long)ProtocolParser.ReadUInt64(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteFloat(stream, 1, progress);
            WriteString(stream, 2, info);
            WriteVarint(stream, 3, (ulong)(long)operation);
            // complete and total are cast to ulong on write and back to long on read, so negative
            // counts survive the trip, as ten-byte varints.
            WriteVarint(stream, 4, (ulong)complete);
            WriteVarint(stream, 5, (ulong)total);
        }
    }
}
