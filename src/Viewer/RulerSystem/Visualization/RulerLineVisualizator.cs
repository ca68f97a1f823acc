/*
 * Draws a ruler as a stretched line object plus two endpoint objects, rebuilding them whenever the
 * ruler raises RulerChangedEvent or the color is set. RulerChangedHandler places the line at one
 * endpoint looking at the other and scales its local z to the distance, substituting a
 * fixed-length stub for an endpoint flagged NoEnd. It then lets the first and second endpoint
 * strategies position their visuals with opposite directions. Rebuilds, strategy changes and Show
 * changes raise VisualizationUpdateEvent for listeners such as SceneUpdater.
 */
using System;
using UnityEngine;

namespace RulerSystem.Visualization
{
    public sealed class RulerLineVisualizator : RulerVisualizatorBase
    {
        [SerializeField] private RulerBase _ruler;
        /// <summary>
        /// Length in world units of the stub drawn toward an endpoint marked NoEnd.
        /// </summary>
        [SerializeField, Range(MinEndDistance, MaxEndDistance)] private float _noEndDistance = DefaultEndDistance;
        [SerializeField] private EndpointVisualData _firstPointData = new EndpointVisualData();
        [SerializeField] private EndpointVisualData _secondPointData = new EndpointVisualData();
        [SerializeField] private EndpointVisualData _lineData = new EndpointVisualData();
        [SerializeField] private RulerEndpointStrategy _firstEndpointStrategy;
        [SerializeField] private RulerEndpointStrategy _secondEndpointStrategy;
        [SerializeField] private Material defaultMaterial;
        public override event Action VisualizationUpdateEvent = () => { };

        private const float MinEndDistance = 0.2f;
        private const float DefaultEndDistance = 1f;
        private const float MaxEndDistance = 10;

        private void Awake()
        {
            // Assigned through the setters so each strategy is applied to its endpoint once at
            // startup.
            FirstEndpointStrategy = _firstEndpointStrategy;
            SecondEndpointStrategy = _secondEndpointStrategy;
            // Renders the current state once before subscribing, so the line is correct before the
            // first change arrives.
            RulerChangedHandler(null, _ruler.RulerData);
            _ruler.RulerChangedEvent += RulerChangedHandler;
        }

        public override Color RuleColor
        {
            get => _lineData.Color;
            set
            {
                _lineData.Color = value;
                // Rebuilds, which also raises VisualizationUpdateEvent for the color change.
                RulerChangedHandler(_ruler, _ruler.RulerData);
            }
        }

        public override RulerEndpointStrategy FirstEndpointStrategy
        {
            get => _firstEndpointStrategy;
            set
            {
                _firstEndpointStrategy = value;
                if (value)
                {
                    // The first endpoint gets the direction from first to second and the second
                    // endpoint the reverse, so each end faces the other.
                    Vector3 normal = GetRulerDirection();
                    _firstEndpointStrategy.UpdateEndpoint(_ruler.FirstEndpoint, _firstPointData, normal);
                }

                VisualizationUpdateEvent();
            }
        }

        public override RulerEndpointStrategy SecondEndpointStrategy
        {
            get => _secondEndpointStrategy;
            set
            {
                _secondEndpointStrategy = value;
                if (value)
                {
                    Vector3 normal = -GetRulerDirection();
                    _secondEndpointStrategy.UpdateEndpoint(_ruler.SecondEndpoint, _secondPointData, normal);
                }

                VisualizationUpdateEvent();
            }
        }

        public override Material LineMaterial
        {
            get => _lineData.Material;
            set => _lineData.Material = value;
        }

        public override Material FirstEndpointMaterial
        {
            get => _firstPointData.Material;
            set => _firstPointData.Material = value;
        }

        public override Material SecondEndpointMaterial
        {
            get => _secondPointData.Material;
            set => _secondPointData.Material = value;
        }

        public override void Reset()
        {
            // Restores the default material on both endpoints and the line; Unity also calls a
            // component's Reset when it is added or reset in the editor.
            FirstEndpointMaterial = defaultMaterial;
            SecondEndpointMaterial = defaultMaterial;
            LineMaterial = defaultMaterial;
        }

        public override bool Show
        {
            // activeInHierarchy is false under an inactive parent even when this object is active
            // itself, so Show can read false right after being set true.
            get => gameObject.activeInHierarchy;
            set
            {
                if (value == Show) return;
                gameObject.SetActive(value);
                VisualizationUpdateEvent();
            }
        }

        private void RulerChangedHandler(object sender, RulerEventData data)
        {
            var first = data.FirstEndpoint;
            var second = data.SecondEndpoint;
            // Both ends NoEnd: the second collapses onto the first, so the length below is zero
            // and the line is hidden.
            if (first.NoEnd && second.NoEnd)
            {
                second = first;
            }
            else if (first.NoEnd)
            {
                // First end NoEnd: the line is anchored at the second point and aimed at the
                // first, then the first is pulled to _noEndDistance from the second; e.g. first
                // (0,0,0), second (0,0,5) and distance 1 give first at (0,0,4).
                _lineData.EndpointObject.transform.position = second.Point;
                _lineData.EndpointObject.transform.LookAt(first.Point);
                first.Point = second.Point - GetNoEndDirection(data);
            }
            else
            {
                // Second end NoEnd: it is placed _noEndDistance past the first toward the original
                // second, e.g. first (0,0,0), second (0,0,5) and distance 1 give (0,0,1).
                if (second.NoEnd)
                    second.Point = first.Point + GetNoEndDirection(data);
                _lineData.EndpointObject.transform.position = first.Point;
                _lineData.EndpointObject.transform.LookAt(second.Point);
            }

            var vectorLength = (second.Point - first.Point).magnitude;
            // The line shows only when longer than 0.001 and both ends are visible; the adjusted
            // points, not the raw ones, set its length.
            if (vectorLength > 0.001 && first.Visible && second.Visible)
            {
                _lineData.EndpointObject.SetActive(true);
                SetLineLength(vectorLength);
            }
            else
            {
                _lineData.EndpointObject.SetActive(false);
            }

            // Taken from the ruler's own endpoints, not the adjusted ones; coincident points give
            // a zero vector, which TwoStateStrategy handles.
            var direction = GetRulerDirection();
            if (_firstEndpointStrategy)
                _firstEndpointStrategy.UpdateEndpoint(first, _firstPointData, direction);
            if (_secondEndpointStrategy)
                _secondEndpointStrategy.UpdateEndpoint(second, _secondPointData, -direction);

            VisualizationUpdateEvent();
        }

        /// <summary>
        /// Only z changes, so the line mesh is expected to span one unit along its local z from its
        /// pivot; x and y are left for other scaling.
        /// </summary>
        private void SetLineLength(float length)
        {
            var localScale = _lineData.EndpointObject.transform.localScale;
            localScale.z = length;
            _lineData.EndpointObject.transform.localScale = localScale;
        }

        private Vector3 GetNoEndDirection(RulerEventData data)
        {
            // Unit direction from first to second scaled to _noEndDistance; zero when the points
            // coincide.
            return (data.SecondEndpoint.Point - data.FirstEndpoint.Point).normalized * _noEndDistance;
        }

        private Vector3 GetRulerDirection()
        {
            return (_ruler.SecondEndpoint.Point - _ruler.FirstEndpoint.Point).normalized;
        }
    }
}
