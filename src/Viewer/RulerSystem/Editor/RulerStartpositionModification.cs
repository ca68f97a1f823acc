/*
 * Places a new ruler in front of the 3D camera, centred where a ray through the viewport meets the
 * scene, with its endpoints one camera-right unit to either side of that centre.
 */
using MotionInput.RayCast;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class RulerStartpositionModification : RulerModificatorBase
    {
        [Range( 0f, MaxStartrCreationDistance )]
        [SerializeField]
        private float _startrCreationDistance = DefaultStartrCreationDistance;

        /// <summary>
        /// The centre sits two thirds of the way to the hit: a surface 9 units ahead gives a point
        /// 6 units ahead, with the endpoints 2 units apart.
        /// </summary>
        private float DistanceDivisionCoef = 2f/3f;
        [SerializeField]
        private RaycasterBase _raycaster;
        private const float DefaultStartrCreationDistance = 14f;
        private const float MaxStartrCreationDistance = 500f;

        public override void ModifyRuler ( RulerBase ruler )
        {
            var camera = aux.UnityHelpers.Camera3d;
            var cameraTransform = camera.transform;
            var point = cameraTransform.position;
            var viewportPoint = new Vector3(0.5f, 0.5f, 0f);

            if ( VRManager.VRForced )
            {
                viewportPoint = new Vector3( 0.35f, 0.5f, 0f );
            }

            var ray = camera.ViewportPointToRay( viewportPoint );

            if ( _raycaster.Raycast( ray, out var hit ) )
            {
                point += ( hit.point - cameraTransform.position ) * DistanceDivisionCoef;
            }
            else
            {
                // With no hit, the centre goes _startrCreationDistance along the camera's forward
                // direction, 14 units by default.
                point += _startrCreationDistance * cameraTransform.forward;
            }

            var firstPoint = new RulerEndpoint( point + cameraTransform.right, false, true );
            var secondPoint = new RulerEndpoint( point - cameraTransform.right, false, true );
            ruler.FirstEndpoint = firstPoint;
            ruler.SecondEndpoint = secondPoint;
        }
    }
}
