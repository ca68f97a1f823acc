/*
 * Stores a project's links to outside services and converts them to and from the protocol buffer
 * wire format using the SilentOrbit ProtocolParser helpers. The root holds an email string and
 * three nested messages (`Procore`, `Box`, `Forge`), and `Procore` in turn holds a
 * `ConnectionSettings`. Every class here has the same reader set: thin wrappers create or wrap an
 * instance and call one of three core loops. Those loops differ only in where reading stops: at
 * end of stream, at a varint length prefix, or at a caller-given length. Nested messages are
 * written with a length prefix and read back through `DeserializeLengthDelimited`, so tags in
 * `Serialize` and in the readers must stay in step.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	/// <summary>
	/// Root message with four fields, each optional. Field 1 is the email string. Fields 2 to 4 are
	/// the `procore`, `box` and `forge` messages, which are stored length-delimited inside the
	/// root. A null member is left out when serializing. When decoding, a member stays null unless
	/// its tag appears.
	/// </summary>
	public class ProjectExternalLinks
	{
		/// <summary>
		/// Field 1, tag 10. It is written only when non-null.
		/// </summary>
		public string email { get; set; }

		/// <summary>
		/// Field 2, tag 18. It is written as a length-prefixed nested message.
		/// </summary>
		public Procore procore { get; set; }

		/// <summary>
		/// Field 3, tag 26. It is written as a length-prefixed nested message.
		/// </summary>
		public Box box { get; set; }

		/// <summary>
		/// Field 4, tag 34. It is written as a length-prefixed nested message.
		/// </summary>
		public Forge forge { get; set; }

		#region class Shortcut

		/// <summary>
		/// Two-string message used as a list element inside `Box`. Both fields are optional on the
		/// wire, so a decoded `Shortcut` can have either string left null.
		/// </summary>
		public class Shortcut
		{
			public string path_id { get; set; }
			public string name { get; set; }

			/// <summary>
			/// Reads fields until the stream runs out, so the stream must contain exactly one
			/// `Shortcut` with nothing after it.
			/// </summary>
			public static Shortcut Deserialize(Stream stream)
			{
				Shortcut instance = new Shortcut();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Expects a varint byte count before the fields. `Box` stores each list entry in this
			/// form.
			/// </summary>
			public static Shortcut DeserializeLengthDelimited(Stream stream)
			{
				Shortcut instance = new Shortcut();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// For callers that already know the message size, such as from an enclosing record.
			/// The stream must support `Position`.
			/// </summary>
			public static Shortcut DeserializeLength(Stream stream, int length)
			{
				Shortcut instance = new Shortcut();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the array in a `MemoryStream`, so the whole buffer is parsed as one message.
			/// The stream is disposed when parsing ends.
			/// </summary>
			public static Shortcut Deserialize(byte[] buffer)
			{
				Shortcut instance = new Shortcut();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Merges into an existing instance: fields found in the buffer overwrite the current
			/// values, and absent fields keep theirs.
			/// </summary>
			public static Shortcut Deserialize(byte[] buffer, Shortcut instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Core unbounded reader. It loops over key bytes and stops cleanly only when
			/// `ReadByte` returns -1 at a field boundary. A value cut short mid-field is left to
			/// the `ProtocolParser` read call to report.
			/// </summary>
			public static Shortcut Deserialize(Stream stream, Shortcut instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					// A protocol buffer key is (field number << 3) | wire type. Here tag 10 = (1
					// << 3) | 2 and tag 18 = (2 << 3) | 2, both length-delimited strings. Matching
					// on the single first byte works because keys for field numbers below 16 fit
					// in one varint byte.
					switch (keyByte)
					{
						case 10:
						{
							instance.path_id = ProtocolParser.ReadString(stream);
							continue;
						}

						case 18:
						{
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						}

						// Any other first byte is a field this class does not handle, or a known
						// field number with an unexpected wire type. `ReadKey` finishes decoding
						// the full varint key, starting from the byte already consumed.
						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								// Field number 0 is not valid in the protocol buffer format, so it
								// means the reader is misaligned or the input is corrupt, not that
								// the field is unknown.
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							// Skips the unknown field's value according to its wire type, so
							// messages carrying extra fields still decode.
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Shortcut DeserializeLengthDelimited(Stream stream, Shortcut instance)
			{
				// The prefix gives the message size in bytes. Adding the current position turns it
				// into an absolute end: a prefix of 6 read with `Position` then at 20 gives a
				// limit of 26.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					// Landing exactly on the limit ends the message. Being past it means the last
					// field's value ran over the declared size, which is reported rather than
					// accepted.
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					// Unlike the unbounded reader, running out of stream here is an error, because
					// the declared size promised more bytes.
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
						{
							instance.path_id = ProtocolParser.ReadString(stream);
							continue;
						}

						case 18:
						{
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Shortcut DeserializeLength(Stream stream, int length, Shortcut instance)
			{
				// No prefix is read; the caller's length sets the end directly, e.g. `Position`
				// 100 plus length 12 gives a limit of 112.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
						{
							instance.path_id = ProtocolParser.ReadString(stream);
							continue;
						}

						case 18:
						{
							instance.name = ProtocolParser.ReadString(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Null strings are omitted entirely. An empty string is still written as its tag plus
			/// a zero length, so it reads back as empty rather than null.
			/// </summary>
			public static void Serialize(Stream stream, Shortcut instance)
			{
				if(instance.path_id != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.path_id));
				}
				if(instance.name != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
				}
			}

			/// <summary>
			/// `ToArray` returns just the written bytes, not the stream's spare capacity.
			/// </summary>
			public static byte[] SerializeToBytes(Shortcut instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		#endregion

		#region class Procore

		/// <summary>
		/// Wire layout: field 1 `relatedId` (varint), field 2 company name, field 3 project name,
		/// field 4 connection settings (nested), field 5 `externalCompanyId` (varint). Field
		/// numbers follow that order, not the order the properties are declared in.
		/// </summary>
		public class Procore
		{
			public long relatedId { get; set; }
			public string externalCompanyName { get; set; }
			public string externalProjectName { get; set; }

			public ConnectionSettings externalConnectionSettings { get; set; }
			public long externalCompanyId { get; set; }

			/// <summary>
			/// Missing settings count as enabled. With `externalConnectionSettings` null this is
			/// true, and with settings present any nonzero flag is true. So only an explicit
			/// `procore_coordination_issues` of 0 turns it off.
			/// </summary>
			public bool EnableCoordinationIssues => externalConnectionSettings == null || externalConnectionSettings.procore_coordination_issues != 0;
			/// <summary>
			/// Uses the same rule as `EnableCoordinationIssues`, applied to `procore_documents`:
			/// null settings or a nonzero value gives true, and 0 gives false.
			/// </summary>
			public bool EnableDocuments => externalConnectionSettings == null || externalConnectionSettings.procore_documents != 0;

			/// <summary>
			/// Two nulls are equal and a single null is not. Strings are compared with
			/// `string.Equals`, which is ordinal and case-sensitive. Settings are compared by their
			/// two flag values, not by reference.
			/// </summary>
			public static bool IsEquals(Procore o0, Procore o1)
			{
				if (o0 == null)
					return o1 == null;
				if (o1 == null)
					return false;
				if (o0.relatedId != o1.relatedId) return false;
				if (!string.Equals(o0.externalCompanyName, o1.externalCompanyName)) return false;
				if (o0.externalCompanyId != o1.externalCompanyId) return false;
				if (!string.Equals(o0.externalProjectName, o1.externalProjectName)) return false;
				// All other fields are already known to match here. So if `o0` has no settings,
				// the result depends only on `o1` also having none.
				if (o0.externalConnectionSettings == null)
					return o1.externalConnectionSettings == null;
				if (o1.externalConnectionSettings == null)
					return false;
				if (o0.externalConnectionSettings.procore_coordination_issues != o1.externalConnectionSettings.procore_coordination_issues) return false;
				if (o0.externalConnectionSettings.procore_documents != o1.externalConnectionSettings.procore_documents) return false;
				return true;
			}

			/// <summary>
			/// Strings are immutable and can be shared. The settings object is rebuilt, so changing
			/// the clone's flags cannot affect the source.
			/// </summary>
			public static Procore Clone(Procore _this)
			{
				if (_this == null)
					return null;
				var result = new Procore();
				result.relatedId = _this.relatedId;
				result.externalCompanyName = _this.externalCompanyName;
				result.externalCompanyId = _this.externalCompanyId;
				result.externalProjectName = _this.externalProjectName;
				if (_this.externalConnectionSettings != null)
				{
					result.externalConnectionSettings = new ConnectionSettings
					{
						procore_coordination_issues = _this.externalConnectionSettings.procore_coordination_issues,
						procore_documents = _this.externalConnectionSettings.procore_documents
					};
				}
				return result;
			}

			#region class ConnectionSettings

			/// <summary>
			/// Two integer flags carried as varints: tag 8 = (1 &lt;&lt; 3) | 0 and tag 16 = (2
			/// &lt;&lt; 3) | 0. `Procore` reads 0 as off and any other value as on.
			/// </summary>
			public class ConnectionSettings
			{
				public int procore_coordination_issues { get; set; }
				public int procore_documents { get; set; }

				public static ConnectionSettings Deserialize(Stream stream)
				{
					ConnectionSettings instance = new ConnectionSettings();
					Deserialize(stream, instance);
					return instance;
				}

				public static ConnectionSettings DeserializeLengthDelimited(Stream stream)
				{
					ConnectionSettings instance = new ConnectionSettings();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static ConnectionSettings DeserializeLength(Stream stream, int length)
				{
					ConnectionSettings instance = new ConnectionSettings();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static ConnectionSettings Deserialize(byte[] buffer)
				{
					ConnectionSettings instance = new ConnectionSettings();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static ConnectionSettings Deserialize(byte[] buffer, ConnectionSettings instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				/// <summary>
				/// Core unbounded reader for the flags. Each value is read as an unsigned 64-bit
				/// varint and cast to `int`, matching the `ulong` cast in `Serialize`.
				/// </summary>
				public static ConnectionSettings Deserialize(Stream stream, ConnectionSettings instance)
				{
					while (true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
						switch (keyByte)
						{
							case 8:
							{
								instance.procore_coordination_issues = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							}

							case 16:
							{
								instance.procore_documents = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							}

							default:
							{
								Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
								switch (key.Field)
								{
									case 0:
									{
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									}
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					return instance;
				}

				/// <summary>
				/// Same field handling as the unbounded reader, but bounded by a varint size
				/// prefix. `Procore` reads its field 4 through this method.
				/// </summary>
				public static ConnectionSettings DeserializeLengthDelimited(Stream stream, ConnectionSettings instance)
				{
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while (true)
					{
						if (stream.Position >= limit)
						{
							if (stream.Position == limit)
								break;
							else
								throw new InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 8:
							{
								instance.procore_coordination_issues = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							}

							case 16:
							{
								instance.procore_documents = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							}

							default:
							{
								Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
								switch (key.Field)
								{
									case 0:
									{
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									}
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					return instance;
				}

				/// <summary>
				/// Bounded by a caller-supplied length instead of a prefix. It stops exactly at
				/// `Position + length` or throws if a value overran it.
				/// </summary>
				public static ConnectionSettings DeserializeLength(Stream stream, int length, ConnectionSettings instance)
				{
					long limit = stream.Position + length;
					while (true)
					{
						if (stream.Position >= limit)
						{
							if (stream.Position == limit)
								break;
							else
								throw new InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 8:
							{
								instance.procore_coordination_issues = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							}

							case 16:
							{
								instance.procore_documents = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							}

							default:
							{
								Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
								switch (key.Field)
								{
									case 0:
									{
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									}
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}
					return instance;
				}

				/// <summary>
				/// Both flags are written even when zero, so the encoding is never shorter than
				/// four bytes. For example, flags 0 and 1 encode as 8, 0, 16, 1.
				/// </summary>
				public static void Serialize(Stream stream, ConnectionSettings instance)
				{
					stream.WriteByte(8);
					ProtocolParser.WriteUInt64(stream, (ulong) instance.procore_coordination_issues);
					stream.WriteByte(16);
					ProtocolParser.WriteUInt64(stream, (ulong) instance.procore_documents);
				}

				/// <summary>
				/// Returns exactly the encoded bytes. `Procore.Serialize` instead embeds them with
				/// a length prefix.
				/// </summary>
				public static byte[] SerializeToBytes(ConnectionSettings instance)
				{
					using (var ms = new MemoryStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}

			#endregion

			public static Procore Deserialize(Stream stream)
			{
				Procore instance = new Procore();
				Deserialize(stream, instance);
				return instance;
			}

			public static Procore DeserializeLengthDelimited(Stream stream)
			{
				Procore instance = new Procore();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Procore DeserializeLength(Stream stream, int length)
			{
				Procore instance = new Procore();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Procore Deserialize(byte[] buffer)
			{
				Procore instance = new Procore();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Procore Deserialize(byte[] buffer, Procore instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Tags 8 and 40 are varint fields 1 and 5, for example (5 &lt;&lt; 3) | 0 = 40. Tags
			/// 18, 26 and 34 are length-delimited fields 2 to 4.
			/// </summary>
			public static Procore Deserialize(Stream stream, Procore instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 8:
						{
							// The varint comes back as `ulong` and is cast to `long`, mirroring
							// the cast in `Serialize`.
							instance.relatedId = (long) ProtocolParser.ReadUInt64(stream);
							continue;
						}

						case 18:
						{
							instance.externalCompanyName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 26:
						{
							instance.externalProjectName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 34:
						{
							// If settings already exist, the nested fields are merged into that
							// object rather than replacing it. This is the protocol buffer rule
							// when a message field occurs more than once.
							if (instance.externalConnectionSettings == null)
								instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							else
								ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							continue;
						}

						case 40:
						{
							instance.externalCompanyId = (long) ProtocolParser.ReadUInt64(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Procore DeserializeLengthDelimited(Stream stream, Procore instance)
			{
				// Same field handling as the unbounded reader, but ends at the prefixed size. The
				// root reads field 2 this way.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 8:
						{
							instance.relatedId = (long) ProtocolParser.ReadUInt64(stream);
							continue;
						}

						case 18:
						{
							instance.externalCompanyName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 26:
						{
							instance.externalProjectName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 34:
						{
							if (instance.externalConnectionSettings == null)
								instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							else
								ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							continue;
						}

						case 40:
						{
							instance.externalCompanyId = (long) ProtocolParser.ReadUInt64(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Procore DeserializeLength(Stream stream, int length, Procore instance)
			{
				// The end is the caller-given length past the current position. Nested settings
				// inside still carry their own prefix.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 8:
						{
							instance.relatedId = (long) ProtocolParser.ReadUInt64(stream);
							continue;
						}

						case 18:
						{
							instance.externalCompanyName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 26:
						{
							instance.externalProjectName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 34:
						{
							if (instance.externalConnectionSettings == null)
								instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							else
								ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							continue;
						}

						case 40:
						{
							instance.externalCompanyId = (long) ProtocolParser.ReadUInt64(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Writes the fields in field-number order. The two ids are written unconditionally, so
			/// a zero id still appears as its tag plus one byte. Strings and settings are skipped
			/// when null.
			/// </summary>
			public static void Serialize(Stream stream, Procore instance)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong) instance.relatedId);
				if(instance.externalCompanyName != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.externalCompanyName));
				}
				if(instance.externalProjectName != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.externalProjectName));
				}
				if(instance.externalConnectionSettings != null)
				{
					stream.WriteByte(34);
					// The nested message goes to a scratch stream first, because its byte length
					// must precede it. `GetBuffer` avoids a copy but may be longer than the data,
					// so only `Length` bytes are copied.
					using (var msExternalConnectionSettings = new MemoryStream())
					{
						ProjectExternalLinks.Procore.ConnectionSettings.Serialize(msExternalConnectionSettings, instance.externalConnectionSettings);
						uint externalConnectionSettingsLength = (uint) msExternalConnectionSettings.Length;
						ProtocolParser.WriteUInt32(stream, externalConnectionSettingsLength);
						stream.Write(msExternalConnectionSettings.GetBuffer(), 0, (int)externalConnectionSettingsLength);
					}
				}
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong) instance.externalCompanyId);
			}

			/// <summary>
			/// Returns the encoded fields without an outer length prefix. Read them back with
			/// `Deserialize(byte[])`, not with the delimited reader.
			/// </summary>
			public static byte[] SerializeToBytes(Procore instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		#endregion

		#region class Box

		/// <summary>
		/// Holds a repeated field 1 of `Shortcut` messages. Each element is its own
		/// length-delimited entry with tag 10, and list order matches wire order.
		/// </summary>
		public class Box
		{
			public List<Shortcut> shortcuts { get; set; }

			/// <summary>
			/// The lists must have the same count and match position by position, so [A, B] against
			/// [B, A] is unequal. A null list equals only a null list, and a null element matches
			/// only a null element.
			/// </summary>
			public static bool IsEquals(Box o0, Box o1)
			{
				if (o0 == null)
					return o1 == null;
				if (o1 == null)
					return false;
				if (o0.shortcuts == null)
					return o1.shortcuts == null;
				if (o1.shortcuts == null)
					return false;
				if (o0.shortcuts.Count != o1.shortcuts.Count)
					return false;
				for (int index = 0; index < o0.shortcuts.Count; index++)
				{
					Shortcut shortcut0 = o0.shortcuts[index];
					Shortcut shortcut1 = o1.shortcuts[index];
					if (shortcut0 == null)
					{
						if (shortcut1 == null)
							continue;
						return false;
					}
					if (shortcut1 == null)
						return false;
					if (!string.Equals(shortcut0.path_id, shortcut1.path_id)) return false;
					if (!string.Equals(shortcut0.name, shortcut1.name)) return false;
				}
				return true;
			}

			/// <summary>
			/// Each shortcut is copied into a new object, so edits to the clone's entries don't
			/// reach the source. A null list stays null.
			/// </summary>
			public static Box Clone(Box _this)
			{
				if (_this == null)
					return null;
				var result = new Box();
				if (_this.shortcuts != null)
				{
					result.shortcuts = new List<Shortcut>();
					foreach (Shortcut shortcut in _this.shortcuts)
						result.shortcuts.Add(new Shortcut { path_id = shortcut.path_id, name = shortcut.name });
				}
				return result;
			}

			public static Box Deserialize(Stream stream)
			{
				Box instance = new Box();
				Deserialize(stream, instance);
				return instance;
			}

			public static Box DeserializeLengthDelimited(Stream stream)
			{
				Box instance = new Box();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Box DeserializeLength(Stream stream, int length)
			{
				Box instance = new Box();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Box Deserialize(byte[] buffer)
			{
				Box instance = new Box();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Box Deserialize(byte[] buffer, Box instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Box Deserialize(Stream stream, Box instance)
			{
				// The list is created before reading, so a decoded `Box` has a non-null list even
				// when the message had no entries. An existing list is kept and appended to, so
				// decoding twice into the same instance doubles its shortcuts.
				if(instance.shortcuts == null)
					instance.shortcuts = new List<Shortcut>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							// Each tag-10 occurrence adds one element. The element's own prefix
							// bounds its read, leaving the stream at the next key.
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Box DeserializeLengthDelimited(Stream stream, Box instance)
			{
				// Ensures a non-null list in the same way as the unbounded reader, before the
				// prefix is consumed.
				if(instance.shortcuts == null)
					instance.shortcuts = new List<Shortcut>();
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							// Appends in wire order. A nested read that overruns its own prefix
							// throws before this outer limit is checked.
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Box DeserializeLength(Stream stream, int length, Box instance)
			{
				// Ensures a non-null list in the same way as the other readers, then reads up to
				// the caller-given length.
				if(instance.shortcuts == null)
					instance.shortcuts = new List<Shortcut>();
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// A null list and an empty list both produce no bytes, and either reads back as an
			/// empty list.
			/// </summary>
			public static void Serialize(Stream stream, Box instance)
			{
				if(instance.shortcuts != null)
				{
					foreach(Shortcut instanceShortcut in instance.shortcuts)
					{
					// The tag is repeated once per element, which is how a repeated message field
					// is laid out.
					stream.WriteByte(10);
					using (var msShortcut = new MemoryStream())
					{
						// Serializes the element into a scratch stream so its length can be
						// written ahead of it, then copies exactly that many bytes.
						ProjectExternalLinks.Shortcut.Serialize(msShortcut, instanceShortcut);
						uint shortcutLength = (uint) msShortcut.Length;
						ProtocolParser.WriteUInt32(stream, shortcutLength);
						stream.Write(msShortcut.GetBuffer(), 0, (int)shortcutLength);
					}
					}
				}
			}

			/// <summary>
			/// The result can be empty when the list is null or empty.
			/// </summary>
			public static byte[] SerializeToBytes(Box instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		#endregion

		#region class Forge
		/// <summary>
		/// Four optional strings in fields 1 to 4 with tags 10, 18, 26 and 34. Unlike `Procore`,
		/// the ids are held as strings. If all four are null, a `Forge` serializes to zero bytes.
		/// </summary>
		public class Forge
		{
			public string relatedIdString { get; set; }
			public string externalCompanyName { get; set; }
			public string externalProjectName { get; set; }
			public string externalCompanyIdString { get; set; }

			/// <summary>
			/// Compares all four strings with ordinal `string.Equals`. Null equals only null, at
			/// both the object and the field level.
			/// </summary>
			public static bool IsEquals(Forge o0, Forge o1)
			{
				if (o0 == null)
					return o1 == null;
				if (o1 == null)
					return false;
				if (!string.Equals(o0.relatedIdString, o1.relatedIdString)) return false;
				if (!string.Equals(o0.externalCompanyName, o1.externalCompanyName)) return false;
				if (!string.Equals(o0.externalCompanyIdString, o1.externalCompanyIdString)) return false;
				if (!string.Equals(o0.externalProjectName, o1.externalProjectName)) return false;
				return true;
			}

			/// <summary>
			/// Copying the four references gives an independent object, because strings cannot be
			/// modified in place.
			/// </summary>
			public static Forge Clone(Forge _this)
			{
				if (_this == null)
					return null;
				var result = new Forge();
				result.relatedIdString = _this.relatedIdString;
				result.externalCompanyName = _this.externalCompanyName;
				result.externalCompanyIdString = _this.externalCompanyIdString;
				result.externalProjectName = _this.externalProjectName;
				return result;
			}

			public static Forge Deserialize(Stream stream)
			{
				Forge instance = new Forge();
				Deserialize(stream, instance);
				return instance;
			}

			public static Forge DeserializeLengthDelimited(Stream stream)
			{
				Forge instance = new Forge();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Forge DeserializeLength(Stream stream, int length)
			{
				Forge instance = new Forge();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Forge Deserialize(byte[] buffer)
			{
				Forge instance = new Forge();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Forge Deserialize(byte[] buffer, Forge instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Core unbounded reader. Each known tag reads a length-prefixed UTF-8 string, and a
			/// later duplicate tag overwrites the earlier value.
			/// </summary>
			public static Forge Deserialize(Stream stream, Forge instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
						{
							instance.relatedIdString = ProtocolParser.ReadString(stream);
							continue;
						}

						case 18:
						{
							instance.externalCompanyName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 26:
						{
							instance.externalProjectName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 34:
						{
							instance.externalCompanyIdString = ProtocolParser.ReadString(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Forge DeserializeLengthDelimited(Stream stream, Forge instance)
			{
				// Turns the varint size prefix into an absolute end position, as in the other
				// delimited readers. The root reads field 4 through this method.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
						{
							instance.relatedIdString = ProtocolParser.ReadString(stream);
							continue;
						}

						case 18:
						{
							instance.externalCompanyName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 26:
						{
							instance.externalProjectName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 34:
						{
							instance.externalCompanyIdString = ProtocolParser.ReadString(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			public static Forge DeserializeLength(Stream stream, int length, Forge instance)
			{
				// The end is `Position + length`, and no prefix is read.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
						{
							instance.relatedIdString = ProtocolParser.ReadString(stream);
							continue;
						}

						case 18:
						{
							instance.externalCompanyName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 26:
						{
							instance.externalProjectName = ProtocolParser.ReadString(stream);
							continue;
						}

						case 34:
						{
							instance.externalCompanyIdString = ProtocolParser.ReadString(stream);
							continue;
						}

						default:
						{
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Each null string is skipped. The others are written as tag, varint byte count and
			/// UTF-8 bytes, e.g. "ab" becomes 10, 2, then the two bytes.
			/// </summary>
			public static void Serialize(Stream stream, Forge instance)
			{
				if(instance.relatedIdString != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.relatedIdString));
				}
				if(instance.externalCompanyName != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.externalCompanyName));
				}
				if(instance.externalProjectName != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.externalProjectName));
				}
				if(instance.externalCompanyIdString != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.externalCompanyIdString));
				}
			}

			/// <summary>
			/// Returns the encoded fields without an outer length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(Forge instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		#endregion

		/// <summary>
		/// Reads to end of stream, so the stream must hold a single root message with nothing after
		/// it.
		/// </summary>
		public static ProjectExternalLinks Deserialize(Stream stream)
		{
			ProjectExternalLinks instance = new ProjectExternalLinks();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint size prefix before the root fields.
		/// </summary>
		public static ProjectExternalLinks DeserializeLengthDelimited(Stream stream)
		{
			ProjectExternalLinks instance = new ProjectExternalLinks();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ProjectExternalLinks DeserializeLength(Stream stream, int length)
		{
			ProjectExternalLinks instance = new ProjectExternalLinks();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Parses the whole array as one root message.
		/// </summary>
		public static ProjectExternalLinks Deserialize(byte[] buffer)
		{
			ProjectExternalLinks instance = new ProjectExternalLinks();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ProjectExternalLinks Deserialize(byte[] buffer, ProjectExternalLinks instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Tags 18, 26 and 34 hold the nested messages. A repeated occurrence merges into the
		/// object already held, so for `box` the shortcut lists from both occurrences are joined
		/// end to end.
		/// </summary>
		public static ProjectExternalLinks Deserialize(Stream stream, ProjectExternalLinks instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
					{
						instance.email = ProtocolParser.ReadString(stream);
						continue;
					}

					case 18:
					{
						if (instance.procore == null)
							instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					}

					case 26:
					{
						if (instance.box == null)
							instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						continue;
					}

					case 34:
					{
						if (instance.forge == null)
							instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						continue;
					}

					default:
					{
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static ProjectExternalLinks DeserializeLengthDelimited(Stream stream, ProjectExternalLinks instance)
		{
			// Converts the prefix to an absolute end position. Each nested reader consumes its own
			// prefix inside this range.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
					{
						instance.email = ProtocolParser.ReadString(stream);
						continue;
					}

					case 18:
					{
						if (instance.procore == null)
							instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					}

					case 26:
					{
						if (instance.box == null)
							instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						continue;
					}

					case 34:
					{
						if (instance.forge == null)
							instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						continue;
					}

					default:
					{
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static ProjectExternalLinks DeserializeLength(Stream stream, int length, ProjectExternalLinks instance)
		{
			// Reads the root fields up to the caller-given length, with the same overrun check as
			// the prefixed form.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
					{
						instance.email = ProtocolParser.ReadString(stream);
						continue;
					}

					case 18:
					{
						if (instance.procore == null)
							instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					}

					case 26:
					{
						if (instance.box == null)
							instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						continue;
					}

					case 34:
					{
						if (instance.forge == null)
							instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						else
							ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						continue;
					}

					default:
					{
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		/// <summary>
		/// Members are written in field order and each null member is left out. As an example, a
		/// `Forge` holding only relatedIdString "ab" encodes to 4 bytes, so its entry here is 34, 4
		/// and those bytes: 6 bytes in all.
		/// </summary>
		public static void Serialize(Stream stream, ProjectExternalLinks instance)
		{
			if(instance.email != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.email));
			}
			if(instance.procore != null)
			{
				stream.WriteByte(18);
				// Scratch stream used to measure the nested message. The prefix must be known
				// before the body is copied to the output.
				using (var msProcore = new MemoryStream())
				{
					ProjectExternalLinks.Procore.Serialize(msProcore, instance.procore);
					uint procoreLength = (uint) msProcore.Length;
					ProtocolParser.WriteUInt32(stream, procoreLength);
					stream.Write(msProcore.GetBuffer(), 0, (int)procoreLength);
				}
			}
			if(instance.box != null)
			{
				stream.WriteByte(26);
				using (var msBox = new MemoryStream())
				{
					ProjectExternalLinks.Box.Serialize(msBox, instance.box);
					uint boxLength = (uint) msBox.Length;
					ProtocolParser.WriteUInt32(stream, boxLength);
					stream.Write(msBox.GetBuffer(), 0, (int)boxLength);
				}
			}
			if(instance.forge != null)
			{
				stream.WriteByte(34);
				using (var msForge = new MemoryStream())
				{
					ProjectExternalLinks.Forge.Serialize(msForge, instance.forge);
					uint forgeLength = (uint) msForge.Length;
					ProtocolParser.WriteUInt32(stream, forgeLength);
					stream.Write(msForge.GetBuffer(), 0, (int)forgeLength);
				}
			}
		}

		public static byte[] SerializeToBytes(ProjectExternalLinks instance)
		{
			// With every member null, the result is an empty array, which decodes back to a root
			// with all members null.
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Delegates to the nested `IsEquals` methods, each of which treats two nulls as equal and
		/// a single null as unequal.
		/// </summary>
		public static bool IsEquals(ProjectExternalLinks o0, ProjectExternalLinks o1)
		{
			if (o0 == null) {
				if (o1 == null)
					return true;
				else
					return false;
			} else {
				if (o1 == null)
					return false;
				if (!Procore.IsEquals(o0.procore, o1.procore)) return false;
				if (!Box.IsEquals(o0.box, o1.box)) return false;
				if (!Forge.IsEquals(o0.forge, o1.forge)) return false;
				return true;
			}
		}

		/// <summary>
		/// Copies the nested members through their own `Clone` methods, which return null for null
		/// input, so missing members stay missing.
		/// </summary>
		public static ProjectExternalLinks Clone(ProjectExternalLinks _this)
		{
			if (_this == null)
				return null;
			var result = new ProjectExternalLinks();
			result.procore = ProjectExternalLinks.Procore.Clone(_this.procore);
			result.box = ProjectExternalLinks.Box.Clone(_this.box);
			result.forge = ProjectExternalLinks.Forge.Clone(_this.forge);
			return result;
		}
	}
}
