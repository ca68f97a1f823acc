/// <summary>
/// Scene format versions: Undefined is 0, and the versions count up from 0x10000.
/// </summary>
public enum SceneFormatVersionEnum
{
    Undefined = 0,
    v3 = 0x10000,
    v42 = 0x10001,
    v44 = 0x10002
};
