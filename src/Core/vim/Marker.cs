/*
 * Keeps one issue as plain properties: identity and times, the editable fields (title, status,
 * assignee, watchers, tags and more) and the view (camera, snapshot, selections, cuts, sheet and
 * the selection states). Every constructor chains to the parameterless one, which gives a fresh
 * GUID, one UTC instant for Created and Updated, and an empty comment list; the SMarker
 * constructors then replace these and merge the rest through from(). The _set methods store a
 * value from a change record and advance Updated only forward through touch. Tags and Watchers
 * each have a HashSet mirror that must be rebuilt whenever the list changes in place.
 */
using System;
using System.Collections.Generic;

namespace vim
{
    /// <summary>
    /// An issue as the applications work with it: the current state of an SMarker, in local
    /// coordinates, with its comments in order. MarkerAPI keeps one per issue of the open project,
    /// create() gives the SMarker to store or send, from() merges an SMarker back in.
    /// </summary>
    public partial class Marker
    {
        /// <summary>The same bits as SMarker.Field.</summary>
        [Flags]
        public enum Field
        {
            /// <summary>
            /// Zero, so a mask with no bits tests equal to None; the other values are taken from
            /// SMarker.Field, so a cast between the two enums keeps every bit.
            /// </summary>
            None = 0,
            Header = SMarker.Field.Header,
            Reporter = SMarker.Field.Reporter,
            Lines = SMarker.Field.Lines,
            Title = SMarker.Field.Title,
            Status = SMarker.Field.Status,
            Assigned = SMarker.Field.Assigned,
            /// <summary>
            /// Mapped to the member spelled WatcherS in SMarker.Field.
            /// </summary>
            Watchers = SMarker.Field.WatcherS,
            Visibility = SMarker.Field.Visibility,
            Tags = SMarker.Field.Tags,
            Deadline = SMarker.Field.Deadline,
            Markups = SMarker.Field.Markups,
            Camera = SMarker.Field.Camera,
            Snapshot = SMarker.Field.Snapshot,
            /// <summary>The snapshot's metadata (its file and links); the same bit as Snapshot.</summary>
            MetaData = SMarker.Field.Snapshot,
            Selections = SMarker.Field.Selections,
            Sectioncuts = SMarker.Field.Sectioncuts,
            Sheet = SMarker.Field.Sheet,
            Clash = SMarker.Field.Clash,
            VisSelect = SMarker.Field.VisSelect,
            ColorSelect = SMarker.Field.ColorSelect,
            PhaseSelect = SMarker.Field.PhaseSelect,
            Priority = SMarker.Field.Priority,
            Bind3d = SMarker.Field.Bind3d,
            InternalProperties = SMarker.Field.InternalProperties,
            StampColor = SMarker.Field.StampColor,
            StampAbbr = SMarker.Field.StampAbbr,
            StampScale = SMarker.Field.StampScale,
            Procore = SMarker.Field.Procore,
            Pin = SMarker.Field.Pin,
            ZENROVEXLinks = SMarker.Field.ZENROVEXLinks,
            CompareSheet = SMarker.Field.CompareSheet,
            // The viewer's names of the same bits.
            NONE = None, TITLE = Title, Name = Title, NAME = Title, CAPTION = Title, TASK = Header, STATUS = Status, TAGS = Tags,
            /// <summary>
            /// Aliases share their target's bit, so pin1 tests Sheet while pin2 tests Pin;
            /// Enum.ToString on such a value may return any of the names sharing it.
            /// </summary>
            markup = Markups, stamp_type = StampAbbr, sheet = Sheet, ImpactSheets = Sheet, pin1 = Sheet, pin2 = Pin,
            /// <summary>
            /// position3d, forward3d and camTransform all equal Camera, so a change flagged under
            /// any of them is a Camera change.
            /// </summary>
            position3d = Camera, forward3d = Camera, camTransform = Camera, bindcam = Bind3d, pinnedBinding = Bind3d,
            section_cuts = Sectioncuts, zenrovex_links = ZENROVEXLinks,
        }

        /// <summary>The same values as SMarker.StatusEnum.</summary>
        public enum StatusEnum { Open, InProgress, Solved, Closed, Deleted, OPEN = Open, INPROGRESS = InProgress, SOLVED = Solved, InReview = InProgress, CLOSED = Closed, Close = Closed, CLOSE = Closed }

        /// <summary>The same values as SMarker.PriorityEnum.</summary>
        public enum PriorityEnum { None, Trivial, Minor, Major, Critical, Blocker }

        /// <summary>The same values as SMarker.VisibilityEnum.</summary>
        public enum VisibilityEnum { All, Watchers, Public = All, PUBLIC = All, Visible = All, Private = Watchers, PRIVATE = Watchers }

        /// <summary>The role a user has towards an issue, for the permission checks.</summary>
        public enum PermissionRole { User, Author, Assigned, OWNER_ONLY = Author }

        /// <summary>
        /// Operations whose rights SPermissions decides: the same numbers as vim.Permissions (the
        /// index into SPermissions.ops), with the names the callers use for some of them.
        /// </summary>
        public enum OP
        {
            /// <summary>
            /// The aliases further down point back to these members, so a new operation must be
            /// added here first, with its value from Permissions.
            /// </summary>
            CreateMarker = Permissions.CreateMarker,
            CreateTag = Permissions.CreateTag,
            CreateComment = Permissions.CreateComment,
            DeleteMarker = Permissions.DeleteMarker,
            ChangeReporter = Permissions.ChangeReporter,
            ChangeTitle = Permissions.ChangeTitle,
            ChangeStatus = Permissions.ChangeStatus,
            ChangePriority = Permissions.ChangePriority,
            ChangeAssigned = Permissions.ChangeAssigned,
            ChangeWatchers = Permissions.ChangeWatchers,
            WatchMarker = Permissions.WatchMarker,
            ChangeVisibility = Permissions.ChangeVisibility,
            ChangeTags = Permissions.ChangeTags,
            ChangeDeadline = Permissions.ChangeDeadline,
            ChangeMarkup = Permissions.ChangeMarkup,
            CloseIssue = Permissions.CloseIssue,
            Edit3d = Permissions.Edit3d,
            Append3d = Permissions.Append3d,
            Edit2d = Permissions.Edit2d,
            Append2d = Permissions.Append2d,
            ChangeVideotrack = Permissions.ChangeVideotrack,
            ChangeViewpoints = Permissions.ChangeViewpoints,
            ViewPublicIssue = Permissions.ViewPublicIssue,
            ManageProjectRights = Permissions.ManageProjectRights,
            RevertProjectToOlderRevision = Permissions.RevertProjectToOlderRevision,
            ChangeProjectOwner = Permissions.ChangeProjectOwner,
            CreateProject = Permissions.CreateProject,
            DeleteProject = Permissions.DeleteProject,
            InviteNewLicenseMember = Permissions.InviteNewLicenseMember,
            ChangeGuest = Permissions.ChangeGuest,
            ChangeCollaborator = Permissions.ChangeCollaborator,
            ChangeContentCreator = Permissions.ChangeContentCreator,
            ChangeAdministrate = Permissions.ChangeAdministrate,
            ChangeSuperAdministrate = Permissions.ChangeSuperAdministrate,
            ChangeMetadata = Permissions.ChangeMetadata,
            ControlSyncVimed = Permissions.ControlSyncVimed,
            ArchiveProject = Permissions.ArchiveProject,
            ManageIssueTagsAcrossProject = Permissions.ManageIssueTagsAcrossProject,
            ChangeCamera = Permissions.ChangeCamera,
            ChangeSelections = Permissions.ChangeSelections,
            ChangeSectioncuts = Permissions.ChangeSectioncuts,
            ChangeClash = Permissions.ChangeClash,
            ChangeVisibilitySelection = Permissions.ChangeVisibilitySelection,
            ChangePhaseSelection = Permissions.ChangePhaseSelection,
            ChangeColorSelection = Permissions.ChangeColorSelection,
            ChangeSheet = Permissions.ChangeSheet,
            ManageIssueFilterSet = Permissions.ManageIssueFilterSet,
            ManageExportSheetsToPdf = Permissions.ManageExportSheetsToPdf,
            ManageExportProjectToExe = Permissions.ManageExportProjectToExe,
            ChangeInternalProperties = Permissions.ChangeInternalProperties,
            EditIssueStampColor = Permissions.EditIssueStampColor,
            EditIssueStampAbbr = Permissions.EditIssueStampAbbr,
            EditIssueStampScale = Permissions.EditIssueStampScale,
            ManageIssuePreset = Permissions.ManageIssuePreset,
            AttachProjectToProcore = Permissions.AttachProjectToProcore,
            AttachIssueToProcore = Permissions.AttachIssueToProcore,
            DetachIssueFromProcore = Permissions.DetachIssueFromProcore,
            DetachProjectFromProcore = Permissions.DetachProjectFromProcore,
            EditIssuePin = Permissions.EditIssuePin,
            ChangeProjectConnectionToProcore = Permissions.ChangeProjectConnectionToProcore,
            AttachProjectToBox = Permissions.AttachProjectToBox,
            DetachProjectFromBox = Permissions.DetachProjectFromBox,
            ChangeConnectedShortcutsToExternalService = Permissions.ChangeConnectedShortcutsToExternalService,
            AttachZENROVEXLink = Permissions.AttachZENROVEXLink,
            DetachZENROVEXLink = Permissions.DetachZENROVEXLink,
            AttachProjectToForge = Permissions.AttachProjectToForge,
            DetachProjectFromForge = Permissions.DetachProjectFromForge,
            /// <summary>
            /// EditStatus and the names after it add no new numbers; because each equals a member
            /// above, a switch over OP cannot have a case for both an alias and its target, as C#
            /// rejects duplicate case labels.
            /// </summary>
            EditStatus = ChangeStatus,
            EditIAmWathcher = WatchMarker,
            EditWatchers = ChangeWatchers,
            EditMarkup = ChangeMarkup,
            EditTags = ChangeTags,
            EditDecides = ChangeAssigned,
            EditViewpoints = ChangeViewpoints,
            EditVideotracks = ChangeVideotrack,
            // 029 BelbevikProject's rights of a commit: metadata (title, home view, thumbnail), tracks, views, 2D, 3D.
            PROJECT_ZENROVEX_THUMBNAIL = ChangeMetadata, VIEWER_USER_ENTRY_SKY = ChangeVideotrack,
            VIEWER_USER_ENTRY_WATERMARK = ChangeViewpoints, VIEWER_VIMSCRIPT = Edit2d, VIEWER_AVATAR = Edit3d,
            ExportSheetsToPdf = ManageExportSheetsToPdf,
            ExportProjectToExe = ManageExportProjectToExe,
            ChangeSelection = ChangeSelections,
            ExternalLinksChanged = ChangeConnectedShortcutsToExternalService,
            /// <summary>
            /// ExternalLinksChanged and ExternalLinksDeleted are one value, so the same right
            /// governs both.
            /// </summary>
            ExternalLinksDeleted = ChangeConnectedShortcutsToExternalService,
            box_attach_project = AttachProjectToBox,
            box_detach_project = DetachProjectFromBox,
            box_change_shortcut_project = ChangeConnectedShortcutsToExternalService,
            MARKER_OP_SCENE_VISIBILITY = ChangeVisibilitySelection,
            change_status = ChangeStatus,
            changeStatus = ChangeStatus,
            assigneeChange = ChangeAssigned,
            assignedToMeched = WatchMarker,
            required_sync = ChangeClash,
            clashMatrixWrite = ChangeClash,
            voiceWrite = CreateComment,
            CreateMarkerView = CreateMarker,
            // The viewer's names of the same operations.
            CREATE = CreateMarker, MARKER_CREATE_NEW_MARKER = CreateMarker, ENTITY_TAG_CREATE_NEW_TAG = CreateTag,
            DELETE = DeleteMarker, REMOVE = DeleteMarker, CLOSE = CloseIssue,
            CHANGE = ChangeTitle, EDIT_TITLE = ChangeTitle, Reporter = ChangeReporter,
            STATUS = ChangeStatus, CHANGE_STATUS = ChangeStatus, PRIORITY = ChangePriority,
            /// <summary>
            /// AddWatcher and Unwatch both equal WatchMarker, so a single right covers watching and
            /// unwatching.
            /// </summary>
            Assignee = ChangeAssigned, EDIT_ASSIGNEE = ChangeAssigned, AddWatcher = WatchMarker, Unwatch = WatchMarker,
            SetAccess = ChangeVisibility, Tag = ChangeTags, CHANGE_TAGS = ChangeTags, EDIT_TAGS = ChangeTags,
            Deadline = ChangeDeadline, EDIT_DEADLINE = ChangeDeadline,
            MARKUP = ChangeMarkup, MODIFY = ChangeMarkup, UPDATE = ChangeMarkup, EDIT_BODY = ChangeMarkup,
            EDIT_POINT = EditIssuePin, EDIT_TYPE = EditIssueStampAbbr,
            APPEND_2D_ISSUES = Append2d, EDIT_2D_ISSUES = Edit2d,
            CAMERAS_CH = ChangeViewpoints, CAMERAS_OPEN = ChangeViewpoints,
            /// <summary>
            /// These two names are checked as the right to view public issues.
            /// </summary>
            MARKER_MAP_VIEW = ViewPublicIssue, revision006_6_photo_version_annotation = ViewPublicIssue,
            SHARE_PROJECT = ManageProjectRights, PROJECT_EDIT_SHARING = ManageProjectRights, CHANGE_PROJ_OWNER = ChangeProjectOwner,
            ProjectSync = ControlSyncVimed, BackCadByHeroes = ControlSyncVimed, UploadSublimeBoard = ControlSyncVimed,
            NEW_SME_DATA = ManageExportProjectToExe, EXPORT_CAMERA_MARKER = ManageExportSheetsToPdf,
            MARKER_STAMPS_MANAGE = ManageIssuePreset, MARKER_MANAGE_BUILDING_ISSUE_TAGS = ManageIssueTagsAcrossProject,
            INTEGRATION_PROCORE_ATTACH_PROJECT = AttachProjectToProcore, INTEGRATION_PROCORE_DETACH_PROJECT = DetachProjectFromProcore,
            INTEGRATION_FORGE_ATTACH_PROJECT = AttachProjectToForge, INTEGRATION_FORGE_DETACH_PROJECT = DetachProjectFromForge,
            INTEGRATION_BOX_ATTACH_FOLDER = AttachProjectToBox, INTEGRATION_BOX_MANAGE_BUTTON = ChangeConnectedShortcutsToExternalService,
            INTEGRATION_BOX_MODIFY_ALLOW_UPLOAD = ChangeConnectedShortcutsToExternalService,
        }


        #region data

        /// <summary>
        /// Set to a new Guid by the parameterless constructor, then replaced by the constructors
        /// that take a guid or an SMarker.
        /// </summary>
        public Guid GUID { get; set; }
        public int Id { get; set; }
        public string Author { get; set; }
        /// <summary>
        /// In UTC; the SMarker constructor overwrites it with s.created before merging.
        /// </summary>
        public DateTime Created { get; set; }
        /// <summary>The time of the last change known for the issue.</summary>
        public DateTime Updated { get; set; }
        /// <summary>
        /// The view constructor sets it to CurrentVersion.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// The view constructor starts it equal to Author; after that the two can differ.
        /// </summary>
        public string Reporter { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A new Marker has Open, the enum's zero value, until a value is set.
        /// </summary>
        public StatusEnum Status { get; set; }
        public DateTime t_Status { get; set; }
        /// <summary>
        /// Defaults to None, the zero value.
        /// </summary>
        public PriorityEnum Priority { get; set; }
        public string Assigned { get; set; }
        /// <summary>
        /// Backing field; only assignment through Watchers rebuilds watchersSet, not Add or Remove
        /// on the list.
        /// </summary>
        List<string> watchers;
        /// <summary>Setting the list refreshes watchersSet; after changing it in place call updateWatchersSet.</summary>
        public List<string> Watchers { get { return watchers; } set { watchers = value; updateWatchersSet(); } }
        /// <summary>
        /// Defaults to All, the zero value, so a new issue is public until changed; isAvailable
        /// reads this.
        /// </summary>
        public VisibilityEnum Visibility { get; set; }
        List<string> tags;
        /// <summary>Setting the list refreshes tagsSet; after changing it in place call updateTagsSet.</summary>
        public List<string> Tags { get { return tags; } set { tags = value; updateTagsSet(); } }
        public DateTime Deadline { get; set; }
        public int StampColor { get; set; }
        public string StampAbbr { get; set; }
        public float StampScale { get; set; }

        public bool Unread { get; set; }
        /// <summary>
        /// MarkerAPI counts an issue toward the unread total only when this is above zero and the
        /// current user is its assignee or one of its watchers.
        /// </summary>
        public int UnreadComments { get; set; }
        public int LastOrderComments { get; set; }
        public int LastRequestOrderComments { get; set; }

        public CameraTransform Camera { get; set; }
        /// <summary>
        /// Paired with t_snapshot; clearSnapshot resets that time to DateTime.MinValue, and the
        /// view constructor stamps it with Created only when a snapshot is given.
        /// </summary>
        public Snapshot snapshot;
        public DateTime t_snapshot;
        public List<Selection> Selections { get; set; }
        public List<Plane> Sectioncuts { get; set; }
        public List<Line> Lines { get; set; }
        public List<Markup> Markups { get; set; }
        public Guid markups_comment_GUID;
        public Sheet sheet;
        public CompareSheet compare_sheet;
        public Clash clash;
        public VisSelect visSelect;
        public ColorSelect colorSelect;
        public PhaseSelect phaseSelect;
        public Bind3d bind3d;
        /// <summary>
        /// Stays null until the first InternalPropertySet; the readers treat null as having no
        /// properties.
        /// </summary>
        public SMarker.InternalProperties internal_properties;
        public DateTime t_internal_properties;
        public Procore procore;
        public Pin pin;
        public ZENROVEXLinks zenrovex_links;

        /// <summary>The comments in the order they are shown.</summary>
        public List<Comment> orderComments;
        /// <summary>
        /// Returns the same list object as orderComments, not a copy, so changes made through it
        /// change the issue.
        /// </summary>
        public List<Comment> Comments { get { return orderComments; } }

        /// <summary>False while a change of the issue waits in the operation log.</summary>
        public bool isPosted;
        /// <summary>The fields still being uploaded.</summary>
        public Field UploadingFields { get; set; }
        /// <summary>Free for the caller: a view or a pairing of the issue.</summary>
        public object data;

        /// <summary>Tags and watchers as sets, rebuilt by updateTagsSet and updateWatchersSet.</summary>
        public HashSet<string> tagsSet = new HashSet<string>();
        /// <summary>
        /// Both sets start empty, so lookups work before any list is assigned; the update methods
        /// replace the set object instead of clearing it.
        /// </summary>
        public HashSet<string> watchersSet = new HashSet<string>();

        #endregion

        #region life

        /// <summary>
        /// Every other constructor chains here, directly or through the guid constructor.
        /// </summary>
        public Marker()
        {
            GUID = Guid.NewGuid();
            // One DateTime.UtcNow value is read and given to both properties, so Created and
            // Updated start equal.
            Created = Updated = DateTime.UtcNow;
            // Starts as an empty list, not null, although getComment and MarkerAPI still check for
            // null.
            orderComments = new List<Comment>();
        }

        /// <summary>A new issue by author, with its view: camera, snapshot, selections, cuts and sheet.</summary>
        public Marker(string author, Bind binding, CameraTransform camera, Snapshot snapshot, List<Selection> selections,
            List<Plane> sectioncuts, Sheet sheet, List<Line> lines, List<Markup> markups)
            : this(Guid.NewGuid(), author, binding, camera, snapshot, selections, sectioncuts, sheet, lines, markups)
        {
        }

        /// <summary>
        /// The lists are stored as passed, not copied, so the caller's list objects become the
        /// issue's own.
        /// </summary>
        public Marker(Guid guid, string author, Bind binding, CameraTransform camera, Snapshot snapshot, List<Selection> selections,
            List<Plane> sectioncuts, Sheet sheet, List<Line> lines, List<Markup> markups) : this()
        {
            GUID = guid;
            Author = author;
            Reporter = author;
            Camera = camera;
            this.snapshot = snapshot;
            // Only a given snapshot gets a time, and that time is Created from the chained
            // constructor.
            if (snapshot != null) t_snapshot = Created;
            Selections = selections;
            Sectioncuts = sectioncuts;
            this.sheet = sheet;
            Lines = lines;
            Markups = markups;
            // Only the bind3d part of the binding is kept; a null binding, or one without bind3d,
            // leaves bind3d null.
            if (binding != null && binding.bind3d != null) bind3d = binding.bind3d;
            Version = CurrentVersion;
        }

        /// <summary>
        /// Passes false, false, true, true: both out_ flags off and both comment flags on, the
        /// opposite of the case the next summary describes, where the comments of s stay out.
        /// </summary>
        public Marker(SMarker s) : this(s, false, false, true, true)
        {
        }

        /// <summary>
        /// An issue built from s; the flags are those of from(): with isReplaceComments or
        /// updateComments false for both, the comments of s stay out (import and the server
        /// answers add them one by one afterwards, replaying their changes).
        /// </summary>
        public Marker(SMarker s, bool out_noSaveSnapshot, bool out_noCommitTransaction, bool isReplaceComments, bool updateComments)
            : this()
        {
            // The fresh GUID and time from Marker() are replaced by those of s before from()
            // merges the rest of s into this issue.
            GUID = s.GUID;
            Created = s.created;
            from(s, out_noSaveSnapshot, out_noCommitTransaction, isReplaceComments, updateComments, false, true);
        }

        #endregion

        #region helpers

        /// <summary>Two lists with the same items in the same order; two nulls are equal, null and empty are not.</summary>
        public static bool IsEquals(List<string> l0, List<string> l1)
        {
            // With either one null this is a reference comparison, true only when both are null;
            // null against an empty list gives false.
            if (l0 == null || l1 == null)
                return l0 == l1;
            // For example, [a, b] against [a, b] gives true, [a, b] against [b, a] fails at index
            // 0, and lists of different lengths fail here.
            if (l0.Count != l1.Count)
                return false;
            // The static string.Equals compares ordinally, so "A" and "a" differ.
            for (int i = 0; i < l0.Count; i++)
                if (!string.Equals(l0[i], l1[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Builds a new set, so a caller still holding the old tagsSet sees stale contents;
        /// duplicates collapse, so [x, x, y] gives {x, y}, and null Tags gives an empty set.
        /// </summary>
        public void updateTagsSet()
        {
            tagsSet = Tags != null ? new HashSet<string>(Tags) : new HashSet<string>();
        }

        /// <summary>
        /// Same rule as updateTagsSet, applied to Watchers and watchersSet.
        /// </summary>
        public void updateWatchersSet()
        {
            watchersSet = Watchers != null ? new HashSet<string>(Watchers) : new HashSet<string>();
        }


        /// <summary>The issue came from a BCF topic.</summary>
        public bool IsBCF { get { Guid g; return InternalPropertyTryGet(SMarker.InternalProperties.BcfGuid, out g); } }

        /// <summary>
        /// With no internal_properties it returns false and value stays null.
        /// </summary>
        public bool InternalPropertyTryGet(string key, out string value)
        {
            value = null;
            return internal_properties != null && internal_properties.tryGet(key, out value);
        }

        /// <summary>
        /// With no internal_properties it returns false with Guid.Empty.
        /// </summary>
        public bool InternalPropertyTryGet(string key, out Guid value)
        {
            value = Guid.Empty;
            return internal_properties != null && internal_properties.tryGet(key, out value);
        }

        /// <summary>
        /// Creates the property store on first use; t_internal_properties moves to the current time
        /// only when set returns true.
        /// </summary>
        public void InternalPropertySet(string key, string value)
        {
            if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
            if (internal_properties.set(key, value)) t_internal_properties = DateTime.UtcNow;
        }

        public void InternalPropertySet(string key, Guid value)
        {
            if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
            if (internal_properties.set(key, value)) t_internal_properties = DateTime.UtcNow;
        }

        /// <summary>
        /// Converts each Selection with create() and keeps the order; null gives null and an empty
        /// list gives an empty list.
        /// </summary>
        public List<SMarker.Selection> getSelections()
        {
            if (Selections == null) return null;
            var list = new List<SMarker.Selection>(Selections.Count);
            foreach (var s in Selections) list.Add(s.create());
            return list;
        }

        /// <summary>
        /// Same conversion as getSelections, applied to the planes.
        /// </summary>
        public List<SMarker.Plane> getSectioncuts()
        {
            if (Sectioncuts == null) return null;
            var list = new List<SMarker.Plane>(Sectioncuts.Count);
            foreach (var p in Sectioncuts) list.Add(p.create());
            return list;
        }

        /// <summary>
        /// Linear search in display order; the first match wins, and null is returned when nothing
        /// matches or there is no list.
        /// </summary>
        public Comment getComment(Guid guid)
        {
            if (orderComments != null)
                foreach (var c in orderComments)
                    if (c.GUID == guid)
                        return c;
            return null;
        }

        /// <summary>
        /// DateTime.MinValue marks that there is no snapshot time; unlike _setSnapshot, Updated is
        /// left as it is.
        /// </summary>
        public void clearSnapshot()
        {
            snapshot = null;
            t_snapshot = DateTime.MinValue;
        }

        public void setSnapshot(Snapshot snapshot, DateTime t)
        {
            _setSnapshot(snapshot, t);
        }

        /// <summary>
        /// Unlike clearSnapshot, this records t and may advance Updated through touch.
        /// </summary>
        public void _setSnapshot(Snapshot snapshot, DateTime t)
        {
            this.snapshot = snapshot;
            t_snapshot = t;
            touch(t);
        }

        // The _set methods put a value taken from a change record (at time t) into the issue.
        public void _setCamera(CameraTransform camera, DateTime t) { Camera = camera; touch(t); }
        public void _setSelections(List<Selection> selections, DateTime t) { Selections = selections; touch(t); }
        public void _setSectioncuts(List<Plane> sectioncuts, DateTime t) { Sectioncuts = sectioncuts; touch(t); }
        public void _setLines(List<Line> lines, DateTime t) { Lines = lines; touch(t); }
        public void _setSheet(Sheet sheet, DateTime t) { this.sheet = sheet; touch(t); }
        public void _setClash(Clash clash, DateTime t) { this.clash = clash; touch(t); }
        public void _setVisSelect(VisSelect v, DateTime t) { visSelect = v; touch(t); }
        public void _setColorSelect(ColorSelect c, DateTime t) { colorSelect = c; touch(t); }
        public void _setPhaseSelect(PhaseSelect p, DateTime t) { phaseSelect = p; touch(t); }
        public void _setBind3d(Bind3d b, DateTime t) { bind3d = b; touch(t); }

        /// <summary>
        /// Keeps Updated from going back: with Updated at 10:05, a t of 10:00 is applied but leaves
        /// 10:05, while 10:07 moves it to 10:07.
        /// </summary>
        void touch(DateTime t)
        {
            if (t > Updated) Updated = t;
        }

        /// <summary>Adds the tags the issue lacks (at time t); true when one was added.</summary>
        public bool _addTags(List<string> tags, DateTime t)
        {
            // A null list changes nothing and does not create Tags.
            if (tags == null) return false;
            // Assigning through the property also rebuilds tagsSet.
            if (Tags == null) Tags = new List<string>();
            bool added = false;
            // Contains is a case-sensitive list scan, so "A" and "a" are both added; a tag
            // repeated in the input is added once, because the second check finds the first copy,
            // so [x, x] on empty Tags adds one x.
            foreach (var tag in tags)
                if (!Tags.Contains(tag)) { Tags.Add(tag); added = true; }
            // List.Add does not touch tagsSet, so the set is rebuilt once after the loop; Updated
            // moves only when something was added.
            if (added) { updateTagsSet(); touch(t); }
            return added;
        }

        /// <summary>
        /// Replaces visSelect outright with no timestamp and without touch, so Updated does not
        /// change; the Viewer2 overload casts its discipline enum to this int.
        /// </summary>
        public void SetVisSelect(int sceneVisibility, VisGroup group, int discipline)
        {
            visSelect = new VisSelect(new SMarker.VisSelect { sceneVisibility = sceneVisibility, group = group, discipline = discipline });
        }

        /// <summary>
        /// Like SetVisSelect, this replaces the value without a timestamp or touch.
        /// </summary>
        public void SetColorSelect(ColorGroup group)
        {
            colorSelect = new ColorSelect(new SMarker.ColorSelect { group = group });
        }

        /// <summary>
        /// Like SetVisSelect, this replaces the value without a timestamp or touch.
        /// </summary>
        public void SetPhaseSelect(int sceneState, string activeName, int filter)
        {
            phaseSelect = new PhaseSelect(new SMarker.PhaseSelect { sceneState = sceneState, activeName = activeName, filter = filter });
        }

        /// <summary>
        /// Whether the current user may see the issue: public issues when public viewing is
        /// allowed, otherwise its author, assignee and watchers; issues without an author are
        /// seen by everyone, and the project owner sees all.
        /// </summary>
        public bool isAvailable(bool IsEnableViewPublic, bool? isOwner = null)
        {
            // isOwner is nullable: only true grants access here, while false and null fall through
            // to the other checks.
            if (isOwner == true)
                return true;
            // Public visibility alone is not enough; the caller must also allow public viewing.
            if (Visibility == VisibilityEnum.All && IsEnableViewPublic)
                return true;
            // Null and empty authors are both treated as having no author.
            if (string.IsNullOrEmpty(Author))
                return true;
            // The comparisons with the current user's e-mail are ordinal and case-sensitive, while
            // MarkerAPI's unread count ignores case for the assignee.
            string user = UserInfo.CurrentUserEMail;
            if (string.Equals(Author, user) || string.Equals(Assigned, user))
                return true;
            // Searches the list rather than watchersSet, so in-place changes count even before
            // updateWatchersSet runs; for example, a private issue by a@x with b@x among the
            // watchers is visible to b@x, and a null list hides it.
            return Watchers != null && Watchers.Contains(user);
        }

        #endregion
    }
}
