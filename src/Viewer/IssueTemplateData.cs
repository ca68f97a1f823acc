/*
 * Collects the values used to prefill a new issue: title, pin appearance data, assignee, reporter,
 * priority, watchers, tags, deadline and visibility. The values come either from a stamp preset
 * combined with its parent preset through StampsHelper, or from a copy of an existing stamp
 * marker. The setters are private, so the values change only through the constructor and the
 * methods below.
 */
using aux;
using markup;
using System;
using System.Collections.Generic;
using vim;

public class IssueTemplateData
{
    public string title { get; private set; }
    public MarkupHelper.IIssuePinUpdateData pinData { get; private set; }
    public string Assignee { get; private set; }
    public string Reporter { get; private set; }
    public RefNullable<Marker.PriorityEnum> Priority { get; private set; }
    public List<string> Watchers { get; private set; }
    public List<string> Tags { get; private set; }
    public RefNullable<DateTime> Deadline { get; private set; }
    public RefNullable<bool> IsPublic { get; private set; }

    public IssueTemplateData(string title)
    {
        this.title = title;
    }

    public void SetTitle(string title)
    {
        this.title = title;
    }

    public void SetPinData(MarkupHelper.IIssuePinUpdateData pinData)
    {
        this.pinData = pinData;
    }

    /// <summary>
    /// When stampSize is null, the size comes from the current settings. When the presets give no
    /// color, red is used. Reporter is not set here, so it keeps any value it already had.
    /// </summary>
    public void FillStampIssueData(MarkerPreset mainData, MarkerPreset parentData, float? stampSize)
    {
        float size = stampSize != null ? stampSize.Value : Singleton<SettingsService>.Instance.CurrentSettings.StampSize;
        RefNullable<ColorTypeEnum> stampColor = StampsHelper.GetColor(mainData, parentData);
        ColorTypeEnum color = stampColor != null ? stampColor.Value : ColorTypeEnum.Red;
        this.SetPinData(new MarkupHelper.StampIssueApplyData(size, color, mainData.StampAbbr, true));
        this.Assignee = StampsHelper.GetTotalClassSingleValue(Marker.Field.Assigned, p => p.Assigned, mainData, parentData);
        this.Priority = StampsHelper.GetTotalStructSingleValue(Marker.Field.Priority, p => p.Priority, mainData, parentData);
        this.Deadline = StampsHelper.GetTotalStructSingleValue(Marker.Field.Deadline, p => p.Deadline, mainData, parentData);
        // Only the Public visibility maps to true; any other visibility value becomes false.
        this.IsPublic = StampsHelper.GetTotalStructSingleValue(Marker.Field.Visibility, p => p.Visibility == Marker.VisibilityEnum.Public, mainData, parentData);
        this.Watchers = StampsHelper.GetTotalListMergeValue(Marker.Field.Watchers, p => p.Watchers, mainData, parentData);
        this.Tags = StampsHelper.GetTotalListMergeValue(Marker.Field.Tags, p => p.Tags, mainData, parentData);
    }

    public void FillFromStampIssue(Marker stampMarker)
    {
        this.Assignee = stampMarker.Assigned;
        this.Reporter = stampMarker.Reporter;
        this.Priority = new RefNullable<Marker.PriorityEnum>(stampMarker.Priority);
        // Tags and watchers go into new lists, so later changes to these properties leave the
        // marker's own lists alone. Title and pin data are not changed by this method.
        this.Tags = new List<string>(MarkersHelper.notNullTags(stampMarker));
        this.Watchers = new List<string>(MarkersHelper.notNullWatchers(stampMarker));
        this.Deadline = new RefNullable<DateTime>(stampMarker.Deadline);
        this.IsPublic = new RefNullable<bool>(stampMarker.Visibility == Marker.VisibilityEnum.Public);
    }
}
