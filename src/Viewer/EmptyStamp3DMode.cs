/*
 * Null stamp mode: every flag is false and every method is empty, with gestures from
 * EmptyGestureHandler. It therefore neither handles nor blocks scene clicks, hides the UI and
 * leaves input unconsumed.
 */
using ui.common;
using UnityEngine;

public class EmptyStamp3DMode : EmptyGestureHandler, IStampMode3D
{
    public void Close()
    {
    }

    #region modifiers

    public bool IsListVisible { get { return false; } }
    public bool IsFiltersVisible { get { return false; } }

    public bool IsNavigationAllowed { get { return false; } }

    public bool IsSceneClickHandler{ get { return false; } }

    public bool IsSceneBlockClick { get { return false; } }

    public void HandleClick(MarkerComponent issue)
    {

    }

    #endregion  

    #region IStampMode

    public bool IsGestureSystemActive { get { return false; } }

    public bool UIShouldBeVisible { get { return false; } }

    #endregion

    public void Consume(input2.IReusableData inputData)
    {
    }

    public void Fill(input2.Input2Log log)
    {
    }
}
