/*
 * Supplies the margins of a sheet view as a RectOffset.
 */
using UnityEngine;

public interface ISheetViewMargins
{
    RectOffset GetMargins();
}
