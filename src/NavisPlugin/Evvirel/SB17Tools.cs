using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim;

namespace Evvirel
{
    /// <summary>
    /// The section planes of Navisworks' current view (its COM clipping planes), read for the
    /// viewpoints export and set from an issue's sections (as 024's ViewPoints does inline).
    /// </summary>
    static class SB17Tools
    {
        /// <summary>
        /// Adds the current view's enabled planes to planes, in the viewer's axes (-x, z, -y) and
        /// scale. For the current view itself (not a saved viewpoint) they also become the clipping
        /// planes of the model export (vimexpProject.m_clippings, in the model's units and axes).
        /// </summary>
        public static void GetSection(List<SPlane> planes, double scale, bool isSavedView)
        {
            InwClippingPlaneColl2 planes_comm = (InwClippingPlaneColl2)ComApiBridge.State.CurrentView.ClippingPlanes();
            if (planes_comm == null)
                return;
            foreach (InwOaClipPlane plane in planes_comm)
            {
                if (plane.Enabled == false)
                    continue;
                InwLUnitVec3f _normal = plane.Plane.GetNormal();
                if (!isSavedView)
                    vimexpProject.m_clippings.Add(new Vector4
                    {
                        x = (float)_normal.data1,
                        y = (float)_normal.data2,
                        z = (float)_normal.data3,
                        w = (float)(plane.BaseDistance + plane.Plane.distance()),
                    });
                SPlane svpPlaneFloat = new SPlane();
                svpPlaneFloat.normalBind = new vim.Vector3();
                svpPlaneFloat.normalBind.x = -(float)_normal.data1;
                svpPlaneFloat.normalBind.y = (float)_normal.data3;
                svpPlaneFloat.normalBind.z = -(float)_normal.data2;
                svpPlaneFloat.distBind -= plane.BaseDistance / scale;
                svpPlaneFloat.distBind -= (double)plane.Plane.distance() / scale;
                planes.Add(svpPlaneFloat);
            }
        }

        /// <summary>Sets the current view's clipping planes from an issue's sections (up to six); none or isEnable false turns them off.</summary>
        public static void EnableEvvirelSectionPlanes(List<SMarker.Plane> planes, bool isEnable)
        {
            InwOpState10 oState = ComApiBridge.State;
            InwOpAnonView view = oState.CurrentView;
            InwClippingPlaneColl2 planes_comm = (InwClippingPlaneColl2)view.ClippingPlanes();
            if (planes_comm == null)
                return;
            for (int i = planes_comm.Count + 1; i < 7; ++i)
                planes_comm.CreatePlane(i);
            int index = 0;
            foreach (InwOaClipPlane plane in planes_comm)
            {
                if (planes.Count == 0 || !isEnable || planes.Count - 1 < index)
                {
                    plane.Enabled = false;
                    continue;
                }
                SMarker.Plane pl = planes[index];
                plane.BaseDistance = 0;
                InwLPlane3f np = (InwLPlane3f)oState.ObjectFactory(nwEObjectType.eObjectType_nwLPlane3f, null, null);
                InwLUnitVec3f norm = (InwLUnitVec3f)oState.ObjectFactory(nwEObjectType.eObjectType_nwLUnitVec3f, null, null);
                norm.SetValue(-pl.normal.x, -pl.normal.z, pl.normal.y);
                np.SetValue(norm, -pl.dist * Utils.GetScale());
                plane.Plane = np;
                plane.Enabled = true;
                ++index;
            }
            planes_comm.Enabled = isEnable && planes.Count > 0;
        }
    }
}
