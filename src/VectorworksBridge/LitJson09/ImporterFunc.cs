/*
 * Delegates that convert an input value to another value, in untyped and typed forms.
 */
namespace LitJson09
{
	internal delegate object ImporterFunc (object input);
	public delegate TValue ImporterFunc<TJson, TValue> (TJson input);
}
