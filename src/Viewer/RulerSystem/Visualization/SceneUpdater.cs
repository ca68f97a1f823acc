/*
 * Subscribes to one visualizer's update event and calls DisableScreenshot.Call on each update, but
 * only while a SceneBuilder instance exists.
 */
using UnityEngine;

namespace RulerSystem.Visualization
{
    public sealed class SceneUpdater : MonoBehaviour
    {
        [SerializeField] private RulerVisualizatorBase _rulerVisualizator;

        private void Awake()
        {
            _rulerVisualizator.VisualizationUpdateEvent += RulerChangedHandler;
        }

        private void RulerChangedHandler()
        {
            if (SceneBuilder.Instance != null)
                DisableScreenshot.Call();
        }
    }
}
