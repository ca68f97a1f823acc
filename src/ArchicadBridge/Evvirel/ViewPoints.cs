/*
 * Turns two flat arrays, passed in as plain objects, into viewpoints that are added to a sheet
 * collection. AddViewpoints reads each viewpoint's 14-slot block together with its name and guid
 * pair. It builds a camera from the position, forward and up vectors, chooses a CAD or Sheet view
 * type from the 3D flag, and tags each viewpoint with sceneId and BridgeVIM.m_scene_name before
 * adding it.
 */
using System;
using System.Collections.Generic;
using vimexp;

namespace Evvirel
{
    internal class ViewPoints
    {
        /// <summary>
        /// Each viewpoint takes 14 doubles: position 0-2, forward 3-5, up 6-8, a 3D flag at 9 (1.0
        /// means 3D), and one section plane as distance 10 and normal 11-13. Names come in
        /// name/guid pairs, so the count is names.Length/2.
        /// </summary>
        public static void AddViewpoints(object obj_viewpoints, object obj_names, VSHEETS vsheets, ulong sceneId)
        {
            // Each slot is unboxed with a double cast, so every element must hold a boxed double
            // or the cast throws.
            var arr_viewpoints = obj_viewpoints as Array;
            var names = obj_names as Array;
            // The loop count comes only from names. With 6 names there are 3 viewpoints, and the
            // last one reads slots 28 to 41, so arr_viewpoints needs 14 entries per pair.
            for (int i = 0; i < names.Length / 2; i++)
            {
                var position = new vim.Vector3d
                {
                    x = (double)arr_viewpoints.GetValue((i * 14)),
                    y = (double)arr_viewpoints.GetValue((i * 14) + 1),
                    z = (double)arr_viewpoints.GetValue((i * 14) + 2),
                };
                // The direction vectors are narrowed to float, while the position keeps double
                // precision.
                var forward = new vim.Vector3
                {
                    x = (float)(double)arr_viewpoints.GetValue((i * 14) + 3),
                    y = (float)(double)arr_viewpoints.GetValue((i * 14) + 4),
                    z = (float)(double)arr_viewpoints.GetValue((i * 14) + 5),
                };
                var up = new vim.Vector3
                {
                    x = (float)(double)arr_viewpoints.GetValue((i * 14) + 6),
                    y = (float)(double)arr_viewpoints.GetValue((i * 14) + 7),
                    z = (float)(double)arr_viewpoints.GetValue((i * 14) + 8),
                };

                // The comparison is exact, so only a stored 1.0 counts as 3D and a value such as
                // 0.999 gives a Sheet view.
                var is3D = ((double)arr_viewpoints.GetValue((i * 14) + 9) == 1.0);

                // Every camera is orthographic, with fov 45 and scale 1, whatever its view type.
                var camera = new vim.CameraTransform
                {
                    positionBind = position,
                    forwardBind = forward,
                    upBind = up,
                    type = vim.CameraTransform.CameraType.Orthographic,
                    fov = 45,
                    viewToWorldScale = 1
                };
                // The name sits at an even index and the guid at the next odd one, so viewpoint 1
                // takes names[2] and names[3].
                var vwp = new vim.SViewPoint()
                {
                    name = names.GetValue(i * 2) as string,
                    guid = names.GetValue(i * 2 + 1) as string,
                    camera = camera,
                    viewType = is3D ? vim.SViewPoint.ViewType.CAD : vim.SViewPoint.ViewType.Sheet,
                    phaseFilter = 0,
                    existBind = true,
                    sceneBind = sceneId,
                    owningSourceId = BridgeVIM.m_scene_name,
                };
                // The first viewpoint becomes the home view.
                if (i == 0)
                    vsheets.Viewpoints.homeGuid = vwp.guid;
                // Only 3D views get the section plane; in others, slots 10-13 are ignored.
                if (is3D)
                {
                    vwp.sections = new vim.SSections { planes = new List<vim.SPlane>() };
                    var pl = new vim.SPlane()
                    {
                        distBind = (double)arr_viewpoints.GetValue((i * 14) + 10),
                        normalBind = new vim.Vector3
                        {
                            x = (float)(double)arr_viewpoints.GetValue((i * 14) + 11),
                            y = (float)(double)arr_viewpoints.GetValue((i * 14) + 12),
                            z = (float)(double)arr_viewpoints.GetValue((i * 14) + 13),
                        }
                    };
                    vwp.sections.planes.Add(pl);
                }

                // The viewpoint is added only after the home guid and section plane are set, so
                // vsheets gets it complete.
                vsheets.Add(vwp);
            }
        }
    }
}
