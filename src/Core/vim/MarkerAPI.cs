/*
 * Runs background downloads of marker media, converts points, vectors, planes and cameras between
 * world and project-local coordinates, and exports markers to BCF files. web_background_step is
 * meant to be called repeatedly: each call resumes the current marker or pops the next one, issues
 * at most one snapshot, link or attachment request, and stores its position in the background_*
 * fields so the following call continues from there. Every coordinate helper reads
 * projectLocation, which setProjectLocation rebuilds from the MProjectLocation it keeps.
 * ExportToBCF brackets bcf_export with the project's viewer-scene-props begin and end calls, and
 * bcf_export builds one BCF folder per marker, merging fields from a previously loaded file when
 * updating.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Guid = System.Guid;
using MindTouch.IO;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

using amazon.lib;

using bcf;

using ralveto;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Index into the current marker's orderComments for the Comment, AttachmentSmall and
        /// Attachment states. It is set to 0 when a marker is popped and when the ZENROVEXLink
        /// state hands over to the comments.
        /// </summary>
        private int background_currentComment;
        /// <summary>
        /// Index of the next entry in the current marker's zenrovex_links.items to request. The
        /// Snapshot state sets it to 0, and the ZENROVEXLink state increments it once per request.
        /// </summary>
        private int background_currentZENROVEXLink;

        /// <summary>
        /// Step of the background walk for background_marker. It only has meaning while
        /// background_marker is not Guid.Empty, and it is set back to Start whenever a new marker
        /// is popped from the queue.
        /// </summary>
        private BackgroundState background_state = BackgroundState.Start;

        /// <summary>
        /// The background walk reads this reference and runs only when it is non-null and reports a
        /// cloud project.
        /// </summary>
        private ralveto.ProjectReference projectReference;
        private ralveto.Project project;
        private bool team_changed;
        private bool syncList_execute;
        private bool syncList_executed;
        private bool syncList_requestResync;
        private List<SMarkerOperation> cacheOpInExecSyncList;
        private bool uploading;
        private bool is_auto_flush;
        private bool auto_flush_activated;
        private bool enable_events;
        private bool read_only;
        private List<string>[] clashPropsLists;
        private Dictionary<string, int>[] clashPropsCounts;

        private void background_open_project()
        {
        }
        private void background_add_markers(List<Marker> list)
        {
        }
        private void background_add_comments(Marker m, List<Marker.Comment> list)
        {
        }
        private void background_delete_marker(Marker m)
        {
        }

        /// <summary>
        /// Returns true when a request was issued or the cache log still holds entries, and false
        /// when nothing can be done: not a cloud project, web operations disabled, or the queue is
        /// empty. Example with two links and comments [text, attachment], where no file is cached:
        /// the calls request the small snapshot, the original snapshot, link 0, link 1, the small
        /// attachment and the original attachment. The seventh call skips the text comment,
        /// finishes the marker and moves on to the next queued one.
        /// </summary>
        private bool web_background_step()
        {
            if (projectReference == null || !projectReference.IsCloudProject())
                return false;
            if (!web.MarkerWebOperationEnabled())
                return false;
            // While the cache log has pending entries, the method returns true without downloading
            // anything. This lets those entries drain before new requests are added.
            if (cache.getLog().Count > 0)
                return true;
            // The outer loop takes the next queued marker once the current one is finished. The
            // inner loop walks one marker through Start, Snapshot, ZENROVEXLink, then Comment,
            // AttachmentSmall and Attachment for each comment. Every state is advanced before a
            // request is issued, so the next call resumes after the requested item instead of
            // asking for it again.
            while (true)
            {
                if (background_marker != Guid.Empty)
                {
                    string f;
                    // A GUID that no longer resolves to a loaded marker is dropped at the else
                    // branch below, and the outer loop then pops the next one.
                    Marker m = GetLoaded(background_marker);
                    if (m != null)
                    {
                        while (background_marker != Guid.Empty)
                        {
                            switch (background_state)
                            {
                                case BackgroundState.Start:
                                    background_state = BackgroundState.Snapshot;
                                    // A request is made only when the marker has a small snapshot
                                    // link and the cache has no entry or no small file for it. If
                                    // the file is already cached, the switch moves on within the
                                    // same call.
                                    if (m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Small))
                                    {
                                        var marker = Marker.api.getCache().Get(m.GUID);
                                        // The boolean is true here alongside Links.Small, and
                                        // false in the Snapshot case alongside Links.Original. It
                                        // selects which of the two cached files is checked and
                                        // requested.
                                        if (marker == null || !Marker.api.getCache().GetSnapshotFile(marker, true, out f))
                                        {
                                            Marker.api.RequestSnapshot(m, true, null);
                                            return true;
                                        }
                                    }
                                    break;

                                // Original-size snapshot. The ZENROVEX link index is reset here so
                                // every marker starts from its first link.
                                case BackgroundState.Snapshot:
                                    background_state = BackgroundState.ZENROVEXLink;
                                    background_currentZENROVEXLink = 0;
                                    if (m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Original))
                                    {
                                        var marker = Marker.api.getCache().Get(m.GUID);
                                        if (marker == null || !Marker.api.getCache().GetSnapshotFile(marker, false, out f))
                                        {
                                            Marker.api.RequestSnapshot(m, false, null);
                                            return true;
                                        }
                                    }
                                    break;

                                case BackgroundState.ZENROVEXLink:
                                    // One link is requested per call. When the index reaches
                                    // Count, or the marker has no links, the walk moves to the
                                    // comments, or ends the marker if it has none.
                                    if (m.zenrovex_links != null && m.zenrovex_links.items != null &&
                                        background_currentZENROVEXLink < m.zenrovex_links.items.Count)
                                    {
                                        var zenrovex_link = m.zenrovex_links.items[background_currentZENROVEXLink];
                                        background_currentZENROVEXLink++;

                                        Marker.api.RequestZENROVEXLink(zenrovex_link, ralveto.Project.ZENROVEXLink.FileDownloadSrc.Sync, null);
                                        return true;
                                    }

                                    if (m.orderComments != null && m.orderComments.Count > 0)
                                    {
                                        background_currentComment = 0;
                                        background_state = BackgroundState.Comment;
                                    }
                                    else
                                    {
                                        background_marker = Guid.Empty;
                                    }
                                    break;

                                case BackgroundState.Comment:
                                    // Once every comment has been visited, setting
                                    // background_marker to empty ends the inner loop, and the
                                    // outer loop pops the next marker.
                                    if (background_currentComment >= m.orderComments.Count)
                                    {
                                        background_marker = Guid.Empty;
                                        break;
                                    }
                                    var com = m.orderComments[background_currentComment];
                                    // Attachment comments and diff comments each need two
                                    // downloads, a small one and an original one. Every other
                                    // comment type is skipped at once by incrementing the index
                                    // while the state stays Comment.
                                    if (com is Marker.BaseAttachmentComment)
                                    {
                                        var c = com as Marker.BaseAttachmentComment;
                                        background_state = BackgroundState.AttachmentSmall;
                                        if (!string.IsNullOrEmpty(c.Links.Small))
                                        {
                                            var marker = Marker.api.getCache().Get(m.GUID);
                                            // create() builds the cache-side comment that
                                            // GetAttachmentFile looks up for this attachment.
                                            var scom = c.create();
                                            if (marker == null || !Marker.api.getCache().GetAttachmentFile(marker,
                                                        scom, true, out f))
                                            {
                                                Marker.api.RequestAttachment(m, c, true, null);
                                                return true;
                                            }
                                        }
                                    }
                                    else if (com is Marker.DiffComment)
                                    {
                                        var c = com as Marker.DiffComment;
                                        background_state = BackgroundState.AttachmentSmall;
                                        // For a diff comment, the files fetched are the previous
                                        // state's snapshot rather than an attachment, and only
                                        // when that previous snapshot exists.
                                        if (c.Prev != null && c.Prev.snapshot != null)
                                        {
                                            var marker = Marker.api.getCache().Get(m.GUID);
                                            if (marker == null || !Marker.api.getCache().GetSnapshotFile(marker,
                                                        c.Prev.snapshot.create(), true, out f))
                                            {
                                                Marker.api.requestSnapshot(m, c.Prev.snapshot.create(), true, null);
                                                return true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        background_currentComment++;
                                    }
                                    break;

                                // This is the second download for the same comment index, the
                                // original-size variant (false). The index is advanced only in the
                                // Attachment case.
                                case BackgroundState.AttachmentSmall:
                                    var com2 = m.orderComments[background_currentComment];
                                    if (com2 is Marker.BaseAttachmentComment)
                                    {
                                        var c = m.orderComments[background_currentComment] as Marker.BaseAttachmentComment;
                                        background_state = BackgroundState.Attachment;
                                        if (!string.IsNullOrEmpty(c.Links.Original))
                                        {
                                            var marker = Marker.api.getCache().Get(m.GUID);
                                            var scom = c.create();
                                            if (marker == null || !Marker.api.getCache().GetAttachmentFile(marker,
                                                        scom, false, out f))
                                            {
                                                Marker.api.RequestAttachment(m, c, false, null);
                                                return true;
                                            }
                                        }
                                    }
                                    else if (com2 is Marker.DiffComment)
                                    {
                                        var c = com2 as Marker.DiffComment;
                                        background_state = BackgroundState.Attachment;
                                        if (c.Prev != null && c.Prev.snapshot != null)
                                        {
                                            var marker = Marker.api.getCache().Get(m.GUID);
                                            if (marker == null || !Marker.api.getCache().GetSnapshotFile(marker,
                                                        c.Prev.snapshot.create(), false, out f))
                                            {
                                                Marker.api.requestSnapshot(m, c.Prev.snapshot.create(), false, null);
                                                return true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        background_state = BackgroundState.Attachment;
                                    }
                                    break;

                                // Attachment issues no request. It only returns the walk to
                                // Comment at the next index, so the comment loop continues without
                                // a download.
                                case BackgroundState.Attachment:
                                    background_state = BackgroundState.Comment;
                                    background_currentComment++;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        background_marker = Guid.Empty;
                    }
                }
                // The queue is consumed from the end (last added, first walked). An empty queue
                // ends the step with false.
                if (background_markers.Count == 0)
                {
                    return false;
                }
                background_marker = background_markers[background_markers.Count - 1];
                background_markers.RemoveAt(background_markers.Count - 1);
                background_currentComment = 0;
                background_state = BackgroundState.Start;
            }
        }

        /// <summary>
        /// Empties the queue and drops the current marker. background_state and the indexes keep
        /// their old values, but the pop in web_background_step resets them before they are used
        /// again.
        /// </summary>
        private void background_clear()
        {
            background_markers.Clear();
            background_marker = Guid.Empty;
        }

        /// <summary>
        /// Every converter from here on returns its argument unchanged when no project location is
        /// set. Otherwise it delegates to ProjectLocation, where true selects the world-to-local
        /// direction and false the reverse.
        /// </summary>
        public Vector3 PointToLocal(Vector3 p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PointConvert(p, true);
        }
        public Vector3d PointToLocal(Vector3d p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PointConvert(p, true);
        }

        /// <summary>
        /// Inverse of PointToLocal. It passes false so ProjectLocation converts from local to
        /// world.
        /// </summary>
        public Vector3 PointToWorld(Vector3 p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PointConvert(p, false);
        }
        public Vector3d PointToWorld(Vector3d p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PointConvert(p, false);
        }

        /// <summary>
        /// Vectors go through VectorConvert rather than PointConvert, the call used for directions
        /// as opposed to positions.
        /// </summary>
        public Vector3 VectorToLocal(Vector3 v)
        {
            if (projectLocation == null)
                return v;
            return projectLocation.VectorConvert(v, true);
        }
        public Vector3d VectorToLocal(Vector3d v)
        {
            if (projectLocation == null)
                return v;
            return projectLocation.VectorConvert(v, true);
        }

        public Vector3 VectorToWorld(Vector3 v)
        {
            if (projectLocation == null)
                return v;
            return projectLocation.VectorConvert(v, false);
        }
        public Vector3d VectorToWorld(Vector3d v)
        {
            if (projectLocation == null)
                return v;
            return projectLocation.VectorConvert(v, false);
        }

        /// <summary>
        /// Planes use PlaneConvert, with the same true for local and false for world as the point
        /// and vector overloads.
        /// </summary>
        public SMarker.Plane PlaneToLocal(SMarker.Plane p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PlaneConvert(p, true);
        }
        public SMarker.Plane PlaneToWorld(SMarker.Plane p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PlaneConvert(p, false);
        }

        public Plane3d PlaneToLocal(Plane3d p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PlaneConvert(p, true);
        }
        public Plane3d PlaneToWorld(Plane3d p)
        {
            if (projectLocation == null)
                return p;
            return projectLocation.PlaneConvert(p, false);
        }

        /// <summary>
        /// Returns the raw location last passed to setProjectLocation, or null when none is set.
        /// </summary>
        public MProjectLocation GetProjectLocation()
        {
            return mprojectLocation;
        }

        MProjectLocation mprojectLocation;
        /// <summary>
        /// Stores the raw location and builds the ProjectLocation that all the converters use. The
        /// constructor takes EastWest, NorthSouth, Angle and Elevation in that order. The local
        /// coordinate system is refreshed only when it is active, with generate_event passed
        /// through. A null argument clears projectLocation, so the converters become pass-through.
        /// </summary>
        private void setProjectLocation(MProjectLocation _p, bool generate_event = false)
        {
            mprojectLocation = _p;
            if (_p != null) {
                projectLocation = new ProjectLocation(_p.EastWest, _p.NorthSouth, _p.Angle, _p.Elevation);
                if (IsLocalCoordSystem)
                    Marker.api.UpdateLocalCoordSystem(generate_event);
            }
            else {
                projectLocation = null;
            }
        }

        ProjectLocation projectLocation;

        /// <summary>
        /// Writes the three components through ref so that the caller's struct is changed in place.
        /// </summary>
        private void setV3 (ref Vector3 v3, float _x, float _y, float _z)
        {
            v3.x = _x;
            v3.y = _y;
            v3.z = _z;
        }
        private void setV3(ref Vector3d v3, double _x, double _y, double _z)
        {
            v3.x = _x;
            v3.y = _y;
            v3.z = _z;
        }

        /// <summary>
        /// Applies the project offset and the rotation about Z to a camera. In the world direction
        /// the point is rotated first and then shifted. With fromWorld it is shifted back first and
        /// then rotated, and all four values are negated, so the two directions undo each other.
        /// Example: with offset (10,0,0), angle 0 and fromWorld, the point (10,0,0) becomes
        /// (0,0,0). The up and forward vectors are only rotated, never shifted. Without a location
        /// all four values are 0, so the camera stays unchanged.
        /// </summary>
        private void convertToWorld(ref Vector3d center, ref Vector3 forward, ref Vector3 up, bool fromWorld)
        {
            // Every value is multiplied by sign, so fromWorld negates the offset and the angle
            // together.
            int sign = fromWorld ? -1 : +1;

            double x = sign;
            double y = sign;
            double z = sign;
            double angle = sign;
            if (mprojectLocation != null) {
                x *= mprojectLocation.EastWest;
                y *= mprojectLocation.NorthSouth;
                z *= mprojectLocation.Elevation;
                angle *= mprojectLocation.Angle;
            }
            else x = y = z = angle = 0;

            // The angle is passed straight to Math.Sin and Math.Cos, so mprojectLocation.Angle
            // must be in radians. Example: angle π/2 in the world direction turns center (1,0,0)
            // into (0,1,0), and the offset is added after that.
            double sinangle = Math.Sin(angle);
            double cosangle = Math.Cos(angle);

            // The order is reversed between the two directions: shift then rotate for fromWorld,
            // rotate then shift otherwise. This is what makes one call undo the other.
            if (fromWorld) {
                setV3(ref center, center.x + x, center.y + y, center.z + z);
            }
            // The rotation is about Z only, so z is left unchanged and elevation is applied only
            // by the shift.
            setV3(ref center,
                  center.x * cosangle - center.y * sinangle,
                  center.x * sinangle + center.y * cosangle,
                  center.z);
            if (!fromWorld) {
                setV3(ref center, center.x + x, center.y + y, center.z + z);
            }

            // Direction vectors are rotated in double and cast back to float. They are never
            // shifted, because an offset does not change a direction.
            setV3(ref up,
                  (float)(up.x * cosangle - up.y * sinangle),
                  (float)(up.x * sinangle + up.y * cosangle),
                  (float)up.z);
            setV3(ref forward,
                  (float)(forward.x * cosangle - forward.y * sinangle),
                  (float)(forward.x * sinangle + forward.y * cosangle),
                  (float)forward.z);
        }

        /// <summary>
        /// The float factor 0.3048 converts feet to meters. M2Foot divides by the same factor.
        /// </summary>
        private float Foot2M(float foot)
        {
            return foot * 0.3048f;
        }
        private double Foot2M(double foot)
        {
            // 0.30480000376701355 is the float 0.3048f widened to double, so the float and double
            // overloads scale by the same factor.
            return foot * 0.30480000376701355;
        }
        private float M2Foot(float m)
        {
            return m / 0.3048f;
        }
        private double M2Foot(double m)
        {
            return m / 0.30480000376701355;
        }

        /// <summary>
        /// File name constant for a project's last-access record.
        /// </summary>
        const string lastAccessFileName = "project_lastAccess";

        /// <summary>
        /// Writes the given markers to a BCF file. With update set, the existing file is loaded
        /// first and its folders are passed to bcf_export so fields the viewer does not model can
        /// be carried over. If that load fails, nothing is written and the method returns false. An
        /// exception during export is logged, nothing is written and the method returns false.
        /// </summary>
        protected internal bool ExportToBCF(List<Marker> markers, string file_name, bool update)
        {
            Log.Write("ExportToBCF as {0} : {1}", update ? "update" : "save", file_name);
            BCFFile prev_bcfFile = null;
            if (update) {
                prev_bcfFile = new BCFFile();
                // In update mode, a file that cannot be loaded stops the export before anything is
                // built or written.
                if (!prev_bcfFile.Load(file_name))
                    return false;
            }
            BCFFile bcfFile = new BCFFile();
            ralveto.Project.ViewerSceneProps viewerSceneProps = null;
            // The local copy means the finally block ends scene props on the same project instance
            // that began them, even if this.project changes meanwhile.
            var project = this.project;
            try {
                if (project != null && !project.IsDisposed)
                    viewerSceneProps = project.Prj4_ViewerScenePropsBeginGetIfcGuid();
                bcf_export(viewerSceneProps, markers, bcfFile, prev_bcfFile);
            } catch (Exception ex) {
                Log.Write("{0}", ex.ToString());
                return false;
            } finally {
                // The end call is made in finally, so it runs after a successful export and after
                // a caught exception alike.
                if (project != null && !project.IsDisposed)
                    project.Prj4_ViewerScenePropsEndIfcGuid(viewerSceneProps);
            }
            // A fresh export is saved as a whole file, while update mode writes through Update
            // onto the existing file.
            if (prev_bcfFile == null)
                return bcfFile.Save(file_name);
            else
                return bcfFile.Update(file_name);
        }

        /// <summary>
        /// Builds a GUID from two 64-bit values derived from the bytes of initGuid. The first fills
        /// bytes 0 to 7, and the second, computed from the first and the same bytes, fills bytes 8
        /// to 15, in BitConverter's byte order. It names a marker's own viewpoint when no
        /// BcfViewGuid is stored.
        /// </summary>
        Guid bcf_nextGuid(Guid initGuid)
        {
            byte[] initGuidBytes = initGuid.ToByteArray();
            UInt64 hash1 = Hash.Long(initGuidBytes);
            UInt64 hash2 = Hash.incLong(hash1, initGuidBytes);

            byte[] bytes = new byte[16];
            byte[] temp = System.BitConverter.GetBytes(hash1);
            Array.Copy(temp, bytes, 8);
            temp = System.BitConverter.GetBytes(hash2);
            Array.Copy(temp, 0, bytes, 8, 8);

            return new Guid(bytes);
        }
        /// <summary>
        /// Appends one folder per marker to bcfFile. Each folder holds a topic, viewpoints with PNG
        /// snapshots, and comments. When prev_bcfFile is given, fields and files from its folder
        /// with the same name are carried over or left to the previous file. Every exported marker
        /// needs a cache entry, because the code reads marker.comments and its states without a
        /// null check.
        /// </summary>
        protected internal void bcf_export(
            ralveto.Project.ViewerSceneProps viewerSceneProps,
            List<Marker> markers,
            BCFFile bcfFile,
            BCFFile prev_bcfFile)
        {
            var markersLink = markers;
            // A null list exports every marker in markersList.
            if (markersLink == null)
                markersLink = this.markersList;

            if (bcfFile.folders == null)
                bcfFile.folders = new List<Folder>();

            // Earlier folders are indexed by name, which is the topic GUID. When names repeat, the
            // first folder wins.
            Dictionary<string, bcf.Folder> prevFolders = new Dictionary<string, Folder>();
            if (prev_bcfFile != null && prev_bcfFile.folders != null) {
                foreach (var folder in prev_bcfFile.folders)
                    if (!prevFolders.ContainsKey(folder.Name))
                        prevFolders.Add(folder.Name, folder);
            }

            bool no_bcf = false;

            foreach (var m in markersLink) {
                var marker = cache.Get(m.GUID);
                Folder f = new Folder();
                // The folder and topic are named by the marker GUID, unless a BcfGuid internal
                // property is stored, in which case that GUID is reused.
                f.Name = m.GUID.ToString();
                if (m.InternalPropertyTryGet("BcfGuid", out Guid bcf_guid)) {
                    f.Name = bcf_guid.ToString();
                }

                f.markup = new Markup();
                f.markup.Topic = new Topic()
                {
                    Title = m.Title, // creation title
                    CreationDate = new DateTime(m.Created.Ticks, DateTimeKind.Utc),
                    AssignedTo = m.Assigned,
                    Guid = f.Name,
                    TopicStatus = m.Status.ToString(), // updated status
                    Priority = m.Priority.ToString()
                };
                // if user change title, title become like `Title: Desc` and description
                if (f.markup.Topic.Title != null) {
                    // Example: Title "Leak: pipe joint" with desc "pipe joint" becomes Title
                    // "Leak" and Description "pipe joint". A title without that exact suffix is
                    // kept as it is, with no Description.
                    if (m.InternalPropertyTryGet("desc", out string desc)) {
                        string suffix = ": " + desc;
                        if (f.markup.Topic.Title.EndsWith(suffix)) {
                            f.markup.Topic.Title = f.markup.Topic.Title.Substring(0, f.markup.Topic.Title.Length - suffix.Length);
                            f.markup.Topic.Description = desc;
                        }
                    }
                }
                // Four statuses are mapped to BCF status words. Any other value keeps the enum
                // name set in the initializer.
                switch (m.Status) {
                    case Marker.StatusEnum.Open:
                        f.markup.Topic.TopicStatus = "Open";
                        break;
                    case Marker.StatusEnum.InProgress:
                        f.markup.Topic.TopicStatus = "Assigned";
                        break;
                    case Marker.StatusEnum.Solved:
                        f.markup.Topic.TopicStatus = "Resolved";
                        break;
                    case Marker.StatusEnum.Closed:
                        f.markup.Topic.TopicStatus = "Closed";
                        break;
                }

                var updated = m.Updated;
                // When Updated is unset, the latest per-field timestamp of the cache entry is
                // used. If all of them are MinValue too, ModifiedDate stays unspecified.
                if (updated == DateTime.MinValue) {
                    // fallback
                    if (updated < marker.t_assigned)
                        updated = marker.t_assigned;
                    if (updated < marker.t_deadline)
                        updated = marker.t_deadline;
                    if (updated < marker.t_lines)
                        updated = marker.t_lines;
                    if (updated < marker.t_status)
                        updated = marker.t_status;
                    if (updated < marker.t_tags)
                        updated = marker.t_tags;
                    if (updated < marker.t_title)
                        updated = marker.t_title;
                    if (updated < marker.t_visibility)
                        updated = marker.t_visibility;
                    if (updated < marker.t_watchers)
                        updated = marker.t_watchers;
                }
                if (updated != DateTime.MinValue) {
                    f.markup.Topic.ModifiedDate = new DateTime(updated.Ticks, DateTimeKind.Utc);
                    f.markup.Topic.ModifiedDateSpecified = true;
                }
                if (m.Deadline != DateTime.MinValue) {
                    f.markup.Topic.DueDate = new DateTime(m.Deadline.Ticks, DateTimeKind.Utc);
                    f.markup.Topic.DueDateSpecified = true;
                }
                // The creation author is taken from the first diff comment that changed Reporter,
                // preferring its previous reporter and then its new one, and the search stops only
                // at a non-empty name. A null result falls back to the current reporter. Example:
                // Reporter changed from "A" to "B" gives CreationAuthor "A" and ModifiedAuthor
                // "B".
                string assignedFromComments = null;
                var _assigned = m.Reporter;
                if (m.orderComments != null && m.orderComments.Count > 0) {
                    foreach (var comment in m.orderComments) {
                        if (comment is Marker.DiffComment) {
                            var d = comment as Marker.DiffComment;
                            if ((d.Fields & Marker.Field.Reporter) != 0) {
                                assignedFromComments = d.Prev.Reporter;
                                if (string.IsNullOrEmpty(assignedFromComments))
                                    assignedFromComments = d.New.Reporter;
                                if (!string.IsNullOrEmpty(assignedFromComments)) {
                                    break;
                                }
                            }
                        }
                    }
                }
                if (assignedFromComments == null)
                    assignedFromComments = _assigned;
                if (!string.IsNullOrEmpty(assignedFromComments)) {
                    f.markup.Topic.CreationAuthor = assignedFromComments;
                    if (!string.Equals(assignedFromComments, _assigned))
                        f.markup.Topic.ModifiedAuthor = _assigned;
                }

                f.viewpoints = new Dictionary<string, VisualizationInfo>();
                f.snapshots = new Dictionary<string, SnapShot>();
                var viewpoints = new List<ViewPoint>();
                var comments = new List<Comment>();
                // The marker's own view is exported only when the first cache comment is not a
                // non-empty Markups comment, in which case that comment supplies the view instead.
                // GetState(-1) is used here, as opposed to the per-comment GetState(j) below.
                if (no_bcf ||
                    marker.comments == null ||
                    marker.comments.Count == 0 ||
                    marker.comments[0].type != SMarker.Comment.CommentType.Markups ||
                    marker.comments[0].markups == null ||
                    marker.comments[0].markups.Count == 0) {
                    // export thumbnail as viewpoint
                    var m_state = marker.GetState(-1);
                    if (m_state.camera != null && m_state.snapshot != null) {
                        var m_ = new Marker(m_state);
                        // Parsing f.Name as a GUID holds, since it comes from either m.GUID or a
                        // stored BcfGuid. A stored BcfViewGuid on the state replaces the derived
                        // GUID.
                        var new_viewpoint_guid = bcf_nextGuid(new Guid(f.Name)).ToString();
                        if (m_state.InternalPropertyTryGet("BcfViewGuid", out Guid new_viewpoint_guid_local)) {
                            new_viewpoint_guid = new_viewpoint_guid_local.ToString();
                        }
                        ViewPoint viewPoint = new ViewPoint();
                        SnapShot snapshot = null;
                        string snapFilePath = null;
                        // The original-size snapshot (false) is read from the cache. With no file
                        // on disk, no snapshot and no viewpoint are produced for this state.
                        cache.GetSnapshotFile(marker, m_state.snapshot, false, out snapFilePath);
                        if (!String.IsNullOrEmpty(snapFilePath)) {
                            snapshot = new SnapShot();
                            snapshot.stream = new ChunkedMemoryStream();
                            try {
                                // If conversion throws, the PNG is not added because Add comes
                                // after the load, and snapshot is nulled so no viewpoint is built.
                                bcf_loadSnapshotAsPng(snapFilePath, snapshot.stream);
                                var bcf_snapshot_fileName = new_viewpoint_guid + ".png";
                                f.snapshots.Add(bcf_snapshot_fileName, snapshot);
                                viewPoint.Snapshot = bcf_snapshot_fileName;
                            } catch (Exception ex) {
                                snapshot = null;
                                Log.Write("{0}", ex.ToString());
                            }
                        }
                        if (snapshot != null) {
                            Transform_d project_transform;
                            // The camera and section cuts are moved into world coordinates through
                            // the bind transform, if the marker is bound, before they are written
                            // into the .bcfv.
                            bool isBind = Marker.api.GetBindTransform(m_.bind3d, out project_transform);
                            var m_camera = m_.Camera.createWorldBind(isBind, project_transform);
                            var m_sectioncuts = Marker.getSectioncutsWorldBind(m_.Sectioncuts, isBind, project_transform);
                            VisualizationInfo visInfo = bcf_exportViewpoint(viewerSceneProps, m.Version,
                                new_viewpoint_guid, m_camera, m_state.lines, m_state.selections, m_sectioncuts);
                            var bcf_viewpoint_path = new_viewpoint_guid + ".bcfv";
                            f.viewpoints.Add(bcf_viewpoint_path, visInfo);
                            viewPoint.Viewpoint = bcf_viewpoint_path;

                            viewPoint.Guid = new_viewpoint_guid;
                            // Index is the viewpoint's position in the list. Text comments rely on
                            // this when they refer to the latest viewpoint by position.
                            viewPoint.Index = viewpoints.Count;
                            viewPoint.IndexSpecified = true;

                            viewpoints.Add(viewPoint);
                        }
                    }
                }
                if (m.orderComments != null && m.orderComments.Count > 0) {
                    // j indexes m.orderComments and marker.comments together, so the cache list
                    // must have at least as many entries as orderComments.
                    for (int i = m.orderComments.Count, j = 0; j < i; j++) {
                        var comment = m.orderComments[j];
                        SMarker.Comment api_comment = marker.comments[j];
                        if (comment is Marker.TextComment) {
                            var com = comment as Marker.TextComment;
                            Comment bcfcom = new Comment() {
                                Date = new DateTime(com.Created.Ticks, DateTimeKind.Utc),
                                Author = com.Reporter,
                                Comment1 = com.Text,
                                Guid = com.GUID.ToString(),
                                Viewpoint = new CommentViewpoint() {
                                    Guid = (viewpoints.Count - 1).ToString()
                                }
                            };
                            if (com.InternalPropertyTryGet("BcfGuid", out Guid new_guid)) {
                                bcfcom.Guid = new_guid.ToString();
                            }
                            if (com.InternalPropertyTryGet("BcfViewGuid", out new_guid)) {
                                bcfcom.Viewpoint.Guid = new_guid.ToString();
                            }
                            comments.Add(bcfcom);
                        } else if (comment is Marker.DiffComment) {
                            var com = comment as Marker.DiffComment;
                            if (com.New.Camera != null || com.New.snapshot != null) {
                                // A diff that changed the camera or snapshot exports its own view
                                // only when the next cache comment is not a non-empty Markups
                                // comment, which would export that view itself. The view GUID is
                                // the comment's GUID unless BcfViewGuid is stored.
                                if (no_bcf ||
                                    j >= (marker.comments.Count - 1) || // no more comments
                                    marker.comments[j + 1].type != SMarker.Comment.CommentType.Markups ||
                                    marker.comments[j + 1].markups == null ||
                                    marker.comments[j + 1].markups.Count == 0) {
                                    // export attach thumbnail here
                                    var m_state = marker.GetState(j);
                                    if (m_state.camera != null && m_state.snapshot != null) {
                                        var m_ = new Marker(m_state);
                                        var new_viewpoint_guid = com.GUID.ToString();
                                        if (m_state.InternalPropertyTryGet("BcfViewGuid", out Guid new_viewpoint_guid_local)) {
                                            new_viewpoint_guid = new_viewpoint_guid_local.ToString();
                                        }
                                        ViewPoint viewPoint = new ViewPoint();
                                        SnapShot snapshot = null;
                                        string snapFilePath = null;
                                        cache.GetSnapshotFile(marker, m_state.snapshot, false, out snapFilePath);
                                        if (!String.IsNullOrEmpty(snapFilePath)) {
                                            snapshot = new SnapShot();
                                            snapshot.stream = new ChunkedMemoryStream();
                                            try {
                                                bcf_loadSnapshotAsPng(snapFilePath, snapshot.stream);
                                                var bcf_snapshot_fileName = new_viewpoint_guid + ".png";
                                                f.snapshots.Add(bcf_snapshot_fileName, snapshot);
                                                viewPoint.Snapshot = bcf_snapshot_fileName;
                                            } catch (Exception ex) {
                                                snapshot = null;
                                                Log.Write("{0}", ex.ToString());
                                            }
                                        }
                                        if (snapshot != null) {
                                            Transform_d project_transform;
                                            bool isBind = Marker.api.GetBindTransform(m_.bind3d, out project_transform);
                                            var m_camera = m_.Camera.createWorldBind(isBind, project_transform);
                                            var m_sectioncuts = Marker.getSectioncutsWorldBind(m_.Sectioncuts, isBind, project_transform);
                                            VisualizationInfo visInfo = bcf_exportViewpoint(viewerSceneProps, m.Version, new_viewpoint_guid,
                                                m_camera, m_state.lines, m_state.selections, m_sectioncuts);
                                            var bcf_viewpoint_path = new_viewpoint_guid + ".bcfv";
                                            f.viewpoints.Add(bcf_viewpoint_path, visInfo);
                                            viewPoint.Viewpoint = bcf_viewpoint_path;

                                            viewPoint.Guid = new_viewpoint_guid;
                                            viewPoint.Index = viewpoints.Count;
                                            viewPoint.IndexSpecified = true;

                                            viewpoints.Add(viewPoint);
                                        }
                                    }
                                }
                            }
                        } else if (comment is Marker.MarkupsComment) {
                            var com = comment as Marker.MarkupsComment;
                            if (com.Markups != null && com.Markups.Count > 0) {
                                // The image is the markups comment's attachment rather than a
                                // snapshot. The snapshot, transform and viewpoint steps all share
                                // one try, so a failure only logs.
                                var m_state = marker.GetState(j);
                                if (m_state.camera != null) {
                                    var m_ = new Marker(m_state);
                                    // attach thumbnail were exported in loops above, so we export newly added markup label marker here
                                    var new_viewpoint_guid = com.GUID.ToString();
                                    string snapFilePath = null;
                                    cache.GetAttachmentFile(marker, api_comment, false, out snapFilePath);
                                    if (!String.IsNullOrEmpty(snapFilePath)) {
                                        ViewPoint viewPoint = new ViewPoint();
                                        SnapShot snapshot = new SnapShot();
                                        snapshot.stream = new ChunkedMemoryStream();
                                        try {
                                            bcf_loadSnapshotAsPng(snapFilePath, snapshot.stream);
                                            var bcf_snapshot_fileName = new_viewpoint_guid + ".png";
                                            f.snapshots.Add(bcf_snapshot_fileName, snapshot);
                                            viewPoint.Snapshot = bcf_snapshot_fileName;

                                            Transform_d project_transform;
                                            bool isBind = Marker.api.GetBindTransform(m_.bind3d, out project_transform);
                                            var m_camera = m_.Camera.createWorldBind(isBind, project_transform);
                                            var m_sectioncuts = Marker.getSectioncutsWorldBind(m_.Sectioncuts, isBind, project_transform);
                                            VisualizationInfo visInfo = bcf_exportViewpoint(viewerSceneProps, m.Version,
                                                new_viewpoint_guid, m_camera, m_state.lines, m_state.selections, m_sectioncuts);
                                            var bcf_viewpoint_path = new_viewpoint_guid + ".bcfv";
                                            f.viewpoints.Add(bcf_viewpoint_path, visInfo);
                                            viewPoint.Viewpoint = bcf_viewpoint_path;

                                            viewPoint.Guid = new_viewpoint_guid;
                                            viewPoint.Index = viewpoints.Count;
                                            viewPoint.IndexSpecified = true;

                                            viewpoints.Add(viewPoint);
                                        } catch (Exception ex) {
                                            Log.Write("{0}", ex.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // rename current viewpoint file
                if (viewpoints.Count > 0) {
                    var view_ = viewpoints[viewpoints.Count - 1];
                    if (view_.Viewpoint != "viewpoint.bcfv") {
                        // perform rename
                        f.viewpoints["viewpoint.bcfv"] = f.viewpoints[view_.Viewpoint];
                        f.viewpoints.Remove(view_.Viewpoint);
                        view_.Viewpoint = "viewpoint.bcfv";

                        f.snapshots["snapshot.png"] = f.snapshots[view_.Snapshot];
                        f.snapshots.Remove(view_.Snapshot);
                        view_.Snapshot = "snapshot.png";
                    }

                    f.markup.Viewpoints = viewpoints.ToArray();
                }
                if (comments.Count > 0) {
                    // update thumbnails guid
                    foreach (var bcfcom in comments) {
                        // Position references from text comments are replaced by the GUID of that
                        // viewpoint, and out-of-range ones such as "-1" drop the reference. A GUID
                        // taken from BcfViewGuid does not parse as an integer and is kept.
                        if (Int32.TryParse(bcfcom.Viewpoint.Guid, out int compath)) {
                            if (0 <= compath && compath < viewpoints.Count)
                                bcfcom.Viewpoint.Guid = viewpoints[compath].Guid;
                            else
                                bcfcom.Viewpoint = null;
                        }
                    }

                    f.markup.Comment = comments.ToArray();
                }
                // restore filtered fields
                if (prevFolders.TryGetValue(f.Name, out Folder output)) {
                    // restore comments on viewpoint images
                    foreach (var viewPoint in viewpoints) {
                        // Viewpoints are matched to the previous file by GUID. When the file name
                        // is unchanged, the new .bcfv is removed from the folder, so the folder
                        // does not carry its own copy for that name.
                        for (int a = 0; output.markup.Viewpoints != null && a < output.markup.Viewpoints.Length; a++) {
                            var pathExport = output.markup.Viewpoints[a];
                            if (viewPoint.Guid == pathExport.Guid) {
                                if (viewPoint.Viewpoint == pathExport.Viewpoint) {
                                    f.viewpoints.Remove(viewPoint.Viewpoint);
                                } else {
                                    // When the previous file had this view as its default but it
                                    // is now written under another name, the previous .bcfv
                                    // content replaces the new one.
                                    if (pathExport.Viewpoint == "viewpoint.bcfv") {
                                        f.viewpoints[viewPoint.Viewpoint] = output.viewpoints[pathExport.Viewpoint];
                                    }
                                }
                                if (viewPoint.Snapshot == pathExport.Snapshot)
                                    f.snapshots.Remove(viewPoint.Snapshot);
                                break;
                            }
                        }
                    }
                    // restore available fields from import
                    f.markup.Header = output.markup.Header;
                    f.markup.Topic.TopicType = output.markup.Topic.TopicType;
                    if (output.markup.Topic.IndexSpecified) {
                        f.markup.Topic.Index = output.markup.Topic.Index;
                        f.markup.Topic.IndexSpecified = true;
                    }
                }

                bcfFile.folders.Add(f);
            }
        }

        /// <summary>
        /// Writes a PNG of the file at full_path into stream and rewinds stream to 0, so stream
        /// must support seeking. A file whose first four bytes match the PNG signature is copied as
        /// it is. Any other file, including one of four bytes or fewer, goes through ConvertToPng.
        /// </summary>
        private void bcf_loadSnapshotAsPng(string full_path, System.IO.Stream stream)
        {
            using (var fs = new System.IO.FileStream(full_path, System.IO.FileMode.Open, FileAccess.Read)) {
                bool isJpg = true;
                if (fs.Length > 4) {
                    while (true) {
                        if (fs.ReadByte() != 0x89) break;
                        if (fs.ReadByte() != 0x50) break;
                        if (fs.ReadByte() != 0x4E) break;
                        if (fs.ReadByte() != 0x47) break;
                        isJpg = false;
                        break;
                    }
                    // The file is rewound after the signature check, so both the copy and the
                    // conversion read it from its first byte.
                    fs.Position = 0;
                }

                if (isJpg) {
                    ralveto.Utils.ConvertToPng(fs, stream);
                } else {
                    StreamUtils.Copy(fs, stream, new byte[56636]);
                }
                stream.Position = 0;
            }
        }
    }
}
