using System;
using ralveto;
using static vim.Marker;

/// <summary>Whether the loaded project lets the user do an operation (its rights, and changes allowed at all).</summary>
public class ProjectRightsObserver : EventedPropertyGet<bool>
{
    readonly OP operation;

    public ProjectRightsObserver(OP operation) : base(false)
    {
        this.operation = operation;
    }

    public void Awake()
    {
        LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();
        LoadedProject.OnProjectAccessChanged += (oldAccess, newAccess) => Refresh();
        vim.Marker.api.OnPermissionsChanged += Refresh;
        Refresh();
    }

    void Refresh()
    {
        Value = LoadedProject.IsProjectOperationEnabled(operation);
    }
}

/// <summary>Whether changes to the loaded project are allowed at all (a user is signed in, the project is not read-only, archived or suspended).</summary>
public class IsProjectChangeableObserver : EventedPropertyGet<bool>
{
    public IsProjectChangeableObserver() : base(false) { }

    public void Awake()
    {
        LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();
        LoadedProject.OnProjectAccessChanged += (oldAccess, newAccess) => Refresh();
        Refresh();
    }

    void Refresh()
    {
        Value = LoadedProject.Instance != null && !LoadedProject.AllChangeOperationsDisabled();
    }
}

/// <summary>Whether a cloud project is loaded.</summary>
public class IsLoadedCloudProjectObserver : EventedPropertyGet<bool>
{
    public IsLoadedCloudProjectObserver() : base(false) { }

    public void Awake()
    {
        LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();
        Refresh();
    }

    void Refresh()
    {
        Value = LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
    }
}

/// <summary>Whether the loaded project has a 3D scene.</summary>
public class IsLoadedProjectHas3dSceneObserver : EventedPropertyGet<bool>
{
    public IsLoadedProjectHas3dSceneObserver() : base(false) { }

    public void Awake()
    {
        LoadedProject.OnProjectWasChanged += (oldProj, newProj) => Refresh();
        Refresh();
    }

    void Refresh()
    {
        Value = LoadedProject.Instance != null && LoadedProject.ProjectHasScene();
    }
}

/// <summary>Whether the cloud can be reached.</summary>
public class InternetConnectionObserver : EventedPropertyGet<bool>
{
    public InternetConnectionObserver() : base(true) { }

    public void Awake()
    {
        amazon.lib.Web.OnConnectionChanged += connected => Value = connected;
        Value = amazon.lib.Web.LastConnected;
    }
}

/// <summary>Whether an issue is selected in the issue list.</summary>
public class HasSelectedIssueObserver : EventedPropertyGet<bool>
{
    public HasSelectedIssueObserver() : base(false) { }

    public void Awake()
    {
        GUIMarkersList.Instance.OnStateChanged += change => Refresh();
        Refresh();
    }

    void Refresh()
    {
        Value = GUIMarkersList.Instance.selectedIssue != null;
    }
}

/// <summary>Whether 3D models can be imported into the loaded project (asked when the menu opens).</summary>
public class IsEnableImport3d
{
    public void Awake() { }

    public bool GetValue()
    {
        return LoadedProject.Instance != null && LoadedProject.Instance.IsEnableImport3d();
    }
}

/// <summary>Whether the loaded project has CAD models (asked when the menu opens).</summary>
public class IsExistCads
{
    public void Awake() { }

    public bool GetValue()
    {
        return LoadedProject.Instance != null && LoadedProject.Instance.Prj4_IsExistCads();
    }
}

public static class ProjectExtensions
{
    /// <summary>A project takes new 3D models where the user may add to or edit its 3D content.</summary>
    public static bool IsEnableImport3d(this Project project)
    {
        return project.IsEnable(OP.Append3d) || project.IsEnable(OP.Edit3d);
    }
}
