/*
 * A manage-stamps mode that also consumes input. It exposes the list view mode and the delete and
 * export button data, handles clicks on categories and stamps (given the previously selected
 * element), and reacts to selection changes.
 */
using input2;
using ui6;

public interface IManageStampMode : IConsumer
{
    ManageStampsUI.ViewMode ListElementsMode { get; }

    void Close();

    ToggleButtonData deleteBtnData { get; }
    ToggleButtonData exportBtnData { get; }

    void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement);
    void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement);
    void HandleSelectionChanged(IStampListElement element);
}
