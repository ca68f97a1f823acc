/*
 * Low-level readers for the scene archive's little-endian primitives: Guids, length-prefixed UTF-8
 * strings, count-prefixed vectors and material records. CheckAvailable checks counts against the
 * remaining stream bytes before any buffer is allocated, and a zero vector count yields null
 * rather than an empty array. ReadMaterial builds on the smaller readers and uses a per-record
 * version to decide which trailing fields exist.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using vim;
using vimexp;
using Vector3 = vimexp.Vector3;
using Vector2 = vimexp.Vector2;

namespace vimed
{
    internal static class SceneSerializer
    {
        /// <summary>
        /// If fewer than 16 bytes are read, the method throws ApplicationException instead of
        /// returning a partial Guid.
        /// </summary>
        public static System.Guid ReadGuid(System.IO.BinaryReader br)
        {
            byte[] buf = new byte[16];
            int l = br.Read(buf, 0, 16);
            if (l != 16)
                throw new System.ApplicationException("Read guid error");
            return new System.Guid(buf);
        }

        public static System.Guid ArcMaterialRef(BinaryReader arch)
        {
            return ReadGuid(arch);
        }

        /// <summary>
        /// Rejects negative counts, requests over int.MaxValue bytes and, on seekable streams,
        /// requests for more bytes than remain. The check uses long arithmetic, so it cannot
        /// overflow.
        /// </summary>
        private static void CheckAvailable(BinaryReader br, long count, long elemSize)
        {
            if (count < 0)
                throw new InvalidDataException("Negative element count");
            Stream s = br.BaseStream;
            long needed = count * elemSize;
            if (needed > int.MaxValue || (s.CanSeek && needed > s.Length - s.Position))
                throw new InvalidDataException("Element count exceeds remaining data");
        }

        /// <summary>
        /// Reads an Int32 count of items, each made of numElems values of T, and copies the raw
        /// bytes into a T array with Buffer.BlockCopy, which accepts only primitive element types.
        /// Example: count 4, numElems 3 and T float give 12 floats from 48 bytes. A count of
        /// 1,000,000,000 with numElems 3 needs 12,000,000,000 bytes and is rejected before the int
        /// products below could overflow.
        /// </summary>
        public static T[] ReadVector<T>(BinaryReader br, int numElems) where T : struct
        {
            int ssize = br.ReadInt32();
            if (ssize == 0)
                return null;
            CheckAvailable(br, (long)ssize * numElems, Marshal.SizeOf(typeof(T)));
            int elements_size = ssize * numElems;
            int data_size = elements_size * Marshal.SizeOf(typeof(T));
            byte[] data = br.ReadBytes(data_size);
            T[] vec = new T[elements_size];

            System.Buffer.BlockCopy(data, 0, vec, 0, data_size);


            return vec;
        }

        /// <summary>
        /// Each Guid is 16 raw bytes, and a zero count gives null.
        /// </summary>
        public static System.Guid[] ReadVectorGuid(BinaryReader br)
        {
            int ssize = br.ReadInt32();
            if (ssize == 0)
                return null;
            CheckAvailable(br, ssize, 16);
            System.Guid[] vec_ids = new System.Guid[ssize];
            for (int i = 0; i < ssize; i++)
            {
                byte[] buf = br.ReadBytes(16);
                vec_ids[i] = new System.Guid(buf);
            }
            return vec_ids;
        }

        static System.Guid ArcTextureRef(BinaryReader arch)
        {
            return ReadGuid(arch);
        }

        static Vector3 ReadVector3(BinaryReader arch)
        {
            Vector3 ret = new Vector3()
            {
                x = arch.ReadSingle(),
                y = arch.ReadSingle(),
                z = arch.ReadSingle()
            };

            return ret;
        }
        

        static Vector2 ReadVector2(BinaryReader arch)
        {
            Vector2 ret = new Vector2()
            {
                x = arch.ReadSingle(),
                y = arch.ReadSingle()
            };
            return ret;
        }

        /// <summary>
        /// The first Int32 is read only to advance the stream, and the tags are read and discarded.
        /// </summary>
        static void ReadTags(BinaryReader arch)
        {
            int n = arch.ReadInt32();
            int tagCount = arch.ReadInt32();
            for (int i = 0; i < tagCount; i++)
            {
                string tag = ReadString(arch);
            }
        }

        /// <summary>
        /// An Int32 byte length is followed by UTF-8 bytes; a length of 0 gives an empty string and
        /// a negative length throws.
        /// </summary>
        public static string ReadString(BinaryReader arch)
        {
            int strLen = arch.ReadInt32();
            CheckAvailable(arch, strLen, 1);
            byte[] buf = arch.ReadBytes(strLen);

            return Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Fields follow a fixed order, and the per-record version decides which fields follow the
        /// tail. Example: version 7 reads tags, roughness, an emissive Guid, a float and the
        /// version-7 float; version 8 reads the same but takes its last float from the version 8
        /// branch instead; versions above 8 are read as 8. Several values are read and discarded
        /// only to keep the stream aligned.
        /// </summary>
        public static MaterialDesc ReadMaterial(BinaryReader arch)
        {
            MaterialDesc d = new MaterialDesc();
            d.id = ReadGuid(arch);
            const int MAX_VERSION = 8;

            int name_ver = MAX_VERSION;
            name_ver = arch.ReadInt32();
            d.name = ReadString(arch);
            d.author_name = ReadString(arch);

            d.material_type = arch.ReadInt32();
            d.alpha_test = arch.ReadBoolean();
            d.alpha_test_value = arch.ReadSingle();
            d.transparency = arch.ReadSingle();
            d.diffuse_map_id = ArcTextureRef(arch);//d.diffuse_map_id
            d.diffuse_color = ReadVector3(arch);

            d.bump_map_id = ArcTextureRef(arch);//d.bump_map_id
            d.normalmap_type = (MaterialDesc.NormalMapType)arch.ReadInt32();
            d.bumpamount = arch.ReadSingle();
            d.specular_map_id = ArcTextureRef(arch);//d.specular_map_id
            d.specular_color = ReadVector3(arch);
            d.glossness = arch.ReadSingle();
            d.angle = arch.ReadSingle();
            d.offset = ReadVector2(arch);
            d.scale = ReadVector2(arch);
            if (name_ver == 6)
            {
                Vector2 dummy_scale = ReadVector2(arch);
            }
            if (name_ver >= 2)
            {
                ReadTags(arch);
            }
            if (name_ver >= 3)
            {
                d.roughness = arch.ReadSingle();
            }
            if (name_ver >= 4)
            {
                System.Guid emissive_map_id = ReadGuid(arch);
            }
            if (name_ver >= 5)
            {
                float emissive_brightness = arch.ReadSingle();
            }
            if (name_ver == 7)
            {
                float albedo_scale = arch.ReadSingle();
            }
            if (name_ver >= 8)
            {
                arch.ReadSingle();
            }

            return d;
        }
    }
}
