/*
 * Combines a list of boolean flags into one aggregate boolean, and each subclass sets the rule:
 * all true, any true, or all false. Set reads the aggregate before and after writing a flag and
 * raises OnChanged only when the aggregate actually flips, unless silent is passed. Out-of-range
 * indices are logged and ignored by Set, and Get returns false for them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Flags : IGetEventedProperty<bool>, IHasValue<bool>
{
	public abstract bool Value { get; }
	public event Action<bool> OnChanged;
	protected List<bool> flags;

	/// <summary>
	/// Every flag starts false, so with count 3 FlagsAllTrue and FlagsAnyTrue start false while
	/// FlagsAllFalse starts true.
	/// </summary>
	public Flags(int count)
	{
		flags = new List<bool>(count);
		for (int i = 0; i < count; i++)
		{
			flags.Add(false);
		}
	}

	public Flags(params bool[] list)
	{
		flags = new List<bool>(list);
	}

	public void Set(int flagIndex, bool flag, bool silent = false)
	{
		if (flagIndex >= 0 && flagIndex < flags.Count)
		{
			// Example: FlagsAnyTrue holding [true, false] and setting index 1 to true keeps Value
			// true, so no event fires.
			bool oldValue = Value;
			flags[flagIndex] = flag;
			bool newValue = Value;
			if (!silent && oldValue != newValue && this.OnChanged != null)
			{
				this.OnChanged(newValue);
			}
		}
		else
		{
			Debug.LogError("flag out of range " + flagIndex + " " + flags.Count);
		}
	}

	public bool Get(int flagNum)
	{
		if (flagNum >= 0 && flagNum < flags.Count)
		{
			return flags[flagNum];
		}
		Debug.LogError("flag out of range " + flagNum + " " + flags.Count);
		return false;
	}
}
public class FlagsAllTrue : Flags
{
	public FlagsAllTrue(int count) : base(count)
	{
	}

	public FlagsAllTrue(params bool[] list) : base(list)
	{
	}

	public override bool Value
	{
		get
		{
			// An empty list reports true here.
			for (int i = 0; i < flags.Count; i++)
			{
				if (!flags[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}

public class FlagsAnyTrue : Flags
{
	public FlagsAnyTrue(int count) : base(count)
	{
	}

	public FlagsAnyTrue(params bool[] list) : base(list)
	{
	}

	public override bool Value
	{
		get
		{
			// An empty list reports false here.
			for (int i = 0; i < flags.Count; i++)
			{
				if (flags[i])
				{
					return true;
				}
			}
			return false;
		}
	}
}

public class FlagsAllFalse : Flags
{
	public FlagsAllFalse(int count) : base(count)
	{
	}

	public FlagsAllFalse(params bool[] list) : base(list)
	{
	}

	public override bool Value
	{
		get
		{
			for (int i = 0; i < flags.Count; i++)
			{
				if (flags[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
