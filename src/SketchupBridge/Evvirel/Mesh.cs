/*
 * Collects triangle geometry for one scene mesh: vertex positions with one UV pair each, grouped
 * into surfaces that record a first face and a face count. Host faces arrive through AddFace in
 * Z-up order and are turned Y-up; the image constructor builds a fixed double-sided quad instead.
 * Close sets the Id, from the definition guid when one was given. GetTypeOfMesh uses the bounding
 * box to classify the mesh.
 */
using System;

using vim;
using vimexp;
using Vector2 = vimexp.Vector2;
using Vector3 = vimexp.Vector3;
using Guid = vimexp.Guid;
using SurfaceDef = vimexp.SurfaceDef;
using vim.Vimexp2;
using System.Linq;

namespace Evvirel
{
    class Mesh : vMesh
    {
        #region Members
        public MaterialLinker m_mLinker;
        /// <summary>
        /// Host definition guid from the last AddFace; when it is set, Close hashes it into the Id.
        /// </summary>
        public String sk_guid = String.Empty;
        #endregion

        #region Constructors
        public Mesh()
            : base()
        {
        }

        /// <summary>
        /// The image component constructor.
        /// </summary>
        /// <param name="img_arr">Array of image width, height and 3 points of transformation matrix</param>
        public Mesh(Array img_arr)
        {
            // Only width and height shape the geometry: the quad spans 0..width on X and
            // 0..-height on Z at Y = 0.
            double width = (double)img_arr.GetValue(0);
            double height = (double)img_arr.GetValue(1);
            vim.Vector3 imgVector = new vim.Vector3 { //axis is changed
                x = (float)(double)img_arr.GetValue(2),
                y = (float)(double)img_arr.GetValue(4),
                z = -(float)(double)img_arr.GetValue(3)
            };

            // Surface
            var surface = new SurfaceDef();
            // One surface of 4 triangles, starting at face 0, covers both sides.
            surface.first_face = 0;
            surface.face_count = 4;
            data.surfaces.Add(surface);

            // This first set runs U from 1 at x = 0 to 0 at x = width, the reverse of the set at
            // indices 6..11. Its indices 0,2,1 and 3,5,4 flip each triangle's winding, so the two
            // sets face opposite ways.
            UV0.Add(1.0); UV0.Add(0.0);
            base.AddPoint(0.0, 0.0, 0.0, true);
            UV0.Add(1.0); UV0.Add(1.0);
            base.AddPoint(0.0, 0.0, -height, true);
            UV0.Add(0.0); UV0.Add(1.0);
            base.AddPoint(width, 0.0, -height, true);
            UV0.Add(0.0); UV0.Add(1.0);
            base.AddPoint(width, 0.0, -height, true);
            UV0.Add(0.0); UV0.Add(0.0);
            base.AddPoint(width, 0.0, 0.0, true);
            UV0.Add(1.0); UV0.Add(0.0);
            base.AddPoint(0.0, 0.0, 0.0, true);

            // Indices
            Indexes.Add((uint)0);
            Indexes.Add((uint)2);
            Indexes.Add((uint)1);
            Indexes.Add((uint)3);
            Indexes.Add((uint)5);
            Indexes.Add((uint)4);

            //outside faces
            UV0.Add(0.0); UV0.Add(0.0);
            base.AddPoint(0.0, 0.0, 0.0, true);
            UV0.Add(0.0); UV0.Add(1.0);
            base.AddPoint(0.0, 0.0, -height, true);
            UV0.Add(1.0); UV0.Add(1.0);
            base.AddPoint(width, 0.0, -height, true);
            UV0.Add(1.0); UV0.Add(1.0);
            base.AddPoint(width, 0.0, -height, true);
            UV0.Add(1.0); UV0.Add(0.0);
            base.AddPoint(width, 0.0, 0.0, true);
            UV0.Add(0.0); UV0.Add(0.0);
            base.AddPoint(0.0, 0.0, 0.0, true);

            Indexes.Add((uint)6);
            Indexes.Add((uint)7);
            Indexes.Add((uint)8);
            Indexes.Add((uint)9);
            Indexes.Add((uint)10);
            Indexes.Add((uint)11);

            base.CheckFarMesh(true);
            base.CalculateGuid();            
        }

        #endregion

        public void AddFace(int polygon_count, object obj_face, string def_guid, bool isMaterialTheSame)
        {
            Array v2 = obj_face as Array;
            SurfaceDef surface = new SurfaceDef();
            if (isMaterialTheSame)
            {
                // Same material as the previous call: take the last surface and raise its
                // face_count instead of starting a new surface.
                surface = data.surfaces.Last();
                surface.face_count += polygon_count;
            }
            else
            {
                // A new surface starts at NumPoints / 3 as the call begins; for example, 12 gives
                // first_face 4.
                surface.first_face = (NumPoints / 3);
                surface.face_count = (polygon_count);
                data.surfaces.Add(surface);
            }

            int i;
            // Each face has three vertices of five doubles (x, y, z, u, v). Host z becomes y and
            // host y becomes -z, so (1, 2, 3) is stored as (1, 3, -2).
            for (i = 0; i < polygon_count * 3; i++)
            {
                base.AddPoint((double)v2.GetValue(i * 5), (double)v2.GetValue(i * 5 + 2), -(double)v2.GetValue(i * 5 + 1), true);//axis is changed                   
                UV0.Add((double)v2.GetValue(i * 5 + 3));
                UV0.Add((double)v2.GetValue(i * 5 + 4));
            }

            sk_guid = def_guid;
        }

        /// <summary>
        /// Define a type of mesh.
        /// </summary>
        /// <returns></returns>
        public ObjectDesc.ObjectType GetTypeOfMesh()
        {
            // The product of the box extents decides the type. 2 × 3 × 5 = 30 gives HelpGeometry,
            // 2 × 4 × 6 = 48 gives Mesh, and any box with a zero extent gives HelpGeometry.
            double width = base.bbox.maxPt.x - base.bbox.minPt.x;
            double length = base.bbox.maxPt.y - base.bbox.minPt.y;
            double height = base.bbox.maxPt.z - base.bbox.minPt.z;
            if (width * length * height > 40.0)
                return ObjectDesc.ObjectType.Mesh;
            else
                return ObjectDesc.ObjectType.HelpGeometry;
        }

        public override bool Close()
        {
            base.CheckFarMesh(true);
            // Meshes closed with the same non-empty sk_guid get the same Id; otherwise
            // CalculateGuid sets it.
            if (String.IsNullOrEmpty(sk_guid))
                base.CalculateGuid();
            else
                base.Id = Utils.IntToGUID((uint)sk_guid.GetHashCode());

            return true;
        }

        //optimize spatial positions optimizer, remove the same spatial position
        //and rebuild indexes, this function is used when we are NOT using indexed primitives.
        //therefore samples with shadows reformat the mesh data and for example
        //gl_Fan shadow calculates it wrong.
        public override void PositionOptimizer()
        {
            // The image constructor fills Indexes, so image quads skip this step.
            if (Indexes.Count > 0)
            {
                return;
            }

            base.optimizePositions();
        }
    }
}
