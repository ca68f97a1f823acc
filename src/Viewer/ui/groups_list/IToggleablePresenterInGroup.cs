/*
 * Group member that toggles, selects and carries a settable groupId.
 */
namespace ui.groups_list {
	public interface IToggleablePresenterInGroup: ICommonPresenterInGroup, ui6.ITogglable, ui6.ISelectable {
		string groupId { get; set; }
	}
}
