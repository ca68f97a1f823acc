/*
 * Group separator whose caption is updated through Refresh.
 */
namespace ui.groups_list {
	public interface IDelimeterInGroup: ICommonPresenterInGroup {
		void Refresh(string visibleCaption);  
	}
}
