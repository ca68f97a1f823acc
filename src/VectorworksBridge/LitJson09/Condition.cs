/*
 * Names the parser's context states: inside an array or object, at a property, or at a value.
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
