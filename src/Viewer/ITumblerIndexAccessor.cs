/*
 * Index-based selection for a tumbler: get, set or clear the index, with an event when the
 * selection changes.
 */
using System;


internal interface ITumblerIndexAccessor
{
	event Action SelectedIndexChanged;
	int CurrentSelectedIndex { get; }
	void SetSelectedIndex(int index);
    void Clear();
}
