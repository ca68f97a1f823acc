using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Простая связка канваса и прицела под лучом Vive-контроллера
/// </summary>
public class ViveLazerEndpoint : MonoBehaviour
{
  /// <summary>
  /// VRLazer uses reticle and reticleTransform; it never touches canvas.
  /// </summary>
  public Canvas canvas;
  public Image reticle;
  public Transform reticleTransform;
}
