/*
 * Takes a photo for the caller and reports success and texture through one callback. On iOS and
 * Android a coroutine first captures a scene screenshot, then reserves memory and waits for it,
 * takes the photo, releases the reservation, reports the result and finally clears the screenshot;
 * on other platforms the photo is taken directly. photoTakingWithMemoryReserveInProgress rejects
 * overlapping requests while the reserve is held. The photo comes from WebCameraPhotoTaker, and
 * only when a camera exists and useCamera is set.
 */
using System;
using System.Collections;
using aux;
using input2;
using UnityEngine;

public class PhotoTaker : MonoBehaviour
{
    private const float WAIT_FOR_MEMORY_IN_SEC = 2f;
    private const float WAIT_FOR_SCREENSHOT_IN_SEC = 0.5f;
    private const float WAIT_FOR_SCENE_TO_LOAD_IN_SEC = 0.7f;
    
	public void TakePhoto(Action<bool, Texture2D> onFinish, bool useCamera)
    {
        DebugLog("TakePhotoReserveMemory");
        
        // A second request during the reserve phase fails at once instead of being queued.
        if (photoTakingWithMemoryReserveInProgress)
        {
            DebugLog("photo routine is already running, return null");
            onFinish(false, null);
            return;
        }

        if (GlobalObservers.Is_iOS.Value || GlobalObservers.Is_Android.Value)
        {
            // The in-progress flag is cleared before the routine's final wait, so a call can
            // arrive while the old routine still has its screenshot cleanup pending; that routine
            // is stopped here and its ClearScreenShotTop is skipped.
            if (takingPhotoRoutine != null)
            {
                StopCoroutine(takingPhotoRoutine);
                takingPhotoRoutine = null;
            }

            takingPhotoRoutine = StartCoroutine(ReserveMemoryAndMakeScreenshot(onFinish, useCamera));
        }
        else
        {
            InnerTakePhoto((res, tex) =>
            {
                onFinish(res, tex);
            }, useCamera);
        }
    }
	
    private IEnumerator ReserveMemoryAndMakeScreenshot(Action<bool, Texture2D> onInnerFinish, bool useCamera)
    {
        bool result = false;
        Texture2D photo = null;
        
        // The disposer resets the in-progress flag when the using block ends, which is before the
        // result is delivered and before the final wait.
        using (new ActionDisposer(() => { photoTakingWithMemoryReserveInProgress = false; }))
        {
            photoTakingWithMemoryReserveInProgress = true;

            yield return MakeSceneScreenshot();
            
            // Requests a reservation through MemReserve.RequestMB and wraps it so it can be
            // released once the photo is done.
            var memReserve = SceneBuilder.MemReserve.RequestMB(4096, m => {});
            var photoProcess = new PhotoMemoryHolder(memReserve);

            yield return WaitForMemoryReserve(photoProcess);
            
            bool waitingForPhoto = true;
            
            Action <bool, Texture2D> 
                callback = (res, tex) =>
            {
                waitingForPhoto = false;
                result = res;
                photo = tex;
            };
            
            InnerTakePhoto(callback, useCamera);

            // InnerTakePhoto may answer at once or only after the camera window closes, so the
            // coroutine polls every frame until the callback has run.
            while (waitingForPhoto)
            {
                yield return null;
            }

            yield return new WaitForSeconds(0.2f);
            photoProcess.Dispose();
        }

        yield return null;
        
        // Called outside the using block, so the flag is already cleared and a new request could
        // start from inside this callback.
        onInnerFinish(result, photo);

        yield return new WaitForSeconds(WAIT_FOR_SCENE_TO_LOAD_IN_SEC);

        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.ClearScreenShotTop();
        }
        
        DebugLog("clear screenshot");
    }

    private IEnumerator MakeSceneScreenshot()
    {
        if (SceneBuilder.Instance != null)
        {
            SceneBuilder.Instance.MakeScreenshotTop(out bool makingScreenshotInitialized);

            if (makingScreenshotInitialized)
            {
                yield return null;

                // The frame already waited counts against the 0.5 s budget; at 60 fps about 29
                // more frames are polled before giving up.
                float timeLeft = WAIT_FOR_SCREENSHOT_IN_SEC - Time.deltaTime;
                // wait at least one frame for screenshot taken

                while (timeLeft >= 0 && SceneBuilder.Instance != null && !SceneBuilder.Instance.IsScreenShotExist())
                {
                    timeLeft -= Time.deltaTime;
                    yield return null;
                }

                if (SceneBuilder.Instance != null)
                {
                    if (!SceneBuilder.Instance.IsScreenShotExist())
                    {
                        DebugLog(string.Format("waited for {0:F} seconds, screenshot still not ready", WAIT_FOR_SCREENSHOT_IN_SEC));
                    }
                    else
                    {
                        DebugLog(string.Format("waited for {0:F} seconds, screenshot taken", (WAIT_FOR_SCREENSHOT_IN_SEC - timeLeft)));
                    }
                }
                else
                {
                    DebugLog("scene unloaded");
                }
            }
            else
            {
                DebugLog("screenshot not avaliable");
            }
        }
    }

    private IEnumerator WaitForMemoryReserve(PhotoMemoryHolder photoProcess)
    {
        float timeLeft = WAIT_FOR_MEMORY_IN_SEC;
        // Gives up after 2 s, and the caller goes on to take the photo even if the reservation is
        // not ready.
        while (timeLeft >= 0 && !photoProcess.memReserve.Ready)
        {
            timeLeft -= Time.deltaTime;
            yield return null;
        }

        if (!photoProcess.memReserve.Ready)
        {
            DebugLog(string.Format("waited for {0:F} seconds, taking photo anyway", WAIT_FOR_MEMORY_IN_SEC));
        }
        else
        {
            DebugLog(string.Format("waited for {0:F} seconds, memory reserved", (WAIT_FOR_MEMORY_IN_SEC - timeLeft)));
        }
    }

    public class PhotoMemoryHolder : IDisposable
    {
        public SceneBuilder.MemReserve memReserve { get; private set; }
        
        public PhotoMemoryHolder(SceneBuilder.MemReserve memReserve)
        {
            this.memReserve = memReserve;
        }
        
        /// <summary>
        /// Releases the reservation once and nulls it, so later calls and the finalizer do nothing.
        /// </summary>
        public void Dispose()
        {
            if (memReserve != null)
            {
                memReserve.Dispose();
                memReserve = null;
            }
        }

        ~PhotoMemoryHolder()
        {
            Dispose();
        }
    }

    private bool photoTakingWithMemoryReserveInProgress = false;
    private bool logging = false;

    private void DebugLog(string str)
    {
        if (logging)
        {
            Debug.LogWarning(str);
        }
    }
	
    private void InnerTakePhoto(Action<bool, Texture2D> onFinish, bool useCamera)
    {
        Debug.Log("TakePhoto");

        // The non-short-circuit & still calls HasCamera when useCamera is false; the camera window
        // opens only when both are true.
        if (HasCamera() & useCamera)
        {
            Singleton<WebCameraPhotoTaker>.Instance.Open(onFinish);
            return;
        }
        
        onFinish(false, null);
    }
    
    public static bool HasCamera()
    {
        return WebCamTexture.devices.Length > 0;
    }

    private Coroutine takingPhotoRoutine = null;
}
