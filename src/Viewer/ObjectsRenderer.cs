/*
 * Drives this camera's per-frame rendering through a native scene builder and puts the result on
 * screen. Before culling, it asks SceneBuilder to render for this camera. In OnRenderImage, it
 * swaps in the builder's render texture when one is ready and blits it, either directly or through
 * a debug material that shows depth, normals or both. It then fires a native render-thread event.
 * Many rendering-setting changes, and a render texture that is not yet created, all route to
 * DisableScreenShortRequest.
 */
using aux;
using model;
using settings;
using System;
using System.Runtime.InteropServices;
using UnityEngine;

public class ObjectsRenderer : MonoBehaviour
{
    /// <summary>
    /// Cached in Start from the Camera on this GameObject and handed to renderScene every frame.
    /// </summary>
    private Camera renderCamera;
    /// <summary>
    /// Set in the Inspector and cycled at runtime by OnGUI; Depth, Normals and DepthNormals send 0,
    /// 1 and 2 to the shader.
    /// </summary>
    private enum VisualizationMode
    {
        Color,
        Depth,
        Normals,
        DepthNormals
    }

    [SerializeField]
    VisualizationMode visualizationMode;
    [SerializeField]
    private Material _depthNormalVisualizerMaterial;

    void Start()
    {
        SettingsService.Instance.CurrentSettings.OverallQualityChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.HDRChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.SSAOChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.IsToneMappingActivated.OnChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.SunShaftsChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.GlassReflectionChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.FogChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.FOVChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.VisibilityDistanceChanged += delegate { DisableScreenShortRequest(); };
        SettingsService.Instance.CurrentSettings.CameraHeightChanged += delegate { DisableScreenShortRequest(); };
        // This handler is passed as a method group rather than wrapped in a delegate, so the
        // event's delegate type must take no parameters.
        SettingsService.Instance.CurrentSettings.OnPointCloudSizeWasChanged += DisableScreenShortRequest;
        renderCamera = GetComponent<Camera>();
    }

    /// <summary>
    /// Runs before this camera culls, so the native scene is rendered for the current camera state
    /// each frame; it is skipped until a SceneBuilder exists.
    /// </summary>
    private void OnPreCull()
    {
        if (SceneBuilder.Instance == null) return;
        SceneBuilder.Instance.renderScene(renderCamera, null);
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // Unity's bool check on RenderImage is false for null or destroyed textures. A created
        // texture replaces the camera's own image as the blit source; an uncreated one keeps the
        // camera image and triggers the disable request.
        if (SceneBuilder.Instance != null && (SceneBuilder.Instance.IsOpened) && SceneBuilder.Instance.RenderImage)
        {
            if (SceneBuilder.Instance.RenderImage.IsCreated())
            {
                source = SceneBuilder.Instance.RenderImage;
            }
            else
            {
                DisableScreenShortRequest();
            }
        }
        // Without the visualizer material every mode falls back to a plain copy, so the screen
        // still receives an image.
        switch (visualizationMode)
        {
            case VisualizationMode.Depth:
                if (_depthNormalVisualizerMaterial != null)
                {
                    _depthNormalVisualizerMaterial.SetFloat("_visualizationMode", 0);
                    Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
                }
                else
                {
                    Graphics.Blit(source, destination);
                }
                break;
            case VisualizationMode.Normals:
                if (_depthNormalVisualizerMaterial != null)
                {
                    _depthNormalVisualizerMaterial.SetFloat("_visualizationMode", 1);
                    Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
                }
                else
                {
                    Graphics.Blit(source, destination);
                }
                break;
            case VisualizationMode.DepthNormals:
                if (_depthNormalVisualizerMaterial != null)
                {
                    _depthNormalVisualizerMaterial.SetFloat("_visualizationMode", 2);
                    Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
                }
                else
                {
                    Graphics.Blit(source, destination);
                }
                break;
            default:
                Graphics.Blit(source, destination);
                break;
        }
        // Event id 0 reaches the native function on the render thread, after this frame's blit has
        // been queued.
        GL.IssuePluginEvent(SceneBuilder_GetRenderEventFunc(), 0);

    }

    /// <summary>
    /// Does nothing when no scene is open or while InScreenShotSetting is true, so the many event
    /// handlers can call it freely.
    /// </summary>
    private void DisableScreenShortRequest()
    {
        if (SceneBuilder.Instance != null && (SceneBuilder.Instance.IsOpened) && !SceneBuilder.Instance.InScreenShotSetting)
        {
            DisableScreenshot.Call();
        }
    }

    void OnGUI()
    {
        if (Event.current == null) return;
        // Only a KeyDown of V with both Shift and Control held counts; each press advances one
        // step and DepthNormals wraps back to Color.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.V && Event.current.modifiers.Has(EventModifiers.Shift) && Event.current.modifiers.Has(EventModifiers.Control))
        {
            if (visualizationMode == VisualizationMode.Color)
            {
                visualizationMode = VisualizationMode.Depth;
            }
            else if (visualizationMode == VisualizationMode.Depth)
            {
                visualizationMode = VisualizationMode.Normals;
            }
            else if (visualizationMode == VisualizationMode.Normals)
            {
                visualizationMode = VisualizationMode.DepthNormals;
            }
            else if (visualizationMode == VisualizationMode.DepthNormals)
            {
                visualizationMode = VisualizationMode.Color;
            }
        }
    }


    #region IMPORT

    /// <summary>
    /// Resolved from the native StreamVIM library; returns the function pointer that
    /// GL.IssuePluginEvent needs.
    /// </summary>
    [DllImport("StreamVIM", EntryPoint = "SceneBuilder_GetRenderEventFunc")]
    private static extern IntPtr SceneBuilder_GetRenderEventFunc();


    #endregion
}
