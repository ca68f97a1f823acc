/*
 * Declares converters from one input value to another, untyped or generic.
 */
namespace LitJson09
{
    internal delegate object ImporterFunc(object input);
    public delegate TValue ImporterFunc<TJson,TValue>(TJson input);
}
