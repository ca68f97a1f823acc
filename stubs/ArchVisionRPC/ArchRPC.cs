// Stand-in for the RPC content library's .NET wrapper (ArchVisionRPC.ArchRPC). The library reads an RPC
// content file (people, trees, cars) by its id and gives back its billboard geometry and images; none is
// installed on this machine, so every id is unknown: nothing is filled in and 0 is returned.
using System.Collections.Generic;

namespace ArchVisionRPC
{
    public static class ArchRPC
    {
        /// <summary>Fills points (xyz), uvs, (first_face, face_count) pairs and image paths of the content; returns its kind, 0 when the content is not installed.</summary>
        public static int ArchRPC_Open(string contentId, ref List<double> uv, ref List<double> pts, ref List<int> indicesPairs, ref List<string> images)
        {
            return 0;
        }
    }
}
