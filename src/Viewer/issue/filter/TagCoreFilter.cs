/*
 * Filters issues by tag, with a reserved "_No_Tag_Key_" id standing for issues that have no tags.
 * ConvertIds accepts tags known to Markers2 plus the reserved key and stores them as the
 * selection. MatchFilter loads the marker's tags, or the reserved key when it has none, into
 * issueTagIds and tests each selected id against it by filter mode. GetDatas lists the reserved
 * entry first and then every tag from Markers2.
 */
namespace issue.filter
{
using aux;
using vim4;
using System.Collections.Generic;
using System.Linq;
using vim;
using iGUI;

/// <summary> Filter by issue's tags </summary>
public class TagCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    private List<string> selected;

    public TagCoreFilter()
    {
        this.selected = new List<string>();
        this.emptyList = new List<string>();
        this.noTagIdAsList = new List<string>() { "_No_Tag_Key_" };
        // Reset on each MatchFilter call, so the nulls given here are replaced before Condition
        // reads it.
        issueTagIds = new TwoListExtension<string>(null, null);
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        SplitTagsByExistence(ids, out existings, out missings);

        if (fillSelectedDataFromIds)
        {
            selected = new List<string>(existings);
        }
    }

    private void SplitTagsByExistence(HashSet<string> tags, out HashSet<string> existingTags, out HashSet<string> missingTags)
    {
        existingTags = new HashSet<string>();
        missingTags = new HashSet<string>();

        Markers2 controller = Singleton<Markers2>.Instance;

        foreach (string tag in tags)
        {
            // The reserved key always counts as existing, whether or not a tag with that name is
            // defined.
            if (controller.TagExists(tag) || tag == "_No_Tag_Key_")
            {
                existingTags.Add(tag);
            }
            else
            {
                missingTags.Add(tag);
            }
        }
    }

    private List<string> emptyList;
    private List<string> noTagIdAsList;
    private TwoListExtension<string> issueTagIds;

    /// <summary>Function for check does marker matches filter</summary>
    public override bool MatchFilter(Marker data)
    {
        if (!selected.Any())
        {
            return true;
        }
        if (data.Tags != null && data.Tags.Count > 0)
        {
            // An issue with tags is represented by its tags; an issue with a null or empty tag
            // list is represented by the reserved key, so that selecting the key can match
            // untagged issues.
            issueTagIds.Reset(data.Tags, emptyList);
        }
        else
        {
            issueTagIds.Reset(emptyList, noTagIdAsList);
        }

        // AND needs every selected id to be present, OR needs any one, and NOT needs none; an
        // unknown mode lets the marker pass.
        if (filterMode == IssueFilterMode.AND)
        {
            return selected.TrueForAll(Condition);
        }
        else if (filterMode == IssueFilterMode.OR)
        {
            return selected.Exists(Condition);
        }
        else if (filterMode == IssueFilterMode.NOT)
        {
            return !selected.Exists(Condition);
        }
        return true;
    }

    private bool Condition(string id)
    {
        return issueTagIds.Exists(issueTag => issueTag == id);
    }

    /// <summary>Gets a list of datas for filter</summary>
    /// <returns>List of datas for filter.</returns>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        List<string> allTags = Singleton<Markers2>.Instance.GetTags();
        var selectedIds = GetFoundIds();

        var noTag = new ListFilterData<string>()
        {
            id = "_No_Tag_Key_",
            orderString = "0:___",
            isSelected = selectedIds.Contains("_No_Tag_Key_"),
            specificData = "< " + UserText.NoTagFilterKey + " >"
        };
        yield return noTag;

        int i = 0;
        foreach (string tag in allTags)
        {
            var data = new ListFilterData<string>()
            {
                id = tag,
                orderString = "1:" + tag,
                isSelected = selectedIds.Contains(tag),
                specificData = tag
            };
            yield return data;
            ++i;
        }
    }
}
}
