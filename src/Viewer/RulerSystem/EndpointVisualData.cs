/*
 * Holds the render components of one ruler endpoint or line and pushes mesh, material, color and
 * transparency state onto a required primary MeshFilter/MeshRenderer pair and an optional
 * secondary pair. Each public setter ignores a value equal to the stored one and writes to both
 * pairs. The material, color and transparency setters then call RefreshColors, so renderer colors
 * follow the current base color and mode. The secondary pair is drawn in a later render queue and
 * is active only in semi-transparent mode, where it carries the plain base color while the primary
 * is dimmed.
 */
using aux;
using UnityEngine;

namespace RulerSystem
{
    [System.Serializable]
    public sealed class EndpointVisualData
    {
        [Header("Rendering options")]
        [SerializeField, Range(0, 1)] private float primaryDragAlpha = 0.3f;
        [SerializeField, Range(0, 1)] private float primaryDragDarken = 0.7f;
        /// <summary>
        /// Render queue for the primary renderer; the secondary gets this plus
        /// secondaryRenderQueueOffset, e.g. 3300 and 3400 with the defaults, so the secondary
        /// renders after the primary.
        /// </summary>
        [SerializeField, Range(3000, 4000)] private int defaultRenderQueue = 3300;
        [SerializeField, Range(0, 1000)] private int secondaryRenderQueueOffset = 100;

        [Header("Objects")]
        [SerializeField] private GameObject _endpointObject;

        /// <summary>
        /// Required pair: the setters and RefreshColors dereference it without a validity check.
        /// </summary>
        [SerializeField] private MeshComponents primaryMc;
        /// <summary>
        /// May be left unassigned; every use is guarded by IsValid.
        /// </summary>
        [SerializeField] private MeshComponents optionalSecondaryMc;

        private Mesh _sharedMesh;
        private Material _material;
        private Color _baseColor;
        private bool _isSemiTransparent;

        private void Awake()
        {
            if (primaryMc.IsValid)
            {
                SharedMesh = primaryMc.Filter.sharedMesh;
                Material = primaryMc.Renderer.material;
            }
            else
            {
                Debug.LogError("[Ruler:EndpointVisualData] Required mesh components not assigned!");
            }
        }

        #region Properties
        public GameObject EndpointObject => _endpointObject;
        /// <summary>
        /// Transform of the primary renderer, which endpoint strategies offset and rotate
        /// separately from EndpointObject.
        /// </summary>
        public Transform OuterMeshTransform => primaryMc.Renderer.transform;

        public Mesh SharedMesh
        {
            get => _sharedMesh;
            set
            {
                if (object.Equals(value, _sharedMesh)) return;
                _sharedMesh = value;
                primaryMc.Filter.sharedMesh = value;
                if (optionalSecondaryMc.IsValid)
                    optionalSecondaryMc.Filter.sharedMesh = value;
            }
        }

        public Material Material
        {
            get => _material;
            set
            {
                if (object.Equals(value, _material)) return;
                _material = value;
                primaryMc.Renderer.material = value;
                primaryMc.Renderer.material.renderQueue = defaultRenderQueue;
                if (optionalSecondaryMc.IsValid)
                {
                    optionalSecondaryMc.Renderer.material = value;
                    optionalSecondaryMc.Renderer.material.renderQueue = defaultRenderQueue + secondaryRenderQueueOffset;
                }
                // Reapplied so the new material immediately shows the current base color and mode.
                RefreshColors();
            }
        }

        public Color Color
        {
            get => _baseColor;
            set
            {
                if (value == _baseColor) return;
                _baseColor = value;
                RefreshColors();
            }
        }

        public bool IsSemiTransparent
        {
            get => _isSemiTransparent;
            set
            {
                if (value == _isSemiTransparent) return;
                _isSemiTransparent = value;

                // The secondary mesh is active only in semi-transparent mode.
                if (optionalSecondaryMc.IsValid)
                    optionalSecondaryMc.Renderer.gameObject.SetActive(value);

                RefreshColors();
            }
        }
        #endregion

        private void RefreshColors()
        {
            // Semi-transparent: the base color is passed through UnityHelpers.Darker with
            // primaryDragDarken and given alpha primaryDragAlpha (0.3 by default); otherwise the
            // base color is used unchanged.
            primaryMc.Renderer.material.color = _isSemiTransparent
                ? UnityHelpers.WithAlpha(UnityHelpers.Darker(_baseColor, primaryDragDarken), primaryDragAlpha)
                : _baseColor;

            if (optionalSecondaryMc.IsValid)
            {
                // The secondary shows the undimmed base color in semi-transparent mode and fully
                // transparent black otherwise, when it is also deactivated.
                Color secondaryColor = _isSemiTransparent
                    ? _baseColor
                    : UnityHelpers.WithAlpha(Color.black, 0);
                optionalSecondaryMc.Renderer.material.color = secondaryColor;
            }
        }

        [System.Serializable]
        private class MeshComponents
        {
            [SerializeField] private MeshFilter _meshFilter;
            [SerializeField] private MeshRenderer _meshRenderer;

            /// <summary>
            /// Both references must be set; Unity's null comparison also treats destroyed
            /// components as null.
            /// </summary>
            public bool IsValid => _meshFilter != null && _meshRenderer != null;
            public MeshFilter Filter => _meshFilter;
            public MeshRenderer Renderer => _meshRenderer;
        }
    }
}
