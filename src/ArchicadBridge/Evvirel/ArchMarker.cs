/*
 * Plain data record with only public fields: thumb and screen strings, camera position and
 * direction, a list of section vectors, selection strings, bounding box corners and three sheet
 * strings.
 */
using System.Collections.Generic;
using vim;

namespace Evvirel
{
    public class ArchMarker
    {
        public string thumb;
        public string screen;
        public Vector3d CamPos;
        public Vector3d CamDir;
        public List<Vector4> sections;
        public List<string> selections;
        public Vector3d BoundingBox_Max;
        public Vector3d BoundingBox_Min;
        public string sheet_name;
        public string sheet_guid;
        public string sheet_number;
    }
}
