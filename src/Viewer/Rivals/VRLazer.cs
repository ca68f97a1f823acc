/*
 * Drives a VR controller laser from two trigger delegates. Update tells single clicks from double
 * clicks within 0.4 s, and teleports the camera to the ray hit when the trigger is held 0.6 s
 * after a single click. LateUpdate then draws the line and reticle at the hit. Both methods share
 * lastClick and the waiting and holding flags, so the hold colour gradient relies on Update
 * running before LateUpdate. ToggleRaycast gates only the drawing; clicks and teleport still run
 * while it is off.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using aux;

/// <summary>
/// Луч Vive контроллера и его взаимодействие со сценой
/// </summary>
public class VRLazer 
{
    private ViveLazerEndpoint reticleCanvas;
    private LineRenderer lineRenderer;
    private Transform raycastControllerTransform;
    private bool raycastEnabled;

    /// <summary>
    /// In seconds: a press within 0.4 s of a single click is a double click, and holding 0.6 s
    /// after a single click teleports.
    /// </summary>
    private const float doubleClickInterval = 0.4f;
    private const float holdForTeleportInterval = 0.6f;
    private bool waitingForDoubleClick;
    private bool holdingTriggerForTeleport;
    /// <summary>
    /// Time of the last single click; it is set to midnight today at start and after a double
    /// click, so the next press falls outside the 0.4 s window.
    /// </summary>
    private DateTime lastClick = DateTime.Today;

    private Func<bool> isLazerTriggerDown;
    private Func<bool> isLazerTriggerPressed;

    public VRLazer(ViveLazerEndpoint reticleCanvas, 
                   LineRenderer lineRenderer,
                   Transform raycastControllerTransform,
                   Func<bool> isLazerTriggerDown,
                   Func<bool> isLazerTriggerPressed)
    {
        this.reticleCanvas = reticleCanvas;
        this.lineRenderer = lineRenderer;
        this.raycastControllerTransform = raycastControllerTransform;
        this.isLazerTriggerDown = isLazerTriggerDown;
        this.isLazerTriggerPressed = isLazerTriggerPressed;
    }

    public void ToggleRaycast(bool enabled)
    {
        raycastEnabled = enabled;
    }

    public Ray GetRayFromController()
    {
        var ray = new Ray(this.raycastControllerTransform.position, this.raycastControllerTransform.forward);

        return ray;
    }

    public void Update()
    {
        if (isLazerTriggerDown())
        {
            // A press 0.3 s after a single click is a double click; at 0.5 s it is another single
            // click that restarts the timer.
            if (waitingForDoubleClick && (DateTime.Now - this.lastClick).TotalSeconds < doubleClickInterval)
            {
                // double click
                lastClick = DateTime.Today;

                if (Singleton<Scene>.Instance != null)
                    Singleton<Scene>.Instance.InteractWithSceneDoubleClick(Vector3.zero);
            }
            else
            {
                // single click
                if (Singleton<Scene>.Instance != null)
                    Singleton<Scene>.Instance.InteractWithScene(Vector3.zero);

                lastClick = DateTime.Now;
                waitingForDoubleClick = true;
                // Only a single click arms the teleport hold; releasing the trigger clears it in
                // the final else.
                holdingTriggerForTeleport = true;
            }
        }
        else if (waitingForDoubleClick)
        {
            // detect double click interval reset
            var dif = DateTime.Now - this.lastClick;
            // Once 0.4 s pass without a press, the double-click window closes.
            if (dif.TotalSeconds > doubleClickInterval)
            {
                waitingForDoubleClick = false;
            }
        }
        
        if (isLazerTriggerPressed())
        {
            // teleport to to hit point
            if (holdingTriggerForTeleport)
            {
                #region Teleport
                var holdigTime = (float)(DateTime.Now - lastClick).TotalSeconds;

                if (holdigTime >= holdForTeleportInterval)
                {
                    // Cleared first so one hold teleports at most once, even when nothing is hit.
                    holdingTriggerForTeleport = false;


                    var ray = GetRayFromController();

                    if (SceneBuilder2.Instance != null)
                    {
                        SceneBuilder2.RaycastHitObj hit;

                        // Falls back to Scene.RaycastClash when the SceneBuilder2 raycast misses;
                        // either call fills hit.
                        if (SceneBuilder2.Instance.Raycast(ray, out hit) || Scene.RaycastClash(ray, out hit) != null)
                        {
                            var normal = hit.normal;
                            if (hit.backface)
                                normal = -normal;

                            // Offsets the eye along the normal, flipped for back faces: a floor
                            // hit at y 0 with normal up and CameraHeight 1.7 gives y 1.7, keeping
                            // the current view direction.
                            var pos = hit.point + normal * Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

                            UnityHelpers.SetCameraTransformation(pos, UnityHelpers.Camera3d.transform.forward, Vector3.up);
                        }
                    }
                }
                else
                {
                    // recolor ray to gradient
                    var t = holdigTime / holdForTeleportInterval;
                    // Squaring eases in: t is 0.25 at 0.3 s and 0.81 at 0.54 s. The lerp starts
                    // from the current colour, so the shift toward cyan compounds frame by frame.
                    t = t * t;
                    this.SetRayColor(Color.Lerp(this.lineRenderer.material.color, Color.cyan, t));
                }
                #endregion
            }
        }
        else
        {
            this.holdingTriggerForTeleport = false;
        }
    } // Update()

  public void LateUpdate()
    {
        // Visibility follows raycastEnabled every frame, before the early return.
        this.lineRenderer.enabled = raycastEnabled;
        this.reticleCanvas.reticle.enabled = raycastEnabled;

        if (!raycastEnabled)
            return;

        if (this.lineRenderer.enabled)
        {
            // physical raycast
            var ray = GetRayFromController();
            {
                Scene2.HitData hitData; Scene2.GetHit(ray, out hitData);
                // Without a hit, the line runs 300 units, blue, and the reticle is left unrotated.
                var dist = 300f;
                var color = Color.blue;
                var normal = Vector3.zero;

                if (hitData != null)
                {
                    dist = hitData.distance;
                    color = hitData.color;
                    normal = hitData.normal;
                }

                var hitPos = this.raycastControllerTransform.position + ray.direction * dist;

                // ray line
                this.lineRenderer.SetPosition(0, this.raycastControllerTransform.position);
                this.lineRenderer.SetPosition(1, hitPos);

                // reticle canvas
                this.reticleCanvas.reticleTransform.position = hitPos;
                // Turns the reticle's forward axis onto the hit normal so it lies flat on the
                // surface.
                if (normal != Vector3.zero)
                    this.reticleCanvas.reticleTransform.rotation = Quaternion.FromToRotation(Vector3.forward, normal);
                else
                    this.reticleCanvas.reticleTransform.rotation = Quaternion.identity;

                // During a teleport hold the hit colour is not applied, which leaves Update's cyan
                // gradient in place.
                if (!this.holdingTriggerForTeleport)
                    this.SetRayColor(color);
            }
        }
    } // LateUpdate()

    private void SetRayColor(Color color)
    {
        this.reticleCanvas.reticle.color = color;
        this.lineRenderer.material.color = color;
    }
}
