/*
 * These overloads build a fresh SViewPort or wrap a byte array in a MemoryStream, then pass it to
 * the instance-taking readers. The byte-array forms use the unbounded Deserialize, so the array
 * must hold one SViewPort with no length prefix.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public partial class SViewPort
	{
		public static SViewPort Deserialize(Stream stream)
		{
			var instance = new SViewPort();
			Deserialize(stream, instance);
			return instance;
		}

		public static SViewPort DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SViewPort();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SViewPort DeserializeLength(Stream stream, int length)
		{
			var instance = new SViewPort();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SViewPort Deserialize(byte[] buffer)
		{
			var instance = new SViewPort();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reading into an existing instance merges into it: links are appended, and fields missing
		/// from the buffer keep their old values.
		/// </summary>
		public static SViewPort Deserialize(byte[] buffer, SViewPort instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
	}
}
