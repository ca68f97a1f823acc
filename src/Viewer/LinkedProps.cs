/*
 * Copies a source evented property's value into a destination property and repeats this on each
 * change; with no source, the destination gets the fixed fallback value. Switching source
 * unsubscribes from the old one before linking the new one.
 */
using UnityEngine;

public class LinkedProps<T> {
	T noSourceValue;
	private IGetEventedProperty<T> source;
	private IEventedProperty<T> dest;

	public LinkedProps (IGetEventedProperty<T> source, IEventedProperty<T> dest, T noSourceValue) {
		this.noSourceValue = noSourceValue;
		this.source = source;
		this.dest = dest;
		Link ();
	}

	public void ChangeSource(IGetEventedProperty<T> source) {
		if (this.source != null) {
			this.source.OnChanged -= Refresh;
		}
		this.source = source;
		Link ();
	}

	private void Link() {
		if (source != null) {
			// Removing first keeps Refresh from being subscribed twice when Link runs for a source
			// that is already linked.
			source.OnChanged -= Refresh;
			aux.TypeHelper.SetHandlerAndRefresh (source, Refresh);
		} else {
			Refresh (noSourceValue);
		}
	}

	private void Refresh (T obj) {
		if (dest != null) {
			dest.Value = obj;
		}
	}
}
