/*
 * Defines the scene description record and its protocol buffers reader and writer, built from raw
 * key bytes plus SilentOrbit ProtocolParser calls. Eleven StorageDef sections and a repeated list
 * of BlobDef entries are nested as length-prefixed sub-messages. Their contents are handled by
 * StorageDefSerializer and BlobDefSerializer, so this class only frames them. The three instance
 * readers share one field loop and differ only in where they stop: the end of the stream, a varint
 * prefix, or a length the caller gives. Serialize writes fields in ascending field-number order
 * and always emits the versions, tangents_hash, units and fixFarScene. SerializeToBytes returns
 * that output with no outer length prefix.
 */
using System;
namespace vim
{
	/// <summary>
	/// Holds data only. The properties map to fields 1 to 17 in declaration order, and no setter
	/// validates its value.
	/// </summary>
	public class VimedSceneDef
	{
		/// <summary>
		/// Field 1. The readers default it to 1 before parsing.
		/// </summary>
		public int major_version { get; set; }
		/// <summary>
		/// Field 2. The readers default it to 0 before parsing.
		/// </summary>
		public int minor_version { get; set; }
		/// <summary>
		/// Fields 3 to 13 run in declaration order from textures to linked_scenes, each a nested
		/// StorageDef. A null section is skipped when writing.
		/// </summary>
		public StorageDef textures { get; set; }
		public StorageDef materials { get; set; }
		public StorageDef meshes { get; set; }
		public StorageDef levels { get; set; }
		public StorageDef mesh_protos { get; set; }
		public StorageDef mesh_inst { get; set; }
		public StorageDef light_protos { get; set; }
		public StorageDef light_inst { get; set; }
		public StorageDef groups { get; set; }
		public StorageDef grids { get; set; }
		public StorageDef linked_scenes { get; set; }
		/// <summary>
		/// Field 14, repeated. It holds one BlobDef per occurrence in the data, in the order they
		/// were read.
		/// </summary>
		public System.Collections.Generic.List<BlobDef> blobs { get; set; }
		/// <summary>
		/// Field 15, stored as a fixed eight-byte value rather than as a varint.
		/// </summary>
		public ulong tangents_hash { get; set; }
		/// <summary>
		/// Field 16. The readers default it to 3 when the data lacks it.
		/// </summary>
		public int units { get; set; }
		/// <summary>
		/// Field 17, encoded as a varint bool.
		/// </summary>
		public bool fixFarScene { get; set; }

		/// <summary>
		/// Parses to the end of the stream, so nothing may follow the message.
		/// </summary>
		public static VimedSceneDef Deserialize(System.IO.Stream stream)
		{
		    var instance = new VimedSceneDef();
		    Deserialize(stream, instance);
		    return instance;
		}

		/// <summary>
		/// For a message preceded by its varint byte count.
		/// </summary>
		public static VimedSceneDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
		    VimedSceneDef instance = new VimedSceneDef();
		    DeserializeLengthDelimited(stream, instance);
		    return instance;
		}

		/// <summary>
		/// For a message of known size inside a larger stream, when the count is held by the caller
		/// rather than stored in the stream.
		/// </summary>
		public static VimedSceneDef DeserializeLength(System.IO.Stream stream, int length)
		{
		    VimedSceneDef instance = new VimedSceneDef();
		    DeserializeLength(stream, length, instance);
		    return instance;
		}

		/// <summary>
		/// Parses an unprefixed buffer, such as the output of SerializeToBytes.
		/// </summary>
		public static VimedSceneDef Deserialize(byte[] buffer)
		{
			VimedSceneDef instance = new VimedSceneDef();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static VimedSceneDef Deserialize(byte[] buffer, VimedSceneDef instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		


		/// <summary>
		/// Defaults are set first so that absent fields come out as major 1, minor 0 and units 3.
		/// The StorageDef sections, tangents_hash and fixFarScene are not reset, so a reused
		/// instance keeps its earlier values for any of them the data lacks.
		/// </summary>
		public static VimedSceneDef Deserialize(System.IO.Stream stream, VimedSceneDef instance)
		{
			// Created per call and used only for the fixed 64-bit tangents_hash.
			var binaryReader = new System.IO.BinaryReader(stream);
		    instance.major_version = 1;
		    instance.minor_version = 0;
			// An existing list is kept. New blobs are appended after whatever it already holds.
			if(instance.blobs == null)
				instance.blobs = new System.Collections.Generic.List<BlobDef>();
		    instance.units = 3;
			while(true)
			{
				int keyByte = stream.ReadByte();
		        if (keyByte == -1)
					break;
					
				switch (keyByte)
				{
		            // Keys 8 and 16 are fields 1 and 2 as varints. The cast to int undoes the
		            // ulong cast in Serialize. For example, a version of -1 is written as
		            // 0xFFFFFFFFFFFFFFFF and comes back as -1.
		            case 8:
		                instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 16:
		                instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            // Keys 26 through 106 step by 8 and are fields 3 to 13 with wire type 2 (3 <<
		            // 3 | 2 = 26). A missing section gets a new StorageDef. An existing one is
		            // passed in so the nested reader fills it in place. A section that appears
		            // twice in the data is therefore read into the same object.
		            case 26:
		                if(instance.textures == null)
		                    instance.textures = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.textures);
		                continue;
		            case 34:
		                if(instance.materials == null)
		                    instance.materials = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.materials);
		                continue;
		            case 42:
		                if(instance.meshes == null)
		                    instance.meshes = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.meshes);
		                continue;
		            case 50:
		                if(instance.levels == null)
		                    instance.levels = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.levels);
		                continue;
		            case 58:
		                if(instance.mesh_protos == null)
		                    instance.mesh_protos = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.mesh_protos);
		                continue;
		            case 66:
		                if(instance.mesh_inst == null)
		                    instance.mesh_inst = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.mesh_inst);
		                continue;
		            case 74:
		                if(instance.light_protos == null)
		                    instance.light_protos = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.light_protos);
		                continue;
		            case 82:
		                if(instance.light_inst == null)
		                    instance.light_inst = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.light_inst);
		                continue;
		            case 90:
		                if(instance.groups == null)
		                    instance.groups = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.groups);
		                continue;
		            case 98:
		                if(instance.grids == null)
		                    instance.grids = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.grids);
		                continue;
		            case 106:
		                if(instance.linked_scenes == null)
		                    instance.linked_scenes = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.linked_scenes);
		                continue;
		            // Key 114 is field 14 with wire type 2. Because the field is repeated, each
		            // occurrence adds an entry instead of replacing one.
		            case 114:
		                    instance.blobs.Add(BlobDefSerializer.DeserializeLengthDelimited(stream));
		                continue;
		            // Key 121 is field 15 with wire type 1 (15 << 3 | 1), which is eight
		            // little-endian bytes.
		            case 121:
		                instance.tangents_hash = binaryReader.ReadUInt64();
		                continue;
				}
					
				// Fields 16 and up need two key bytes, so they never match the single-byte cases
				// above. They arrive here after ReadKey completes the varint. Units and
				// fixFarScene begin with the bytes 128 and 136.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				// No valid message uses field 0, so this means the reader is misaligned or the
				// data is corrupt.
				case 0:
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
// This is field 16 from the decoded key, not the raw key byte 16 handled above as field 2. Only a
// varint wire type is read into units.
case 16:
					if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
						continue;
					instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					break;
// Field 17 is read as a varint bool into fixFarScene, again only for a varint wire type.
case 17:
					if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
						continue;
					instance.fixFarScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					break;
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Every nested section and blob above is read through this length-delimited form of its
		/// own serializer, so a nested reader stops at its own boundary and not at the end of the
		/// outer stream.
		/// </summary>
		public static VimedSceneDef DeserializeLengthDelimited(System.IO.Stream stream, VimedSceneDef instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
		    instance.major_version = 1;
		    instance.minor_version = 0;
			if(instance.blobs == null)
				instance.blobs = new System.Collections.Generic.List<BlobDef>();
		    instance.units = 3;
			// The prefix counts the bytes after itself, so the limit is measured from the position
			// just past it. For example, a prefix of 300 is encoded as the two bytes 172, 2; read
			// at offset 0, it gives a limit of 2 + 300 = 302. The stream must allow its Position
			// to be read.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Landing exactly on the limit ends the message. Passing it means a nested field
				// claimed more bytes than the message holds.
				if(stream.Position >= limit)
				{
		            if(stream.Position == limit)
		                break;
		
					throw new System.InvalidOperationException("Read past max limit");
				}

		        int keyByte = stream.ReadByte();
	            // Unlike the unbounded reader, running out of data before the limit is an error
	            // here, not the normal end.
	            if (keyByte == -1)
	                throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
		            case 8:
		                instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 16:
		                instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 26:
		                if(instance.textures == null)
		                    instance.textures = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.textures);
		                continue;
		            case 34:
		                if(instance.materials == null)
		                    instance.materials = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.materials);
		                continue;
		            case 42:
		                if(instance.meshes == null)
		                    instance.meshes = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.meshes);
		                continue;
		            case 50:
		                if(instance.levels == null)
		                    instance.levels = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.levels);
		                continue;
		            case 58:
		                if(instance.mesh_protos == null)
		                    instance.mesh_protos = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.mesh_protos);
		                continue;
		            case 66:
		                if(instance.mesh_inst == null)
		                    instance.mesh_inst = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.mesh_inst);
		                continue;
		            case 74:
		                if(instance.light_protos == null)
		                    instance.light_protos = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.light_protos);
		                continue;
		            case 82:
		                if(instance.light_inst == null)
		                    instance.light_inst = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.light_inst);
		                continue;
		            case 90:
		                if(instance.groups == null)
		                    instance.groups = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.groups);
		                continue;
		            case 98:
		                if(instance.grids == null)
		                    instance.grids = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.grids);
		                continue;
		            case 106:
		                if(instance.linked_scenes == null)
		                    instance.linked_scenes = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.linked_scenes);
		                continue;
		            case 114:
		                    instance.blobs.Add(BlobDefSerializer.DeserializeLengthDelimited(stream));
		                continue;
		            case 121:
		                instance.tangents_hash = binaryReader.ReadUInt64();
		                continue;
				}
					
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				case 0:
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
case 16:
					if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
						continue;
					instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					break;
case 17:
					if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
						continue;
					instance.fixFarScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					break;
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Same defaults, field loop and limit checks as the prefixed reader.
		/// </summary>
		public static VimedSceneDef DeserializeLength(System.IO.Stream stream, int length, VimedSceneDef instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
		    instance.major_version = 1;
		    instance.minor_version = 0;
			if(instance.blobs == null)
				instance.blobs = new System.Collections.Generic.List<BlobDef>();
		    instance.units = 3;
			// The caller's length counts from the current position, and no prefix is read from the
			// stream.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
		            if(stream.Position == limit)
		                break;
		
					throw new System.InvalidOperationException("Read past max limit");
				}

		        int keyByte = stream.ReadByte();
	            if (keyByte == -1)
	                throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
		            case 8:
		                instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 16:
		                instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
		                continue;
		            case 26:
		                if(instance.textures == null)
		                    instance.textures = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.textures);
		                continue;
		            case 34:
		                if(instance.materials == null)
		                    instance.materials = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.materials);
		                continue;
		            case 42:
		                if(instance.meshes == null)
		                    instance.meshes = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.meshes);
		                continue;
		            case 50:
		                if(instance.levels == null)
		                    instance.levels = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.levels);
		                continue;
		            case 58:
		                if(instance.mesh_protos == null)
		                    instance.mesh_protos = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.mesh_protos);
		                continue;
		            case 66:
		                if(instance.mesh_inst == null)
		                    instance.mesh_inst = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.mesh_inst);
		                continue;
		            case 74:
		                if(instance.light_protos == null)
		                    instance.light_protos = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.light_protos);
		                continue;
		            case 82:
		                if(instance.light_inst == null)
		                    instance.light_inst = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.light_inst);
		                continue;
		            case 90:
		                if(instance.groups == null)
		                    instance.groups = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.groups);
		                continue;
		            case 98:
		                if(instance.grids == null)
		                    instance.grids = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.grids);
		                continue;
		            case 106:
		                if(instance.linked_scenes == null)
		                    instance.linked_scenes = StorageDefSerializer.DeserializeLengthDelimited(stream);
		                else
		                    StorageDefSerializer.DeserializeLengthDelimited(stream, instance.linked_scenes);
		                continue;
		            case 114:
		                    instance.blobs.Add(BlobDefSerializer.DeserializeLengthDelimited(stream));
		                continue;
		            case 121:
		                instance.tangents_hash = binaryReader.ReadUInt64();
		                continue;
				}
					
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				case 0:
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
case 16:
					if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
						continue;
					instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					break;
case 17:
					if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
						continue;
					instance.fixFarScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					break;
				}
			}
			
			return instance;
		}
	
		/// <summary>
		/// The readers match each key on its own, so field order does not matter for parsing.
		/// Repeated blobs do keep their relative order.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, VimedSceneDef instance)
		{
			// Used only for the fixed eight-byte tangents_hash.
			var binaryWriter = new System.IO.BinaryWriter(stream);
		    // Both versions are always written, even at their defaults of 1 and 0. A negative
		    // value cast to ulong becomes a ten-byte varint.
		    stream.WriteByte(8);
		    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);

		    stream.WriteByte(16);
		    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);

		    if (instance.textures != null)
		    {
		        // Key 26 is field 3 with wire type 2. The nested message is serialized into a
		        // scratch MemoryStream first because its byte count must precede its body. The
		        // same pattern repeats for every section and blob below.
		        stream.WriteByte(26);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.textures);
		            var data = ms.ToArray();
		            // This is the varint prefix that the nested DeserializeLengthDelimited reads
		            // to set its limit.
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.materials != null)
		    {
		        stream.WriteByte(34);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.materials);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.meshes != null)
		    {
		        stream.WriteByte(42);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.meshes);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.levels != null)
		    {
		        stream.WriteByte(50);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.levels);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.mesh_protos != null)
		    {
		        stream.WriteByte(58);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.mesh_protos);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.mesh_inst != null)
		    {
		        stream.WriteByte(66);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.mesh_inst);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.light_protos != null)
		    {
		        stream.WriteByte(74);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.light_protos);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.light_inst != null)
		    {
		        stream.WriteByte(82);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.light_inst);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.groups != null)
		    {
		        stream.WriteByte(90);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.groups);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.grids != null)
		    {
		        stream.WriteByte(98);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.grids);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    if (instance.linked_scenes != null)
		    {
		        stream.WriteByte(106);

		        using (var ms = new System.IO.MemoryStream())
		        {
		            StorageDefSerializer.Serialize(ms, instance.linked_scenes);
		            var data = ms.ToArray();
		            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		            stream.Write(data, 0, data.Length);
		        }
		    }

		    // Each blob gets its own key 114 and length prefix. An empty list writes nothing, and
		    // the readers then start from an empty list.
		    if (instance.blobs != null)
		    {
		        foreach (var i in instance.blobs)
		        {
		            stream.WriteByte(114);

		            using (var ms = new System.IO.MemoryStream())
		            {
		                BlobDefSerializer.Serialize(ms, i);
		                var data = ms.ToArray();
		                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)data.Length);
		                stream.Write(data, 0, data.Length);
		            }
		        }
		    }

		    // Key 121 is field 15 with wire type 1. BinaryWriter writes the ulong as eight
		    // little-endian bytes, matching binaryReader.ReadUInt64 in the readers.
		    stream.WriteByte(121);
		    binaryWriter.Write(instance.tangents_hash);

		    // Field 16 as a varint needs the key 16 << 3 = 128. That value does not fit in seven
		    // bits, so it is encoded as the two bytes 128, 1.
		    stream.Write(new byte[] { 128, 1 }, 0, 2);
		    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.units);

		    // Field 17 gives the key 17 << 3 = 136, encoded as 136, 1. Both units and fixFarScene
		    // are always written, even at default values.
		    stream.Write(new byte[] { 136, 1 }, 0, 2);
		    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.fixFarScene);
		}
		
		/// <summary>
		/// The output has no outer length prefix, so it reads back through Deserialize(byte[]) or
		/// Deserialize(Stream).
		/// </summary>
		public static byte[] SerializeToBytes(VimedSceneDef instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
