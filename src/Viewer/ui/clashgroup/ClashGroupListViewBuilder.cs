/*
 * A list view builder for clash models and clash views; its constructor adds nothing to the base
 * builder.
 */
using UnityEngine;

namespace ui.clashgroup
{
    public class ClashGroupListViewBuilder : ListViewBuilder<ClashModel, ClashView>
    {
        public ClashGroupListViewBuilder()
        {

        }
    }
}
