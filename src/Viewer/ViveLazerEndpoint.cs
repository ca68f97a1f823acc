/*
 * Holds scene references to the laser reticle's canvas, image and transform.
 */
using UnityEngine;
using UnityEngine.UI;

public class ViveLazerEndpoint : MonoBehaviour {

    public Canvas canvas;
    public Image reticle;
    public Transform reticleTransform;
}
