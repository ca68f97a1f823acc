using System;
using System.Collections.Generic;
using aux;
using markup;
using vim;

/// <summary>
/// The stamps copied from stamp issues ("Copy" in the stamps list): a copy places a new stamp with
/// the copied issue's abbreviation, colour, size and fields. The newest copy comes first; a copy of
/// an issue already copied moves to the front.
/// </summary>
public class CopiedStamps
{
    public const int MaxCount = 10;

    static CopiedStamps instance;
    public static CopiedStamps Instance { get { return instance ?? (instance = new CopiedStamps()); } }

    /// <summary>A copied stamp issue as a stamp to place.</summary>
    public class CopiedStamp : IStampDataForList
    {
        public readonly Marker source;

        public CopiedStamp(Marker source)
        {
            this.source = source;
        }

        public string ABR { get { return source.StampAbbr ?? string.Empty; } }
        public string desc { get { return source.Title ?? string.Empty; } }
        public string id { get { return source.GUID.ToString(); } }
        public ColorTypeEnum colorEnum { get { return (ColorTypeEnum)source.StampColor; } }
        public int order { get; set; }

        /// <summary>A copy is no stamp of the project's stamps.</summary>
        public StampType TryGetStamp()
        {
            return null;
        }

        public NN<IssueTemplateData> CreateIssueTemplate(float? lastSize)
        {
            var template = new IssueTemplateData(source.Title);
            float size = lastSize ?? (source.StampScale > 0 ? source.StampScale : Singleton<SettingsService>.Instance.CurrentSettings.StampSize);
            template.SetPinData(new MarkupHelper.StampIssueApplyData(size, colorEnum, source.StampAbbr, true));
            template.FillFromStampIssue(source);
            return NN<IssueTemplateData>.TryCreate(template).Value;
        }
    }

    readonly List<CopiedStamp> stamps = new List<CopiedStamp>();

    public event Action OnChanged;

    public IList<CopiedStamp> Stamps { get { return stamps; } }

    public void AddStamp(Marker stampIssue)
    {
        if (stampIssue == null || !StampsHelper.IsStamp(stampIssue))
            return;
        stamps.RemoveAll(s => s.source.GUID == stampIssue.GUID);
        stamps.Insert(0, new CopiedStamp(stampIssue));
        if (stamps.Count > MaxCount)
            stamps.RemoveRange(MaxCount, stamps.Count - MaxCount);
        for (int i = 0; i < stamps.Count; i++)
            stamps[i].order = i;
        if (OnChanged != null)
            OnChanged();
    }

    public void Clear()
    {
        stamps.Clear();
        if (OnChanged != null)
            OnChanged();
    }
}

/// <summary>The flags of StampModeRightPanel.IsInfoAndEditing: the info panel is shown, its edit menu is open.</summary>
public static class IsInfoAndEditingFlags
{
    public const int _INFO_MODE_ = 0;
    public const int _VISIBLE_EDIT_MENU = 1;
}
