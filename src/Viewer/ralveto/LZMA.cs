namespace ralveto
{
    /// <summary>
    /// Progress hooks of the native LZMA plug-in: the plug-in calls unityProgressCompress/Uncompress
    /// with the bytes read and written, and they hand on to the progress of the running operation
    /// (curProgressCompress/Uncompress); a non-zero answer asks the plug-in to stop.
    /// </summary>
    public static class LZMA
    {
        public delegate int CompressProgress(ulong inSize, ulong outSize);

        public static CompressProgress unityProgressCompress;
        public static CompressProgress unityProgressUncompress;
        public static CompressProgress curProgressCompress;
        public static CompressProgress curProgressUncompress;
    }
}
