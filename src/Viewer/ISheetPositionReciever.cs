/*
 * Called when the sheet position is updated; receivers are registered through ISheetView's add and
 * pop methods.
 */
using UnityEngine;

public interface ISheetPositionReciever
{
    void OnSheetPositionUpdated();
}
