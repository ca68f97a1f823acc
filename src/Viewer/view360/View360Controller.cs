using UnityEngine;

namespace view360
{
    /// <summary>
    /// Draws a 360° image: a camera inside a sphere textured with the image renders into a target
    /// texture while drawing is on. The camera's orientation and field of view are what the 360
    /// gestures change; ResetCamera brings them back to looking ahead.
    /// </summary>
    public class View360Controller : MonoBehaviour
    {
        public static View360Controller Instance { get { return aux.Singleton<View360Controller>.Instance; } }

        /// <summary>The camera inside the sphere.</summary>
        [SerializeField] private Camera view360Camera;
        /// <summary>The renderer of the sphere the image is put on (seen from inside).</summary>
        [SerializeField] private Renderer sphereRenderer;
        [SerializeField] private float defaultFieldOfView = 60f;

        public bool IsDrawing { get; private set; }

        private void Awake()
        {
            if (view360Camera == null)
                view360Camera = GetComponentInChildren<Camera>();
            if (view360Camera != null)
                view360Camera.enabled = false;
        }

        /// <summary>Puts the image on the sphere and renders it into target from now on.</summary>
        public void StartDrawing(Texture source, RenderTexture target)
        {
            if (sphereRenderer != null && sphereRenderer.material != null)
                sphereRenderer.material.mainTexture = source;
            if (view360Camera != null)
            {
                view360Camera.targetTexture = target;
                view360Camera.enabled = target != null;
            }
            IsDrawing = target != null;
        }

        /// <summary>Stops rendering and lets go of the target and the image.</summary>
        public void StopDrawing()
        {
            if (view360Camera != null)
            {
                view360Camera.enabled = false;
                view360Camera.targetTexture = null;
            }
            if (sphereRenderer != null && sphereRenderer.material != null)
                sphereRenderer.material.mainTexture = null;
            IsDrawing = false;
        }

        /// <summary>Looks ahead again, at the default field of view.</summary>
        public void ResetCamera()
        {
            if (view360Camera == null)
                return;
            view360Camera.transform.localRotation = Quaternion.identity;
            view360Camera.fieldOfView = defaultFieldOfView;
        }
    }
}
