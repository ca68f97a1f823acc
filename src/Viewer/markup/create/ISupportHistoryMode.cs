/*
 * Lets history delete a markup or re-add one from raw data at a given index.
 */
using markup.create;

namespace markup.create
{
	public interface ISupportHistoryMode : IRefreshInspector
	{
		void HistoryDeleteMarkup(IEditableMarkup shape);
		void HistoryAddMarkup(RawVimMarkupData newMarkup, int markupIndex);
	}
}
