/*
 * Reads and writes a nine-field protocol buffer message. It carries a Code together with one
 * viewpoint, a list of viewpoints, integer result and progress values, a sheets set, an error
 * message, a cache-changed flag and a file type. The three deserialize loops share one key table
 * and differ only in where they stop. Each loop first resets code to GetLoaded and type to Unknown
 * and makes sure the views list exists, then merges stream fields into the instance. Nested
 * viewpoints and sheets are delegated to SViewPoint and SSheets. Serialize always writes the five
 * scalar fields, and writes view, sheets and errorMsg only when they are not null.
 */
namespace vim
{
    using global::System;
    public class SViewpointApi
    {
    /// <summary>
    /// Read from field 1 as a varint and cast without a range check, so a number with no named Code
    /// member is kept as it is.
    /// </summary>
    public SViewpointApi.Code code {get;set;}  
    
    public SViewPoint view {get;set;}  
    
    /// <summary>
    /// Repeated field 3: each occurrence on the wire becomes one element, kept in stream order.
    /// </summary>
    public global::System.Collections.Generic.List<SViewPoint> views {get;set;}  
    
    /// <summary>
    /// Integer values travel as unsigned 64-bit varints. A negative value such as -1 is written as
    /// the 10-byte varint of 2^64-1, and the truncating (int) cast in the readers turns it back
    /// into -1.
    /// </summary>
    public int result {get;set;}  
    
    public int progress {get;set;}  
    
    public SSheets sheets {get;set;}  
    
    public string errorMsg {get;set;}  
    
    public bool cacheChanged {get;set;}  
    
    /// <summary>
    /// Field 9; it is set to FileType.Unknown before each read, so it keeps that value when the
    /// stream omits it.
    /// </summary>
    public SMiscFileOperation.FileType type {get;set;}

    /// <summary>
		/// Parse SViewpointApi from stream
		/// </summary>
        public static SViewpointApi Deserialize(global::System.IO.Stream stream)
        {
            var instance = new SViewpointApi();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first, and stops after exactly that many bytes.
        /// </summary>
        public static SViewpointApi DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            SViewpointApi instance = new SViewpointApi();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

		/// <summary>
		/// Reads a message whose byte count is known to the caller rather than prefixed in the
		/// stream.
		/// </summary>
		public static SViewpointApi DeserializeLength(global::System.IO.Stream stream, int length)
		{
			SViewpointApi instance = new SViewpointApi();
			DeserializeLength(stream, length, instance);
			return instance;
		}
        /// <summary>
        /// Treats the whole array as one message.
        /// </summary>
        public static SViewpointApi Deserialize(byte[] buffer)
        {
            var instance = new SViewpointApi();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merging into an existing instance appends to views instead of replacing the list. It
        /// also keeps the old result, progress, errorMsg and cacheChanged unless the stream sets
        /// them.
        /// </summary>
        public static SViewpointApi Deserialize(byte[] buffer, SViewpointApi instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Runs until ReadByte returns -1, so the stream must end where the message ends.
        /// </summary>
        public static SViewpointApi Deserialize(global::System.IO.Stream stream, SViewpointApi instance)
        {
			// code and type are reset before reading, so a message that omits them gets these
			// defaults; the other scalars are not reset.
			instance.code = Code.GetLoaded;

            // An existing list is kept, so decoded views are added after any elements already in
            // it.
            if(instance.views==null)
                instance.views = new global::System.Collections.Generic.List<SViewPoint>();
			instance.type = SMiscFileOperation.FileType.Unknown;
			while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Key bytes are the field number times 8 plus the wire type. Wire type 0 (varint)
                // gives 8, 32, 40, 64 and 72 for fields 1, 4, 5, 8 and 9; wire type 2
                // (length-delimited) gives 18, 26, 50 and 58 for fields 2, 3, 6 and 7.
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        
                        // A repeated field 2 is merged into the existing view object rather than
                        // replacing it.
                        if(instance.view == null)
                            instance.view = SViewPoint.DeserializeLengthDelimited(stream);
                        else
                            SViewPoint.DeserializeLengthDelimited(stream, instance.view);
                        continue;
                    case 26:
                        
                        // Every field 3 record becomes a new SViewPoint appended to the list;
                        // elements are never merged.
                        instance.views.Add(SViewPoint.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        // The 64-bit varint is truncated to int, keeping only its low 32 bits.
                        instance.result = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.progress = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 50:
                        
                        // A repeated field 6 is merged into the existing sheets object rather than
                        // replacing it.
                        if(instance.sheets == null)
                            instance.sheets = SSheets.DeserializeLengthDelimited(stream);
                        else
                            SSheets.DeserializeLengthDelimited(stream, instance.sheets);
                        continue;
                    case 58:
                        // When errorMsg appears more than once, the last one in the stream wins.
                        instance.errorMsg = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.cacheChanged = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        // Cast without a check, so a file type number with no named member passes
                        // through unchanged.
                        instance.type = (SMiscFileOperation.FileType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                }
                
                // Keys outside the table, including multi-byte keys for larger field numbers, are
                // decoded in full here and then skipped. Field 0 is rejected as corrupt input.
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

	    public static SViewpointApi DeserializeLengthDelimited(global::System.IO.Stream stream, SViewpointApi instance)
	    {
			instance.code = Code.GetLoaded;

            if(instance.views==null)
                instance.views = new global::System.Collections.Generic.List<SViewPoint>();
			instance.type = SMiscFileOperation.FileType.Unknown;
            // Example: a prefix of 20, read with the stream then at position 3, gives limit 23.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly on the limit ends the message; overshooting means a nested read
                // ran into bytes past this message, and that is reported.
                if(stream.Position >= limit)
                if (stream.Position == limit)
                    break;
                else
                    throw new global::System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                // Data ending before the promised length is an error here, unlike in the top-level
                // loop.
                if (keyByte == -1) throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        
                        if(instance.view == null)
                            instance.view = SViewPoint.DeserializeLengthDelimited(stream);
                        else
                            SViewPoint.DeserializeLengthDelimited(stream, instance.view);
                        continue;
                    case 26:
                        
                        instance.views.Add(SViewPoint.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        instance.result = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.progress = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 50:
                        
                        if(instance.sheets == null)
                            instance.sheets = SSheets.DeserializeLengthDelimited(stream);
                        else
                            SSheets.DeserializeLengthDelimited(stream, instance.sheets);
                        continue;
                    case 58:
                        instance.errorMsg = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.cacheChanged = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.type = (SMiscFileOperation.FileType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
        
		public static SViewpointApi DeserializeLength(global::System.IO.Stream stream, int length, SViewpointApi instance)
		{
			instance.code = Code.GetLoaded;
            if(instance.views==null)
                instance.views = new global::System.Collections.Generic.List<SViewPoint>();
			instance.type = SMiscFileOperation.FileType.Unknown;
			// The caller supplies the byte count; starting at position 10 with length 4, the loop
			// must end at position 14.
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
                    case 8:
                        instance.code = (Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        
                        if(instance.view == null)
                            instance.view = SViewPoint.DeserializeLengthDelimited(stream);
                        else
                            SViewPoint.DeserializeLengthDelimited(stream, instance.view);
                        continue;
                    case 26:
                        
                        instance.views.Add(SViewPoint.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        instance.result = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 40:
                        instance.progress = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 50:
                        
                        if(instance.sheets == null)
                            instance.sheets = SSheets.DeserializeLengthDelimited(stream);
                        else
                            SSheets.DeserializeLengthDelimited(stream, instance.sheets);
                        continue;
                    case 58:
                        instance.errorMsg = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.cacheChanged = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.type = (SMiscFileOperation.FileType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
        /// Fields go out in field-number order. code, result, progress, cacheChanged and type are
        /// written even when zero or false, so they are always present on the wire.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SViewpointApi instance)
        {
            // The enum is widened to ulong and written as a varint after key byte 8.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);

            if (instance.view != null)
            {
                stream.WriteByte(18);
                // The nested message goes to a scratch stream so its length can be written before
                // it. Only Length bytes of the GetBuffer array are copied, because the array can
                // be longer.
                using (var msView = new global::System.IO.MemoryStream())
                {
                    SViewPoint.Serialize(msView, instance.view);
                    var buffer = msView.GetBuffer();
                    uint length = (uint)msView.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(buffer, 0, (int) length);
                }
            }

            // A null list writes nothing. An empty list also writes nothing, so both read back as
            // an empty list.
            if(instance.views != null)
                foreach(var iterVar in instance.views)
                {
                    // Each element gets its own key byte 26 and length prefix, which matches the
                    // readers' one-element-per-record handling.
                    stream.WriteByte(26);
                    using (var msIterVar = new global::System.IO.MemoryStream())
                    {
                        SViewPoint.Serialize(msIterVar, iterVar);
                        var buffer = msIterVar.GetBuffer();
                        uint length = (uint)msIterVar.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(buffer, 0, (int) length);
                    }
                }
            stream.WriteByte(32);
            // A negative result becomes a large ulong here, and the (int) cast in the readers
            // turns it back into the same value.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.result);

            stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.progress);

            if (instance.sheets != null)
            {
                stream.WriteByte(50);
                using (var msSheets = new global::System.IO.MemoryStream())
                {
                    SSheets.Serialize(msSheets, instance.sheets);
                    var buffer = msSheets.GetBuffer();
                    uint length = (uint)msSheets.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(buffer, 0, (int) length);
                }
            }

            if (instance.errorMsg != null)
            {
                stream.WriteByte(58);
                // The UTF-8 bytes are preceded by their count; an empty string still produces a
                // record of length 0.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.errorMsg));
            }

            stream.WriteByte(64);
            // WriteBool writes a single varint, 1 for true and 0 for false, after key byte 64.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.cacheChanged);

            stream.WriteByte(72);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
        }

		/// <summary>
		/// ToArray returns only the bytes written, not the stream's spare capacity.
		/// </summary>
		public static byte[] SerializeToBytes(SViewpointApi instance)
		{
			using (var stream = new global::System.IO.MemoryStream())
			{
				Serialize(stream, instance);
				return stream.ToArray();
			}
		}    

/// <summary>
/// The numeric values are what goes on the wire in field 1, and no member has the value 3. The
/// upper-case names are aliases that share the value of the member they are set to: for example
/// ADD_LIST and AddBatch are both 20, so either name compares equal to a code 20 read from the
/// stream.
/// </summary>
public enum Code
{GetLoaded=0, GetAllLoaded=1, SyncList=2, Add=4, Change=5, Delete=6, OnAdded=7, OnDeleted=8, OnChanged=9, SetHomeViewpoint=10, GetHomeViewpoint=11, OnChangeHomeViewpoint=12, DeleteBatch=13, SyncSheets=14, GetSheetsDesc=15, SetSheetsDesc=16, SyncSheetsOverwriteLocal=17, OnCacheChanged=18, EditBatch=19, AddBatch=20,
// 025's names (Belbevik's pipe)
ADD=Add, ADD_LIST=AddBatch, DELETE=Delete, DELETE_LIST=DeleteBatch, CHANGE=Change, CHANGED_LIST=EditBatch, HOME_VIEWPOINT=SetHomeViewpoint, GET_ALL=GetAllLoaded, SYNC=SyncList, SYNC_SHEETS=SyncSheets, RESYNC_SHEETS=SyncSheetsOverwriteLocal, GET_SHEETS=GetSheetsDesc, SET_SHEETS_ADD_INFO=SetSheetsDesc,
/// <summary>
/// The notification codes have aliases too: ADDED is OnAdded (7), DELETED is OnDeleted (8), CHANGED
/// is OnChanged (9) and CACHE_CHANGED is OnCacheChanged (18).
/// </summary>
ADDED=OnAdded, DELETED=OnDeleted, CHANGED=OnChanged, HOME_VIEWPOINT_CHANDED=OnChangeHomeViewpoint, CACHE_CHANGED=OnCacheChanged, }

    }
}
