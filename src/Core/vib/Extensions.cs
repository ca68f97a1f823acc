using System.IO;
using System.Xml;

namespace vib.Extensions
{
    public static class XmlReaderExtensions
    {
        /// <summary>
        /// How far the reader has come through the stream under textReader, in bytes of that
        /// stream (what it has consumed so far, buffers included; 0 for a stream that cannot seek);
        /// for progress estimates.
        /// </summary>
        public static long GetPosition(this XmlReader reader, StreamReader textReader)
        {
            return textReader.BaseStream.CanSeek ? textReader.BaseStream.Position : 0;
        }
    }
}
