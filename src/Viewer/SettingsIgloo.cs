/*
 * Settings panel for igloo mode, wired only when the bridge reports igloo mode as active. Three
 * toggle buttons act as a radio group that selects the controller, a toggle flips follow-rotation,
 * and a combo box picks the wide setting. Clicks write to the bridge or to the settings, and the
 * change events from those call back to refresh the buttons and the combo box. Reset sets the wide
 * setting to Standard, turns off follow-rotation and selects the viewer controller, all through
 * the same setters.
 */
using application.logic;
using iGUI;
using System.Collections.Generic;
using UnityEngine;
using aux;
using ui.common;

public class SettingsIgloo : MonoBehaviour
{
    [SerializeField]
    iGUIToggleButtonController ViewerControlerMode;
    [SerializeField]
    iGUIToggleButtonController GyroControllerMode;
    [SerializeField]
    iGUIToggleButtonController XBOXControllerMode;

    [SerializeField]
    iGUIToggleButtonController followRotationBtn;

    /// <summary>
    /// A button's position in this list is its state value: index i is cast to state i on click and
    /// compared with the current state in RefreshButtonsState.
    /// </summary>
    List<iGUIToggleButtonController> radioGroup = new List<iGUIToggleButtonController>();

    [SerializeField]
    ExpandableComboBox wideComboBox;

    ViewerIglooControllerBridge bsettings { get { return Singleton<ViewerIglooControllerBridge>.Instance; } }

    private settings.Paramerters wideSettings
    {
        get
        {
            return Singleton<SettingsService>.Instance.CurrentSettings;
        }
    }

    private IglooSpoutCamera3D iglooCamera;

    void Start()
    {
        this.radioGroup.Add(ViewerControlerMode);
        this.radioGroup.Add(GyroControllerMode);
        this.radioGroup.Add(XBOXControllerMode);

        if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive)
        {
            for (int i = 0; i < this.radioGroup.Count; i++)
            {
                // Copies the loop variable so each lambda keeps its own index rather than the
                // final one.
                int numTemp = i;
                this.radioGroup[i].clickCallback += (iGUIElement elem) => bsettings.IglooController = (ViewerIglooControllerBridge.state)numTemp;
            }

            this.followRotationBtn.clickCallback2 += followRotationBtnClick;

            RefreshButtonsState();
            this.followRotationBtn.SetState(this.bsettings.IglooFollowRotation);

            // This runs before the selection handler is attached, so the first sync of the combo
            // box does not write back into the settings.
            this.HandleIglooWideChanged();
            // The combo item id is cast straight to IglooFOV, so item ids correspond to the enum's
            // values.
            this.wideComboBox.Items.OnSelectedItemWasChanged += (id) => wideSettings.IglooWide = (settings.IglooFOV)((int)id);
            this.wideSettings.OnIglooWideChanged += this.HandleIglooWideChanged;

            this.bsettings.OnIglooControllerChanged += this.OnControllerStateChanged;
            this.bsettings.OnIglooFollowRotationChanged += this.HandleIglooFollowRotationChanged;
        }
    }

    public void Reset()
    {
        wideSettings.IglooWide = settings.IglooFOV.Standard;
        bsettings.IglooFollowRotation = false;
        bsettings.IglooController = ViewerIglooControllerBridge.state.ViewerControler;
    }

    void HandleIglooFollowRotationChanged(bool follow)
    {
        this.followRotationBtn.SetState(this.bsettings.IglooFollowRotation);
    }

    void followRotationBtnClick(iGUIToggleButtonController obj)
    {
        this.bsettings.IglooFollowRotation = !this.bsettings.IglooFollowRotation;
    }

    void HandleIglooWideChanged()
    {
        this.wideComboBox.Items.SelectedItemId = (int)this.wideSettings.IglooWide;
    }

    void OnControllerStateChanged(ViewerIglooControllerBridge.state obj)
    {
        RefreshButtonsState();
    }

    void RefreshButtonsState()
    {
        // Only the button whose index equals the current state is turned on; all others are set
        // off.
        int index = (int)this.bsettings.IglooController;
        for (int i = 0; i < this.radioGroup.Count; i++)
        {
            this.radioGroup[i].SetState(i == index);
        }
    }


}
