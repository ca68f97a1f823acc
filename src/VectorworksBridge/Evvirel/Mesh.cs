/*
 * Builds an exportable mesh from a JSON record holding a transform matrix, vertex positions, UVs,
 * string properties and surfaces. Each surface creates a MaterialDesc that is added to the scene
 * and to this mesh's material linker, and the mesh counts as valid only if positions remain after
 * CheckFarMesh.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using vim.Vimexp2;

namespace Evvirel
{
    class Mesh : vMesh
    {
        public bool isValid;
        public MaterialLinker m_matLiker;
        public Position_Component m_pos;
        public Dictionary<string, string> m_porps;

        public Mesh(string jstr)
        {
            m_matLiker = new MaterialLinker();
            JsonData meshObject = JsonMapper.ToObject(jstr);
            m_pos = new Position_Component(meshObject["MATRIX"], (string)meshObject["ID"]);

            // POS is a flat list of triples, truncated to whole triples, and CAD (x, y, z) is
            // stored as (x, z, -y). Each vertex's index equals its order, so no vertex is shared
            // between triangles.
            for (int i = 0; i < meshObject["POS"].Count / 3; i++)
            {
                AddPoint(new vimexp.Vector3d(meshObject["POS"][i * 3].AsDouble(),
                    meshObject["POS"][i * 3 + 2].AsDouble(),
                    -meshObject["POS"][i * 3 + 1].AsDouble()), true);
                Indexes.Add((UInt32)Indexes.Count);
            }
            for (int j = 0; j < meshObject["UVs"].Count; j++)
            {
                UV0.Add(meshObject["UVs"][j].AsDouble());
            }

            m_porps = new Dictionary<string, string>();
            foreach (JsonData prop in meshObject["PROPS"])
            {
                // A repeated KEY makes Dictionary.Add throw.
                m_porps.Add((string)prop["KEY"], (string)prop["VAL"]);
            }

            // Each surface spans COUNT faces from FIRST, and its material id is appended to the
            // linker in the same order as the surfaces.
            foreach (JsonData surData in meshObject["SUR"])
            {
                vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
                surfaceDef.first_face = (int)surData["FIRST"];
                surfaceDef.face_count = (int)surData["COUNT"];

                data.surfaces.Add(surfaceDef);

                MaterialDesc materialDesc = new MaterialDesc(surData);
                vimexpProject.m_current_scene.Add(materialDesc);

                m_matLiker.data.materials.Add(materialDesc.Id);
            }
            m_matLiker.CalculateGuid();

            CheckFarMesh(true);
            CalculateGuid(0);

            if (Positions.Count > 0)
            {
                isValid = true;
            }
        }
    }
}
