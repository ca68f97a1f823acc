using System;

public partial class SceneBuilder
{
    /// <summary>The first active loaded object of the type (the builders are no components, so they ask the engine).</summary>
    protected static UnityEngine.Object FindObjectOfType(Type type)
    {
        return UnityEngine.Object.FindObjectOfType(type);
    }
}
