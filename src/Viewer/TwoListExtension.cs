/*
 * Runs List predicates over two lists as if they were one. TrueForAll needs both lists to pass,
 * and Exists needs a match in either. The second list is checked only when the first does not
 * decide the result.
 */
using System;
using System.Collections.Generic;

public class TwoListExtension<T>
{
	private List<T> listA, listB;

	public TwoListExtension(List<T> listA, List<T> listB)
	{
		Reset(listA, listB);
	}

	/// <summary>
	/// Only the references are stored, so later changes to either list show up in the next query.
	/// </summary>
	public void Reset(List<T> listA, List<T> listB)
	{
		this.listA = listA;
		this.listB = listB;
	}

	public bool TrueForAll(Predicate<T> predicate)
	{
		return listA.TrueForAll(predicate) && listB.TrueForAll(predicate);
	}

	public bool Exists(Predicate<T> predicate)
	{
		return listA.Exists(predicate) || listB.Exists(predicate);
	}
}
