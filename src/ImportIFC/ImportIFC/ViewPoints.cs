/*
 * Builds one "home view point" for a scene and installs it, inside a new VSHEETS, as the initial
 * project's plans exporter. Without a bbox, the camera is perspective, sits at the origin and
 * looks along +z. With a bbox, it is orthographic, placed at the scaled max corner with x negated,
 * and looks along the normalized bbox diagonal with y and z negated.
 */
using amazon;
using amazon.lib;
using vim;

namespace ImportIFC
{
    public static class ViewPoints
    {
        public static void CreateViewPoint(IFC_Scene scene, string docId, ulong sceneId)
        {
            double scale = scene.m_scale;
            // Only its viewpoints list is filled; the sheets list stays empty.
            VSHEETS sheetInfo = new VSHEETS();

            SViewPoint vp;
            if (scene.bbox == null) {
                vp = new SViewPoint {
                    guid = "home view point",
                    name = "current view",
                    camera = new CameraTransform {
                        positionBind = new Vector3d {},
                        forwardBind = new Vector3 { x = 0, y = 0, z = 1 },
                        upBind = new Vector3 { x = 0, y = 1, z = 0 },
                        viewToWorldScale = 1,
                        fov = 45,
                        type = CameraTransform.CameraType.perspective,
                    },
                    viewType = SViewPoint.ViewType.oldViewpoint,
                    owningSourceId = docId,
                    sceneBind = sceneId,
                    existBind = true,
                };
                sheetInfo.viewpoints.homeGuid = vp.guid;
                sheetInfo.viewpoints.viewpoints.Add(vp);
            } else {
                // The bbox extents along each axis, normalized below to give the viewing
                // direction; for example, max minus min of (3,0,4) normalizes to (0.6,0,0.8),
                // giving forward (0.6,-0,-0.8).
                Vector3d bb = new Vector3d(scene.bbox.maxPt.x - scene.bbox.minPt.x,
                                          scene.bbox.maxPt.y - scene.bbox.minPt.y,
                                          scene.bbox.maxPt.z - scene.bbox.minPt.z);
                bb = bb.Normalise();

                // Coordinates are divided by scene.m_scale; for example, maxPt (20,10,5) with
                // scale 10 gives position (-2,1,0.5).
                Vector3d position = new Vector3d() {
                    x = - (scene.bbox.maxPt.x / scale),
                    y = scene.bbox.maxPt.y / scale,
                    z = scene.bbox.maxPt.z / scale,
                };

                var forwardBind = new Vector3() {
                    x = (float)bb.x,
                    y = - (float)bb.y,
                    z = - (float)bb.z,
                };
                // A direction with squared length under 0.0001 is replaced by +z, the same forward
                // used when there is no bbox.
                if (forwardBind.LengthSquared() < 0.0001) {
                    forwardBind = new Vector3 { x = 0, y = 0, z = 1 };
                }

                vp = new SViewPoint {
                    guid = "home view point",
                    name = "current view",
                    camera = new CameraTransform {
                        positionBind = position,
                        forwardBind = forwardBind,
                        upBind = new Vector3 { x = 0, y = 1, z = 0 },
                        viewToWorldScale = 1,
                        fov = 45,
                        type = CameraTransform.CameraType.orthographic,
                    },
                    viewType = SViewPoint.ViewType.oldViewpoint,
                    owningSourceId = docId,
                    sceneBind = sceneId,
                    existBind = true,
                };
                // Both branches use the same guid string for the viewpoint and for homeGuid, so
                // the single viewpoint is also the home one.
                sheetInfo.viewpoints.homeGuid = vp.guid;
                sheetInfo.viewpoints.viewpoints.Add(vp);
            }
            // Each call assigns a new VSHEETS, replacing any exporter set earlier.
            vim.Vimexp2.InitialProject.planesExp = sheetInfo;
        }
    }
}
