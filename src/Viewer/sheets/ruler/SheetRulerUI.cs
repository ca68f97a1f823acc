/*
 * References to the ruler panel's controls, assigned in the inspector. The class holds these
 * references only and has no behaviour of its own.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The panel of the sheet ruler: new, delete, cancel, make an issue, units and their accuracy, the ctrl-drag tip.</summary>
public class SheetRulerUI : MonoBehaviour
{
    [SerializeField] public iGUI.iGUIElement container;
    [SerializeField] public GUIGesturesHandler guiBLockers;

    [SerializeField] public ui.common.Element cancel;
    [SerializeField] public ui.common.Element newRuler;
    [SerializeField] public ui.common.Area deleteRuler;
    [SerializeField] public AddMarkerButton addMarker;
    [SerializeField] public NotificationTip ctrlDragToCreateTip;

    [SerializeField] public ui.common.ExpandableComboBox units;

    /// <summary>
    /// Feet and meters each have their own container, accuracy picker and item list.
    /// </summary>
    [SerializeField] public iGUI.iGUIElement feetPickerContainer;
    [SerializeField] public ui.common.ExpandableComboBox feetAccuracyPicker;
    /// <summary>
    /// The item lists start empty, so a list left unassigned in the inspector is empty rather than
    /// null.
    /// </summary>
    [SerializeField] public List<ui.common.RadioGroupItem> IncreasingAccuracyFeetItems = new List<ui.common.RadioGroupItem>();

    [SerializeField] public iGUI.iGUIElement meterPickerContainer;
    [SerializeField] public ui.common.ExpandableComboBox meterAccuracyPicker;
    [SerializeField] public List<ui.common.RadioGroupItem> IncreasingAccuracyMeterItems = new List<ui.common.RadioGroupItem>();
}
