/*
 * Holds a list of SMiscFileOperation entries plus an in-memory changed flag, and moves the list to
 * and from protocol buffers wire format. Each operation is field 1, written as a length-prefixed
 * nested message. Reading passes through PrepareForRead and ReadField in the same way as in
 * SMiscFileOperation, delegating each entry to SMiscFileOperation.DeserializeLengthDelimited. The
 * changed flag is neither written nor read.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{

    public class SMiscFileOperations
	{
		public global::System.Collections.Generic.List<SMiscFileOperation> operations { get; set; }

		public bool changed;

		/// <summary>
		/// Reads until the stream ends, so the stream must contain only this message.
		/// </summary>
		public static SMiscFileOperations Deserialize( global::System.IO.Stream stream )
		{
			var instance = new SMiscFileOperations();
			Deserialize( stream, instance );
			return instance;
		}

		public static SMiscFileOperations DeserializeLengthDelimited( global::System.IO.Stream stream )
		{
			var instance = new SMiscFileOperations();
			DeserializeLengthDelimited( stream, instance );
			return instance;
		}

		public static SMiscFileOperations DeserializeLength( global::System.IO.Stream stream, int length )
		{
			var instance = new SMiscFileOperations();
			DeserializeLength( stream, length, instance );
			return instance;
		}

		public static SMiscFileOperations Deserialize( byte[] buffer )
		{
			return Deserialize( buffer, new SMiscFileOperations() );
		}

		public static SMiscFileOperations Deserialize( byte[] buffer, SMiscFileOperations instance )
		{
			using ( var memory = new global::System.IO.MemoryStream( buffer ) )
			{
				Deserialize( memory, instance );
			}
			return instance;
		}

		public static SMiscFileOperations Deserialize( global::System.IO.Stream stream, SMiscFileOperations instance )
		{
			PrepareForRead( instance );
			int keyByte;
			while ( ( keyByte = stream.ReadByte() ) != -1 )
			{
				ReadField( stream, keyByte, instance );
			}
			return instance;
		}

		public static SMiscFileOperations DeserializeLengthDelimited( global::System.IO.Stream stream, SMiscFileOperations instance )
		{
			PrepareForRead( instance );
			// The limit is the prefix value plus the position after the prefix. A prefix of 20
			// ending at position 2 stops reading at 22.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32( stream );
			limit += stream.Position;
			ReadUntil( stream, limit, instance );
			return instance;
		}

		public static SMiscFileOperations DeserializeLength( global::System.IO.Stream stream, int length, SMiscFileOperations instance )
		{
			PrepareForRead( instance );
			long limit = stream.Position + length;
			ReadUntil( stream, limit, instance );
			return instance;
		}

		/// <summary>
		/// An existing list is kept, so reading into a reused instance appends the new operations
		/// after the old ones.
		/// </summary>
		private static void PrepareForRead( SMiscFileOperations instance )
		{
			if ( instance.operations == null )
				instance.operations = new global::System.Collections.Generic.List<SMiscFileOperation>();
		}

		/// <summary>
		/// Throws if bytes run out before the limit, or if a nested operation reads past it.
		/// </summary>
		private static void ReadUntil( global::System.IO.Stream stream, long limit, SMiscFileOperations instance )
		{
			while ( stream.Position < limit )
			{
				int keyByte = stream.ReadByte();
				if ( keyByte == -1 )
					throw new global::System.IO.EndOfStreamException();
				ReadField( stream, keyByte, instance );
			}
			if ( stream.Position != limit )
				throw new global::System.InvalidOperationException( "Read past max limit" );
		}

		private static void ReadField( global::System.IO.Stream stream, int keyByte, SMiscFileOperations instance )
		{
			// Key 10 is field 1 with the length-delimited wire type, (1 << 3) | 2. Each occurrence
			// appends one operation, and any other key is decoded and skipped.
			if ( keyByte == 10 )
			{
				instance.operations.Add( SMiscFileOperation.DeserializeLengthDelimited( stream ) );
				return;
			}
			var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey( (byte)keyByte, stream );
			if ( key.Field == 0 )
				throw new global::System.IO.IOException( "Invalid field id: 0, something went wrong in the stream" );
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey( stream, key );
		}

		public static void Serialize( global::System.IO.Stream stream, SMiscFileOperations instance )
		{
			// A null list writes nothing, which reads back as an empty list because PrepareForRead
			// creates one.
			if ( instance.operations == null )
				return;
			foreach ( var operation in instance.operations )
			{
				stream.WriteByte( 10 );
				// Each operation is buffered to learn its length for the prefix, and only the
				// first length bytes of GetBuffer are copied to the output.
				using ( var buffer = new global::System.IO.MemoryStream() )
				{
					SMiscFileOperation.Serialize( buffer, operation );
					uint length = (uint)buffer.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32( stream, length );
					stream.Write( buffer.GetBuffer(), 0, (int)length );
				}
			}
		}

		public static byte[] SerializeToBytes( SMiscFileOperations instance )
		{
			using ( var memory = new global::System.IO.MemoryStream() )
			{
				Serialize( memory, instance );
				// ToArray returns only the bytes Serialize wrote; an instance with no operations
				// yields an empty array.
				return memory.ToArray();
			}
		}
	}

}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006

// vim: syntax=cs ts=4 sts=4 sw=4 sts=4 et
