public partial class SceneBuilder
{
    /// <summary>A scene object as the rest of the viewer holds it: a handle the scene builders resolve.</summary>
    public interface Obj
    {
    }
}
