/*
 * Fixes the grouped list to the shared presenter interface, with default comparers, and Enter
 * clears the highlight rather than moving it.
 */
using System;



using ui6;

namespace ui.groups_list
{
    public class GroupsListSimple : GroupsListGeneric<IToggleablePresenterInGroup>
	{
        public GroupsListSimple(IListBuilder listBuilder, Func<IDelimeterInGroup> delimeterBuilder) : base(listBuilder, delimeterBuilder, null, null, false)
        {

        }
    }
}
