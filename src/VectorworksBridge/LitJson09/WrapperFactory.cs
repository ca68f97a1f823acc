/*
 * Delegate that creates a new empty IJsonWrapper on demand.
 */
namespace LitJson09
{
	public delegate IJsonWrapper WrapperFactory ();
}
