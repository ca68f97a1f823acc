/*
 * A Unity view with its GameObject, a vertical placement and an event reset.
 */
using UnityEngine;

public interface IView
{
    GameObject gObject { get; }
    void SetY(float y);
    void ResetEvents();
}
