/*
 * Computes fingerprint-style hashes of strings, byte and numeric arrays, memory streams and files
 * by feeding their raw bytes one at a time through a table-driven 32-bit step. Each public entry
 * point turns its input into bytes (UTF-8 for strings, machine memory layout for numeric values
 * and arrays) and hands them to one of two encode cores. The 32-bit core uses FPaTable alone,
 * while the 64-bit core runs an FPaTable lane and an FPbTable lane side by side. The inc*
 * overloads take a previous result as seed, so feeding bytes in pieces gives the same value as
 * feeding them all at once. Strings and typed arrays are staged in a per-thread scratch buffer
 * that their paths share.
 */
using amazon.lib;
using System;
using System.Text;
using System.IO;

namespace vim
{
	/// <summary>
	/// Table-driven fingerprint hash functions
	/// </summary>
	public static class Hash
	{
		#region Hash Functions

		/// <summary>
		/// Per-thread scratch buffer reused by the string and typed-array paths. It only grows, to
		/// at least 64000 bytes, and only the first byteCount or length bytes are hashed, so data
		/// left over from earlier calls never affects a result. ThreadStatic keeps concurrent
		/// threads from overwriting each other's staging.
		/// </summary>
		[ThreadStatic]
		private static byte[] bytes;
		/// <summary>
		/// Returns a 64-bit hash of the string, using UTF8 encoding.
		/// <param name="obj">object to hash </param>
		/// </summary>
		public static ulong Long(string obj)
		{
			// A null or empty string returns the seed, 0, the same value an empty byte array
			// hashes to.
			return incLong(0, obj);
		}
		/// <summary>
		/// Returns a 32-bit integer hash of the string, using UTF8 encoding.
		/// <param name="obj">object to hash </param>
		/// </summary>
		public static uint Int(string obj)
		{
			// Starting from seed 0, this runs the same FPaTable step as lane a of the 64-bit core,
			// so the result equals the low 32 bits of Long(obj).
			return incInt(0, obj);
		}
		/// <summary>
		/// Compute the 64-bit hash of the specified byte array.
		/// </summary>
		public static ulong Long(byte[] obj)
		{
			// Example: {1, 2} from seed 0 leaves a = b = 0x0102, because the byte shifted out
			// stays 0 for the first four bytes and table entry 0 is 0. The result is
			// 0x0000010200000102.
			if (obj == null)
				return 0;
			return encode(0ul, obj);
		}
		/// <summary>
		/// Returns a 32-bit integer hash of the byte array.
		/// <param name="obj">object to hash </param>
		/// </summary>
		public static uint Int(byte[] obj)
		{
			if (obj == null)
				return 0;
			return encode(0u, obj);
		}
		/// <summary>
		/// Returns a 64-bit hash of a short array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static ulong Long(short[] obj)
		{
			if (obj == null)
				return 0;
			// Each short contributes its two bytes in machine byte order, so the hash depends only
			// on the raw bits and not on the element type.
			return incLong(0, obj);
		}

		/// <summary>
		/// Returns a 32-bit integer hash of a short array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static uint Int(short[] obj)
		{
			if (obj == null)
				return 0;
			return incInt(0, obj);
		}

		/// <summary>
		/// Returns a 64-bit hash of an int array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static ulong Long(int[] obj)
		{
			if (obj == null)
				return 0;
			return incLong(0, obj);
		}
		public static ulong Long(uint[] obj)
		{
			if (obj == null)
				return 0;
			// An int[] and a uint[] with the same bit patterns, e.g. {-1} and {uint.MaxValue},
			// produce the same hash.
			return incLong(0, obj);
		}

		/// <summary>
		/// Returns a 32-bit integer hash of an int array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static uint Int(int[] obj)
		{
			if (obj == null)
				return 0;
			return incInt(0, obj);
		}

		/// <summary>
		/// Returns a 64-bit hash of a long array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static ulong Long(long[] obj)
		{
			if (obj == null)
				return 0;
			return incLong(0, obj);
		}

		/// <summary>
		/// Returns a 32-bit integer hash of a long array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static uint Int(long[] obj)
		{
			if (obj == null)
				return 0;
			return incInt(0, obj);
		}

		/// <summary>
		/// Returns a 64-bit hash of a float array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static ulong Long(float[] obj)
		{
			if (obj == null)
				return 0;
			// Floats are hashed by bit pattern, so 0.0f and -0.0f give different hashes even
			// though they compare equal.
			return incLong(0, obj);
		}
		public static uint Int(float[] obj)
		{
			if (obj == null)
				return 0;
			return incInt(0, obj);
		}

		/// <summary>
		/// Returns a 64-bit hash of a double array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static ulong Long(double[] obj)
		{
			if (obj == null)
				return 0;
			return incLong(0, obj);
		}

		/// <summary>
		/// Returns a 32-bit integer hash of a double array.
		/// </summary>
		/// <param name="obj">object to hash </param>
		public static uint Int(double[] obj)
		{
			if (obj == null)
				return 0;
			return incInt(0, obj);
		}

		/// <summary>
		/// Returns a 64-bit hash of the stream contents.
		/// </summary>
		/// <param name="stream">stream to hash </param>
		public static ulong Long(MemoryStream stream)
		{
			if (stream == null)
				return 0;
			// ToArray copies the stream's data whether or not its backing array is exposable; the
			// first Length bytes are hashed.
			byte[] buffer = stream.ToArray();
			if (buffer == null)
				return 0;
			// For an empty stream the copy has length 0, which checkRange rejects, so the seed 0
			// comes back.
			return incLong(0, buffer, (int)stream.Length);
		}

		/// <summary>
		/// Hashes the first len bytes of a file (all of it when len is -1) with the 64-bit core,
		/// continuing from the given seed. buff lets callers reuse one read buffer across calls,
		/// and its contents are overwritten.
		/// </summary>
		public static ulong file(ulong hash, string fileSystemFullName, long len = -1, byte[] buff = null)
		{
			var fi = new FileInfo(fileSystemFullName);
			// FileInfo.Length is read outside the try, so a missing file throws here instead of
			// returning 0.
			var length = fi.Length;
			// An empty file returns 0 rather than the incoming seed.
			if (length == 0)
				return 0;
			if (len == -1)
				len = length;
			var b = buff;
			if (b == null) b = new byte[16384];
			try
			{
				// FileShare.ReadWrite lets the file open while other handles hold it for reading
				// or writing.
				using (var stream = new FileStream(fileSystemFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// Reads chunks of at most the buffer size and feeds each to incLong with the
					// running hash as seed, so the chunks chain into one hash. For example, len
					// 40000 with the default buffer reads 16384, 16384 and 7232 bytes.
					while (len > 0)
					{
						var buffIO = b.Length;
						if (buffIO > len)
							buffIO = (int)len;
						stream.Read(b, 0, buffIO);
						hash = incLong(hash, b, buffIO);
						len -= buffIO;
					}
				}
			}
			catch
			{
				// Any failure while opening or reading returns 0, discarding the partial hash.
				return 0;
			}
			return hash;
		}
		/// <summary>
		/// Splits the UTF-8 bytes of str on spaces and passes each token's 32-bit hash to action.
		/// Each token starts from 0 and uses the same step as Int(string), so a token's value
		/// equals Int(token).
		/// </summary>
		public static void ProcessHashTokens(string str, Action<uint> action)
		{
			if (string.IsNullOrEmpty(str))
				return;
			uint hash = 0;
			// This local array shadows the thread-static scratch buffer, leaving that buffer
			// untouched.
			var bytes = Encoding.UTF8.GetBytes(str);
			var length = (uint)bytes.Length;
			for (uint index = 0; index < length; ++index)
			{
				// Byte 32 is the ASCII space. Every space emits the current hash, so a leading
				// space, or each extra consecutive space, emits 0.
				if (bytes[index] == 32)
				{
					action(hash);
					hash = 0;
					continue;
				}
				var data = bytes[index] & (uint)byte.MaxValue;
				var idx = hash >> 24;
				hash <<= 8;
				hash |= data;
				hash ^= FPaTable[idx];
			}
			// The last token is emitted only if its hash is nonzero, so a trailing space adds no
			// call. Example: "ab cd" emits 0x6162, then 0x6364.
			if (hash == 0)
				return;
			action(hash);
		}
		#endregion
		#region Incremental Hash Functions

		/// <summary>
		/// Appends the UTF-8 bytes of obj to the running hash f; a null or empty string leaves f
		/// unchanged.
		/// </summary>
		public static UInt64 incLong(UInt64 f, string obj)
		{
			if (string.IsNullOrEmpty(obj))
				return f;
			int charLen = obj.Length;
			// GetMaxByteCount is an upper bound for any string of this length, so the scratch
			// buffer can hold the encoded bytes before they are counted.
			int byteLen = Encoding.UTF8.GetMaxByteCount(charLen);

			if (bytes == null || bytes.Length < byteLen) bytes = new byte[Math.Max(64000, byteLen)];

			int byteCount = Encoding.UTF8.GetBytes(obj, 0, charLen, bytes, 0);

			// Only the byteCount bytes actually written are hashed; e.g. "é" is one char but two
			// UTF-8 bytes.
			return encode(f, bytes, byteCount);
		}
		public static uint incInt(uint f, string obj)
		{
			if (string.IsNullOrEmpty(obj))
				return f;
			int charLen = obj.Length;
			int byteLen = Encoding.UTF8.GetMaxByteCount(charLen);

			if (bytes == null || bytes.Length < byteLen) bytes = new byte[Math.Max(64000, byteLen)];

			int byteCount = Encoding.UTF8.GetBytes(obj, 0, charLen, bytes, 0);

			return encode(f, bytes, byteCount);
		}

		private static UInt64 incLong(UInt64 f, byte obj)
		{
			return encode(f, new byte[] { obj });
		}
		private static uint incInt(uint f, byte obj)
		{
			return encode(f, new byte[] { obj });
		}

		/// <summary>
		/// BitConverter yields the value's bytes in machine byte order, so these single-value
		/// hashes match hashing the same value inside a typed array.
		/// </summary>
		private static UInt64 incLong(UInt64 f, short obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}
		private static uint incInt(uint f, short obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		private static UInt64 incLong(UInt64 f, char obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}
		private static uint incInt(uint f, char obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		/// <summary>
		/// Chaining works across shapes: feeding one int and then another, each time passing the
		/// running hash, gives the same value as an int[] holding both, since the same eight bytes
		/// are fed.
		/// </summary>
		public static UInt64 incLong(UInt64 f, int obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}
		public static uint incInt(uint f, int obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}
		public static uint incInt(uint f, uint obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		private static UInt64 incLong(UInt32 f, long obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}
		private static uint incInt(uint f, long obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		public static UInt64 incLong(UInt64 f, float obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		private static uint incInt(uint f, float obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		public static UInt64 incLong(UInt64 f, double obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}
		private static uint incInt(uint f, double obj)
		{
			return encode(f, BitConverter.GetBytes(obj));
		}

		/// <summary>
		/// A null array leaves the running hash f unchanged, so it can be skipped inside a chain.
		/// </summary>
		public static UInt64 incLong(UInt64 f, byte[] obj)
		{
			if (obj == null) return f;
			return encode(f, obj);
		}

		/// <summary>
		/// checkRange throws if len exceeds the array and returns false for a null or empty array,
		/// in which case the seed comes back unhashed.
		/// </summary>
		private static UInt64 incLong(UInt64 f, byte[] obj, int len)
		{
			return checkRange(obj, len) ? encode(f, obj, len) : f;
		}

		private static uint incInt(uint f, byte[] obj)
		{
			if (obj == null) return f;
			return encode(f, obj);
		}

		private static UInt64 incLong(UInt64 f, short[] obj)
		{
			if (obj == null) return f;
			// len is the byte count handed to Buffer.BlockCopy: two bytes per short.
			int len = obj.Length * 2;
			return encode(f, obj, len);
		}
		private static uint incInt(uint f, short[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 2;
			return encode(f, obj, len);
		}

		public static UInt64 incLong(UInt64 f, int[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 4;
			return encode(f, obj, len);
		}

		public static ulong incLong(ulong f, UInt32[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 4;
			return encode(f, obj, len);
		}

		private static uint incInt(uint f, int[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 4;
			return encode(f, obj, len);
		}

		private static UInt64 incLong(UInt64 f, long[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 8;
			return encode(f, obj, len);
		}
		private static uint incInt(uint f, long[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 8;
			return encode(f, obj, len);
		}

		public static UInt64 incLong(UInt64 f, float[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 4;
			return encode(f, obj, len);
		}
		private static uint incInt(uint f, float[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 4;
			return encode(f, obj, len);
		}

		public static UInt64 incLong(UInt64 f, double[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 8;
			return encode(f, obj, len);
		}
		/// <summary>
		/// len counts doubles, not bytes, so only the first len elements are hashed; e.g. 3 becomes
		/// 24 bytes. A len beyond the array makes Buffer.BlockCopy throw.
		/// </summary>
		public static ulong incLong(ulong f, double[] obj, int len)
		{
			if (obj == null) return f;
			len *= 8;
			return encode(f, obj, len);
		}

		private static uint incInt(uint f, double[] obj)
		{
			if (obj == null) return f;
			int len = obj.Length * 8;
			return encode(f, obj, len);
		}

		private static bool checkRange<T>(T[] obj, int len)
		{
			return checkRange(obj, 0, len);
		}
		/// <summary>
		/// Throws ArgumentOutOfRangeException when ofs + len runs past the array. That check comes
		/// before the empty test, so an empty array with len 0 returns false rather than throwing.
		/// </summary>
		private static bool checkRange<T>(T[] obj, int ofs, int len)
		{
			if (obj == null) return false;
			int arrLen = obj.Length;

			if ((ofs + len) > arrLen)
				throw new ArgumentOutOfRangeException();

			if (arrLen == 0) return false;

			return true;
		}

		private static UInt64 encode<T>(UInt64 f, T[] obj, int length)
		{
			// Stages the array's raw memory in the thread-static buffer, growing it when needed,
			// so the byte core can read it; length is in bytes, not elements.
			if (bytes == null || bytes.Length < length) bytes = new byte[Math.Max(64000, length)];
			Buffer.BlockCopy(obj, 0, bytes, 0, length);
			return encode(f, bytes, length);
		}
		private static UInt32 encode<T>(UInt32 f, T[] obj, int length)
		{
			if (bytes == null || bytes.Length < length) bytes = new byte[Math.Max(64000, length)];
			Buffer.BlockCopy(obj, 0, bytes, 0, length);
			return encode(f, bytes, length);
		}
		private static UInt64 encode(UInt64 f0, byte[] data)
		{
			return encode(f0, data, data.Length);
		}
		/// <summary>
		/// Runs two independent 32-bit lanes over the same bytes: lane a uses FPaTable and lane b
		/// uses FPbTable. The seed's low and high halves restart the lanes, which is what lets
		/// results be chained.
		/// </summary>
		private static UInt64 encode(UInt64 f0, byte[] data, int len)
		{
			UInt32 a = (UInt32)(f0 & 0xFFFFFFFF);
			UInt32 b = (UInt32)((f0 >> 32) & 0xFFFFFFFF);
			uint Data;
			uint Idx;
			
			for (var j = 0; j < len; j++)
			{
				var b1 = (byte)data[j];

				Data = b1 & (uint)byte.MaxValue;
				// Each byte is shifted into the lane's low end, and the byte pushed out of the top
				// selects a table entry to XOR back in. While that top byte is 0 the entry is 0,
				// so from seed 0 leading zero bytes change nothing: {0, 0, 1} hashes the same as
				// {1}.
				Idx = a >> 24;
				a <<= 8;
				a |= Data;
				a ^= FPaTable[Idx];

				Idx = b >> 24;
				b <<= 8;
				b |= Data;
				b ^= FPbTable[Idx];
			}

			// Lane a forms the low 32 bits and lane b the high 32 bits of the result.
			return (UInt64)a | ((UInt64)b << 32);
		}

		private static uint encode(uint f0, byte[] data)
		{
			return encode(f0, data, data.Length);
		}
		/// <summary>
		/// Single-lane form of the 64-bit core; for the same bytes and seed it returns exactly what
		/// lane a would.
		/// </summary>
		private static uint encode(uint f0, byte[] data, int len)
		{
			uint a = f0;

			for (var j = 0; j < len; j++)
			{
				var b1 = (byte)data[j];

				uint Data = b1 & (uint)byte.MaxValue;
				uint Idx = a >> 24;
				a <<= 8;
				a |= Data;
				a ^= FPaTable[Idx];
			}
			return a;
		}
		#endregion
		#region F&P Tables
		/// <summary>
		/// Holds 256 entries, one for each value of the byte shifted out of the top of a lane. Used
		/// by lane a of the 64-bit core, by the 32-bit core and by ProcessHashTokens.
		/// </summary>
		private static readonly uint[] FPaTable = new uint[256]
		{
			0,
			595103070,
			1190206140,
			1703516130,
			232928632,
			781891622,
			1259548612,
			1751884442,
			951904174,
			465857264,
			2119040274,
			1563783244,
			895406806,
			371613576,
			1940899946,
			1356285236,
			1903808348,
			1375814146,
			931714528,
			351295678,
			2090596900,
			1608742778,
			980082840,
			420638150,
			1237657842,
			1790813612,
			255078990,
			743227152,
			1143414154,
			1734316244,
			47580982,
			565086824,
			1660133048,
			1099633638,
			604144644,
			125438298,
			1863429056,
			1281959582,
			702591356,
			177749026,
			1515157782,
			2033710152,
			482239402,
			1070001908,
			1470975086,
			1960165680,
			291264210,
			841276300,
			327832036,
			821222586,
			1434143576,
			1979958790,
			510157980,
			1024518594,
			1486454304,
			2078405502,
			725005898,
			139344660,
			1841802486,
			1321148840,
			651461426,
			95161964,
			1613076878,
			1130173648,
			1721741358,
			1172782448,
			544123538,
			51783628,
			1803388246,
			1208289288,
			764190698,
			250876596,
			1579374464,
			2103171806,
			416435516,
			1001046114,
			1405182712,
			1891233702,
			355498052,
			910751002,
			400981874,
			882831916,
			1360487886,
			1919936656,
			436488714,
			964478804,
			1559580854,
			2140003816,
			794466524,
			203560322,
			1772847712,
			1255345982,
			582528420,
			29368570,
			1682552600,
			1194408518,
			74198678,
			655664072,
			1117598762,
			1642445172,
			160308206,
			720803504,
			1333723474,
			1812433932,
			1020315960,
			531121254,
			2049037188,
			1499029210,
			825424960,
			306868510,
			2009327356,
			1421568930,
			1964368330,
			1450011796,
			870644598,
			278689320,
			2029507762,
			1536121324,
			1040633358,
			494814032,
			1302922852,
			1859226426,
			190323928,
			673223046,
			1078670108,
			1664335426,
			112863648,
			633513214,
			1850207490,
			1295999068,
			683079614,
			198081248,
			1671813242,
			1088247076,
			626311878,
			103567256,
			1459292844,
			1971554290,
			269094928,
			863149390,
			1528381396,
			2019668618,
			501753192,
			1049667638,
			524165726,
			1011265280,
			1506752738,
			2058859964,
			316413734,
			832871032,
			1412238746,
			2002092228,
			662881776,
			83511470,
			1634983756,
			1108038162,
			710996104,
			152600022,
			1821502004,
			1340696426,
			213152698,
			801963748,
			1246062854,
			1765663832,
			22431426,
			573492124,
			1202150526,
			1692389664,
			872977428,
			393222474,
			1928957608,
			1367409654,
			971678060,
			445787186,
			2132523984,
			1550005902,
			2110635238,
			1588933048,
			993830490,
			407120644,
			1882163614,
			1398211776,
			920556322,
			363208316,
			1165056840,
			1711920662,
			58737140,
			553176234,
			1217621552,
			1810621294,
			241333388,
			756742610,
			148397356,
			731959410,
			1311328144,
			1834076878,
			87713876,
			641918218,
			1137406696,
			1622409142,
			811907714,
			320616412,
			1989517374,
			1441607008,
			1032228858,
			519963300,
			2071434566,
			1477384216,
			2040631920,
			1524178734,
			1062242508,
			472384914,
			1950590728,
			1463495254,
			850574772,
			298463466,
			1092449758,
			1650849920,
			132935522,
			613737020,
			1291796646,
			1871171064,
			168712730,
			695654212,
			1781253012,
			1230196426,
			752539944,
			262296694,
			1741289196,
			1152482226,
			557378640,
			37773582,
			1385636922,
			1911531876,
			342244998,
			924759000,
			1601507650,
			2081266716,
			428084222,
			989628064,
			458362056,
			942309782,
			1570969204,
			2128321322,
			380647856,
			902345966,
			1346446092,
			1933160018,
			602860390,
			9856568,
			1696592346,
			1181187204,
			772595230,
			225727296,
			1761461410,
			1267026428
		};

		/// <summary>
		/// Table for lane b of the 64-bit core, indexed the same way. Its separate entries let the
		/// upper half of a 64-bit hash diverge from the lower half once bytes start shifting out.
		/// </summary>
		private static readonly uint[] FPbTable = new uint[256]
		{
			0,
			338958382,
			1012672626,
			677916764,
			1821133002,
			2025345252,
			1355833528,
			1155823766,
			1294764474,
			1494782356,
			1903206856,
			1699002854,
			564183408,
			898947422,
			503113986,
			164163884,
			442045300,
			242027354,
			637876998,
			842081064,
			1993694142,
			1658930064,
			1250522060,
			1589472226,
			1467325134,
			1128366816,
			1797894844,
			2132650642,
			1006227972,
			802015786,
			128318070,
			328327768,
			545668806,
			884090600,
			484054708,
			149819034,
			1275753996,
			1480486434,
			1884708478,
			1684162128,
			1839904636,
			2040442706,
			1375117070,
			1170376480,
			19333046,
			353560472,
			1031460804,
			693030890,
			987704754,
			787166620,
			109249984,
			313990638,
			1448306040,
			1114078550,
			1779387658,
			2117817636,
			2012455944,
			1674034214,
			1269795962,
			1604031572,
			461368514,
			256636140,
			656655536,
			857201822,
			1429759394,
			1091337612,
			1768181200,
			2102416894,
			968109416,
			763376966,
			99091738,
			299638068,
			404024344,
			203486262,
			608748650,
			813489220,
			1956160722,
			1621933308,
			1220840608,
			1559270542,
			1331787478,
			1532325624,
			1933401764,
			1728661130,
			602750492,
			936977970,
			531699310,
			193269312,
			38666092,
			377087810,
			1041356574,
			707120944,
			1858189222,
			2062921608,
			1386061780,
			1185515514,
			1975409508,
			1636451146,
			1239577366,
			1574333240,
			422712238,
			218499968,
			627981276,
			827991026,
			949146334,
			749128432,
			80673452,
			284877442,
			1411291668,
			1076527674,
			1749201510,
			2088151624,
			1877428240,
			2077446206,
			1404788834,
			1200584780,
			57344218,
			392108276,
			1060579496,
			721629318,
			583778730,
			922737028,
			513272280,
			178516470,
			1313311072,
			1517523278,
			1914413330,
			1714403644,
			1044697962,
			712035140,
			35191576,
			372040502,
			1388878752,
			1190953870,
			1855239122,
			2057350140,
			1936218832,
			1734099710,
			1328837282,
			1526753932,
			535040538,
			198183476,
			599276136,
			931930694,
			605929502,
			808048688,
			406972524,
			209055810,
			1217497300,
			1554354426,
			1959633062,
			1626978440,
			1764837796,
			2097500554,
			1433231830,
			1096382968,
			96272750,
			294197568,
			971057436,
			768946482,
			516091308,
			183956866,
			580830686,
			917167600,
			1917756774,
			1719319880,
			1309838612,
			1512478010,
			1408132118,
			1205500984,
			1873955940,
			2072400970,
			1063398620,
			727069938,
			54396078,
			386538624,
			77332184,
			279963382,
			952620714,
			754175620,
			1746384402,
			2082713148,
			1414241888,
			1082099278,
			1236760418,
			1568894796,
			1978359568,
			1642022718,
			624639912,
			823076742,
			426186714,
			223547380,
			1803335368,
			2135469798,
			1461755578,
			1125418644,
			133234178,
			331671084,
			1001182832,
			798543454,
			642793330,
			845424476,
			436999936,
			238554926,
			1255962552,
			1592291222,
			1988124618,
			1655982052,
			1898292668,
			1695661458,
			1299811790,
			1498256864,
			497675638,
			161346904,
			569754884,
			901897514,
			1007234054,
			675099688,
			5571700,
			341908570,
			1350919372,
			1152482530,
			1826180286,
			2028819600,
			1274710030,
			1607372832,
			2007408764,
			1670559826,
			662094020,
			860018922,
			455796918,
			253685912,
			114688436,
			316807578,
			982133190,
			784216552,
			1784301950,
			2121158992,
			1443258636,
			1110604066,
			1369676666,
			1167557460,
			1845474056,
			2043390758,
			1026544560,
			689687454,
			24378306,
			357032940,
			479138496,
			146475758,
			550714034,
			887562908,
			1879267850,
			1681343012,
			1281323640,
			1483434582
		};
		#endregion
	}
}
