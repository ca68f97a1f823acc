/*
 * Numbers the grammar symbols of the JSON parser. Members without a value follow the one before,
 * so Number is 65537.
 */
namespace LitJson09
{
	internal enum ParserToken
	{
		None 			=   65536,
		Number, 
		True, 
		False 			=   65539,
		Null, 
		CharSeq, 
		Char, 
		Text, 
		Object 			=   65544,
		ObjectPrime,
		Pair,
		PairRest,
		Array 			=   65548,
		ArrayPrime,
		Value,
		ValueRest,
		String 			=   65552,
		End 			=   65553,
		Epsilon 		=   65554
	}
}
