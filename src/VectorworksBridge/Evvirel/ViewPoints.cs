using System.Collections.Generic;
using LitJson;

namespace Evvirel
{
    /// <summary>The saved views the plug-in sends (OnViewPoints) as the scene's viewpoints.</summary>
    internal class ViewPoints
    {
        /// <summary>
        /// json: {"VIEWPOINTS":[{"NAME","ID","POS_X","POS_Y","POS_Z","DIR_X",...,"UP_Z"}]}, positions in
        /// millimetres; axes and scale as the plug-in's issues have them (IssueTracker.OpMarkerNew:
        /// (-x, z, -y), mm / 304.8). The first viewpoint is the home view.
        /// </summary>
        public static void AddViewPoints(string json, VSHEETS vsheets, ulong sceneId)
        {
            const double MM_PER_FOOT = 304.8;
            JsonData views = JsonMapper.ToObject(json)["VIEWPOINTS"];
            for (int i = 0; i < views.Count; i++)
            {
                JsonData v = views[i];
                var vp = new vim.SViewPoint
                {
                    name = (string)v["NAME"],
                    guid = (string)v["ID"],
                    camera = new vim.CameraTransform
                    {
                        positionBind = new vim.Vector3d(-v["POS_X"].AsDouble() / MM_PER_FOOT, v["POS_Z"].AsDouble() / MM_PER_FOOT, -v["POS_Y"].AsDouble() / MM_PER_FOOT),
                        forwardBind = new vim.Vector3(-(float)v["DIR_X"].AsDouble(), (float)v["DIR_Z"].AsDouble(), -(float)v["DIR_Y"].AsDouble()),
                        upBind = new vim.Vector3(-(float)v["UP_X"].AsDouble(), (float)v["UP_Z"].AsDouble(), -(float)v["UP_Y"].AsDouble()),
                        type = vim.CameraTransform.CameraType.Perspective,
                        fov = 45,
                        viewToWorldScale = 1
                    },
                    viewType = vim.SViewPoint.ViewType.CAD,
                    existBind = true,
                    sceneBind = sceneId,
                    owningSourceId = VWBridge.SceneName,
                };
                if (i == 0)
                    vsheets.Viewpoints.homeGuid = vp.guid;
                vsheets.Add(vp);
            }
        }
    }
}
