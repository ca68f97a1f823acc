/*
 * Asset that places and styles one endpoint's visuals from its data and a direction.
 */
using UnityEngine;

namespace RulerSystem.Visualization
{
    public abstract class RulerEndpointStrategy : ScriptableObject
    {
        public abstract void UpdateEndpoint(RulerEndpoint endpoint, EndpointVisualData pointData, Vector3 normal);
    }
}
