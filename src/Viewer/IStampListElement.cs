/*
 * A stamp list element that combines UI contracts, gives its id, and tries to give its category
 * and stamp presets.
 */
using ui6;
using static UnityEngine.EventSystems.UIHelper;
using vim;

public interface IStampListElement : IDrawable, IFilterable, ITogglable, IHasToggleState, IExist, IHasMultiSelectedState
{
    string id { get; }
    MarkerPreset TryGetCategoryData();
    MarkerPreset TryGetStampData();
}
