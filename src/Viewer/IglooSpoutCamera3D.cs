using UnityEngine;

/// <summary>
/// The camera rig that renders the 3D view for an Igloo dome and shares its image through Spout
/// (the dome's projection software takes it from there).
/// </summary>
public class IglooSpoutCamera3D : MonoBehaviour
{
}
