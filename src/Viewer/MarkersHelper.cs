/*
 * Static extension helpers built around vim.Marker issue records: geometry (box center from six
 * section planes, issue anchor points, ray-based placement), sheet pin data and markup packs,
 * lookup tables for statuses, priorities and markup color localization keys that are built on
 * first read, and per-field setters. Most Change* setters follow one pattern: compare with the
 * current value, write the field, call vim.Marker.api.Change with a LOCAL source only when
 * applyImmediately is true, and record a statistic, so callers passing false must submit the
 * marker themselves. Watcher and notification checks compare against the current user email from
 * the AccountController singleton. Clash helpers branch on clash.version: below 1, pairs of
 * Selections hold the ids, and from 1 on each ClashItem carries them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using cacheData;
using issue;
using JetBrains.Annotations;
using markup;
using static Markers2;
using services;
using UnityEngine;
using ralveto;
using Daltalia.Localization;
using Markup = vim.Marker.Markup;
using Plane = vim.Marker.Plane;

public static partial class MarkersHelper
{
    /// <summary>
    /// Null until the statuses getter first runs InitStatuses.
    /// </summary>
    [CanBeNull] private static Dictionary<vim.Marker.StatusEnum, Status> _statuses;
    /// <summary>
    /// Built from SerializedDataHolder.priorities on the first read of priorities.
    /// </summary>
    [CanBeNull] private static Dictionary<vim.Marker.PriorityEnum, IssuePriorityData> _priorities;
    /// <summary>
    /// Maps each markup color to its localization key; built on the first read of
    /// markupColorsLocalization.
    /// </summary>
    [CanBeNull] private static Dictionary<markup.ColorTypeEnum, string> _markupColorsLocalization;

    /// <summary>
    /// Treats the six section planes as three pairs of opposite box faces (0/1, 2/3, 4/5), takes
    /// one negated normal per pair, and intersects the three mid-planes with the triple-product
    /// formula. Example: with negated normals along +x, +y, +z and l1 = -5, l2 = l3 = 0, the
    /// divisor n1·(n2×n3) is 1 and the result is (5,0,0). It returns null for a null marker or when
    /// the count is not exactly six.
    /// </summary>
    [CanBeNull]
    public static Vector3? GetCubeCenter(vim.Marker marker)
    {
        if (marker == null) return null;
        var sectioncuts = marker.Sectioncuts;
        if (sectioncuts != null && sectioncuts.Count == 6)
        {
            Vector3 n1 = -sectioncuts[0].normal.ToV3();
            var d1 = -sectioncuts[0].dist;
            var d4 = -sectioncuts[1].dist;
            Vector3 n2 = -sectioncuts[2].normal.ToV3();
            var d2 = -sectioncuts[2].dist;
            var d3 = -sectioncuts[3].dist;
            Vector3 n3 = -sectioncuts[4].normal.ToV3();
            var d5 = -sectioncuts[4].dist;
            var d6 = -sectioncuts[5].dist;
            // Half the difference of the two opposite-face values along one axis gives that axis's
            // mid-plane term; for example d1 = 4 and d4 = -6 give l1 = 5.
            var l1 = (d1 - d4) / 2.0f;
            var l2 = (d2 - d3) / 2.0f;
            var l3 = (d5 - d6) / 2.0f;
            var
                o = -(l1 * Vector3.Cross(n2, n3) + l2 * Vector3.Cross(n3, n1) + l3 * Vector3.Cross(n1, n2)) /
                    Vector3.Dot(n1, Vector3.Cross(n2, n3));
            return o;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Picks an anchor in priority order: the camera target when one exists, else the mean clash
    /// item center, else the camera position, else null. Unlike GetCubeCenter, this method reads
    /// data.Camera at once, so data must not be null.
    /// </summary>
    [CanBeNull]
    public static Vector3? TryGetIssue3dPos(vim.Marker data)
    {
        Vector3? v = null;
        var m = data;
        var camera = m.Camera;
        if (camera != null && camera.IsExistTarget)
            v = camera.Target.ToV3();
        else if (HasClashes(m) && m.clash.Items != null && m.clash.Items.Count > 0)
        {
            var clashList = m.clash.Items;
            v = Vector3.zero;
            for (var i = 0; i < clashList.Count; i++)
            {
                v += clashList[i].Center.ToV3();
            }

            // The enclosing condition guarantees Count > 0. Example: centers (0,0,0) and (2,4,0)
            // average to (1,2,0).
            v /= clashList.Count;
        }
        else if (camera != null)
            v = camera.Position.ToV3();

        return v;
    }

    /// <summary>
    /// Does nothing when there is no camera transform.
    /// </summary>
    public static void RotateIssueOnCamera(Transform issueTransform, bool iglooOrVR)
    {
        var camT = UnityHelpers.CameraTransform;
        if (camT != null)
        {
            if (iglooOrVR)
            {
                // for iglooC and vr rotate in the direction to Camera
                issueTransform.LookAt(camT);
            }
            else
            {
                // Outside igloo/VR, the issue copies the reverse of the camera's forward. This
                // keeps it parallel to the view plane instead of turning it toward the camera
                // position.
                issueTransform.forward = -camT.forward;
            }
        }
    }

    public static void SetPinData(this vim.Marker data, bool visibility, float scale, int index)
    {
        // Replaces the whole pin object, so any earlier pin values are dropped.
        data.pin = new vim.Marker.Pin(visibility, scale, index);
        data.StampScale = scale; // copy pin scale to stampScale to support old desktop classic version beta                        
    }

    public static bool GetSheetPinVisibility(this vim.Marker data)
    {
        // Without a pin, visibility defaults to whether the marker is a 2D stamp.
        if (data.pin != null) return data.pin.Visibility;

        return StampsHelper.IsStamp2D(data);
    }

    public static float GetSheetPinScale(this vim.Marker data)
    {
        // Falls back in order: the pin scale, then StampScale for 2D stamps, then the configured
        // regular issue pin size from settings.
        if (data.pin != null) return data.pin.Scale;

        if (StampsHelper.IsStamp2D(data)) return data.StampScale;

        return Singleton<SettingsService>.Instance.CurrentSettings.RegularIssuePinSize;
    }

    public static int GetSheetPinIndex(this vim.Marker data)
    {
        // A marker without a pin gets index 0.
        if (data.pin != null) return data.pin.Index;
        return 0;
    }

    /// <summary>
    /// Converts markups to raw data and then decides which pack carries it. A sheet marker over a
    /// snapshot texture puts the raw data in the regular pack and gives the 2D pack only its pin
    /// (null raw data). A sheet marker without a snapshot puts the raw data in the 2D pack and
    /// leaves the regular pack null. Any other marker gets only the regular pack. Either pack may
    /// be null in the result.
    /// </summary>
    public static IssueMarkupPacks GetMarkupsPack(this vim.Marker marker)
    {
        IMarkupsPack regularPack = null, stampOr2DPack = null;
        var markups = marker.Markups;
        // Null Markups becomes an empty list; CreateRaw results that are null are dropped.
        var rawData = markups == null
            ? new List<IRawData>()
            : ListUtil.Convert<RawVimMarkupData, IRawData>(markups.Select(mrk => MarkupHelper.CreateRaw(mrk))
                .Where(r => r != null).ToList());

        if (IsMarkerCreatedOnSheet(marker))
        {
            if (IsOverTexture(marker))
            {
                regularPack = new RegularMarkupsPack(rawData);
                if (StampsHelper.IsStamp(marker))
                {
                    stampOr2DPack = new Stamp2DMarkupsPack(GetStampPinData(marker), GetSheetPinIndex(marker), null);
                }
                else
                {
                    stampOr2DPack = new Regular2DMarkupsPack(GetRegularPinData(marker), GetSheetPinIndex(marker), null);
                }
            }
            else
            {
                if (StampsHelper.IsStamp(marker))
                {
                    stampOr2DPack = new Stamp2DMarkupsPack(GetStampPinData(marker), GetSheetPinIndex(marker), rawData);
                }
                else
                {
                    stampOr2DPack = new Regular2DMarkupsPack(GetRegularPinData(marker), GetSheetPinIndex(marker),
                        rawData);
                }
            }
        }
        else
        {
            regularPack = new RegularMarkupsPack(rawData);
        }

        return new IssueMarkupPacks(stampOr2DPack, regularPack);
    }

    /// <summary>
    /// Reads data.sheet.ViewMarker, so sheet must not be null; in this class it is only called for
    /// markers created on a sheet.
    /// </summary>
    [CanBeNull]
    public static MarkupHelper.StampPinData GetStampPinData(this vim.Marker data)
    {
        return new MarkupHelper.StampPinData(data.sheet.ViewMarker.ToV2(),
            GetSheetPinScale(data),
            StampsHelper.GetStampEnumColor(data),
            StampsHelper.GetABR(data),
            GetSheetPinVisibility(data));
    }

    [CanBeNull]
    public static MarkupHelper.RegularIssuePinData GetRegularPinData(this vim.Marker data)
    {
        return new MarkupHelper.RegularIssuePinData(data.sheet.ViewMarker.ToV2(),
            GetSheetPinScale(data),
            GetSheetPinVisibility(data));
    }

    public static Dictionary<vim.Marker.StatusEnum, Status> statuses
    {
        get
        {
            // Built on first access. InitStatuses writes through the private setter.
            if (_statuses == null)
            {
                InitStatuses();
            }

            return _statuses;
        }
        private set => _statuses = value;
    }

    private static void InitStatuses()
    {
        // The dictionary is assigned before AddStatus runs. AddStatus reads statuses, so it finds
        // this dictionary instead of calling InitStatuses again.
        statuses = new Dictionary<vim.Marker.StatusEnum, Status>();
        var openStatus = new Status(vim.Marker.StatusEnum.OPEN, "StatusOpen", sheetComment.ColorsDef.statusColorOpen);
        var inProgressStatus = new Status(vim.Marker.StatusEnum.INPROGRESS, "In Progress",
            ColorsDef.statusColorInProgress);
        var closedStatus = new Status(vim.Marker.StatusEnum.CLOSED, "Closed", sheetComment.ColorsDef.statusColorClosed);
        var solvedStatus = new Status(vim.Marker.StatusEnum.SOLVED, "Solved", ColorsDef.statusColorSolved);
        AddStatus(openStatus);
        AddStatus(inProgressStatus);
        AddStatus(closedStatus);
        AddStatus(solvedStatus);
    }

    private static void AddStatus(Status s)
    {
        // The indexer is used instead of Add, so a repeated status replaces the earlier entry
        // rather than throwing.
        statuses[s.status] = s;
    }

    public static Dictionary<vim.Marker.PriorityEnum, IssuePriorityData> priorities
    {
        get
        {
            // Missing enum values are only logged; a later indexer lookup of such a value would
            // throw KeyNotFoundException.
            if (_priorities == null)
            {
                _priorities = SerializedDataHolder.priorities.ConvertToDict(it => it.priority, it => it);

                foreach (vim.Marker.PriorityEnum po in Enum.GetValues(typeof(vim.Marker.PriorityEnum)))
                    if (!_priorities.ContainsKey(po))
                        Debug.LogError("Priority data not defined: " + po);
            }

            return _priorities;
        }
        private set => _priorities = value;
    }

    public static Dictionary<markup.ColorTypeEnum, string> markupColorsLocalization
    {
        get
        {
            // Same pattern as priorities: converted once, and every ColorTypeEnum value without a
            // key is logged.
            if (_markupColorsLocalization == null)
            {
                _markupColorsLocalization = SerializedDataHolder.MarkupColorLocalization
                    .ConvertToDict(it => it.color, it => it.localizationKey);

                foreach (ColorTypeEnum c in Enum.GetValues(typeof(ColorTypeEnum)))
                    if (!_markupColorsLocalization.ContainsKey(c))
                        Debug.LogError("color localization not defined: " + c);
            }

            return _markupColorsLocalization;
        }
        private set => _markupColorsLocalization = value;
    }

    /// <summary>
    /// Sentinel meaning "no deadline"; IsDeadlineNone checks against it.
    /// </summary>
    public static readonly DateTime NONE_DEADLINE = DateTime.MinValue;

    //issue light state------------------------------------------------------------------------------------------------
    
    public class Status
    {
        public vim.Marker.StatusEnum status;
        public string text;
        public Color color;

        public Status(vim.Marker.StatusEnum status, string text, Color color)
        {
            this.status = status;
            this.text = text;
            this.color = color;
        }
    }


    /// <summary>
    /// Builds outgoing comments from chat data. Attachments are added in order and counted by type;
    /// other types are added but not counted. Non-empty text is added last as a TextComment
    /// authored by the current user email. Example: two IMG, one PDF and some text give four
    /// comments, images = 2, documents = 1, photos = 0.
    /// </summary>
    public static List<vim.Marker.Comment> GetComments(ChatMessageController.Data data, out int images,
        out int documents, out int photos)
    {
        List<vim.Marker.Comment> res = new List<vim.Marker.Comment>();
        images = 0;
        documents = 0;
        photos = 0;
        foreach (MarkerMessageContent.Attach attach in data.attaches)
        {
            res.Add(attach.attach);
            switch (attach.type)
            {
                case MarkerMessageContent.eAttachType.IMG:
                    ++images;
                    break;
                case MarkerMessageContent.eAttachType.PDF:
                    ++documents;
                    break;
                case MarkerMessageContent.eAttachType.PHOTO:
                    ++photos;
                    break;
            }
        }

        if (!string.IsNullOrEmpty(data.text))
        {
            vim.Marker.TextComment comment =
                new vim.Marker.TextComment(Singleton<AccountController>.Instance.UserEmail, data.text);
            res.Add(comment);
        }

        return res;
    }

    public static BackgroundType ConvertToSnapshotBackgroundType(int type)
    {
        // Casts only integers that are defined BackgroundType values; any other integer becomes
        // UNKNOWN.
        return Enum.IsDefined(typeof(BackgroundType), type) ? (BackgroundType) type : BackgroundType.UNKNOWN;
    }

    public static bool IsMarkerCreatedOn3d(vim.Marker data)
    {
        // A marker whose sheet has Is3d set is not counted as on a sheet, so it qualifies here if
        // it has a camera.
        return !IsMarkerCreatedOnSheet(data) && data.Camera != null;
    }

    public static bool IsMarkerCreatedOnSheet(this vim.Marker data)
    {
        return data.sheet != null && !data.sheet.Is3d;
    }

    public static bool IsMarkerCreatedOnSheet(vim.Marker data, string sheetUUID)
    {
        // Also requires the marker's sheet UUID to match the given one.
        return IsMarkerCreatedOnSheet(data) && data.sheet.UUID == sheetUUID;
    }

    public static bool IsOverTexture(this MarkerComponent issue)
    {
        return issue.data.IsOverTexture();
    }

    public static bool IsOverTexture(this vim.Marker mrk)
    {
        return mrk.GetSnapshot() != null;
    }

    public static vim.Marker.Snapshot GetSnapshot(this vim.Marker mrk)
    {
        // A snapshot counts only when its Filename is non-empty. The null-conditional chain
        // returns null for a null marker.
        return !string.IsNullOrEmpty(mrk?.snapshot?.Filename) ? mrk.snapshot : null;
    }
    //date ------------------------------------------------------------------------------------------------

    public static bool IsDeadline(vim.Marker data)
    {
        return IsDeadline(data.Status, data.Deadline);
    }


    /// <summary>
    /// Closed markers and markers without a deadline are never overdue; SOLVED still counts. The
    /// deadline's local date is compared with today, so the due day itself already returns true.
    /// </summary>
    public static bool IsDeadline(vim.Marker.StatusEnum status, DateTime Deadline)
    {
        if (status == vim.Marker.StatusEnum.CLOSED || Deadline.IsDeadlineNone())
            return false;
        return DateTime.Today >= Deadline.ToLocalTime().Date;
    }

    public static string GetDeadlineString(DateTime deadline)
    {
        if (deadline.IsDeadlineNone())
            return UserText.None;

        var locale = Singleton<LocalizationImpl>.Instance.currentCulture;
        // Formatted with the current localization culture, so the month abbreviation follows the
        // user's language.
        return deadline.ToLocalTime().ToString("dd/MMM/yyyy", locale);
    }

    //lists's seet-----------------------------------------------------------------------------------

    public static void GetSets(List<string> mainItems, List<string> inheritedItems, out HashSet<string> mainSet,
        out HashSet<string> inheritedSet)
    {
        // Removes duplicates from each list and then drops every inherited item also present in
        // main, so the two sets never overlap. Example: main [a,b] and inherited [b,c] give {a,b}
        // and {c}. Null lists count as empty.
        HashSet<string> mainSetLocal = new HashSet<string>();
        HashSet<string> inheritedSetLocal = new HashSet<string>();

        if (mainItems != null)
        {
            mainItems.ForEach(t => { mainSetLocal.Add(t); });
        }

        if (inheritedItems != null)
        {
            inheritedItems.ForEach(t => { inheritedSetLocal.Add(t); });
        }

        inheritedSetLocal.RemoveWhere(w => mainSetLocal.Contains(w));
        mainSet = mainSetLocal;
        inheritedSet = inheritedSetLocal;
    }

    public static List<string> GetWatchersNamesOrEmails(List<string> emails)
    {
        // Returns one resolved name per email, in the same order; null input gives an empty list.
        if (emails == null) return new List<string>();
        List<string> names = new List<string>();
        foreach (var mail in emails)
        {
            var name = Singleton<AccountController>.Instance.TryResolveUserName(mail);
            names.Add(name);
        }

        return names;
    }

    public static bool UserIsAssignee(vim.Marker marker)
    {
        // Exact, case-sensitive comparison with the current user email.
        return marker.Assigned == Singleton<AccountController>.Instance.UserEmail;
    }

    public static bool UserIsWatcher(vim.Marker marker)
    {
        return UserIsWatcher(marker.Watchers);
    }

    public static bool UserIsWatcher(List<string> watchersList)
    {
        // A null watcher list means the user is not watching.
        if (watchersList == null) return false;
        var userMail = Singleton<AccountController>.Instance.UserEmail;
        return watchersList.Exists(w => w == userMail);
    }

    public static void AddUserToTheWatchers(vim.Marker marker, bool applyImmediately = true)
    {
        SetIAmWatcher(marker, true, applyImmediately);
    }

    public static void ToggleIAmWatcher(vim.Marker marker, bool applyImmediately = true)
    {
        var iamWatcher = UserIsWatcher(marker);
        SetIAmWatcher(marker, !iamWatcher, applyImmediately);
    }

    public static void SetIAmWatcher(vim.Marker marker, bool shouldBeWatcher, bool applyImmediately = true)
    {
        // Acts only when the requested state differs from the current one.
        var iamWatcher = UserIsWatcher(marker);
        if (shouldBeWatcher != iamWatcher)
        {
            // The watchers are copied so that the marker's own list is unchanged when
            // ChangeWatchers compares it with the new one. Editing in place would make IsSameList
            // report no difference.
            var watchers = new List<string>(marker.notNullWatchers());
            var userMail = Singleton<AccountController>.Instance.UserEmail;
            if (shouldBeWatcher)
            {
                watchers.Add(userMail);
                ChangeWatchers(marker, watchers, applyImmediately);
            }
            else
            {
                // Remove drops only the first occurrence, and a change is submitted only if
                // something was removed.
                if (watchers.Remove(userMail))
                {
                    ChangeWatchers(marker, watchers, applyImmediately);
                }
            }
        }
    }


    public static string UserEmail
    {
        get => Singleton<AccountController>.Instance.UserEmail;
    }

    public static Project.TeamUser FindUser(string email)
    {
        return Singleton<AccountController>.Instance.FindUser(email);
    }

    public static string GetUserName(string email)
    {
        return Singleton<AccountController>.Instance.TryResolveUserName(email);
    }


    public static bool IsEnabled(vim.Marker.OP op, vim.Marker marker = null)
    {
        // The marker defaults to null and is passed to IsEnable as given.
        return vim.Marker.api.IsEnable(marker, op);
    }

    public static bool CanChangeSomePriority(vim.Marker marker)
    {
        return vim.Marker.api.IsEnable(marker, vim.Marker.OP.PRIORITY);
    }

    public static bool CanChangeSomeStatus(vim.Marker marker)
    {
        return vim.Marker.api.IsEnable(marker, vim.Marker.OP.STATUS);
    }

    public static bool CanCloseIssue(vim.Marker marker)
    {
        return vim.Marker.api.IsEnable(marker, vim.Marker.OP.CLOSE);
    }


    public static void ChangeStatus(vim.Marker marker, vim.Marker.StatusEnum status, bool applyImmediately = true)
    {
        // Only a real change records the statistic, assigns, optionally submits, and then calls
        // DisableScreenshot.
        if (marker.Status != status)
        {
            SendStatusStatistic(status);
            marker.Status = status;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
            DisableScreenshot.Call();
        }
    }


    static void SendStatusStatistic(vim.Marker.StatusEnum eStatus)
    {
        Statistics.AddStat(vim.StatActionType.ActChangeIssueStatus);
    }

    public static void ChangePriority(vim.Marker marker, vim.Marker.PriorityEnum priority, bool applyImmediately = true)
    {
        if (marker.Priority != priority)
        {
            SendPriorityStatistic(priority);
            marker.Priority = priority;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        }
    }

    static void SendPriorityStatistic(vim.Marker.PriorityEnum ePriority)
    {
        Statistics.AddStat(vim.StatActionType.ActChangePriority);
    }

    /// <summary>
    /// True when some change's field flags overlap the given mask and its issue GUID matches. Any
    /// shared flag counts, so a change carrying two fields matches a query for either one.
    /// </summary>
    public static bool HasChange(List<IssueChange> changes, MarkerComponent issue, vim.Marker.Field field)
    {
        return changes.Exists(change =>
            (change.fields & field) != vim.Marker.Field.NONE && change.issue.GuidString == issue.GuidString);
    }

    public static bool HasChange(List<IssueChange> changes, List<MarkerComponent> issues, vim.Marker.Field field)
    {
        // Same test as above, but the issue may match any issue in the list.
        return changes.Exists(change =>
            (change.fields & field) != vim.Marker.Field.NONE &&
            issues.Exists(issue => change.issue.GuidString == issue.GuidString));
    }

    /// <summary>
    /// Has no equality check, so it always writes, submits when asked, and records the statistic;
    /// null becomes an empty string.
    /// </summary>
    public static void ChangeTitle(vim.Marker marker, string title, bool applyImmediately = true)
    {
        if (title == null)
            title = string.Empty;
        marker.Title = title;
        if (applyImmediately)
            vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        Statistics.AddStat(vim.StatActionType.ActChangeIssueName);
    }

    public static void ChangeAssignee(vim.Marker marker, string email, bool applyImmediately = true)
    {
        if (marker.Assigned != email)
        {
            marker.Assigned = email;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
            Statistics.AddStat(vim.StatActionType.ActChangeIssueAssignee);
        }
    }

    public static void ChangeReporter(vim.Marker marker, string email, bool applyImmediately = true)
    {
        if (marker.Reporter != email)
        {
            marker.Reporter = email;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
            Statistics.AddStat(vim.StatActionType.ActChangeIssueReporter);
        }
    }

    public static void ChangeStampColor(vim.Marker marker, markup.ColorTypeEnum ecolor, bool applyImmediately = true)
    {
        // The enum is stored on the marker as its integer value.
        int color = (int) ecolor;
        if (marker.StampColor != color)
        {
            marker.StampColor = color;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
            Statistics.AddStat(vim.StatActionType.ActStampColorChange);
        }
    }

    public static void ChangeStampABR(vim.Marker marker, string abr, bool applyImmediately = true)
    {
        // Null or empty abbreviations are ignored, so this cannot clear the abbreviation.
        if (marker.StampAbbr != abr && !string.IsNullOrEmpty(abr))
        {
            marker.StampAbbr = abr;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
            Statistics.AddStat(vim.StatActionType.ActStampAbrChange);
        }
    }

    /// <summary>
    /// Local times are converted to UTC; Utc and Unspecified values are stored as given. The (int)
    /// cast truncates whole hours, so differences under an hour are ignored. Example: 30 minutes
    /// gives 0.5 hours, which truncates to 0 and means no change; 90 minutes gives 1 and is
    /// applied.
    /// </summary>
    public static void ChangeDeadline(vim.Marker marker, DateTime date, bool applyImmediately = true)
    {
        var regData = date;
        if (date.Kind == DateTimeKind.Local)
            regData = date.ToUniversalTime();

        if (Mathf.Abs((int) (regData - marker.Deadline).TotalHours) > 0)
        {
            marker.Deadline = regData;
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
            Statistics.AddStat(vim.StatActionType.ActChangeIssueDeadline);
        }
    }

    public static void ChangeWatchers(vim.Marker marker, List<string> addList, List<string> removeList,
        bool applyImmediately = true)
    {
        // Adds first and then removes, through DiffWithList; the marker is written only when
        // DiffWithList reports a change.
        if (DiffWithList(marker.notNullWatchers(), out var result, addList, removeList))
        {
            marker.Watchers = result;
            Statistics.AddStat(vim.StatActionType.ActChangeWatchers);
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        }
    }

    public static bool IsSameList(List<string> listA, List<string> ListB)
    {
        // Order-insensitive comparison of counts plus membership of every A item in B. Duplicates
        // are not matched one to one, so [a,a,b] and [a,b,b] count as the same.
        return (listA.Count == ListB.Count) && listA.TrueForAll(w => ListB.Exists(w2 => w2 == w));
    }

    public static void ChangeWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
    {
        var markList = new List<string>(marker.notNullWatchers());
        // Copies the argument so the marker does not share the caller's list; emails must not be
        // null for the List constructor.
        var emailsList = new List<string>(emails);

        if (IsSameList(markList, emailsList))
        {
            return;
        }

        marker.Watchers = emailsList;
        Statistics.AddStat(vim.StatActionType.ActChangeWatchers);
        if (applyImmediately)
            vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
    }

    public static void AddWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullWatchers(), out var result, emails))
        {
            marker.Watchers = result;
            Statistics.AddStat(vim.StatActionType.ActChangeWatchers);
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        }
    }

    public static void ChangeTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
    {
        var markList = new List<string>(marker.notNullTags());
        var tagsList = new List<string>(list);

        if (IsSameList(markList, tagsList))
        {
            return;
        }

        // Stores a fresh copy of the caller's list.
        marker.Tags = new List<string>(list);
        if (applyImmediately)
            vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        Statistics.AddStat(vim.StatActionType.ActChangeTags);
    }

    public static void AddTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullTags(), out var result, list))
        {
            marker.Tags = result;
            Statistics.AddStat(vim.StatActionType.ActChangeTags);
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        }
    }

    public static void ChangeTags(vim.Marker marker, List<string> addList, List<string> removeList,
        bool applyImmediately = true)
    {
        if (DiffWithList(marker.notNullTags(), out var result, addList, removeList))
        {
            marker.Tags = result;
            Statistics.AddStat(vim.StatActionType.ActChangeTags);
            if (applyImmediately)
                vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        }
    }

    /// <summary>
    /// Starts from a copy of current, appends the toAdd items that current does not contain, then
    /// removes every occurrence of toRemove items from the result. Example: current [a,b], add
    /// [b,c], remove [a] gives [b,c]; one item was added and one removed, so it returns true.
    /// </summary>
    public static bool DiffWithList(List<string> current, out List<string> result, List<string> toAdd = null,
        List<string> toRemove = null)
    {
        result = new List<string>(current);
        var count = 0;
        if (toAdd != null)
        {
            var filteredAdd = toAdd.FindAll(w => !current.Contains(w));
            result.AddRange(filteredAdd);
            count = filteredAdd.Count;
        }

        var removeCount = 0;

        if (toRemove != null)
        {
            removeCount = result.RemoveAll(t => toRemove.Contains(t));
        }

        return count != 0 || removeCount != 0;
    }

    /// <summary>
    /// Making an issue private first adds the current user as a watcher, using the same
    /// applyImmediately flag. Visibility is written and submitted even when it is unchanged, so a
    /// private change with applyImmediately may call Change twice.
    /// </summary>
    public static void SetAccess(vim.Marker marker, bool isPublic, bool applyImmediately = true)
    {
        if (!isPublic)
        {
            AddUserToTheWatchers(marker, applyImmediately);
        }

        marker.Visibility = isPublic ? vim.Marker.VisibilityEnum.PUBLIC : vim.Marker.VisibilityEnum.PRIVATE;
        if (applyImmediately)
            vim.Marker.api.Change(marker, vim.SMarkerOperation.Src.LOCAL);
        Statistics.AddStat(vim.StatActionType.ActChangeIssueAccess);
    }


    public static Plane toMarkerPlane(this UnityEngine.Plane plane)
    {
        return new Plane(plane.normal.ToMrkrV3(), plane.distance);
    }

    /// <summary>
    /// Negating both the normal and the distance describes the same geometric plane with the
    /// opposite side facing forward.
    /// </summary>
    public static Plane toMinusMarkerPlane(this UnityEngine.Plane plane)
    {
        return new Plane((-plane.normal).ToMrkrV3(), -plane.distance);
    }

    public static UnityEngine.Plane toUnityPlane(this Plane plane)
    {
        return new UnityEngine.Plane
            {normal = plane.normal.ToV3(), distance = plane.dist};
    }

    public static UnityEngine.Plane toMinusUnityPlane(this Plane plane)
    {
        return new UnityEngine.Plane
            {normal = -plane.normal.ToV3(), distance = -plane.dist};
    }


    public static bool IsLastMarkupBackground(this vim.Marker marker, string backgroundName)
    {
        // False when the marker has no usable snapshot.
        var snaphot = marker.GetSnapshot();
        return snaphot != null && backgroundName == snaphot.Filename;
    }

    public static bool IsPublic(this vim.Marker m)
    {
        return m.Visibility == vim.Marker.VisibilityEnum.PUBLIC;
    }

    public static string notNullTitle(this vim.Marker m)
    {
        return m.Title ?? string.Empty;
    }

    public static List<string> notNullTags(this vim.Marker m)
    {
        // A null field gives a new empty list that is not stored on the marker, so adding to the
        // returned list does not change the marker. The other notNull helpers behave the same way.
        return m.Tags ?? new List<string>();
    }

    public static List<string> notNullWatchers(this vim.Marker m)
    {
        return m.Watchers ?? new List<string>();
    }

    public static List<vim.Marker.Comment> notNullComments(this vim.Marker m)
    {
        return m.Comments ?? new List<vim.Marker.Comment>();
    }

    public static List<vim.Marker.Selection> notNullSelections(this vim.Marker m)
    {
        return m.Selections ?? new List<vim.Marker.Selection>();
    }

    public static List<vim.Marker.AttachmentComment> GetAttachments(List<vim.Marker.Comment> comments)
    {
        // Type check first, then the cast, so the result holds only AttachmentComment instances.
        return comments
            .FindAll(cmt => cmt is vim.Marker.AttachmentComment)
            .ConvertAll(cmt2 => cmt2 as vim.Marker.AttachmentComment);
    }

    public static int NotificationsWeight(this vim.Marker m)
    {
        // Ranges from 0 to 2: one for an unread issue and one for unread comments, counted only
        // when ShowNotification is true.
        int cnt = 0;
        if (m.ShowNotification())
        {
            if (m.Unread)
                cnt++;
            if (m.UnreadComments > 0)
                cnt++;
        }

        return cnt;
    }

    public static bool ShowNotification(this vim.Marker m)
    {
        // Notifications apply to issues that are not closed and that the user watches or is
        // assigned to.
        return (m.Status != vim.Marker.StatusEnum.CLOSED) && (UserIsWatcher(m) || UserIsAssignee(m));
    }

    public static bool HasAnyNotification(this vim.Marker m)
    {
        return (m.Unread || m.UnreadComments > 0) && m.ShowNotification();
    }

    public static bool HasCommentNotifications(this vim.Marker m)
    {
        return (m.UnreadComments > 0) && m.ShowNotification();
    }

    public static bool IsNew(this vim.Marker m)
    {
        return m.Unread && m.ShowNotification();
    }

    public static bool IsDelivering(this vim.Marker.Comment m)
    {
        // For cloud projects, an unposted comment counts as delivering while the last connection
        // succeeded and as offline otherwise. With no project loaded, IsOpenedLocalProject is
        // false, so only connectivity and isPosted decide.
        return !IsOpenedLocalProject() && Web.LastConnected && !m.isPosted;
    }

    public static bool IsOffline(this vim.Marker.Comment m)
    {
        return !IsOpenedLocalProject() && !Web.LastConnected && !m.isPosted;
    }

    public static bool IsOffline(this vim.Marker m)
    {
        return !IsOpenedLocalProject() && !Web.LastConnected && !m.isPosted;
    }

    private static bool IsOpenedLocalProject()
    {
        Project loadedProjet = LoadedProject.Instance;
        return loadedProjet != null && !loadedProjet.GetProjectReference().IsCloudProject();
    }


    public static bool IsNullOrWhiteSpace(this string value)
    {
        // Trim makes whitespace-only strings count as blank.
        return string.IsNullOrEmpty(value) || string.IsNullOrEmpty(value.Trim());
    }

    public static int Compare(Type type1, Type type2)
    {
        // Compares simple type names only, so types with the same name in different namespaces
        // compare equal.
        return string.Compare(type1.Name, type2.Name);
    }

    public static bool IsTypeOf(this vim.Marker.AttachmentComment attach, vim.Marker.BaseAttachmentComment.MimeEnum type)
    {
        // A null MimeType never matches. Otherwise the Mime table entry at the enum's integer
        // value is compared case-insensitively.
        if (attach.MimeType == null)
            return false;
        return attach.MimeType.Equals(vim.Marker.BaseAttachmentComment.Mime[(int) type],
            StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Returns null when the index is outside the clash range reported by GetClashesCount.
    /// </summary>
    [CanBeNull]
    public static ClashId CreateClashId(this vim.Marker data, int indx)
    {
        if (GetClashIDs(data, indx, out var id1, out var id2))
        {
            return new ClashId(indx, id1, id2);
        }

        return null;
    }

    public static string GetClashCaption(vim.Marker.ClashItem item, ClashId id)
    {
        // Unnamed clashes get a 1-based caption, so index 0 becomes "clash 1".
        if (string.IsNullOrEmpty(item.Name))
            return "clash " + (id.index + 1);

        return item.Name;
    }

    /// <summary>
    /// The index must be within GetClashesCount. Below version 1, the ids come from Selections 2i
    /// and 2i+1 (index 1 reads selections 2 and 3); from version 1 on, they come from the
    /// ClashItem.
    /// </summary>
    public static bool GetClashIDs(this vim.Marker data, int indx, out string id1, out string id2)
    {
        id1 = string.Empty;
        id2 = string.Empty;

        int count = data.GetClashesCount();

        if (indx >= 0 && indx < count)
        {
            if ((int) data.clash.version < 1)
            {
                ClashIds parsedIds = data.GetClashIDsOldVersionNoCheck(indx);
                id1 = parsedIds.id1;
                id2 = parsedIds.id2;
                return true;
            }

            if ((int) data.clash.version >= 1)
            {
                ClashIds parsedIds = data.GetClashIDsNewVersionNoCheck(indx);
                id1 = parsedIds.id1;
                id2 = parsedIds.id2;
                return true;
            }
        }

        return false;
    }

    public static bool IsClashGroup(this vim.Marker marker)
    {
        return marker.GetClashesCount() > 1;
    }

    public static bool HasClashesList(this vim.Marker marker)
    {
        return marker.IsExistClash() && marker.clash.Items != null && marker.clash.Items.Count > 0;
    }


    public static bool HasClashes(this vim.Marker data)
    {
        return data.GetClashesCount() > 0;
    }

    public static int GetClashesCount(this vim.Marker data)
    {
        if (data.HasClashesList())
        {
            // Old-version data is valid only when Selections holds one pair per item. Integer
            // division means 4 selections with 2 items gives 2, 5 with 2 items also passes, and 3
            // with 2 items gives 0.
            if ((int) data.clash.version < 1 &&
                data.Selections != null && data.Selections.Count / 2 == data.clash.Items.Count)
            {
                return data.clash.Items.Count;
            }

            if ((int) data.clash.version >= 1)
            {
                return data.clash.Items.Count;
            }
        }

        return 0;
    }

    public static int GetSelectionsCount(this vim.Marker data)
    {
        // When clashes exist, selections are reported as 0, because in old-version data they hold
        // the clash id pairs.
        if (data.GetClashesCount() > 0)
        {
            return 0;
        }

        if (data.Selections != null)
        {
            return data.Selections.Count;
        }

        return 0;
    }

    public struct ClashIds
    {
        public string id1, id2;
    }

    /// <summary>
    /// Performs no bounds checks; call it only after GetClashIDs or GetClashesCount has confirmed
    /// the index.
    /// </summary>
    public static ClashIds GetClashIDsOldVersionNoCheck(this vim.Marker data, int indx)
    {
        return new ClashIds()
        {
            id1 = data.Selections[2 * indx + 0].AuthoringToolId,
            id2 = data.Selections[2 * indx + 1].AuthoringToolId
        };
    }

    public static ClashIds GetClashIDsNewVersionNoCheck(this vim.Marker data, int indx)
    {
        vim.Marker.ClashItem c = data.clash.Items[indx];
        return new ClashIds()
        {
            id1 = c.AuthoringToolId0,
            id2 = c.AuthoringToolId1
        };
    }

    [CanBeNull]
    public static vim.Marker.ClashItem GetClashItem(this vim.Marker marker, ClashId clashId)
    {
        // Only the upper bound of the index is checked against Items.
        if (marker.HasClashesList() && clashId.index < marker.clash.Items.Count)
        {
            return marker.clash.Items[clashId.index];
        }

        return null;
    }

    /// <summary>
    /// Casts a ray from the marker's saved camera position along its forward direction against
    /// every scene object related to the marker's selections. It keeps the nearest hit within
    /// 100000 units and returns null when there is no camera, the scene is not loaded, or nothing
    /// is hit.
    /// </summary>
    public static Vector3? RayCastColliders(vim.Marker marker)
    {
        vim.Marker.CameraTransform camInfo = marker.Camera;
        if (camInfo == null)
        {
            return null;
        }

        if (SceneLoader.IsLoaded)
        {
            Ray ray = new Ray(camInfo.Position.toUnity2(), camInfo.Forward.toUnity2());

            //1. Calc Relatives
            List<vim.Marker.Selection> selections = marker.notNullSelections();
            List<SceneBuilder.Obj> objRelatives = new List<SceneBuilder.Obj>();
            foreach (vim.Marker.Selection sel in selections)
            {
                objRelatives.AddRange(SceneBuilder.Instance.GetObjRelatives(sel));
            }

            float minDist = float.MaxValue;
            Vector3? rv = null;
            foreach (SceneBuilder.Obj obj in objRelatives)
            {
                SceneBuilder.RaycastHitObj hitObj;
                if (SceneBuilder.Instance.RaycastClash(ray, obj, out hitObj, 100000f))
                {
                    if (hitObj.distance < minDist)
                    {
                        rv = hitObj.point;
                        minDist = hitObj.distance;
                    }
                }
            }

            if (rv != null)
            {
                return rv.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// On a hit within maxCastDist (a non-positive value disables the limit), the point is pushed
    /// off the surface along the normal, which is flipped to face the ray origin. The offset is 0.2
    /// + 0.5 × (1 − |cos|): a head-on hit (dot −1) gives 0.2 and a grazing hit (dot 0) gives 0.7.
    /// Misses and hits that are too far use distIfNoCollision along the ray.
    /// </summary>
    public static Vector3 GetIssuePositionByRay(Ray ray, float distIfNoCollision, float maxCastDist = -1f)
    {
        Vector3 issuePos;
        Scene2.HitData hitData;
        if (Scene2.GetHitForIssuePosition(ray, out hitData))
        {
            Vector3 norm = hitData.normal;

            Vector3 spW = ray.origin + hitData.distance * ray.direction;
            if (maxCastDist > 0f && hitData.distance > maxCastDist)
            {
                issuePos = ray.origin + distIfNoCollision * ray.direction;
            }
            else
            {
                Vector3 normdir = (spW - ray.origin).normalized; //ray normalized 
                // A normal pointing along the ray beyond a small tolerance faces away from the
                // viewer and is reversed.
                if (Vector3.Dot(normdir, norm) > 0.1)
                {
                    norm = -norm; //flip normal's direction                    
                }

                float offset = 0.2f + 0.5f * (1f - Mathf.Abs(Vector3.Dot(normdir, norm)));
                issuePos = spW + norm * offset;
            }
        }
        else
        {
            issuePos = ray.origin + distIfNoCollision * ray.direction;
        }

        return issuePos;
    }

    public static DateTime DeadlineLocal(this vim.Marker marker)
    {
        return DeadlineLocal(marker.Deadline);
    }

    public static DateTime DeadlineLocal(DateTime Deadline)
    {
        return Deadline.ToLocalTime();
    }

    public static bool IsDeadlineNone(this DateTime deadline)
    {
        //timezone should be adapted too
        return (deadline == NONE_DEADLINE || deadline.ToUniversalTime() == NONE_DEADLINE);
    }

    public static string GetURLString(this vim.Marker marker)
    {
        // An Id of 0 yields null, as in GetIdString.
        if (marker.Id == 0) return null;

        // The link combines the web API version, the current project's bucket name and the marker
        // Id.
        string apiVersion = Web.API_Ver.ToString();
        var bucketName = vim.Marker.api.CurrentProjectReference().BucketName;
        return $"https://api.issuehub.example/{apiVersion}/region/redirect?url=issuehub://viewer/{bucketName}/issue_tracker/{marker.Id}";
    }

    public static string GetIdString(this vim.Marker marker)
    {
        if (marker.Id == 0) return null;
        return marker.Id.ToString();
    }

    /// <summary>
    /// Colors are checked first, so if both are set, colors wins with mode 0 and the color's
    /// integer value. A single setting gives mode 1 with 0 or 1. Neither gives mode 0 with
    /// parameter 2 and logs an error.
    /// </summary>
    public static void ConvertCompareDataViewerToVim(SheetCompare.ModeSettings setting, out int mode,
        out int modeParam1)
    {
        if (setting.colors != null)
        {
            mode = 0;
            modeParam1 = (int) setting.colors;
            return;
        }

        if (setting.single != null)
        {
            mode = 1;
            modeParam1 = (int) setting.single == 0 ? 0 : 1;
            return;
        }

        mode = 0;
        modeParam1 = 2;
        Debug.LogError("Exception: ConvertCompareDataViewerToVim unexpected compare Data");
        return;
    }

    /// <summary>
    /// Reverses the conversion above. Mode 0 maps the parameter to a color, with A_100_100_B passed
    /// to EnumUtil.FromInt as its default. Mode 1 maps 0 to BEFORE and anything else to AFTER, so
    /// AFTER becomes (1,1) and converts back to AFTER. Any other mode logs an error and falls back
    /// to A_100_100_B.
    /// </summary>
    public static SheetCompare.ModeSettings ConvertCompareDataVimToViewer(int mode, int modeParam1)
    {
        SheetCompare.ModeSettings res;
        if (mode == 0)
        {
            SheetCompare.Colors col = EnumUtil.FromInt(modeParam1, SheetCompare.Colors.A_100_100_B);
            res = new SheetCompare.ModeSettings(col);
            return res;
        }

        if (mode == 1)
        {
            SheetCompare.MODE_SINGLE c = modeParam1 == 0 ? SheetCompare.MODE_SINGLE.BEFORE : SheetCompare.MODE_SINGLE.AFTER;
            res = new SheetCompare.ModeSettings(c);
            return res;
        }

        Debug.LogError("Exception: ConvertCompareDataVimToViewer unexpected compare Data");
        res = new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B);
        return res;
    }
}
