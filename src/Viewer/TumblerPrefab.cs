using UnityEngine;
using ui6;

/// <summary>
/// Prefab of a tumbler row for presenter lists: the row height and its tumbler.
/// </summary>
public class TumblerPrefab : BaseViewIGUI
{
    [SerializeField]
    public float height;

    [SerializeField]
    public Tumbler tumbler;
}
