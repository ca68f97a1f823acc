/*
 * Converts each part of an issue between its SMarker wire message and an in-memory form. Every
 * part class has a constructor that reads its message and a create() that builds one back. The
 * camera, the cut planes and the sheet pass through useBind: when it allows, they read the
 * double-precision bind fields and move them by the correction err; otherwise they copy the
 * single-precision fields. Some parts hand back the very message instance they hold, while
 * VisSelect, ColorSelect, PhaseSelect and Pin hand back a clone. The static IsEquals helpers treat
 * a null as equal only to another null and compare vectors and floats within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    /// <summary>
    /// The parts of an issue. Each is built from its SMarker message and gives one back with
    /// create(). Parts with a position (camera, cut planes, sheet) take the double-precision bind
    /// values of a versioned message when the bind is valid, moved by the bind correction err.
    /// </summary>
    public partial class Marker
    {
        /// <summary>The version of the messages this code writes: bind values are always set.</summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// The bind fields are used only when all three conditions hold. For example, version 1
        /// with a valid bind but exist_bind false returns false, so the caller falls back to the
        /// single-precision fields. A version of 0 or lower does the same whatever the flags are.
        /// </summary>
        static bool useBind(bool isValidBind, int version, bool exist_bind)
        {
            return isValidBind && version > 0 && exist_bind;
        }

        /// <summary>
        /// Applies the correction in double precision and only then narrows to float, so the
        /// correction is applied at full precision. A null err means the point is only narrowed.
        /// </summary>
        static Vector3 bindPoint(Vector3d p, Transform_d err)
        {
            return (err != null ? err.TransformPoint(p) : p).ToVector3();
        }

        /// <summary>
        /// With a null err this returns v itself rather than a copy, so the result shares the
        /// message's vector instance.
        /// </summary>
        static Vector3 bindVector(Vector3 v, Transform_d err)
        {
            return err != null ? err.TransformVector(v) : v;
        }

        /// <summary>
        /// Gives the part and the message separate vector instances, so changing one does not
        /// change the other. A null vector stays null.
        /// </summary>
        static Vector3 copy(Vector3 v)
        {
            return v == null ? null : new Vector3(v.x, v.y, v.z);
        }

        /// <summary>The binding of a new issue to the model: the scene it lies in and its correction.</summary>
        public partial class Bind
        {
            public Bind3d bind3d;
            /// <summary>
            /// The correction applied to the bound scene; it may be null, in which case no
            /// correction is applied.
            /// </summary>
            public Transform_d transform;

            public Bind(Bind3d bind3d, Transform_d transform = null)
            {
                this.bind3d = bind3d;
                this.transform = transform;
            }
        }

        public class Bind3d
        {
            public ulong SceneId { get; private set; }

            public Bind3d(ulong sceneId) { SceneId = sceneId; }
            public Bind3d(SMarker.Bind3d s) { SceneId = s.scene_id; }

            public SMarker.Bind3d create() { return new SMarker.Bind3d { scene_id = SceneId }; }

            /// <summary>
            /// Two nulls are equal and a single null is not. Otherwise only the scene ids decide.
            /// </summary>
            public static bool IsEquals(SMarker.Bind3d b0, SMarker.Bind3d b1)
            {
                if (b0 == null || b1 == null) return b0 == b1;
                return b0.scene_id == b1.scene_id;
            }
        }

        public partial class CameraTransform
        {
            /// <summary>
            /// The numeric values must match SMarker.CameraTransform.CameraType, because the
            /// constructor and create() convert between the two enums by casting.
            /// </summary>
            public enum CameraType { Perspective = 0, Orthogonal = 1 }

            public CameraType Type { get; set; }
            public Vector3 Position { get; set; }
            public Vector3 Forward { get; set; }
            public Vector3 Up { get; set; }
            public float Fov { get; set; }
            public float ViewToWorldScale { get; set; }
            /// <summary>
            /// Set from the message's exist_target or by SetTarget; the constructor that takes
            /// explicit values leaves it false.
            /// </summary>
            public bool IsExistTarget { get; private set; }
            public Vector3 Target { get; private set; }

            public CameraTransform(CameraType type, Vector3 position, Vector3 forward, Vector3 up, float fov, float viewToWorldScale)
            {
                Type = type;
                Position = position;
                Forward = forward;
                Up = up;
                Fov = fov;
                ViewToWorldScale = viewToWorldScale;
            }

            /// <summary>
            /// isValidBind, version and exist_bind together choose between the corrected bind
            /// values and copies of the float values.
            /// </summary>
            public CameraTransform(bool isValidBind, Transform_d err, int version, SMarker.CameraTransform sCameraTransform)
            {
                var s = sCameraTransform;
                Type = (CameraType)s.type;
                Fov = s.fov;
                ViewToWorldScale = s.viewToWorldScale;
                // Taken from the message as it stands, even when no target vector accompanies it.
                IsExistTarget = s.exist_target;
                if (useBind(isValidBind, version, s.exist_bind))
                {
                    Position = bindPoint(s.position_bind, err);
                    // With a null err, Forward and Up share the message's forward_bind and up_bind
                    // instances instead of holding copies.
                    Forward = bindVector(s.forward_bind, err);
                    Up = bindVector(s.up_bind, err);
                    // The bind target is used only when the target exists and target_bind is
                    // present; otherwise the float target is copied, even though position, forward
                    // and up came from the bind fields.
                    Target = s.exist_target && s.target_bind != null ? bindPoint(s.target_bind, err) : copy(s.target);
                }
                else
                {
                    Position = copy(s.position);
                    Forward = copy(s.forward);
                    Up = copy(s.up);
                    Target = copy(s.target);
                }
            }

            /// <summary>
            /// Passing null clears the target and sets IsExistTarget to false, so the two always
            /// change together here.
            /// </summary>
            public void SetTarget(Vector3 target)
            {
                Target = target;
                IsExistTarget = target != null;
            }

            /// <summary>
            /// Writes both the float fields and the bind fields from the same current values, with
            /// no inverse correction; use createWorldBind to get bind values in the bound scene.
            /// </summary>
            public SMarker.CameraTransform create()
            {
                var s = new SMarker.CameraTransform
                {
                    type = (SMarker.CameraTransform.CameraType)Type,
                    position = copy(Position),
                    forward = copy(Forward),
                    up = copy(Up),
                    fov = Fov,
                    viewToWorldScale = ViewToWorldScale,
                    exist_target = IsExistTarget,
                    target = copy(Target),
                    exist_bind = true,
                    forward_bind = copy(Forward),
                    up_bind = copy(Up),
                };
                // position_bind is left unset when Position is null, and target_bind is written
                // only for an existing, non-null target.
                if (Position != null) s.position_bind = Position.ToVector3d();
                if (IsExistTarget && Target != null) s.target_bind = Target.ToVector3d();
                return s;
            }

            public static bool IsEquals(SMarker.CameraTransform c0, SMarker.CameraTransform c1)
            {
                // Both messages are read with an invalid bind and version 0, so only their float
                // fields are compared. Two messages that differ only in position_bind compare
                // equal.
                return IsEquals(c0 != null ? new CameraTransform(false, null, 0, c0) : null, c1 != null ? new CameraTransform(false, null, 0, c1) : null);
            }

            /// <summary>The message with bind values in the bound scene when isBind (through the inverse of transform).</summary>
            public SMarker.CameraTransform createWorldBind(bool isBind, Transform_d transform)
            {
                // With isBind false or a null transform, the result is exactly create(). Otherwise
                // the float fields stay as create() wrote them and only the bind fields are
                // replaced.
                var s = create();
                if (isBind && transform != null)
                {
                    if (Position != null) s.position_bind = transform.TransformPointInv(Position.ToVector3d());
                    if (Forward != null) s.forward_bind = transform.TransformVectorInv(Forward);
                    if (Up != null) s.up_bind = transform.TransformVectorInv(Up);
                    if (IsExistTarget && Target != null) s.target_bind = transform.TransformPointInv(Target.ToVector3d());
                }
                return s;
            }

            /// <summary>
            /// Type and the target flag must match exactly. Fov and scale may each differ by up to
            /// 1e-4, so 60 and 60.00005 are equal. Vectors are compared with the same tolerance
            /// through Vector3.IsEquals.
            /// </summary>
            public static bool IsEquals(CameraTransform c0, CameraTransform c1)
            {
                if (c0 == null || c1 == null) return c0 == c1;
                const double EPS = 1e-4;
                return c0.Type == c1.Type && c0.IsExistTarget == c1.IsExistTarget
                    && Math.Abs(c0.Fov - c1.Fov) <= EPS && Math.Abs(c0.ViewToWorldScale - c1.ViewToWorldScale) <= EPS
                    && Vector3.IsEquals(c0.Position, c1.Position, EPS) && Vector3.IsEquals(c0.Forward, c1.Forward, EPS)
                    && Vector3.IsEquals(c0.Up, c1.Up, EPS) && Vector3.IsEquals(c0.Target, c1.Target, EPS);
            }
        }

        /// <summary>
        /// Holds the snapshot's image streams and metadata. The streams are held by reference, so
        /// the part and any message built from it use the same Stream objects.
        /// </summary>
        public class Snapshot
        {
            /// <summary>
            /// A struct, so Links is never null. A snapshot built from explicit values has both
            /// link strings null.
            /// </summary>
            public struct LinksStruct
            {
                public string Original { get; set; }
                public string Small { get; set; }
            }

            public string Filename { get; set; }
            public int sub_markups_type { get; set; }
            public Stream Data_original;
            public Stream Data_small;
            public string MimeType;
            public LinksStruct Links;

            /// <summary>
            /// MimeType and Links keep their defaults here. They are filled only by the constructor
            /// that reads a message.
            /// </summary>
            public Snapshot(string filename, Stream data_original, Stream data_small, int sub_markups_type)
            {
                Filename = filename;
                Data_original = data_original;
                Data_small = data_small;
                this.sub_markups_type = sub_markups_type;
            }

            /// <summary>
            /// Reads s.links directly, so s must not be null; New is the entry point that handles a
            /// null message.
            /// </summary>
            public Snapshot(SMarker.Snapshot s)
            {
                Filename = s.filename;
                sub_markups_type = s.sub_markups_type;
                MimeType = s.data_mime_type;
                Links = new LinksStruct { Original = s.links.original, Small = s.links.small };
                // The streams are assigned, not copied, so reading one advances the position seen
                // by the other holders.
                Data_original = s.data_original;
                Data_small = s.data_small;
            }

            /// <summary>A snapshot for s, or null for none.</summary>
            public static Snapshot New(SMarker.Snapshot s)
            {
                return s == null ? null : new Snapshot(s);
            }

            /// <summary>
            /// The message gets the same Stream instances this snapshot holds.
            /// </summary>
            public SMarker.Snapshot create()
            {
                return new SMarker.Snapshot
                {
                    filename = Filename,
                    sub_markups_type = sub_markups_type,
                    data_mime_type = MimeType,
                    data_original = Data_original,
                    data_small = Data_small,
                    links = new SMarker.Snapshot.LinksStruct { original = Links.Original, small = Links.Small },
                };
            }

            /// <summary>With onlyMetaData the file name, kind and links are compared, not the image data.</summary>
            public static bool IsEquals(SMarker.Snapshot s0, SMarker.Snapshot s1, bool onlyMetaData)
            {
                // Without onlyMetaData the full comparison is left to SMarker.Snapshot.IsEquals.
                if (!onlyMetaData)
                    return SMarker.Snapshot.IsEquals(s0, s1);
                if (s0 == null || s1 == null) return s0 == s1;
                // MimeType is not part of the metadata comparison, so two snapshots that differ
                // only in MIME type are equal here.
                return string.Equals(s0.filename, s1.filename) && s0.sub_markups_type == s1.sub_markups_type
                    && string.Equals(s0.links.original, s1.links.original) && string.Equals(s0.links.small, s1.links.small);
            }
        }

        public partial class Selection
        {
            /// <summary>
            /// The lower-case properties hold the values and can be set; the capitalized ones only
            /// read them back.
            /// </summary>
            public string authoring_tool_id { get; set; }
            public long unique_evvirel_id { get; set; }
            public string AuthoringToolId { get { return authoring_tool_id; } }
            public long UniqueEvvirelId { get { return unique_evvirel_id; } }

            public Selection(string authoring_tool_id, long unique_evvirel_id)
            {
                this.authoring_tool_id = authoring_tool_id;
                this.unique_evvirel_id = unique_evvirel_id;
            }

            public Selection(SMarker.Selection s) : this(s.authoring_tool_id, s.unique_evvirel_id) { }

            public SMarker.Selection create()
            {
                return new SMarker.Selection { authoring_tool_id = authoring_tool_id, unique_evvirel_id = unique_evvirel_id };
            }

            /// <summary>
            /// The comparison is positional: the same selections in a different order are unequal.
            /// Each item must be non-null.
            /// </summary>
            public static bool IsEquals(List<SMarker.Selection> l0, List<SMarker.Selection> l1)
            {
                if (l0 == null || l1 == null) return l0 == l1;
                if (l0.Count != l1.Count) return false;
                for (int i = 0; i < l0.Count; i++)
                    if (l0[i].unique_evvirel_id != l1[i].unique_evvirel_id || !string.Equals(l0[i].authoring_tool_id, l1[i].authoring_tool_id))
                        return false;
                return true;
            }
        }

        public partial class Plane
        {
            public Vector3 Normal { get; set; }
            public float Dist { get; set; }

            public Plane(Vector3 normal, float dist)
            {
                Normal = normal;
                Dist = dist;
            }

            /// <summary>
            /// On the bind path the normal and distance are corrected together as one Plane3d, so
            /// the distance follows the moved plane rather than staying as stored.
            /// </summary>
            public Plane(bool isValidBind, Transform_d err, int version, SMarker.Plane sPlane)
            {
                if (useBind(isValidBind, version, sPlane.exist_bind))
                {
                    var p = new Plane3d { normal = sPlane.normal_bind.ToVector3d(), dist = sPlane.dist_bind };
                    if (err != null) p = err.TransformPlane(p);
                    Normal = p.normal.ToVector3();
                    // Narrowed to float after the double-precision correction.
                    Dist = (float)p.dist;
                }
                else
                {
                    Normal = copy(sPlane.normal);
                    Dist = sPlane.dist;
                }
            }

            /// <summary>
            /// The bind fields get the current float values with no inverse correction, and
            /// exist_bind is set to true.
            /// </summary>
            public SMarker.Plane create()
            {
                return new SMarker.Plane { normal = copy(Normal), dist = Dist, exist_bind = true, normal_bind = copy(Normal), dist_bind = Dist };
            }

            /// <summary>
            /// Compares only the float normal and distance, with tolerance 1e-5 and in list order;
            /// the bind fields are ignored.
            /// </summary>
            public static bool IsEquals(List<SMarker.Plane> l0, List<SMarker.Plane> l1)
            {
                if (l0 == null || l1 == null) return l0 == l1;
                if (l0.Count != l1.Count) return false;
                for (int i = 0; i < l0.Count; i++)
                    if (!Vector3.IsEquals(l0[i].normal, l1[i].normal, 1e-5) || Math.Abs(l0[i].dist - l1[i].dist) > 1e-5)
                        return false;
                return true;
            }
        }

        public class Line
        {
            public int Color { get; set; }
            public Vector3 Start { get; set; }
            public Vector3 End { get; set; }

            /// <summary>
            /// Stores the given vectors as they are; unlike the message constructor, it does not
            /// copy them.
            /// </summary>
            public Line(int color, Vector3 start, Vector3 end)
            {
                Color = color;
                Start = start;
                End = end;
            }

            public Line(SMarker.Line s) : this(s.color, copy(s.start), copy(s.end)) { }

            public SMarker.Line create()
            {
                return new SMarker.Line { color = Color, start = copy(Start), end = copy(End) };
            }

            /// <summary>
            /// Colors must match exactly, while endpoints may differ within 1e-5. Lines are matched
            /// by position in the list.
            /// </summary>
            public static bool IsEquals(List<SMarker.Line> l0, List<SMarker.Line> l1)
            {
                if (l0 == null || l1 == null) return l0 == l1;
                if (l0.Count != l1.Count) return false;
                for (int i = 0; i < l0.Count; i++)
                    if (l0[i].color != l1[i].color || !Vector3.IsEquals(l0[i].start, l1[i].start, 1e-5) || !Vector3.IsEquals(l0[i].end, l1[i].end, 1e-5))
                        return false;
                return true;
            }
        }

        /// <summary>A drawn markup; the shape data is the SMarker message's.</summary>
        public class Markup
        {
            /// <summary>
            /// The message object itself, shared with whoever supplied it.
            /// </summary>
            public SMarker.Markup data;

            public Markup(SMarker.Markup s) { data = s; }

            /// <summary>
            /// Returns the held instance, so changes made to the returned message also change this
            /// markup.
            /// </summary>
            public SMarker.Markup create() { return data; }

            /// <summary>
            /// A null list gives null rather than an empty list. Order is kept, and every element
            /// is wrapped.
            /// </summary>
            public static List<Markup> From(List<SMarker.Markup> list)
            {
                if (list == null) return null;
                var res = new List<Markup>(list.Count);
                foreach (var m in list) res.Add(new Markup(m));
                return res;
            }

            /// <summary>
            /// The reverse of From: a null list gives null, and each markup gives back its own
            /// message instance.
            /// </summary>
            public static List<SMarker.Markup> Create(List<Markup> list)
            {
                if (list == null) return null;
                var res = new List<SMarker.Markup>(list.Count);
                foreach (var m in list) res.Add(m.create());
                return res;
            }
        }

        public partial class Sheet
        {
            public SMarker.Sheet data;
            public bool Is3d { get { return data.is3d; } }

            /// <summary>
            /// Keeps the caller's message and overwrites its position3d in place. The caller's
            /// message therefore holds the corrected position afterwards.
            /// </summary>
            public Sheet(bool isValidBind, Transform_d err, int version, SMarker.Sheet sSheet)
            {
                data = sSheet;
                // A bind position is needed as well as useBind, so exist_bind without
                // position3d_bind leaves position3d unchanged.
                if (useBind(isValidBind, version, sSheet.exist_bind) && sSheet.position3d_bind != null)
                    data.position3d = bindPoint(sSheet.position3d_bind, err);
            }

            /// <summary>
            /// Changes the held message before returning it: the bind position is refreshed from
            /// position3d and exist_bind is set. When position3d is null, the existing bind fields
            /// stay as they were.
            /// </summary>
            public SMarker.Sheet create()
            {
                if (data.position3d != null)
                {
                    data.position3d_bind = data.position3d.ToVector3d();
                    data.exist_bind = true;
                }
                return data;
            }
        }

        public partial class CompareSheet
        {
            public SMarker.CompareSheet data;
            public CompareSheet(SMarker.CompareSheet s) { data = s; }
            /// <summary>
            /// Returns the held message itself, not a copy.
            /// </summary>
            public SMarker.CompareSheet create() { return data; }
        }

        public partial class VisSelect
        {
            public SMarker.VisSelect data;
            public VisSelect(SMarker.VisSelect s) { data = s; }
            /// <summary>
            /// Returns a clone, so the caller can change the message without affecting this part.
            /// </summary>
            public SMarker.VisSelect create() { return data.clone(); }
        }

        public partial class ColorSelect
        {
            public SMarker.ColorSelect data;
            public ColorSelect(SMarker.ColorSelect s) { data = s; }
            public SMarker.ColorSelect create() { return data.clone(); }
        }

        public partial class PhaseSelect
        {
            public SMarker.PhaseSelect data;
            public PhaseSelect(SMarker.PhaseSelect s) { data = s; }
            public SMarker.PhaseSelect create() { return data.clone(); }
        }

        public class Pin
        {
            public SMarker.Pin data;
            public Pin(SMarker.Pin s) { data = s; }
            /// <summary>
            /// Builds a fresh message from the values, so no message needs to exist beforehand.
            /// </summary>
            public Pin(bool visibility, float scale, int index) { data = new SMarker.Pin { visibility = visibility, scale = scale, index = index }; }
            public bool Visibility { get { return data.visibility; } }
            public float Scale { get { return data.scale; } }
            public int Index { get { return data.index; } }
            /// <summary>
            /// A clone, as with the selection parts, so the held data stays unchanged.
            /// </summary>
            public SMarker.Pin create() { return data.clone(); }
        }

        public partial class Procore
        {
            public string id { get { return data.id; } }
            public SMarker.Procore data;
            public Procore(SMarker.Procore s) { data = s; }
            /// <summary>
            /// Returns the held message itself, so changes to it show through id and the other
            /// accessors.
            /// </summary>
            public SMarker.Procore create() { return data; }
        }

        /// <summary>A link of the issue to a file of a connected service (Box, Procore, Forge).</summary>
        public partial class ZENROVEXLink : ralveto.Project.ZENROVEXLink
        {
            /// <summary>
            /// Copies each message field into the inherited link properties, so later changes to
            /// the message do not reach this link.
            /// </summary>
            public ZENROVEXLink(SMarker.ZENROVEXLink s)
            {
                Provider = s.provider;
                FileId = s.file_id;
                Name = s.name;
                Url = s.url;
                CompanyId = s.company_id;
                ProjectId = s.project_id;
                VersionId = s.version_id;
            }
        }

        public class ZENROVEXLinks
        {
            /// <summary>
            /// Initialized here, so items is never null even when the message has no items.
            /// </summary>
            public List<ZENROVEXLink> items = new List<ZENROVEXLink>();

            /// <summary>
            /// s itself must not be null. A null item list leaves items empty.
            /// </summary>
            public ZENROVEXLinks(SMarker.ZENROVEXLinks s)
            {
                if (s.items != null)
                    foreach (var l in s.items) items.Add(new ZENROVEXLink(l));
            }

            public SMarker.ZENROVEXLinks create()
            {
                // Pre-sized to the item count, and items are written in the same order.
                var res = new SMarker.ZENROVEXLinks { items = new List<SMarker.ZENROVEXLink>(items.Count) };
                foreach (var l in items) res.items.Add(l.create());
                return res;
            }
        }

        /// <summary>The clash properties an issue list is grouped by (slots of the clash property tables).</summary>
        public enum ClashProp { discipline, category, level, src, test, gridx, gridy, Discipline = discipline, Category = category, Level = level, Source = src, SourceFile = src, Test = test, GridX = gridx, GridY = gridy }

        /// <summary>
        /// A clash as read from its message: the clash's own fields plus its items, each wrapping
        /// the item message.
        /// </summary>
        public class Clash
        {
            public enum NavisworksClashStatus { mult = -1, New = 0, Active = 1, Reviewed = 2, Approved = 3, Resolved = 4 }
            public enum Version { None = 0, ClashDetectiveV1 = 1, ClashDetectiveV2 = 2 }

            /// <summary>The number of ClashProp slots.</summary>
            public const int numClashProps = 7;

            public string Name { get; set; }
            public string Test { get; set; }
            public string Group { get; set; }
            public string guid { get; set; }
            public string test_guid { get; set; }
            public NavisworksClashStatus navisworks_status { get; set; }
            public Version version { get; set; }
            public string assigned { get; set; }
            public List<ClashItem> Items { get; set; }

            /// <summary>
            /// The integer status and version are cast without a range check, so values outside the
            /// named members are kept as plain numbers.
            /// </summary>
            public Clash(SMarker.Clash s)
            {
                Name = s.name;
                Test = s.test;
                Group = s.group;
                guid = s.guid;
                test_guid = s.test_guid;
                navisworks_status = (NavisworksClashStatus)s.navisworks_status;
                version = (Version)s.version;
                assigned = s.assigned;
                // Items is never null after construction; a message without items gives an empty
                // list.
                Items = new List<ClashItem>();
                if (s.items != null)
                    foreach (var i in s.items) Items.Add(new ClashItem(i));
            }

            /// <summary>
            /// Items are added as their held messages, so the new message shares its ClashItem
            /// instances with this clash.
            /// </summary>
            public SMarker.Clash create()
            {
                var s = new SMarker.Clash
                {
                    name = Name, test = Test, group = Group, guid = guid, test_guid = test_guid,
                    navisworks_status = (int)navisworks_status, version = (int)version, assigned = assigned,
                    items = new List<SMarker.ClashItem>(),
                };
                foreach (var i in Items) s.items.Add(i.data);
                return s;
            }

            /// <summary>With onlyStatus the identity, status and assignee are compared, not the items.</summary>
            public static bool IsEquals(Clash c0, Clash c1, bool onlyStatus)
            {
                // Identity, status and assignee are checked first because onlyStatus stops right
                // after them.
                if (c0 == null || c1 == null) return c0 == c1;
                if (!string.Equals(c0.guid, c1.guid) || !string.Equals(c0.test_guid, c1.test_guid)
                    || c0.navisworks_status != c1.navisworks_status || !string.Equals(c0.assigned, c1.assigned))
                    return false;
                if (onlyStatus) return true;
                // Group and version never take part in the comparison.
                if (!string.Equals(c0.Name, c1.Name) || !string.Equals(c0.Test, c1.Test) || c0.Items.Count != c1.Items.Count)
                    return false;
                // Items are matched by guid at the same position, so a reordered item list is
                // unequal.
                for (int i = 0; i < c0.Items.Count; i++)
                    if (!string.Equals(c0.Items[i].data.guid, c1.Items[i].data.guid))
                        return false;
                return true;
            }

            /// <summary>The value of a clash property, taken from the first item.</summary>
            public string GetProp(ClashProp prop)
            {
                // The test name comes from the clash itself, so it is returned even when there are
                // no items.
                if (prop == ClashProp.test) return Test;
                // With no items, every property other than test is null.
                if (Items.Count == 0) return null;
                var i = Items[0].data;
                switch (prop)
                {
                    // The discipline is an integer shown in decimal, for example 3 gives "3".
                    case ClashProp.discipline: return i.discipline0.ToString();
                    case ClashProp.category: return i.category0;
                    case ClashProp.level: return i.level;
                    case ClashProp.src: return i.src0;
                    case ClashProp.gridx: return i.grid1;
                    // Covers gridy and also any value outside the named members; the aliases share
                    // the values of the lower-case names.
                    default: return i.grid2;
                }
            }
        }

        public partial class ClashItem
        {
            /// <summary>
            /// Wraps the item message; the properties below read it directly, so changes to the
            /// message show through them.
            /// </summary>
            public SMarker.ClashItem data;
            public ClashItem(SMarker.ClashItem s) { data = s; }
            public string AuthoringToolId0 { get { return data.authoring_tool_id0; } }
            public string AuthoringToolId1 { get { return data.authoring_tool_id1; } }
            public string Guid { get { return data.guid; } }
            public string Name { get { return data.name; } }
            public Vector3 Center { get { return data.center; } }
            public float Distance { get { return data.distance; } }
            public string Src0 { get { return data.src0; } }
            public string Src1 { get { return data.src1; } }
            public string Category0 { get { return data.category0; } }
            public string Category1 { get { return data.category1; } }
            public int Discipline0 { get { return data.discipline0; } }
            public int Discipline1 { get { return data.discipline1; } }
            public string Level { get { return data.level; } }
            public string Grid1 { get { return data.grid1; } }
            public string Grid2 { get { return data.grid2; } }
        }
    }
}
