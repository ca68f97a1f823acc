/*
 * Writes a marker list from a project to a new Excel workbook in answer to a remote request. The
 * request bytes are decoded into UpdaterArgs, and the project is opened in a MarkerAPI.Cache. The
 * markers are then picked, sorted and written into three sheets through OfficeOpenXml. The first
 * sheet is readable, with collapsible comment rows under each marker. The second holds one flat
 * row per marker with derived dates, counts and clash data. The third holds export metadata. All
 * work runs as one queued main-thread action, and the caller is always answered exactly once:
 * result 0 on success, or -3 with the exception message.
 */
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using vim;
using ralveto;
using DorviLin;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient
    {
        /// <summary>
        /// The work is not done on the calling thread: it is queued on MainThreadActions and the
        /// method returns at once. The reply comes later through answer, from inside the queued
        /// action.
        /// </summary>
        public void rpcRequestExportToExcel(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Every step below sits in one try, so any failure ends the export and still sends a
            // reply. Such failures include bad request bytes, a malformed GUID, a duplicate team
            // e-mail or a file I/O error.
            MainThreadActions.Add(()=>
            {
                try
                {
                    // The request carries the project location, the output path, an optional list
                    // of marker GUID strings and the project display name used on the Info sheet.
                    UpdaterArgs args = UpdaterArgs.Deserialize(data);
                    // The folder goes through ProjectReference.MakeFilePath before use, while
                    // bucket and shared_location_path are passed as received.
                    ProjectReference pr = new ProjectReference(args.bucket, ProjectReference.MakeFilePath(args.folder), args.shared_location_path);
                    MarkerAPI.Cache cache = new MarkerAPI.Cache();
                    // The cache must be opened before Get, All and teamLoad are called below, and
                    // it is closed again after the workbook is saved.
                    cache.OpenProject(pr, null);
                    List<SMarker> markers = new List<SMarker>();
                    // A null or empty names list means export every marker. Otherwise only the
                    // listed markers are exported.
                    if(args.names != null && args.names.Count > 0)
                    {
                        foreach(var m in args.names)
                        {
                            // Each name must parse as a GUID, or new Guid throws and the whole
                            // export fails with -3. A GUID with no marker in the cache yields null
                            // and is silently left out.
                            SMarker sm = cache.Get(new Guid(m));
                            if(sm != null)
                                markers.Add(sm);
                        }
                    }
                    else
                    {
                        foreach(SMarker sm in cache.All())
                            markers.Add(sm);
                    }
                    // Orders markers by ascending id, with ties broken by a culture-sensitive
                    // title compare. For example, ids 7 "B", 3 "Z" and 7 "A" come out as 3 Z, 7 A,
                    // 7 B. Both sheets use this order.
                    markers.Sort((x,y)=>
                    {
                        int delta = x.id - y.id;
                        if(delta == 0)
                            delta = string.Compare(x.title, y.title);
                        return delta;
                    });

                    // The team list is keyed by e-mail so that every user field can be shown as a
                    // full name. Dictionary.Add throws on a repeated e-mail, which would end the
                    // export with -3.
                    List<Project.TeamUser> team_users = cache.teamLoad();
                    Dictionary<string,Project.TeamUser> users = new Dictionary<string, Project.TeamUser>();
                    foreach(var u in team_users)
                        users.Add(u.EMail, u);
                    // Resolves an e-mail to a display name. Null or empty gives an empty cell, a
                    // known e-mail gives the team member's FullName, and an unknown e-mail is
                    // shown as it stands.
                    Func<string,string> userShortName = (string email)=>
                    {
                        Project.TeamUser user;
                        if(!string.IsNullOrEmpty(email))
                            return users.TryGetValue(email, out user) ? user.FullName : email;
                        return string.Empty;
                    };
                    // Joins the non-empty entries with ", " and keeps duplicates and order. For
                    // example, ["Ann", "", "Bob", "Ann"] gives "Ann, Bob, Ann".
                    Func<List<string>,string> strList = (List<string> list)=>
                    {
                        StringBuilder sb = new StringBuilder();
                        bool first = true;
                        foreach(var t in list)
                        {
                            if(!string.IsNullOrEmpty(t))
                            {
                                if(!first)
                                    sb.Append(", ");
                                first = false;
                                sb.Append(t);
                            }
                        }
                        return sb.ToString();
                    };
                    // Like strList, but drops repeats and stops adding once the text would pass
                    // 32000 characters, which stays under Excel's per-cell text limit. It is used
                    // for the clash and selection columns, where lists can be long and repetitive.
                    Func<List<string>,string> strListLimit = (List<string> list)=>
                    {
                        HashSet<string> set = new HashSet<string>();
                        int len = 0;
                        StringBuilder sb = new StringBuilder();
                        bool first = true;
                        foreach(var t in list)
                        {
                            // Only the first occurrence of each non-empty value is considered. For
                            // example, ["A", "B", "A"] gives "A, B".
                            if(!string.IsNullOrEmpty(t) && !set.Contains(t))
                            {
                                set.Add(t);
                                // The check always reserves 2 characters for a separator, even for
                                // the first item. It stops the whole list rather than skipping one
                                // long entry. For example, with len 31990 and a 9-character entry,
                                // 31990 + 2 + 9 = 32001 > 32000, so that entry and all later ones
                                // are dropped.
                                if(len + 2 + t.Length > 32000)
                                    break;
                                len += t.Length;
                                if(!first)
                                {
                                    sb.Append(", ");
                                    len += 2;
                                }
                                first = false;
                                sb.Append(t);
                            }
                        }
                        return sb.ToString();
                    };
                    // DateTime.MinValue serves as the "not set" marker and becomes an empty cell.
                    // Other values are converted to local time and formatted with the current
                    // culture's default date and time pattern.
                    Func<DateTime,string> dateTimeString = (DateTime datetime)=>
                    {
                        if(datetime == DateTime.MinValue)
                            return string.Empty;
                        return datetime.ToLocalTime().ToString();
                    };
                    // Same MinValue rule as dateTimeString, but only the culture's short date
                    // ("d") is written.
                    Func<DateTime,string> dateString = (DateTime datetime)=>
                    {
                        if(datetime == DateTime.MinValue)
                            return string.Empty;
                        return datetime.ToLocalTime().ToString("d");
                    };
                    // A marker linked to an RFI through its procore field shows the RFI state
                    // instead of its own status. Any status string not listed below, including
                    // null, falls to the draft wording.
                    Func<SMarker, string> markerStatus = (SMarker sm)=>
                    {
                        if(sm.procore != null)
                        {
                            switch(sm.procore.status)
                            {
                            case "draft":
                            default:
                                return "Elevated to Draft RFI";
                            case "open":
                                // For example, with status "open" and RFINumber 12 this gives
                                // "Elevated to RFI 12".
                                return string.Format("Elevated to RFI {0}", sm.procore.RFINumber);
                            case "accepted":
                                return string.Format("RFI {0}: Accepted reply", sm.procore.RFINumber);
                            case "closed":
                                return string.Format("RFI {0}: Closed", sm.procore.RFINumber);
                            }
                        }
                        return sm.status.ToString();
                    };


                    // Any existing file at the output path is deleted first, because ExcelPackage
                    // would otherwise load it and the export would add sheets to an old workbook.
                    FileInfo fileInfo = new FileInfo(args.path);
                    if(fileInfo.Exists)
                    {
                        fileInfo.Delete();
                        // FileInfo caches its state, so a fresh instance is made after the delete
                        // so that the package sees the path as absent.
                        fileInfo = new FileInfo(args.path);
                    }

                    // Everything is written into this package and saved only at the end of the
                    // block. A failure before Save leaves no workbook at the path.
                    using(var package = new OfficeOpenXml.ExcelPackage(fileInfo))
                    {
                        // One named style is shared by every hyperlink cell in all sheets, through
                        // StyleName = "HyperLink".
                        var TitleStyle = package.Workbook.Styles.CreateNamedStyle("HyperLink");
                        TitleStyle.Style.Font.UnderLine = true;
                        TitleStyle.Style.Font.Color.SetColor(System.Drawing.Color.Blue);

                        // The readable sheet puts each marker on one row, with its comments on
                        // collapsed, outlined rows directly beneath it.
                        var sheet = package.Workbook.Worksheets.Add("Human-readable");
                        // header line
                        sheet.Cells[1,1,1,19].Style.Font.Bold = true;
                        // comments are hidden in columns [8..10]
                        sheet.Column(8).OutlineLevel = 1;
                        // Together with the outline levels on comment rows, this lets columns 8 to
                        // 10 and the comment rows be folded away in Excel.
                        sheet.Column(9).OutlineLevel = 1;
                        sheet.Column(10).OutlineLevel = 1;
                        // The header order sets the column numbers used when rows are filled
                        // below. Changing a header here means changing the matching column index
                        // in the marker loop.
                        sheet.Cells[1,1].Value = "ID";
                        sheet.Cells[1,2].Value = "Snapshot";
                        sheet.Cells[1,3].Value = "Created";
                        sheet.Cells[1,4].Value = "Status";
                        sheet.Cells[1,5].Value = "Priority";
                        sheet.Cells[1,6].Value = "Title";
                        sheet.Cells[1,7].Value = "Assignee";
                        sheet.Cells[1,8].Value = "Comment";
                        sheet.Cells[1,9].Value = "Comment Reporter";
                        sheet.Cells[1,10].Value = "Comment Date";
                        sheet.Cells[1,11].Value = "Deadline";
                        sheet.Cells[1,12].Value = "Reporter";
                        sheet.Cells[1,13].Value = "Watchers";
                        sheet.Cells[1,14].Value = "Tags";
                        sheet.Cells[1,15].Value = "Stamp Abbreviation";
                        sheet.Cells[1,16].Value = "Stamp Category";
                        sheet.Cells[1,17].Value = "GUID";
                        sheet.Cells[1,18].Value = "Closed Date";
                        sheet.Cells[1,19].Value = "Procore Link";
                        // Row 1 holds the headers, and row advances once per marker and once per
                        // written comment.
                        int row = 2;
                        foreach(var sm in markers)
                        {
                            sheet.Cells[row,1].Value = sm.id;

                            bool marker_is_set = false;
                            SMarker.Comment snapshot_comment = null;
                            // Keeps the last Markups comment in list order. Its image is preferred
                            // over the marker's own snapshot for the Snapshot link.
                            foreach(var c in sm.comments)
                            {
                                if(c.type == SMarker.Comment.CommentType.Markups)
                                    snapshot_comment = c;
                            }
                            if(snapshot_comment != null)
                            {
                                sheet.Cells[row,2].Value = "Snapshot";
                                if(!string.IsNullOrEmpty(snapshot_comment.links.original))
                                {
                                    // A link that is not a valid absolute URI makes new Uri throw.
                                    // The cell then keeps the plain "Snapshot" text with no link
                                    // or link style, and the export goes on.
                                    try
                                    {
                                        sheet.Cells[row,2].Hyperlink = new Uri(snapshot_comment.links.original);
                                        sheet.Cells[row,2].StyleName = "HyperLink";
                                    }
                                    catch{}
                                }
                                marker_is_set = true;
                            }
                            // The marker's own snapshot is used only when no Markups comment
                            // exists. A marker with neither leaves the cell empty.
                            if(!marker_is_set)
                            {
                                if(sm.snapshot != null)
                                {
                                    sheet.Cells[row,2].Value = "Snapshot";
                                    if(!string.IsNullOrEmpty(sm.snapshot.links.original))
                                    {
                                        try
                                        {
                                            sheet.Cells[row,2].Hyperlink = new Uri(sm.snapshot.links.original);
                                            sheet.Cells[row,2].StyleName = "HyperLink";
                                        }
                                        catch{}
                                    }
                                }
                            }

                            sheet.Cells[row,3].Value = dateTimeString(sm.created);
                            sheet.Cells[row,4].Value = markerStatus(sm);
                            sheet.Cells[row,5].Value = sm.priority.ToString();
                            sheet.Cells[row,6].Value = sm.title;
                            sheet.Cells[row,7].Value = userShortName(sm.assigned);
                            // An unset deadline shows "Not set" here instead of the empty cell
                            // that dateString alone would give.
                            sheet.Cells[row,11].Value = sm.deadline == DateTime.MinValue ? "Not set" : dateString(sm.deadline);
                            sheet.Cells[row,12].Value = userShortName(sm.reporter);
                            // Watchers are listed by display name in stored order. A null or empty
                            // list leaves the cell blank.
                            if(sm.watchers != null && sm.watchers.Count > 0)
                            {
                                List<string> user_names = new List<string>(sm.watchers.Count);
                                foreach(var w in sm.watchers)
                                    user_names.Add(userShortName(w));
                                sheet.Cells[row,13].Value = strList(user_names);
                            }
                            if(sm.tags != null && sm.tags.Count > 0)
                                sheet.Cells[row,14].Value = strList(sm.tags);
                            // The category is looked up only for markers that carry a stamp
                            // abbreviation, so both stamp cells stay empty otherwise.
                            if(!string.IsNullOrEmpty(sm.stamp_abbr))
                            {
                                sheet.Cells[row,15].Value = sm.stamp_abbr;
                                sheet.Cells[row,16].Value = findStampCategoryByAbbr(cache, sm.stamp_abbr);
                            }
                            sheet.Cells[row,17].Value = userShortName(sm.guid);
                            // The status timestamp is taken as the closed date only while the
                            // marker is Closed. For any other status the MinValue default gives an
                            // empty cell.
                            DateTime closed_date = DateTime.MinValue;
                            if(sm.status == SMarker.StatusEnum.Closed)
                                closed_date = sm.t_status;
                            sheet.Cells[row,18].Value = dateString(closed_date);
                            // The RFI link is written as text first, so an unparsable URI still
                            // leaves the address readable in the cell.
                            if(sm.procore != null && !string.IsNullOrEmpty(sm.procore.RFILink))
                            {
                                sheet.Cells[row,19].Value = sm.procore.RFILink;
                                try
                                {
                                    sheet.Cells[row,19].Hyperlink = new Uri(sm.procore.RFILink);
                                    sheet.Cells[row,19].StyleName = "HyperLink";
                                }
                                catch{}
                            }
                            // The marker row is done here. Any comment rows are then placed
                            // directly under it, starting at the new row.
                            row++;

                            // Tracks whether a comment row has been written yet for this marker,
                            // so a Markups comment can be labelled as the original or as a change.
                            bool first_comment_row = true;
                            foreach(var c in sm.comments)
                            {
                                bool skip = false;
                                // Each comment type decides whether it gets a row. Markups and
                                // attachments become link cells, text comments are written as
                                // text, and Differences and any other type produce no row.
                                switch((int)c.type)
                                {
                                case (int)SMarker.Comment.CommentType.Attachment:
                                case (int)SMarker.Comment.CommentType.Markups:
                                    // The label depends on written rows, not on Markups comments.
                                    // A Markups comment after a text comment is therefore shown as
                                    // "Markup changed".
                                    if(c.type == SMarker.Comment.CommentType.Markups)
                                        sheet.Cells[row,8].Value = first_comment_row ? "Original Markup" : "Markup changed";
                                    else
                                        sheet.Cells[row,8].Value = c.filename;
                                    if(!string.IsNullOrEmpty(c.links.original))
                                    {
                                        try
                                        {
                                            sheet.Cells[row,8].Hyperlink = new Uri(c.links.original);
                                            sheet.Cells[row,8].StyleName = "HyperLink";
                                        }
                                        catch{}
                                    }
                                    break;
                                case (int)SMarker.Comment.CommentType.Differences:
                                    skip = true;
                                    break;
                                case (int)SMarker.Comment.CommentType.Text:
                                    sheet.Cells[row,8].Value = c.text;
                                    break;
                                default:
                                    skip = true;
                                    break;
                                }
                                // Skipped comments do not advance row, so the next comment takes
                                // the same row.
                                if(!skip)
                                {
                                    sheet.Cells[row,9].Value = userShortName(c.reporter);
                                    sheet.Cells[row,10].Value = dateTimeString(c.created);
                                    // Level 1 with Collapsed set groups the comment rows under the
                                    // marker row above them and shows them folded when the file
                                    // opens.
                                    sheet.Row(row).OutlineLevel = 1;
                                    sheet.Row(row).Collapsed = true;
                                    row++;
                                    first_comment_row = false;
                                }
                            }
                        }
                        // Wrapping is enabled for the long-text columns: title, comment, watchers
                        // and tags.
                        sheet.Column(6).Style.WrapText = true;
                        sheet.Column(8).Style.WrapText = true;
                        sheet.Column(13).Style.WrapText = true;
                        sheet.Column(14).Style.WrapText = true;
                        sheet.Cells.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
                        // A failed auto-fit is only logged. The sheet is still written with
                        // default column widths, and the fixed widths below are still applied.
                        try
                        {
                            sheet.Cells.AutoFitColumns();
                        }
                        catch(Exception e)
                        {
                            DorviLin.SLog.Write(e.ToString());
                        }
                        // These columns are refit with a minimum width so that wrapped text
                        // columns do not collapse too narrow.
                        sheet.Column(6).AutoFit(40);
                        sheet.Column(8).AutoFit(40);
                        sheet.Column(13).AutoFit(50);
                        sheet.Column(14).AutoFit(20);
                        sheet.Column(17).AutoFit(40);
                        // Freezes everything above row 2 and no columns, so the header stays
                        // visible while scrolling.
                        sheet.View.FreezePanes(2, 1);


                        // The raw sheet has one row per marker and no comment rows. Fields that
                        // the readable sheet splits into rows are reduced here to dates, counts
                        // and joined lists.
                        sheet = package.Workbook.Worksheets.Add("Raw Data");
                        sheet.Cells[1,1,1,38].Style.Font.Bold = true;
                        sheet.Cells[1,1].Value = "GUID";
                        sheet.Cells[1,2].Value = "ID";
                        sheet.Cells[1,3].Value = "Snapshot";
                        sheet.Cells[1,4].Value = "Created";
                        sheet.Cells[1,5].Value = "Status";
                        sheet.Cells[1,6].Value = "Priority";
                        sheet.Cells[1,7].Value = "Title";
                        sheet.Cells[1,8].Value = "Assignee";
                        sheet.Cells[1,9].Value = "Reporter";
                        sheet.Cells[1,10].Value = "Deadline";
                        sheet.Cells[1,11].Value = "Watchers";
                        sheet.Cells[1,12].Value = "Tags";
                        sheet.Cells[1,13].Value = "Stamp Abbreviation";
                        sheet.Cells[1,14].Value = "Stamp Category";
                        sheet.Cells[1,15].Value = "Public";
                        sheet.Cells[1,16].Value = "Last Updated";
                        sheet.Cells[1,17].Value = "Last In-Progress";
                        sheet.Cells[1,18].Value = "Last Solved";
                        sheet.Cells[1,19].Value = "Last Closed";
                        sheet.Cells[1,20].Value = "Last Comment";
                        sheet.Cells[1,21].Value = "Number of Comments";
                        sheet.Cells[1,22].Value = "Camera";
                        sheet.Cells[1,23].Value = "Sheet";
                        sheet.Cells[1,24].Value = "Clash GUID";
                        sheet.Cells[1,25].Value = "Clash Name";
                        sheet.Cells[1,26].Value = "Clash Test";
                        sheet.Cells[1,27].Value = "Clash Group";
                        sheet.Cells[1,28].Value = "Discipline";
                        sheet.Cells[1,29].Value = "Category";
                        sheet.Cells[1,30].Value = "Level";
                        sheet.Cells[1,31].Value = "Source File";
                        sheet.Cells[1,32].Value = "Grid Location";
                        sheet.Cells[1,33].Value = "Distance";
                        sheet.Cells[1,34].Value = "Element IDs";
                        sheet.Cells[1,35].Value = "Selection";
                        sheet.Cells[1,36].Value = "Authoring selection";
                        sheet.Cells[1,37].Value = "Closed Date";
                        sheet.Cells[1,38].Value = "Procore Link";
                        // Row numbering restarts for the new sheet, with row 1 again used for
                        // headers.
                        row = 2;
                        foreach(var sm in markers)
                        {
                            sheet.Cells[row,1].Value = sm.guid;
                            sheet.Cells[row,2].Value = sm.id;

                            bool marker_is_set = false;
                            SMarker.Comment snapshot_comment = null;
                            foreach(var c in sm.comments)
                            {
                                if(c.type == SMarker.Comment.CommentType.Markups)
                                    snapshot_comment = c;
                            }
                            if(snapshot_comment != null)
                            {
                                sheet.Cells[row,3].Value = "Snapshot";
                                if(!string.IsNullOrEmpty(snapshot_comment.links.original))
                                {
                                    try
                                    {
                                        sheet.Cells[row,3].Hyperlink = new Uri(snapshot_comment.links.original);
                                        sheet.Cells[row,3].StyleName = "HyperLink";
                                    }
                                    catch{}
                                }
                                marker_is_set = true;
                            }
                            if(!marker_is_set)
                            {
                                if(sm.snapshot != null)
                                {
                                    sheet.Cells[row,3].Value = "Snapshot";
                                    if(!string.IsNullOrEmpty(sm.snapshot.links.original))
                                    {
                                        try
                                        {
                                            sheet.Cells[row,3].Hyperlink = new Uri(sm.snapshot.links.original);
                                            sheet.Cells[row,3].StyleName = "HyperLink";
                                        }
                                        catch{}
                                    }
                                }
                            }

                            sheet.Cells[row,4].Value = dateTimeString(sm.created);
                            sheet.Cells[row,5].Value = markerStatus(sm);
                            sheet.Cells[row,6].Value = sm.priority.ToString();
                            sheet.Cells[row,7].Value = sm.title;
                            sheet.Cells[row,8].Value = userShortName(sm.assigned);
                            sheet.Cells[row,9].Value = userShortName(sm.reporter);
                            sheet.Cells[row,10].Value = sm.deadline == DateTime.MinValue ? "Not set" : dateString(sm.deadline);
                            if(sm.watchers != null && sm.watchers.Count > 0)
                            {
                                List<string> user_names = new List<string>(sm.watchers.Count);
                                foreach(var w in sm.watchers)
                                    user_names.Add(userShortName(w));
                                sheet.Cells[row,11].Value = strList(user_names);
                            }
                            if(sm.tags != null && sm.tags.Count > 0)
                                sheet.Cells[row,12].Value = strList(sm.tags);
                            if(!string.IsNullOrEmpty(sm.stamp_abbr))
                            {
                                sheet.Cells[row,13].Value = sm.stamp_abbr;
                                sheet.Cells[row,14].Value = findStampCategoryByAbbr(cache, sm.stamp_abbr);
                            }
                            // Only VisibilityEnum.All counts as public. Every other visibility
                            // writes "false".
                            sheet.Cells[row,15].Value = sm.visibility == SMarker.VisibilityEnum.All ? "true" : "false";
                            DateTime last_updated_date = DateTime.MinValue;
                            // Last Updated is the creation time of the last comment in list order.
                            // A marker with no comments gets an empty cell.
                            if(sm.comments.Count > 0)
                                last_updated_date = sm.comments[sm.comments.Count-1].created;
                            sheet.Cells[row,16].Value = dateTimeString(last_updated_date);
                            
                            DateTime last_inprogress_date = DateTime.MinValue;
                            DateTime last_solved_date = DateTime.MinValue;
                            DateTime last_closed_date = DateTime.MinValue;
                            int number_of_comments = 0;
                            // A single pass finds the latest status-change dates and counts user
                            // comments. Later comments overwrite earlier dates, so each column
                            // holds the last change to that status in list order.
                            foreach(var c in sm.comments)
                            {
                                // A status date is taken only from a Differences comment that
                                // carries the new marker state and whose differences flags include
                                // Status.
                                if(c.type == SMarker.Comment.CommentType.Differences &&
                                    c.new_marker != null &&
                                    (c.differences & SMarker.Field.Status) != 0)
                                {
                                    switch(c.new_marker.status)
                                    {
                                    case SMarker.StatusEnum.InProgress:
                                        last_inprogress_date = c.created;
                                        break;
                                    case SMarker.StatusEnum.Solved:
                                        last_solved_date = c.created;
                                        break;
                                    case SMarker.StatusEnum.Closed:
                                        last_closed_date = c.created;
                                        break;
                                    }
                                }
                                // Only text and attachment comments are counted. Markups and
                                // Differences entries are not. For example, comments [Text,
                                // Markups, Attachment, Differences] give 2.
                                if(c.type == SMarker.Comment.CommentType.Text || c.type == SMarker.Comment.CommentType.Attachment)
                                {
                                    ++number_of_comments;
                                }
                            }
                            sheet.Cells[row,17].Value = dateTimeString(last_inprogress_date);
                            sheet.Cells[row,18].Value = dateTimeString(last_solved_date);
                            sheet.Cells[row,19].Value = dateTimeString(last_closed_date);

                            // The last Text comment in list order is shown in full, with its local
                            // time, the reporter's display name and the raw reporter e-mail. For
                            // example, it could read "[date] Ann Lee (ann@…): text".
                            SMarker.Comment last_text_comment = null;
                            foreach(var c in sm.comments)
                            {
                                if(c.type == SMarker.Comment.CommentType.Text)
                                    last_text_comment = c;
                            }
                            if(last_text_comment != null)
                            {
                                sheet.Cells[row,20].Value = string.Format("[{0}] {1} ({2}): {3}",
                                    dateTimeString(last_text_comment.created),
                                    userShortName(last_text_comment.reporter),
                                    last_text_comment.reporter,
                                    last_text_comment.text);
                            }
                            // The count is written as a string, like the other cells in this
                            // sheet.
                            sheet.Cells[row,21].Value = number_of_comments.ToString();
                            // The camera object is stored as its JSON text from LitJson.
                            if(sm.camera != null)
                                sheet.Cells[row,22].Value = LitJson.JsonMapper.ToJson(sm.camera);
                            // The sheet is written as "number - name [guid]".
                            if(sm.sheet != null)
                                sheet.Cells[row,23].Value = string.Format("{0} - {1} [{2}]", sm.sheet.number, sm.sheet.name, sm.sheet.guid);

                            // Clash markers fill columns 24 to 34. Markers without a clash fill
                            // only the selection columns 35 and 36 instead, so the two groups
                            // never both appear on one row.
                            if(sm.clash != null)
                            {
                                SMarker.Clash clash = sm.clash;
                                sheet.Cells[row,24].Value = clash.guid;
                                sheet.Cells[row,25].Value = clash.name;
                                sheet.Cells[row,26].Value = clash.test;
                                sheet.Cells[row,27].Value = clash.group;
                                // With a null item list only the clash identity columns are
                                // written, and columns 28 to 34 stay empty.
                                if(clash.items != null)
                                {
                                    // Each clash item adds two entries to the paired lists and one
                                    // to level and distance, hence the capacities. strListLimit
                                    // later removes repeats across all items.
                                    List<string> discipline = new List<string>(clash.items.Count*2);
                                    List<string> catergory = new List<string>(clash.items.Count*2);
                                    List<string> level = new List<string>(clash.items.Count);
                                    List<string> source_file = new List<string>(clash.items.Count*2);
                                    List<string> grid = new List<string>(clash.items.Count*2);
                                    List<string> distance = new List<string>(clash.items.Count);
                                    List<string> authoring = new List<string>(clash.items.Count*2);
                                    foreach(var item in clash.items)
                                    {
                                        discipline.Add(item.discipline0.ToString());
                                        discipline.Add(item.discipline1.ToString());
                                        catergory.Add(item.category0);
                                        catergory.Add(item.category1);
                                        level.Add(item.level);
                                        source_file.Add(item.src0);
                                        source_file.Add(item.src1);
                                        // Grid positions are joined per item as "grid1:grid2".
                                        grid.Add(item.grid1 + ":" + item.grid2);
                                        distance.Add(item.distance.ToString());
                                        if(!string.IsNullOrEmpty(item.authoring_tool_id0))
                                            authoring.Add(item.authoring_tool_id0);
                                        if(!string.IsNullOrEmpty(item.authoring_tool_id1))
                                            authoring.Add(item.authoring_tool_id1);
                                    }
                                    // Each list is deduplicated and capped by strListLimit. For
                                    // example, disciplines from two items [A, B, A, C] become "A,
                                    // B, C".
                                    sheet.Cells[row,28].Value = strListLimit(discipline);
                                    sheet.Cells[row,29].Value = strListLimit(catergory);
                                    sheet.Cells[row,30].Value = strListLimit(level);
                                    sheet.Cells[row,31].Value = strListLimit(source_file);
                                    sheet.Cells[row,32].Value = strListLimit(grid);
                                    sheet.Cells[row,33].Value = strListLimit(distance);
                                    // When no clash item carries an authoring tool id, the
                                    // marker's selections are used instead. The result goes into
                                    // the Element IDs column (34).
                                    if(authoring.Count == 0 && sm.selections != null)
                                    {
                                        foreach(var sel in sm.selections)
                                        {
                                            if(!string.IsNullOrEmpty(sel.authoring_tool_id))
                                                authoring.Add(sel.authoring_tool_id);
                                        }
                                    }
                                    if(authoring.Count > 0)
                                        sheet.Cells[row,34].Value = strListLimit(authoring);
                                }
                            }
                            else if(sm.selections != null)
                            {
                                // Without a clash, selections fill Selection (35) with non-zero
                                // element ids and Authoring selection (36) with non-empty tool
                                // ids. An empty result leaves its cell blank.
                                List<string> element_ids = new List<string>(sm.selections.Count);
                                List<string> authoring = new List<string>(sm.selections.Count);
                                foreach(var sel in sm.selections)
                                {
                                    // A zero id is treated as absent and is not listed.
                                    if(sel.unique_evvirel_id != 0)
                                        element_ids.Add(sel.unique_evvirel_id.ToString());
                                    if(!string.IsNullOrEmpty(sel.authoring_tool_id))
                                        authoring.Add(sel.authoring_tool_id);
                                }
                                if(element_ids.Count > 0)
                                    sheet.Cells[row,35].Value = strListLimit(element_ids);
                                if(authoring.Count > 0)
                                    sheet.Cells[row,36].Value = strListLimit(authoring);
                            }

                            // Same closed-date rule as on the readable sheet: the status timestamp
                            // only while the marker is Closed.
                            DateTime closed_date = DateTime.MinValue;
                            if(sm.status == SMarker.StatusEnum.Closed)
                                closed_date = sm.t_status;
                            sheet.Cells[row,37].Value = dateString(closed_date);
                            if(sm.procore != null && !string.IsNullOrEmpty(sm.procore.RFILink))
                            {
                                sheet.Cells[row,38].Value = sm.procore.RFILink;
                                try
                                {
                                    sheet.Cells[row,38].Hyperlink = new Uri(sm.procore.RFILink);
                                    sheet.Cells[row,38].StyleName = "HyperLink";
                                }
                                catch{}
                            }

                            row++;
                        }
                        // As on the first sheet, an auto-fit failure is logged and the export goes
                        // on.
                        try
                        {
                            sheet.Cells.AutoFitColumns();
                        }
                        catch(Exception e)
                        {
                            DorviLin.SLog.Write(e.ToString());
                        }
                        sheet.View.FreezePanes(2, 1);

                        // The Info sheet records who exported, when and which project, with labels
                        // in column 1 and values in column 2.
                        sheet = package.Workbook.Worksheets.Add("Info");
                        sheet.Cells[1,1,1,2].Style.Font.Bold = true;
                        sheet.Cells[3,1,5,1].Style.Font.Bold = true;
                        sheet.Cells[1,2].Value = "Evvirel Export to Excel";
                        sheet.Cells[3,1].Value = "Author";
                        sheet.Cells[4,1].Value = "Exported";
                        sheet.Cells[5,1].Value = "Project";
                        sheet.Cells[3,2].Value = string.Format("{0} ({1})", UserInfo.CurrentUser.FullName, UserInfo.CurrentUserEMail);
                        sheet.Cells[4,2].Value = dateTimeString(DateTime.Now);
                        // The bucket is added in parentheses only when it is non-empty. For
                        // example, name "Tower" and bucket "b1" give "Tower (b1)", while an empty
                        // bucket gives "Tower".
                        if(string.IsNullOrEmpty(args.bucket))
                            sheet.Cells[5,2].Value = string.Format("{0}", args.cr_name);
                        else
                            sheet.Cells[5,2].Value = string.Format("{0} ({1})", args.cr_name, args.bucket);
                        // These columns are fit with minimum widths of 20 and 50.
                        sheet.Column(1).AutoFit(20);
                        sheet.Column(2).AutoFit(50);

                        package.Save();
                    }

                    // Reached only after the workbook has been saved, so a result of 0 means the
                    // file at args.path is complete.
                    cache.CloseProject();
                    // result 0 tells the caller the export succeeded. No other fields are set in
                    // the reply.
                    answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs{result = 0}));
                }
                catch(Exception e)
                {
                    // The full exception is logged locally, while the caller receives only result
                    // -3 and the exception message in result_info.
                    DorviLin.SLog.Write(e.ToString());
                    answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs{result = -3, result_info = e.Message}));
                }
            });
        }
    }
}
