// Stand-ins for Unity's Standard Assets the viewer's scene uses: the image effects (SSAO, sun shafts,
// edge detection, antialiasing), the water (tiles with a planar reflection) and the character motor.
// Image effects and water draw nothing here (no GPU); the motor moves its object by the input direction.
using UnityEngine;

public class SSAOEffect : MonoBehaviour { }

public class SunShafts : MonoBehaviour { }

public class AntialiasingAsPostEffect : MonoBehaviour { }

public class EdgeDetectEffectNormals : MonoBehaviour
{
    public enum EdgeDetectMode { TriangleDepthNormals, RobertsCrossDepthNormals, SobelDepth, SobelDepthThin, TriangleLuminance, Sobel = SobelDepth, FastTriangles = TriangleDepthNormals }

    public EdgeDetectMode mode = EdgeDetectMode.SobelDepthThin;
}

public class PlanarReflection : MonoBehaviour { }

public class WaterBase : MonoBehaviour { }

public class WaterTile : MonoBehaviour
{
    public PlanarReflection reflection;
    public WaterBase waterBase;
    public Camera cam;
}

/// <summary>The first-person character motor: each frame it moves its object along inputMoveDirection at the movement's speed.</summary>
public class CharacterMotorAdvanced : MonoBehaviour
{
    [System.Serializable]
    public class CharacterMotorMovement
    {
        public float maxForwardSpeed = 3f;
        public float maxSidewaysSpeed = 2f;
        public float maxBackwardsSpeed = 2f;
        public CollisionFlags collisionFlags;
        public Vector3 velocity;
        public Vector3 frameVelocity = Vector3.zero;
        public Vector3 hitPoint = Vector3.zero;
        public Vector3 lastHitPoint = new Vector3(Mathf.Infinity, 0, 0);
    }

    public CharacterMotorMovement movement = new CharacterMotorMovement();
    public Vector3 inputMoveDirection = Vector3.zero;
    public bool inputJump;

    void Update()
    {
        movement.velocity = inputMoveDirection * movement.maxForwardSpeed;
        transform.position += movement.velocity * Time.deltaTime;
    }
}

/// <summary>A capsule (radius, height, centre) that moves its object; nothing here collides with it.</summary>
public class KinematicController : MonoBehaviour
{
    public float radius = 0.5f;
    public float height = 2f;
    public Vector3 center = Vector3.zero;

    public CollisionFlags Move(Vector3 motion)
    {
        transform.position += motion;
        return CollisionFlags.None;
    }
}
