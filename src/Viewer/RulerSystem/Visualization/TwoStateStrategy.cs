/*
 * Endpoint strategy with two looks, one for NoEnd endpoints and one for normal ones, each read
 * from a MeshSettings. It moves and shows the endpoint object, then applies the chosen scale,
 * offset, rotation, mesh, color and transparency mode.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace RulerSystem.Visualization
{
    [CreateAssetMenu (menuName = "Scriptable Objects/RulerSystem/Visualization/TwoStateStrategy")]
    public class TwoStateStrategy : RulerEndpointStrategy
    {
        /// <summary>
        /// FormerlySerializedAs makes data stored under noEnd and standard load into these fields.
        /// </summary>
        [SerializeField, FormerlySerializedAs("noEnd")] private MeshSettings _noEnd;
        [SerializeField, FormerlySerializedAs("standard")] private MeshSettings _standard;

        public override void UpdateEndpoint(RulerEndpoint endpoint, EndpointVisualData pointData, Vector3 direction)
        {
            pointData.EndpointObject.transform.position = endpoint.Point;
            pointData.EndpointObject.SetActive(endpoint.Visible);
            var ms = endpoint.NoEnd ? _noEnd : _standard;
            pointData.EndpointObject.transform.localScale = ms.Scale;
            pointData.OuterMeshTransform.localPosition = ms.Position;
            if (ms.AllowRotation)
            {
                // Rotating settings aim the object along the direction and apply the start
                // rotation on top; LookRotation has no defined result for a zero vector, so then
                // the start rotation is used alone.
                Quaternion rotation = direction.sqrMagnitude > 0 ? Quaternion.LookRotation(direction) * ms.StartRotation : ms.StartRotation;
                pointData.EndpointObject.transform.rotation = rotation;
                pointData.OuterMeshTransform.localRotation = Quaternion.identity;
            }
            else
            {
                // Fixed settings put the endpoint's own rotation, or none, on the object and the
                // start rotation on the inner mesh.
                pointData.EndpointObject.transform.rotation = endpoint.CustomRotation ?? Quaternion.identity;
                pointData.OuterMeshTransform.localRotation = ms.StartRotation;
            }

            if (!object.Equals(ms.Mesh, pointData.SharedMesh))
                pointData.SharedMesh = ms.Mesh;
            // Color and mode are set last; each triggers a color refresh only when its value
            // changes.
            pointData.Color = ms.Color;
            pointData.IsSemiTransparent = ms.SemiTransparentMode;
        }
    }
}
