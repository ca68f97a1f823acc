/*
 * Imports parsed BCF issue packages into the marker store. bcf_import walks the topic folders one
 * at a time. For each folder it builds an SMarker from the topic's fields, each with its own
 * timestamp, and puts the comments and viewpoints into one ordered history. It turns that history
 * into text, diff and markups comments. The result either becomes a new marker or is merged into a
 * loaded marker found by the topic GUID. When merging, the part of the history the marker already
 * holds is cut off and each remaining change is checked against permissions. Counts of created,
 * updated and rejected folders come back in ImportStats.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using amazon;
using ralveto;
using vim;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>Returns ImportStats</summary>

        ImportStats bcf_import(
            ralveto.Project.ViewerSceneProps viewerSceneProps,
            string file_name, bcf.BCFFile bcfFile, FindTarget findTarget, bool renameGuids = true)
        {
            // Imports every topic folder of a parsed issue package. A folder becomes a new marker,
            // or its changes merge into the marker that already carries the same BcfGuid. Each
            // folder is handled on its own, so an exception in one only adds to Rejected and the
            // loop goes on with the next.
            ImportStats stat;
            // All three counters start at zero. Created or Updated grows by one for each folder
            // that goes through, and Rejected grows by one for each folder that fails or is
            // refused. The permission check below is the only place that sets Rejected in bulk
            // instead of counting it up.
            stat = new ImportStats();

            // A package without folders returns all-zero counts, not a rejection.
            if (bcfFile.folders == null)
                return stat;

            // Without the right to create markers nothing is imported, and every folder counts as
            // rejected, even those that would only update existing markers.
            if (!IsEnable(null, Marker.OP.CreateMarker))
            {
                // Example: a package with 12 folders and no create right returns Rejected = 12,
                // Created = 0 and Updated = 0. None of the folders are read.
                stat.Rejected = bcfFile.folders.Count;
                return stat;
            }

            // Maps each source topic GUID stored in a loaded marker's "BcfGuid" property to that
            // marker. When two markers share a GUID the first in markersList wins, because later
            // duplicates are skipped instead of overwriting it.
            var loadedBcfGuids = new Dictionary<Guid, Marker>();
            // markersList is read once, before any folder is handled. Markers created by this
            // import are never put into the map, so a later folder in the same package can match
            // them only through GetLoaded.
            foreach (Marker m in markersList)
            {
                Guid bcfGuid;
                // Markers without a BcfGuid property are left out of the map. Only markers that
                // came from an earlier import, or carry the property for another reason, can be
                // matched through it.
                if (m.InternalPropertyTryGet("BcfGuid", out bcfGuid))
                {
                    if (!loadedBcfGuids.ContainsKey(bcfGuid))
                        loadedBcfGuids.Add(bcfGuid, m);
                }
            }

            // All future timestamps below are clamped to this value, so it uses the same clock
            // offset as the rest of the marker data.
            DateTime localUtcNow = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);

            // Each folder goes through the same steps in order: parse the name, build the new
            // SMarker from the topic, order comments and viewpoints, turn them into marker
            // comments, then create a marker or merge into one. Counters change only at the end or
            // in the catch.
            foreach (bcf.Folder bcfFolder in bcfFile.folders)
            {
                // The outer try turns a failure in any step of one folder into one Rejected.
                // Nothing here undoes what earlier folders already created or changed, and the
                // loop goes on with the next folder.
                try
                {
                    // редкость - но при переименовании папки
                    // фактическое ее имя остается прежним
                    Guid bcfGuid, markerGuid;
                    // The folder name must parse as a GUID. Any other folder is logged and skipped
                    // without counting as rejected.
                    try
                    {
                        // The string constructor of Guid throws on a null or malformed name. That
                        // exception is caught by the inner handler just below, not by the outer
                        // one, so the folder is skipped instead of rejected.
                        bcfGuid = new Guid(bcfFolder.Name);
                        // markerGuid starts out equal to the topic GUID. Without renameGuids, a
                        // newly created marker therefore reuses the topic's own identity.
                        markerGuid = bcfGuid;
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write("{0}", e.ToString());
                        // Skipping here leaves stat untouched. A package made only of badly named
                        // folders returns all-zero counts.
                        continue;
                    }

                    // With renameGuids the new marker gets a fresh identity. The original topic
                    // GUID is still kept in the "BcfGuid" property, and the existing-marker lookup
                    // later uses it.
                    if (renameGuids)
                    {
                        // Only the marker's identity is replaced here. bcfGuid keeps the topic
                        // GUID for the lookup of an existing marker near the end of the folder.
                        markerGuid = System.Guid.NewGuid();
                    }

                    // без комментариев проигнорируем
                    if (bcfFolder.markup == null)
                    {
                        // A folder without markup, like one without a topic below, is dropped
                        // silently and does not show in any counter.
                        continue;
                    }
                    bcf.Markup bcfMarkup = bcfFolder.markup;

                    // выдернем topic
                    if (bcfMarkup.Topic == null)
                    {
                        continue;
                    }
                    bcf.topicType bcfTopic = bcfMarkup.Topic;

                    // Every t_* field set below is the timestamp of one field. A field left at
                    // DateTime.MinValue counts as "not set", and both the merge and the permission
                    // checks rely on that.
                    SMarker newSMarker = new SMarker();
                    // GUID and update_guid go together as a pair, here and at each other place in
                    // this method where a marker or comment GUID is set.
                    newSMarker.GUID = markerGuid;
                    newSMarker.update_guid();

                    // The starting marker and the scratch marker built for each later viewpoint
                    // both start at version 1.
                    newSMarker.version = 1;

                    // Creation time is moved to UTC, capped at local "now", and replaced with
                    // "now" when missing. A topic dated in the future is therefore stored as
                    // created at import time.
                    DateTime created = bcfTopic.CreationDate.ToUniversalTime();
                    // Example: a topic dated one hour after localUtcNow is stored with creation
                    // time localUtcNow.
                    if (created > localUtcNow)
                        created = localUtcNow;
                    // A missing creation date arrives as DateTime.MinValue. Replacing it keeps
                    // every t_* field stamped with created from reading as "not set".
                    if (created == DateTime.MinValue)
                        created = localUtcNow;

                    DateTime modified;
                    // Without a modification date the topic counts as modified when it was
                    // created, so every field change below is timestamped with the creation time.
                    if (bcfTopic.ModifiedDateSpecified)
                    {
                        // The modification date gets the same clamp and fallback as the creation
                        // date. In both branches modified is never later than localUtcNow.
                        modified = bcfTopic.ModifiedDate.ToUniversalTime();
                        if (modified > localUtcNow)
                            modified = localUtcNow;
                        if (modified == DateTime.MinValue)
                            modified = localUtcNow;
                    }
                    else
                    {
                        modified = created;
                    }

                    // The marker's creation time is the clamped topic date. It also seeds timeVp,
                    // the clock for generated history entries further down.
                    newSMarker.created = created;

                    // The last modifier, when present, replaces the creator as reporter and the
                    // timestamp moves with it. The current user is the final fallback.
                    newSMarker.reporter = bcfTopic.CreationAuthor;
                    // t_reporter follows whichever author ends up in reporter. It is the creation
                    // time for the creation author, and the modification time when a modifying
                    // author replaces it.
                    newSMarker.t_reporter = created;

                    if (!String.IsNullOrEmpty(bcfTopic.ModifiedAuthor))
                    {
                        newSMarker.reporter = bcfTopic.ModifiedAuthor;
                        newSMarker.t_reporter = modified;
                    }

                    if (String.IsNullOrEmpty(newSMarker.reporter))
                    {
                        // This fallback leaves t_reporter as it was. A topic with no authors at
                        // all therefore gets the current user as reporter, stamped with the
                        // creation time.
                        newSMarker.reporter = UserInfo.CurrentUserEMail;
                    }

                    if (newSMarker.t_reporter == DateTime.MinValue)
                        newSMarker.t_reporter = localUtcNow;

                    // The title is capped at 255 characters. If there is room, the description is
                    // appended after ": " and the appended part is also kept as the "desc"
                    // property. Example: a 250-character title leaves 255 - 250 - 2 = 3 characters
                    // of description. At 253 characters or more no description is appended.
                    newSMarker.title = bcfTopic.Title;
                    // A null title becomes empty, so Length and the concatenation below never meet
                    // null.
                    if (newSMarker.title == null) newSMarker.title = "";
                    int len = newSMarker.title.Length;
                    if (len > 255)
                    {
                        // A title longer than 255 characters is cut to exactly 255. The
                        // description is then dropped completely and no desc property is written.
                        newSMarker.title = newSMarker.title.Substring(0, 255);
                    }
                    else if (!String.IsNullOrEmpty(bcfTopic.Description))
                    {
                        string description = bcfTopic.Description;

                        int l = description.Length;
                        if (len + 2 + l > 255)
                        {
                            // Example: a 100-character title and a 200-character description give
                            // 100 + 2 + 200 = 302, which is over 255. l becomes 153 and the
                            // description is cut to 153 characters, so the full title is exactly
                            // 255.
                            l = 255 - len - 2;
                            if (l > 0)
                                description = description.Substring(0, l);
                            else
                                description = null;
                        }

                        if (description != null)
                        {
                            newSMarker.title = newSMarker.title + ": " + description;
                            // desc holds only the part actually appended, which may be shortened.
                            // It is not the full topic description.
                            newSMarker.InternalPropertySet("desc", description);
                        }
                    }
                    // t_title is stamped with the modification time even when the title is empty.
                    newSMarker.t_title = modified;

                    // t_assigned is set even for an empty string, because only null is tested
                    // here. The empty value is then replaced with the current user.
                    newSMarker.assigned = bcfTopic.AssignedTo;
                    if (newSMarker.assigned != null)
                        newSMarker.t_assigned = modified;

                    if (String.IsNullOrEmpty(newSMarker.assigned))
                    {
                        newSMarker.assigned = UserInfo.CurrentUserEMail;
                    }

                    // A topic with no assignee ends up assigned to the current user, stamped with
                    // import time. An empty assignee gets the current user too, but stamped with
                    // the modification time.
                    if (newSMarker.t_assigned == DateTime.MinValue)
                        newSMarker.t_assigned = localUtcNow;

                    // The deadline keeps the topic's due date but is timestamped with the
                    // modification time, like the other fields.
                    if (bcfTopic.DueDateSpecified)
                    {
                        // The due date is moved to UTC but, unlike the creation and modification
                        // dates, it is not capped at localUtcNow. Future deadlines are therefore
                        // kept as they are.
                        newSMarker.deadline = bcfTopic.DueDate.ToUniversalTime();
                        newSMarker.t_deadline = modified;
                    }

                    // Always the folder's own GUID, whatever renameGuids chose for the marker
                    // itself. Merging depends on this link.
                    newSMarker.InternalPropertySet("BcfGuid", new Guid(bcfFolder.Name));
                    // Setting BcfViewGuid on the same properties later does not change this stamp.
                    // t_internal_properties stays at the modification time until a diff replaces
                    // it.
                    newSMarker.t_internal_properties = modified;

                    // Unknown status strings leave the status and t_status untouched, so they do
                    // not take part in the merge. "Assigned" is read as InProgress.
                    if (!String.IsNullOrEmpty(bcfTopic.TopicStatus))
                    {
                        try
                        {
                            // Matching is exact and case sensitive. A lower-case "open" or
                            // "closed" falls into no case and leaves the status unset.
                            switch (bcfTopic.TopicStatus)
                            {
                                case "Open":
                                case "ReOpened":
                                    newSMarker.status = SMarker.StatusEnum.Open;
                                    newSMarker.t_status = modified;
                                    break;

                                case "InProgress":
                                case "In Progress":
                                case "Assigned":     // самописный статус из старого экспортера
                                    newSMarker.status = SMarker.StatusEnum.InProgress;
                                    newSMarker.t_status = modified;
                                    break;

                                case "Solved":
                                case "Resolved":
                                    newSMarker.status = SMarker.StatusEnum.Solved;
                                    newSMarker.t_status = modified;
                                    break;

                                case "Closed":
                                    newSMarker.status = SMarker.StatusEnum.Closed;
                                    newSMarker.t_status = modified;
                                    break;
                            }
                        }
                        catch {}
                    }

                    // Priority accepts either the name or its digit 0–5. Any other value leaves
                    // the priority unset.
                    if (!String.IsNullOrEmpty(bcfTopic.Priority))
                    {
                        try
                        {
                            // The string is matched exactly as well. A value such as "High" or "6"
                            // matches no case, so the priority and t_priority keep their defaults.
                            switch (bcfTopic.Priority)
                            {
                                case "None":
                                case "0":
                                    newSMarker.priority = SMarker.PriorityEnum.None;
                                    newSMarker.t_priority = modified;
                                    break;

                                case "Trivial":
                                case "1":
                                    newSMarker.priority = SMarker.PriorityEnum.Trivial;
                                    newSMarker.t_priority = modified;
                                    break;

                                case "Minor":
                                case "2":
                                    newSMarker.priority = SMarker.PriorityEnum.Minor;
                                    newSMarker.t_priority = modified;
                                    break;

                                case "Major":
                                case "3":
                                    newSMarker.priority = SMarker.PriorityEnum.Major;
                                    newSMarker.t_priority = modified;
                                    break;

                                case "Critical":
                                case "4":
                                    newSMarker.priority = SMarker.PriorityEnum.Critical;
                                    newSMarker.t_priority = modified;
                                    break;

                                case "Blocker":
                                case "5":
                                    newSMarker.priority = SMarker.PriorityEnum.Blocker;
                                    newSMarker.t_priority = modified;
                                    break;
                            }
                        }
                        catch {}
                    }

                    // Tags are stamped with the creation time, while the other fields use the
                    // modification time.
                    newSMarker.tags = bcf_tags(file_name, bcfFolder.markup.Topic);
                    newSMarker.t_tags = created;

                    // отсортируем комментарии
                    var comments = new List<bcf.Comment>();

                    if (bcfMarkup.Comment != null)
                    {
                        for (int i = 0; i < bcfMarkup.Comment.Length; ++i)
                        {
                            bcf.Comment c = bcfMarkup.Comment[i];
                            if (c != null)
                                comments.Add(c);
                        }
                    }

                    // Comments are ordered by their own date, which sets the order of the whole
                    // history rebuilt below. Null entries are dropped first so the comparer never
                    // meets them.
                    comments.Sort((a, b) => { return DateTime.Compare(a.Date, b.Date); });

                    // viewpoints holds the listed viewpoints by GUID. Entries are removed as
                    // comments claim them, so after the comment pass it holds only viewpoints that
                    // no comment refers to.
                    var viewpoints = new Dictionary<string, bcf.ViewPoint>();
                    // vis and snaps start as the folder's visualization and snapshot dictionaries
                    // keyed by file name. The branch without a viewpoint list may swap in
                    // one-entry dictionaries. Both are handed to every bcf_importViewpoint call
                    // below.
                    var vis = bcfFolder.viewpoints;
                    var snaps = bcfFolder.snapshots;

                    // This list mixes bcf.ViewPoint and bcf.Comment objects in history order. All
                    // later code tells them apart with "as" casts.
                    var orderedViewpointsAndComments = new List<object>();

                    // Packages with no viewpoint list get one synthetic viewpoint built from the
                    // folder's single viewpoint and snapshot files. It enters the history only
                    // when both files exist.
                    if (bcfMarkup.Viewpoints == null)
                    {
                        // если список вьюпоинтов отсутствует - создадим свой
                        bcf.ViewPoint vp = new bcf.ViewPoint();
                        // The synthetic viewpoint's fresh GUID is not in the viewpoints map, which
                        // stays empty in this branch. No comment can claim it, so it can only
                        // enter the history through the check below.
                        vp.Guid = System.Guid.NewGuid().ToString();

                        if (bcfFolder.viewpoint != null)
                        {
                            vis = new Dictionary<string, bcf.VisualizationInfo>(1);
                            // vp.Viewpoint and the dictionary key use the same file name. That is
                            // how the synthetic viewpoint is linked to the folder's single
                            // visualization.
                            vis.Add("viewpoint.bcfv", bcfFolder.viewpoint);
                            vp.Viewpoint = "viewpoint.bcfv";
                        }

                        if (bcfFolder.snapshot != null)
                        {
                            snaps = new Dictionary<string, bcf.SnapShot>(1);
                            snaps.Add("snapshot.png", bcfFolder.snapshot);
                            vp.Snapshot = "snapshot.png";
                        }
                        if (bcfFolder.viewpoint != null && bcfFolder.snapshot != null)
                            orderedViewpointsAndComments.Add(vp);
                    }
                    else if (bcfMarkup.Viewpoints.Length > 0)
                    {
                        // Viewpoints are keyed by GUID, and a repeated GUID keeps the first entry.
                        for (int i = 0; i < bcfMarkup.Viewpoints.Length; ++i)
                        {
                            bcf.ViewPoint vp = bcfMarkup.Viewpoints[i];
                            // A viewpoint's Guid string is used as the key directly. A null Guid
                            // would make ContainsKey throw, and the whole folder would then count
                            // as rejected in the outer catch.
                            if (!viewpoints.ContainsKey(vp.Guid))
                                viewpoints.Add(vp.Guid, vp);
                        }
                    }

                    // Добавим комментарии в массив refreshes сортируя его по времени создания
                    foreach (bcf.Comment c in comments)
                    {
                        // A comment that refers to a listed viewpoint pulls that viewpoint in
                        // directly before itself, but only the first time. Later comments on the
                        // same viewpoint find it already removed and add only themselves.
                        if (c.Viewpoint != null)
                        {
                            string guid = c.Viewpoint.Guid;
                            bcf.ViewPoint vp;
                            if (viewpoints.TryGetValue(guid, out vp))
                            {
                                orderedViewpointsAndComments.Add(vp);
                                viewpoints.Remove(guid);
                            }
                        }
                        // Every non-null comment enters the history, whether or not it refers to a
                        // viewpoint, and in the order set by its date.
                        orderedViewpointsAndComments.Add(c);
                    }

                    // Viewpoints no comment refers to are placed by their Index. Each goes before
                    // the listed viewpoint with the nearest larger Index. Example: with indices 2
                    // and 7 listed, index 5 goes before 7 (delta 2). With no larger index, or no
                    // Index at all, it is appended.
                    if (viewpoints.Count > 0)
                    {
                        // Leftover viewpoints are taken in the dictionary's enumeration order.
                        // Each insertion shifts positions, so it can change where a later leftover
                        // lands.
                        foreach (KeyValuePair<string, bcf.ViewPoint> pair in viewpoints)
                        {
                            bcf.ViewPoint vp = pair.Value;

                            if (vp.IndexSpecified)
                            {
                                int bestIndex = -1;
                                int bestDelta = 0;
                                for (int c = 0; c < orderedViewpointsAndComments.Count; ++c)
                                {
                                    bcf.ViewPoint v = orderedViewpointsAndComments[c] as bcf.ViewPoint;
                                    if (v != null)
                                    {
                                        if (v.IndexSpecified)
                                        {
                                            // Only listed viewpoints with a strictly larger Index
                                            // can be targets. Viewpoints with an equal or smaller
                                            // Index are ignored, as are comments.
                                            if (vp.Index < v.Index)
                                            {
                                                int delta = v.Index - vp.Index;
                                                // When two targets have the same delta, the earlier
                                                // position wins, because only a strictly smaller
                                                // delta replaces the best one found so far.
                                                if (bestIndex == -1 || delta < bestDelta)
                                                {
                                                    bestIndex = c;
                                                    bestDelta = delta;
                                                }
                                            }
                                        }
                                    }
                                }
                                if (bestIndex != -1)
                                    orderedViewpointsAndComments.Insert(bestIndex, vp);
                                else
                                    orderedViewpointsAndComments.Add(vp);
                            }
                            else
                            {
                                // A viewpoint without an Index goes to the end of the history,
                                // after all comments.
                                orderedViewpointsAndComments.Add(vp);
                            }
                        }
                    }

                    // расчет
                    // добавит дополнительные комментарии дифф, 
                    // и создаст стартовый BCF SMarker в
                    // маркере mark
                    var comments_app = new List<Marker.Comment>();
                    // tmp_mark keeps the first viewpoint's view and snapshot. It becomes the
                    // snapshot of a newly created marker and the starting state for the merge.
                    var tmp_mark = new SMarker();

                    // An empty history leaves comments_app empty and tmp_mark blank. A newly
                    // created marker then gets no snapshot and no generated comments.
                    if (orderedViewpointsAndComments.Count > 0)
                    {
                        // The first entry, when it is a viewpoint, sets the marker's starting view
                        // directly instead of producing a diff comment. Every later viewpoint
                        // becomes a diff against the state built so far.
                        bcf.ViewPoint firstVp = orderedViewpointsAndComments[0] as bcf.ViewPoint;
                        // timeVp is the clock for generated entries. It starts at the marker's
                        // creation time, moves forward one tick per generated comment, and jumps
                        // to the date of each text comment.
                        DateTime timeVp = newSMarker.created;
                        // begin stays 0 when the history opens with a comment. In that case no
                        // starting view is set, and every viewpoint becomes a diff.
                        int begin = 0;

                        if (firstVp != null)
                        {
                            // The starting view is imported straight into newSMarker and stamped
                            // with the creation time, not into a scratch marker as later
                            // viewpoints are.
                            bcf_importViewpoint(
                                viewerSceneProps, newSMarker, newSMarker.created, vis, snaps, firstVp, true, findTarget);
                            // BcfViewGuid records which source viewpoint the marker currently
                            // shows. A malformed GUID here throws out of the folder and counts as
                            // rejected, while later viewpoints with bad GUIDs are only skipped.
                            newSMarker.InternalPropertySet("BcfViewGuid", new Guid(firstVp.Guid));
                            // tmp_mark receives the starting view and snapshot before any diff
                            // changes newSMarker. It is used both for a new marker's snapshot and
                            // as the starting state of the merge replay.
                            bcf_copyViewAndSnapshot(newSMarker, tmp_mark);
                            // A snapshot on the starting view adds a markups comment holding
                            // copies of its images. The source streams are rewound so the snapshot
                            // can still be read later.
                            if (newSMarker.snapshot != null)
                            {
                                // snapshot marker
                                SMarker.Comment markup_comment = new SMarker.Comment
                                {
                                    type = SMarker.Comment.CommentType.Markups,
                                    reporter = newSMarker.reporter,
                                    GUID = Guid.NewGuid(),
                                    created = timeVp,
                                    filename = "snapshot",
                                    mime_type = Marker.BaseAttachmentComment.Mime[2],
                                    size = newSMarker.snapshot.data_original.Length,
                                    sub_markups = newSMarker.snapshot.filename,
                                    sub_markups_type = newSMarker.snapshot.sub_markups_type
                                };
                                markup_comment.update_guid();
                                // The markups comment gets its own copy of the image data, so it
                                // does not share a stream or read position with the marker's
                                // snapshot.
                                MindTouch.IO.ChunkedMemoryStream stream = new MindTouch.IO.ChunkedMemoryStream();
                                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(
                                    newSMarker.snapshot.data_original, stream, new byte[65536]);
                                newSMarker.snapshot.data_original.Position = 0;
                                stream.Position = 0;
                                markup_comment.data_original = stream;
                                // The small image is optional. Without it the markups comment
                                // carries only the original image.
                                if (newSMarker.snapshot.data_small != null)
                                {
                                    stream = new MindTouch.IO.ChunkedMemoryStream();
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(
                                        newSMarker.snapshot.data_small, stream, new byte[65536]);
                                    newSMarker.snapshot.data_small.Position = 0;
                                    stream.Position = 0;
                                    markup_comment.data_small = stream;
                                }
                                Marker.MarkupsComment markupsComment = new Marker.MarkupsComment();
                                markupsComment.from(markup_comment);
                                comments_app.Add(markupsComment);  // добавляем только в comments

                                // After this the marker keeps no inline markups. It records the
                                // markups comment's two identifiers instead, stamped with the
                                // comment's time.
                                newSMarker.markups = null;
                                newSMarker.t_markups = timeVp;

                                newSMarker.markups_comment_guid = markup_comment.guid;
                                newSMarker.markups_comment_GUID = markup_comment.GUID;
                            }
                            // Every generated comment moves timeVp one tick forward. Comments made
                            // from the same timestamp therefore keep a strict order.
                            timeVp = timeVp.AddTicks(1);
                            // Setting begin to 1 keeps the loop below from turning the starting
                            // viewpoint into a diff against itself.
                            begin = 1;
                        }

                        // Entries are either viewpoints or comments. Anything that is not a
                        // viewpoint is treated as a comment.
                        for (int c = begin; c < orderedViewpointsAndComments.Count; ++c)
                        {
                            bcf.ViewPoint v = orderedViewpointsAndComments[c] as bcf.ViewPoint;
                            if (v != null)
                            {
                                Guid guid;
                                try
                                {
                                    // A viewpoint whose GUID does not parse is logged and skipped.
                                    // timeVp does not advance, and the running state keeps the
                                    // previous view.
                                    guid = new Guid(v.Guid);
                                }
                                catch (Exception e)
                                {
                                    amazon.lib.Log.Write("{0}", e.ToString());
                                    continue;
                                }

                                if (renameGuids)
                                {
                                    // renameGuids replaces only the diff's own GUID. The
                                    // BcfViewGuid written below still records the source
                                    // viewpoint's GUID, so the merge can match it.
                                    guid = System.Guid.NewGuid();
                                }

                                // differences starts at None and gains one flag per changed field.
                                // prev_marker and new_marker are filled only for the flagged
                                // fields.
                                SMarker.Comment diff_comment = new SMarker.Comment
                                {
                                    type = SMarker.Comment.CommentType.Differences,
                                    differences = SMarker.Field.None,
                                    prev_marker = new SMarker.Diff(),
                                    new_marker = new SMarker.Diff(),
                                    reporter = newSMarker.reporter,
                                    GUID = guid,
                                    created = timeVp
                                };
                                diff_comment.update_guid();

                                // The viewpoint is imported into a scratch marker. Only the fields
                                // that differ from the running state go into the diff, and only
                                // those fields move the running state forward.
                                SMarker newSMarker2 = new SMarker();
                                newSMarker2.version = 1;

                                // The scratch marker is passed timeVp and false, where the
                                // starting view was passed the creation time and true.
                                bcf_importViewpoint(viewerSceneProps, newSMarker2, timeVp, vis, snaps, v, false, findTarget);

                                // Each IsEquals pair compares the running state with this
                                // viewpoint. A field that did not change keeps both its value and
                                // its timestamp, and gets no flag.
                                if (!Marker.Bind3d.IsEquals(newSMarker.bind3d, newSMarker2.bind3d))
                                {
                                    diff_comment.prev_marker.bind3d = newSMarker.bind3d;
                                    diff_comment.new_marker.bind3d = newSMarker2.bind3d;

                                    newSMarker.bind3d = newSMarker2.bind3d;
                                    // The timestamp comes from the scratch marker together with
                                    // the value. The running state then carries the time the
                                    // viewpoint import gave that field.
                                    newSMarker._t_bind3d = newSMarker2._t_bind3d;

                                    diff_comment.differences |= SMarker.Field.Bind3d;
                                }

                                if (!Marker.CameraTransform.IsEquals(newSMarker.camera, newSMarker2.camera))
                                {
                                    diff_comment.prev_marker.camera = newSMarker.camera;
                                    diff_comment.new_marker.camera = newSMarker2.camera;

                                    newSMarker.camera = newSMarker2.camera;
                                    newSMarker._t_camera = newSMarker2._t_camera;

                                    diff_comment.differences |= SMarker.Field.Camera;
                                }

                                if (!Marker.Line.IsEquals(newSMarker.lines, newSMarker2.lines))
                                {
                                    diff_comment.prev_marker.lines = newSMarker.lines;
                                    diff_comment.new_marker.lines = newSMarker2.lines;

                                    newSMarker.lines = newSMarker2.lines;
                                    newSMarker.t_lines = newSMarker2.t_lines;

                                    diff_comment.differences |= SMarker.Field.Lines;
                                }

                                if (!Marker.Selection.IsEquals(newSMarker.selections, newSMarker2.selections))
                                {
                                    diff_comment.prev_marker.selections = newSMarker.selections;
                                    diff_comment.new_marker.selections = newSMarker2.selections;

                                    newSMarker.selections = newSMarker2.selections;
                                    newSMarker.t_selections = newSMarker2.t_selections;

                                    diff_comment.differences |= SMarker.Field.Selections;
                                }

                                if (!Marker.Plane.IsEquals(newSMarker.sectioncuts, newSMarker2.sectioncuts))
                                {
                                    diff_comment.prev_marker.sectioncuts = newSMarker.sectioncuts;
                                    diff_comment.new_marker.sectioncuts = newSMarker2.sectioncuts;

                                    newSMarker.sectioncuts = newSMarker2.sectioncuts;
                                    newSMarker._t_sectioncuts = newSMarker2._t_sectioncuts;

                                    diff_comment.differences |= SMarker.Field.Sectioncuts;
                                }

                                // This comparison decides whether a markups comment follows the
                                // diff further down.
                                if (!SMarker.Snapshot.IsEquals(newSMarker.snapshot, newSMarker2.snapshot))
                                {
                                    diff_comment.prev_marker.snapshot = newSMarker.snapshot;
                                    diff_comment.new_marker.snapshot = newSMarker2.snapshot;

                                    newSMarker.snapshot = newSMarker2.snapshot;
                                    newSMarker._t_snapshot = newSMarker2._t_snapshot;

                                    diff_comment.differences |= SMarker.Field.Snapshot;
                                }

                                // Every diff records the change of "BcfViewGuid" to this
                                // viewpoint. The merge below uses that property to find which of
                                // the imported comments a marker already has.
                                diff_comment.prev_marker.internal_properties = new SMarker.InternalProperties(newSMarker.internal_properties);
                                // Setting the property between the two copies makes prev hold the
                                // old BcfViewGuid and new hold this viewpoint's. The copies keep
                                // the diff from sharing the live property set. The GUID already
                                // parsed once above, so this call does not throw.
                                newSMarker.InternalPropertySet("BcfViewGuid", new Guid(v.Guid));

                                diff_comment.new_marker.internal_properties = new SMarker.InternalProperties(newSMarker.internal_properties);
                                // Because this flag is always set, every viewpoint that gets this
                                // far produces a diff, even when nothing visual changed.
                                diff_comment.differences |= SMarker.Field.InternalProperties;

                                Marker.DiffComment diffComment = new Marker.DiffComment();
                                diffComment.from(diff_comment);
                                comments_app.Add(diffComment);

                                // The tick keeps the next generated entry strictly after this
                                // diff.
                                timeVp = timeVp.AddTicks(1);

                                // A changed snapshot also gets its own markups comment, created
                                // one tick after the diff.
                                if ((diff_comment.differences & SMarker.Field.Snapshot) != 0)
                                {
                                    // snapshot marker
                                    SMarker.Comment markup_comment = new SMarker.Comment
                                    {
                                        type = SMarker.Comment.CommentType.Markups,
                                        reporter = newSMarker.reporter,
                                        GUID = Guid.NewGuid(),
                                        created = timeVp,
                                        filename = "snapshot",
                                        mime_type = Marker.BaseAttachmentComment.Mime[2],
                                        size = newSMarker.snapshot.data_original.Length,
                                        sub_markups = newSMarker.snapshot.filename,
                                        sub_markups_type = newSMarker.snapshot.sub_markups_type
                                    };
                                    markup_comment.update_guid();
                                    // The copy is taken from newSMarker.snapshot, which the diff
                                    // above just set to this viewpoint's snapshot. Both streams
                                    // are set back to position 0 afterwards.
                                    MindTouch.IO.ChunkedMemoryStream stream = new MindTouch.IO.ChunkedMemoryStream();
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(
                                        newSMarker.snapshot.data_original, stream, new byte[65536]);
                                    newSMarker.snapshot.data_original.Position = 0;
                                    stream.Position = 0;
                                    markup_comment.data_original = stream;
                                    if (newSMarker.snapshot.data_small != null)
                                    {
                                        stream = new MindTouch.IO.ChunkedMemoryStream();
                                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(
                                            newSMarker.snapshot.data_small, stream, new byte[65536]);
                                        newSMarker.snapshot.data_small.Position = 0;
                                        stream.Position = 0;
                                        markup_comment.data_small = stream;
                                    }

                                    // The running state now points at this newer markups comment
                                    // instead of the starting one.
                                    newSMarker.markups = null;
                                    newSMarker.t_markups = timeVp;

                                    newSMarker.markups_comment_guid = markup_comment.guid;
                                    newSMarker.markups_comment_GUID = markup_comment.GUID;

                                    Marker.MarkupsComment markupsComment = new Marker.MarkupsComment();
                                    markupsComment.from(markup_comment);
                                    comments_app.Add(markupsComment);
                                    // A viewpoint with a changed snapshot therefore uses two
                                    // ticks: one for the diff and one for the markups comment.
                                    timeVp = timeVp.AddTicks(1);
                                }

                            }
                            else
                            {
                                // Only viewpoints and comments are ever put in the list, so this
                                // cast never gives null here.
                                bcf.Comment c1 = orderedViewpointsAndComments[c] as bcf.Comment;

                                // Comment dates reset timeVp and are capped at local "now". The
                                // generated entries that follow are timed from this comment.
                                timeVp = c1.Date.ToUniversalTime();
                                // timeVp can move backwards here, when a comment is dated before
                                // the generated entries that come before it. The backdating pass
                                // below then re-spaces those entries just ahead of the comment.
                                if (timeVp > localUtcNow)
                                    timeVp = localUtcNow;

                                Guid guid;
                                try
                                {
                                    // A comment with a malformed GUID is logged and left out. The
                                    // generated entries before it keep their times until the next
                                    // text comment re-spaces them, since the backdating pass runs
                                    // back to the previous text comment.
                                    guid = new Guid(c1.Guid);
                                }
                                catch (Exception e)
                                {
                                    amazon.lib.Log.Write("{0}", e.ToString());
                                    continue;
                                }

                                if (renameGuids)
                                {
                                    guid = System.Guid.NewGuid();
                                }

                                SMarker.Comment textComment = new SMarker.Comment
                                {
                                    type = SMarker.Comment.CommentType.Text,

                                    created = timeVp,
                                    reporter = c1.Author,
                                    text = c1.Comment1, // Comment это маска имени класса

                                    GUID = guid
                                };
                                // A missing author becomes an empty string rather than a fallback
                                // user, unlike the marker's reporter.
                                if (textComment.reporter == null)
                                    textComment.reporter = String.Empty;
                                textComment.update_guid();

                                Marker.TextComment comment = new Marker.TextComment("");
                                comment.from(textComment);
                                // The original comment GUID is stored even when renameGuids
                                // replaced the comment's own GUID, so a repeated import can match
                                // it.
                                comment.InternalPropertySet("BcfGuid", new Guid(c1.Guid));
                                // The stored view link is optional. A malformed viewpoint GUID is
                                // only logged, and the comment is still added.
                                if (c1.Viewpoint != null && c1.Viewpoint.Guid != null)
                                {
                                    try
                                    {
                                        comment.InternalPropertySet("BcfViewGuid", new Guid(c1.Viewpoint.Guid));
                                    }
                                    catch (Exception e)
                                    {
                                        amazon.lib.Log.Write("{0}", e.ToString());
                                    }
                                }

                                comments_app.Add(comment);

                                // Generated diff and markups comments directly before this text
                                // comment are moved back to one tick apart, ending just before it,
                                // as far back as the previous text comment. Example: if the text
                                // is at T, the two entries before it become T-1 tick and T-2
                                // ticks. t_markups takes the time of the latest markups comment
                                // moved.
                                if (comments_app.Count > 1)
                                {
                                    bool first = true;
                                    DateTime d = timeVp;
                                    // Example: a text comment at T preceded by a diff, a markups
                                    // comment and another diff gives those three entries the times
                                    // T-3, T-2 and T-1 ticks. t_markups becomes T-2.
                                    for (int i = comments_app.Count - 2; i >= 0; --i)
                                    {
                                        Marker.Comment comment1 = comments_app[i];
                                        // Generated entries that come before an earlier text
                                        // comment are never moved past it.
                                        if (comment1 is Marker.TextComment)
                                        {
                                            // обнаружили более старый текстовый комментарий, раньше него
                                            // комментарии вставлять не надо
                                            break;
                                        }

                                        d = d.Subtract(new TimeSpan(1)); // уменьшим на 1 тик
                                        // SetCreated changes the time of a comment already in
                                        // comments_app. Nothing is re-sorted, so the list order
                                        // stays the history order.
                                        comment1.SetCreated(d);

                                        if (comment1 is Marker.MarkupsComment)
                                        {
                                            if (first)
                                            {
                                                first = false;
                                                newSMarker.t_markups = d;
                                            }
                                        }
                                    }
                                }

                                // The next generated entry starts one tick after this text
                                // comment, unless a later text comment moves it again.
                                timeVp = timeVp.AddTicks(1);
                            }
                        }
                    }


                    // попытаемся найти маркер с таким битком
                    Marker cm = GetLoaded(bcfGuid);
                    // The lookup uses bcfGuid, the topic GUID, and never the possibly renamed
                    // markerGuid. When GetLoaded finds nothing, the BcfGuid map built before the
                    // loop is tried next.
                    if (cm == null)
                    {
                        loadedBcfGuids.TryGetValue(new Guid(bcfFolder.Name), out cm);
                    }

                    if (cm != null)
                    {
                        // Updates keep the existing marker's identity, whatever GUID was generated
                        // above.
                        newSMarker.GUID = cm.GUID;
                        // From here on, every generated comment and change applies to cm's
                        // identity.
                        newSMarker.update_guid();

                        // result turns true only at the end of the block below, after every
                        // permission check has passed.
                        bool result = false;

                        // Runs at most once. Each break means a permission is missing, and result
                        // then stays false, so the folder counts as rejected.
                        while (true)// это не цикл, это фиксированный goto 
                        {
                            // isQuery ends true when the new part of the history contains at least
                            // one diff. snapshotUpdate ends true when it contains a markups
                            // comment. Both stay false when comments_app is empty.
                            bool isQuery = false;
                            bool snapshotUpdate = false;
                            // Scans the imported comments from newest to oldest for the last one
                            // the existing marker already holds. That may be a diff whose view
                            // GUID matches the marker or one of its diffs, a text comment whose
                            // own or stored BcfGuid matches, or a markups comment matching by
                            // snapshot name or by the GUID before the first '.' of its
                            // sub_markups. last_segment ends up just past the match. Everything up
                            // to it is already known and is removed, and only the rest is applied.
                            if (comments_app.Count > 0)
                            {
                                // The search for already known comments runs only when the
                                // existing marker has comments. Otherwise the else branch treats
                                // the whole list as new.
                                if (cm.orderComments != null && cm.orderComments.Count > 0)
                                {
                                    // A last_segment of 0 means nothing is known yet. need_from
                                    // walks comments_app from the end, and need_to walks the
                                    // marker's comments. An inner match leaves need_to at 0 or
                                    // above, which the outer loop reads as found.
                                    int last_segment = 0;
                                    int need_from = comments_app.Count - 1;
                                    int need_to = 0;

                                    for (; need_from >= 0; --need_from)
                                    {
                                        Marker.Comment comment = comments_app[need_from];
                                        if (comment is Marker.DiffComment)
                                        {
                                            Marker.DiffComment diff = comment as Marker.DiffComment;
                                            Guid viewGuid;
                                            if (diff.New.InternalPropertyTryGet("BcfViewGuid", out viewGuid))
                                            {
                                                Guid viewGuid2;
                                                if (cm.InternalPropertyTryGet("BcfViewGuid", out viewGuid2))
                                                {
                                                    if (viewGuid == viewGuid2)
                                                    {
                                                        // need_to is set to Count so that no later code sees
                                                        // -1. The break leaves the outer loop at once, with
                                                        // everything up to this diff taken as known.
                                                        need_to = cm.orderComments.Count;
                                                        last_segment = need_from + 1;
                                                        break;
                                                    }
                                                }

                                                for (need_to = cm.orderComments.Count - 1; need_to >= 0; --need_to)
                                                {
                                                    Marker.Comment comment2 = cm.orderComments[need_to];
                                                    // A marker comment whose own GUID equals the view
                                                    // GUID also matches. Diffs imported without
                                                    // renameGuids carry their viewpoint's GUID as their
                                                    // own.
                                                    if (viewGuid == comment2.GUID)
                                                    {
                                                        last_segment = need_from + 1;
                                                        break;
                                                    }

                                                    if (comment2 is Marker.DiffComment)
                                                    {
                                                        Marker.DiffComment diff2 = comment2 as Marker.DiffComment;
                                                        if (diff2.New.InternalPropertyTryGet("BcfViewGuid", out viewGuid2))
                                                        {
                                                            if (viewGuid == viewGuid2)
                                                            {
                                                                last_segment = need_from + 1;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else if (comment2 is Marker.MarkupsComment)
                                                    {
                                                        if (viewGuid == comment2.GUID)
                                                        {
                                                            last_segment = need_from + 1;
                                                            break;
                                                        }
                                                    }
                                                }
                                                // need_to is -1 only when the inner loop ran out
                                                // without a match. The scan then moves to the next
                                                // older imported comment.
                                                if (need_to >= 0)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else if (comment is Marker.TextComment)
                                        {
                                            Marker.TextComment text = comment as Marker.TextComment;
                                            Guid textGuid;
                                            if (text.InternalPropertyTryGet("BcfGuid", out textGuid))
                                            {
                                                for (need_to = cm.orderComments.Count - 1; need_to >= 0; --need_to)
                                                {
                                                    Marker.Comment comment2 = cm.orderComments[need_to];
                                                    // Text comments imported without renameGuids keep
                                                    // the source GUID as their own. That is why both the
                                                    // own GUID and the stored BcfGuid of the marker's
                                                    // comments are tried.
                                                    if (textGuid == comment2.GUID)
                                                    {
                                                        last_segment = need_from + 1;
                                                        break;
                                                    }

                                                    Guid textGuid2;
                                                    if (comment2.InternalPropertyTryGet("BcfGuid", out textGuid2))
                                                    {
                                                        if (textGuid == textGuid2)
                                                        {
                                                            last_segment = need_from + 1;
                                                            break;
                                                        }
                                                    }
                                                }
                                                if (need_to >= 0)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else if (comment is Marker.MarkupsComment)
                                        {
                                            Marker.MarkupsComment markups = comment as Marker.MarkupsComment;

                                            // When sub_markups has no '.', or its prefix is not a
                                            // GUID, subGuid stays empty and only the name
                                            // comparison can match.
                                            Guid subGuid = System.Guid.Empty;
                                            try
                                            {
                                                // A null sub_markups also throws here and ends the
                                                // same way, with subGuid left empty.
                                                subGuid = new Guid(markups.sub_markups.Substring(0, markups.sub_markups.IndexOf('.')));
                                            }
                                            catch {}

                                            for (need_to = cm.orderComments.Count - 1; need_to >= 0; --need_to)
                                            {
                                                Marker.Comment comment2 = cm.orderComments[need_to];
                                                if (comment2 is Marker.MarkupsComment)
                                                {
                                                    Marker.MarkupsComment markups2 = comment2 as Marker.MarkupsComment;
                                                    // A match needs either the same snapshot name, or an
                                                    // earlier markups comment whose own GUID equals the
                                                    // GUID parsed from this comment's name.
                                                    if (String.Equals(markups.sub_markups, markups2.sub_markups) || markups2.GUID == subGuid)
                                                    {
                                                        last_segment = need_from + 1;
                                                        break;
                                                    }
                                                }
                                                else if (comment2 is Marker.DiffComment)
                                                {
                                                    Marker.DiffComment diff2 = comment2 as Marker.DiffComment;
                                                    // A stored diff matches by its own GUID, or by the
                                                    // BcfViewGuid on its new side or its prev side.
                                                    if (diff2.GUID == subGuid)
                                                    {
                                                        last_segment = need_from + 1;
                                                        break;
                                                    }

                                                    Guid viewGuid2;
                                                    if (diff2.New.InternalPropertyTryGet("BcfViewGuid", out viewGuid2))
                                                    {
                                                        if (subGuid == viewGuid2)
                                                        {
                                                            last_segment = need_from + 1;
                                                            break;
                                                        }
                                                    }
                                                    if (diff2.Prev.InternalPropertyTryGet("BcfViewGuid", out viewGuid2))
                                                    {
                                                        if (subGuid == viewGuid2)
                                                        {
                                                            last_segment = need_from + 1;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            // A markups comment also counts as known when its GUID
                                            // follows from the marker's own GUID, as computed by
                                            // bcf_nextGuid.
                                            if (bcf_nextGuid(cm.GUID) == subGuid)
                                            {
                                                last_segment = need_from + 1;
                                                break;
                                            }
                                            // The bcf_nextGuid check above runs even when the
                                            // inner loop found nothing, so it can end the scan on
                                            // its own. This test ends it after an inner match.
                                            if (need_to >= 0)
                                            {
                                                break;
                                            }
                                        }
                                    }

                                    //костыль - добавляем первый снепшот
                                    if (last_segment == 0 && comments_app[0] is Marker.MarkupsComment)
                                    {
                                        // This applies only when nothing is known and the list
                                        // opens with the starting markups comment. A diff is then
                                        // put in front that changes the marker's snapshot to the
                                        // imported starting one, unless the marker already shows a
                                        // snapshot with that name.
                                        Marker.MarkupsComment markups = comments_app[0] as Marker.MarkupsComment;
                                        if (cm.snapshot == null || !String.Equals(cm.snapshot.Filename, markups.sub_markups))
                                        {
                                            // The inserted diff is timed one tick before the
                                            // markups comment it comes before.
                                            SMarker.Comment diff_comment = new SMarker.Comment
                                            {
                                                type = SMarker.Comment.CommentType.Differences,

                                                differences = SMarker.Field.None,

                                                prev_marker = new SMarker.Diff(),
                                                new_marker = new SMarker.Diff(),

                                                reporter = newSMarker.reporter,
                                                GUID = Guid.NewGuid(),
                                                created = markups.Created.Subtract(new TimeSpan(1))
                                            };
                                            diff_comment.update_guid();

                                            // The prev snapshot is left empty when the marker has
                                            // none yet.
                                            if (cm.snapshot != null)
                                                diff_comment.prev_marker.snapshot = cm.snapshot.create();

                                            // At this point tmp_mark still holds only the starting
                                            // snapshot, because the replay of known diffs onto it
                                            // happens further down.
                                            diff_comment.new_marker.snapshot = tmp_mark.snapshot;
                                            diff_comment.differences |= SMarker.Field.Snapshot;

                                            if (cm.internal_properties != null)
                                                diff_comment.prev_marker.internal_properties = new SMarker.InternalProperties(cm.internal_properties);
                                            diff_comment.new_marker.internal_properties = new SMarker.InternalProperties(tmp_mark.internal_properties);
                                            diff_comment.differences |= SMarker.Field.InternalProperties;
                                            Marker.DiffComment diffComment = new Marker.DiffComment();
                                            diffComment.from(diff_comment);
                                            // last_segment is 0 here, so the inserted diff is part
                                            // of what gets applied.
                                            comments_app.Insert(0, diffComment);
                                        }
                                    }

                                    // Only the unknown tail matters. Diffs in it need the diff
                                    // permissions, and markups in it need snapshot-edit
                                    // permission.
                                    isQuery = last_segment < comments_app.Count;

                                    if (isQuery)
                                    {
                                        // The flag is first used to mean "anything new at all",
                                        // and is then recomputed to mean "any diff among the new
                                        // entries".
                                        isQuery = false;
                                        for (int c = last_segment; c < comments_app.Count; ++c)
                                        {
                                            if (comments_app[c] is Marker.DiffComment) isQuery = true;
                                            else if (comments_app[c] is Marker.MarkupsComment) snapshotUpdate = true;
                                        }
                                    }

                                    if (isQuery)
                                    {
                                        // надо посоздавать необходимые коментарии
                                        // на основе difference выведем для
                                        // почти финального состояния маркер с именем
                                        // tmp_mark, потом он будет актуализирован
                                        // новыми отличиями
                                        for (int i = 0; i < last_segment; ++i)
                                        {
                                            // Replays the diffs of the known part onto tmp_mark,
                                            // so it reaches the state the marker already has from
                                            // this package. Each replayed field takes that diff's
                                            // creation time.
                                            Marker.DiffComment diff = comments_app[i] as Marker.DiffComment;
                                            if (diff != null)
                                            {
                                                // diff1 is only read in this pass and is then
                                                // written back through from.
                                                SMarker.Comment diff1 = diff.create();

                                                if ((diff1.differences & SMarker.Field.Bind3d) != 0)
                                                {
                                                    tmp_mark.bind3d = diff1.new_marker.bind3d;
                                                    tmp_mark._t_bind3d = diff1.created;
                                                }
                                                if ((diff1.differences & SMarker.Field.Camera) != 0)
                                                {
                                                    tmp_mark.camera = diff1.new_marker.camera;
                                                    tmp_mark.t_camera = diff1.created;
                                                }
                                                if ((diff1.differences & SMarker.Field.Lines) != 0)
                                                {
                                                    tmp_mark.lines = diff1.new_marker.lines;
                                                    tmp_mark.t_lines = diff1.created;
                                                }
                                                if ((diff1.differences & SMarker.Field.Selections) != 0)
                                                {
                                                    tmp_mark.selections = diff1.new_marker.selections;
                                                    tmp_mark.t_selections = diff1.created;
                                                }
                                                if ((diff1.differences & SMarker.Field.Sectioncuts) != 0)
                                                {
                                                    tmp_mark.sectioncuts = diff1.new_marker.sectioncuts;
                                                    tmp_mark.t_sectioncuts = diff1.created;
                                                }
                                                if ((diff1.differences & SMarker.Field.InternalProperties) != 0)
                                                {
                                                    tmp_mark.internal_properties = diff1.new_marker.internal_properties;
                                                    tmp_mark.t_internal_properties = diff1.created;
                                                }
                                                if ((diff1.differences & SMarker.Field.Snapshot) != 0)
                                                {
                                                    tmp_mark.snapshot = diff1.new_marker.snapshot;
                                                    tmp_mark.t_snapshot = diff1.created;
                                                }

                                                diff.from(diff1);
                                            }
                                        }
                                    }

                                    // Removes the known part of the list. With last_segment 0
                                    // nothing is removed.
                                    comments_app.RemoveRange(0, last_segment);
                                }
                                else // маркер в памяти пустой, нет комментариев
                                {
                                    // With no comments on the marker, every imported entry is new
                                    // and decides the two flags.
                                    for (int c = 0; c < comments_app.Count; ++c)
                                    {
                                        if (comments_app[c] is Marker.DiffComment) isQuery = true;
                                        else if (comments_app[c] is Marker.MarkupsComment) snapshotUpdate = true;
                                    }
                                }
                            }

                            // Reporter, title, assignee, deadline and priority are not merged into
                            // an existing marker. Their zero timestamps tell cm.from to leave
                            // those fields alone.
                            newSMarker.t_reporter = DateTime.MinValue;
                            newSMarker.t_title = DateTime.MinValue;
                            newSMarker.t_assigned = DateTime.MinValue;
                            newSMarker.t_deadline = DateTime.MinValue;
                            newSMarker.t_priority = DateTime.MinValue;

                            // Any imported status requires the edit-status right, even one equal
                            // to the marker's current status, because this check comes before the
                            // comparison.
                            if (newSMarker.t_status != DateTime.MinValue && !IsEnable(cm, Marker.OP.EditStatus))
                            {
                                break;
                            }
                            // Status changes only when the imported one is newer and different,
                            // and never while the marker is in progress. Closing needs its own
                            // permission.
                            if (newSMarker.t_status > cm.t_Status && (int)newSMarker.status != (int)cm.Status && cm.Status != Marker.StatusEnum.InProgress)
                            {
                                if (newSMarker.status == SMarker.StatusEnum.Closed && !IsEnable(cm, Marker.OP.CloseIssue))
                                {
                                    break;
                                }
                                // Example: an imported Closed status, newer than cm.t_Status, on a
                                // marker that is Open, with the close right present. The status is
                                // then passed to cm.from, stamped with modified.
                                newSMarker.t_status = modified;
                            }
                            else
                            {
                                // Clearing t_status keeps cm.from from touching the marker's
                                // status.
                                newSMarker.t_status = DateTime.MinValue;
                            }

                            newSMarker.tags = null;
                            // Tags do not go through newSMarker in a merge. They are added
                            // straight onto the marker below.
                            newSMarker.t_tags = DateTime.MinValue;
                            List<string> tags = bcf_tags(file_name, bcfFolder.markup.Topic);
                            // A tag the marker lacks needs the edit-tags right: without it the whole update
                            // is rejected before any tag is added onto the marker.
                            if (tags.Exists(tag => !cm.tagsSet.Contains(tag)) && !IsEnable(cm, Marker.OP.EditTags))
                            {
                                break;
                            }
                            // _addTags adds the package's tags onto the marker, stamped with the
                            // topic's modification time.
                            cm._addTags(tags, modified);

                            if (snapshotUpdate)
                            {
                                if (!IsEnable(cm, Marker.OP.EditMarkup))
                                {
                                    break;
                                }
                                // t_markups is moved to the modification time only when the new
                                // part contains a markups comment and the edit-markup right is
                                // present.
                                newSMarker.t_markups = modified;
                            }
                            else
                            {
                                newSMarker.t_markups = DateTime.MinValue;
                            }

                            // Imported comments dated before the marker's newest entry are moved
                            // to "now". Appended history then never sorts ahead of what is already
                            // there.
                            DateTime created4 = cm.Created;

                            if (cm.orderComments != null)
                            {
                                foreach (Marker.Comment c in cm.orderComments)
                                {
                                    if (created4 < c.Created) created4 = c.Created;
                                }
                            }

                            // Example: the marker's newest comment is at 10:00 and the imported
                            // comments are at 09:00, 09:30 and 11:00. The first two move to
                            // localUtcNow, which then becomes the bar, so 11:00 moves as well if
                            // it is earlier than now.
                            for (int i = 0; i < comments_app.Count; ++i)
                            {
                                Marker.Comment c = comments_app[i];
                                if (c.Created < created4)
                                {
                                    c.SetCreated(localUtcNow);
                                    created4 = localUtcNow;
                                }
                            }

                            // Each check stops the update at the first missing right. A right is
                            // needed only for a field whose timestamp is set on newSMarker.
                            if (isQuery)
                            {
                                if (!IsEnable(cm, Marker.OP.CreateComment))
                                {
                                    break;
                                }
                                if (!IsEnable(cm, Marker.OP.ChangeInternalProperties))
                                {
                                    break;
                                }
                                // Both the 3D binding and the camera fall under the change-camera
                                // right.
                                if ((newSMarker._t_bind3d != DateTime.MinValue || newSMarker.t_camera != DateTime.MinValue) && !IsEnable(cm, Marker.OP.ChangeCamera))
                                {
                                    break;
                                }
                                if (newSMarker.t_snapshot != DateTime.MinValue && !IsEnable(cm, Marker.OP.EditMarkup))
                                {
                                    break;
                                }
                                if (newSMarker.t_selections != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangeSelection))
                                {
                                    break;
                                }
                                if (newSMarker.t_sectioncuts != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangeSectioncuts))
                                {
                                    break;
                                }
                                if (newSMarker.t_sheet != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangeSheet))
                                {
                                    break;
                                }
                                if (newSMarker.t_clash != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangeClash))
                                {
                                    break;
                                }
                                if (newSMarker.t_vis_select != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangeVisibilitySelection))
                                {
                                    break;
                                }
                                if (newSMarker.t_color_select != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangeColorSelection))
                                {
                                    break;
                                }
                                if (newSMarker.t_phase_select != DateTime.MinValue && !IsEnable(cm, Marker.OP.ChangePhaseSelection))
                                {
                                    break;
                                }

                                // Only the first new diff is filled in. It records the change from
                                // the cached marker's full state to tmp_mark, and it clears sheet,
                                // clash and the selection fields, which the imported views do not
                                // carry. Later diffs already start from that state.
                                for (int i = 0; i < comments_app.Count; ++i)
                                {
                                    // The loop stops at the first diff. Markups comments before
                                    // that diff are handled in the else branch, and entries after
                                    // it are not visited.
                                    Marker.DiffComment diff = comments_app[i] as Marker.DiffComment;
                                    if (diff != null)
                                    {
                                        // fill флагами, новые и прежние параметры пропущенные,им
                                        // возьмем значения из маркера, флагов ictmnf не 
                                        // установим - это важно
                                        SMarker.Comment diff1 = diff.create();
                                        // m is the cached stored state of the existing marker. Its
                                        // values become the prev side of the first new diff.
                                        SMarker m = cache.Get(cm.GUID);

                                        // A flagged field only gets its prev value replaced by the
                                        // stored one. An unflagged field is added when tmp_mark or
                                        // the stored marker has ever set it, so the first diff
                                        // moves the marker from its stored state to tmp_mark's.
                                        if ((diff1.differences & SMarker.Field.Bind3d) != 0)
                                        {
                                            diff1.prev_marker.bind3d = m.bind3d;
                                        }
                                        else if (tmp_mark._t_bind3d != DateTime.MinValue || m._t_bind3d != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.bind3d = m.bind3d;
                                            diff1.new_marker.bind3d = tmp_mark.bind3d;
                                            diff1.differences |= SMarker.Field.Bind3d;
                                        }

                                        if ((diff1.differences & SMarker.Field.Camera) != 0)
                                        {
                                            diff1.prev_marker.camera = m.camera;
                                        }
                                        else if (tmp_mark.t_camera != DateTime.MinValue || m.t_camera != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.camera = m.camera;
                                            diff1.new_marker.camera = tmp_mark.camera;
                                            diff1.differences |= SMarker.Field.Camera;
                                        }

                                        if ((diff1.differences & SMarker.Field.Lines) != 0)
                                        {
                                            diff1.prev_marker.lines = m.lines;
                                        }
                                        else if (tmp_mark.t_lines != DateTime.MinValue || m.t_lines != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.lines = m.lines;
                                            diff1.new_marker.lines = tmp_mark.lines;
                                            diff1.differences |= SMarker.Field.Lines;
                                        }

                                        if ((diff1.differences & SMarker.Field.Selections) != 0)
                                        {
                                            diff1.prev_marker.selections = m.selections;
                                        }
                                        else if (tmp_mark.t_selections != DateTime.MinValue || m.t_selections != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.selections = m.selections;
                                            diff1.new_marker.selections = tmp_mark.selections;
                                            diff1.differences |= SMarker.Field.Selections;
                                        }

                                        if ((diff1.differences & SMarker.Field.Sectioncuts) != 0)
                                        {
                                            diff1.prev_marker.sectioncuts = m.sectioncuts;
                                        }
                                        else if (tmp_mark.t_sectioncuts != DateTime.MinValue || m.t_sectioncuts != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.sectioncuts = m.sectioncuts;
                                            diff1.new_marker.sectioncuts = tmp_mark.sectioncuts;
                                            diff1.differences |= SMarker.Field.Sectioncuts;
                                        }

                                        if ((diff1.differences & SMarker.Field.Snapshot) != 0)
                                        {
                                            diff1.prev_marker.snapshot = m.snapshot;
                                        }
                                        else if (tmp_mark.t_snapshot != DateTime.MinValue || m.t_snapshot != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.snapshot = m.snapshot;
                                            diff1.new_marker.snapshot = tmp_mark.snapshot;
                                            diff1.differences |= SMarker.Field.Snapshot;
                                        }

                                        if ((diff1.differences & SMarker.Field.InternalProperties) != 0)
                                        {
                                            // The stored properties are copied, so the diff does
                                            // not share them with the cached marker. A marker
                                            // without properties gets a null prev.
                                            if (m.internal_properties != null)
                                                diff1.prev_marker.internal_properties = new SMarker.InternalProperties(m.internal_properties);
                                            else
                                                diff1.prev_marker.internal_properties = null;
                                        }
                                        else if (tmp_mark.t_internal_properties != DateTime.MinValue || m.t_internal_properties != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.internal_properties = m.internal_properties;
                                            diff1.new_marker.internal_properties = tmp_mark.internal_properties;
                                            diff1.differences |= SMarker.Field.InternalProperties;
                                        }

                                        // Sheet, clash and the selection fields are set to null on
                                        // the new side whenever the stored marker has them, so the
                                        // imported view replaces them.
                                        if (m.t_sheet != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.sheet = m.sheet;
                                            diff1.new_marker.sheet = null;
                                            diff1.differences |= SMarker.Field.Sheet;
                                        }

                                        if (m.t_clash != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.clash = m.clash;
                                            diff1.new_marker.clash = null;
                                            diff1.differences |= SMarker.Field.Clash;
                                        }

                                        if (m.t_vis_select != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.vis_select = m.vis_select;
                                            diff1.new_marker.vis_select = null;
                                            diff1.differences |= SMarker.Field.VisSelect;
                                        }

                                        if (m.t_color_select != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.color_select = m.color_select;
                                            diff1.new_marker.color_select = null;
                                            diff1.differences |= SMarker.Field.ColorSelect;
                                        }
                                        if (m.t_phase_select != DateTime.MinValue)
                                        {
                                            diff1.prev_marker.phase_select = m.phase_select;
                                            diff1.new_marker.phase_select = null;
                                            diff1.differences |= SMarker.Field.PhaseSelect;
                                        }

                                        diff.from(diff1);
                                        // Only this one diff is adjusted. Later diffs keep the
                                        // prev values they got while the history was built.
                                        break;
                                    }
                                    else
                                    {
                                        // The snapshot name of a markups comment is replaced with
                                        // the stored snapshot's filename, so it points at what the
                                        // cache holds.
                                        Marker.MarkupsComment markups = comments_app[i] as Marker.MarkupsComment;
                                        if (markups != null)
                                        {
                                            // обновление имени снимка
                                            SMarker m = cache.Get(cm.GUID);
                                            // Without a stored snapshot, the markups comment keeps
                                            // the name it was built with.
                                            if (m.snapshot != null)
                                            {
                                                SMarker.Comment markups1 = markups.create();
                                                markups1.sub_markups = m.snapshot.filename;
                                                markups.from(markups1);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No new diffs means no view change, so all view fields are
                                // cleared and cm.from leaves the stored view as it is.
                                newSMarker.markups = null;
                                newSMarker.t_markups = DateTime.MinValue;

                                newSMarker.markups_comment_guid = null;

                                newSMarker.bind3d = null;
                                newSMarker._t_bind3d = DateTime.MinValue;

                                newSMarker.camera = null;
                                newSMarker._t_camera = DateTime.MinValue;

                                newSMarker.lines = null;
                                newSMarker.t_lines = DateTime.MinValue;

                                newSMarker.selections = null;
                                newSMarker._t_selections = DateTime.MinValue;

                                newSMarker.sectioncuts = null;
                                newSMarker._t_sectioncuts = DateTime.MinValue;

                                newSMarker.snapshot = null;
                                newSMarker.t_snapshot = DateTime.MinValue;

                                newSMarker.internal_properties = null;
                                newSMarker.t_internal_properties = DateTime.MinValue;
                            }

                            // commentsTime and reporter start from the topic. They end as the time
                            // and author of the last comment in comments_app.
                            DateTime commentsTime = newSMarker.created;
                            string reporter = newSMarker.reporter;

                            // Applies each diff to the marker with its own time and remembers the
                            // time and author of the last comment for the final change record.
                            foreach (Marker.Comment c in comments_app)
                            {
                                if (c is Marker.DiffComment)
                                {
                                    Marker.DiffComment d = c as Marker.DiffComment;
                                    // Change is called at most once per diff, and only when at
                                    // least one field of that diff was applied.
                                    bool update = false;

                                    if ((d.Fields & Marker.Field.Bind3d) != 0)
                                    {
                                        cm._setBind3d(d.New.bind3d, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Camera) != 0)
                                    {
                                        cm._setCamera(d.New.Camera, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Lines) != 0)
                                    {
                                        cm._setLines(d.New.Lines, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Selections) != 0)
                                    {
                                        cm._setSelections(d.New.Selections, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Sectioncuts) != 0)
                                    {
                                        cm._setSectioncuts(d.New.Sectioncuts, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.InternalProperties) != 0)
                                    {
                                        cm.internal_properties = d.New.internal_properties;
                                        cm.t_internal_properties = d.Created;
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Snapshot) != 0)
                                    {
                                        if (d.New.snapshot != null)
                                        {
                                            // The cache receives the result of create() before
                                            // _setSnapshot stores the diff's snapshot on the
                                            // marker.
                                            cache.addSnapshot(newSMarker, d.New.snapshot.create(), false);
                                        }
                                        cm._setSnapshot(d.New.snapshot, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Sheet) != 0)
                                    {
                                        cm._setSheet(d.New.sheet, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.Clash) != 0)
                                    {
                                        cm._setClash(d.New.clash, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.VisSelect) != 0)
                                    {
                                        cm._setVisSelect(d.New.visSelect, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.ColorSelect) != 0)
                                    {
                                        cm._setColorSelect(d.New.colorSelect, d.Created);
                                        update = true;
                                    }
                                    if ((d.Fields & Marker.Field.PhaseSelect) != 0)
                                    {
                                        cm._setPhaseSelect(d.New.phaseSelect, d.Created);
                                        update = true;
                                    }
                                    if (update) Change(cm, false, SMarkerOperation.Src.Import);
                                }

                                // Every comment, not only diffs, moves commentsTime and reporter
                                // forward.
                                commentsTime = c.Created;
                                reporter = c.Reporter;
                            }

                            // The comments are added after all diffs have been applied to the
                            // marker's fields.
                            if (comments_app.Count > 0)
                                addCommentsSplit(cm, comments_app, false, false, SMarkerOperation.Src.Import, false);

                            cm.from(newSMarker, true, false, false, true, false, true);

                            // The final change record is never older than the topic's modification
                            // time.
                            if (commentsTime < modified)
                                commentsTime = modified;
                            // Example: the last comment is at 09:00 and the topic was modified at
                            // 10:00. The final change is recorded at 10:00, under the last
                            // comment's reporter.
                            Change(cm, true, SMarkerOperation.Src.Import, commentsTime, reporter);

                            result = true;

                            break;
                        }

                        // Each merged folder adds exactly one to either Updated or Rejected.
                        if (result)
                            stat.Updated++;
                        else
                            stat.Rejected++;
                    }
                    else
                    {
                        // New markers take the first viewpoint's snapshot. Later snapshot diffs
                        // are each timed at least one tick after the current snapshot time, so
                        // they are applied in order.
                        newSMarker.unread = false;
                        // The new marker takes the starting snapshot, not the one the running
                        // state ended with. Later snapshots arrive through the diffs below.
                        newSMarker.snapshot = tmp_mark.snapshot;
                        newSMarker.t_snapshot = tmp_mark.t_snapshot;

                        // если вдруг не нашли его, создадим,
                        cm = new Marker(newSMarker, false, true, false, false);
                        // The marker is added before its history, so the snapshot changes and
                        // comments below apply to a marker that is already stored.
                        add(cm, SMarkerOperation.Src.Import);

                        // For a new marker, only the snapshot changes in the diffs are applied.
                        // Other view fields stay as newSMarker had them after the history was
                        // built.
                        foreach (Marker.Comment c in comments_app)
                        {
                            if (c is Marker.DiffComment)
                            {
                                Marker.DiffComment d = c as Marker.DiffComment;

                                if ((d.Fields & Marker.Field.Snapshot) != 0)
                                {
                                    if (d.New.snapshot != null)
                                    {
                                        cache.addSnapshot(newSMarker, d.New.snapshot.create(), false);
                                    }
                                    
                                    DateTime updated = d.Created;
                                    // Example: a diff at time T while cm.t_snapshot is already T
                                    // is applied at T plus one tick.
                                    if (updated <= cm.t_snapshot)
                                        updated = cm.t_snapshot.Add(new TimeSpan(1));
                                    cm._setSnapshot(d.New.snapshot, updated);
                                    Change(cm, false, SMarkerOperation.Src.Import);
                                }
                            }
                        }

                        if (comments_app.Count > 0)
                            addCommentsSplit(cm, comments_app, false, false, SMarkerOperation.Src.Import, false);

                        // Counted only after the marker and all its comments were added. A failure
                        // before this point lands in the catch and counts as Rejected instead.
                        ++stat.Created;
                    }

                    // Runs for created and updated markers alike. A rejected update still reaches
                    // this call.
                    checkIAmWatcher(cm, SMarkerOperation.Src.Import);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write("{0}", ex.ToString());
                    // The folder counts as rejected, but a marker this folder already added or
                    // changed before the failure is not removed.
                    ++stat.Rejected;
                }
            }

            // The counts cover only folders that reached a counter. Folders skipped for a bad
            // name, no markup or no topic are not counted.
            return stat;
        }
    }
}
