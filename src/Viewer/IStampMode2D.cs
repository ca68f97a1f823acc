/*
 * A 2D stamp mode that takes gestures and input, is given an image rect, can be closed and exposes
 * visibility flags.
 */
using input2;
using UnityEngine;

public interface IStampMode2D : IGestureHandler, IConsumer
{
    void SetImageRect(Rect rect);

    void Close();

    bool IsListVisible { get; }
    bool IsFiltersVisible { get; }
    bool IsOfflineCanBeVisible { get; }
    bool IsHalftoneAllowed { get; }
}
