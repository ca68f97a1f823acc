/*
 * Holds one marker operation message and converts it to and from the protocol buffer wire format
 * through SilentOrbit's ProtocolParser. Serialize writes each wire field as a key byte followed by
 * a varint, a length-prefixed UTF-8 string, or a nested message. Each nested message is first
 * written to a scratch MemoryStream so its length can be placed in front of it. The Deserialize
 * variants read the same keys back and differ only in where they stop: at the end of the stream,
 * at a leading length prefix, or at a length the caller gives. Only the properties travel on the
 * wire, while the public fields at the top of the class and src are neither written nor read here.
 * The nested Result carries an outcome code and texts and maps back to amazon.lib.ResultInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Message holding an operation code, incoming and outgoing markers and comments, tags, timing
	/// values and results; its properties map to protocol buffer fields 1 to 13.
	/// </summary>
	public class SMarkerOperation
	{
		/// <summary>
		/// This field and the ones through out_empty_diffs are plain fields that Serialize never
		/// writes and no Deserialize overload reads, so after a round trip they hold their
		/// defaults: false, null or 0.
		/// </summary>
		public bool execute;
		public bool delete_not_available;
		public ralveto.ProjectReference projectReference;
		public int from_last_order_comments;
		public List<SMarker> out_markers;
		public string synchronized;
		public bool sync_full;
		public bool sync_complete;
		public List<SMarker.Comment> out_empty_diffs;

		/// <summary>
		/// Field 1, key byte 8 ((1 &lt;&lt; 3) | 0, a varint). It is always written, and when it is
		/// absent from the input it stays Code.Add, because every Deserialize overload sets that
		/// value first.
		/// </summary>
		public Code code { get; set; }

		/// <summary>
		/// Field 2, key byte 18 ((2 &lt;&lt; 3) | 2, length-delimited). When it is already set,
		/// incoming data is merged into the existing SMarker instead of replacing it.
		/// </summary>
		public SMarker in_marker { get; set; }

		/// <summary>
		/// Repeated field 3, key 26. Each occurrence appends one Comment, so reading into a reused
		/// instance adds to whatever the list already holds.
		/// </summary>
		public List<SMarker.Comment> in_comments { get; set; }

		/// <summary>
		/// Field 4, key 34, merged into an existing SMarker the same way as in_marker.
		/// </summary>
		public SMarker out_marker { get; set; }

		/// <summary>
		/// Repeated field 5, key 42, appended on every occurrence.
		/// </summary>
		public List<SMarker.Comment> out_comments { get; set; }

		/// <summary>
		/// Field 6, key 48. It is written as the ulong of the int, so a negative count is
		/// sign-extended: -1 goes out as 18446744073709551615, and the (int) cast on reading brings
		/// back -1.
		/// </summary>
		public int comments_readed { get; set; }

		/// <summary>
		/// Repeated field 7, key 58, one UTF-8 string per tag. A null entry makes
		/// Encoding.UTF8.GetBytes throw during Serialize.
		/// </summary>
		public List<string> tags { get; set; }

		/// <summary>
		/// Field 8, key 64, always written, even when false.
		/// </summary>
		public bool import { get; set; }

		/// <summary>
		/// Field 9, key 74, left out on write when null.
		/// </summary>
		public string new_tag { get; set; }

		/// <summary>
		/// Field 10, key 80, stored as DateTime.Ticks. A default value writes 0 and reads back as
		/// DateTime.MinValue, and a tick count beyond DateTime's range makes the DateTime
		/// constructor throw on read.
		/// </summary>
		public DateTime created { get; set; }

		/// <summary>
		/// Field 11, key 88, always written. The long is cast to ulong, so a negative value is
		/// sign-extended as with comments_readed.
		/// </summary>
		public long uploading_fields { get; set; }

		/// <summary>
		/// Field 12, key 98, merged into an existing Result when one is set.
		/// </summary>
		public Result result { get; set; }

		/// <summary>
		/// Repeated field 13, key 106.
		/// </summary>
		public List<Result> results { get; set; }

		/// <summary>
		/// This value is not part of the wire format, so a deserialized operation keeps
		/// RegularOffline, which isOnline treats as offline.
		/// </summary>
		public Src src = Src.RegularOffline;

		public SMarkerOperation()
		{
		}

		/// <summary>
		/// True only for Regular and ClashImport. Because LOCAL, User, UI_EDIT and USER_ACTION are
		/// aliases of Regular, they also count as online, while RegularOffline, Remote, Import and
		/// Convert do not.
		/// </summary>
		public bool isOnline
		{
			get
			{
				return src == Src.Regular || src == Src.ClashImport;
			}
		}

		/// <summary>
		/// This never returns null. Without a result it reports UnexpectedError with null texts;
		/// otherwise it defers to Result.ResInfo, which range-checks the stored id.
		/// </summary>
		public amazon.lib.ResultInfo ResInfo
		{
			get
			{
				if (result == null)
					return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null);
				else
					return result.ResInfo;
			}
		}

		/// <summary>
		/// Reads to the end of the stream, so the stream must hold exactly one message and nothing
		/// after it.
		/// </summary>
		public static SMarkerOperation Deserialize(Stream stream)
		{
			SMarkerOperation instance = new SMarkerOperation();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint length prefix before the message and stops exactly at its end, so one
		/// message can be read out of a longer stream.
		/// </summary>
		public static SMarkerOperation DeserializeLengthDelimited(Stream stream)
		{
			SMarkerOperation instance = new SMarkerOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Like DeserializeLengthDelimited, but the length comes from the caller instead of the
		/// stream; the stream must support Position.
		/// </summary>
		public static SMarkerOperation DeserializeLength(Stream stream, int length)
		{
			SMarkerOperation instance = new SMarkerOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole buffer is treated as one message, since the stream overload reads until the
		/// MemoryStream is exhausted.
		/// </summary>
		public static SMarkerOperation Deserialize(byte[] buffer)
		{
			SMarkerOperation instance = new SMarkerOperation();
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize((Stream)ms, instance);
			}
			return instance;
		}

		/// <summary>
		/// Fills a caller-supplied instance, so repeated fields are appended to and nested messages
		/// are merged into what it already holds.
		/// </summary>
		public static SMarkerOperation Deserialize(byte[] buffer, SMarkerOperation instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize((Stream)ms, instance);
			}
			return instance;
		}

		public static SMarkerOperation Deserialize(Stream stream, SMarkerOperation instance)
		{
			// This is reset before reading because Serialize always writes code. A message without
			// field 1 therefore decodes as Add (0), whatever the instance held before.
			instance.code = Code.Add;
			// The repeated-field lists are created only when null, so the switch below can append
			// without checks.
			if (instance.in_comments == null)
				instance.in_comments = new List<SMarker.Comment>();
			if (instance.out_comments == null)
				instance.out_comments = new List<SMarker.Comment>();
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.results == null)
				instance.results = new List<Result>();
			while (true)
			{
				// Each key is read as a single byte. Every known field number is 13 or less, so
				// its key fits in one byte, and anything else goes to the default branch.
				int keyByte = stream.ReadByte();
				// Running out of bytes here is the normal end of an open-ended message.
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// A value outside the Code members is stored as is, since enum casts do
						// not check range; a wire value of 99, for example, yields (Code)99.
						instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
						break;
					case 18:
						if (instance.in_marker == null)
							instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
						break;
					case 26:
						instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						break;
					case 34:
						if (instance.out_marker == null)
							instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
						break;
					case 42:
						instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						break;
					case 48:
						instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 58:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						break;
					case 64:
						instance.import = ProtocolParser.ReadBool(stream);
						break;
					case 74:
						instance.new_tag = ProtocolParser.ReadString(stream);
						break;
					case 80:
						instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					case 88:
						instance.uploading_fields = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 98:
						if (instance.result == null)
							instance.result = Result.DeserializeLengthDelimited(stream);
						else
							Result.DeserializeLengthDelimited(stream, instance.result);
						break;
					case 106:
						instance.results.Add(Result.DeserializeLengthDelimited(stream));
						break;
					default:
						// ReadKey decodes the full key, which may take further bytes, and SkipKey
						// then passes over the value by its wire type, so fields this class does
						// not know are ignored.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is not valid in protocol buffers, so it is treated as
						// corrupt data rather than something to skip.
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}

		public static SMarkerOperation DeserializeLengthDelimited(Stream stream, SMarkerOperation instance)
		{
			instance.code = Code.Add;
			if (instance.in_comments == null)
				instance.in_comments = new List<SMarker.Comment>();
			if (instance.out_comments == null)
				instance.out_comments = new List<SMarker.Comment>();
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.results == null)
				instance.results = new List<Result>();
			// The length prefix is turned into an absolute end position. For example, a prefix of
			// 20 that leaves Position at 5 once it has been read gives a limit of 25.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on limit ends the message. Going past it means a field ran
				// across the boundary, which is reported instead of reading on into following
				// data.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a declared length, running out of bytes is an error, unlike in the
				// open-ended Deserialize.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
						break;
					case 18:
						if (instance.in_marker == null)
							instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
						break;
					case 26:
						instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						break;
					case 34:
						if (instance.out_marker == null)
							instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
						break;
					case 42:
						instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						break;
					case 48:
						instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 58:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						break;
					case 64:
						instance.import = ProtocolParser.ReadBool(stream);
						break;
					case 74:
						instance.new_tag = ProtocolParser.ReadString(stream);
						break;
					case 80:
						instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					case 88:
						instance.uploading_fields = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 98:
						if (instance.result == null)
							instance.result = Result.DeserializeLengthDelimited(stream);
						else
							Result.DeserializeLengthDelimited(stream, instance.result);
						break;
					case 106:
						instance.results.Add(Result.DeserializeLengthDelimited(stream));
						break;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}

		public static SMarkerOperation DeserializeLength(Stream stream, int length, SMarkerOperation instance)
		{
			instance.code = Code.Add;
			if (instance.in_comments == null)
				instance.in_comments = new List<SMarker.Comment>();
			if (instance.out_comments == null)
				instance.out_comments = new List<SMarker.Comment>();
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.results == null)
				instance.results = new List<Result>();
			// The limit works as in the length-prefixed read but comes from the caller: with
			// Position 10 and length 6, reading stops at 16.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
						break;
					case 18:
						if (instance.in_marker == null)
							instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
						break;
					case 26:
						instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						break;
					case 34:
						if (instance.out_marker == null)
							instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
						break;
					case 42:
						instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						break;
					case 48:
						instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 58:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						break;
					case 64:
						instance.import = ProtocolParser.ReadBool(stream);
						break;
					case 74:
						instance.new_tag = ProtocolParser.ReadString(stream);
						break;
					case 80:
						instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					case 88:
						instance.uploading_fields = (long)ProtocolParser.ReadUInt64(stream);
						break;
					case 98:
						if (instance.result == null)
							instance.result = Result.DeserializeLengthDelimited(stream);
						else
							Result.DeserializeLengthDelimited(stream, instance.result);
						break;
					case 106:
						instance.results.Add(Result.DeserializeLengthDelimited(stream));
						break;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}

		/// <summary>
		/// Fields are written in ascending field-number order. code, comments_readed, import,
		/// created and uploading_fields are always written, even at their defaults; null single
		/// fields and null lists are left out, and an empty list writes nothing.
		/// </summary>
		public static void Serialize(Stream stream, SMarkerOperation instance)
		{
			stream.WriteByte(8);
			// Code.error (-1) is sign-extended by the ulong cast into a ten-byte varint, and it
			// reads back as -1 through the (int) cast.
			ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);
			if (instance.in_marker != null)
			{
				stream.WriteByte(18);
				using (MemoryStream ms = new MemoryStream())
				{
					// The nested message goes to a scratch stream first because its byte length
					// must come before it on the wire.
					SMarker.Serialize(ms, instance.in_marker);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer returns the stream's internal array, which may be longer than its
					// content, so only length bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.in_comments != null)
			{
				foreach (SMarker.Comment comment in instance.in_comments)
				{
					stream.WriteByte(26);
					using (MemoryStream ms = new MemoryStream())
					{
						SMarker.Comment.Serialize(ms, comment);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.out_marker != null)
			{
				stream.WriteByte(34);
				using (MemoryStream ms = new MemoryStream())
				{
					SMarker.Serialize(ms, instance.out_marker);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.out_comments != null)
			{
				foreach (SMarker.Comment comment in instance.out_comments)
				{
					stream.WriteByte(42);
					using (MemoryStream ms = new MemoryStream())
					{
						SMarker.Comment.Serialize(ms, comment);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.comments_readed);
			if (instance.tags != null)
			{
				foreach (string tag in instance.tags)
				{
					stream.WriteByte(58);
					// WriteBytes writes the UTF-8 byte count and then the bytes, which is the
					// layout ReadString reads back.
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(tag));
				}
			}
			stream.WriteByte(64);
			ProtocolParser.WriteBool(stream, instance.import);
			if (instance.new_tag != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.new_tag));
			}
			stream.WriteByte(80);
			// Ticks is never negative for a DateTime, so the ulong cast keeps the value unchanged.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
			stream.WriteByte(88);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.uploading_fields);
			if (instance.result != null)
			{
				stream.WriteByte(98);
				using (MemoryStream ms = new MemoryStream())
				{
					Result.Serialize(ms, instance.result);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.results != null)
			{
				foreach (Result item in instance.results)
				{
					stream.WriteByte(106);
					using (MemoryStream ms = new MemoryStream())
					{
						Result.Serialize(ms, item);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}

		/// <summary>
		/// ToArray copies only the written bytes, so the result is exactly one message that
		/// Deserialize(byte[]) can read.
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerOperation instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// An operation outcome kept as plain values (a numeric code plus two texts), so it can
		/// travel inside the message and be turned back into amazon.lib.ResultInfo.
		/// </summary>
		public class Result
		{
			public int id { get; set; }

			public string info { get; set; }

			public string user_info { get; set; }

			public Result()
			{
			}

			/// <summary>
			/// The enum is stored as its int value; ResInfo range-checks it again when converting
			/// back.
			/// </summary>
			public Result(amazon.lib.ResultInfo resInfo)
			{
				id = (int)resInfo.res;
				info = resInfo.info;
				user_info = resInfo.user_info;
			}

			public amazon.lib.ResultInfo ResInfo
			{
				get
				{
					amazon.lib.Result res = amazon.lib.Result.UnexpectedError;
					// An id that names no member of amazon.lib.Result falls back to
					// UnexpectedError instead of producing an undefined enum value.
					if (Enum.IsDefined(typeof(amazon.lib.Result), id))
						res = (amazon.lib.Result)id;
					return new amazon.lib.ResultInfo(res, info, null) { user_info = user_info };
				}
			}

			public static Result Deserialize(Stream stream)
			{
				Result instance = new Result();
				Deserialize(stream, instance);
				return instance;
			}

			public static Result DeserializeLengthDelimited(Stream stream)
			{
				Result instance = new Result();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Result DeserializeLength(Stream stream, int length)
			{
				Result instance = new Result();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Result Deserialize(byte[] buffer)
			{
				Result instance = new Result();
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Deserialize((Stream)ms, instance);
				}
				return instance;
			}

			public static Result Deserialize(byte[] buffer, Result instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Deserialize((Stream)ms, instance);
				}
				return instance;
			}

			/// <summary>
			/// This is the same loop as the outer Deserialize, with three fields: id (key 8), info
			/// (key 18) and user_info (key 26). Fields missing from the data keep their earlier
			/// values, since nothing is reset first.
			/// </summary>
			public static Result Deserialize(Stream stream, Result instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 8:
							instance.id = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 18:
							instance.info = ProtocolParser.ReadString(stream);
							break;
						case 26:
							instance.user_info = ProtocolParser.ReadString(stream);
							break;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				return instance;
			}

			/// <summary>
			/// Used for Result values nested inside SMarkerOperation under keys 98 and 106. It
			/// reads a varint length and stops exactly at its end.
			/// </summary>
			public static Result DeserializeLengthDelimited(Stream stream, Result instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.id = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 18:
							instance.info = ProtocolParser.ReadString(stream);
							break;
						case 26:
							instance.user_info = ProtocolParser.ReadString(stream);
							break;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				return instance;
			}

			public static Result DeserializeLength(Stream stream, int length, Result instance)
			{
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.id = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 18:
							instance.info = ProtocolParser.ReadString(stream);
							break;
						case 26:
							instance.user_info = ProtocolParser.ReadString(stream);
							break;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				return instance;
			}

			public static void Serialize(Stream stream, Result instance)
			{
				stream.WriteByte(8);
				// id is always written. A negative id is sign-extended to ten bytes and restored
				// by the (int) cast on read.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
				if (instance.info != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.info));
				}
				if (instance.user_info != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.user_info));
				}
			}

			public static byte[] SerializeToBytes(Result instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Stored as its int value in field 1. Members count from Add = 0 to Edit = 14, and Comment
		/// shares 4 with AddComments, so a stored Comment reads back as AddComments.
		/// </summary>
		public enum Code
		{
			Add,
			Get,
			Change,
			Delete,
			AddComments,
			Readed,
			ReadedComments,
			GetChanges,
			GetComments,
			AddTags,
			EditTags,
			DelTags,
			Create,
			NewIssue,
			Edit,
			Comment = AddComments,
			/// <summary>The operation failed (the viewer's messages queue lists these).</summary>
			error = -1,
		}

		/// <summary>
		/// Values run from RegularOffline = 0 to Convert = 5, and the aliases after Convert all
		/// equal Regular (1). Src is never serialized.
		/// </summary>
		public enum Src
		{
			RegularOffline,
			Regular,
			Remote,
			Import,
			ClashImport,
			Convert,
			// The viewer's names of a change made by the user on this computer.
			LOCAL = Regular, User = Regular, UI_EDIT = Regular, USER_ACTION = Regular,
		}
	}
}
