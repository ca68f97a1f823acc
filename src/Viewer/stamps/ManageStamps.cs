using System;
using UnityEngine;
using ui6;

/// <summary>
/// The stamps management window (the project's stamp templates by category): it lays over the
/// screen it was opened from and gives it back on close.
/// </summary>
public class ManageStampsUI : MonoBehaviour, IManageStampRegularUI, IManageStampAddDefaultUI
{
    /// <summary>Where closing the window goes back to.</summary>
    public enum ReturnMode
    {
        STAMPS_3D,
        STAMPS_2D,
        SCENE_ISSUE_TRACKER,
        SHEETS_ISSUE_TRACKER
    }

    /// <summary>What a click on a list element does: open it, or select it for deleting or exporting.</summary>
    public enum ViewMode
    {
        REGULAR,
        DELETE,
        EXPORT
    }

    [SerializeField] iGUI.iGUIElement container;
    [SerializeField] iGUI.iGUIElement commonToolbar;
    [SerializeField] ui.common.Element closeButton;
    [SerializeField] ManageStampsInfoPanel _infoPanel;
    [SerializeField] AddDefaultStampPanels _noStampsPanel;

    public event Action OnCloseClicked;

    public ManageStampsInfoPanel infoPanel { get { return _infoPanel; } }
    public AddDefaultStampPanels noStampsPanel { get { return _noStampsPanel; } }
    public ViewMode CurrentViewMode { get; private set; }
    public bool IsVisible { get { return container != null && container.enabled; } }

    void Awake()
    {
        if (closeButton != null)
            closeButton.clickCallback += () => { if (OnCloseClicked != null) OnCloseClicked(); };
    }

    public void Open(ViewMode mode)
    {
        CurrentViewMode = mode;
        if (container != null)
            container.setEnabled(true);
    }

    public void SetViewMode(ViewMode mode)
    {
        CurrentViewMode = mode;
    }

    public void Close()
    {
        CurrentViewMode = ViewMode.REGULAR;
        if (container != null)
            container.setEnabled(false);
    }

    public void ToggleCommonToolbarVisible(bool visible)
    {
        if (commonToolbar != null)
            commonToolbar.setEnabled(visible);
    }
}

/// <summary>
/// Opens and closes the stamps management window; remembers where it was opened from and whether
/// a new template is to be created at once.
/// </summary>
public class ManageStampsLogic
{
    public ManageStampsUI.ReturnMode returnMode { get; private set; }
    /// <summary>The window was opened to create a new stamp template.</summary>
    public bool createNewOnOpen { get; private set; }
    public bool IsOpen { get; private set; }

    public event Action<ManageStampsUI.ReturnMode> OnClosed;

    ManageStampsUI ui;

    ManageStampsUI UI
    {
        get
        {
            if (ui == null)
            {
                ui = aux.Singleton<ManageStampsUI>.Instance;
                ui.OnCloseClicked += Close;
            }
            return ui;
        }
    }

    public void Open(ManageStampsUI.ReturnMode returnMode, bool createNew = false)
    {
        this.returnMode = returnMode;
        createNewOnOpen = createNew;
        IsOpen = true;
        UI.Open(ManageStampsUI.ViewMode.REGULAR);
    }

    public void Close()
    {
        if (!IsOpen)
            return;
        IsOpen = false;
        createNewOnOpen = false;
        UI.Close();
        if (OnClosed != null)
            OnClosed(returnMode);
    }
}

/// <summary>The info (edit) panel of the selected template in the stamps management window.</summary>
public class ManageStampsInfoPanel : MonoBehaviour
{
    [SerializeField] iGUI.iGUIElement container;

    public void Show(bool visible)
    {
        if (container != null)
            container.setEnabled(visible);
    }
}

/// <summary>The panels offering the default stamps while the project has none.</summary>
public class AddDefaultStampPanels : MonoBehaviour
{
    [SerializeField] iGUI.iGUIElement container;
    [SerializeField] ui.common.Element addDefaultButton;

    void Awake()
    {
        if (addDefaultButton != null)
            addDefaultButton.clickCallback += StampsHelper.ImportDefaultStampsIntoProject_WithMessage;
    }

    public void Show(bool visible)
    {
        if (container != null)
            container.setEnabled(visible);
    }
}

/// <summary>A category row of the stamps management list.</summary>
public class StampCategoryPresenterSpecific : IHasMultiSelectedState
{
    public readonly StampsCategory category;
    public bool IsExpanded { get; set; }
    public bool IsMultiSelected { get; set; }

    public StampCategoryPresenterSpecific(StampsCategory category)
    {
        this.category = category;
        IsExpanded = true;
    }
}

/// <summary>A stamp row of the stamps management list.</summary>
public class StampTypePresenterSpecific : IHasMultiSelectedState
{
    public readonly StampType stamp;
    public bool IsMultiSelected { get; set; }

    public StampTypePresenterSpecific(StampType stamp)
    {
        this.stamp = stamp;
    }

    public StampsCategory category { get { return stamp.category; } }
}
