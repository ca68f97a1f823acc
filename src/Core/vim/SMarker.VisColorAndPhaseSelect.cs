/*
 * Holds a marker's visibility, color and phase selections and converts the first two to and from
 * the protocol-buffer wire format by hand. VisSelect carries a nested VisGroup as field 1 plus two
 * varint fields, and ColorSelect carries only a nested ColorGroup as field 1. Each nested group is
 * written with a varint length prefix measured from a scratch MemoryStream. The readers fill an
 * instance in place and reuse an existing group object instead of replacing it. clone and IsEquals
 * give copies and value comparison, handing the group part to the group types' own clone and
 * isEquals.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Field 1 is group (length-delimited); field 2 is discipline and field 3 is
		/// sceneVisibility, both varints.
		/// </summary>
		public class VisSelect
		{
			public VisGroup group { get; set; }
			public int discipline { get; set; }
			public int sceneVisibility { get; set; }

			/// <summary>
			/// The Stream overload reads to the end of the stream, so the stream must contain only
			/// this message.
			/// </summary>
			public static VisSelect Deserialize(Stream stream)
			{
				VisSelect instance = new VisSelect();
				Deserialize(stream, instance);
				return instance;
			}

			public static VisSelect DeserializeLengthDelimited(Stream stream)
			{
				VisSelect instance = new VisSelect();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static VisSelect DeserializeLength(Stream stream, int length)
			{
				VisSelect instance = new VisSelect();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static VisSelect Deserialize(byte[] buffer)
			{
				VisSelect instance = new VisSelect();
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize((Stream)ms, instance);
				return instance;
			}

			public static VisSelect Deserialize(byte[] buffer, VisSelect instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize((Stream)ms, instance);
				return instance;
			}

			/// <summary>
			/// Loops until ReadByte returns -1. Keys 10, 16 and 24 are fields 1, 2 and 3; any other
			/// field is skipped, and field 0 throws.
			/// </summary>
			public static VisSelect Deserialize(Stream stream, VisSelect instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							// An existing group object is passed to the two-argument overload
							// rather than replaced, so references held to it elsewhere stay
							// attached to this selection.
							if (instance.group == null)
								instance.group = VisGroup.DeserializeLengthDelimited(stream);
							else
								VisGroup.DeserializeLengthDelimited(stream, instance.group);
							continue;
						case 16:
							// Truncating the 64-bit varint to int brings back negative values
							// written by Serialize: -1 leaves as ten bytes and returns as -1.
							instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}
				return instance;
			}

			/// <summary>
			/// The reader is bounded by a varint length prefix: if Position is 21 after a prefix of
			/// 5, it stops at 26.
			/// </summary>
			public static VisSelect DeserializeLengthDelimited(Stream stream, VisSelect instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							if (instance.group == null)
								instance.group = VisGroup.DeserializeLengthDelimited(stream);
							else
								VisGroup.DeserializeLengthDelimited(stream, instance.group);
							continue;
						case 16:
							instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}
				// A position past the limit means a field, most likely the nested group, ran over
				// the end given by the prefix.
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Works like the length-delimited reader, but the caller gives the byte count and the
			/// stream must already sit at the first key.
			/// </summary>
			public static VisSelect DeserializeLength(Stream stream, int length, VisSelect instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							if (instance.group == null)
								instance.group = VisGroup.DeserializeLengthDelimited(stream);
							else
								VisGroup.DeserializeLengthDelimited(stream, instance.group);
							continue;
						case 16:
							instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// group is written only when it is not null, while discipline and sceneVisibility are
			/// always written, zeros included. No outer length prefix is added.
			/// </summary>
			public static void Serialize(Stream stream, VisSelect instance)
			{
				if (instance.group != null)
				{
					stream.WriteByte(10);
					using (MemoryStream ms_for_group = new MemoryStream())
					{
						VisGroup.Serialize(ms_for_group, instance.group);
						uint length_for_group = (uint)ms_for_group.Length;
						ProtocolParser.WriteUInt32(stream, length_for_group);
						// GetBuffer can return an array longer than the data, so only
						// length_for_group bytes are copied.
						stream.Write(ms_for_group.GetBuffer(), 0, (int)length_for_group);
					}
				}
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
			}

			public static byte[] SerializeToBytes(VisSelect instance)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}
			/// <summary>
			/// A null group stays null; otherwise the copy gets group.clone(), so the result does
			/// not share the source's group object.
			/// </summary>
			public VisSelect clone()
			{
				VisSelect result = new VisSelect();
				if (group != null)
					result.group = group.clone();
				result.discipline = discipline;
				result.sceneVisibility = sceneVisibility;

				return result;
			}
			/// <summary>
			/// Two nulls are equal and a single null is not. Otherwise the two ints are compared
			/// first, and only when both match are the groups passed to VisGroup.isEquals, even if
			/// either group is null.
			/// </summary>
			public static bool IsEquals(VisSelect s0, VisSelect s1)
			{
				if (s0 == null)
				{
					if (s1 == null)
						return true;
					return false;
				}
				else if (s1 == null)
				{
					return false;
				}

				if (s0.discipline != s1.discipline)
					return false;

				if (s0.sceneVisibility != s1.sceneVisibility)
					return false;

				return VisGroup.isEquals(s0.group, s1.group);
			}

		}

		/// <summary>
		/// The only field is group, field 1, length-delimited.
		/// </summary>
		public class ColorSelect
		{
			public ColorGroup group { get; set; }

			public static ColorSelect Deserialize(Stream stream)
			{
				ColorSelect instance = new ColorSelect();
				Deserialize(stream, instance);
				return instance;
			}

			public static ColorSelect DeserializeLengthDelimited(Stream stream)
			{
				ColorSelect instance = new ColorSelect();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ColorSelect DeserializeLength(Stream stream, int length)
			{
				ColorSelect instance = new ColorSelect();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ColorSelect Deserialize(byte[] buffer)
			{
				ColorSelect instance = new ColorSelect();
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize((Stream)ms, instance);
				return instance;
			}

			public static ColorSelect Deserialize(byte[] buffer, ColorSelect instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize((Stream)ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. Key 10 fills or replaces the group; other fields are
			/// skipped, and field 0 throws.
			/// </summary>
			public static ColorSelect Deserialize(Stream stream, ColorSelect instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							// Reuses an existing ColorGroup object, just as VisSelect does with
							// its group.
							if (instance.group == null)
								instance.group = ColorGroup.DeserializeLengthDelimited(stream);
							else
								ColorGroup.DeserializeLengthDelimited(stream, instance.group);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}
				return instance;
			}

			/// <summary>
			/// Stops at the end given by the varint length prefix, and throws if the stream ends
			/// early or the last field overshoots.
			/// </summary>
			public static ColorSelect DeserializeLengthDelimited(Stream stream, ColorSelect instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							if (instance.group == null)
								instance.group = ColorGroup.DeserializeLengthDelimited(stream);
							else
								ColorGroup.DeserializeLengthDelimited(stream, instance.group);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// The caller supplies the byte count instead of a prefix, and the stream must already
			/// sit at the first key.
			/// </summary>
			public static ColorSelect DeserializeLength(Stream stream, int length, ColorSelect instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							if (instance.group == null)
								instance.group = ColorGroup.DeserializeLengthDelimited(stream);
							else
								ColorGroup.DeserializeLengthDelimited(stream, instance.group);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// With a null group nothing at all is written, so the message is empty and reading it
			/// back leaves group null.
			/// </summary>
			public static void Serialize(Stream stream, ColorSelect instance)
			{
				if (instance.group != null)
				{
					stream.WriteByte(10);
					using (MemoryStream ms_for_group = new MemoryStream())
					{
						ColorGroup.Serialize(ms_for_group, instance.group);
						uint length_for_group = (uint)ms_for_group.Length;
						ProtocolParser.WriteUInt32(stream, length_for_group);
						stream.Write(ms_for_group.GetBuffer(), 0, (int)length_for_group);
					}
				}
			}

			public static byte[] SerializeToBytes(ColorSelect instance)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					Serialize(stream, instance);
					return stream.ToArray();
				}
			}
			/// <summary>
			/// Copies the group through ColorGroup's clone, or leaves it null.
			/// </summary>
			public ColorSelect clone()
			{
				ColorSelect result = new ColorSelect();
				if (group != null)
					result.group = group.clone();
				return result;
			}
			/// <summary>
			/// Two nulls are equal and a single null is not; otherwise the result is
			/// ColorGroup.isEquals on the two groups, which may themselves be null.
			/// </summary>
			public static bool IsEquals(ColorSelect s0, ColorSelect s1)
			{
				if(s0 == null)
				{
					if (s1 == null)
						return true;
					return false;
				} else if(s1 == null)
				{
					return false;
				}

				return ColorGroup.isEquals(s0.group, s1.group);
			}

		}

		public partial class PhaseSelect
		{
			public int sceneState { get; set; }

			public int filter { get; set; }

			public string activeName { get; set; }

			/// <summary>
			/// Each factory creates a new PhaseSelect and fills it through the matching overload
			/// that takes an instance.
			/// </summary>
			public static PhaseSelect Deserialize(Stream stream)
			{
				PhaseSelect instance = new PhaseSelect();
				Deserialize(stream, instance);
				return instance;
			}

			public static PhaseSelect DeserializeLengthDelimited(Stream stream)
			{
				PhaseSelect instance = new PhaseSelect();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static PhaseSelect DeserializeLength(Stream stream, int length)
			{
				PhaseSelect instance = new PhaseSelect();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// The buffer is wrapped in a MemoryStream that is disposed once reading finishes, and
			/// the stream overload reads the whole buffer as one message.
			/// </summary>
			public static PhaseSelect Deserialize(byte[] buffer)
			{
				PhaseSelect instance = new PhaseSelect();
				using (MemoryStream ms = new MemoryStream(buffer))
					Deserialize((System.IO.Stream)ms, instance);
				return instance;
			}

		}

	}
}
