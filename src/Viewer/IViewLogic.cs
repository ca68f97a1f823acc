/*
 * Logic bound to a view: it holds, sets or forgets the view, and W must be a Component that
 * implements IView.
 */
using UnityEngine;

public interface IViewLogic<W> where W : Component, IView
{
    W view { get; }
    void ForgetView();
    void SetView(W view);
    bool isFiltered { get; }
}
