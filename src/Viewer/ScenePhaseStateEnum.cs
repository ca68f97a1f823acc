/// <summary>
/// Scene phase state; Normal is 0, so a default value is Normal.
/// </summary>
public enum ScenePhaseStateEnum
{
    /// <summary>通常</summary>
    Normal = 0,
    /// <summary>フェーズ除外</summary>
    Deactivate = 1,
}
