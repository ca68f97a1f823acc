/*
 * Saves a markup's history entry, which the given function builds from a HistoryOverView and an
 * int.
 */
namespace markup.create {
	public interface IHistorySaver
	{
		void SaveMarkupHistoryElem(IEditableMarkup markup, System.Func<HistoryOverView, int, MarkupsHistory.MarkupHistoryElem> act);
	}
}
