/*
 * Encodes and decodes SceneSrcLocation, a two-string record, in the protocol buffers wire format,
 * following the same reader layout as VimedSceneDesc. The overloads that return a new instance or
 * take a buffer call one of three readers: read until end of stream, read a varint length prefix
 * then that many bytes, or read a length supplied by the caller. Serialize writes only non-null
 * strings, so an instance with both fields null becomes zero bytes and decodes back to the same
 * state.
 */
using System;

namespace vim {

/// <summary>
/// Two optional string fields: source_name is field 1 and cad_guid is field 2, both
/// length-delimited UTF-8.
/// </summary>
public class SceneSrcLocation
{
    public string source_name { get; set; }
    public string cad_guid {get; set; }

    /// <summary>
    /// Fresh instance filled from the stream until end of stream; every remaining byte belongs to
    /// this record.
    /// </summary>
    public static SceneSrcLocation Deserialize(System.IO.Stream stream)
    {
        var instance = new SceneSrcLocation();
        Deserialize(stream, instance);
        return instance;
    }

    /// <summary>
    /// Fresh instance read from one varint-length-prefixed record, leaving the stream just after
    /// it.
    /// </summary>
    public static SceneSrcLocation DeserializeLengthDelimited(System.IO.Stream stream)
    {
        var instance = new SceneSrcLocation();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    /// <summary>
    /// Fresh instance read from exactly length bytes at the current position, with no prefix.
    /// </summary>
    public static SceneSrcLocation DeserializeLength(System.IO.Stream stream, int length)
    {
        var instance = new SceneSrcLocation();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// The whole buffer is one record; an empty buffer gives an instance with both strings null.
    /// </summary>
    public static SceneSrcLocation Deserialize(byte[] buffer)
    {
        var instance = new SceneSrcLocation();
        using (var ms = new System.IO.MemoryStream(buffer))
        {
            SceneSrcLocation.Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Fills the given instance; a string absent from the buffer keeps its earlier value, because
    /// nothing is reset before reading.
    /// </summary>
    public static SceneSrcLocation Deserialize(byte[] buffer, SceneSrcLocation instance)
    {
        using (var ms = new System.IO.MemoryStream(buffer))
            SceneSrcLocation.Deserialize(ms, instance);
        return instance;
    }

    /// <summary>
    /// Unbounded reader: stops cleanly when ReadByte reports end of stream and overwrites a field
    /// each time its key appears, so the last occurrence wins.
    /// </summary>
    public static SceneSrcLocation Deserialize(System.IO.Stream stream, SceneSrcLocation instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            switch (keyByte)
            {
                // Key 10 is (1 << 3) | 2, which is field 1, length-delimited.
                case 10:
                {
                    instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                }
                // Key 18 is (2 << 3) | 2, which is field 2, length-delimited.
                case 18:
                {
                    instance.cad_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    break;
                }
                default:
                {
                    // Any other key is completed from its first byte and continuation bytes; its
                    // data is skipped unless the field number is 0.
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        default:
                        {
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                        }
                        case 0:
                        {
                            // Field number 0 is never valid, so the reader treats it as being out
                            // of step with the data.
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    }
                    break;
                }
            }
        }

        return instance;
    }

    public static SceneSrcLocation DeserializeLengthDelimited(System.IO.Stream stream, SceneSrcLocation instance)
    {
        // The prefix is read first, so the limit counts from the first key; for example, a prefix
        // of 7 read so that Position becomes 20 gives a limit of 27.
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
            if (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of data before the limit is an error here, unlike in the unbounded
                // reader.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                    {
                        instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    }
                    case 18:
                    {
                        instance.cad_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    }
                    default:
                    {
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                            {
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                            }
                            case 0:
                            {
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        break;
                    }
                }
            }
            else
            {
                // The loop ends successfully only on exact arrival at the limit; a skipped or
                // string field that ran past it throws instead.
                if (stream.Position == limit)
                    break;
                throw new System.InvalidOperationException("Read past max limit");
            }
        }

        return instance;
    }

    public static SceneSrcLocation DeserializeLength(System.IO.Stream stream, int length, SceneSrcLocation instance)
    {
        // The caller's length is counted from the current position, which must be at the record's
        // first key.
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
                    {
                        instance.source_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    }
                    case 18:
                    {
                        instance.cad_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    }
                    default:
                    {
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                            {
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                            }
                            case 0:
                            {
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                        }
                        break;
                    }
                }
            }
            else
            {
                if (stream.Position == limit)
                    break;
                throw new System.InvalidOperationException("Read past max limit");
            }
        }

        return instance;
    }

    /// <summary>
    /// Field 1 is written before field 2, each only when not null, with a one-byte key and a
    /// length-prefixed UTF-8 payload.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, SceneSrcLocation instance)
    {
        if (instance.source_name != null)
        {
            stream.WriteByte(10);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.source_name));
        }
        if (instance.cad_guid != null)
        {
            stream.WriteByte(18);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.cad_guid));
        }
    }

    /// <summary>
    /// Returns exactly the encoded bytes, which is an empty array when both strings are null.
    /// </summary>
    public static byte[] SerializeToBytes(vim.SceneSrcLocation instance)
    {
        using (var ms = new System.IO.MemoryStream())
        {
            vim.SceneSrcLocation.Serialize(ms, instance);
            return ms.ToArray();
        }
    }
}
}
