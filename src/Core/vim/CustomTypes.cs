/*
 * Defines two protobuf-encoded records, SceneDescContent and ModelBasePoints, each with its own
 * readers and writers built on SilentOrbit.ProtocolBuffers.ProtocolParser. Every reader funnels
 * into one of two loops. Deserialize(stream, instance) reads keys until the stream ends, while
 * DeserializeLength stops at a byte count, which DeserializeLengthDelimited first reads as a
 * varint prefix. Nested messages are decoded by their own DeserializeLengthDelimited and are
 * filled into an object already on the instance rather than replaced. Serialize writes each nested
 * message into a scratch MemoryStream first so that its length can be written before it, and
 * SceneDescContent can also shift a Transform_d by its project location.
 */
using System;
using System.IO;
using ralveto;

namespace vim
{
	/// <summary>
	/// Wire layout: field 1 project_location, field 2 positioning, field 3 apply_project_location,
	/// field 4 sync_clashes_options, field 5 prev_sync_clashes_options; the switch cases in the
	/// readers are each field number shifted left three bits plus its wire type.
	/// </summary>
	[System.Serializable]
    public class SceneDescContent
    {
        /// <summary>
        /// When null, Serialize leaves field 1 out, and ApplyProjectLocationAsFarOffset passes the
        /// value unchanged to ralveto.Utils.
        /// </summary>
        public SProjectLocation project_location { get; set; }
        /// <summary>
        /// Each reader sets this to SharedCoordinates before parsing, so a stream without field 2
        /// yields SharedCoordinates, even on a reused instance.
        /// </summary>
        public PositioningType positioning { get; set; }
        public bool apply_project_location { get; set; }
        public SyncClashesOptions sync_clashes_options { get; set; }
        /// <summary>
        /// Encoded like sync_clashes_options, but as field 5; a null value is left out of the
        /// output.
        /// </summary>
        public SyncClashesOptions prev_sync_clashes_options { get; set; }

        /// <summary>
        /// Deserialize the instance from the stream.
        /// </summary>
        public static SceneDescContent Deserialize(System.IO.Stream stream)
        {
            // Reads until the stream reports end of data, so the stream must hold exactly one
            // message with no length prefix, which is what Serialize writes.
            var instance = new SceneDescContent();
            Deserialize(stream, instance);
            return instance;
        }
        /// <summary>
        /// Deserialize an instance saved with SerializeLengthDelimited.
        /// Deserialize until length bytes have been read.
        /// </summary>
        public static SceneDescContent DeserializeLengthDelimited(System.IO.Stream stream)
        {
            // Expects a varint length before the fields; Serialize writes none, so a caller using
            // this overload must supply that prefix.
            var instance = new SceneDescContent();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        /// <summary>
        /// Deserializes length bytes from the stream into a new SceneDescContent.
        /// </summary>
        public static SceneDescContent DeserializeLength(System.IO.Stream stream, int length)
        {
            // The stream must support Position, because the length limit is enforced by comparing
            // stream positions.
            var instance = new SceneDescContent();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// Deserialize the instance from the array.
        /// </summary>
        public static SceneDescContent Deserialize(byte[] buffer)
        {
            // The buffer must hold one whole message starting at its first byte; the MemoryStream
            // is disposed once reading ends.
            var instance = new SceneDescContent();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Used to initialize instances from Deserialize
        /// </summary>
        public static SceneDescContent Deserialize(byte[] buffer, SceneDescContent instance)
        {
            // Returns the instance that was passed in, so fields absent from the buffer keep their
            // earlier values, apart from positioning, which is reset.
            using (var ms = new System.IO.MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        public static SceneDescContent Deserialize(System.IO.Stream stream, SceneDescContent instance)
        {
            // Reset before the loop so that a missing field 2 never leaves a value from an earlier
            // read on a reused instance.
            instance.positioning = PositioningType.SharedCoordinates;
            // End of stream between fields is a normal finish here, unlike DeserializeLength,
            // which throws when data runs out inside its limit.
            while (true)
            {
                // Keys are read as one byte: a key for fields 1 to 15 fits in a single varint
                // byte, so the known cases match it directly; a longer key falls to default, where
                // ReadKey reads the rest.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // 10 = (1 << 3) | 2: field 1 with the length-delimited wire type.
                    case 10:
                        // An existing project_location is filled in place, so its nested fields
                        // that are missing from the stream keep their old values.
                        if (instance.project_location == null)
                            instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                        else
                            SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
                        continue;
                    case 16:
                        // 16 = (2 << 3) | 0, a varint. The 64-bit value is narrowed to int and
                        // cast to the enum, so a number with no named member comes through as an
                        // undefined enum value.
                        instance.positioning = (PositioningType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        // 24 = (3 << 3) | 0: field 3 as a varint boolean.
                        instance.apply_project_location = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    // 34 = (4 << 3) | 2: field 4 is a length-delimited SyncClashesOptions, filled
                    // in place when already set.
                    case 34:
                        if (instance.sync_clashes_options == null)
                            instance.sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
                        else
                            SyncClashesOptions.DeserializeLengthDelimited(stream, instance.sync_clashes_options);
                        continue;
                    // 42 = (5 << 3) | 2: field 5, handled the same way as field 4 but stored in
                    // prev_sync_clashes_options.
                    case 42:
                        if (instance.prev_sync_clashes_options == null)
                            instance.prev_sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
                        else
                            SyncClashesOptions.DeserializeLengthDelimited(stream, instance.prev_sync_clashes_options);
                        continue;
                    default:
                        {
                            // ReadKey rebuilds the full key from this first byte plus any further
                            // varint bytes, and SkipKey then passes over the value according to
                            // its wire type, so fields this reader does not handle are ignored.
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            // No valid key has field number 0, so seeing one means the stream is
                            // corrupt or out of step, and reading stops with an IOException.
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }
        /// <summary>
        /// Read SceneDescContent from the stream using a varint32 as length prefix.
        /// </summary>
        public static SceneDescContent DeserializeLengthDelimited(System.IO.Stream stream, SceneDescContent instance)
        {
            instance.positioning = PositioningType.SharedCoordinates;
            // The varint32 prefix is widened to long and then narrowed to int for
            // DeserializeLength; a prefix byte of 0x05, for example, bounds the message to the
            // next 5 bytes.
            long len = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)len, instance);
        }
        /// <summary>
        /// Read length bytes from the stream
        /// </summary>
        public static SceneDescContent DeserializeLength(System.IO.Stream stream, int length, SceneDescContent instance)
        {
            instance.positioning = PositioningType.SharedCoordinates;
            // The limit is an absolute position: with Position at 20 and length 12, the loop stops
            // at 32. A field that ends past 32 is caught at the next check by the greater-than
            // test.
            long endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position == endPosition)
                    break;
                if (stream.Position > endPosition)
                    throw new System.InvalidOperationException("Read past max limit");
                //Inlined ReadKey
                int keyByte = stream.ReadByte();
                // Running out of data before the declared length is reached is an error here,
                // unlike in the unbounded reader.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        // Same merge-in-place rule as the unbounded reader, so both paths give
                        // identical results for the same field bytes.
                        if (instance.project_location == null)
                            instance.project_location = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                        else
                            SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.project_location);
                        continue;
                    case 16:
                        instance.positioning = (PositioningType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.apply_project_location = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 34:
                        if (instance.sync_clashes_options == null)
                            instance.sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
                        else
                            SyncClashesOptions.DeserializeLengthDelimited(stream, instance.sync_clashes_options);
                        continue;
                    case 42:
                        if (instance.prev_sync_clashes_options == null)
                            instance.prev_sync_clashes_options = SyncClashesOptions.DeserializeLengthDelimited(stream);
                        else
                            SyncClashesOptions.DeserializeLengthDelimited(stream, instance.prev_sync_clashes_options);
                        continue;
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, SceneDescContent instance)
        {
            // Fields go out in field-number order, and any null nested message is left out
            // entirely.
            if (instance.project_location != null)
            {
                stream.WriteByte(10);
                // The nested message is written to a scratch MemoryStream first, because its byte
                // length has to be written as a varint before its content.
                using (var msproject_location = new System.IO.MemoryStream())
                {
                    SProjectLocationSerializer.Serialize(msproject_location, instance.project_location);
                    uint lengthproject_location = (uint)msproject_location.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthproject_location);
                    // GetBuffer returns the internal array, which can be longer than the data, so
                    // only the first length bytes are copied.
                    stream.Write(msproject_location.GetBuffer(), 0, (int)lengthproject_location);
                }
            }
            // positioning and apply_project_location are always written, even at default values;
            // for example, a positioning value of 1 becomes the bytes 16, 1.
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.positioning);
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.apply_project_location);
            if (instance.sync_clashes_options != null)
            {
                stream.WriteByte(34);
                using (var mssync_clashes_options = new System.IO.MemoryStream())
                {
                    SyncClashesOptions.Serialize(mssync_clashes_options, instance.sync_clashes_options);
                    uint lengthsync_clashes_options = (uint)mssync_clashes_options.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthsync_clashes_options);
                    stream.Write(mssync_clashes_options.GetBuffer(), 0, (int)lengthsync_clashes_options);
                }
            }
            // Same buffering as field 4; an object shared by both option fields would be written
            // twice.
            if (instance.prev_sync_clashes_options != null)
            {
                stream.WriteByte(42);
                using (var msprev_sync_clashes_options = new System.IO.MemoryStream())
                {
                    SyncClashesOptions.Serialize(msprev_sync_clashes_options, instance.prev_sync_clashes_options);
                    uint lengthprev_sync_clashes_options = (uint)msprev_sync_clashes_options.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthprev_sync_clashes_options);
                    stream.Write(msprev_sync_clashes_options.GetBuffer(), 0, (int)lengthprev_sync_clashes_options);
                }
            }
        }

        /// <summary>
        /// Helper: Serialize into a byte array.
        /// </summary>
        public static byte[] SerializeToBytes(SceneDescContent instance)
        {
            // ToArray copies only the written bytes, so the result has the exact message length
            // and no length prefix.
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

		/// <summary>
		/// Applies the project location to the transform as a far offset (origin and basis vectors).
		/// </summary>
		public void ApplyProjectLocationAsFarOffset(Transform_d transform, bool fromWorld = true)
		{
			// The origin is converted with ConvertToNavis, offset through the ref call to
			// ConvertLocationToWorld, and converted back with ConvertToViewer; fromWorld is passed
			// unchanged to ralveto.Utils.
			Vector3d orig = Vector3d.ConvertToNavis(transform.Orig);
			ralveto.Utils.ConvertLocationToWorld(project_location, ref orig, fromWorld);
			transform.Orig = Vector3d.ConvertToViewer(orig);
			// The basis vectors go through ConvertDirectionToWorld instead of the location call,
			// and each axis makes the same round trip as the origin; the transform is changed in
			// place and nothing is returned.
			transform.BasisX = Vector3d.ConvertToViewer(ralveto.Utils.ConvertDirectionToWorld(project_location, Vector3d.ConvertToNavis(transform.BasisX), fromWorld));
			transform.BasisY = Vector3d.ConvertToViewer(ralveto.Utils.ConvertDirectionToWorld(project_location, Vector3d.ConvertToNavis(transform.BasisY), fromWorld));
			transform.BasisZ = Vector3d.ConvertToViewer(ralveto.Utils.ConvertDirectionToWorld(project_location, Vector3d.ConvertToNavis(transform.BasisZ), fromWorld));
		}

    }

    /// <summary>
    /// Wire layout: project_base_point, survey_point and origin_transform are fields 1 to 3, all
    /// length-delimited (keys 10, 18, 26); apply_origin_transform is field 4 as a varint (key 32).
    /// </summary>
    [System.Serializable]
    public class ModelBasePoints
    {
        /// <summary>
        /// A public field rather than a property, because the readers pass it by ref to
        /// Vector3d.DeserializeLengthDelimited, and C# does not allow a property to be passed by
        /// ref.
        /// </summary>
        public vim.Vector3d project_base_point;
        public SProjectLocation survey_point { get; set; }
        /// <summary>
        /// When null, Serialize leaves field 3 out; when field 3 appears in the stream, an existing
        /// object is filled in place.
        /// </summary>
        public vim.Transform_d origin_transform { get; set; }
        public bool apply_origin_transform { get; set; }

        /// <summary>
        /// Deserialize the instance from the stream.
        /// </summary>
        public static ModelBasePoints Deserialize(System.IO.Stream stream)
        {
            var instance = new ModelBasePoints();
            Deserialize(stream, instance);
            return instance;
        }
        /// <summary>
        /// Deserialize an instance saved with SerializeLengthDelimited.
        /// Deserialize until length bytes have been read.
        /// </summary>
        public static ModelBasePoints DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new ModelBasePoints();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        /// <summary>
        /// Deserializes length bytes from the stream into a new ModelBasePoints.
        /// </summary>
        public static ModelBasePoints DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new ModelBasePoints();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// Deserialize the instance from the array.
        /// </summary>
        public static ModelBasePoints Deserialize(byte[] buffer)
        {
            var instance = new ModelBasePoints();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Used to initialize instances from Deserialize
        /// </summary>
        public static ModelBasePoints Deserialize(byte[] buffer, ModelBasePoints instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                return Deserialize(ms, instance);
        }

        /// <summary>
        /// Same unbounded loop as SceneDescContent.Deserialize, but nothing is reset first: a
        /// reused instance keeps every value the stream does not contain.
        /// </summary>
        public static ModelBasePoints Deserialize(System.IO.Stream stream, ModelBasePoints instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // The value is decoded in place through the ref, with no null check, for
                        // both fresh and reused instances.
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.project_base_point);
                        continue;
                    // 18 = (2 << 3) | 2: survey_point, a nested SProjectLocation read through
                    // SProjectLocationSerializer.
                    case 18:
                        if (instance.survey_point == null)
                            instance.survey_point = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                        else
                            SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.survey_point);
                        continue;
                    // 26 = (3 << 3) | 2: origin_transform, a nested Transform_d.
                    case 26:
                        if (instance.origin_transform == null)
                            instance.origin_transform = vim.Transform_d.DeserializeLengthDelimited(stream);
                        else
                            vim.Transform_d.DeserializeLengthDelimited(stream, instance.origin_transform);
                        continue;
                    // 32 = (4 << 3) | 0: apply_origin_transform as a varint bool.
                    case 32:
                        instance.apply_origin_transform = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }
        /// <summary>
        /// Read ModelBasePoints from the stream using a varint32 as length prefix.
        /// </summary>
        public static ModelBasePoints DeserializeLengthDelimited(System.IO.Stream stream, ModelBasePoints instance)
        {
            long len = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)len, instance);
        }
        /// <summary>
        /// Read length bytes from the stream
        /// </summary>
        public static ModelBasePoints DeserializeLength(System.IO.Stream stream, int length, ModelBasePoints instance)
        {
            // Absolute bound: at Position 100 with length 40, the loop ends at 140 and throws if a
            // field finishes beyond it.
            long endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position == endPosition)
                    break;
                if (stream.Position > endPosition)
                    throw new System.InvalidOperationException("Read past max limit");
                //Inlined ReadKey
                int keyByte = stream.ReadByte();
                // End of data before the bound is reached is an error here, while the unbounded
                // reader treats it as a normal finish.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.project_base_point);
                        continue;
                    case 18:
                        if (instance.survey_point == null)
                            instance.survey_point = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
                        else
                            SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.survey_point);
                        continue;
                    case 26:
                        if (instance.origin_transform == null)
                            instance.origin_transform = vim.Transform_d.DeserializeLengthDelimited(stream);
                        else
                            vim.Transform_d.DeserializeLengthDelimited(stream, instance.origin_transform);
                        continue;
                    case 32:
                        instance.apply_origin_transform = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, ModelBasePoints instance)
        {
            // project_base_point is always written as field 1, with no null or default check.
            stream.WriteByte(10);
            // Buffered first so that its varint length can be written before its bytes.
            using (var msproject_base_point = new System.IO.MemoryStream())
            {
                vim.Vector3d.Serialize(msproject_base_point, instance.project_base_point);
                uint lengthproject_base_point = (uint)msproject_base_point.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthproject_base_point);
                stream.Write(msproject_base_point.GetBuffer(), 0, (int)lengthproject_base_point);
            }
            if (instance.survey_point != null)
            {
                stream.WriteByte(18);
                using (var mssurvey_point = new System.IO.MemoryStream())
                {
                    SProjectLocationSerializer.Serialize(mssurvey_point, instance.survey_point);
                    uint lengthsurvey_point = (uint)mssurvey_point.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthsurvey_point);
                    stream.Write(mssurvey_point.GetBuffer(), 0, (int)lengthsurvey_point);
                }
            }
            if (instance.origin_transform != null)
            {
                stream.WriteByte(26);
                using (var msorigin_transform = new System.IO.MemoryStream())
                {
                    vim.Transform_d.Serialize(msorigin_transform, instance.origin_transform);
                    uint lengthorigin_transform = (uint)msorigin_transform.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthorigin_transform);
                    stream.Write(msorigin_transform.GetBuffer(), 0, (int)lengthorigin_transform);
                }
            }
            // Always written, so a false value still costs two bytes: 32 and then 0.
            stream.WriteByte(32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.apply_origin_transform);
        }

        /// <summary>
        /// Helper: Serialize into a byte array.
        /// </summary>
        public static byte[] SerializeToBytes(ModelBasePoints instance)
        {
            // The result holds the bare message, suited to Deserialize(byte[]) rather than to the
            // length-delimited readers.
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}
