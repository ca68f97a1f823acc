/*
 * Converts between the 4x4 Matrix4 and the vimexp pair of a 3x3 matrix plus a position, and grows
 * a bounding box by a positioned mesh. Create fills the upper-left 3x3 block, zeroes the fourth
 * column, puts the position in the fourth row and the scale in _44. The get overloads read the
 * same cells in the same layout, so get undoes Create apart from scale, provided both run with the
 * same value of the flag t.
 */
namespace ralveto {
    public static class Extension {
        /// <summary>
        /// Not assigned in this class, so it keeps its default of false and every method takes the
        /// transposed branch.
        /// </summary>
        static bool t;
        public static Matrix4 Create(this Matrix4 m, vimexp.Matrix3x3 m3, vimexp.Vector3d position, float scale = 1f) {
            if (t) {
                m._11 = m3.m00;
                m._12 = m3.m01;
                m._13 = m3.m02;

                m._21 = m3.m10;
                m._22 = m3.m11;
                m._23 = m3.m12;

                m._31 = m3.m20;
                m._32 = m3.m21;
                m._33 = m3.m22;
            } else {
                // Transposed copy: row i of m3 becomes column i of m, e.g. m3.m10 = 5 lands in _12
                // while m3.m01 lands in _21.
                m._11 = m3.m00;
                m._12 = m3.m10;
                m._13 = m3.m20;

                m._21 = m3.m01;
                m._22 = m3.m11;
                m._23 = m3.m21;

                m._31 = m3.m02;
                m._32 = m3.m12;
                m._33 = m3.m22;
            }
            m._14 = m._24 = m._34 = 0;

            m._41 = position.x;
            m._42 = position.y;
            m._43 = position.z;

            // Scale is not folded into the 3x3 block but stored alone in _44, 1 by default;
            // neither get overload reads it back.
            m._44 = scale;
            return m;
        }

        public static Matrix4 Create(this Matrix4 m, vimexp.Matrix3x3d m3, vimexp.Vector3d position, float scale = 1f) {
            // A null m3 yields an identity 3x3 block, so only position and scale come from the
            // arguments; the float overload above has no such check.
            if (m3 == null) {
                m._11 = 1;
                m._12 = 0;
                m._13 = 0;

                m._21 = 0;
                m._22 = 1;
                m._23 = 0;

                m._31 = 0;
                m._32 = 0;
                m._33 = 1;
            } else
            if (t) {
                m._11 = m3.m00;
                m._12 = m3.m01;
                m._13 = m3.m02;

                m._21 = m3.m10;
                m._22 = m3.m11;
                m._23 = m3.m12;

                m._31 = m3.m20;
                m._32 = m3.m21;
                m._33 = m3.m22;
            } else {
                m._11 = m3.m00;
                m._12 = m3.m10;
                m._13 = m3.m20;

                m._21 = m3.m01;
                m._22 = m3.m11;
                m._23 = m3.m21;

                m._31 = m3.m02;
                m._32 = m3.m12;
                m._33 = m3.m22;
            }
            m._14 = m._24 = m._34 = 0;

            m._41 = position.x;
            m._42 = position.y;
            m._43 = position.z;

            m._44 = scale;
            return m;
        }

        public static void get(this Matrix4 m, out vimexp.Matrix3x3 m3, out vimexp.Vector3d position) {
            m3 = new vimexp.Matrix3x3();
            if (t) {
                // Each cell is narrowed to float, so precision can be lost; the Matrix3x3d
                // overload below copies without a cast.
                m3.m00 = (float)m._11;
                m3.m01 = (float)m._12;
                m3.m02 = (float)m._13;

                m3.m10 = (float)m._21;
                m3.m11 = (float)m._22;
                m3.m12 = (float)m._23;

                m3.m20 = (float)m._31;
                m3.m21 = (float)m._32;
                m3.m22 = (float)m._33;
            } else {
                m3.m00 = (float)m._11;
                m3.m01 = (float)m._21;
                m3.m02 = (float)m._31;

                m3.m10 = (float)m._12;
                m3.m11 = (float)m._22;
                m3.m12 = (float)m._32;

                m3.m20 = (float)m._13;
                m3.m21 = (float)m._23;
                m3.m22 = (float)m._33;
            }
            position = new vimexp.Vector3d();
            position.set(m._41, m._42, m._43);
        }

        public static void get(this Matrix4 m, out vimexp.Matrix3x3d m3, out vimexp.Vector3d position) {
            m3 = new vimexp.Matrix3x3d();
            if (t) {
                m3.m00 = m._11;
                m3.m01 = m._12;
                m3.m02 = m._13;

                m3.m10 = m._21;
                m3.m11 = m._22;
                m3.m12 = m._23;

                m3.m20 = m._31;
                m3.m21 = m._32;
                m3.m22 = m._33;
            } else {
                m3.m00 = m._11;
                m3.m01 = m._21;
                m3.m02 = m._31;

                m3.m10 = m._12;
                m3.m11 = m._22;
                m3.m12 = m._32;

                m3.m20 = m._13;
                m3.m21 = m._23;
                m3.m22 = m._33;
            }
            position = new vimexp.Vector3d();
            position.set(m._41, m._42, m._43);
        }

        public static vimexp.Vector3d AddPoint(this vim.BoundingBoxXYZ bb, vim.Vimexp2.vMesh mesh, vim.Vimexp2.vPos_component pos) {
            // Without a positioning component nothing is added to the box and a default vector is
            // returned.
            if (pos == null) {
                return new vimexp.Vector3d();
            }
            // With no mesh the component's absolute position is used; otherwise the centre of the
            // mesh's own bounding box is passed through the absolute transform.
            var v = mesh == null ? pos.AbsTransform().data_position : pos.AbsTransform().MultVector3d(mesh.bbox.GetCenter());
            bb.AddPoint(v.x, v.y, v.z);
            return v;
        }
    }
}
