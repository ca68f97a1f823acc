/*
 * A manage-stamps list element that combines the stamp list element contracts and also reports its
 * stamps category.
 */
using ui6;
using static UnityEngine.EventSystems.UIHelper;

public interface IManageStampListElement : IStampListElement, IDrawable, IFilterable, ITogglable, IHasToggleState, IExist, IHasMultiSelectedState
{
    StampsCategory GetCategory();
}
