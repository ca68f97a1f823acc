/*
 * Raycasts physics colliders on the inherited layer mask up to the 3D camera's far clip distance.
 * LayerAttribute is an empty marker that the mask fields carry.
 */
using UnityEngine;
using System;
using aux;

namespace MotionInput.RayCast
{
    [AttributeUsage( AttributeTargets.Field )]
    public class LayerAttribute : PropertyAttribute
    {
    }

    [CreateAssetMenu( menuName = "Scriptable Objects/MotionInput/RayCast/LayerRaycaster" )]
    public sealed class LayerRaycaster : RaycasterBase
    {
        public override bool Raycast( Ray ray, out RaycastHit hit )
        {
            return Physics.Raycast( ray, out hit, UnityHelpers.Camera3d.farClipPlane, _layersMask );
        }
    }

}
