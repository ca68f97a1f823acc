using System;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
    /// <summary>The part of Marker that works with MarkerAPI: the change diff, binds and the comment sync state.</summary>
    public partial class Marker
    {
        /// <summary>The issue list of the open project, shared by every caller.</summary>
        public static readonly MarkerAPI api = new MarkerAPI();

        /// <summary>A comment sync of this issue is running; requests made meanwhile wait in requestsSyncComments.</summary>
        public bool IsExecSyncComments;
        public List<Action<ResultInfo, int, Marker>> requestsSyncComments;
        /// <summary>Comment operations that arrived during a comment sync, applied after it.</summary>
        public List<SMarkerOperation> cacheCommentsInExecSyncComments;

        /// <summary>The transform a forced bind gives (scene to local); create() writes bind values through it.</summary>
        Transform_d bindTransform;

        #region binds

        /// <summary>Binds the issue to a scene; with a transform its positions are written relative to that scene.</summary>
        public void ForceBind(Bind3d bind, Transform_d transform = null)
        {
            bind3d = bind;
            bindTransform = transform;
        }

        /// <summary>The camera again from the stored message, now that the scene bind (t) is known; Field.Camera when it moved.</summary>
        public Field updateBind3dCamera(bool ready, Transform_d t, int version, SMarker.CameraTransform camera)
        {
            if (!ready || camera == null) return Field.None;
            var c = new CameraTransform(true, t, version, camera);
            if (CameraTransform.IsEquals(c, Camera)) return Field.None;
            Camera = c;
            return Field.Camera;
        }

        public Field updateBind3dSectioncuts(bool ready, Transform_d t, int version, List<SMarker.Plane> sectioncuts)
        {
            if (!ready || sectioncuts == null) return Field.None;
            var cuts = sectioncuts.ConvertAll(p => new Plane(true, t, version, p));
            if (Sectioncuts != null && Plane.IsEquals(cuts.ConvertAll(p => p.create()), getSectioncuts())) return Field.None;
            Sectioncuts = cuts;
            return Field.Sectioncuts;
        }

        public Field updateBind3dSheet(bool ready, Transform_d t, int version, SMarker.Sheet s)
        {
            if (!ready || s == null) return Field.None;
            var before = sheet != null && sheet.data.position3d != null ? sheet.data.position3d.ToVector3d() : null;
            sheet = new Sheet(true, t, version, s);
            var after = sheet.data.position3d != null ? sheet.data.position3d.ToVector3d() : null;
            return Vector3d.IsEquals(before, after, 1e-5) ? Field.None : Field.Sheet;
        }

        public Field updateBind3dClash(SMarker.Clash s)
        {
            if (s == null) return Field.None;
            var c = new Clash(s);
            if (Clash.IsEquals(c, clash, false)) return Field.None;
            clash = c;
            return Field.Clash;
        }

        /// <summary>The issues' cuts as messages whose bind values are in the bound scene (world) when isBind.</summary>
        public static List<SMarker.Plane> getSectioncutsWorldBind(List<Plane> sectioncuts, bool isBind, Transform_d transform)
        {
            if (sectioncuts == null) return null;
            return sectioncuts.ConvertAll(p =>
            {
                var s = p.create();
                if (isBind && transform != null)
                {
                    var w = transform.TransformPlaneInv(new Plane3d { normal = s.normal.ToVector3d(), dist = s.dist });
                    s.normal_bind = w.normal.ToVector3();
                    s.dist_bind = w.dist;
                }
                return s;
            });
        }

        #endregion

        #region changes

        /// <summary>The assignee differs from the stored one (and is set).</summary>
        public bool isChangedAssigned(MarkerAPI.Cache cache, SMarker orig)
        {
            return !string.IsNullOrEmpty(Assigned) && !string.Equals(Assigned, orig.assigned);
        }

        /// <summary>The last comment time becomes the update time of the issue when it is later.</summary>
        public void updateCommentedUpdated(List<SMarker.Comment> comments)
        {
            if (comments == null) return;
            foreach (var c in comments)
                if (c != null && c.created > Updated) Updated = c.created;
        }

        /// <summary>The header values the server gives a new issue (number, author, creation time).</summary>
        public void fromWebDefaults(SMarker s)
        {
            if (s.id != 0) Id = s.id;
            if (!string.IsNullOrEmpty(s.author)) Author = s.author;
            if (s.created != DateTime.MinValue) Created = s.created;
            if (s.version != 0) Version = s.version;
        }

        static Marker.OP opOf(Field f, SMarker changed)
        {
            switch (f)
            {
                case Field.Reporter: return OP.ChangeReporter;
                case Field.Title: return OP.ChangeTitle;
                case Field.Status: return changed.status == SMarker.StatusEnum.Closed ? OP.CloseIssue : OP.ChangeStatus;
                case Field.Priority: return OP.ChangePriority;
                case Field.Assigned: return OP.ChangeAssigned;
                case Field.Watchers: return OP.ChangeWatchers;
                case Field.Visibility: return OP.ChangeVisibility;
                case Field.Tags: return OP.ChangeTags;
                case Field.Deadline: return OP.ChangeDeadline;
                case Field.Lines:
                case Field.Markups: return OP.ChangeMarkup;
                case Field.Camera:
                case Field.Bind3d: return OP.ChangeCamera;
                case Field.Snapshot: return OP.ChangeMetadata;
                case Field.Selections: return OP.ChangeSelections;
                case Field.Sectioncuts: return OP.ChangeSectioncuts;
                case Field.Sheet:
                case Field.CompareSheet: return OP.ChangeSheet;
                case Field.Clash: return OP.ChangeClash;
                case Field.VisSelect: return OP.ChangeVisibilitySelection;
                case Field.ColorSelect: return OP.ChangeColorSelection;
                case Field.PhaseSelect: return OP.ChangePhaseSelection;
                case Field.InternalProperties: return OP.ChangeInternalProperties;
                case Field.StampColor: return OP.EditIssueStampColor;
                case Field.StampAbbr: return OP.EditIssueStampAbbr;
                case Field.StampScale: return OP.EditIssueStampScale;
                case Field.Pin: return OP.EditIssuePin;
                case Field.Procore: return OP.AttachIssueToProcore;
                default: return OP.AttachZENROVEXLink;
            }
        }

        /// <summary>
        /// Compares this issue with its stored copy orig. Each field that differs and that the user
        /// may change (remote, import and convert changes are not checked) goes into the returned
        /// message (with its GUID) and into orig, stamped with the comment's time, and the comment
        /// records the values before and after. A field the user may not change is set back here
        /// from orig. changes gets every field whose value the issue shows differently now; null is
        /// returned when nothing is to be sent.
        /// </summary>
        public SMarker diff(ralveto.ProjectReference projectReference, SMarkerOperation.Src src, MarkerAPI.Cache cache,
            SMarker orig, SMarker.Comment changesComment, ref Field changes)
        {
            SMarker now = create(false);
            Field differ = Compare(orig, now) & ~Field.Header;
            bool check = src == SMarkerOperation.Src.Regular || src == SMarkerOperation.Src.RegularOffline;
            Field denied = Field.None;
            foreach (Field f in Enum.GetValues(typeof(Field)))
            {
                if (f == Field.None || f == Field.Header || f == Field.MetaData || (differ & f) == 0) continue;
                if (check && !cache.IsEnable(orig, opOf(f, now)))
                    denied |= f;
            }
            if (denied != Field.None)
            {
                // The issue shows the stored values again for the fields it may not change.
                setData(orig, denied);
                changes |= denied;
                differ &= ~denied;
            }
            if (differ == Field.None)
                return null;

            DateTime t = changesComment.created;
            var changed = new SMarker { GUID = orig.GUID, version = orig.version };
            changed.update_guid();
            var prevState = Marker.FromDiff(SMarker.Diff.create(new Marker(orig)));
            var copyFields = (SMarker.Field)differ;
            copyFrom(changed, now, copyFields, t);
            copyFrom(orig, now, copyFields, t);
            changesComment.differences = copyFields;
            changesComment.prev_marker = SMarker.Diff.create(prevState);
            changesComment.new_marker = SMarker.Diff.create(this);
            changes |= differ;
            Updated = t;
            return changed;
        }

        /// <summary>Copies the given fields (with the time of the change) from src into dst.</summary>
        void copyFrom(SMarker dst, SMarker src, SMarker.Field f, DateTime t)
        {
            var fields = (Field)f;
            var from = new Marker { GUID = src.GUID };
            from.setData(src, fields);
            // The values go through a Marker so that dst gets copies, not the lists of src.
            SMarker copy = from.create(false);
            foreach (var field in dataFields)
            {
                if ((fields & field) == 0) continue;
                copyField(dst, copy, field);
                setTime(dst, field, t);
                fieldTimes[field] = t;
            }
        }

        #endregion

        #region clash sync and repositioning

        /// <summary>Whether field was changed by a change recorded after the last change of the clash (its last sync).</summary>
        public bool IsFieldChangedAfterSyncClashes(Field field)
        {
            if (orderComments == null) return false;
            for (int i = orderComments.Count - 1; i >= 0; i--)
            {
                var d = orderComments[i] as DiffComment;
                if (d == null) continue;
                if ((d.Fields & field) != 0) return true;
                if ((d.Fields & Field.Clash) != 0) return false;
            }
            return false;
        }

        /// <summary>A clash update may add a markup preview unless the latest comment already is one.</summary>
        public bool IsTryAddMarkupForUpdateClashes()
        {
            return orderComments == null || orderComments.Count == 0 || !(orderComments[orderComments.Count - 1] is MarkupsComment);
        }

        /// <summary>Moves the positions of the issue from project base point coordinates to shared ones (through pbp towards the world).</summary>
        public void RepositionFromPBPToShared(ProjectLocation pbp)
        {
            if (Camera != null)
            {
                Camera.Position = pbp.PointConvert(Camera.Position, false);
                Camera.Forward = pbp.VectorConvert(Camera.Forward, false);
                Camera.Up = pbp.VectorConvert(Camera.Up, false);
                if (Camera.IsExistTarget) Camera.SetTarget(pbp.PointConvert(Camera.Target, false));
            }
            if (Sectioncuts != null)
                foreach (var p in Sectioncuts)
                {
                    var w = pbp.PlaneConvert(new Plane3d { normal = p.Normal.ToVector3d(), dist = p.Dist }, false);
                    p.Normal = w.normal.ToVector3();
                    p.Dist = (float)w.dist;
                }
            if (Lines != null)
                foreach (var l in Lines)
                {
                    l.Start = pbp.PointConvert(l.Start, false);
                    l.End = pbp.PointConvert(l.End, false);
                }
            if (sheet != null && sheet.data.position3d != null)
                sheet.data.position3d = pbp.PointConvert(sheet.data.position3d, false);
        }

        #endregion

    }
}
