/*
 * Group list element with custom height and a string orderInGroup.
 */
namespace ui.groups_list {
	public interface ICommonPresenterInGroup: ui6.IDrawableCustomHeight {
		string orderInGroup { get; }
	}
}
