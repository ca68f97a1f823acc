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

    /// <summary>A stamp of the category (joins its list); without one it is in StampNoCategory.Instance.</summary>
    public StampType(MarkerPreset vimStampData, StampsCategory category)
    {
        this.vimStampData = vimStampData;
        this.category = category ?? StampNoCategory.Instance;
        this.category.Add(this);
    }

    /// <summary>The category's preset; null for stamps without a category.</summary>
    public MarkerPreset vimCategoryData { get { return category.vimData; } }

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

/// <summary>A category of stamps: its preset (the defaults of its stamps) and its stamps in the order they were made.</summary>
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

    /// <summary>A stamp made for the category takes the next place in it (a stamp of the same abbreviation is replaced).</summary>
    internal virtual void Add(StampType stamp)
    {
        stamps.RemoveAll(s => s.ABR == stamp.ABR);
        stamp.order = stamps.Count;
        stamps.Add(stamp);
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

    /// <summary>The category of the stamps that have none.</summary>
    public static readonly StampNoCategory Instance = new StampNoCategory();

    StampNoCategory() : base(null, StampCategoryType.NoCategory)
    {
    }

    public override string nameStr { get { return NoCategoryCaption; } }

    /// <summary>Shared by every catalogue, so it keeps no list (the catalogue lists its stamps).</summary>
    internal override void Add(StampType stamp)
    {
    }
}
