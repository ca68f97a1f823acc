/*
 * Pushes the bottom toolbar height into the Value of every LayoutChangable object found at Start.
 * The height is 33, or 33 plus 13 when the platform reports an extended bottom bar or the
 * inspector flag forces it. Objects created after Start are not in the array. OnValidate reapplies
 * the height and raises OnValidateWasFired.
 */
using System;
using aux;
using UnityEngine;

public sealed class MainBottomToolbarExpanderer : MonoBehaviour
{
    [SerializeField] private bool isTallToolbarForciblyEnabled;

    public event Action OnValidateWasFired;

    private const int iPadPro11BottomGap = 13;

    private LayoutChangable[] expandableElements;

    public static MainBottomToolbarExpanderer Instance => Singleton<MainBottomToolbarExpanderer>.Instance;

    public int BottomToolbarHeight
    {
        get
        {
            if (PlatformHelper.IsBotomBarExtended || isTallToolbarForciblyEnabled)
            {
                return 33 + iPadPro11BottomGap;
            }
            
            return 33;
        }
    }
        
    private void Start()
    {
        expandableElements = FindObjectsOfType<LayoutChangable>();
            
        UpdateLayout();
    }

    private void UpdateLayout()
    {
        // The array is null until Start runs, and OnValidate can be called before that.
        if (expandableElements != null)
        {
            foreach (LayoutChangable expandableElement in expandableElements)
            {
                expandableElement.Value = BottomToolbarHeight;
            }
        }
    }

    private void OnValidate()
    {
        UpdateLayout();
        OnValidateWasFired?.Invoke();
    }
}
