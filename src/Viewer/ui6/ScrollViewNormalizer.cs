/*
 * Holds a ScrollRect's normalized vertical position steady across resizes. Update caches the
 * position each frame, and when the RectTransform's size changes the cached value is written back.
 * The ScrollRect comes from the inspector or, if that is unset, from the same object.
 */
using UnityEngine;

namespace ui6 {
    using UnityEngine.UI;

    [RequireComponent(typeof(ScrollRect))]
    public class ScrollViewNormalizer : MonoBehaviour {
        [SerializeField] private ScrollRect scroll;

        float cachedYPos;

        private void Awake() {
            if (scroll == null) {
                scroll = GetComponent<ScrollRect>();
            }

            cachedYPos = scroll.verticalNormalizedPosition;
        }

        private void Update() {
            cachedYPos = scroll.verticalNormalizedPosition;
        }

        private void OnRectTransformDimensionsChange () {
            if (scroll.verticalNormalizedPosition != cachedYPos) {
                scroll.verticalNormalizedPosition = cachedYPos;
            }
        }
    }

}
