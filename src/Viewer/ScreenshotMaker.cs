/*
 * Captures the attached camera's view by rendering it into a temporary render texture and copying
 * that back into a Texture2D with ReadPixels. The asynchronous entry points wait for the end of
 * the frame in a coroutine before capturing, while the public ReadPixels and MakeThumb capture at
 * once. Every capture goes through RenderToTarget, which swaps the camera target, the active
 * render texture, the camera's enabled flag and a tone mapper's dK, then restores them all. The
 * results become a JPEG preview handed to the loaded project, or JPEG thumb bytes returned to the
 * caller.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using aux;
using JetBrains.Annotations;

[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(Camera))]
public class ScreenshotMaker : MonoBehaviour
{
	public float quality = 75;
    public float previewQuality = 90;
    /// <summary>
    /// Preview width in pixels; the preview height follows the screenshot's aspect ratio.
    /// </summary>
    public int previewWidth = 128;
    const int DEFAULT_SCREENSHOT_SIZE = 945;

    private Camera targetCamera;

    protected void Awake()
    {
        targetCamera = GetComponent<Camera>();
    }

    public void ReadPixelsAsync(Action<Texture2D> finishAction)
    {
        ReadPixelsAsync(UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, finishAction);
    }
    public void ReadPixelsAsync(int width, int height, Action<Texture2D> finishAction)
    {
        var co = ReadPixels(width, height, finishAction);
        StartCoroutine(co);
    }

    IEnumerator ReadPixels(Action<Texture2D> finishAction)
    {
        yield return StartCoroutine(ReadPixels(UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, finishAction));
    }

    IEnumerator ReadPixels(int width, int height, Action<Texture2D> finishAction)
    {
        // With no callback, or a side under 2 pixels, the coroutine ends without capturing and the
        // callback is not called.
        if (finishAction == null || width < 2 || height < 2)
        { yield break; }

        // Waiting for the end of the frame lets the frame finish rendering before the capture.
        yield return new WaitForEndOfFrame();

        var screenshot = ReadPixels(width, height);
        finishAction(screenshot);
    }

    public Texture2D ReadPixels()
    {
        // The capture size follows the active render texture when one is set, else the native
        // screen.
        int width =  RenderTexture.active != null ? RenderTexture.active.width : UnityHelpers.NativeScreenWidth;
        int height = RenderTexture.active != null ? RenderTexture.active.height : UnityHelpers.NativeScreenHeight;
        
        return ReadPixels(width, height);
    }

    private Texture2D ReadPixels(int width, int height)
    {
        var screenshot = TextureHelper.CreateEmpty("ReadPixels", width, height, TextureFormat.RGB24);
        // When the render fails, the empty texture is destroyed at once and null is returned, so
        // callers must handle a null result.
        if (!ReadPixels(screenshot))
        {
            GameObject.DestroyImmediate(screenshot);
            screenshot = null;
        }

        return screenshot;
    }
    public bool RenderToTarget(RenderTexture texture)
    {
        return RenderToTarget(texture, null);
    }
    private bool RenderToTarget(RenderTexture texture, Action finishAction)
    {
        if (texture == null)
        { return false; }

        bool prevTCENabled = targetCamera.enabled;
        var toneMapper = targetCamera.GetComponent<ToneMapping>();
        // The tone mapper's dK is saved so that the finally block can put it back. The 0.001
        // fallback is never written back, because the restore also checks for a tone mapper.
        float prevExp = toneMapper != null ? toneMapper.dK : 0.001f;
        var oldRT = RenderTexture.active;
        var oldCamTarget = targetCamera.targetTexture;
        try
        {
            targetCamera.enabled = true;
            if (toneMapper != null)
            {
                toneMapper.dK = 1f;
            }

            // The texture is both active and the camera target, so a ReadPixels inside
            // finishAction reads the image that was just rendered.
            RenderTexture.active = texture;
            targetCamera.targetTexture = texture;
            targetCamera.Render();

            // finishAction runs before the finally block, while the texture is still active.
            if (finishAction != null)
            { finishAction(); }

            return true;
        }
        catch(Exception ex)
        {
            // Any exception, including one from finishAction, is logged and reported as false, and
            // the finally block still restores the camera state.
            DebugConsole.LogError("{0}", ex);
            return false;
        }
        finally
        {
            // Puts back the camera target, the active texture and the enabled flag, then
            // recalculates the aspect from the current target.
            targetCamera.targetTexture = oldCamTarget;
            RenderTexture.active = oldRT;
            targetCamera.enabled = prevTCENabled;
            targetCamera.ResetAspect();

            if (toneMapper != null)
            {
                toneMapper.dK = prevExp;
            }
        }
    }
    /// <summary>
    /// Read pixels result into target texture, which dimensions might differ from the camera target size
    /// </summary>
    bool ReadPixels(Texture2D texture)
    {
        if (texture == null)
        { return false; }

        Action action = delegate
        {
            // Inside RenderToTarget the active texture is rt, which is made at the texture's own
            // size, so this rectangle covers the whole target texture.
            int width =  RenderTexture.active != null ? RenderTexture.active.width : UnityHelpers.NativeScreenWidth;
            int height = RenderTexture.active != null ? RenderTexture.active.height : UnityHelpers.NativeScreenHeight;
            texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            texture.filterMode = FilterMode.Point;
            texture.Apply(false, false);
        };

        var rt = TextureHelper.GetRenderTexture("ScreenshotMaker RT", true, texture.width, texture.height);
        var ok = RenderToTarget(rt, action);
        // The render texture is released whether or not the render succeeded.
        TextureHelper.ReleaseRenderTexture(rt);

        return ok;
    }

    private IEnumerator MakeScreenshot(string name)
    {
        yield return new WaitForEndOfFrame();

        var screenshot = ReadPixels();
        if (screenshot == null)
        { yield break; }

        Singleton<AudioPlayer>.Instance.PlayScreenShot();
        // Example: a 1920x1080 screenshot with previewWidth 128 gives a 128 x 72 preview
        // (128*1080/1920 in integer math).
        var preview = TextureOperations.CropAndResize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);

        yield return new WaitForEndOfFrame();
        TextureHelper.DestroyTexture(preview);

        yield return new WaitForEndOfFrame();
        TextureHelper.DestroyTexture(screenshot);
    }

    public void SaveScreenshot(string name)
    {
        if (string.IsNullOrEmpty(name))
        { return; }

        var project = LoadedProject.Instance;
        if (project == null)
        { return; }

        StartCoroutine(MakeScreenshot(name));
    }

    public void UpdatePreview()
    {
        if (LoadedProject.Instance == null)
        { return; }

        StartCoroutine(MakeProjectPreview());
    }

    IEnumerator MakeProjectPreview()
    {
        // The end-of-frame wait that follows lets the frame render with the markers switched
        // before the capture; they are switched back at the end.
        Singleton<Markers2>.Instance.ToogleMarkersForHomeViewpointScreenShot(true);
        yield return new WaitForEndOfFrame();

        var screenshot = ReadPixels();
        if (screenshot == null)
        { yield break; }

        var preview = TextureOperations.CropAndResize(screenshot, previewWidth, previewWidth * screenshot.height / screenshot.width);
        yield return new WaitForEndOfFrame();
        TextureHelper.DestroyTexture(screenshot);

        // The JPEG bytes are wrapped in a stream before the preview texture is destroyed.
        MemoryStream stream = new MemoryStream(preview.EncodeToJPG());
        TextureHelper.DestroyTexture(preview);

        // Тут именно присвоение, сборушик мусора не убивает один из инстансов потенциально, т.к. в основном потоке они одинковые
        var project = LoadedProject.Instance;
        if (project != null)
        {
            project.Prj4_UpdateTrumb(stream, "image/jpeg", true);
        }
        Singleton<Markers2>.Instance.ToogleMarkersForHomeViewpointScreenShot(false);
    }

    public byte[] MakeThumb()
    {
        int width, height;
        ThumbSizes(out width, out height);
        // Captures immediately at thumb size, without waiting for the end of the frame.
        var screenshot = ReadPixels(width, height);
        byte[] bytes = screenshot.EncodeToJPG();
        TextureHelper.DestroyTexture(screenshot);
        return bytes;
    }

    /// <summary>
    /// One side is fixed at 256, chosen by the native screen orientation, and the other comes from
    /// the camera aspect, truncated. For example, landscape with aspect 1.6 gives 256 x 160, and
    /// portrait with aspect 0.5 gives 128 x 256.
    /// </summary>
    public void ThumbSizes(out int width, out int height)
    {
        if (UnityHelpers.NativeScreenWidth > UnityHelpers.NativeScreenHeight)
        {
            width = 256;
            height = (int)(width / targetCamera.aspect);
        }
        else
        {
            height = 256;
            width = (int)(targetCamera.aspect * height);
        }
    }
}
