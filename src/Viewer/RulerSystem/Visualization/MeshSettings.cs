/*
 * Serializable look of an endpoint mesh in one state: mesh, color, local offset, scale, start
 * rotation, whether it may turn toward the ruler direction, and whether it uses semi-transparent
 * mode.
 */
using System;
using UnityEngine;

namespace RulerSystem.Visualization
{
    [System.Serializable]
    public sealed class MeshSettings : ISerializationCallbackReceiver
    {
        [SerializeField] private Mesh _mesh;
        [SerializeField] private Color _color = Color.white;
        [SerializeField] private Vector3 _position = Vector3.zero;
        [SerializeField] private Vector3 _scale = Vector3.one;
        /// <summary>
        /// Edited as Euler angles; only the quaternion form, _qStartRotation, is exposed.
        /// </summary>
        [SerializeField] private Vector3 _startRotation = Vector3.zero;
        [SerializeField] private bool _allowRotation = false;
        [SerializeField] private bool _semiTransparentMode = true;
        private Quaternion _qStartRotation = Quaternion.identity;

        public Mesh Mesh => _mesh;
        public Color Color => _color;
        public Quaternion StartRotation => _qStartRotation;
        public Vector3 Position => _position;
        public Vector3 Scale => _scale;
        public bool AllowRotation => _allowRotation;
        public bool SemiTransparentMode => _semiTransparentMode;

        /// <summary>
        /// Runs after Unity loads the serialized fields, recomputing the quaternion, which is not
        /// itself serialized.
        /// </summary>
        public void OnAfterDeserialize()
        {
            _qStartRotation = Quaternion.Euler(_startRotation);
        }

        /// <summary>
        /// Required by ISerializationCallbackReceiver; nothing needs converting before saving.
        /// </summary>
        public void OnBeforeSerialize()
        {
        }
    }
}
