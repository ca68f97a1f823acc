// A saved view of a project (SViewPoint): camera, section planes, visibility and colour trees, phase,
// and its place on a sheet; with the camera (CameraTransform), plane (SPlane) and sections messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SViewPoint
    {
        /// <summary>
        /// Field 1 (key 10). Like every string here, null is left out and an empty string is
        /// written.
        /// </summary>
        public string guid { get; set; }
        public string name { get; set; }
        public CameraTransform camera { get; set; }
        public ViewType viewType { get; set; }
        public ViewDiscipline discipline { get; set; }
        /// <summary>
        /// itemPosition, phaseFilter, sceneVisibility and scenePhaseState are ints sent as varints
        /// through a ulong cast, so negative values take ten bytes and come back unchanged.
        /// </summary>
        public int itemPosition { get; set; }
        public string owningSourceId { get; set; }
        public int phaseFilter { get; set; }
        public string activePhaseName { get; set; }
        public bool existBind { get; set; }
        public ulong sceneBind { get; set; }
        public SSections sections { get; set; }
        public string sheetGuid { get; set; }
        public string sheetViewPortId { get; set; }
        /// <summary>
        /// sheetPosition and sheetPositionBind are fields, not properties, because read() passes
        /// them by ref, which C# does not allow for properties.
        /// </summary>
        public Vector3 sheetPosition;
        public Vector3d sheetPositionBind;
        public VisGroup visibilityRoot { get; set; }
        public ColorGroup colorRoot { get; set; }
        public int sceneVisibility { get; set; }
        public int scenePhaseState { get; set; }
        public bool walkMode { get; set; }
        public float cameraHeight { get; set; }
        public bool changedByUser { get; set; }
        /// <summary>
        /// Field 24 is a repeated string. Its key 194 (24 shifted left by 3, plus 2) is above 127,
        /// so it is written as the two bytes 0xC2 0x01.
        /// </summary>
        public List<string> path { get; set; }
        /// <summary>
        /// Only two numbers are used: Sheet and ViewType_sheet are 2, and each other name is 1. A
        /// comparison against any of those names tests the same value.
        /// </summary>
        public enum ViewType
        {
            // A 3D view: Revit's 3D views and the FBX camera (view3d), the other hosts' views (CAD), the IFC
            // importer's camera (oldViewpoint), the viewer's own (View3DPerspective). The project keeps these
            // (SViewPoints.SaveToProject), the editor lists them and they go to the cloud (ThreeD); plan views
            // (Sheet) stay out.
            view3d = 1,
            oldViewpoint = view3d,
            ThreeD = view3d,
            Sheet = 2,
            CAD = view3d,
            // The AutoCAD exporter's name of its home view (a host view: CAD).
            DEFAULT = CAD,
            // The Navisworks exporter's names (008).
            EViewTypePerspective = CAD,
            ViewType_sheet = Sheet,
            View3DPerspective = view3d,
        }

        /// <summary>Revit's discipline numbers; the All* values are masks.</summary>
        [Flags]
        public enum ViewDiscipline
        {
            None = 0,
            Architectural = 1,
            Structural = 2,
            Mechanical = 4,
            Electrical = 8,
            Plumbing = 16,
            /// <summary>
            /// AllValues is 1|2|4|8|16 = 31, the five Revit disciplines.
            /// </summary>
            AllValues = Architectural | Structural | Mechanical | Electrical | Plumbing,
            Any = AllValues,
            /// <summary>
            /// All is 4095, the low twelve bits. It covers every other name here, eNone (128)
            /// included.
            /// </summary>
            All = 4095,
            Coordination = All,
            // names of the viewer (016): its discipline filter and the disciplines of scene objects
            Undefined = None,
            eArch = Architectural,
            eStruct = Structural,
            /// <summary>
            /// eMep is 4|8|16 = 28. So (d &amp; eMep) != 0 holds for Mechanical alone, while (d
            /// &amp; eMep) == eMep needs all three.
            /// </summary>
            eMep = Mechanical | Electrical | Plumbing,
            eCivil = 32,
            eFiredept = 64,
            eNone = 128,
            /// <summary>
            /// AllIgnoreNone is 1|2|28|32|64 = 127. It leaves out eNone (128), which All includes.
            /// </summary>
            AllIgnoreNone = eArch | eStruct | eMep | eCivil | eFiredept,
            AnyNoTrivialAll = All,
            Automatically = All,
        }

        /// <summary>
        /// Wraps the field so callers get a property while read() can still take the field by ref.
        /// </summary>
        public Vector3 SheetPosition { get { return sheetPosition; } set { sheetPosition = value; } }

        /// <summary>
        /// Same overload set as SSheet. Reading into an existing instance keeps its absent fields
        /// and appends to its path list.
        /// </summary>
        public static SViewPoint Deserialize(Stream stream)
        {
            var instance = new SViewPoint();
            Deserialize(stream, instance);
            return instance;
        }

        public static SViewPoint DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SViewPoint();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SViewPoint DeserializeLength(Stream stream, int length)
        {
            var instance = new SViewPoint();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SViewPoint Deserialize(byte[] buffer)
        {
            var instance = new SViewPoint();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SViewPoint Deserialize(byte[] buffer, SViewPoint instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SViewPoint Deserialize(Stream stream, SViewPoint instance)
        {
            return read(stream, -1, instance);
        }

        public static SViewPoint DeserializeLengthDelimited(Stream stream, SViewPoint instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SViewPoint DeserializeLength(Stream stream, int length, SViewPoint instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SViewPoint read(Stream stream, long limit, SViewPoint instance)
        {
            // br reads cameraHeight as four raw bytes from the same stream ProtocolParser reads.
            var br = new BinaryReader(stream);
            // Created only when null, so a reused instance's path gets the new entries added after
            // its old ones.
            if (instance.path == null)
                instance.path = new List<string>();
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // Fields 16 to 24 have keys above 127, so for them ReadKey goes on past this first
                // byte.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 2:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                    case 3:
                        instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                        continue;
                    case 4:
                        // The number is cast with no check, so an unnamed view type is kept as it
                        // was read.
                        instance.viewType = (ViewType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 5:
                        // A combined mask such as 28 (eMep) is kept whole, since the enum is
                        // [Flags] and the cast does not split it.
                        instance.discipline = (ViewDiscipline)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 6:
                        instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 7:
                        instance.owningSourceId = ProtocolParser.ReadString(stream);
                        continue;
                    case 8:
                        instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 9:
                        instance.activePhaseName = ProtocolParser.ReadString(stream);
                        continue;
                    case 10:
                        instance.existBind = ProtocolParser.ReadBool(stream);
                        continue;
                    case 11:
                        instance.sceneBind = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 12:
                        instance.sections = SSections.DeserializeLengthDelimited(stream);
                        continue;
                    case 13:
                        instance.sheetGuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 14:
                        instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                        continue;
                    case 15:
                        // The field is passed by ref, so the callee can assign it directly,
                        // including setting an object where the field was null.
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                        continue;
                    case 16:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
                        continue;
                    case 17:
                        instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                        continue;
                    case 18:
                        instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
                        continue;
                    case 19:
                        instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 20:
                        instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 21:
                        instance.walkMode = ProtocolParser.ReadBool(stream);
                        continue;
                    case 22:
                        // Field 22 has wire type 5 (fixed32): four little-endian bytes, read by
                        // BinaryReader.ReadSingle.
                        instance.cameraHeight = br.ReadSingle();
                        continue;
                    case 23:
                        instance.changedByUser = ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        // Each field-24 entry adds one string, in wire order.
                        instance.path.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Data that ran past the message's limit ends here with an InvalidOperationException.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SViewPoint instance)
        {
            // BinaryWriter writes straight into stream, so its float bytes land in order between
            // ProtocolParser's writes.
            var bw = new BinaryWriter(stream);
            if (instance.guid != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
            }
            if (instance.name != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            if (instance.camera != null)
            {
                ProtocolParser.WriteUInt32(stream, 26);
                using (var ms = new MemoryStream())
                {
                    CameraTransform.Serialize(ms, instance.camera);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 32, 40 and 48 are fields 4, 5 and 6 as varints. viewType, discipline and
            // itemPosition are always written, even when 0.
            ProtocolParser.WriteUInt32(stream, 32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.viewType);
            ProtocolParser.WriteUInt32(stream, 40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            ProtocolParser.WriteUInt32(stream, 48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.itemPosition);
            if (instance.owningSourceId != null)
            {
                ProtocolParser.WriteUInt32(stream, 58);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.owningSourceId));
            }
            // 64 is field 8 as a varint. 74 is field 9 with wire type 2.
            ProtocolParser.WriteUInt32(stream, 64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phaseFilter);
            if (instance.activePhaseName != null)
            {
                ProtocolParser.WriteUInt32(stream, 74);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.activePhaseName));
            }
            // 80 and 88 are fields 10 and 11 as varints, always written.
            ProtocolParser.WriteUInt32(stream, 80);
            ProtocolParser.WriteBool(stream, instance.existBind);
            ProtocolParser.WriteUInt32(stream, 88);
            ProtocolParser.WriteUInt64(stream, instance.sceneBind);
            if (instance.sections != null)
            {
                // 98 is field 12 with wire type 2. The sections message is built in a MemoryStream
                // to learn its length first.
                ProtocolParser.WriteUInt32(stream, 98);
                using (var ms = new MemoryStream())
                {
                    SSections.Serialize(ms, instance.sections);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.sheetGuid != null)
            {
                // 106 and 114 are fields 13 and 14 with wire type 2.
                ProtocolParser.WriteUInt32(stream, 106);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.sheetGuid));
            }
            if (instance.sheetViewPortId != null)
            {
                ProtocolParser.WriteUInt32(stream, 114);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.sheetViewPortId));
            }
            // 122 is field 15 with wire type 2, written through Vector3Serializer.
            if (instance.sheetPosition != null)
            {
                ProtocolParser.WriteUInt32(stream, 122);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.sheetPosition);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.sheetPositionBind != null)
            {
                // 130 is field 16 with wire type 2, the first key here above 127. It goes out as
                // the two bytes 0x82 0x01.
                ProtocolParser.WriteUInt32(stream, 130);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, instance.sheetPositionBind);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.visibilityRoot != null)
            {
                // 138 and 146 are fields 17 and 18 with wire type 2, for the visibility and colour
                // trees.
                ProtocolParser.WriteUInt32(stream, 138);
                using (var ms = new MemoryStream())
                {
                    VisGroup.Serialize(ms, instance.visibilityRoot);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.colorRoot != null)
            {
                ProtocolParser.WriteUInt32(stream, 146);
                using (var ms = new MemoryStream())
                {
                    ColorGroup.Serialize(ms, instance.colorRoot);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 152, 160 and 168 are fields 19, 20 and 21 as varints, always written.
            ProtocolParser.WriteUInt32(stream, 152);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
            ProtocolParser.WriteUInt32(stream, 160);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.scenePhaseState);
            ProtocolParser.WriteUInt32(stream, 168);
            ProtocolParser.WriteBool(stream, instance.walkMode);
            // 181 is field 22 (176) plus wire type 5. BinaryWriter always writes a float as four
            // little-endian bytes, which matches fixed32 and br.ReadSingle.
            ProtocolParser.WriteUInt32(stream, 181);
            bw.Write(instance.cameraHeight);
            // 184 is field 23 as a varint.
            ProtocolParser.WriteUInt32(stream, 184);
            ProtocolParser.WriteBool(stream, instance.changedByUser);
            if (instance.path != null)
                foreach (var item in instance.path)
                {
                    // 194 is written before each element. Encoding.GetBytes throws on null, so
                    // path must hold no null element.
                    ProtocolParser.WriteUInt32(stream, 194);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
                }
        }

        public static byte[] SerializeToBytes(SViewPoint instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class CameraTransform
    {
        /// <summary>
        /// position, forward, up and the bind vectors are fields because read() passes them by ref.
        /// The capitalised properties below wrap the first three.
        /// </summary>
        public Vector3 position;
        public Vector3 forward;
        public Vector3 up;
        public float fov { get; set; }
        public float viewToWorldScale { get; set; }
        /// <summary>
        /// Perspective is 0, so a camera whose type is never set or read is perspective.
        /// </summary>
        public CameraType type { get; set; }
        public Vector3d positionBind;
        public Vector3 forwardBind;
        public Vector3 upBind;
        /// <summary>
        /// Only 0 and 1 are used: each name is Perspective or Orthogonal under another spelling.
        /// </summary>
        public enum CameraType
        {
            Perspective = 0,
            Orthogonal = 1,
            Orthographic = Orthogonal,
            Ortho = Orthogonal,
            perspective = Perspective,
            orthographic = Orthogonal,
            // The Navisworks exporter's names (008).
            CameraPerspective = Perspective,
            CameraOrtographic = Orthogonal,
            PERSPECTIVE = Perspective,
            ORTHOGRAPHIC = Orthogonal,
        }

        public CameraTransform() { }

        /// <summary>A copy of other (vectors copied too).</summary>
        public CameraTransform(CameraTransform other)
        {
            // cp makes new Vector3 objects, so moving this copy's vectors does not move other's.
            // Null vectors stay null.
            position = cp(other.position); forward = cp(other.forward); up = cp(other.up);
            fov = other.fov; viewToWorldScale = other.viewToWorldScale; type = other.type;
            // positionBind is a Vector3d, so it is copied through that type's constructor. Null
            // stays null.
            positionBind = other.positionBind != null ? new Vector3d(other.positionBind) : null;
            forwardBind = cp(other.forwardBind); upBind = cp(other.upBind);
        }

        /// <summary>
        /// Copies x, y and z into a new Vector3, or returns null for null.
        /// </summary>
        static Vector3 cp(Vector3 v) { return v == null ? null : new Vector3(v.x, v.y, v.z); }

        public Vector3 Position { get { return position; } set { position = value; } }
        public Vector3 Forward { get { return forward; } set { forward = value; } }
        public Vector3 Up { get { return up; } set { up = value; } }

        public static CameraTransform Deserialize(Stream stream)
        {
            var instance = new CameraTransform();
            Deserialize(stream, instance);
            return instance;
        }

        public static CameraTransform DeserializeLengthDelimited(Stream stream)
        {
            var instance = new CameraTransform();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CameraTransform DeserializeLength(Stream stream, int length)
        {
            var instance = new CameraTransform();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CameraTransform Deserialize(byte[] buffer)
        {
            var instance = new CameraTransform();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static CameraTransform Deserialize(Stream stream, CameraTransform instance)
        {
            return read(stream, -1, instance);
        }

        public static CameraTransform DeserializeLengthDelimited(Stream stream, CameraTransform instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static CameraTransform DeserializeLength(Stream stream, int length, CameraTransform instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static CameraTransform read(Stream stream, long limit, CameraTransform instance)
        {
            // br reads fov and viewToWorldScale as raw floats.
            var br = new BinaryReader(stream);
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Fields 1, 2, 3, 8 and 9 go through Vector3Serializer by ref; field 7
                        // goes through Vector3d.
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                    case 2:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
                        continue;
                    case 3:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
                        continue;
                    case 4:
                        // Fields 4 and 5 are fixed32, four bytes each.
                        instance.fov = br.ReadSingle();
                        continue;
                    case 5:
                        instance.viewToWorldScale = br.ReadSingle();
                        continue;
                    case 6:
                        // Cast without a check, as for the other enums.
                        instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 7:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
                        continue;
                    case 8:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forwardBind);
                        continue;
                    case 9:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.upBind);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A nested vector that ran past the camera's limit ends the read here.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, CameraTransform instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.position != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.position);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.forward != null)
            {
                ProtocolParser.WriteUInt32(stream, 18);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.forward);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.up != null)
            {
                ProtocolParser.WriteUInt32(stream, 26);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.up);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 37 and 45 are fields 4 and 5 with wire type 5. fov and viewToWorldScale are always
            // written as four bytes each.
            ProtocolParser.WriteUInt32(stream, 37);
            bw.Write(instance.fov);
            ProtocolParser.WriteUInt32(stream, 45);
            bw.Write(instance.viewToWorldScale);
            // 48 is field 6 as a varint.
            ProtocolParser.WriteUInt32(stream, 48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            if (instance.positionBind != null)
            {
                // 58, 66 and 74 are fields 7, 8 and 9 with wire type 2. Each is left out when its
                // vector is null.
                ProtocolParser.WriteUInt32(stream, 58);
                using (var ms = new MemoryStream())
                {
                    Vector3d.Serialize(ms, instance.positionBind);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.forwardBind != null)
            {
                ProtocolParser.WriteUInt32(stream, 66);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.forwardBind);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            if (instance.upBind != null)
            {
                ProtocolParser.WriteUInt32(stream, 74);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.upBind);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }

        /// <summary>
        /// Returns exactly the bytes Serialize wrote.
        /// </summary>
        public static byte[] SerializeToBytes(CameraTransform instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SPlane
    {
        /// <summary>
        /// normal and normalBind are fields so read() can take them by ref; Normal wraps normal.
        /// </summary>
        public Vector3 normal;
        public float dist { get; set; }
        public Vector3 normalBind;
        /// <summary>
        /// Field 4 is a double with wire type 1 (fixed64), eight bytes. dist, in field 2, is a
        /// four-byte float.
        /// </summary>
        public double distBind { get; set; }
        public Vector3 Normal { get { return normal; } set { normal = value; } }
        public float Dist { get { return dist; } set { dist = value; } }

        public static SPlane Deserialize(Stream stream)
        {
            var instance = new SPlane();
            Deserialize(stream, instance);
            return instance;
        }

        public static SPlane DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SPlane();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SPlane DeserializeLength(Stream stream, int length)
        {
            var instance = new SPlane();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SPlane Deserialize(byte[] buffer)
        {
            var instance = new SPlane();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SPlane Deserialize(byte[] buffer, SPlane instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SPlane Deserialize(Stream stream, SPlane instance)
        {
            return read(stream, -1, instance);
        }

        public static SPlane DeserializeLengthDelimited(Stream stream, SPlane instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SPlane DeserializeLength(Stream stream, int length, SPlane instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SPlane read(Stream stream, long limit, SPlane instance)
        {
            var br = new BinaryReader(stream);
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
                        continue;
                    case 2:
                        // BinaryReader reads the float's four bytes in little-endian order.
                        instance.dist = br.ReadSingle();
                        continue;
                    case 3:
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normalBind);
                        continue;
                    case 4:
                        // Reads the double's eight bytes.
                        instance.distBind = br.ReadDouble();
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A plane that ran past its limit ends the read here.
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SPlane instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.normal != null)
            {
                ProtocolParser.WriteUInt32(stream, 10);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.normal);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 21 is field 2 (16) plus wire type 5. dist is always written, even when 0.
            ProtocolParser.WriteUInt32(stream, 21);
            bw.Write(instance.dist);
            if (instance.normalBind != null)
            {
                ProtocolParser.WriteUInt32(stream, 26);
                using (var ms = new MemoryStream())
                {
                    Vector3Serializer.Serialize(ms, instance.normalBind);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
            // 33 is field 4 (32) plus wire type 1. BinaryWriter writes the double's eight bytes.
            ProtocolParser.WriteUInt32(stream, 33);
            bw.Write(instance.distBind);
        }

        public static byte[] SerializeToBytes(SPlane instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public partial class SSections
    {
        /// <summary>
        /// planes is field 1, repeated, with one entry per plane in list order.
        /// </summary>
        public List<SPlane> planes { get; set; }
        /// <summary>
        /// Field 2 is a varint sent through a ulong cast. A negative value takes ten bytes and
        /// reads back unchanged.
        /// </summary>
        public int singleSectionToUse { get; set; }

        public static SSections Deserialize(Stream stream)
        {
            var instance = new SSections();
            Deserialize(stream, instance);
            return instance;
        }

        public static SSections DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SSections();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SSections DeserializeLength(Stream stream, int length)
        {
            var instance = new SSections();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SSections Deserialize(byte[] buffer)
        {
            var instance = new SSections();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SSections Deserialize(byte[] buffer, SSections instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>Reads fields until the stream ends.</summary>
        public static SSections Deserialize(Stream stream, SSections instance)
        {
            return read(stream, -1, instance);
        }

        public static SSections DeserializeLengthDelimited(Stream stream, SSections instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit, instance);
        }

        public static SSections DeserializeLength(Stream stream, int length, SSections instance)
        {
            return read(stream, stream.Position + length, instance);
        }

        /// <summary>Reads up to limit (or to the end of the stream when limit is -1); unknown fields are skipped.</summary>
        static SSections read(Stream stream, long limit, SSections instance)
        {
            var br = new BinaryReader(stream);
            // Created only when null, so reading into an existing SSections appends planes to it.
            if (instance.planes == null)
                instance.planes = new List<SPlane>();
            while (limit < 0 || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 1:
                        // Each field-1 entry is a length-prefixed SPlane added to the end of the
                        // list.
                        instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
                        continue;
                    case 2:
                        instance.singleSectionToUse = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (limit >= 0 && stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            // An empty message gives an empty, non-null plane list and leaves singleSectionToUse
            // unchanged.
            return instance;
        }

        /// <summary>Scalars are always written; null strings, messages and lists are left out.</summary>
        public static void Serialize(Stream stream, SSections instance)
        {
            var bw = new BinaryWriter(stream);
            if (instance.planes != null)
                foreach (var item in instance.planes)
                {
                    // 10 is field 1 with wire type 2, written before each plane. A null list
                    // writes no plane entries.
                    ProtocolParser.WriteUInt32(stream, 10);
                    using (var ms = new MemoryStream())
                    {
                        SPlane.Serialize(ms, item);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                    }
                }
            // 16 is field 2 as a varint, always written, so even an SSections with no planes
            // serializes to at least two bytes.
            ProtocolParser.WriteUInt32(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.singleSectionToUse);
        }

        /// <summary>
        /// Returns only the written bytes.
        /// </summary>
        public static byte[] SerializeToBytes(SSections instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
