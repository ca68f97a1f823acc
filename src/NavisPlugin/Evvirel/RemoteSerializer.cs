/*
 * Wraps DataContractSerializer with the binary XML format of XmlDictionaryWriter and
 * XmlDictionaryReader, writing to memory or a file and reading back from a stream. The serializer
 * is built from typeof(T), so reading must use the same T that was written.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Evvirel
{
    static class RemoteSerializer
    {
        public static byte[] Serialize<T>(T obj)
        {
            System.Runtime.Serialization.DataContractSerializer xs = new System.Runtime.Serialization.DataContractSerializer(typeof(T));

            MemoryStream ms = new MemoryStream();
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(ms))
            {
                xs.WriteObject(writer, obj);
            }

            // ToArray runs after the writer is disposed, so all buffered output has reached ms.
            return ms.ToArray();
        }

        /// <summary>
        /// Creates or overwrites filePath and reports success as a bool. Any exception, whether
        /// from opening the file or from serialization, is swallowed and gives false.
        /// </summary>
        public static bool SerializeToFile<T>(T obj, string filePath)
        {
            try
            {
                System.Runtime.Serialization.DataContractSerializer xs = new System.Runtime.Serialization.DataContractSerializer(typeof(T));

                using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(stream);
                    xs.WriteObject(writer, obj);
                    // Closing the writer flushes its buffered binary output before the FileStream
                    // is disposed.
                    writer.Close();
                }
                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }

        public static T Deserialize<T>(Stream stream)
        {
            System.Runtime.Serialization.DataContractSerializer xs = new System.Runtime.Serialization.DataContractSerializer(typeof(T));

            // Max quotas lift the reader's default limits on string length, array size and nesting
            // depth.
            using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                return (T)xs.ReadObject(reader);
            }
        }
    }
}
