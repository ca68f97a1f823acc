/*
 * Turns an RPC family instance met during export into scene data: a position component placed by
 * the node's transform, plus a mesh object with its material linker that is built once per RPC
 * name and reused after that. CreateRPC reads the RPC name from a parameter of the current
 * element's type. If that name is already in the scene's RPCs map, it adds only a new position
 * pointing at the cached MeshObjectDesc. Otherwise it opens the RPC through ArchRPC, builds
 * points, surfaces and materials, sizes the result with CalculateScale and caches it under the
 * name. CreateSingleImageFrom16 is used only when the RPC yields sixteen images, merging them into
 * one image file on disk.
 */
using amazon.lib;
using ArchVisionRPC;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System;
using System.Collections.Generic;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    class Archvision
    {
        /// <summary>
        /// Returns true once a position component for the node has been added to the current scene.
        /// Returns false when the parameter is missing, ArchRPC gives no points, the mesh ends with
        /// no points, the 16-image merge fails, or an exception is logged. It relies on
        /// DocStack.CurrentScene.m_current_elementId naming the instance being exported and on
        /// m_prop_instance or m_prop_element being set.
        /// </summary>
        public static bool CreateRPC(RPCNode node)
        {
            Document doc = DocStack.GetCurrent();

            try
            {
                FamilyInstance RPC = doc.GetElement(DocStack.CurrentScene.m_current_elementId) as FamilyInstance;
                // The parameter is read from the Symbol (the type), so every instance of one type
                // yields the same name and shares one cache entry.
                Parameter param = RPC.Symbol.get_Parameter((BuiltInParameter)(-1005195));
                if (param != null)
                {
                    string strComment = param.AsString();
                    // Every "RPC-" is removed; for example "RPC-Tree" becomes "Tree", which is
                    // both the argument to ArchRPC_Open and the key in the RPCs map.
                    strComment = strComment.Replace("RPC-", "");

                    MeshObjectDesc mod = null;
                    // Cache hit: no geometry is rebuilt, and the rpc_scale stored when the mesh
                    // was first made is reused so that every copy gets the same size.
                    if (DocStack.CurrentScene.RPCs.ContainsKey(strComment))
                    {
                        DocStack.CurrentScene.RPCs.TryGetValue(strComment, out mod);

                        // The push followed by the pop is how a PositionComponent for the node's
                        // transform is obtained from TransformStack.
                        TransformStack.PushTransform(node.GetTransform());
                        PositionComponent pc = TransformStack.PopTransform();
                        pc.data_scale = mod.rpc_scale;
                        // A prop instance takes precedence over the prop element as the owner id
                        // of the position.
                        if (DocStack.CurrentScene.m_prop_instance != null)
                        {
                            pc.data_prop_id = DocStack.CurrentScene.m_prop_instance.Id;
                        }
                        else
                        {
                            pc.data_prop_id = DocStack.CurrentScene.m_prop_element.Id;
                        }

                        DocStack.CurrentScene.Add(pc);

                        pc.data_model_id = mod.Id;

                        return true;
                    }

                    List<double> uv = new List<double>();
                    List<double> pts = new List<double>();
                    List<int> indicesPairs = new List<int>();
                    List<string> images = new List<string>();
                    // ArchRPC_Open fills the lists: pts holds flat x,y,z triples, uv holds flat
                    // coordinates, and indicesPairs holds (first_face, face_count) pairs, as the
                    // code below reads them. The returned type, together with the image count,
                    // picks the material layout.
                    int rpcType = ArchRPC.ArchRPC_Open(strComment, ref uv, ref pts, ref indicesPairs, ref images);
                    
                    if (pts != null && pts.Count > 0)
                    {
                        TransformStack.PushTransform(node.GetTransform());
                        PositionComponent pc = TransformStack.PopTransform();

                        MeshComponent mc = new MeshComponent();
                        MaterialLinker l = new MaterialLinker();

                        MaterialDesc md = null;
                        // No images gives one untextured MaterialDesc(0.0f), the only material
                        // added to the scene here. One image with a type other than 5 gives one
                        // textured material, sixteen images give one merged image, and type 5
                        // gives one material per image. Any other combination, such as two images
                        // with type 3, leaves the linker with no materials.
                        if (images.Count == 0)
                        {
                            md = new MaterialDesc(0.0f);
                            DocStack.CurrentScene.Add(md);
                            l.data.materials.Add(md.Id);
                        }
                        else if (images.Count == 1 && rpcType != 5)
                        {
                            md = new MaterialDesc(images[0], 18);
                            l.data.materials.Add(md.Id);
                        }
                        else if ((images.Count == 16) && rpcType != 5)
                        {
                            string newImg = CreateSingleImageFrom16(images);
                            // A failed merge ends the call with false before anything has been
                            // added to the scene.
                            if (newImg == null)
                                return false;
                            md = new MaterialDesc(newImg, 19);
                            l.data.materials.Add(md.Id);
                        }
                        else if (rpcType == 5)
                        {
                            foreach (string img in images)
                            {
                                md = new MaterialDesc(img, 14);
                                l.data.materials.Add(md.Id);
                            }
                        }

                        DocStack.CurrentScene.Add(l);

                        // Each triple becomes one point with its axes remapped from (x,y,z) to
                        // (-x,z,-y), so (1,2,3) becomes (-1,3,-2). Each point gets its own
                        // sequential index, so no vertex is shared between triangles. Integer
                        // division drops any trailing incomplete triple.
                        for (int vi = 0; vi < (pts.Count / 3); vi++)
                        {
                            mc.AddPoint(-pts[vi * 3], pts[vi * 3 + 2], -pts[vi * 3 + 1], true);
                            mc.Indexes.Add((uint)mc.Indexes.Count);
                        }
                        
                        // UV coordinates are appended flat and unchanged, in the order ArchRPC
                        // returned them.
                        if (uv != null && uv.Count > 0)
                        {
                            foreach (double coord in uv)
                            {
                                mc.UV0.Add(coord);
                            }
                        }

                        if (mc.NumPoints > 0)
                        {
                            // Without pairs, a single surface covers every face; for example 9
                            // points give 9 indexes and a face_count of 3.
                            if (indicesPairs.Count == 0)
                            {
                                vimexp.SurfaceDef surf = new vimexp.SurfaceDef();
                                surf.first_face = 0;
                                surf.face_count = mc.Indexes.Count / 3;
                                mc.data.surfaces.Add(surf);
                            }
                            else
                            {
                                // Each pair becomes one surface; [0,4,4,2] gives a surface with
                                // faces 0–3 and another with faces 4–5.
                                for (int vi = 0; vi < indicesPairs.Count / 2; vi++)
                                {
                                    vimexp.SurfaceDef surf = new vimexp.SurfaceDef();
                                    surf.first_face = indicesPairs[vi * 2];
                                    surf.face_count = indicesPairs[vi * 2 + 1];
                                    mc.data.surfaces.Add(surf);
                                }
                            }

                            // CalculateScale, two steps below, reads mc.bbox after this call.
                            mc.Close();

                            if (DocStack.CurrentScene.m_prop_instance != null)
                            {
                                pc.data_prop_id = DocStack.CurrentScene.m_prop_instance.Id;
                            }
                            else
                            {
                                pc.data_prop_id = DocStack.CurrentScene.m_prop_element.Id;
                            }

                            vimexp.Vector3 scale = new vimexp.Vector3();
                            // The same factor is applied to all three axes, so the model's
                            // proportions are kept.
                            scale.x = scale.y = scale.z = (float)CalculateScale(mc, node);
                            DocStack.CurrentScene.Add(pc);
                            // The mesh object ties together the mesh id, the material linker and
                            // the current prop type.
                            MeshObjectDesc mod2 = new MeshObjectDesc(mc.Id, l, DocStack.CurrentScene.m_prop_type.Id);

                            DocStack.CurrentScene.Add(mod2);

                            pc.data_model_id = mod2.Id;
                            pc.data_scale = scale;
                            // The scale is stored on the cached object so that the cache-hit path
                            // above can reuse it.
                            mod2.rpc_scale = pc.data_scale;
                            // Dictionary.Add would throw on a duplicate key; that cannot happen
                            // here because an existing name returns earlier.
                            DocStack.CurrentScene.RPCs.Add(strComment, mod2);

                            // The position keeps data_model_id and data_scale, while its own
                            // meshData references are cleared.
                            pc.meshData.mesh = null;
                            pc.meshData.matLinkers = null;

                            return true;
                        }

                        return false;
                    }

                    // Reached only when ArchRPC returned no points; the return code and the name
                    // are logged.
                    Log.Write("ArchRPC_Open returns [{0}] for '{1}'", rpcType, strComment);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("CreateRPC", e);
            }

            return false;
        }

        /// <summary>
        /// Returns the asset's Height divided by the mesh's bounding-box height along y, which is
        /// the source z after the axis remap. For example, a Height of 6 and a mesh height of 2
        /// give 3. It returns 1 when the mesh is flat or the category contains "Clutter", checked
        /// case-sensitively. If the asset has no Height, realHeight stays 1.0 and the result is 1
        /// divided by the mesh height.
        /// </summary>
        private static double CalculateScale(MeshComponent mc, RPCNode node)
        {
            double meshBboxHeight = Math.Abs(mc.bbox.maxPt.y - mc.bbox.minPt.y);

            AssetProperties aprops = node.GetAsset();
            double realHeight = 1.0;
            string category = string.Empty;
            for (int i = 0; i < aprops.Size; ++i)
            {
                AssetProperty aprop = aprops[i];
                switch (aprop.Type)
                {
                    case AssetPropertyType.APT_String:
                        {
                            if (aprop.Name == "category")
                            {
                                category = ((AssetPropertyString)aprop).Value;
                            }
                        }
                        break;
                    case AssetPropertyType.APT_Distance:
                        {
                            if (aprop.Name == "Height")
                            {
                                realHeight = ((AssetPropertyDistance)aprop).Value;
                                if (((AssetPropertyDistance)aprop).DisplayUnitType == DisplayUnitType.DUT_DECIMAL_INCHES)
                                {
                                    // Multiplying by roughly 1/12 turns inches into feet: 72
                                    // inches become 6.
                                    realHeight *= 0.08333333f;
                                }
                            }
                            break;
                        }
                }
            }

            if (meshBboxHeight != 0 && !category.Contains("Clutter"))
            {
                return (realHeight / meshBboxHeight);
            }
            
            return 1.0;
        }

        /// <summary>
        /// Each image is stretched into a transparent 256×256 ARGB cell, and the cells are laid out
        /// in a 4×4 grid of 1024×1024. The result is saved beside the first image with "f.png"
        /// appended to its base name, so "tree.jpg" becomes "treef.png". Returns null if any
        /// exception occurs or if fewer than sixteen bitmaps were produced.
        /// </summary>
        private static string CreateSingleImageFrom16(List<string> paths)
        {
            string newImg = null;
            List<System.Drawing.Bitmap> bmps = new List<System.Drawing.Bitmap>();

            try
            {
                foreach (string path in paths)
                {
                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(path);

                    System.Drawing.Bitmap bmp256 = new System.Drawing.Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format32bppArgb); 

                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp256))                        
                    {
                        g.Clear(System.Drawing.Color.Transparent);       
                        g.DrawImage(bmp,
                            new System.Drawing.Rectangle(0, 0, 256, 256),//---destiny rectangle
                            new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                            System.Drawing.GraphicsUnit.Pixel);
                        bmps.Add(bmp256);
                    }                
                }

                if (bmps.Count == 16)
                {
                    int newImgWidth = bmps[0].Width * 4;
                    int newImgHeight = bmps[0].Height * 4;

                    System.Drawing.Bitmap img = new System.Drawing.Bitmap(newImgWidth, newImgHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(img))
                    {
                        gr.Clear(System.Drawing.Color.Transparent);

                        for (int i = 0; i < 16; ++i)
                        {
                            System.Drawing.Bitmap b = bmps[i];

                            // Row-major placement: i = 6 gives column 2 and row 1, which is pixel
                            // offset (512, 256).
                            int cellX = (i % 4);
                            int cellY = (i / 4);

                            gr.DrawImage(b, new System.Drawing.Rectangle(cellX * b.Width, cellY * b.Height, b.Width, b.Height));
                        }

                        foreach (System.Drawing.Bitmap bmp in bmps)
                        {
                            bmp.Dispose();
                        }

                        string aDir = System.IO.Path.GetDirectoryName(paths[0]);
                        string aFile = System.IO.Path.GetFileNameWithoutExtension(paths[0]);
                        newImg = System.IO.Path.Combine(aDir, aFile + "f.png");
                        img.Save(newImg);                            
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("CreateSingleImageFrom16", e);
            }

            return newImg;
        }
    }
}
