/*
 * Defines the contract for a JSON value that can act as a list, an ordered dictionary or a scalar.
 * The Is* checks, typed Get/Set pairs and SetJsonType let a reader fill a value, and ToJson writes
 * it out.
 */
using System.Collections;
using System.Collections.Specialized;

namespace LitJson09
{
	public interface IJsonWrapper : IList, ICollection, IEnumerable, IOrderedDictionary, IDictionary
	{
		bool IsArray { get; }
		bool IsBoolean { get; }
		bool IsDouble { get; }
		bool IsInt { get; }
		bool IsLong { get; }
		bool IsObject { get; }
		bool IsString { get; }

		bool GetBoolean ();
		double GetDouble ();
		int GetInt ();
		JsonType GetJsonType ();
		long GetLong ();
		string GetString ();

		void SetBoolean (bool val);
		void SetDouble (double val);
		void SetInt (int val);
		void SetJsonType (JsonType type);
		void SetLong (long val);
		void SetString (string val);

		string ToJson ();
		void ToJson (JsonWriter writer);
	}
}
