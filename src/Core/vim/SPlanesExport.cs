/*
 * Reads and writes a four-field protocol buffer message holding a viewpoints set, a sheets set, a
 * sheet category name and an image-options file path. Each public deserializer creates or takes an
 * instance and hands it to one of three loops. The loops differ only in where they stop: at end of
 * stream, at a varint length prefix read from the stream, or at a length the caller passes. Nested
 * messages go to the SViewPoints and SSheets serializers, which read their own length prefixes.
 * Serialize writes only the non-null fields, in field-number order, and SerializeToBytes wraps it
 * in a memory stream.
 */
namespace vim
{
    using global::System;
    /// <summary>
    /// Every property starts as null, and a null property is left out when serialized, so it stays
    /// null after a round trip.
    /// </summary>
    public class SPlanesExport
    {
    /// <summary>
    /// Wire field 1 (key byte 10) is viewpoints, field 2 (18) is sheets, field 3 (26) is
    /// SheetCategoryName and field 4 (34) is ImageOptionsFilePath.
    /// </summary>
    public SViewPoints viewpoints {get;set;}  
    
    public SSheets sheets {get;set;}  
    
    public string SheetCategoryName {get;set;}  
    
    public string ImageOptionsFilePath {get;set;}

    /// <summary>
		/// Parse SPlanesExport from stream
		/// </summary>
        public static SPlanesExport Deserialize(global::System.IO.Stream stream)
        {
            var instance = new SPlanesExport();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects the stream to start with a varint byte count, and stops after exactly that many
        /// bytes, so the stream is left at whatever follows the message.
        /// </summary>
        public static SPlanesExport DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            SPlanesExport instance = new SPlanesExport();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

		/// <summary>
		/// Reads a message whose byte count comes from the caller instead of from a prefix in the
		/// stream.
		/// </summary>
		public static SPlanesExport DeserializeLength(global::System.IO.Stream stream, int length)
		{
			SPlanesExport instance = new SPlanesExport();
			DeserializeLength(stream, length, instance);
			return instance;
		}
        /// <summary>
        /// Treats the whole array as one message; the end of the array marks the end of the
        /// message.
        /// </summary>
        public static SPlanesExport Deserialize(byte[] buffer)
        {
            var instance = new SPlanesExport();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the array into an existing instance: nested sets already present are filled in
        /// place, and any strings read overwrite the old ones.
        /// </summary>
        public static SPlanesExport Deserialize(byte[] buffer, SPlanesExport instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads key bytes until ReadByte returns -1, so the stream must hold exactly one message;
        /// any bytes after it would be parsed as more fields.
        /// </summary>
        public static SPlanesExport Deserialize(global::System.IO.Stream stream, SPlanesExport instance)
        {
			while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Each key byte is the field number times 8 plus the wire type. All four known
                // fields use wire type 2 (length-delimited), so field 1 is 1*8+2 = 10, field 2 is
                // 18, field 3 is 26 and field 4 is 34.
                switch (keyByte)
                {
                    case 10:
                        
                        // When the same field appears twice, the second occurrence is merged into
                        // the object built from the first rather than replacing it.
                        if(instance.viewpoints == null)
                            instance.viewpoints = SViewPoints.DeserializeLengthDelimited(stream);
                        else
                            SViewPoints.DeserializeLengthDelimited(stream, instance.viewpoints);
                        continue;
                    case 18:
                        
                        if(instance.sheets == null)
                            instance.sheets = SSheets.DeserializeLengthDelimited(stream);
                        else
                            SSheets.DeserializeLengthDelimited(stream, instance.sheets);
                        continue;
                    case 26:
                        // A string read replaces any earlier value, so the last occurrence in the
                        // stream wins.
                        instance.SheetCategoryName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.ImageOptionsFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
                // A key outside the table may span several bytes, so ReadKey combines the byte
                // already read with any further varint bytes to get the field number and wire
                // type.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                switch ((uint) key.Field)
                {
                    // Field number 0 is never valid in protocol buffers, so it is treated as
                    // corrupt input rather than as an unknown field to skip.
                    case 0:
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Unknown fields are consumed according to their wire type and discarded, so
                // messages that carry extra fields still parse.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
			
            return instance;
        }

	    public static SPlanesExport DeserializeLengthDelimited(global::System.IO.Stream stream, SPlanesExport instance)
	    {
            // The stream must report Position. Example: a prefix of 7, read with the stream then
            // at position 1, gives limit 8, and the loop ends once the stream reaches position 8.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message. Going past it means a nested read
                // consumed bytes that belong after this message, and that is reported as an error.
                if(stream.Position >= limit)
                if (stream.Position == limit)
                    break;
                else
                    throw new global::System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                // Unlike the top-level loop, running out of data before the limit is an error,
                // because the prefix promised more bytes.
                if (keyByte == -1) throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        
                        if(instance.viewpoints == null)
                            instance.viewpoints = SViewPoints.DeserializeLengthDelimited(stream);
                        else
                            SViewPoints.DeserializeLengthDelimited(stream, instance.viewpoints);
                        continue;
                    case 18:
                        
                        if(instance.sheets == null)
                            instance.sheets = SSheets.DeserializeLengthDelimited(stream);
                        else
                            SSheets.DeserializeLengthDelimited(stream, instance.sheets);
                        continue;
                    case 26:
                        instance.SheetCategoryName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.ImageOptionsFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                switch ((uint) key.Field)
                {
                    case 0:
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }

            return instance;
        }
        
		public static SPlanesExport DeserializeLength(global::System.IO.Stream stream, int length, SPlanesExport instance)
		{
			// Example: starting at position 5 with length 12, the message must end exactly at
			// position 17.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
                if (stream.Position == limit)
					break;
				else
				    throw new global::System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1) throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
                {
                    case 10:
                        
                        if(instance.viewpoints == null)
                            instance.viewpoints = SViewPoints.DeserializeLengthDelimited(stream);
                        else
                            SViewPoints.DeserializeLengthDelimited(stream, instance.viewpoints);
                        continue;
                    case 18:
                        
                        if(instance.sheets == null)
                            instance.sheets = SSheets.DeserializeLengthDelimited(stream);
                        else
                            SSheets.DeserializeLengthDelimited(stream, instance.sheets);
                        continue;
                    case 26:
                        instance.SheetCategoryName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.ImageOptionsFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
				SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
				switch ((uint) key.Field)
				{
								case 0:
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
        /// <summary>
        /// Fields are written in field-number order, and each null property is omitted entirely.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SPlanesExport instance)
        {
            if (instance.viewpoints != null)
            {
                stream.WriteByte(10);
                // The nested message is serialized into a scratch stream first, because its byte
                // length must be written before its contents.
                using (var msviewpoints = new global::System.IO.MemoryStream())
                {
                    SViewPoints.Serialize(msviewpoints, instance.viewpoints);
                    // GetBuffer returns the internal array, which can be longer than the data, so
                    // only the first Length bytes are copied out.
                    var buffer = msviewpoints.GetBuffer();
                    uint length = (uint)msviewpoints.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(buffer, 0, (int) length);
                }
            }

            if (instance.sheets != null)
            {
                stream.WriteByte(18);
                using (var mssheets = new global::System.IO.MemoryStream())
                {
                    SSheets.Serialize(mssheets, instance.sheets);
                    var buffer = mssheets.GetBuffer();
                    uint length = (uint)mssheets.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(buffer, 0, (int) length);
                }
            }

            if (instance.SheetCategoryName != null)
            {
                stream.WriteByte(26);
                // Strings are written as a varint byte count followed by their UTF-8 bytes; an
                // empty string is still written, with a count of 0.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.SheetCategoryName));
            }

            if (instance.ImageOptionsFilePath != null)
            {
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.ImageOptionsFilePath));
            }
        }

		/// <summary>
		/// ToArray copies only the bytes actually written, so the result carries no spare buffer
		/// capacity.
		/// </summary>
		public static byte[] SerializeToBytes(SPlanesExport instance)
		{
			using (var stream = new global::System.IO.MemoryStream())
			{
				Serialize(stream, instance);
				return stream.ToArray();
			}
		}    
    }
}
