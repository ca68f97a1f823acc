using System;
using amazon.lib;
using aux;
using ui.common;
using UnityEngine;

/// <summary>
/// The top toolbar's edit-project menu: "Lighting and materials" opens the loaded project in the
/// editor application (through the CAD host link), when an editor is installed and the project may
/// be changed.
/// </summary>
[Serializable]
public sealed class EditProjectMenuController
{
    [SerializeField]
    private Element lightingAndMaterialsElement;

    public bool CanEditLightingAndMaterials { get; private set; }

    /// <summary>Subscribes the click handler; call once.</summary>
    public void Initialize()
    {
        var isEditorAvalible = RevisionControl.IsEditorAvalable();
        lightingAndMaterialsElement.setEnabled(isEditorAvalible);
        lightingAndMaterialsElement.clickCallback += HandleEditClick;
        Refresh();
    }

    /// <summary>Recomputes whether the editor can be launched for the loaded project.</summary>
    public void Refresh()
    {
        CanEditLightingAndMaterials = LoadedProject.Instance != null
                                      && !LoadedProject.AllChangeOperationsDisabled()
                                      && RevisionControl.IsEditorAvalable()
                                      && DorviLin.ViewerMaster.instance != null;
        lightingAndMaterialsElement.Interactable = CanEditLightingAndMaterials;
    }

    public void HandleEditClick()
    {
        Refresh();
        if (!CanEditLightingAndMaterials)
        {
            return;
        }
        DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges(result =>
        {
            if (!result.IsOk)
            {
                Trace.Error(string.Format("{0}: {1}", UserText.UnknownError, result.info));
            }
        }, null);
    }
}
