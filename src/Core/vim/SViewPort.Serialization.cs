/*
 * Reads and writes SViewPort in the protocol buffer wire format, where each key is (field number
 * << 3) | wire type. The readers match the single-byte keys of fields 3 to 15 directly and decode
 * the two-byte keys of fields 16 and 17 through ProtocolParser.ReadKey. All three readers share
 * the same field switch and differ only in where they stop: at end of stream, at a varint length
 * prefix, or at a length the caller gives. Serialize writes fields in ascending field order,
 * writing each nested message to a scratch MemoryStream first so that its byte length can precede
 * it.
 */
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace vim
{
	public partial class SViewPort
	{
		/// <summary>
		/// Reads fields until ReadByte returns -1, so it consumes the rest of the stream rather
		/// than stopping at a message boundary. Fields absent from the stream keep whatever the
		/// instance already held, except rotation and creationType, which are reset first.
		/// </summary>
		public static SViewPort Deserialize(Stream stream, SViewPort instance)
		{
			// Used only for field 8; BinaryReader.ReadSingle takes 4 little-endian bytes from the
			// stream's current position.
			var r = new BinaryReader(stream);
			// Resetting these enums before the loop makes an absent field read back as its zero
			// value rather than as a value left from earlier use of the instance.
			instance.rotation = SViewPort.ViewportRotation.None;
			// An existing list is kept, so links read into a reused instance are appended after
			// the ones already there.
			if (instance.links == null)
				instance.links = new System.Collections.Generic.List<SheetLink>();
			instance.creationType = SViewPort.CreationType.Unknown;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					return instance;
				switch(keyByte)
				{
					// Key 26 is field 3 with wire type 2 (3 << 3 | 2 = 26): a length-prefixed
					// Vector3 read in place through a ref to the public field.
					case 26: 
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
						continue;
					case 34: 
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
						continue;
					// Key 40 is field 5 as a varint; the number is cast straight to the enum, so
					// an undefined value is kept as it is rather than rejected.
					case 40: 
						instance.rotation = (SViewPort.ViewportRotation) (int) ProtocolParser.ReadUInt64(stream);
						continue;
					// A nested message is merged into the existing object when there is one;
					// otherwise a new object is created.
					case 50: 
						if(instance.cropBox == null)
							instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
						else
							BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
						continue;
					case 58: 
						instance.viewGuid = ProtocolParser.ReadString(stream);
						continue;
					// Key 69 is field 8 with wire type 5, a fixed 4-byte float, which is why it is
					// read through the BinaryReader instead of ProtocolParser.
					case 69: 
						instance.cropBoxScale = r.ReadSingle();
						continue;
					case 74: 
						instance.Id = ProtocolParser.ReadString(stream);
						continue;
					case 82: 
						instance.detailNumber = ProtocolParser.ReadString(stream);
						continue;
					// Field 11 repeats, so each occurrence adds one more SheetLink.
					case 90: 
						instance.links.Add(SheetLink.DeserializeLengthDelimited(stream));
						continue;
					case 98: 
						if(instance.viewRange == null)
							instance.viewRange = ViewRange.DeserializeLengthDelimited(stream);
						else
							ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
						continue;
					case 106: 
						if(instance.farClipping == null)
							instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
						else
							FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
						continue;
					case 114: 
						instance.ActivePhaseName = ProtocolParser.ReadString(stream);
						continue;
					// The varint is read as 64 bits and truncated to int. This restores negative
					// values that Serialize wrote as a sign-extended ulong: for example, -1
					// written as 0xFFFFFFFFFFFFFFFF reads back as -1.
					case 120: 
						instance.ActivePhaseFilter = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					// Field numbers of 16 and above need a key of at least two varint bytes, so
					// they never match the single-byte cases above; this branch decodes them from
					// the first byte plus the following bytes.
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch(key.Field)
						{
							// Field number 0 is not valid in protocol buffers, so it means the
							// stream is corrupt or misaligned.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16: 
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if(instance.userViewRange == null)
									instance.userViewRange = UserViewRange.DeserializeLengthDelimited(stream);
								else
									UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
								continue;
							case 17: 
								if(key.WireType != Wire.Varint)
									continue;
								instance.creationType = (SViewPort.CreationType) (int) ProtocolParser.ReadUInt64(stream);
								continue;
						}
						// Any unrecognised field is skipped according to its wire type, so reading
						// stays aligned on the next key.
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		}

		/// <summary>
		/// Reads a varint byte length first, then reads fields up to that many bytes, so it can
		/// take one SViewPort embedded in a larger stream; the stream must support Position. For
		/// example, if the prefix is 40 and the stream sits at position 10 after the prefix, the
		/// limit is 50 and reading must end exactly there.
		/// </summary>
		public static SViewPort DeserializeLengthDelimited(Stream stream, SViewPort instance)
		{
			var r = new BinaryReader(stream);
			instance.rotation = SViewPort.ViewportRotation.None;
			if (instance.links == null)
				instance.links = new System.Collections.Generic.List<SheetLink>();
			instance.creationType = SViewPort.CreationType.Unknown;
			long limit = (long) ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Running out of data before the limit throws EndOfStreamException, whereas in the
				// unbounded reader end of stream is the normal exit.
				if(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new EndOfStreamException();
					switch(keyByte)
					{
						case 26: 
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
							continue;
						case 34: 
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
							continue;
						case 40: 
							instance.rotation = (SViewPort.ViewportRotation) (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 50: 
							if(instance.cropBox == null)
								instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
							else
								BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
							continue;
						case 58: 
							instance.viewGuid = ProtocolParser.ReadString(stream);
							continue;
						case 69: 
							instance.cropBoxScale = r.ReadSingle();
							continue;
						case 74: 
							instance.Id = ProtocolParser.ReadString(stream);
							continue;
						case 82: 
							instance.detailNumber = ProtocolParser.ReadString(stream);
							continue;
						case 90: 
							instance.links.Add(SheetLink.DeserializeLengthDelimited(stream));
							continue;
						case 98: 
							if(instance.viewRange == null)
								instance.viewRange = ViewRange.DeserializeLengthDelimited(stream);
							else
								ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
							continue;
						case 106: 
							if(instance.farClipping == null)
								instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
							else
								FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
							continue;
						case 114: 
							instance.ActivePhaseName = ProtocolParser.ReadString(stream);
							continue;
						case 120: 
							instance.ActivePhaseFilter = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								case 16: 
									if(key.WireType != Wire.LengthDelimited)
										continue;
									if(instance.userViewRange == null)
										instance.userViewRange = UserViewRange.DeserializeLengthDelimited(stream);
									else
										UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
									continue;
								case 17: 
									if(key.WireType != Wire.Varint)
										continue;
									instance.creationType = (SViewPort.CreationType) (int) ProtocolParser.ReadUInt64(stream);
									continue;
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else
				{
					// A nested read that runs past the limit means the length prefix and the
					// contents disagree, so the method throws instead of returning a partial
					// result.
					if(stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
			}
			return instance;
		}

		/// <summary>
		/// Works like DeserializeLengthDelimited, but the caller supplies the byte length instead
		/// of the method reading it from the stream; the limit is the current position plus length.
		/// </summary>
		public static SViewPort DeserializeLength(Stream stream, int length, SViewPort instance)
		{
			var r = new BinaryReader(stream);
			instance.rotation = SViewPort.ViewportRotation.None;
			if (instance.links == null)
				instance.links = new System.Collections.Generic.List<SheetLink>();
			instance.creationType = SViewPort.CreationType.Unknown;
			long limit = stream.Position + (long) length;
			while(true)
			{
				if(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new EndOfStreamException();
					switch(keyByte)
					{
						case 26: 
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
							continue;
						case 34: 
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
							continue;
						case 40: 
							instance.rotation = (SViewPort.ViewportRotation) (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 50: 
							if(instance.cropBox == null)
								instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
							else
								BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
							continue;
						case 58: 
							instance.viewGuid = ProtocolParser.ReadString(stream);
							continue;
						case 69: 
							instance.cropBoxScale = r.ReadSingle();
							continue;
						case 74: 
							instance.Id = ProtocolParser.ReadString(stream);
							continue;
						case 82: 
							instance.detailNumber = ProtocolParser.ReadString(stream);
							continue;
						case 90: 
							instance.links.Add(SheetLink.DeserializeLengthDelimited(stream));
							continue;
						case 98: 
							if(instance.viewRange == null)
								instance.viewRange = ViewRange.DeserializeLengthDelimited(stream);
							else
								ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
							continue;
						case 106: 
							if(instance.farClipping == null)
								instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
							else
								FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
							continue;
						case 114: 
							instance.ActivePhaseName = ProtocolParser.ReadString(stream);
							continue;
						case 120: 
							instance.ActivePhaseFilter = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								case 16: 
									if(key.WireType != Wire.LengthDelimited)
										continue;
									if(instance.userViewRange == null)
										instance.userViewRange = UserViewRange.DeserializeLengthDelimited(stream);
									else
										UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
									continue;
								case 17: 
									if(key.WireType != Wire.Varint)
										continue;
									instance.creationType = (SViewPort.CreationType) (int) ProtocolParser.ReadUInt64(stream);
									continue;
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else
				{
					if(stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
			}
			return instance;
		}

		/// <summary>
		/// boxMin, boxMax, rotation, cropBoxScale, ActivePhaseFilter and creationType are written
		/// every time, even at their defaults, while string, message and list members are written
		/// only when they are non-null.
		/// </summary>
		public static void Serialize(Stream stream, SViewPort instance)
		{
			var w = new BinaryWriter(stream);
			stream.WriteByte(26);
			// The Vector3 goes to a scratch stream first because its length prefix must be written
			// before its bytes.
			using(var memstream = new MemoryStream())
			{
				Vector3Serializer.Serialize(memstream, instance.boxMin);
				// GetBuffer returns the internal array, which can be longer than the data, so only
				// Length bytes are copied out.
				var data = memstream.GetBuffer();
				var length = (uint) memstream.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(data, 0, (int) length);
			}

			stream.WriteByte(34);
			using(var memstream = new MemoryStream())
			{
				Vector3Serializer.Serialize(memstream, instance.boxMax);
				var data = memstream.GetBuffer();
				var length = (uint) memstream.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(data, 0, (int) length);
			}

			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.rotation);
			if(instance.cropBox != null)
			{
				stream.WriteByte(50);
				using(var memstream = new MemoryStream())
				{
					BoundingBoxXYZ.Serialize(memstream, instance.cropBox);
					var data = memstream.GetBuffer();
					var length = (uint) memstream.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, (int) length);
				}
			}

			if(instance.viewGuid != null)
			{
				stream.WriteByte(58);
				// A string is written as a varint byte count followed by its UTF-8 bytes, which is
				// the layout ProtocolParser.ReadString reads back.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.viewGuid));
			}

			stream.WriteByte(69);
			// BinaryWriter writes the float as 4 little-endian bytes, the fixed 32-bit layout that
			// key 69 announces.
			w.Write(instance.cropBoxScale);
			if(instance.Id != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Id));
			}

			if(instance.detailNumber != null)
			{
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.detailNumber));
			}

			// Each SheetLink gets its own key 90 and its own length prefix; a null or empty list
			// writes nothing.
			if (instance.links != null)
				foreach (var instanceLink in instance.links)
				{
					stream.WriteByte(90);
					using(var memstream = new MemoryStream())
					{
						SheetLink.Serialize(memstream, instanceLink);
						var data = memstream.GetBuffer();
						var length = (uint) memstream.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(data, 0, (int) length);
					}
				}

			if(instance.viewRange != null)
			{
				stream.WriteByte(98);
				using(var memstream = new MemoryStream())
				{
					ViewRange.Serialize(memstream, instance.viewRange);
					var data = memstream.GetBuffer();
					var length = (uint) memstream.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, (int) length);
				}
			}

			if(instance.farClipping != null)
			{
				stream.WriteByte(106);
				using(var memstream = new MemoryStream())
				{
					FarClipping.Serialize(memstream, instance.farClipping);
					var data = memstream.GetBuffer();
					var length = (uint) memstream.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, (int) length);
				}
			}

			if(instance.ActivePhaseName != null)
			{
				stream.WriteByte(114);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ActivePhaseName));
			}

			stream.WriteByte(120);
			// Casting a negative int to ulong sign-extends it, so -1 becomes a 10-byte varint; the
			// readers' (int) cast undoes this.
			ProtocolParser.WriteUInt64(stream, (ulong) instance.ActivePhaseFilter);
			if(instance.userViewRange != null)
			{
				// Field 16 with wire type 2 has key 130, which takes two varint bytes: 130 & 0x7F
				// = 2 plus the continuation bit gives 130, and 130 >> 7 gives 1.
				stream.Write(new byte[]
				{
					130,
					1
				}, 0, 2);
				using(var memstream = new MemoryStream())
				{
					UserViewRange.Serialize(memstream, instance.userViewRange);
					var data = memstream.GetBuffer();
					var length = (uint) memstream.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, (int) length);
				}
			}

			// Key for field 17 as a varint: 17 << 3 = 136, which is encoded as the two varint
			// bytes 136 and 1.
			stream.Write(new byte[]
			{
				136,
				1
			}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.creationType);
		}

		/// <summary>
		/// Returns a copy of exactly the bytes written, because ToArray stops at Length.
		/// </summary>
		public static byte[] SerializeToBytes(SViewPort instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
