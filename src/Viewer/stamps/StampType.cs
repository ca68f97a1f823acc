using System.Collections.Generic;
using markup;
using vim;

/// <summary>
/// A stamp: an issue template of the project's stamp presets (abbreviation, colour, default
/// fields) inside its category, whose preset gives the defaults the stamp leaves unset.
/// </summary>
public class StampType : IStampDataForList
{
    public readonly MarkerPreset vimStampData;
    public StampsCategory category { get; private set; }

    public StampType(MarkerPreset vimStampData, StampsCategory category)
    {
        this.vimStampData = vimStampData;
        this.category = category;
    }

    /// <summary>The category's preset; null for stamps without a category.</summary>
    public MarkerPreset vimCategoryData { get { return category != null ? category.vimData : null; } }

    public string ABR { get { return vimStampData.StampAbbr ?? string.Empty; } }
    public string desc { get { return vimStampData.Title ?? string.Empty; } }
    public string id { get { return vimStampData.guid; } }
    public int order { get; set; }

    public ColorTypeEnum colorEnum
    {
        get
        {
            var color = StampsHelper.GetColor(vimStampData, vimCategoryData);
            return color != null ? color.Value : ColorTypeEnum.Red;
        }
    }

    /// <summary>The title of an issue made from the stamp: its description, else its abbreviation.</summary>
    public string IssueTitle { get { return string.IsNullOrEmpty(desc) ? ABR : desc; } }

    internal void SetCategory(StampsCategory category)
    {
        this.category = category;
    }

    public StampType TryGetStamp()
    {
        return this;
    }

    public NN<IssueTemplateData> CreateIssueTemplate(float? lastSize)
    {
        var template = new IssueTemplateData(IssueTitle);
        template.FillStampIssueData(vimStampData, vimCategoryData, lastSize);
        return NN<IssueTemplateData>.TryCreate(template).Value;
    }

    public override string ToString()
    {
        return ABR + " " + desc;
    }
}

/// <summary>A category of stamps: its preset (the defaults of its stamps) and its stamps in order.</summary>
public class StampsCategory : IGotName
{
    public readonly MarkerPreset vimData;
    public readonly StampCategoryType type;
    readonly List<StampType> stamps = new List<StampType>();

    public StampsCategory(MarkerPreset vimData, StampCategoryType type = StampCategoryType.Regular)
    {
        this.vimData = vimData;
        this.type = type;
    }

    public virtual string nameStr { get { return vimData != null && vimData.Title != null ? vimData.Title : string.Empty; } }
    public string id { get { return vimData != null ? vimData.guid : nameStr; } }
    public IList<StampType> Stamps { get { return stamps; } }

    public StampType AddStamp(MarkerPreset stampData)
    {
        var stamp = new StampType(stampData, this);
        stamp.order = stamps.Count;
        stamps.Add(stamp);
        return stamp;
    }

    public void AddStamp(StampType stamp)
    {
        if (stamp.category != null && stamp.category != this)
            stamp.category.stamps.Remove(stamp);
        stamp.SetCategory(this);
        stamp.order = stamps.Count;
        stamps.Add(stamp);
    }

    public bool RemoveStamp(StampType stamp)
    {
        return stamps.Remove(stamp);
    }

    public StampType FindByABR(string abr)
    {
        return stamps.Find(s => s.ABR == abr);
    }
}

/// <summary>
/// The pseudo category of stamps whose category preset is gone (or never set); issues of unknown
/// stamps are filtered under its caption.
/// </summary>
public class StampNoCategory : StampsCategory
{
    public const string NoCategoryCaption = "No category";

    public StampNoCategory() : base(null, StampCategoryType.NoCategory)
    {
    }

    public override string nameStr { get { return NoCategoryCaption; } }
}
