/// <summary>
/// Creates issue template data from an optional last size, which may be null.
/// </summary>
public interface IHasIssueTemplate
{
    NN<IssueTemplateData> CreateIssueTemplate(float? lastSize);
}
