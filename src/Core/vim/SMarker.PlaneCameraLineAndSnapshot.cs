/*
 * Reads and writes several marker message types in the protocol buffer wire format: a 2D vector, a
 * plane, a camera pose, a coloured line and a snapshot. Each type offers three deserializer
 * framings: read until the stream ends, read a varint length prefix and then that many bytes, or
 * read a length given by the caller. The byte-array overloads and the overloads without an
 * instance wrap the buffer in a MemoryStream or create the instance, then pass on to those
 * framings. Each read loop matches a single key byte against the known field tags, hands nested
 * vectors to Vector3Serializer or Vector3d, and skips any other field through ProtocolParser.
 * Serialize writes every field in tag order and puts the byte length, measured in a scratch
 * MemoryStream, in front of each nested vector.
 */
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// vim protocol buffer model
    /// <dot:primitives>
    /// Vector2:
    ///     float x = 1;
    ///     float y = 2;
    ///
    /// Plane:
    ///     Vector3 normal = 1; // 法线
    ///     float dist = 2; // 距离
    ///     bool exist_bind = 3;
    ///     Vector3 normal_bind = 4;
    ///     double dist_bind = 5;
    ///
    /// CameraTransform:
    ///     Vector3 position = 1; // 相机位置
    ///     Vector3 forward = 2; // 相机前方
    ///     Vector3 up = 3; // 相机上向量
    ///     float fov = 4; // 视锥夹角（垂直）
    ///     float viewToWorldScale = 5; // 视口到世界的尺寸换算（单位：世界单位/像素），用于计算尺寸
    ///     CameraType type = 6; // 相机类型
    ///     bool exist_target = 7; // 是否存在第三个参数target，从vim viewer 5.2.0开始支持。如果此字段为true，则首先使用传入的target指定镜头方向，否则使用传入的forward
    ///     Vector3 target = 8; // 相机目标点
    ///     bool exist_bind = 9;
    ///     Vector3d position_bind = 10;
    ///     Vector3 forward_bind = 11;
    ///     Vector3 up_bind = 12;
    ///     Vector3d target_bind = 13;
    ///     enum CameraType {
    ///         Perspective = 0;
    ///         Orthogonal = 1;
    ///     }
    ///
    /// Line:
    ///     int32 color = 1;
    ///     Vector3 start = 2;
    ///     Vector3 end = 3;
    /// </dot:primitives>
    /// <dot:schematic>
    /// Snapshot:
    ///     string filename = 1; // 文件名（不包括路径和后缀）
    ///     bytes buffer_original = 2; // 原图/大图片数据
    ///     bytes buffer_small = 3; // 缩略图数据
    ///     int32 sub_markups_type = 4; // 预留：对维修标记点的细分标注类型，没有任何更细分的标注时为0，用于实现批量导出。其他不为零的数字具体对应什么类型由各个端项目组来实现。
    ///     Link links = 5; // 与此快照绑定的图纸链接
    ///
    /// Link: // 链接到图纸上，care_part_monitor服务端用来保证与这个图纸有关的对象也会实际从服务端发到监控。
    ///     int64 design_id = 1;
    ///     int64 building_id = 2;
    ///     int64 unit_id = 3;
    /// </dot:schematic>
    /// </summary>
    public partial class SMarker
	{
		public partial struct Vector2
		{
			/// <summary>
			/// Serialize the instance into the stream
			/// </summary>
			public static void Serialize(System.IO.Stream stream, vim.SMarker.Vector2 instance)
			{
				// BinaryWriter writes a float as 4 little-endian bytes, which is the fixed32
				// payload that protobuf expects after these tags.
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
				// The tag byte is (field << 3) | wire type, so 13 = (1 << 3) | 5 means field 1 as
				// fixed32, and 21 below means field 2 as fixed32.
				stream.WriteByte(13);
				bw.Write(instance.x);
				stream.WriteByte(21);
				bw.Write(instance.y);
			}
			
			/// <summary>
			/// ToArray copies only the bytes written, so the result is exactly 10 bytes long: two
			/// tags plus two 4-byte floats.
			/// </summary>
			public static byte[] SerializeToBytes(vim.SMarker.Vector2 instance)
			{
				using (var stream = new System.IO.MemoryStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}

			/// <summary>
			/// Each component's absolute difference must be strictly below epsilon. For example,
			/// (1.0, 2.0) against (1.004, 2.0) with epsilon 0.01 gives 0.004 &lt; 0.01, so the
			/// result is true. With epsilon 0 the result is never true, even for identical vectors,
			/// and any NaN component makes it false.
			/// </summary>
			public static bool IsEquals(SMarker.Vector2 v0, SMarker.Vector2 v1, float epsilon)
			{
				return Math.Abs(v0.x - v1.x) < epsilon
					   && Math.Abs(v0.y - v1.y) < epsilon;
			}
		}

		/// <summary>
		/// Plane is a value type, so the deserializers take it by ref to fill the caller's
		/// variable. It holds a float normal and distance, plus an optional double-precision bound
		/// copy.
		/// </summary>
		public struct Plane
		{
			#region members section
			/// <summary>
			/// This must stay a field, not a property, because the deserializers pass it by ref to
			/// Vector3Serializer.DeserializeLengthDelimited. The same applies to normal_bind.
			/// </summary>
			public Vector3 normal;

			public float dist
			{ get; set; }

			/// <summary>
			/// Create sets this to true together with the _bind values. A default-constructed Plane
			/// leaves it false.
			/// </summary>
			public bool exist_bind
			{ get; set; }

			public Vector3 normal_bind;

			public double dist_bind
			{ get; set; }

			#endregion

			#region deserialize section
			/// <summary>
			/// Starts from an all-zero Plane and reads until the stream has no more bytes.
			/// </summary>
			public static Plane Deserialize(System.IO.Stream stream)
			{
				var instance = new Plane();
				Deserialize(stream, ref instance);
				return instance;
			}
			
			public static Plane DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new Plane();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}
			
			public static Plane DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new Plane();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}
			
			/// <summary>
			/// The whole array is treated as one message, because the stream-to-end reader stops
			/// only at the buffer's end.
			/// </summary>
			public static Plane Deserialize(byte[] buffer)
			{
				var instance = new Plane();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
			
			/// <summary>
			/// Fills the caller's instance and also returns a copy of it. Fields absent from the
			/// buffer keep the values the instance already had.
			/// </summary>
			public static Plane Deserialize(byte[] buffer, ref Plane instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
			
			/// <summary>
			/// Reading stops only when ReadByte returns -1, so the stream must end where the
			/// message ends; any bytes after it are read as more Plane fields. Tags: 10 is field 1
			/// length-delimited, 21 field 2 fixed32, 24 field 3 varint, 34 field 4
			/// length-delimited, and 41 = (5 &lt;&lt; 3) | 1 field 5 fixed64. A repeated tag
			/// overwrites the earlier value.
			/// </summary>
			public static Plane Deserialize(System.IO.Stream stream, ref Plane instance)
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
				while (true)
				{
					int keyByte = stream.ReadByte();
					// Only in this framing is end of stream the normal way out; the bounded
					// variants treat it as an error.
					if (keyByte == -1)
						break;
					
					switch (keyByte)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
							continue;
						case 21:
							instance.dist = br.ReadSingle();
							continue;
						case 24:
							instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 34:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal_bind);
							continue;
						case 41:
							// Wire type 1 carries 8 little-endian bytes, which ReadDouble turns
							// into the double-precision distance.
							instance.dist_bind = br.ReadDouble();
							continue;
						default:
							// This covers any field number not listed, and also a listed field
							// sent with a different wire type. It also covers fields 16 and up,
							// whose key needs more than one varint byte: ReadKey completes the key
							// from this first byte. SkipKey then discards the value according to
							// its wire type, so unknown fields are dropped, not kept.
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							// Field number 0 is never valid in protobuf, so it means the reader is
							// misaligned or the data is corrupt.
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			
			/// <summary>
			/// The varint prefix gives the message size, and the limit is an absolute stream
			/// position. For example, a prefix of 20 read with Position then at 5 gives limit 25.
			/// The stream must therefore support Position.
			/// </summary>
			public static Plane DeserializeLengthDelimited(System.IO.Stream stream, ref Plane instance)
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
				long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Inside a declared length, running out of bytes means the data was truncated.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
							continue;
						case 21:
							instance.dist = br.ReadSingle();
							continue;
						case 24:
							instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 34:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal_bind);
							continue;
						case 41:
							instance.dist_bind = br.ReadDouble();
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				// The loop only guarantees Position >= limit. If the last field's value ran past
				// the limit, for example a nested vector whose length exceeds the bytes left, this
				// check throws.
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			
			/// <summary>
			/// Same as the length-delimited variant, except the caller supplies the length and no
			/// prefix is read.
			/// </summary>
			public static Plane DeserializeLength(System.IO.Stream stream, int length, ref Plane instance)
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException ();
					
					switch (keyByte)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
							continue;
						case 21:
							instance.dist = br.ReadSingle();
							continue;
						case 24:
							instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 34:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal_bind);
							continue;
						case 41:
							instance.dist_bind = br.ReadDouble();
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			#endregion
			
			#region serialize section
			/// <summary>
			/// All five fields are always written, so zero and false values still take space. The
			/// writing order matches the tag numbers.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, Plane instance)
			{
				BinaryWriter bw = new System.IO.BinaryWriter(stream);
				stream.WriteByte(10);
				// The nested vector is first written to a scratch stream, because its length
				// prefix must come before its bytes and the width of a varint depends on that
				// length.
				using (var ms0 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms0, instance.normal);
					uint n0 = (uint)ms0.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n0);
					// GetBuffer returns the internal array, which can be larger than the data
					// written, so only n0 bytes are copied out.
					stream.Write(ms0.GetBuffer(), 0, (int)n0);
				}
				stream.WriteByte(21);
				bw.Write(instance.dist);
				stream.WriteByte(24);
				// The bool is written as a one-byte varint after tag 24 (field 3, wire type 0).
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_bind);
				stream.WriteByte(34);
				using (var ms1 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms1, instance.normal_bind);
					uint n1 = (uint)ms1.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n1);
					stream.Write(ms1.GetBuffer(), 0, (int)n1);
				}
				stream.WriteByte(41);
				bw.Write(instance.dist_bind);
			}
			
			/// <summary>
			/// Returns a new array holding exactly the bytes Serialize produced.
			/// </summary>
			public static byte[] SerializeToBytes(Plane instance)
			{
				using (var stream = new System.IO.MemoryStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}

			// 标准化
			public Plane Normalise()
			{
				// Only normal changes; normal_bind, dist and dist_bind are left as they were, so
				// after this call the float and bound values can disagree. It changes the variable
				// it is called on and returns a copy, so calling it on a temporary copy leaves the
				// original unchanged.
				normal = normal.Normalise();
				return this;
			}

			/// <summary>
			/// Stores the same normal, not normalised, in both vector fields and marks the bind
			/// values present. The distance keeps full precision only in dist_bind. For example,
			/// 0.1 stays the double 0.1, while dist becomes the nearest float, about 0.100000001.
			/// </summary>
			public static Plane Create(Vector3 normal, double dist)
			{
				return new Plane()
				{
					exist_bind = true,
					normal_bind = normal,
					normal = normal,
					dist_bind = dist,
					dist = (float)dist
				};
			}
			#endregion
		}

		/// <summary>
		/// CameraTransform is a reference type, so the deserializers fill the instance passed in
		/// without ref and return the same object.
		/// </summary>
		public class CameraTransform
		{
			#region primitives
			/// <summary>
			/// These numbers are the values written as a varint under tag 48.
			/// </summary>
			public enum CameraType
			{
				Perspective = 0,
				Orthogonal = 1,
			}
			#endregion

			public CameraTransform()
			{
			}

			#region members section
			/// <summary>
			/// The vector members are fields so they can be passed by ref to the vector
			/// deserializers.
			/// </summary>
			public Vector3 position;

			public Vector3 forward;

			public Vector3 up;

			public float fov{ get; set;}

			public float viewToWorldScale{ get; set;}

			public CameraType type{ get; set;}

			public bool exist_target{ get; set;}

			public Vector3 target;

			public bool exist_bind{ get; set;}

			/// <summary>
			/// position_bind and target_bind are double-precision Vector3d values, handled by
			/// Vector3d's own methods, while forward_bind and up_bind stay single-precision
			/// Vector3.
			/// </summary>
			public Vector3d position_bind;

			public Vector3 forward_bind;

			public Vector3 up_bind;

			public Vector3d target_bind;

			#endregion

			#region deserialize section
			/// <summary>
			/// Creates a new camera whose type the reader then sets to Perspective before parsing.
			/// </summary>
			public static CameraTransform Deserialize(System.IO.Stream stream)
			{
				var instance = new CameraTransform();
				Deserialize(stream, instance);
				return instance;
			}
			
			public static CameraTransform DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new CameraTransform();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static CameraTransform DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new CameraTransform();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static CameraTransform Deserialize(byte[] buffer)
			{
				var instance = new CameraTransform();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// type is reset to Perspective first, so a reused instance does not keep Orthogonal
			/// when field 6 is missing. No other field is reset, so missing fields keep their old
			/// values.
			/// </summary>
			public static CameraTransform Deserialize(System.IO.Stream stream, CameraTransform instance)
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
				instance.type = CameraType.Perspective;
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					switch (keyByte)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						case 18:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						case 26:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						// 37 = (4 << 3) | 5 and 45 = (5 << 3) | 5: fov and viewToWorldScale are
						// both fixed32 floats.
						case 37:
							instance.fov = br.ReadSingle();
							continue;
						case 45:
							instance.viewToWorldScale = br.ReadSingle();
							continue;
						case 48:
							// Tag 48 is field 6 as a varint. The 64-bit value is cast straight to
							// the enum, so the number read is stored as it is.
							instance.type = (CameraType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.exist_target = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 66:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.target);
							continue;
						case 72:
							instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 82:
							// 82 = (10 << 3) | 2. Up to 106 = (13 << 3) | 2 every tag still fits
							// in one byte, because the field numbers are at most 15.
							Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind);
							continue;
						case 90:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward_bind);
							continue;
						case 98:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up_bind);
							continue;
						case 106:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			
			/// <summary>
			/// Same tag table as the stream-to-end reader, bounded by a varint length prefix.
			/// Reaching end of stream inside the bound throws.
			/// </summary>
			public static CameraTransform DeserializeLengthDelimited(System.IO.Stream stream, CameraTransform instance)
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
				instance.type = CameraType.Perspective;
				long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						case 18:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						case 26:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						case 37:
							instance.fov = br.ReadSingle();
							continue;
						case 45:
							instance.viewToWorldScale = br.ReadSingle();
							continue;
						case 48:
							instance.type = (CameraType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.exist_target = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 66:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.target);
							continue;
						case 72:
							instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 82:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind);
							continue;
						case 90:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward_bind);
							continue;
						case 98:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up_bind);
							continue;
						case 106:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			
			/// <summary>
			/// Same tag table, bounded by the caller's length instead of a prefix.
			/// </summary>
			public static CameraTransform DeserializeLength(System.IO.Stream stream, int length, CameraTransform instance)
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
				instance.type = CameraType.Perspective;
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException ();
					
					switch (keyByte)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						case 18:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						case 26:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						case 37:
							instance.fov = br.ReadSingle();
							continue;
						case 45:
							instance.viewToWorldScale = br.ReadSingle();
							continue;
						case 48:
							instance.type = (CameraType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.exist_target = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 66:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.target);
							continue;
						case 72:
							instance.exist_bind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 82:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.position_bind);
							continue;
						case 90:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward_bind);
							continue;
						case 98:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up_bind);
							continue;
						case 106:
							Vector3d.DeserializeLengthDelimited(stream, ref instance.target_bind);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			#endregion
			
			#region serialize section
			/// <summary>
			/// All thirteen fields are always written in tag order. This includes target and the
			/// bind vectors even when exist_target or exist_bind is false.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, CameraTransform instance)
			{
				BinaryWriter bw = new System.IO.BinaryWriter(stream);
				stream.WriteByte(10);
				using (var ms0 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms0, instance.position);
					uint n0 = (uint)ms0.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n0);
					stream.Write(ms0.GetBuffer(), 0, (int)n0);
				}
				stream.WriteByte(18);
				using (var ms1 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms1, instance.forward);
					uint n1 = (uint)ms1.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n1);
					stream.Write(ms1.GetBuffer(), 0, (int)n1);
				}
				stream.WriteByte(26);
				using (var ms2 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms2, instance.up);
					uint n2 = (uint)ms2.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
					stream.Write(ms2.GetBuffer(), 0, (int)n2);
				}
				stream.WriteByte(37);
				bw.Write(instance.fov);
				stream.WriteByte(45);
				bw.Write(instance.viewToWorldScale);
				stream.WriteByte(48);
				// The enum is written as a varint, so Perspective takes the single byte 0 after
				// the tag.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
				stream.WriteByte(56);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_target);
				stream.WriteByte(66);
				using (var ms3 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms3, instance.target);
					uint n3 = (uint)ms3.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n3);
					stream.Write(ms3.GetBuffer(), 0, (int)n3);
				}
				stream.WriteByte(72);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_bind);
				stream.WriteByte(82);
				using (var ms4 = new MemoryStream())
				{
					// Vector3d.Serialize writes the double-precision position, and its length is
					// measured the same way as for the float vectors.
					Vector3d.Serialize(ms4, instance.position_bind);
					uint n4 = (uint)ms4.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n4);
					stream.Write(ms4.GetBuffer(), 0, (int)n4);
				}
				stream.WriteByte(90);
				using (var ms5 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms5, instance.forward_bind);
					uint n5 = (uint)ms5.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n5);
					stream.Write(ms5.GetBuffer(), 0, (int)n5);
				}
				stream.WriteByte(98);
				using (var ms6 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms6, instance.up_bind);
					uint n6 = (uint)ms6.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n6);
					stream.Write(ms6.GetBuffer(), 0, (int)n6);
				}
				stream.WriteByte(106);
				using (var ms7 = new MemoryStream())
				{
					Vector3d.Serialize(ms7, instance.target_bind);
					uint n7 = (uint)ms7.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n7);
					stream.Write(ms7.GetBuffer(), 0, (int)n7);
				}
			}
			
			/// <summary>
			/// Returns a new array holding exactly the serialized camera bytes.
			/// </summary>
			public static byte[] SerializeToBytes(CameraTransform instance)
			{
				using (var stream = new System.IO.MemoryStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}
			#endregion
		}

		/// <summary>
		/// A coloured line segment, stored as an int colour and two float end points.
		/// </summary>
		public class Line
		{
			public Line()
			{
			}

			#region members section
			/// <summary>
			/// Written as a varint of the sign-extended value, so negative colours round-trip but
			/// cost more bytes.
			/// </summary>
			public int color{ get; set;}

			/// <summary>
			/// start and end are fields because they are passed by ref to Vector3Serializer.
			/// </summary>
			public Vector3 start;

			public Vector3 end;

			#endregion

			#region deserialize section
			public static Line Deserialize(System.IO.Stream stream)
			{
				var instance = new Line();
				Deserialize(stream, instance);
				return instance;
			}
			
			public static Line DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new Line();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static Line DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new Line();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static Line Deserialize(byte[] buffer)
			{
				var instance = new Line();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static Line Deserialize(byte[] buffer, Line instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// No BinaryReader is needed here, because Line has no fixed-width fields: its colour
			/// is a varint and its points are length-delimited.
			/// </summary>
			public static Line Deserialize(System.IO.Stream stream, Line instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					switch (keyByte)
					{
						case 8:
							// Tag 8 is field 1 as a varint. The 64-bit value is truncated to int,
							// so -1, written as the 64-bit all-ones value, reads back as -1.
							instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 26:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			
			/// <summary>
			/// Same tags as the stream-to-end reader, limited to the length given by the varint
			/// prefix. The final check catches a field that ran past that limit.
			/// </summary>
			public static Line DeserializeLengthDelimited(System.IO.Stream stream, Line instance)
			{
				long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 8:
							instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 26:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			
			/// <summary>
			/// The caller gives the byte count, and no prefix is read.
			/// </summary>
			public static Line DeserializeLength(System.IO.Stream stream, int length, Line instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException ();
					
					switch (keyByte)
					{
						case 8:
							instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 26:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			#endregion
			
			#region serialize section
			/// <summary>
			/// The colour is cast to ulong, which sign-extends negative values, so any negative
			/// colour takes ten varint bytes. A positive colour such as 65280 needs 16 bits, which
			/// comes to three varint bytes.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, Line instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(18);
				// start and end are each serialized into a scratch stream so their length can be
				// written before their bytes.
				using (var ms0 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms0, instance.start);
					uint n0 = (uint)ms0.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n0);
					stream.Write(ms0.GetBuffer(), 0, (int)n0);
				}
				stream.WriteByte(26);
				using (var ms1 = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms1, instance.end);
					uint n1 = (uint)ms1.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n1);
					stream.Write(ms1.GetBuffer(), 0, (int)n1);
				}
			}
			
			/// <summary>
			/// Returns a new array holding exactly the serialized line bytes.
			/// </summary>
			public static byte[] SerializeToBytes(Line instance)
			{
				using (var stream = new System.IO.MemoryStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}
			#endregion
		}

		public partial class Snapshot
		{
			#region members section
			/// <summary>
			/// filename, the two buffers, sub_markups_type and links are the fields named in the
			/// schema above.
			/// </summary>
			public string filename{ get; set;}

			/// <summary>
			/// [NonSerialized] keeps the stream fields and the path and MIME-type strings below out
			/// of .NET runtime serialization. None of them appear among the schema's fields.
			/// </summary>
			[System.NonSerialized]
			public System.IO.Stream data_original;

			[System.NonSerialized]
			public System.IO.Stream data_small;

			public byte[] buffer_original{ get; set;}

			public byte[] buffer_small{ get; set;}

			public int sub_markups_type{ get; set;}

			/// <summary>
			/// links is a field rather than a property, unlike the other schema members here.
			/// </summary>
			public SMarker.Snapshot.LinksStruct links;

			[System.NonSerialized]
			public string data_path_original;

			[System.NonSerialized]
			public string data_mime_type;

			#endregion

			#region deserialize section
			/// <summary>
			/// Each of these entry points creates a fresh Snapshot and hands it to the overload
			/// that takes an instance, which does the field parsing.
			/// </summary>
			public static Snapshot Deserialize(System.IO.Stream stream)
			{
				var instance = new Snapshot();
				Deserialize(stream, instance);
				return instance;
			}
			
			public static Snapshot DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new Snapshot();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static Snapshot DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new Snapshot();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			/// <summary>
			/// The whole array is parsed as one Snapshot message.
			/// </summary>
			public static Snapshot Deserialize(byte[] buffer)
			{
				var instance = new Snapshot();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Fills the given instance from the buffer and returns that same reference. Fields
			/// absent from the buffer are left as they were.
			/// </summary>
			public static Snapshot Deserialize(byte[] buffer, Snapshot instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			#endregion
		}
	}
}
