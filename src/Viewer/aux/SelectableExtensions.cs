using UnityEngine.UI;

namespace aux
{
    public static class SelectableExtensions
    {
        /// <summary>A uGUI control is visible while its object is active in the hierarchy.</summary>
        public static bool IsVisible(this Selectable selectable)
        {
            return selectable != null && selectable.gameObject.activeInHierarchy;
        }
    }
}
