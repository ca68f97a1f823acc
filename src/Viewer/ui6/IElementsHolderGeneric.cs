/*
 * Indexed read access through Count and Get(i).
 */
namespace ui6 {
	public interface IElementsHolderGeneric<T>{
		int Count { get; } 
		T Get(int i);
	}
}
