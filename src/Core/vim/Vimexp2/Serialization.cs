/*
 * Binary writing helpers for strings (UTF-8 with an int32 byte-count prefix), count-prefixed
 * number lists, descriptors and GUIDs, plus tolerance comparisons for float and double arrays. The
 * IVIMEXP_Object types here hold grids, levels, the file header and lights. Their Save methods
 * either write straight to the BinaryWriter, as the header does, or attach their data to the
 * SceneDef.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using vimexp;

namespace vim.Vimexp2
{
    internal static class Utils
    {
        /// <summary>
        /// false turns off the UTF-8 byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding EncodingUTF8 = new UTF8Encoding(false);

        /// <summary>
        /// Writes 16 raw bytes with no length prefix.
        /// </summary>
        public static void WriteGuide(System.Guid guid, BinaryWriter writer)
        {
            var b = guid.ToByteArray();
            writer.Write(b);
        }

        /// <summary>
        /// Writes only the first count elements; count must not exceed the array length.
        /// </summary>
        public static void WriteFloatArray(float[] arr, int count, BinaryWriter writer)
        {
            for (var i = 0; i < count; ++i)
                writer.Write(arr[i]);
        }

        public static void WriteDoubleArray(double[] arr, int count, BinaryWriter writer)
        {
            for (var i = 0; i < count; ++i)
                writer.Write(arr[i]);
        }

        /// <summary>
        /// Returns the UTF-8 byte count, not the char count: "é" gives 2. Null gives 0, matching
        /// the length WriteString writes for null.
        /// </summary>
        public static int GetStringLengt(string str)
        {
            if (str == null) return 0;
            return EncodingUTF8.GetBytes(str).Length;
        }

        public static void WriteString(string str, BinaryWriter writer)
        {
            // Null is written exactly like an empty string: a zero length and no bytes.
            if (str == null) str = string.Empty;
            var b = EncodingUTF8.GetBytes(str);
            writer.Write(b.Length);
            writer.Write(b);
        }

        /// <summary>
        /// Copies the array's raw bytes into buf one chunk at a time and writes each chunk;
        /// elemSize must be the byte size of T. Example: 1000 uints with elemSize 4 make 4000
        /// bytes; a 1024-byte buf gives chunks of 1024, 1024, 1024 and 928, and then bytesSave is
        /// 0, which ends the loop.
        /// </summary>
        private static void bufferedWrite<T>(BinaryWriter writer,IList<T> array, int elemSize, byte[] buf) where T : struct
        {
            bool doSave = true;
            int writed = 0;
            int byteSize = array.Count * elemSize;
            while (doSave)
            {
                int bytesSave = 0;
                if (writed + buf.Length < byteSize)
                    bytesSave = buf.Length;
                else
                    bytesSave = byteSize - writed;
                if (bytesSave > 0 )
                {
                    Buffer.BlockCopy(array.ToArray(), writed, buf, 0, bytesSave);
                    writer.Write(buf, 0, bytesSave);
                    writed += bytesSave;
                }
                else
                {
                    doSave = false;
                }
            }
        }

        public static void WriteListUint(IList<uint> array, BinaryWriter writer, byte[] buf = null)
        {
            // The count written is the number of elements; the bytes that follow are the same
            // whether or not buf is given.
            writer.Write(array.Count);
            if (buf != null)
            {
                bufferedWrite(writer, array, 4, buf);
                return;
            }
            for (var i = 0; i < array.Count; ++i)
                writer.Write(array[i]);
        }

        public static void WriteListDoubleToFloat(IList<double> array, BinaryWriter writer, byte[] buf = null)
        {
            writer.Write(array.Count);
            for (var i = 0; i < array.Count; ++i)
                writer.Write((float)array[i]);
        }

        public static void WriteListDoubleToFloat(List<vimexp.Vector3d> array, BinaryWriter writer, byte[] buf = null)
        {
            // The prefix counts floats, not vectors: 2 vectors give a prefix of 6 followed by 6
            // floats.
            writer.Write(array.Count * 3);
            for (var i = 0; i < array.Count; ++i)
            {
                writer.Write((float)array[i].x);
                writer.Write((float)array[i].y);
                writer.Write((float)array[i].z);
            }
        }

        /// <summary>
        /// Write index array 0, 1, 2, 3, ..., (count-1)
        /// </summary>
        public static void WriteIndexArray(int count, BinaryWriter writer)
        {
            // Writes the count, then each index as a uint; count 3 gives 3, 0, 1, 2.
            writer.Write(count);
            for (uint i = 0; i < (uint)count; ++i)
                writer.Write(i);
        }

        public static void WriteDescriptor(Dictionary<uint, string> props, BinaryWriter writer)
        {
            // A null dictionary is written as count 0, the same as an empty one.
            if (props == null)
            {
                writer.Write(0);
                return;
            }
            writer.Write(props.Count);
            foreach (var p in props)
            {
                writer.Write(p.Key);
                WriteString(p.Value, writer);
            }
        }

        public static void WriteDescriptor(Dictionary<string, uint> props, BinaryWriter writer)
        {
            if (props == null)
            {
                writer.Write(0);
                return;
            }
            writer.Write(props.Count);
            foreach (var p in props)
            {
                // The id comes before the string, the same layout as the other overload, so both
                // directions read back the same way.
                writer.Write(p.Value);
                WriteString(p.Key, writer);
            }
        }

        public static bool is_equalF(float[] a1, float[] a2, float eps = 1e-06f)
        {
            // Same reference, including both null, counts as equal; otherwise lengths must match
            // and each pair must differ by at most eps.
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
                if (Math.Abs(a1[i] - a2[i]) > eps)
                    return false;
            return true;
        }

        public static bool is_equalD(double[] a1, double[] a2, double eps = 1e-06f)
        {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
                if (Math.Abs(a1[i] - a2[i]) > eps)
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Keep grid definitions
    /// </summary>
    public class vGrid : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.GRID; } }
        public ushort VIMEXP_object_version { get { return 1; } }

        private List<vimexp.GridDef> m_grids;

        public vGrid()
        {
            m_grids = new List<vimexp.GridDef>();
        }

        public void Add(vimexp.GridDef grid)
        {
            m_grids.Add(grid);
        }

        public List<vimexp.GridDef> GetGrids()
        {
            // Returns a copy, so the caller's changes do not affect m_grids.
            return new List<vimexp.GridDef>(m_grids);
        }

        public bool HasData
        {
            get { return (m_grids != null && m_grids.Count > 0); }
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                // SceneDef gets the list itself, not a copy.
                sceneDef.grids = m_grids;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Management level structure
    /// Now need for sefve Revit levels
    /// </summary>
    public class vLevels : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.LEVEL; } }
        public ushort VIMEXP_object_version { get { return 1; } }

        public List<vimexp.Level> m_levels;

        /// <summary>
        /// Add levels
        /// </summary>
        public vLevels()
        {
            m_levels = new List<vimexp.Level>();
        }

        public void Add(vimexp.Level level)
        {
            m_levels.Add(level);
        }

        /// <summary>
        /// Returns the first level with that name, or null when none matches.
        /// </summary>
        public vimexp.Level FindByName(string name)
        {
            return m_levels.Find(lev => lev.name == name);
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            try
            {
                sceneDef.levels = m_levels;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The VIMEXP header. 
    /// </summary>
    class VIMEXP_header : IVIMEXP_Object
    {
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.HEADER; } }
        public ushort VIMEXP_object_version { get { return 1; } }

        /// <summary>
        /// 8 bytes: the 4 signature chars, one byte each when the writer encodes them as UTF-8,
        /// plus the 4-byte version int.
        /// </summary>
        public int VIMEXP_object_lenght { get; set; }
        public static readonly char[] Signature = { 'V', 'X', 'P', '2' };
        public static int CurrentVersion = 2;

        public VIMEXP_header()
        {
            // specific for header
            VIMEXP_object_lenght = 8;
        }

        /// <summary>
        /// Write the file header.
        /// \note The header has constant length and does not require scene context 
        /// </summary>
        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            // The signature is written first and the version right after it, the order the fixed
            // 8-byte length assumes.
            writer.Write (Signature);
            writer.Write(CurrentVersion);
            return true;
        }

    }

    // vLight_Component
    public class vLight_Component : IVIMEXP_Object, IComponent
    {
        public VIMEXP_TYPE VIMEXP_object_type { get { return VIMEXP_TYPE.LIGHT_COMPONENT; } }
        public ushort VIMEXP_object_version { get { return 1; } }
        public vimexp.Guid Id
        {
            get { return data.id; }
            set { data.id = value; }
        }
        public ComponentType ComponentType { get { return ComponentType.LIGHT; } }
        public IComponent Parent { get; set; }
        public SceneObject m_Object { get; set; }

        /// <summary>
        /// Default light: a point light with intensity 20, range 10 and a spot angle of π.
        /// </summary>
        public vimexp.Component data = new vimexp.Component
        {
            type = vimexp.ComponentType.LIGHT,
            light_type = vimexp.Component.LightType.POINT,
            intensity = 20,
            range = 10,
            spot_angle = (float)(Math.PI),
            rotation = new vimexp.Matrix3x3()
        };

        /// <summary>
        /// Builds the Id from two hashes, one of the placement (light position and rotation) and
        /// one of the appearance (type, color, intensity, range, spot angle). Lights that match in
        /// both get the same Id.
        /// </summary>
        protected void CalculateId()
        {
            var sb = new StringBuilder();
            sb.Append(data.light_source_pos.x);
            sb.Append(data.light_source_pos.y);
            sb.Append(data.light_source_pos.z);
            sb.Append(data.rotation.m00);
            sb.Append(data.rotation.m01);
            sb.Append(data.rotation.m02);
            sb.Append(data.rotation.m10);
            sb.Append(data.rotation.m11);
            sb.Append(data.rotation.m12);
            sb.Append(data.rotation.m20);
            sb.Append(data.rotation.m21);
            sb.Append(data.rotation.m22);
            var hash1 = Hash.Long(sb.ToString());
            sb.Length = 0;
            sb.Append(data.light_type);
            sb.Append(data.color.x);
            sb.Append(data.color.y);
            sb.Append(data.color.z);
            sb.Append(data.intensity);
            sb.Append(data.range);
            sb.Append(data.spot_angle);
            var hash2 = Hash.Long(sb.ToString());

            Id = vimexp.Utils.LongToGUID(hash1, hash2);
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef)
        {
            if (sceneDef.components == null)
                sceneDef.components = new List<vimexp.Component>();

            // Adds the data object itself to the scene's component list, creating the list first
            // if needed.
            sceneDef.components.Add(data);
            return true;
        }
    }

}
