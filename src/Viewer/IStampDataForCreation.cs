/*
 * Stamp data used for creation: abbreviation, description, id, color and an issue template. The
 * list form adds a settable order and a stamp lookup.
 */
using markup;

public interface IStampDataForCreation : IHasIssueTemplate
{
    string ABR { get; }
    string desc { get; }
    string id { get; }
    ColorTypeEnum colorEnum { get; }
}

public interface IStampDataForList : IStampDataForCreation, IHasIssueTemplate
{
    int order { get; set; }
    StampType TryGetStamp();
}
