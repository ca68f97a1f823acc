/*
 * A view that repaints at a y position and reports whether recycling reparents it.
 */
using transform.binding;
using UnityEngine;

public interface IView5 
{
    void ResetEvents();
    void Repaint(float y);
    bool reparentOnRecycle { get; }
}
