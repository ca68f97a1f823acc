/*
 * Applies the results of marker operations to the in-memory marker map and list and raises change
 * events for them; it also packs markers into a ZIP project and replays recorded field changes
 * onto a marker. Remote operations enter through RemoteMarkerOperation. Depending on the
 * operation, it parks them while a sync runs, hands tag codes to their own handler, or only bumps
 * unread-comment counters. Everything else goes to endOperation, which applies the operation by
 * code and result, and can start a follow-up Delete or Get. Export writes each marker, with its
 * snapshot and attachment files, into a second Cache opened over a new ZIP. generateChange copies
 * the fields recorded in a Differences comment onto a marker.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ralveto;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Handles an operation reported by the remote side and is a no-op while no project is
        /// open. It stamps the op with the current project and the Remote source, so endOperation's
        /// project check passes and its remote branches run. Tag codes go straight to
        /// endOperationTags. For other codes, the payload is converted from storage form. The op is
        /// then parked, held on its marker, turned into an unread-count update, or completed as Ok.
        /// </summary>
        public void RemoteMarkerOperation(SMarkerOperation op)
        {
            if (projectReference == null)
                return;
            // Without this overwrite, endOperation would drop the op whenever its own project
            // reference did not equal the current one.
            op.projectReference = this.projectReference;
            op.src = SMarkerOperation.Src.Remote;
            switch (op.code)
            {
                case SMarkerOperation.Code.AddTags:
                case SMarkerOperation.Code.EditTags:
                case SMarkerOperation.Code.DelTags:
                    endOperationTags(op);
                    break;
                default:
                    // Conversion happens before the sync-list check, so any op parked below is
                    // already in converted form.
                    if (op.out_marker != null) op.out_marker.fromStorage();
                    if (op.out_comments != null) SMarker.fromStorage(op.out_comments);
                    // While a sync list is executing, the op is only appended to
                    // cacheOpInExecSyncList (created on first use) and is not applied now.
                    if (syncList_execute)
                    {
                        if (cacheOpInExecSyncList == null)
                            cacheOpInExecSyncList = new List<SMarkerOperation>();
                        cacheOpInExecSyncList.Add(op);
                        break;
                    }
                    if (op.code == SMarkerOperation.Code.AddComments)
                    {
                        // An AddComments op whose marker is not both loaded and present in the
                        // cache is dropped without any result or event.
                        if (op.in_marker == null)
                            return;
                        Marker marker_ = GetLoaded(op.in_marker.GUID);
                        SMarker sm = cache.Get(op.in_marker.GUID);
                        if (marker_ == null || sm == null)
                            return;
                        // While this marker's comments are being synced, the op is held on the
                        // marker itself instead of being applied.
                        if (marker_.IsExecSyncComments)
                        {
                            if (marker_.cacheCommentsInExecSyncComments == null)
                                marker_.cacheCommentsInExecSyncComments = new List<SMarkerOperation>();
                            marker_.cacheCommentsInExecSyncComments.Add(op);
                            break;
                        }
                        // When the last requested comment order differs from the last received
                        // one, the comments are not inserted. Only the unread counters on the
                        // marker and its cache entry grow, by the number of comments whose author
                        // differs case-insensitively from the current user's e-mail. Example: 3
                        // incoming comments, 1 written by the current user, so both counters rise
                        // by 2. The cache is then flagged changed and a Header change event is
                        // posted.
                        if (marker_.LastRequestOrderComments != marker_.LastOrderComments)
                        {
                            if (op.out_comments != null)
                            {
                                int unreaded = 0;
                                foreach (var com in op.out_comments)
                                {
                                    if (!string.Equals(UserInfo.CurrentUserEMail, com.author, StringComparison.InvariantCultureIgnoreCase))
                                        unreaded++;
                                }
                                marker_.UnreadComments += unreaded;
                                sm.unread_comments += unreaded;
                                sm.changed = true;
                                cache.Changed = true;
                                marker_.updateCommentedUpdated(op.out_comments);
                                postOnMarkerChanged(marker_, Marker.Field.Header);
                            }
                            // Returning here skips endOperation, so nothing of this op reaches the
                            // marker's comment list.
                            return;
                        }
                    }
                    // All remaining codes, and AddComments when both comment orders match, are
                    // completed as successful.
                    endOperation(ResultInfo.Ok, op);
                    break;
            }
        }
        /// <summary>
        /// Wraps a bare result into op.result and then runs the common completion path.
        /// </summary>
        private void endOperation(ResultInfo res, SMarkerOperation op)
        {
            op.result = new SMarkerOperation.Result(res);
            endOperation(op);
        }
        /// <summary>
        /// Common completion for local and remote operations, and the only place this file changes
        /// markersMap and markersList. On success it applies the op by code, and may finish a
        /// synthetic Delete or start a Get after a Change. On failure it rolls back local Add,
        /// Change and AddComments. Last, when the cache reports the operation complete, it
        /// refreshes uploading fields for a local Change.
        /// </summary>
        private void endOperation(SMarkerOperation op)
        {
            if (!object.Equals(projectReference, op.projectReference))
                //ignore remote for wrong project
                return;
            ResultInfo _res = op.ResInfo;
            // The cache's completion flag is taken here but acted on only at the very end, after
            // the marker state below has been updated.
            bool server_cache_complete = cache.OperationComplete(op);
            // Streams are disposed before any of the early returns further down, so a rejected op
            // still releases them.
            disposeStreams(op);
            Marker marker_ = null;
            if (op.in_marker != null)
                marker_ = GetLoaded(op.in_marker.GUID);
            if (_res.IsOk)
            {
                List<Marker.Comment> newComments = null;
                Marker.Field fields = Marker.Field.None;
                // A successful Add or Get for a marker that is not loaded creates it. If the user
                // lacks ManageProjectRights and the marker is not available to them, the method
                // returns and the marker is never added, so no event fires.
                if (marker_ == null && (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Get))
                {
                    marker_ = new Marker(op.in_marker, true, false, false, false);
                    if (op.out_marker != null)
                        marker_.from(op.out_marker, true, false, false, false, false, false);
                    if (!IsEnable(marker_, Marker.OP.ManageProjectRights) && !marker_.isAvailable(IsEnable(marker_, Marker.OP.ViewPublicIssue), IsOwner))
                    {
                        return;
                    }
                    // A new marker counts as unread unless the current user is its author
                    // (case-insensitive comparison).
                    marker_.Unread = !string.Equals(UserInfo.CurrentUserEMail, marker_.Author, StringComparison.InvariantCultureIgnoreCase);
                    marker_.isPosted = true;
                    // The map and the list are kept in step; Delete below removes from both.
                    markersMap.Add(marker_.GUID, marker_);
                    markersList.Add(marker_);
                    if (addTags(marker_.Tags)) postOnTagsChanged();
                    if (enable_events && OnMarkersAdded != null)
                    {
                        List<Marker> markers = new List<Marker>(1);
                        markers.Add(marker_);
                        postOnMarkersAdded(markers);
                    }
                    addClash(marker_, true);
                }
                else if (marker_ != null)
                {
                    switch (op.code)
                    {
                        case SMarkerOperation.Code.Add:
                            if (op.out_marker != null)
                            {
                                marker_.from(op.out_marker, true, false, false, false, false, false);
                                marker_.fromWebDefaults(op.out_marker);
                            }
                            // isPosted stays false while the cache still logs an unsent local
                            // change for this GUID.
                            marker_.isPosted = !cache.existLogMarkerChange(marker_.GUID);
                            if (addTags(marker_.Tags)) postOnTagsChanged();
                            if (enable_events && OnMarkersAdded != null)
                            {
                                List<Marker> markers = new List<Marker>(1);
                                markers.Add(marker_);
                                postOnMarkersAdded(markers);
                            }
                            break;
                        case SMarkerOperation.Code.Get:
                        case SMarkerOperation.Code.Change:
                            // For remote ops, fields from in_marker are applied first and
                            // out_marker second, so out_marker wins where both carry a value.
                            // fields collects the flags of what actually changed, and a change
                            // event is posted only if it is non-empty.
                            if (op.src == SMarkerOperation.Src.Remote)
                                fields |= marker_.from(op.in_marker, true, false, false, false, false, false);
                            if (op.out_marker != null)
                            {
                                fields |= marker_.from(op.out_marker, true, false, false, false, false, false);
                            }
                            marker_.isPosted = !cache.existLogMarkerChange(marker_.GUID);
                            if (addTags(marker_.Tags)) postOnTagsChanged();
                            if (fields != Marker.Field.None)
                                postOnMarkerChanged(marker_, fields);
                            break;
                        case SMarkerOperation.Code.Delete:
                            // Delete removes the marker from the map, the list and its clash entry
                            // before the deletion event is posted.
                            markersMap.Remove(marker_.GUID);
                            markersList.Remove(marker_);
                            delClash(marker_, true);
                            postOnMarkerDeleted(marker_);
                            break;
                        case SMarkerOperation.Code.Readed:
                            break;
                        case SMarkerOperation.Code.AddComments:
                            if (op.out_comments != null)
                            {
                                // insertComments returns only the comments it actually inserted;
                                // these are marked posted.
                                newComments = marker_.insertComments(op.out_comments);
                                foreach (var comment in newComments)
                                    comment.isPosted = true;
                            }
                            // Sent comments whose per-comment result failed are taken out again,
                            // pairing in_comments and results by index. This runs only when both
                            // lists exist and have the same count. Example: 2 sent and results[1]
                            // failed, so in_comments[1] is removed.
                            if (op.in_comments != null && op.results != null && op.in_comments.Count == op.results.Count)
                            {
                                for (int i = 0, lim = op.in_comments.Count; i < lim; i++)
                                {
                                    if (!op.results[i].ResInfo.IsOk)
                                        marker_.removeComment(op.in_comments[i]);
                                }
                            }
                            // Only remote comments raise the unread count, and only those written
                            // by someone other than the current user.
                            if (op.src == SMarkerOperation.Src.Remote && newComments != null)
                            {
                                int unreaded = 0;
                                foreach (var com in newComments)
                                {
                                    if (!string.Equals(UserInfo.CurrentUserEMail, com.Author, StringComparison.InvariantCultureIgnoreCase))
                                        unreaded++;
                                }
                                marker_.UnreadComments += unreaded;
                            }
                            if (newComments != null)
                                postOnMarkerAddedComments(marker_, newComments);
                            // The Header change event is posted even when no comments were
                            // inserted.
                            postOnMarkerChanged(marker_, Marker.Field.Header);
                            break;
                        case SMarkerOperation.Code.ReadedComments:
                            break;
                    }
                }
                // Local ops of these four codes notify operation listeners. For remote ops with a
                // loaded marker, the unread-comment totals are recounted instead.
                if (op.src != SMarkerOperation.Src.Remote)
                {
                    switch (op.code)
                    {
                        case SMarkerOperation.Code.Add:
                        case SMarkerOperation.Code.Get:
                        case SMarkerOperation.Code.Change:
                        case SMarkerOperation.Code.Delete:
                            postOnMarkerOperation(op);
                            break;
                    }
                }
                else if(marker_ != null)
                {
                    updateMarkersUnreadedComments();
                }
                //
                if (op.code == SMarkerOperation.Code.Change)
                {
                    string me = UserInfo.CurrentUserEMail;
                    bool viewPublicIssue = IsEnable(null, Marker.OP.ViewPublicIssue);
                    if (marker_ != null)
                    {
                        // A loaded marker the user can no longer see is removed by completing a
                        // synthetic remote Delete at once. That Delete reruns this method and
                        // takes the Delete branch above.
                        if (!IsEnable(marker_, Marker.OP.ManageProjectRights) && !marker_.isAvailable(viewPublicIssue, IsOwner))
                        {
                            //remove unavaliable ( change visibility )
                            SMarker sm = new SMarker { GUID = marker_.GUID };
                            sm.update_guid();
                            SMarkerOperation del = new SMarkerOperation()
                            {
                                projectReference = projectReference,
                                code = SMarkerOperation.Code.Delete,
                                in_marker = sm,
                                src = SMarkerOperation.Src.Remote,
                                delete_not_available = true,
                            };
                            endOperation(amazon.lib.ResultInfo.Ok, del);
                        }
                    }
                    else if (op.src == SMarkerOperation.Src.Remote)
                    {
                        marker_ = new Marker(null, null, null, null, null, null, null, null, null);
                        fields |= marker_.from(op.in_marker, true, false, false, false, false, false);
                        if (op.out_marker != null)
                            fields |= marker_.from(op.out_marker, true, false, false, false, false, false);
                        bool need_request = false;
                        // The non-short-circuit & evaluates both operands; both must hold for the
                        // visibility case to count.
                        if ((fields & Marker.Field.Visibility) != 0 & viewPublicIssue)//important for self-hosted
                        {
                            if (marker_.Visibility == Marker.VisibilityEnum.All)
                                need_request = true;
                        }
                        if ((fields & Marker.Field.Assigned) != 0)
                        {
                            // Assigned and watcher names are compared ordinally, so they must
                            // match the user's e-mail exactly, including case.
                            if (string.Equals(marker_.Assigned, me))
                                need_request = true;
                        }
                        if ((fields & Marker.Field.Watchers) != 0)
                        {
                            foreach (string w in marker_.Watchers)
                                if (string.Equals(w, me))
                                {
                                    need_request = true;
                                    break;
                                }
                        }
                        if (need_request)
                        {
                            SMarker sm = new SMarker { GUID = marker_.GUID };
                            sm.update_guid();
                            SMarkerOperation get = new SMarkerOperation()
                            {
                                projectReference = projectReference,
                                code = SMarkerOperation.Code.Get,
                                in_marker = sm,
                            };
                            // The Get is built without a src value, unlike the synthetic Delete
                            // ops in this method.
                            beginOperation(get);
                        }
                    }
                }
            }
            else
            {
                // On failure, only local ops whose marker is still loaded are rolled back; failed
                // remote ops change nothing.
                if (marker_ != null && op.src != SMarkerOperation.Src.Remote)
                {
                    switch (op.code)
                    {
                        // A failed Add is undone by completing a synthetic remote Delete as Ok.
                        // That removes the marker from the map, the list and the clash data, and
                        // posts a deletion event.
                        case SMarkerOperation.Code.Add:
                            {
                                //rollback new issue
                                SMarker sm = new SMarker { GUID = marker_.GUID };
                                sm.update_guid();
                                SMarkerOperation de = new SMarkerOperation()
                                {
                                    projectReference = projectReference,
                                    code = SMarkerOperation.Code.Delete,
                                    in_marker = sm,
                                    src = SMarkerOperation.Src.Remote
                                };
                                endOperation(amazon.lib.ResultInfo.Ok, de);
                            }
                            break;
                        // A failed Change starts a Get to reload the marker's server state.
                        // isPosted is recomputed from the change log.
                        case SMarkerOperation.Code.Change:
                            {
                                SMarker sm = new SMarker { GUID = marker_.GUID };
                                sm.update_guid();
                                SMarkerOperation ge = new SMarkerOperation()
                                {
                                    projectReference = projectReference,
                                    code = SMarkerOperation.Code.Get,
                                    in_marker = sm
                                };
                                beginOperation(ge);
                                marker_.isPosted = !cache.existLogMarkerChange(marker_.GUID);
                            }
                            break;
                        // A failed AddComments removes the sent comments from the marker. An
                        // added-comments event with an empty list is still posted when listeners
                        // exist.
                        case SMarkerOperation.Code.AddComments:
                            if (op.in_comments != null)
                            {
                                marker_.removeComments(op.in_comments);
                                if (enable_events && OnMarkerAddedComments != null)
                                {
                                    List<Marker.Comment> newComments = new List<Marker.Comment>(0);
                                    postOnMarkerAddedComments(marker_, newComments);
                                }
                            }
                            break;
                    }
                }
            }
            // Uploading fields are refreshed only for a local Change once the cache reports
            // completion. The marker is looked up again because a synthetic Delete above may have
            // removed it.
            if (server_cache_complete)
            {
                if (op.src != SMarkerOperation.Src.Remote && 
                    op.code == SMarkerOperation.Code.Change && op.in_marker != null)
                {
                    //update uploading fields simple server cash
                    Marker m = GetLoaded(op.in_marker.GUID);
                    if (m != null)
                    {
                        uploadingFieldsUpdate(m);
                    }
                }
            }
        }
        /// <summary>
        /// Moves every per-field change time that has been set back to the marker's creation time;
        /// times still at DateTime.MinValue stay unset. Example: created = T0, t_title = T0 + 5
        /// min, t_pin = MinValue. The result is t_title = T0, and t_pin stays MinValue.
        /// </summary>
        private void resetTimes(SMarker sm)
        {
            if (sm.t_reporter != DateTime.MinValue) sm.t_reporter = sm.created;
            if (sm.t_lines != DateTime.MinValue) sm.t_lines = sm.created;
            if (sm.t_title != DateTime.MinValue) sm.t_title = sm.created;
            if (sm.t_status != DateTime.MinValue) sm.t_status = sm.created;
            if (sm.t_priority != DateTime.MinValue) sm.t_priority = sm.created;
            if (sm.t_watchers != DateTime.MinValue) sm.t_watchers = sm.created;
            if (sm.t_visibility != DateTime.MinValue) sm.t_visibility = sm.created;
            if (sm.t_tags != DateTime.MinValue) sm.t_tags = sm.created;
            if (sm.t_deadline != DateTime.MinValue) sm.t_deadline = sm.created;
            if (sm.t_assigned != DateTime.MinValue) sm.t_assigned = sm.created;
            if (sm._t_camera != DateTime.MinValue) sm._t_camera = sm.created;
            if (sm._t_bind3d != DateTime.MinValue) sm._t_bind3d = sm.created;
            if (sm._t_snapshot != DateTime.MinValue) sm._t_snapshot = sm.created;
            if (sm._t_selections != DateTime.MinValue) sm._t_selections = sm.created;
            if (sm._t_sectioncuts != DateTime.MinValue) sm._t_sectioncuts = sm.created;
            if (sm._t_sheet != DateTime.MinValue) sm._t_sheet = sm.created;
            if (sm.t_compare_sheet != DateTime.MinValue) sm.t_compare_sheet = sm.created;
            if (sm._t_clash != DateTime.MinValue) sm._t_clash = sm.created;
            if (sm._t_vis_select != DateTime.MinValue) sm._t_vis_select = sm.created;
            if (sm._t_color_select != DateTime.MinValue) sm._t_color_select = sm.created;
            if (sm._t_phase_select != DateTime.MinValue) sm._t_phase_select = sm.created;
            if (sm.t_internal_properties != DateTime.MinValue) sm.t_internal_properties = sm.created;
            if (sm.t_stamp_color != DateTime.MinValue) sm.t_stamp_color = sm.created;
            if (sm.t_stamp_abbr != DateTime.MinValue) sm.t_stamp_abbr = sm.created;
            if (sm.t_stamp_scale != DateTime.MinValue) sm.t_stamp_scale = sm.created;
            if (sm.t_pin != DateTime.MinValue) sm.t_pin = sm.created;
            if (sm.t_zenrovex_links != DateTime.MinValue) sm.t_zenrovex_links = sm.created;
        }
        /// <summary>
        /// Writes markers into a new ZIP project and returns true, or logs the exception and
        /// returns false. A null list means every loaded marker. Each marker goes to a separate
        /// Cache bound to the ZIP, together with its snapshots and the files of its attachment,
        /// markup and Differences comments. File-copy errors for one item are logged and do not
        /// stop the export.
        /// </summary>
        protected internal bool Export(List<Marker> markers, string file_name)
        {
            try
            {
                // remove zip file
                try
                {
                    // Any old file at the target path is deleted first. A failed delete is ignored
                    // here, and if CreateZIP then throws, the outer catch returns false.
                    if (File.Exists(file_name)) File.Delete(file_name);
                }
                catch { }
                using (Project project = Project.CreateZIP(file_name))
                {
                    // cache2 is a second cache bound to the ZIP project. makeCacheId gives it the
                    // id whose storage folder is removed once it is flushed.
                    Cache cache2 = new Cache();
                    cache2.OpenProjectZIP(project.GetProjectReference(), project);
                    cache2.makeCacheId();
                    if (markers == null) markers = markersList;
                    foreach (Marker m in markers)
                    {
                        // create(true) gives the storage form of the marker that is written to the
                        // package.
                        SMarker sm = m.create(true);
                        if (sm.snapshot != null)
                        {
                            try
                            {
                                string file_name_s;
                                // The small and the original snapshot are copied in two separate
                                // calls. Each stream is set on the snapshot only for the duration
                                // of its addSnapshot call and is disposed afterwards. A missing
                                // file simply skips that copy.
                                if (cache.GetSnapshotFile(sm, true, out file_name_s))
                                {
                                    using (sm.snapshot.data_small = new FileStream(file_name_s, FileMode.Open, FileAccess.Read))
                                    {
                                        cache2.addSnapshot(sm, false);
                                    }
                                }
                                if (cache.GetSnapshotFile(sm, false, out file_name_s))
                                {
                                    using (sm.snapshot.data_original = new FileStream(file_name_s, FileMode.Open, FileAccess.Read))
                                    {
                                        cache2.addSnapshot(sm, false);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write("{0}", ex.ToString());
                            }
                        }
                        // An issue with comment history is exported as its state before the first
                        // change (GetState with no comment undoes them all), with the comments and
                        // markups of the full copy: import replays the change comments onto it.
                        if (m.orderComments != null && m.orderComments.Count > 0)
                        {
                            Marker.Comment com0;
                            Marker m_state = GetState(m, null, out com0);
                            SMarker sm_state = m_state.create(false);

                            sm_state.comments = sm.comments;
                            sm_state.markups = sm.markups;
                            sm_state.markups_comment_guid = sm.markups_comment_guid;
                            sm_state.markups_comment_GUID = sm.markups_comment_GUID;
                            sm = sm_state;
                            // Resetting the times makes every set field time of the pre-change
                            // state equal to its creation time.
                            resetTimes(sm);
                        }
                        // Link data and integration data are cleared on the written copy, so the
                        // package carries neither.
                        sm.ClearLinks();
                        sm.ClearProcore();
                        cache2.add(sm);
                        // Attachment and Markups comments carry files. The small copy is taken
                        // only when the comment reports one; the original is always looked up.
                        if (sm.comments != null)
                        {
                            foreach (SMarker.Comment com in sm.comments)
                            {
                                if (com.type == SMarker.Comment.CommentType.Attachment ||
                                    com.type == SMarker.Comment.CommentType.Markups)
                                {
                                    try
                                    {
                                        string file_name_c;
                                        if (com.ExistSmall())
                                        {
                                            if (cache.GetAttachmentFile(sm, com, true, out file_name_c))
                                            {
                                                using (com.data_small = new FileStream(file_name_c, FileMode.Open, FileAccess.Read))
                                                {
                                                    cache2.addAttachment(sm, com, false);
                                                }
                                            }
                                        }
                                        if (cache.GetAttachmentFile(sm, com, false, out file_name_c))
                                        {
                                            using (com.data_original = new FileStream(file_name_c, FileMode.Open, FileAccess.Read))
                                            {
                                                cache2.addAttachment(sm, com, false);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Write("{0}", ex.ToString());
                                    }
                                }
                                else if (com.type == SMarker.Comment.CommentType.Differences)
                                {
                                    if (com.prev_marker != null && com.prev_marker.snapshot != null)
                                    {
                                        try
                                        {
                                            string file_name_c;
                                            if (cache.GetSnapshotFile(sm, com.prev_marker.snapshot, true, out file_name_c))
                                            {
                                                using (com.prev_marker.snapshot.data_small = new FileStream(file_name_c, FileMode.Open, FileAccess.Read))
                                                {
                                                    cache2.addSnapshot(sm, com.prev_marker.snapshot, false);
                                                }
                                            }
                                            if (cache.GetSnapshotFile(sm, com.prev_marker.snapshot, false, out file_name_c))
                                            {
                                                using (com.prev_marker.snapshot.data_original = new FileStream(file_name_c, FileMode.Open, FileAccess.Read))
                                                {
                                                    cache2.addSnapshot(sm, com.prev_marker.snapshot, false);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Write("{0}", ex.ToString());
                                        }
                                    }
                                    if (com.new_marker != null && com.new_marker.snapshot != null)
                                    {
                                        try
                                        {
                                            // Both stream fields of the new snapshot are cleared
                                            // first, and its files are opened with
                                            // FileShare.ReadWrite. The earlier copies in this loop
                                            // open their files without that sharing mode.
                                            com.new_marker.snapshot.data_small = com.new_marker.snapshot.data_original = null;
                                            string file_name_c;
                                            if (cache.GetSnapshotFile(sm, com.new_marker.snapshot, true, out file_name_c))
                                            {
                                                using (com.new_marker.snapshot.data_small = new FileStream(file_name_c, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite))
                                                {
                                                    cache2.addSnapshot(sm, com.new_marker.snapshot, false);
                                                }
                                            }
                                            if (cache.GetSnapshotFile(sm, com.new_marker.snapshot, false, out file_name_c))
                                            {
                                                using (com.new_marker.snapshot.data_original = new FileStream(file_name_c, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite))
                                                {
                                                    cache2.addSnapshot(sm, com.new_marker.snapshot, false);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Write("{0}", ex.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Flushing writes cache2's content. Its working folder under FolderStorage is
                    // then deleted, still inside the using block that disposes the ZIP project.
                    cache2.Flush();
                    string folder_Cache = Cache.FolderStorage.folder_path + "/" + cache2.cacheId.guid;
                    if (Directory.Exists(folder_Cache))
                        Directory.Delete(folder_Cache, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// If the cache entry permits editing the watcher flag and tryAddLocalUserAsWatcher reports
        /// that it added the local user, the marker is saved through Change with the given source.
        /// </summary>
        private void checkIAmWatcher(Marker marker, SMarkerOperation.Src src)
        {
            if (cache.IsEnable(cache.Get(marker.GUID), Marker.OP.EditIAmWathcher))
            {
                if (tryAddLocalUserAsWatcher(marker))
                {
                    Change(marker, true, src);
                }
            }
        }
        /// <summary>
        /// Nothing happens when no project is open. Otherwise server mode is chosen when the
        /// project reference has a non-empty bucket name, and local mode when it does not.
        /// </summary>
        public void Import(string file_name)
        {
            if (projectReference == null)
            {
            }
            else
            {
                bool is_server = !string.IsNullOrEmpty(projectReference.BucketName);
                import(file_name, is_server, SMarkerOperation.Src.Import);
            }
        }
        /// <summary>
        /// Applies the field values a Differences comment recorded to marker m, and returns true
        /// only if at least one field of m changed. A snapshot sm_diff of m's current state is
        /// built. Each field flagged in sc.differences is then overwritten from sc.new_marker, with
        /// its change time set to the comment's creation time. Comments of other types, or with no
        /// flagged fields, return false without touching m. sc.new_marker is read whenever any flag
        /// is set.
        /// </summary>
        private bool generateChange(Marker m, SMarker.Comment sc)
        {
            if (sc.type == SMarker.Comment.CommentType.Differences && sc.differences != SMarker.Field.None)
            {
                SMarker sm_diff = m.create(false);
                // Tests whether a given field bit is present in the differences mask.
                Func<SMarker.Field, SMarker.Field, bool> check = (SMarker.Field diff, SMarker.Field field) =>
                {
                    return (diff & field) != 0;
                };
                // Example: differences = Title | Status copies only title and status from
                // new_marker, and only t_title and t_status are set to sc.created; every other
                // field keeps m's value.
                if (check(sc.differences, SMarker.Field.Reporter))
                {
                    sm_diff.reporter = sc.new_marker.reporter;
                    sm_diff.t_reporter = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Lines))
                {
                    sm_diff.lines = sc.new_marker.lines;
                    sm_diff.t_lines = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Title))
                {
                    sm_diff.title = sc.new_marker.title;
                    sm_diff.t_title = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Status))
                {
                    sm_diff.status = sc.new_marker.status;
                    sm_diff.t_status = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Priority))
                {
                    sm_diff.priority = sc.new_marker.priority;
                    sm_diff.t_priority = sc.created;
                }
                if (check(sc.differences, SMarker.Field.WatcherS))
                {
                    sm_diff.watchers = sc.new_marker.watchers;
                    sm_diff.t_watchers = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Visibility))
                {
                    sm_diff.visibility = sc.new_marker.visibility;
                    sm_diff.t_visibility = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Tags))
                {
                    sm_diff.tags = sc.new_marker.tags;
                    sm_diff.t_tags = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Deadline))
                {
                    sm_diff.deadline = sc.new_marker.deadline;
                    sm_diff.t_deadline = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Assigned))
                {
                    sm_diff.assigned = sc.new_marker.assigned;
                    sm_diff.t_assigned = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Camera))
                {
                    sm_diff.camera = sc.new_marker.camera;
                    sm_diff._t_camera = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Bind3d))
                {
                    sm_diff.bind3d = sc.new_marker.bind3d;
                    sm_diff._t_bind3d = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Selections))
                {
                    sm_diff.selections = sc.new_marker.selections;
                    sm_diff._t_selections = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Sectioncuts))
                {
                    sm_diff.sectioncuts = sc.new_marker.sectioncuts;
                    sm_diff._t_sectioncuts = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Sheet))
                {
                    sm_diff.sheet = sc.new_marker.sheet;
                    sm_diff._t_sheet = sc.created;
                }
                if (check(sc.differences, SMarker.Field.CompareSheet))
                {
                    sm_diff.compare_sheet = sc.new_marker.compare_sheet;
                    sm_diff.t_compare_sheet = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Clash))
                {
                    sm_diff.clash = sc.new_marker.clash;
                    sm_diff._t_clash = sc.created;
                }
                if (check(sc.differences, SMarker.Field.VisSelect))
                {
                    sm_diff.vis_select = sc.new_marker.vis_select;
                    sm_diff._t_vis_select = sc.created;
                }
                if (check(sc.differences, SMarker.Field.ColorSelect))
                {
                    sm_diff.color_select = sc.new_marker.color_select;
                    sm_diff._t_color_select = sc.created;
                }
                if (check(sc.differences, SMarker.Field.PhaseSelect))
                {
                    sm_diff.phase_select = sc.new_marker.phase_select;
                    sm_diff._t_phase_select = sc.created;
                }
                if (check(sc.differences, SMarker.Field.InternalProperties))
                {
                    sm_diff.internal_properties = sc.new_marker.internal_properties;
                    sm_diff.t_internal_properties = sc.created;
                }
                if (check(sc.differences, SMarker.Field.StampColor))
                {
                    sm_diff.stamp_color = sc.new_marker.stamp_color;
                    sm_diff.t_stamp_color = sc.created;
                }
                if (check(sc.differences, SMarker.Field.StampAbbr))
                {
                    sm_diff.stamp_abbr = sc.new_marker.stamp_abbr;
                    sm_diff.t_stamp_abbr = sc.created;
                }
                if (check(sc.differences, SMarker.Field.StampScale))
                {
                    sm_diff.stamp_scale = sc.new_marker.stamp_scale;
                    sm_diff.t_stamp_scale = sc.created;
                }
                if (check(sc.differences, SMarker.Field.Pin))
                {
                    sm_diff.pin = sc.new_marker.pin;
                    sm_diff.t_pin = sc.created;
                }
                if (check(sc.differences, SMarker.Field.ZENROVEXLinks))
                {
                    sm_diff.zenrovex_links = sc.new_marker.zenrovex_links;
                    sm_diff.t_zenrovex_links = sc.created;
                }
                // from returns the flags of the fields whose values differed. A comment whose
                // recorded values already match m therefore yields None and a false result.
                Marker.Field fields = m.from(sm_diff, true, false, false, false, false, false);
                return fields != Marker.Field.None;
            }
            return false;
        }
    }
}
