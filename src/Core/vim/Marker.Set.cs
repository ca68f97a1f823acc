using System.Collections.Generic;

namespace vim
{
    public partial class Marker
    {
        /// <summary>
        /// Takes a new view for the issue: the binding's 3D bind, the camera and the section cuts
        /// that are given, and the snapshot when one is given or replaceSnapshot clears it.
        /// </summary>
        public void Set(Bind binding, CameraTransform camera, List<Plane> sectioncuts, Snapshot snapshot, bool replaceSnapshot)
        {
            if (binding != null && binding.bind3d != null)
                bind3d = binding.bind3d;
            if (camera != null)
                Camera = camera;
            if (sectioncuts != null)
                Sectioncuts = sectioncuts;
            if (snapshot != null || replaceSnapshot)
                this.snapshot = snapshot;
        }
    }
}
