/*
 * Two filter contracts: a settable isFiltered flag and a read-only filterString.
 */
using ui5;

namespace ui6 {
	public interface IFilterable
	{
		bool isFiltered { get; set; }
	}
	
	public interface IFilterableByString
	{
		string filterString { get; }
	}
}
