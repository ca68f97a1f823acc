/*
 * Value-based selection for a tumbler; the change event carries the selected value of type T.
 */
using System;


public interface ITumblerValueAccessor<T>
{
	event Action<T> SelectedValueChanged;
	T CurrentSelectedValue { get; }
	void SetSelectedValue(T value);
} 
