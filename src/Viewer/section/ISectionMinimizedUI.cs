/*
 * Minimized section UI that can be switched to its hidden state.
 */
namespace section
{
	public interface ISectionMinimizedUI
	{
		void SetHiddenState();
	}
}
