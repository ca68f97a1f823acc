using UnityEngine;

/// <summary>An element of an iGUI layout that the layout may skip (IgnoreLayout): it is then hidden and takes no room.</summary>
public class MyLayoutElement : MonoBehaviour
{
    [SerializeField] public iGUI.iGUIElement element;

    bool ignoreLayout;

    public bool IgnoreLayout
    {
        get { return ignoreLayout; }
        set
        {
            ignoreLayout = value;
            if (element != null)
                element.setEnabled(!value);
        }
    }
}
