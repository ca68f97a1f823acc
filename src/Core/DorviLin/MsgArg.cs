/*
 * Carries the arguments and results of RPC calls as protocol buffers messages. MsgArg holds one
 * optional slot per kind of value, and the small wrapper messages (MsgArgInt, MsgArgBool,
 * MsgArgUInt64, MsgStrings) are nested inside it as length-delimited fields. Reading goes through
 * the shared ProtoMessage base, which calls ReadField once for each field key it finds. Writing
 * goes through Write, where an unset slot produces no bytes. The asObject slot lets any
 * ProtoMessage travel: its type name is written beside its bytes, and on reading that type's
 * static Deserialize is found by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// General argument of RPC calls: each field is optional and callers fill the ones the method
    /// reads. Fields: 1 asString, 2 asInt, 3 asBool, 4 asUInt64, 5 asStrings, 6 asBinary, 7 asObject
    /// (any message: 1 its type, 2 its bytes), 8 asMessage.
    /// </summary>
    public class MsgArg : ProtoMessage<MsgArg>
    {
        public string asString { get; set; }
        /// <summary>
        /// Wrapping the scalars in messages lets null mean unset, because Write skips a null
        /// wrapper while a wrapper holding 0 or false is still sent and read back.
        /// </summary>
        public MsgArgInt asInt { get; set; }
        public MsgArgBool asBool { get; set; }
        public MsgArgUInt64 asUInt64 { get; set; }
        public MsgStrings asStrings { get; set; }
        public byte[] asBinary { get; set; }
        public ProtoMessage asObject { get; set; }
        public string asMessage { get; set; }

        /// <summary>
        /// A field that appears twice overwrites the earlier value, except that nothing here merges
        /// nested messages.
        /// </summary>
        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: asString = ProtocolParser.ReadString(stream); return true;
                case 2: asInt = MsgArgInt.DeserializeLengthDelimited(stream); return true;
                case 3: asBool = MsgArgBool.DeserializeLengthDelimited(stream); return true;
                case 4: asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream); return true;
                case 5: asStrings = MsgStrings.DeserializeLengthDelimited(stream); return true;
                case 6: asBinary = ProtocolParser.ReadBytes(stream); return true;
                // Field 7 arrives as bytes holding a nested message of type name and payload,
                // which readObject turns back into an instance of that type.
                case 7: asObject = readObject(ProtocolParser.ReadBytes(stream)); return true;
                case 8: asMessage = ProtocolParser.ReadString(stream); return true;
            }
            // Returning false for an unknown field number makes the base deserializer skip its
            // payload instead of failing.
            return false;
        }

        static ProtoMessage readObject(byte[] buffer)
        {
            string type = null;
            byte[] bytes = null;
            using (var ms = new MemoryStream(buffer))
            {
                // Only the first byte of each key is read here, so that end of stream (-1) ends
                // the loop cleanly. ReadKey then takes that byte and reads any further varint
                // bytes of the key.
                for (int keyByte; (keyByte = ms.ReadByte()) != -1;)
                {
                    var key = ProtocolParser.ReadKey((byte)keyByte, ms);
                    if (key.Field == 1)
                        type = ProtocolParser.ReadString(ms);
                    else if (key.Field == 2)
                        bytes = ProtocolParser.ReadBytes(ms);
                    else
                        ProtocolParser.SkipKey(ms, key);
                }
            }
            // FlattenHierarchy is needed because Deserialize(byte[]) is declared on the generic
            // base ProtoMessage<T>, not on the message class itself. Passing true makes GetType
            // throw when the named type cannot be loaded, instead of returning null. A missing
            // payload is treated as empty, which yields the type's default field values.
            var deserialize = Type.GetType(type, true).GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(byte[]) }, null);
            return (ProtoMessage)deserialize.Invoke(null, new object[] { bytes ?? new byte[0] });
        }

        static byte[] writeObject(ProtoMessage message)
        {
            using (var ms = new MemoryStream())
            {
                var type = message.GetType();
                // The name is the full type name, a comma and the short assembly name.
                // Type.GetType on the reading side needs the assembly part to load a type from an
                // assembly other than its own or the core library.
                WriteString(ms, 1, type.FullName + ", " + type.Assembly.GetName().Name);
                WriteBytes(ms, 2, message.SerializeToBytes());
                return ms.ToArray();
            }
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, asString);
            // Each wrapper is serialized to bytes first and then written as a length-delimited
            // field, which is the shape DeserializeLengthDelimited in ReadField expects.
            WriteBytes(stream, 2, asInt == null ? null : MsgArgInt.SerializeToBytes(asInt));
            WriteBytes(stream, 3, asBool == null ? null : MsgArgBool.SerializeToBytes(asBool));
            WriteBytes(stream, 4, asUInt64 == null ? null : MsgArgUInt64.SerializeToBytes(asUInt64));
            WriteBytes(stream, 5, asStrings == null ? null : MsgStrings.SerializeToBytes(asStrings));
            WriteBytes(stream, 6, asBinary);
            WriteBytes(stream, 7, asObject == null ? null : writeObject(asObject));
            WriteString(stream, 8, asMessage);
        }
    }

    public class MsgArgInt : ProtoMessage<MsgArgInt>
    {
        public int val { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            if (key.Field != 1)
                return false;
            // Reading back the sign-extended varint and truncating it to int restores the sign: -1
            // goes out as 0xFFFFFFFFFFFFFFFF, and (int) of that is -1.
            val = (int)ProtocolParser.ReadUInt64(stream);
            return true;
        }

        protected override void Write(Stream stream)
        {
            // A negative value goes out sign-extended, as ten bytes.
            WriteVarint(stream, 1, (ulong)(long)val);
        }
    }

    public class MsgArgBool : ProtoMessage<MsgArgBool>
    {
        public bool val { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            if (key.Field != 1)
                return false;
            val = ProtocolParser.ReadBool(stream);
            return true;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, val ? 1UL : 0UL);
        }
    }

    public class MsgArgUInt64 : ProtoMessage<MsgArgUInt64>
    {
        public ulong val { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            if (key.Field != 1)
                return false;
            val = ProtocolParser.ReadUInt64(stream);
            return true;
        }

        protected override void Write(Stream stream)
        {
            WriteVarint(stream, 1, val);
        }
    }

    /// <summary>Field 1, repeated: the strings in order.</summary>
    public class MsgStrings : ProtoMessage<MsgStrings>
    {
        /// <summary>
        /// Initialised so that ReadField can append without a null check. Each field-1 entry adds
        /// one string, keeping wire order.
        /// </summary>
        public List<string> list { get; set; } = new List<string>();

        protected override bool ReadField(Key key, Stream stream)
        {
            if (key.Field != 1)
                return false;
            list.Add(ProtocolParser.ReadString(stream));
            return true;
        }

        protected override void Write(Stream stream)
        {
            if (list != null)
                foreach (var s in list)
                    WriteString(stream, 1, s ?? "");
        }
    }
}
