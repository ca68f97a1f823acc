/*
 * Splits an asynchronous action into starting it, which returns a process, and collecting its
 * typed result.
 */
namespace threading
{
	public interface IAsyncAction<T>
	{
		IAsyncProcess BeginInvoke ();
		T EndInvoke ();
	}
}
