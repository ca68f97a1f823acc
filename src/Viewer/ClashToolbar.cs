/*
 * Toolbar of four clash-view toggles: isolate, section box, scene transparency and clash
 * transparency. Awake sets their start states, and the isolate toggle follows
 * SceneBuilder.doRender, updated on every render change. Each click changes the matching toggle,
 * applies it to the scene or to the selected issue, and, except for clash transparency, reports
 * the selection outward through Markers2. GetFlags turns the current state into DorviLin.ClashView
 * flags.
 */
using UnityEngine;
using iGUI;
using System.Collections.Generic;
using aux;
using vim;
using ralveto;
using ui.common;

public class ClashToolbar : MonoBehaviour
{
    [SerializeField]
    private ToggleButton isolateToggle;
    [SerializeField]
    private ToggleButton sectionBoxToggle;
    [SerializeField]
    private ToggleButton transparencyToggle;
    [SerializeField]
    private ToggleButton clashesTransparencyToggle;

    [System.NonSerialized]
    private bool _visible;
    public bool Visible
    {
        get
        {
            return _visible;
        }
        set
        {
            // Showing or hiding the toolbar enables or disables all four toggles together.
            // Interactable below is write-only and affects the same four.
            _visible = value;
            isolateToggle.setEnabled(value);
            sectionBoxToggle.setEnabled(value);
            transparencyToggle.setEnabled(value);
            clashesTransparencyToggle.setEnabled(value);
        }
    }
    public bool Interactable
    {
        set
        {
            isolateToggle.Interactable = value;
            sectionBoxToggle.Interactable = value;
            transparencyToggle.Interactable = value;
            clashesTransparencyToggle.Interactable = value;
        }
    }
        

    private GUIMarkersList _markersList;
    public GUIMarkersList markersList
    {
        get
        {
            // Cached on first use from the singleton.
            if(_markersList == null)
            {
                _markersList = Singleton<GUIMarkersList>.Instance;
            }
            return _markersList;
        }
    }

    private void Awake()
    {
        sectionBoxToggle.On();
        transparencyToggle.On();
        clashesTransparencyToggle.Off();

        isolateToggle.clickCallback += HandleIsolateClickCallback;
        sectionBoxToggle.clickCallback += HandleSectionBoxClickCallback;
        transparencyToggle.clickCallback += HandleTransparencyClickCallback;
        clashesTransparencyToggle.clickCallback += HandleClashesTransparencyToggleClickCallback;
        // Read once here. It can be null, which Update checks.
        vrInput = aux.Singleton<VRManager>.Instance.Controllers;
        SceneBuilder.OnSceneRenderChanged += (b) => RefreshIsolate();
        RefreshIsolate();
    }

    public bool RedClashOpaque
    {
        get 
        {
            return !clashesTransparencyToggle.IsOn;
        }
    }

    BaseVRControllersInput vrInput;
    void Update()
    {
        // T or the Xbox left bumper works only when the toolbar is visible, tooltip clash mode is
        // off and no input field had focus in the last two frames. The VR toggle below ignores all
        // of these.
        if (Visible && !ToolTip.Instance.IsClashMode && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
        {
            if(Input.GetKeyDown(KeyCode.T) || Input.GetButtonDown("Xbox_LB"))
            {
                HandleClashesTransparencyToggleClickCallback();
            }
        }

        if (vrInput != null && vrInput.ClashTogglerDown())
        {
            HandleClashesTransparencyToggleClickCallback();
        }
    }

    private void RefreshIsolate()
    {
        // State 0 while the scene renders, 1 otherwise.
        isolateToggle.CurrentState = SceneBuilder.doRender ? 0 : 1;
    }

    public void ApplyCurrentTransparencySetting()
    {
        if(Scene.vimRoot == null)
        {
            return;
        }

        Scene.vimRoot.SceneVisibility = transparencyToggle.IsOn ? SceneVisibilityEnum.ClashSetMode : SceneVisibilityEnum.Visible;
    }

    public void ApplyCurrentSectionSettings(Marker marker)
    {
        if (marker == null)
        {
            return;
        }
        // One cut sets a section plane, and six cuts set a section box from the marker. Any other
        // count leaves clipping as it is. With the toggle off, clipping is disabled.
        if (sectionBoxToggle.IsOn)
        {
            List<Marker.Plane> cuts = marker.Sectioncuts;
            if (cuts != null && cuts.Count > 0)
            {
                if(cuts.Count == 1)
                {
                    Singleton<SectionPlaneModel>.Instance.SetSectionPlane(cuts[0].toMinusUnityPlane(), Vector3.zero);
                }
                else if (cuts.Count == 6)
                {                    
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(marker);                    
                }                
            }
        }
        else
        {
            SceneBuilder.Instance.DisableClipping(false);
        }
    }

    private void HandleIsolateClickCallback()
    {        
        // The isolate toggle is not flipped here; its state follows SceneBuilder.doRender through
        // RefreshIsolate.
        SceneBuilder.isolateController.ToggleIsolateForClashes();
        SendMarkerSelectionOutside();
    }

    private void HandleTransparencyClickCallback()
    {
        transparencyToggle.Toggle();
        ApplyCurrentTransparencySetting();

        SendMarkerSelectionOutside();
    }

    private void HandleSectionBoxClickCallback()
    {
        sectionBoxToggle.Toggle();
        MarkerComponent issue = markersList.selectedIssue;
        if(issue!=null)
        {
            ApplyCurrentSectionSettings(issue.selectedData);
        }
        SendMarkerSelectionOutside();
    }

    private void HandleClashesTransparencyToggleClickCallback()
    {
        // Only re-highlights when the selected issue has a clash. Unlike the other toggles, this
        // one does not report the selection outward.
        clashesTransparencyToggle.Toggle();
        var issue = markersList.selectedIssue;
        if (issue != null)
        {
            if (issue.selectedData.IsExistClash())
            {
                Singleton<Markers2>.Instance.TryHighlightSelections(issue.selectedData, markersList.selectedClashId);
            }
        }
    }

    private void SendMarkerSelectionOutside()
    {
        var issue = markersList.selectedIssue;
        if (issue != null)
        {
            Singleton<Markers2>.Instance.SendMarkerSelectionOutside(issue.selectedData, markersList.selectedClashId, false, null);
        }
    }

    /// <summary>
    /// The clash transparency toggle is not part of these flags; it is read through RedClashOpaque.
    /// </summary>
    public DorviLin.ClashView GetFlags()
    {
        DorviLin.ClashView flags = DorviLin.ClashView.None;
        if(SceneBuilder.isolateController.lastIsolateClashes)
        {
            flags |= DorviLin.ClashView.Isolate;
        }
        if(sectionBoxToggle.IsOn)
        {
            flags |= DorviLin.ClashView.SectionBox;
        }
        if(transparencyToggle.IsOn)
        {
            flags |= DorviLin.ClashView.Transparent;
        }
        return flags;        
    }
}
