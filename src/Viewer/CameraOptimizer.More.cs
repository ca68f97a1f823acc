public partial class CameraOptimizer
{
    /// <summary>The scene's optimizer of the 3D camera (Markers2 takes its camera while none is the 3D one).</summary>
    public static CameraOptimizer Instance { get { return aux.Singleton<CameraOptimizer>.Instance; } }
}
