/*
 * Decodes one mesh record from a scene archive into flat position, face and texture-coordinate
 * arrays. MeshData.Serialize reads the header, resolves each material reference against the
 * scene's material table, reads packed faces whose index widths come from a single flag byte,
 * decoding each with ReadFaces, and finally reads the vertex and coordinate vectors through
 * SceneSerializer. UMesh.Flags, taken from the header of newer meshes, decide whether texture
 * coordinates are present in the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace vimed
{
    /// <summary>
    /// Vertex data is flat: Positions holds x, y, z per vertex and each TexCoords array holds u, v
    /// pairs, so vertex n starts at index 3n or 2n.
    /// </summary>
    public class UMesh
    {
        public float[] Positions;
        public Flags flags;
        public UTriangle[] Faces;
        
        public float[] TexCoords;
        public float[] TexCoords1;

        /// <summary>
        /// True when the UMF_TC_GENERATED bit is set, in which case MeshData.Serialize does not
        /// read TexCoords and leaves it null.
        /// </summary>
        public bool IsTCGenerated()
        {
            return (this.flags & Flags.UMF_TC_GENERATED) != Flags.UMF_NONE;
        }


        /// <summary>
        /// The header value is cast straight to this type, so bits with no named member are kept
        /// unchanged.
        /// </summary>
        [Flags]
        public enum Flags
        {
            UMF_NONE = 0,
            UMF_TWO_SIDED = 1,
            UMF_TC_GENERATED = 1 << 1,
            UMF_PER_FACE_NORMAL = 1 << 2
        }
    }

    public class MeshData
    {
        public UMesh pMesh;
        /// <summary>
        /// One entry per material reference in read order; a reference missing from the scene table
        /// holds a default MaterialDesc, so later positions do not shift.
        /// </summary>
        public vimexp.MaterialDesc[] materials;
        public System.Guid Id;

        /// <summary>
        /// Bytes per packed value for a width code. None, or any other code, gives 0, so that field
        /// adds nothing to the face size check.
        /// </summary>
        private static int DimSize(MeshSerializeFlags dim)
        {
            if (dim == MeshSerializeFlags.Byte)
                return 1;
            if (dim == MeshSerializeFlags.Short)
                return 2;
            if (dim == MeshSerializeFlags.Int32)
                return 4;
            return 0;
        }

        /// <summary>
        /// Decodes one packed face in stream order: an optional material index, an optional texture
        /// index that is read only to advance the stream, then three position indexes of width
        /// i_dim.
        /// </summary>
        void ReadFaces(BinaryReader br,
           MeshSerializeFlags mi_dim,
           MeshSerializeFlags ti_dim,
           MeshSerializeFlags i_dim,
            ref UTriangle tri)
        {
            if (mi_dim != MeshSerializeFlags.None)
            {
                if (mi_dim == MeshSerializeFlags.Byte)
                {
                    tri.materialIndex = br.ReadByte();
                }
                else if (mi_dim == MeshSerializeFlags.Short)
                {
                    tri.materialIndex = br.ReadInt16();
                }
                else if (mi_dim == MeshSerializeFlags.Int32)
                {
                    tri.materialIndex = br.ReadInt32();
                }
            }
            if (ti_dim != MeshSerializeFlags.None)
            {
                if (ti_dim == MeshSerializeFlags.Byte)
                {
                    br.ReadByte();
                }
                else if (ti_dim == MeshSerializeFlags.Short)
                {
                    br.ReadInt16();
                }
                else if (ti_dim == MeshSerializeFlags.Int32)
                {
                    br.ReadInt32();
                }
            }
            // Short indexes are decoded as unsigned, giving 0 to 65535, and Int32 indexes as
            // signed. A None width leaves all three at 0 and reads nothing.
            tri.Indexes = new int[3];
            if (i_dim == MeshSerializeFlags.None)
            {
                tri.Indexes[0] = 0;
                tri.Indexes[1] = 0;
                tri.Indexes[2] = 0;
            }
            else if (i_dim == MeshSerializeFlags.Byte)
            {
                byte[] indArr = br.ReadBytes(3);
                tri.Indexes[0] = indArr[0];
                tri.Indexes[1] = indArr[1];
                tri.Indexes[2] = indArr[2];
            }
            else if (i_dim == MeshSerializeFlags.Short)
            {
                byte[] indArr = br.ReadBytes(6);
                tri.Indexes[0] = BitConverter.ToUInt16(indArr, 0);
                tri.Indexes[1] = BitConverter.ToUInt16(indArr, 2);
                tri.Indexes[2] = BitConverter.ToUInt16(indArr, 4);
            }
            else if (i_dim == MeshSerializeFlags.Int32)
            {
                byte[] indArr = br.ReadBytes(12);
                tri.Indexes[0] = BitConverter.ToInt32(indArr, 0);
                tri.Indexes[1] = BitConverter.ToInt32(indArr, 4);
                tri.Indexes[2] = BitConverter.ToInt32(indArr, 8);
            }
        }
           
              

        /// <summary>
        /// Reads one mesh record that starts just after its Guid; sceneMats must hold the scene's
        /// materials keyed by id. It returns true or throws InvalidDataException or
        /// NotImplementedException.
        /// </summary>
        internal bool Serialize(BinaryReader br, int sceneVer, Dictionary<vimexp.Guid, vimexp.MaterialDesc> sceneMats)
        {
            pMesh = new UMesh();
            int meshVer = 0;
            // meshVer stays 0 for scenes before version 37, which sends them into the throwing
            // branch of the face check below.
            if (sceneVer >= 37)
            {
                meshVer = br.ReadInt32();
                if (meshVer >= 4)
                {
                    int flags = br.ReadInt32();
                    pMesh.flags = (UMesh.Flags)flags;
                }
            }
            int skip = br.ReadInt32();
            int materialCount = br.ReadInt32();
            // Each material reference is a 16-byte Guid, so a count needing more bytes than remain
            // is rejected before the array is allocated.
            if (materialCount < 0 || (long)materialCount * 16 > br.BaseStream.Length - br.BaseStream.Position)
                throw new InvalidDataException("Invalid material count");
            materials = new vimexp.MaterialDesc[materialCount];
            for (int i = 0; i < materialCount; i++)
            {
                Guid matId = SceneSerializer.ArcMaterialRef(br);
                vimexp.MaterialDesc materialDesc;
                if (sceneMats.TryGetValue(matId, out materialDesc))
                {
                    materials[i] = materialDesc;
                }
                else
                {
                    amazon.lib.Log.Write("mat not found");
                    materials[i] = new vimexp.MaterialDesc();
                }
            }


            int faceCount = br.ReadInt32();
            if (faceCount < 0)
                throw new InvalidDataException("Invalid face count");

            if(meshVer >= 2)
            { 
                // Bits 0-1 give the material index width, bits 2-3 the texture index width and
                // bits 4-5 the position index width; bits 6-7 are ignored.
                byte flags_byte = br.ReadByte();

                MeshSerializeFlags mat_indexes_dim = (MeshSerializeFlags)(flags_byte & 0x3);
                MeshSerializeFlags tex_indexes_dim = (MeshSerializeFlags)((flags_byte >> 2) & 0x3);
                MeshSerializeFlags pos_indexes_dim = (MeshSerializeFlags)((flags_byte >> 4) & 0x3);

                // Example: a Byte material index, no texture index and Short positions give 1 + 0
                // + 3*2 = 7 bytes per face, so 1000 faces need 7000 remaining bytes.
                long faceSize = DimSize(mat_indexes_dim) + DimSize(tex_indexes_dim) + 3 * DimSize(pos_indexes_dim);
                if ((long)faceCount * faceSize > br.BaseStream.Length - br.BaseStream.Position)
                    throw new InvalidDataException("Invalid face count");
                pMesh.Faces = new UTriangle[faceCount];

                //faces
                for (int i = 0; i < faceCount; i++)
                {
                    ReadFaces(br, mat_indexes_dim, tex_indexes_dim, pos_indexes_dim, ref pMesh.Faces[i]);
                }
            }
            else
            {
                throw new System.NotImplementedException("legacy non-packed faces");
            }
            
            //positions
            pMesh.Positions = SceneSerializer.ReadVector<float>(br, 3);
            

            if (meshVer >= 1)
            {
                // Mesh versions above 2 store an Int64 offset before the texture coordinates. It
                // is consumed, and reading continues at the current position.
                BinaryReader yyy = br;
                if (meshVer > 2)
                {
                    yyy = null;
                    long pos = yyy != null ? yyy.BaseStream.Position : 0;
                    pos = br.ReadInt64();
                    if (yyy != null)
                    {
                        yyy.BaseStream.Seek(pos, SeekOrigin.Begin);
                    }
                }

                if (!pMesh.IsTCGenerated())
                {
                    pMesh.TexCoords = SceneSerializer.ReadVector<float>(br, 2);
                }
            }
            else
            {
                throw new System.NotImplementedException("legacy non-packed faces");
            }

            // The second coordinate set is read for every mesh; a zero count leaves it null.
            pMesh.TexCoords1 = SceneSerializer.ReadVector<float>(br, 2);
            return true;
        }
    }
}
