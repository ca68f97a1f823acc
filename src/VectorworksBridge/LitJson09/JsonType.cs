/*
 * Names the kinds of value a JSON node can hold, with None meaning unset.
 */
namespace LitJson09
{
	public enum JsonType
	{
		None,

		Object,
		Array,
		String,
		Int,
		Long,
		Double,
		Boolean
	}
}
