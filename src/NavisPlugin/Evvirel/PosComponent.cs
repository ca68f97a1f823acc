/*
 * Holds a node's placement (rotation matrix, position and scale) together with its parent link,
 * prop id and node type. Constructors fill it from a Navisworks model item, a light, another
 * component, a bare id or a stored rPosition record. SetTransform and SetGeometryTransform convert
 * Navisworks transforms in one of two ways. Without a current model matrix, the position becomes
 * (x, z, -y) and the rotation entries are rearranged with matching sign changes; otherwise
 * Utils.ToEvvirel and the model matrix do the conversion. SetRot always uses the rearrangement,
 * and SetParent keeps the parent's Childs list in step with the Parent link.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections.Generic;
using vim.Vimexp2;
using vimexp;
using vmx;
using Matrix3x3 = Autodesk.Navisworks.Api.Matrix3;
using Guid = vimexp.Guid;

namespace Evvirel
{
    public class PosComponent : vPos_component
    {
        /// <summary>
        /// hash code of geometry path (from nv callback)
        /// </summary>
        public int mesh_instance_hash;

        public Color active_color;

        public NodeType m_node_type;
        vProp_Component propComp;

        /// <summary>
        /// Root, layer, family and category nodes never carry an authoring-tool id.
        /// </summary>
        internal static bool IsBATIdNodeType(NodeType nodeType)
        {
            switch (nodeType)
            {
                case NodeType.Root:
                case NodeType.Layer:
                case NodeType.Family:
                case NodeType.Category:
                    return false;
                default: 
                    return true;
            }
        }

        /// <summary>
        /// Default object type, replaced by the prop's type in the model-item constructor.
        /// </summary>
        public ObjectDesc.ObjectType m_ObjectType = ObjectDesc.ObjectType.Walls;

        /// <summary>
        /// With no source, rotation becomes identity and scale becomes one, while position keeps
        /// its default.
        /// </summary>
        public PosComponent(PosComponent other)
        {
            Parent = null;
            if (null != other)
            {
                data.rotationD = other.data_rotation != null ? other.data_rotation.Copy() : null;
                data.position = other.data_position;
                data.scale = other.data_scale;
            }
            else
            {
                data.rotationD = Matrix3x3d.CreateIdentity();
                data.scale = vimexp.Vector3.ONE;
            }
        }


        public PosComponent(Transform3D transf)
        {
            Parent = null;
            SetTransform(transf);
        }

        public PosComponent(vimexp.Guid g)
        {
            Id = g;
        }

        /// <summary>
        /// Rebuilds a component from a stored record. For parents and data model ids, each entry
        /// overwrites the previous one, so only the last stays; that parent is a new component
        /// carrying just its id.
        /// </summary>
        public PosComponent(rPosition rpos)
        {
            Id = rpos.Id;
            data_authoring_tool_id = rpos.authoring_tool_id;
            data.position = rpos.position;
            data.rotationD = rpos.rotation;
            data.prop_id = rpos.propId;
            data.scale = rpos.scale;

            if (null != rpos.parents)
                foreach (var pid in rpos.parents)
                    Parent = new PosComponent(pid);

            if (null != rpos.data_model_ids)
                foreach (var m_id in rpos.data_model_ids)
                    data_model_id = m_id;
        }

        /// <summary>
        /// prop must not be null because it is read at once. The node type comes from the first
        /// matching test in the chain below; a null model item keeps the default type and gets an
        /// identity transform.
        /// </summary>
        public PosComponent(PosComponent parent, ModelItem modelitem, PropComponent prop, State? state = null, bool transformIdentity = false)
        {
            data.prop_id = prop.Id;
            m_ObjectType = prop.m_ObjectType;
            propComp = prop;

            if (modelitem != null)
            {
                if (modelitem.IsCollection)
                {
                    m_node_type = NodeType.Collection;
                    // A collection becomes Family only while building in the non-instantiate state
                    // and when its display class name is Family.
                    if(state != null && state.Value.st == BuildTreeStates.NON_INSTANTIATE_SUITE)
                    {
                        if(modelitem.ClassDisplayName == "Family")
                            m_node_type = NodeType.Family;
                    }
                }
                else if (modelitem.IsComposite)
                    m_node_type = NodeType.Composite;
                else if (modelitem.IsInsert)
                    m_node_type = NodeType.Insert;
                else if (modelitem.IsLayer)
                    m_node_type = NodeType.Layer;
                else if (modelitem.HasGeometry)
                    m_node_type = NodeType.Body;
                else if (modelitem.ClassName == "LcRevitGroup")
                    m_node_type = NodeType.RevitGroup;
                else
                    m_node_type = NodeType.ModelItem;

                if ((vimexp.Guid)modelitem.InstanceGuid != vimexp.Guid.Empty)
                {
                    flags |= PosCompData.Flags.HasInstanceGUID;
                }
            }
            // Depends on m_node_type, so it must follow the type checks above.
            data.authoring_tool_id = IsBATIdNodeType(m_node_type) ? prop.authoring_tool_id : null;

            // The parent is linked before the transform; with transformIdentity the item's own
            // transform is ignored.
            SetParent(parent);

            if (transformIdentity)
            {
                SetTransform(Transform3D.CreateIdentity());
                return;
            }

            var transf = modelitem != null ? modelitem.Transform : Transform3D.CreateIdentity();

            SetTransform(transf);
        }

        public void SetTransformFromOtherInstance(PosComponent other)
        {
            data.position = other.data_position;
            data.rotationD = other.data.rotationD;
            data.scale = other.data_scale;
        }

        /// <summary>
        /// Moves the position through m and replaces the rotation with m's linear part in the (x,
        /// z, -y) rearrangement, whether or not a model matrix is set; the old rotation is not
        /// combined in.
        /// </summary>
        public void SetRot(Matrix4 m)
        {
            var p2 = m.Mul(new Vector3
            {
                X = data.position.x,
                Y = data.position.y,
                Z = data.position.z
            });
            data.rotationD = new Matrix3x3d
            {
                m00 = m._11,
                m01 = m._31,
                m02 = -m._21,
                m10 = m._13,
                m11 = m._33,
                m12 = -m._23,
                m20 = -m._12,
                m21 = -m._32,
                m22 = m._22
            };
            data.position = new Vector3d
            {
                x = p2.X,
                y = p2.Y,
                z = p2.Z
            };
        }

        /// <summary>
        /// Point lights get only a translation from their position.
        /// </summary>
        public PosComponent(InwOaPointLight point_nwLight)
        {
            data.prop_id = Guid.Empty;
            m_node_type = NodeType.DirectionalLight; // 8;  // Directional light
            Parent = null;
            var trans = Transform3D.CreateTranslation(new Vector3D(point_nwLight.Position.data1, point_nwLight.Position.data2, point_nwLight.Position.data3));
            SetTransform(trans);
        }

        public PosComponent(InwOaSpotLight spot_nwLight)
        {
            data.prop_id = Guid.Empty;
            m_node_type = NodeType.DirectionalLight; // 8;  // Directional light
            Parent = null;
            var trans = Transform3D.CreateTranslation(new Vector3D(spot_nwLight.Position.data1, spot_nwLight.Position.data2, spot_nwLight.Position.data3));
            SetTransform(trans);
            // The light direction is swapped to (x, z, -y) before the rotation is built.
            SetRotationByDir(new Vector3((float)spot_nwLight.Direction.data1, (float)spot_nwLight.Direction.data3, -(float)spot_nwLight.Direction.data2));
        }

        /// <summary>
        /// Builds a rotation whose columns are dir, dir × up, and that result × dir, with up = (0,
        /// 1, 0); dir (1, 0, 0) gives columns (1, 0, 0), (0, 0, 1) and (0, 1, 0). When |dir.Y| is
        /// at least 1, fixed axes replace the cross products.
        /// </summary>
        private void SetRotationByDir(Vector3 dir)
        {
            Vector3 ytmp, ztmp;
            if (Math.Abs(dir.Y) < 1)
            {
                var dir2 = new Vector3(0, 1, 0);
                ytmp = Vector3.Cross(dir, dir2);
                ytmp.normalize();
                ztmp = Vector3.Cross(ytmp, dir);
                ztmp.normalize();
            }
            else
            {
                ytmp = new Vector3(0, 0, 1);
                ztmp = new Vector3(1, 0, 0);
            }

            data.rotationD = new Matrix3x3d
            {
                m00 = dir.X,
                m01 = ytmp.X,
                m02 = ztmp.X,
                m10 = dir.Y,
                m11 = ytmp.Y,
                m12 = ztmp.Y,
                m20 = dir.Z,
                m21 = ytmp.Z,
                m22 = ztmp.Z,
            };
        }

        /// <summary>
        /// Setting the same parent again does nothing. Otherwise this component is appended to the
        /// new parent's Childs, which is created on first use.
        /// </summary>
        public void SetParent(PosComponent parent)
        {
            if (Parent == parent) return;
            Parent = parent;     /// register parentship
            if (parent != null)
            {
                if (parent.Childs == null)  /// register hierarchy
                    parent.Childs = new List<vPos_component>();
                parent.Childs.Add(this);
            }
        }

        /// <summary>
        /// Scale is always reset to one, and only the translation and the linear part are taken.
        /// </summary>
        public void SetTransform(Transform3D transf)
        {
            var pos = transf.Translation;
            if (null == vimexpProject.currentModelMatrix)
            {
                var rot = transf.Linear;
                data.rotationD = new Matrix3x3d
                {
                    m00 = rot.Get(0, 0),
                    m01 = rot.Get(2, 0),
                    m02 = -rot.Get(1, 0),
                    m10 = rot.Get(0, 2),
                    m11 = rot.Get(2, 2),
                    m12 = -rot.Get(1, 2),
                    m20 = -rot.Get(0, 1),
                    m21 = -rot.Get(2, 1),
                    m22 = rot.Get(1, 1)
                };
                data.position = new Vector3d(pos.X, pos.Z, -pos.Y);
            }
            else
            {
                data.rotationD = Utils.ToEvvirel(transf.Linear, vimexpProject.currentModelMatrix);
                Utils.ToEvvirel(pos.X, pos.Y, pos.Z, out data.position);
            }
            data.scale = vimexp.Vector3.ONE;
        }

        /// <summary>
        /// Reads the translation from _41 to _43 and leaves scale unchanged. With a model matrix,
        /// the linear part is moved into the model frame as inverse × b × model matrix.
        /// </summary>
        public void SetGeometryTransform(Matrix4 m)
        {
            if (null == vimexpProject.currentModelMatrix)
            {
                data.rotationD = new Matrix3x3d
                {
                    m00 = m._11,
                    m01 = m._31,
                    m02 = -m._21,
                    m10 = m._13,
                    m11 = m._33,
                    m12 = -m._23,
                    m20 = -m._12,
                    m21 = -m._32,
                    m22 = m._22
                };
                data.position = new Vector3d(m._41, m._43, -m._42);
            }
            else
            {
                var b = (Matrix3x3d)m;
                var mdl_mtr = vimexpProject.currentModelMatrix;
                var mdl_mtr_inv = mdl_mtr.InverseOrthonormaized();
                data.rotationD = mdl_mtr_inv * b * mdl_mtr;
                Utils.ToEvvirel(m._41, m._42, m._43, out data.position);
            }
        }

        static bool _set_m2 = true;

        internal vProp_Component PropComp
        {
            get { return propComp; }
            set { propComp = value; }
        }

        /// <summary>
        /// Leaves the prop id unchanged when no prop component is set.
        /// </summary>
        public override void UpdatePropId()
        {
            if (propComp != null)
            {
                data_prop_id = propComp.Id;
            }
        }
    }
}
