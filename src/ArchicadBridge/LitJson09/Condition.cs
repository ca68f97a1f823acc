/*
 * Names five reading contexts, such as inside an array or object.
 */
namespace LitJson09
{
    internal enum Condition
    {
        InArray,
        InObject,
        NotAProperty,
        Property,
        Value
    }
}
