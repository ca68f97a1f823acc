/*
 * Placeholder mode whose Close, HandleClick, Consume and Fill do nothing, with gestures inherited
 * from EmptyGestureHandler. It differs from EmptyStamp3DMode only in reporting that it handles and
 * blocks scene clicks, while keeping the list, filters and UI hidden.
 */
using ui.common;
using UnityEngine;

public class DrawPastedTextureMarkupStamp3DMode : EmptyGestureHandler, IStampMode3D
{
    public void Close()
    {
    }

    #region modifiers

    public bool IsListVisible { get { return false; } }
    public bool IsFiltersVisible { get { return false; } }

    public bool IsNavigationAllowed { get { return false; } }

    public bool IsSceneClickHandler { get { return true; } }

    public bool IsSceneBlockClick { get { return true; } }

    public void HandleClick(MarkerComponent issue)
    {

    }

    #endregion

    #region IStampMode

    public bool IsGestureSystemActive { get { return false; } }

    public bool UIShouldBeVisible { get { return false; } }

    #endregion

    /// <summary>
    /// Unlike the creating mode, input data is left unconsumed here.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
    }

    public void Fill(input2.Input2Log log)
    {
    }
}
