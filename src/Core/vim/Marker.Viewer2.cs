namespace vim
{
    public partial class Marker
    {
        public partial class Bind
        {
            /// <summary>A binding to the scene alone (no transform).</summary>
            public static implicit operator Bind(Bind3d bind3d)
            {
                return bind3d == null ? null : new Bind(bind3d);
            }
        }

        public partial class CameraTransform
        {
            /// <summary>A perspective camera at position, looking along forward with up, and its field of view.</summary>
            public CameraTransform(Vector3 position, Vector3 forward, Vector3 up, float fov)
                : this(CameraType.Perspective, position, forward, up, fov, 0f)
            {
            }
        }

        public partial class Sheet
        {
            /// <summary>The place of an issue on a sheet (linked to the sheet's document by docUUID).</summary>
            public Sheet(string name, string number, int id, string guid, SMarker.Vector2 viewCenter, float viewScale, SMarker.Vector2 viewMarker,
                string portId, Vector3 position3d, bool is3d, float aspect, string docUUID)
            {
                data = new SMarker.Sheet
                {
                    name = name, number = number, id = id, guid = guid,
                    viewCenter = viewCenter, viewScale = viewScale, viewMarker = viewMarker,
                    portId = portId, position3d = position3d, is3d = is3d, aspect = aspect, uuid = docUUID,
                };
            }

            /// <summary>The place of an issue on a sheet linked by the sheet's revision.</summary>
            public Sheet(string name, string number, int id, string guid, SMarker.Vector2 viewCenter, float viewScale, SMarker.Vector2 viewMarker,
                string portId, Vector3 position3d, bool is3d, float aspect, SMarker.SheetRevision revision)
                : this(name, number, id, guid, viewCenter, viewScale, viewMarker, portId, position3d, is3d, aspect, (string)null)
            {
                data.revision = revision;
            }
        }

        /// <summary>The state of the scene's visibility with the discipline filter as the viewer keeps it.</summary>
        public void SetVisSelect(int sceneVisibility, VisGroup group, SViewPoint.ViewDiscipline discipline)
        {
            SetVisSelect(sceneVisibility, group, (int)discipline);
        }
    }
}
