/*
 * Turns one controller's trigger into scene clicks, double clicks and a hold-to-teleport gesture,
 * and draws a laser line and reticle from that controller. The owner calls Update and then
 * LateUpdate each frame. Update times clicks and fades the ray toward cyan during a hold.
 * LateUpdate raycasts against the UI first, then the scene, to place the line end and the reticle.
 * The two passes share holdingTriggerForTeleport, which is what makes LateUpdate leave the fade
 * color in place.
 */
using System;
using UnityEngine;
using aux;
using documents;

using MotionInput.RayCast;

public class VRLazer {
    private ViveLazerEndpoint reticleCanvas;
    private LineRenderer lineRenderer;
    private Transform raycastControllerTransform;

    private bool raycastEnabled = false;
    
    /// <summary>
    /// Resetting this to DateTime.Today after a double click makes the elapsed time far exceed 0.4
    /// s, so the next press counts as a new single click instead of another double click.
    /// </summary>
    private DateTime lastClick = DateTime.Today;
    const float doubleClickInterval = 0.4f;
    const float holdForTeleportInterval = 0.6f;
    private bool waitingForDoubleClick = false;

    private bool holdingTriggerForTeleport = false;
    
    /// <summary>
    /// Shared by all instances; when true, scene hits keep the ray blue instead of taking the color
    /// of the hit block.
    /// </summary>
    public static bool BlockColorSet = false;

    private Func<bool> isLazerTriggerDown, isLazerTriggerPressed;

    private readonly RaycasterBase _raycasterUI;
    private readonly RaycasterBase _lazerBlockRaycast;

    public VRLazer(ViveLazerEndpoint reticleCanvas, LineRenderer lineRenderer, Transform raycastControllerTransform, Func<bool> isLazerTriggerDown, Func<bool> isLazerTriggerPressed,
        RaycasterBase raycasterUI = null, RaycasterBase lazerBlockRaycast = null) {
        this.reticleCanvas = reticleCanvas;
        this.lineRenderer = lineRenderer;
        this.raycastControllerTransform = raycastControllerTransform;
        this.isLazerTriggerDown = isLazerTriggerDown;
        this.isLazerTriggerPressed = isLazerTriggerPressed;
        this._raycasterUI = raycasterUI;
        this._lazerBlockRaycast = lazerBlockRaycast;
    }
    public void ToggleRaycast(bool enabled) {
        raycastEnabled = enabled;
    }

    public Ray GetRayFromController() {
        return new Ray(raycastControllerTransform.position,
                      raycastControllerTransform.forward);
    }

    /// <summary>
    /// A press with no pending click fires a single click and starts both the double-click window
    /// and the hold timer. A second press within 0.4 s fires a double click and does not arm the
    /// hold. While the trigger is up, a pending click expires after 0.4 s.
    /// </summary>
    public void Update() {
        if (isLazerTriggerDown()) {
            if (waitingForDoubleClick) {
                if((DateTime.Now - lastClick).TotalSeconds < doubleClickInterval) {
                    lastClick = DateTime.Today;
                    if (Scene.Instance != null) {
                        Scene.Instance.InteractWithSceneDoubleClick(Vector3.zero);
                    }
                } else {
                    if (Scene.Instance != null) {
                        Scene.Instance.InteractWithScene(Vector3.zero);
                    }
                    lastClick = DateTime.Now;
                    holdingTriggerForTeleport = true;
                }
            } else {
                if (Scene.Instance != null) {
                    Scene.Instance.InteractWithScene(Vector3.zero);
                }
                lastClick = DateTime.Now;
                waitingForDoubleClick = true;
                holdingTriggerForTeleport = true;
            }
        } else {
            if (waitingForDoubleClick) {
                if ((DateTime.Now - lastClick).TotalSeconds > doubleClickInterval) waitingForDoubleClick = false;
            }
        }
        // During a hold the ray blends toward cyan by the squared elapsed fraction: at 0.3 s,
        // 0.3/0.6 = 0.5, squared 0.25, so each frame moves a quarter of the way from the current
        // color. At 0.6 s it teleports once along the controller ray. Releasing the trigger or a
        // hit on the block raycaster cancels the hold.
        if (CheckLaser()) {
            if (holdingTriggerForTeleport) {
                float sec = (float)(DateTime.Now - lastClick).TotalSeconds;
                if (sec >= holdForTeleportInterval) {
                    holdingTriggerForTeleport = false;
                    Scene2.TeleportByRay(GetRayFromController());
                } else {
                    float A = sec / holdForTeleportInterval;
                    A *= A;
                    SetRayColor(Color.Lerp(lineRenderer.material.color, Color.cyan, A));
                }
            }
        } else holdingTriggerForTeleport = false;
    }

    public void LateUpdate() {
        lineRenderer.enabled = raycastEnabled;
        reticleCanvas.reticle.enabled = raycastEnabled;
        if(raycastEnabled) {
            if (lineRenderer.enabled) {
                UnityEngine.Ray ray = GetRayFromController();
                //performance optimization:
                if (_raycasterUI && _raycasterUI.Raycast(ray, out RaycastHit hit)) {
                    lineRenderer.SetPosition(0, raycastControllerTransform.position);
                    lineRenderer.SetPosition(1, hit.point);
                    SetRayColor(Color.blue);
                    holdingTriggerForTeleport = false;
                } else {
                    Scene2.HitData hitData;
                    Scene2.GetHit(ray, out hitData);
                    float distToScene = 300f;
                    Color color = Color.blue;
                    Vector3 normal = Vector3.zero;
                    if (hitData != null) {
                        distToScene = hitData.distance;
                        if (!BlockColorSet) color = hitData.color;
                        normal = hitData.normal;
                    }
                    Vector3 endPosition = (raycastControllerTransform.position) + ray.direction * distToScene;
                    lineRenderer.SetPosition(0, raycastControllerTransform.position);
                    lineRenderer.SetPosition(1, endPosition);
                    reticleCanvas.reticleTransform.position = endPosition;
                    // Rotating forward onto the surface normal lays the reticle flat on the hit
                    // surface.
                    if (normal != Vector3.zero) {
                        reticleCanvas.reticleTransform.rotation = Quaternion.FromToRotation(Vector3.forward, normal);
                    } else {
                        reticleCanvas.reticleTransform.rotation = Quaternion.identity;
                    }
                    // Skipping the color here keeps the cyan fade that Update applied this frame.
                    if (!holdingTriggerForTeleport) {
                        SetRayColor(color);
                    }
                }
            }
        }
    }

    /// <summary>
    /// True while the trigger is held and the optional block raycaster is either not set or misses
    /// the controller ray.
    /// </summary>
    private bool CheckLaser() {        
        if(isLazerTriggerPressed()) {
            if(!_lazerBlockRaycast) {
                return true;
            }
            return !_lazerBlockRaycast.Raycast(GetRayFromController(), out RaycastHit _);
        }
        return false;
    }

    /// <summary>
    /// Update's cyan fade starts from the line's material color set here.
    /// </summary>
    private void SetRayColor(Color color) {
        reticleCanvas.reticle.color = color;
        lineRenderer.material.color = color;
    }
}
