/*
 * Converts a solid body's faces into one mesh with a surface per material, plus a material linker
 * whose list holds the material id for each surface. Faces carrying an override or feature
 * appearance are grouped by appearance hash, and a MaterialDesc is created and registered for each
 * hash not yet seen. All other faces, including faces whose appearance could not be read, form a
 * base surface that uses mat_base_id. Triangles are read from facets already computed at the
 * body's finest existing tolerance and appended base surface first, then one group at a time, so
 * surface order matches linker order.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Inventor;
using vim.Vimexp2;
using vimexp;
using Face = Inventor.Face;
using Guid = vimexp.Guid;


namespace Evvirel
{
    class Mesh : vMesh
    {
        /// <summary>
        /// Set only after every step succeeded and at least one point was produced; it is read
        /// together with m_mat_linker_Id.
        /// </summary>
        public bool isValid = false;
        public  Guid m_mat_linker_Id = Guid.Empty;
        public  bool b_f = false;

        public Mesh(SurfaceBody sbody, Guid mat_base_id)
        {
            try
            {
                MaterialLinker mat_linker = new MaterialLinker();
                Guid mesh_mat_id = Guid.Empty;

                Dictionary<Int32, List<Face>> sbodyFaces = new Dictionary<int, List<Face>>();
                List<Face> baseMaterialFaces = new List<Face>();
                foreach (Face _face in sbody.Faces)
                {
                    Asset asset = null;
                    bool assetReceived = true;
                    try
                    {
                        asset = _face.Appearance;
                    }
                    catch (Exception e)
                    {
                        Log.Write("Getting face appearence exception occurred: ", e.ToString());
                        // Falls back to the body's appearance for hashing, and assetReceived set
                        // to false sends the face to the base surface whatever its source type.
                        asset = sbody.Appearance;
                        assetReceived = false;
                    }

                    Int32 material_hash = MaterialDesc.GetAssetHash(asset);
                    if ( assetReceived &&  (
                        _face.AppearanceSourceType == AppearanceSourceTypeEnum.kOverrideAppearance 
                        || _face.AppearanceSourceType == AppearanceSourceTypeEnum.kFeatureAppearance))

                    {
                        // The scene-wide map ensures a material is built only once per appearance
                        // hash, even across bodies.
                        if (!VimexpProject.m_current_scene.m_mats.TryGetValue(material_hash, out mesh_mat_id))
                        {
                            MaterialDesc mat_base = new MaterialDesc(asset);
                            VimexpProject.m_current_scene.Add(mat_base);
                            mesh_mat_id = mat_base.Id;
                        }

                        if (sbodyFaces.ContainsKey(material_hash))
                        {
                            sbodyFaces[material_hash].Add(_face);
                            continue;
                        }

                        List<Face> newSbody = new List<Face>() { _face };
                        sbodyFaces.Add(material_hash, newSbody);
                        continue;
                    }
                    baseMaterialFaces.Add(_face);
                }

                double[] facetsTolerances = new double[0];
                double[] coordinates = new double[0];
                double[] normals = new double[0];
                double[] paramU = new double[0];
                Int32[] indexes = new Int32[0];

                // Used only when the body reports no existing tolerances.
                double avTolerance = 0.01;

                Int32 avCount;
                sbody.GetExistingFacetTolerances(out avCount, out facetsTolerances);
                for (int i = 0; i < avCount; i++)
                {
                    // Keeps the smallest tolerance, seeded from the first entry; for example,
                    // {0.05, 0.01, 0.02} gives 0.01 and {0.05} gives 0.05.
                    avTolerance = i == 0 ? facetsTolerances[i] : (avTolerance > facetsTolerances[i]) ? facetsTolerances[i] : avTolerance;
                }

                if (baseMaterialFaces.Count > 0)
                {
                    foreach (Face face in baseMaterialFaces)
                    {
                        Int32 nPoints, nPolygonVertices;
                        facetsTolerances = new double[0];
                        coordinates = new double[0];
                        normals = new double[0];
                        paramU = new double[0];
                        indexes = new Int32[0];

                        // Returns only facets already computed for this tolerance; indexes are
                        // 1-based into coordinates (three doubles per vertex) and paramU (two per
                        // vertex).
                        face.GetExistingFacetsAndTextureMap(avTolerance, out nPoints, out nPolygonVertices,   
                            out coordinates,  out normals,  out indexes, out paramU);

                        // Every index emits a new vertex with a sequential index, so no vertices
                        // are shared. For example, index 4 reads coordinates 9 to 11 and paramU 6
                        // and 7, and the point is stored as (x, z, -y).
                        foreach (Int32 val in indexes)
                        {
                            Indexes.Add((uint)Indexes.Count);
                            AddPoint( coordinates[(val - 1) * 3 + 0], 
                                      coordinates[(val - 1) * 3 + 2], 
                                      -coordinates[(val - 1) * 3 + 1], 
                                      true);
                            UV0.Add(paramU[ (val - 1) * 2  + 0 ]);
                            UV0.Add(paramU[ (val - 1) * 2  + 1 ]);
                        }
                    }
                    // The base material goes in first so that it pairs with the first surface.
                    mat_linker.data.materials.Add(mat_base_id);
                    SurfaceDef base_part = new SurfaceDef();
                    base_part.first_face = 0;
                    // Because first_face is 0, face_count is NumPoints / 3, counting the triangles
                    // appended so far at three points each.
                    base_part.face_count = NumPoints / 3 - base_part.first_face;
                    data.surfaces.Add(base_part);
                }

                foreach (KeyValuePair<Int32, List<Face>> faceArray in sbodyFaces)
                {
                    List<Face>  faces = faceArray.Value;
                    SurfaceDef  surface = new SurfaceDef();
                    // Each group's surface starts where the previous surface ended.
                    surface.first_face = NumPoints / 3;
                    
                    foreach (Face face in faces)
                    {
                        Int32 nPoints, nPolygonVertices;
                        facetsTolerances = new double[0];
                        coordinates = new double[0];
                        normals = new double[0];
                        paramU   = new double[0];
                        indexes = new Int32[0];

                        face.GetExistingFacetsAndTextureMap(avTolerance, out nPoints, out nPolygonVertices, out coordinates,   
                                                            out normals,  out indexes, out paramU );

                        foreach (Int32 val in indexes)
                        {
                            Indexes.Add((uint)Indexes.Count);
                            AddPoint(coordinates[(val - 1) * 3 + 0], 
                                     coordinates[(val - 1) * 3 + 2], 
                                     -coordinates[(val - 1) * 3 + 1], 
                                     true);
                            UV0.Add(paramU[(val - 1) * 2 + 0]);
                            UV0.Add(paramU[(val - 1) * 2 + 1]);
                        }
                    }

                    surface.face_count = NumPoints / 3 - surface.first_face;
                    data.surfaces.Add(surface);
                    // The linker gets an entry for this surface only when the hash is found in the
                    // scene's material map.
                    if (VimexpProject.m_current_scene.m_mats.TryGetValue(faceArray.Key, out mesh_mat_id))
                    {
                        mat_linker.data.materials.Add(mesh_mat_id);
                        
                    }
                }

                CalculateGuid(0);

                // The linker's id is computed only after its materials list is complete; the
                // linker is then added to the scene, and its id is kept for the mesh object.
                mat_linker.CalculateGuid();
                VimexpProject.m_current_scene.Add(mat_linker);
                m_mat_linker_Id = mat_linker.Id;
                if (NumPoints > 0) 
                    isValid = true;

            }
            catch (Exception e)
            {
                // Any failure skips the rest of construction, leaving isValid false.
                Log.Write("During creating of Mesh (surfacebody) exception ocurred: {0}", e.ToString());
            }
        }

    }
}
