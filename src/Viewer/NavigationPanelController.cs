/*
 * Serializable holder for the toolbar's walk and gyroscope toggles. Width and ElementsCount
 * include the gyroscope only when the device supports it, and MainBottomToolbar.RefreshLayout uses
 * both for its left offset. The gyroscope state lives in GyroscopeController: a click flips it
 * only in the 3D state, any screen change turns it off, and each activation change redraws the
 * toggle. Input and logging go to the walk logic, which Init creates, so Init must run before
 * Consume or Fill.
 */
using System;
using application.logic;
using aux;
using input2;
using iGUI;
using UnityEngine;
using Lib.Src.InputActionsBasedInput;

[Serializable]
internal sealed class NavigationPanelController : IConsumer
{
    [SerializeField] private ui.common.ToggleButton walkTgl;
    [SerializeField] private ui.common.ToggleButton gyroscopeTgl;

    private WalkToggle walkLogic;

    public static bool IsGyroscopeActivated
    {
        get => GyroscopeController.Instance.IsActivated;
        private set => GyroscopeController.Instance.IsActivated = value;
    }

    public float Width
    {
        get
        {
            float value = walkTgl.getAbsoluteRectNonScaled().width;
            if (GyroscopeController.IsGyroscopeSupported)
            {
                value += gyroscopeTgl.getAbsoluteRectNonScaled().width;
            }

            return value;
        }
    }
    
    public int ElementsCount
    {
        get
        {
            if (!GyroscopeController.IsGyroscopeSupported)
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }
    }

    public void RefreshWalkElement(bool isEnabled)
    {
        walkTgl.setEnabled(isEnabled);
    }

    public void RefreshGyroscopeElement(bool isEnabled)
    {
        // Shown only when the device supports a gyroscope and the connection requests the toggle.
        gyroscopeTgl.setEnabled(GyroscopeController.IsGyroscopeSupported & isEnabled);
    }
    
    public void Init()
    {
        walkLogic = new WalkToggle(walkTgl);
        walkLogic.Init();

        gyroscopeTgl.clickCallback += ToggleGyroscopeMode;
        GyroscopeController.Instance.OnIsActivatedWasChanged += RefreshElements;

        Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;
        RefreshElements();
    }

    private void ToggleGyroscopeMode()
    {
        // Outside the 3D state the click is ignored and the activation state stays as it is.
        if (!Singleton<FeaturesController>.Instance.Is3dState())
        {
            return;
        }

        IsGyroscopeActivated = !IsGyroscopeActivated;
    }

    private void RefreshElements()
    {
        gyroscopeTgl.CurrentState = IsGyroscopeActivated ? 1 : 0;
    }

    private void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        IsGyroscopeActivated = false;
    }

    public void Consume(IReusableData inputData)
    {
        walkLogic.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        walkLogic.Fill(log);
    }
}
