/*
 * A drawable, filterable list element that tests itself against a search string.
 */
using ui6;

namespace issue.filter
{
    public interface IFilterElement : IDrawableCustomHeight, IFilterable
    {
        bool PassFilter(string searchString);
    }
}
