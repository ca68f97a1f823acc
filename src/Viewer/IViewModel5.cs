/*
 * A view model that repaints from a prefab under a parent at a given y, and can be released; W
 * must be a Component that implements IView5.
 */
using transform.binding;
using UnityEngine;

public interface IViewModel5<W> where W : Component, IView5 
{
    void Repaint(W prefab, Transform parent, float y);
    void Release();
    bool isFiltered { get; set; }
    bool checkForReparent { get; set; }
}
