namespace ralveto
{
	/// <summary>
	/// The application's progress callbacks of LZMA2 work: compression and uncompression call
	/// unityProgressCompress/Uncompress with the bytes read and written (the viewer hands them on to the
	/// progress of the running operation, curProgressCompress/Uncompress); a non-zero answer stops it.
	/// </summary>
	public static partial class LZMA
	{
		public delegate int CompressProgress(ulong inSize, ulong outSize);

		public static CompressProgress unityProgressCompress;
		public static CompressProgress unityProgressUncompress;
		public static CompressProgress curProgressCompress;
		public static CompressProgress curProgressUncompress;
	}
}
