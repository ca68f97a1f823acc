/*
 * An axis-aligned box given by two corner points that starts out empty and grows as points are
 * added. It has an optional frame, and reads and writes both in the protocol buffers wire format.
 * The read loops mirror those of Transform_d: fields 1 and 2 are the corners, and field 3 is the
 * frame. The frame is created on first read and merged into on later reads, and it is written only
 * when set. The helper half adds growth, union, center, half-extent and size queries, moving, and
 * mirroring across x.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using ralveto.scene;

namespace vim
{
	public partial class BoundingBoxXYZ
	{
		/// <summary>
		/// The empty box puts min above max on every axis, so IsValid is false until a point is
		/// added. Using half of double.MaxValue keeps maxPt - minPt at -double.MaxValue, finite
		/// rather than infinite.
		/// </summary>
		public vim.Vector3d minPt = new vim.Vector3d {
			x = 0.5 * double.MaxValue,
			y = 0.5 * double.MaxValue,
			z = 0.5 * double.MaxValue
		};

		public vim.Vector3d maxPt = new vim.Vector3d {
			x = -0.5 * double.MaxValue,
			y = -0.5 * double.MaxValue,
			z = -0.5 * double.MaxValue
		};

		[Hidden]
		public bool isBig = false;

		/// <summary>
		/// True only when min does not exceed max on any axis; a single added point gives a valid
		/// box of zero size.
		/// </summary>
		[Hidden]
		public bool IsValid
        {
			get
            {
				return maxPt.x >= minPt.x && maxPt.y >= minPt.y && maxPt.z >= minPt.z;
			}
        }

        /// <summary>
        /// Optional; null means no frame, and Serialize then omits field 3.
        /// </summary>
        public vim.Transform_d transform { get; set; }

		public static BoundingBoxXYZ Deserialize(System.IO.Stream stream)
		{
			BoundingBoxXYZ instance = new BoundingBoxXYZ();
			Deserialize(stream, instance);
			return instance;
		}

		public static BoundingBoxXYZ DeserializeLengthDelimited(System.IO.Stream stream)
		{
			BoundingBoxXYZ instance = new BoundingBoxXYZ();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static BoundingBoxXYZ DeserializeLength(System.IO.Stream stream, int length)
		{
			BoundingBoxXYZ instance = new BoundingBoxXYZ();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static BoundingBoxXYZ Deserialize(byte[] buffer)
		{
			BoundingBoxXYZ instance = new BoundingBoxXYZ();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static BoundingBoxXYZ Deserialize(byte[] buffer, BoundingBoxXYZ instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fields missing from the stream keep their defaults, so a stream without both corners can
		/// leave the box invalid.
		/// </summary>
		public static BoundingBoxXYZ Deserialize(System.IO.Stream stream, BoundingBoxXYZ instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						continue;
					case 18:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						continue;
					case 26:
						// The frame is allocated the first time field 3 appears; a repeated field
						// 3 is merged into the existing frame.
						if (instance.transform == null)
							instance.transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static BoundingBoxXYZ DeserializeLengthDelimited(System.IO.Stream stream, BoundingBoxXYZ instance)
		{
			// Position is read after the prefix, so the limit counts from the first byte of the
			// message body.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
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
							vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
							continue;
						case 18:
							vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
							continue;
						case 26:
							if (instance.transform == null)
								instance.transform = vim.Transform_d.DeserializeLengthDelimited(stream);
							else
								vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		public static BoundingBoxXYZ DeserializeLength(System.IO.Stream stream, int length, BoundingBoxXYZ instance)
		{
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
							vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
							continue;
						case 18:
							vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
							continue;
						case 26:
							if (instance.transform == null)
								instance.transform = vim.Transform_d.DeserializeLengthDelimited(stream);
							else
								vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				else if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}
		
		/// <summary>
		/// Both corners are always written as fields 1 and 2, each length-prefixed from a scratch
		/// stream.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, BoundingBoxXYZ instance)
		{

			stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				vim.Vector3d.Serialize(ms, instance.minPt);
				
				var msLength = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
			}
			
			stream.WriteByte(18);
			using (var ms = new MemoryStream())
			{
				vim.Vector3d.Serialize(ms, instance.maxPt);
				
				var msLength = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				stream.Write(ms.GetBuffer(), 0, (int)msLength);
			}
			
			// Field 3 is written only for a non-null frame, matching the readers that leave it
			// null when absent.
			if (instance.transform != null)
			{
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					vim.Transform_d.Serialize(ms, instance.transform);
					
					var msLength = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
		}

		public static byte[] SerializeToBytes(BoundingBoxXYZ instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

namespace vim
{
	public partial class BoundingBoxXYZ
	{
		public override string ToString()
        {
			// Prints center and half-extent, not the corners.
			return IsValid ? $"c = {GetCenter()}, e = {GetExtent()}" : "INVALID";
		}

		public void AddPoint(Vector3d v)
        {
			AddPoint(v.x, v.y, v.z);
		}

		public void Scale(double sc)
        {
			this.minPt.Scale(sc);
			this.maxPt.Scale(sc);
		}

		/// <summary>
		/// Each axis grows independently; on an empty box, adding (1,2,3) sets both corners to
		/// (1,2,3).
		/// </summary>
		public void AddPoint(double x, double y, double z)
		{
			if (minPt.x > x) minPt.x = x;
			if (minPt.y > y) minPt.y = y;
			if (minPt.z > z) minPt.z = z;
			if (maxPt.x < x) maxPt.x = x;
			if (maxPt.y < y) maxPt.y = y;
			if (maxPt.z < z) maxPt.z = z;
		}

		/// <summary>
		/// Example: min (0,0,0), max (4,2,6) gives center (2,1,3).
		/// </summary>
		public Vector3d GetCenter()
        {
			return new Vector3d
			{
				x = 0.5 * (maxPt.x + minPt.x),
				y = 0.5 * (maxPt.y + minPt.y),
				z = 0.5 * (maxPt.z + minPt.z)
			};
		}

		/// <summary>
		/// Half the size on each axis; for min (0,0,0), max (4,2,6) this is (2,1,3).
		/// </summary>
		public Vector3d GetExtent()
		{
			return new Vector3d
			{
				x = 0.5 * (maxPt.x - minPt.x),
				y = 0.5 * (maxPt.y - minPt.y),
				z = 0.5 * (maxPt.z - minPt.z)
			};
		}

		/// <summary>
		/// For the empty box each component is -double.MaxValue, still finite because of the
		/// half-MaxValue defaults.
		/// </summary>
		public Vector3d GetSize()
		{
			return new Vector3d
			{
				x = maxPt.x - minPt.x,
				y = maxPt.y - minPt.y,
				z = maxPt.z - minPt.z
			};
		}

		/// <summary>
		/// Subtracts the offset, moving the box by -offs: offs (1,0,0) turns x in [0,4] into
		/// [-1,3].
		/// </summary>
		public void OffsetBy(Vector3d offs)
        {
			this.minPt.x -= offs.x;
			this.minPt.y -= offs.y;
			this.minPt.z -= offs.z;

			this.maxPt.x -= offs.x;
			this.maxPt.y -= offs.y;
			this.maxPt.z -= offs.z;
		}

		public void Union(BoundingBoxXYZ other)
        {
			// Adding an empty box's corners would make this box span the whole range of doubles,
			// so empty and null boxes are skipped.
			if (other == null || !other.IsValid)
				return;

			AddPoint(other.minPt);
			AddPoint(other.maxPt);
		}

		/// <summary>
		/// Copies the coordinate values, so this box does not take over other's corner objects.
		/// </summary>
		public void Set(BoundingBoxXYZ other)
        {
			minPt.Set(other.minPt.x, other.minPt.y, other.minPt.z);
			maxPt.Set(other.maxPt.x, other.maxPt.y, other.maxPt.z);
		}

		/// <summary>
		/// The corners are replaced by new vectors; c (2,1,3), e (2,1,3) gives min (0,0,0), max
		/// (4,2,6), and a negative extent component leaves the box invalid.
		/// </summary>
		public void SetCenterExtent(Vector3d c, Vector3d e)
        {
			minPt = c - e;
			maxPt = c + e;
		}

		/// <summary>
		/// Mirrors across the x = 0 plane: x in [1,5] has center 3 and extent 2, giving [-5,-1];
		/// the frame is not carried over and this box is unchanged.
		/// </summary>
		public BoundingBoxXYZ MakeInvertX()
        {
			var invBB = new BoundingBoxXYZ();
			var invC = GetCenter();
			invC.x = -invC.x;
			invBB.SetCenterExtent(invC, GetExtent());
			return invBB;
		}
	}
}
