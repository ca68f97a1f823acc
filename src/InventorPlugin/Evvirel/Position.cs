/*
 * Transform node of a scene hierarchy: each instance gets a new random id, links itself into its
 * parent's child list, and starts at the origin with an identity rotation.
 * SetDefaultInventorCoordinateSystem replaces that rotation with a quarter turn about the X axis
 * when there is no active camera or the Z-up setting is selected; otherwise it leaves the rotation
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Inventor;
using vim.Vimexp2;
using vimexp;
using Guid = vimexp.Guid;
using Settings = Evvirel.Properties.Settings;

namespace Evvirel
{
    internal class Position : vPos_component
    {
        public Position(Position parent)
        {
            Id = Guid.NewGuid();
            SetParent(parent);
            data.prop_id = Guid.Empty;
            data.rotationD = new Matrix3x3d
            {
                    m00 = 1,m01 = 0,m02 = 0,
                    m10 = 0,m11 = 1,m12 = 0,
                    m20 = 0,m21 = 0,m22 = 1,
            };
            data.position = new Vector3d();
        }

        public void SetDefaultInventorCoordinateSystem(ApplicationAddInSite appSite)
        {
            // Checks both the active view and its camera, since either may be null.
            var activeCamera = appSite.Application.ActiveView != null && 
                               appSite.Application.ActiveView.Camera != null ? appSite.Application.ActiveView.Camera : null;
            var transGeom = appSite.Application.TransientGeometry;
            
            if (activeCamera == null || SceneDesc.m_inv_coordinate_System == Settings.invUpCoorditateSys.inv_coord_z_up)
            {
                data.rotationD = new Matrix3x3d
                {
                    m00 = 1,m01 = 0,m02 = 0,
                    m10 = 0,m11 = 0,m12 = -1,
                    m20 = 0,m21 = 1,m22 = 0,
                };
                return;
            }
        }

        private void SetUp_Y_Up()
        {
            data.rotationD = new Matrix3x3d
            {
                m00 = 1,m01 = 0,m02 = 0,
                m10 = 0,m11 = 0,m12 = -1,
                m20 = 0,m21 = 1,m22 = 0,
            };
        }

        /// <summary>
        /// Reassigning the same parent does nothing, which keeps this node from being added to the
        /// parent's child list twice; the list is created on first use.
        /// </summary>
        private void SetParent(Position parent)
        {
            if (Parent == parent) return;

            Parent = parent;
            if (parent != null)
            {
                if(parent.Childs == null)
                    parent.Childs = new List<vPos_component>();
                
                parent.Childs.Add(this);
            }
        }

    }
}
