/*
 * Turns a Revit RPC render asset into mesh data held in static fields. CreateRPC reads the asset's
 * category and height, maps the category to an RPC_TYPE and, for plants and people with a nonzero
 * height, passes them with the node's transform to LoadRPC. LoadLibraryRPCInfo sets the library
 * folder and fills m_rpcs from a JSON catalog. ParceWF reads a Wavefront OBJ file from that folder
 * into m_surfaces, loading its MTL materials into rpc_materials through LoadWFMaterial, and
 * TwiceGeomwtry appends a reversed, back-facing copy of every triangle. The folder must be set
 * before ParceWF runs, since every file path is built from it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using DorviLin;
using System.Globalization;
using LitJson;
using amazon.lib;

namespace Evvirel
{
    class RPC
    {
        /// <summary>
        /// Library folder ending in a backslash, set by LoadLibraryRPCInfo; ParceWF and
        /// LoadWFMaterial append file names to it directly, so it is empty until a location has
        /// been found.
        /// </summary>
        static string m_RPCLibraryPath = string.Empty;

        /// <summary>
        /// Catalog entries keyed by the "Name" field of the JSON file; LoadLibraryRPCInfo does not
        /// clear it, so a second call with the same names throws at Dictionary.Add.
        /// </summary>
        static Dictionary<string, RPC_OBJECT> m_rpcs = new Dictionary<string, RPC_OBJECT>();
        /// <summary>
        /// Materials from the current MTL file keyed by their newmtl name; cleared at the start of
        /// CreateRPC and looked up by usemtl lines in ParceWF.
        /// </summary>
        static Dictionary<string, RPC_MATERIAL> rpc_materials = new Dictionary<string, RPC_MATERIAL>();

        /// <summary>
        /// One run of faces sharing a material. Lists are flat: three values per vertex in Position
        /// and Normals, two in UVS, and each three vertices form a triangle once quads are split;
        /// UVS stays empty when faces carry no texture index.
        /// </summary>
        class RPC_SURFACE 
        {
            /// <summary>
            /// Remains null when the usemtl name has no entry in rpc_materials.
            /// </summary>
            public RPC_MATERIAL rpc_material = null;
            public List<double> Position = new List<double>();
            public List<double> Normals = new List<double>();
            public List<double> UVS = new List<double>();
        };

        /// <summary>
        /// Surfaces in file order, one per usemtl line, so a material used twice yields two
        /// entries.
        /// </summary>
        static List<RPC_SURFACE> m_surfaces = new List<RPC_SURFACE>();


        /// <summary>
        /// Returns false without loading when the category is not plant or people or the height is
        /// under 0.001; otherwise the result comes from LoadRPC.
        /// </summary>
        public static bool CreateRPC(RPCNode node)
        {
            AssetProperties a = node.GetAsset();

            // Height in the asset's units until converted below; stays 0 if no "Height" property
            // exists, which rejects the asset.
            double h = 0;
            string el_cat = string.Empty;

            // Clears the shared state left by a previous asset so its materials and surfaces are
            // not mixed into this one.
            rpc_materials.Clear();
            m_surfaces.Clear();

            for (int i = 0; i < a.Size; i++)
            {
                AssetProperty p = a[i];

                switch (p.Type)
                {
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.String:
                        if (p.Name == "category")
                            el_cat = ((AssetPropertyString)p).Value;
                        break;
                    case Autodesk.Revit.DB.Visual.AssetPropertyType.Distance:
                        if (p.Name == "Height")
                        {
                            h = ((AssetPropertyDistance)p).Value;
                            // Inch values are scaled by about 1/12 into feet, e.g. 24 inches
                            // becomes about 2; other display units are used as stored.
                            if (((AssetPropertyDistance)p).DisplayUnitType == DisplayUnitType.DUT_DECIMAL_INCHES)
                                h = h * 0.0833333283662796;
                        }
                        break;
                    default:
                        break;
                }
            }

            RPC_TYPE rpc_type = GetTypeRPC(el_cat);
            // CAR is recognized by GetTypeRPC but still rejected here, the same as NONE.
            if ((rpc_type == RPC_TYPE.NONE) || (rpc_type == RPC_TYPE.CAR) || (Math.Abs(h) < 0.001))
            {
                // When both checks fail the height message wins, so a zero-height asset of unknown
                // category is logged as a height problem.
                if (Math.Abs(h) < 0.001)
                    Log.Write("CreateRPC : height is 0 [{0}]", el_cat);
                else
                    Log.Write("CreateRPC : unknown category '{0}'", el_cat);
                return false;
            }

            return LoadRPC(rpc_type, h, node.GetTransform());
        }

        /// <summary>
        /// Matches by substring on the lowercased category, checked in order: "trees" or "shrubs",
        /// then "people", then "auto"; "Trees and People" gives PLANT, "Automobiles" gives CAR, and
        /// an empty string gives NONE.
        /// </summary>
        static RPC_TYPE GetTypeRPC(string rpc_category)
        {
            rpc_category = rpc_category.ToLower();

            if (rpc_category.Contains("trees") || rpc_category.Contains("shrubs"))
                return RPC_TYPE.PLANT;
            if (rpc_category.Contains("people"))
                return RPC_TYPE.PEOPLE;
            if (rpc_category.Contains("auto"))
                return RPC_TYPE.CAR;

            return RPC_TYPE.NONE;
        }

        static bool LoadRPC(RPC_TYPE rpc_type, double rpc_height_must_be, Transform trans)
        {
            return false;
        }

        /// <summary>
        /// Reads an OBJ file at the library path plus fileName and appends its faces to m_surfaces.
        /// Vertex, normal and texture lists are local and indexed by the 1-based numbers in face
        /// lines. Any exception stops the read and is logged, leaving the surfaces parsed so far in
        /// place.
        /// </summary>
        static void ParceWF(string fileName)
        {
            string line;

            List<double> position = new List<double>();
            List<double> normal = new List<double>();
            List<double> uvs = new List<double>();

            RPC_SURFACE s = null;

            try
            {
                // Read the file line by line.
                using (System.IO.StreamReader file = new System.IO.StreamReader(m_RPCLibraryPath + fileName))
                {
                    // Blank lines are skipped; every other line is split on single spaces, so
                    // repeated spaces produce empty tokens.
                    while ((line = file.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;

                        string[] words = line.Split(' ');
                        string s_type = words[0];

                        switch (s_type)
                        {
                            // Materials are added to rpc_materials as soon as the mtllib line is
                            // read, so they are available to later usemtl lines.
                            case "mtllib":
                                LoadWFMaterial(m_RPCLibraryPath + words[1]);
                                break;
                            case "v":
                                // Coordinates are taken from the third to fifth tokens, and a
                                // token that fails to parse is stored as 0.
                                double x, y, z;
                                double.TryParse(words[2], NumberStyles.Currency, CultureInfo.InvariantCulture, out x);
                                double.TryParse(words[3], NumberStyles.Currency, CultureInfo.InvariantCulture, out y);
                                double.TryParse(words[4], NumberStyles.Currency, CultureInfo.InvariantCulture, out z);

                                // The axes are stored as (x, z, -y): "v  1 2 3" becomes 1, 3, -2.
                                position.Add(x);
                                position.Add(z);
                                position.Add(-y);
                                break;
                            case "vn":
                                // Takes the last three tokens whatever comes before them, so three
                                // values are stored per normal.
                                for (int j = words.Length - 3; j < words.Length; j++)
                                {
                                    double.TryParse(words[j], NumberStyles.Currency, CultureInfo.InvariantCulture, out y);
                                    normal.Add(y);
                                }
                                break;
                            case "vt":
                                // Stores exactly three values per texture coordinate: "vt 0.5
                                // 0.25" yields 0.5, 0.25 and a padded 0, so index id maps to
                                // uvs[id * 3].
                                int vt_first = Math.Max(1, words.Length - 3);
                                for (int j = vt_first; j < words.Length; j++)
                                {
                                    double.TryParse(words[j], NumberStyles.Currency, CultureInfo.InvariantCulture, out y);
                                    uvs.Add(y);
                                }
                                for (int j = words.Length - vt_first; j < 3; j++)
                                    uvs.Add(0);
                                break;
                            case "f":
                                int v_cn = 0;   // vertices count

                                // Each corner token after "f" is split on '/'; with two parts they
                                // are read as position/normal, with three as position/uv/normal,
                                // and a corner without '/' is skipped and not counted.
                                for (int j = 0; j < words.Length - 1; j++)
                                {
                                    string[] occ = words[j + 1].Split('/');
                                    if (occ.Length >= 2)
                                    {
                                        if (occ.Length == 2)
                                        {
                                            int id;
                                            int.TryParse(occ[0], out id);
                                            id = id - 1;

                                            // Face indices count from 1, hence the id - 1 before
                                            // scaling by three.
                                            s.Position.Add(position[id * 3]);
                                            s.Position.Add(position[id * 3 + 1]);
                                            s.Position.Add(position[id * 3 + 2]);

                                            int.TryParse(occ[1], out id);
                                            id = id - 1;

                                            s.Normals.Add(normal[id * 3]);
                                            s.Normals.Add(normal[id * 3 + 1]);
                                            s.Normals.Add(normal[id * 3 + 2]);

                                            v_cn++;
                                        }
                                        else
                                        {
                                            int id;
                                            int.TryParse(occ[0], out id);
                                            id = id - 1;

                                            s.Position.Add(position[id * 3]);
                                            s.Position.Add(position[id * 3 + 1]);
                                            s.Position.Add(position[id * 3 + 2]);

                                            int.TryParse(occ[1], out id);
                                            id = id - 1;

                                            // Only the first two of the three stored texture
                                            // values are kept per vertex.
                                            s.UVS.Add(uvs[id * 3]);
                                            s.UVS.Add(uvs[id * 3 + 1]);
                                            int.TryParse(occ[2], out id);
                                            id = id - 1;

                                            s.Normals.Add(normal[id * 3]);
                                            s.Normals.Add(normal[id * 3 + 1]);
                                            s.Normals.Add(normal[id * 3 + 2]);

                                            v_cn++;
                                        }
                                    }
                                }

                                // A quad v0 v1 v2 v3 becomes triangles (v0, v1, v2) and (v3, v0,
                                // v2): after the four corners, Count - 12 is v0, and once v0 is
                                // appended Count - 9 is v2. Faces with other corner counts are
                                // kept as listed.
                                if (v_cn == 4)
                                {
                                    x = s.Position[s.Position.Count - 4 * 3];
                                    y = s.Position[s.Position.Count - 4 * 3 + 1];
                                    z = s.Position[s.Position.Count - 4 * 3 + 2];

                                    s.Position.Add(x);
                                    s.Position.Add(y);
                                    s.Position.Add(z);

                                    x = s.Position[s.Position.Count - 3 * 3];
                                    y = s.Position[s.Position.Count - 3 * 3 + 1];
                                    z = s.Position[s.Position.Count - 3 * 3 + 2];

                                    s.Position.Add(x);
                                    s.Position.Add(y);
                                    s.Position.Add(z);


                                    x = s.Normals[s.Normals.Count - 4 * 3];
                                    y = s.Normals[s.Normals.Count - 4 * 3 + 1];
                                    z = s.Normals[s.Normals.Count - 4 * 3 + 2];

                                    s.Normals.Add(x);
                                    s.Normals.Add(y);
                                    s.Normals.Add(z);


                                    x = s.Normals[s.Normals.Count - 3 * 3];
                                    y = s.Normals[s.Normals.Count - 3 * 3 + 1];
                                    z = s.Normals[s.Normals.Count - 3 * 3 + 2];

                                    s.Normals.Add(x);
                                    s.Normals.Add(y);
                                    s.Normals.Add(z);


                                    // UVs have two values per vertex, so the same v0 and v2 are
                                    // found at Count - 8 and, after appending, Count - 6.
                                    if(s.UVS.Count > 0)
                                    {
                                        x = s.UVS[s.UVS.Count - 4 * 2];
                                        y = s.UVS[s.UVS.Count - 4 * 2 + 1];

                                        s.UVS.Add(x);
                                        s.UVS.Add(y);

                                        x = s.UVS[s.UVS.Count - 3 * 2];
                                        y = s.UVS[s.UVS.Count - 3 * 2 + 1];

                                        s.UVS.Add(x);
                                        s.UVS.Add(y);
                                    }
                                }
                                break; 
                            case "usemtl":
                                // Each usemtl starts a new surface, and the face lines after it
                                // feed that surface.
                                s = new RPC_SURFACE();

                                RPC_MATERIAL mat;

                                if (rpc_materials.TryGetValue(words[1], out mat))
                                {
                                    s.rpc_material = mat;
                                }

                                m_surfaces.Add(s);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("On LoadRPC  Exception:  {0}, stack: {1}", e.Message, e.StackTrace);
                Trace.TraceError(string.Format("On LoadRPC  Exception: {0}, stack: {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Reads an MTL file into rpc_materials. Property lines must begin with one tab to match
        /// their cases, and each applies to the material of the latest newmtl. A value that fails
        /// to parse becomes 0; an exception, such as a repeated newmtl name in Dictionary.Add, ends
        /// the read and is logged.
        /// </summary>
        static void LoadWFMaterial(string matFile)
        {
            RPC_MATERIAL m = null;

            // Texture paths keep only the file name from the MTL line and point into the library's
            // texture folder, e.g. "maps/leaf.png" becomes texture\leaf.png.
            string mat_file_path = Path.Combine( m_RPCLibraryPath, "texture");

            // Read the file line by line.
            try
            {
                using (System.IO.StreamReader file = new System.IO.StreamReader(matFile))
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        if (line.Length == 0) continue;

                        string[] words = line.Split(' ');
                        switch (words[0])
                        {
                            case "newmtl":
                                m = new RPC_MATERIAL();
                                string name = words[1];
                                m.Name = name;
                                rpc_materials.Add(name, m); 
                                break;
                            // d is opacity, so it is stored inverted: d 0.25 gives transparancy
                            // 0.75; a later Tr line overrides it with its value as given.
                            case "\td":
                                float t;
                                float.TryParse(words[1], NumberStyles.Currency, CultureInfo.InvariantCulture, out t);
                                m.transparancy = 1 - t;
                                break;
                            case "\tTr":
                                float tr;
                                float.TryParse(words[1], NumberStyles.Currency, CultureInfo.InvariantCulture, out tr);
                                m.transparancy = tr;
                                break;
                            case "\tKd":
                                float f;
                                float.TryParse(words[1], NumberStyles.Currency, CultureInfo.InvariantCulture, out f);
                                m.diffuse[0] = f;
                                float.TryParse(words[2], NumberStyles.Currency, CultureInfo.InvariantCulture, out f);
                                m.diffuse[1] = f;
                                float.TryParse(words[3], NumberStyles.Currency, CultureInfo.InvariantCulture, out f);
                                m.diffuse[2] = f;
                                break;
                            case "\tKs":
                                float.TryParse(words[1], NumberStyles.Currency, CultureInfo.InvariantCulture, out f);
                                m.specular[0] = f;
                                float.TryParse(words[2], NumberStyles.Currency, CultureInfo.InvariantCulture, out f);
                                m.specular[1] = f;
                                float.TryParse(words[3], NumberStyles.Currency, CultureInfo.InvariantCulture, out f);
                                m.specular[2] = f;
                                break;
                            case "\tmap_Kd":
                                m.diffuseMAP = Path.Combine(mat_file_path, Path.GetFileName(words[1]));
                                break;
                            // An opacity map also serves as the diffuse map, turns on alpha
                            // testing and resets transparancy to 0, replacing any earlier d, Tr or
                            // map_Kd value.
                            case "\tmap_d":
                                m.diffuseMAP = Path.Combine(mat_file_path, Path.GetFileName(words[1]));
                                m.b_alphaTest = true;
                                m.transparancy = 0;
                                break;
                            case "\tmap_bump":
                                m.bumpMAP = Path.Combine(mat_file_path, Path.GetFileName(words[1]));
                                break;
                            default:
                                break;
                        } 
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("On LoadWFMaterial Exception: {0}, stack: {1}", e.Message, e.StackTrace));
                DorviLin.SLog.Write("On LoadWFMaterial Exception:  {0}, stack: {1}", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// For each triangle A B C, appends B A C with every normal negated and the uvs reordered
        /// to match, producing a back face with the opposite winding. The counts are taken before
        /// the loops, so the appended data is not read again.
        /// </summary>
        private static void TwiceGeomwtry()
        {
            foreach (RPC_SURFACE it in m_surfaces)
            {
                // Triangle counts: nine position or normal values, or six uv values, per triangle.
                int pos_cn = (it.Position.Count / 3) / 3;
                int norm_cn = (it.Normals.Count / 3) / 3;
                int uvs_cn = it.UVS.Count / 2 / 3;

                for (int i = 0; i < pos_cn; i++)
                {
                    // (i * 3) * 3 is the first value of triangle i, so offsets 3..5 are its second
                    // vertex, 0..2 its first and 6..8 its third.
                    it.Position.Add(it.Position[(i * 3) * 3 + 3]);
                    it.Position.Add(it.Position[(i * 3) * 3 + 4]);
                    it.Position.Add(it.Position[(i * 3) * 3 + 5]);

                    it.Position.Add(it.Position[(i * 3) * 3 + 0]);
                    it.Position.Add(it.Position[(i * 3) * 3 + 1]);
                    it.Position.Add(it.Position[(i * 3) * 3 + 2]);

                    it.Position.Add(it.Position[(i * 3) * 3 + 6]);
                    it.Position.Add(it.Position[(i * 3) * 3 + 7]);
                    it.Position.Add(it.Position[(i * 3) * 3 + 8]);
                }

                for (int i = 0; i < norm_cn; i++)
                {
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 3] * -1);
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 4] * -1);
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 5] * -1);

                    it.Normals.Add(it.Normals[(i * 3) * 3 + 0] * -1);
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 1] * -1);
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 2] * -1);

                    it.Normals.Add(it.Normals[(i * 3) * 3 + 6] * -1);
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 7] * -1);
                    it.Normals.Add(it.Normals[(i * 3) * 3 + 8] * -1);
                }

                for (int i = 0; i < uvs_cn; i++)
                {
                    // Copies the uvs of vertex 1, vertex 0 and vertex 2, matching the position
                    // order above.
                    it.UVS.Add(it.UVS[i * 2 * 3 + 2]);
                    it.UVS.Add(it.UVS[i * 2 * 3 + 3]);
                    it.UVS.Add(it.UVS[i * 2 * 3 + 0]);
                    it.UVS.Add(it.UVS[i * 2 * 3 + 1]);
                    it.UVS.Add(it.UVS[i * 2 * 3 + 4]);
                    it.UVS.Add(it.UVS[i * 2 * 3 + 5]);
                }
            }
        }

        /// <summary>
        /// Sets m_RPCLibraryPath from the folder returned by Utils.GetLighterLocation and loads the
        /// JSON catalog named by suffix from that folder. Returns false when no location is found
        /// or on any exception; entries added before a failure stay in m_rpcs.
        /// </summary>
        private static bool LoadLibraryRPCInfo(string suffix)
        {
            try
            {
                string exportPath = Utils.GetLighterLocation();
                if (string.IsNullOrEmpty(exportPath))
                    return false;

                m_RPCLibraryPath = exportPath + @"\Editor\library\RPCs\";

                if (string.IsNullOrEmpty(exportPath))
                    return false;

                using (StreamReader rpcStream = new StreamReader(m_RPCLibraryPath + suffix))
                {
                    JsonData rpc_data = JsonMapper.ToObject(rpcStream.ReadToEnd());
                    // Expects a top-level "RPC" array whose items hold FileName, Height, Width,
                    // Type and Name; any exception while reading them is caught below.
                    int rpcsCount = rpc_data["RPC"].Count;

                    for (int i = 0; i < rpcsCount; ++i)
                    {
                        RPC_OBJECT rpc = new RPC_OBJECT();
                        rpc.FileName = rpc_data["RPC"][i]["FileName"].GetString();
                        rpc.height = rpc_data["RPC"][i]["Height"].GetDouble();
                        rpc.width = rpc_data["RPC"][i]["Width"].GetDouble();
                        // Type is stored as an integer and cast to RPC_TYPE as is.
                        rpc.type = (RPC_TYPE)rpc_data["RPC"][i]["Type"].GetInt();

                        m_rpcs.Add(rpc_data["RPC"][i]["Name"].GetString(), rpc);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("LoadLibraryRPCInfo", e);
                return false;
            }

            return true;
        }

    }
}
