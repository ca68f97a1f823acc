/*
 * Bit-flag helpers for enums: each method unboxes both operands to int and then tests or combines
 * their bits. If a cast fails, Has and Is return false, while Add and Remove log a message and
 * return the original value cast to T.
 */
using System;
using UnityEngine;

public static class EnumExtensions
{
	public static bool Has<T>(this Enum type, T value)
	{
		try
		{
			// Example: type 0b0110 and value 0b0010 gives 0b0010, which equals value, so the
			// result is true; a value of 0 always passes.
			return (((int)(object)type & (int)(object)value) == (int)(object)value);
		}
		catch
		{
			return false;
		}
	}

	public static bool Is<T>(this Enum type, T value)
	{
		try
		{
			return (int)(object)type == (int)(object)value;
		}
		catch
		{
			return false;
		}
	}

	public static T Add<T>(this Enum type, T value)
	{
		try
		{
			return (T)(object)((int)(object)type | (int)(object)value);
		}
		catch (Exception ex)
		{
			Debug.Log(string.Format("Could not append value from enumerated type '{0}'.", typeof(T).Name));
		}

		return (T)(object)type;
	}

	public static T Remove<T>(this Enum type, T value)
	{
		try
		{
			return (T)(object)((int)(object)type & ~(int)(object)value);
		}
		catch (Exception ex)
		{
			Debug.Log(string.Format("Could not remove value from enumerated type '{0}'.", typeof(T).Name));
		}

		return (T)(object)type;
	}
}
