/*
 * Abstract contract for drawing a ruler: endpoint strategies, line and endpoint materials, color,
 * visibility, a Reset to defaults, and an event raised after the visuals change.
 * RulerLineVisualizator implements it and SceneUpdater listens to its event.
 */
using System;
using UnityEngine;

namespace RulerSystem.Visualization
{
    public abstract class RulerVisualizatorBase : MonoBehaviour
    {
        public abstract event Action VisualizationUpdateEvent;

        public abstract RulerEndpointStrategy FirstEndpointStrategy { get; set; }
        public abstract RulerEndpointStrategy SecondEndpointStrategy { get; set; }
        public abstract Material LineMaterial { get; set; }
        public abstract Material FirstEndpointMaterial { get; set; }
        public abstract Material SecondEndpointMaterial { get; set; }
        public abstract void Reset();
        public abstract Color RuleColor { get; set; }
        public abstract bool Show { get; set; }
    }
}
