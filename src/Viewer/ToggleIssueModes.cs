using UnityEngine;

/// <summary>
/// The issue tracker's mode switch: issues of the 3D view, of a sheet (2D), of markups, or the
/// overview. The mode's highlight is shown on the toolbar; the screens read current.
/// </summary>
public partial class ToggleIssueModes : MonoBehaviour
{
    public enum Mode { Mode3D, Mode2D, ModeMarkup, ModeOverview }

    /// <summary>One highlight per mode, in the order of Mode.</summary>
    [SerializeField]
    private GameObject[] modeHighlights = new GameObject[0];

    public static ToggleIssueModes Instance { get { return aux.Singleton<ToggleIssueModes>.Instance; } }

    public Mode current { get; private set; }

    public void ToggleOn(Mode mode)
    {
        if (current == mode)
            return;
        ForceRefresh(mode);
    }

    /// <summary>Sets the mode and shows its highlight even when it is already the current one.</summary>
    public void ForceRefresh(Mode mode)
    {
        current = mode;
        for (int i = 0; i < modeHighlights.Length; i++)
            if (modeHighlights[i] != null)
                modeHighlights[i].SetActive(i == (int)mode);
    }
}
