/*
 * Exposes a boolean built from two evented flags that may be supplied in either order. Until both
 * are set it reads false and raises nothing. Once both are present, its value and change events
 * come from an AllTrueProps over the two; this is built once, and later SetFirst or SetSecond
 * calls don't rebuild it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LateInitializationProps : IGetEventedProperty<bool>, IHasValue<bool> {
	IGetEventedProperty<bool> prop1;
	IGetEventedProperty<bool> prop2;
	AllTrueProps flags;

    public event Action<bool> OnChanged;
	public bool Value { get {return flags==null? false: flags.Value; } }

    public void SetFirst(IGetEventedProperty<bool> prop) {
		prop1 = prop;
		TryCreateEventedProperty ();
	}

	public void SetSecond(IGetEventedProperty<bool> prop) {
		prop2 = prop;
		TryCreateEventedProperty ();
	}

	private void TryCreateEventedProperty() {
		if (flags == null && prop1 != null && prop2 != null) {
			flags = new AllTrueProps (new List<IGetEventedProperty<bool>> { prop1, prop2 });
			flags.OnChanged += Flags_OnChanged;
		}
	}

	private void Flags_OnChanged (bool state) {
		if (OnChanged != null) {
			OnChanged (state);
		}
	}
}
