using System;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace integration.box {
    /// <summary>
    /// Per-element pooller for BoxListSubview. This structure provides specific pool prefab for Subview and target content parent (where child element should be attached)
    /// </summary>
    [Serializable]
    public class BoxListSubviewElementPooler {
        [SerializeField]
        private BoxListSubviewElement elementPrefab;
        [SerializeField]
        private RectTransform elementsParent;

        /// <summary>
        /// Creates the pool for the prefab, starting with one instance.
        /// </summary>
        public void Init() {
            ObjectPoolExtensions.CreatePool(elementPrefab.gameObject, 1);
        }

        /// <summary>
        /// Provide Box Subview element instead of generic gameobject
        /// </summary>
        public BoxListSubviewElement Spawn() {
            return ObjectPoolExtensions.Spawn(elementPrefab.gameObject, elementsParent).GetComponent<BoxListSubviewElement>();
        }

        /// <summary>
        /// Clears the element before recycling it so that a later Spawn never shows the previous
        /// folder's state.
        /// </summary>
        public void Release(BoxListSubviewElement element) {
            element.Clear();
            ObjectPoolExtensions.Recycle(element.gameObject, true);
        }
    }
}
