/*
 * Queues (file path, track) jobs and drains them in one coroutine. AddMovie2Export enqueues a job
 * and starts Run only when no coroutine is running. Run feeds each job's Export step by step
 * through itself and counts the outcomes. Export borrows the camera and restores it afterwards.
 * The stopRequested flag, set by StopExport, is checked by both Run and Export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Writes recorded tracks to video files, one after the other: for every frame of the track the
/// export camera takes the frame's pose and field of view, renders, and the picture goes to the
/// encoder (AVIMaker, with the track's sound when it has one). OnStartExportMovie fires when the
/// queue starts, OnExportProgressChange after each frame, OnEndExportMovie when the queue is done
/// (no error, movies written, movies failed). StopExport drops the rest.
/// </summary>
public class VideoTrackExporter : MonoBehaviour
{
    [SerializeField] private Camera exportCamera = null;
    [SerializeField] private int width = 1280;
    [SerializeField] private int height = 720;
    [SerializeField] private int bitRate = 4000000;

    /// <summary>
    /// Filled by AddMovie2Export and emptied by Run. A job added while Run is working is picked up
    /// by the same run, because Run loops until the queue is empty.
    /// </summary>
    private readonly Queue<KeyValuePair<string, TrackingModel>> queue = new Queue<KeyValuePair<string, TrackingModel>>();
    private Coroutine running;
    private bool stopRequested;

    public static VideoTrackExporter Instance { get { return aux.Singleton<VideoTrackExporter>.Instance; } }

    public event Action OnStartExportMovie;
    public event Action<bool, int, int> OnEndExportMovie;
    public event Action<TrackingModel, float> OnExportProgressChange;

    public bool IsExporting { get { return running != null; } }

    public void AddMovie2Export(string path, TrackingModel model)
    {
        if (string.IsNullOrEmpty(path) || model == null)
            return;
        queue.Enqueue(new KeyValuePair<string, TrackingModel>(path, model));
        if (running == null)
            running = StartCoroutine(Run());
    }

    public void StopExport()
    {
        // A stop while idle has no lasting effect, because Run clears the flag when it starts.
        stopRequested = true;
        queue.Clear();
    }

    private IEnumerator Run()
    {
        stopRequested = false;
        int written = 0, failed = 0;
        if (OnStartExportMovie != null)
            OnStartExportMovie();
        while (queue.Count > 0 && !stopRequested)
        {
            var job = queue.Dequeue();
            bool ok = true;
            // Iterator methods cannot take out parameters, so Export reports its outcome through
            // this callback, which sets ok.
            var export = Export(job.Key, job.Value, result => ok = result);
            // Export's yields are passed through one by one, so each rendered frame takes one game
            // frame.
            while (export.MoveNext())
                yield return export.Current;
            // A job interrupted by StopExport counts as failed, even if its frames were written.
            if (ok && !stopRequested)
                written++;
            else
                failed++;
        }
        // Cleared before OnEndExportMovie fires, so a handler that adds a movie starts a new run.
        running = null;
        if (OnEndExportMovie != null)
            OnEndExportMovie(failed == 0 && !stopRequested, written, failed);
    }

    private IEnumerator Export(string path, TrackingModel model, Action<bool> result)
    {
        var camera = exportCamera != null ? exportCamera : Camera.main;
        var frames = model.GetFrames();
        // A missing camera or an empty track fails the job, but progress still reaches 1.
        if (camera == null || frames == null || frames.Count == 0)
        {
            result(false);
            Progress(model, 1f);
            yield break;
        }
        var maker = new AVIMaker(width, height, bitRate, path, model.SoundFilePath);
        if (!maker.Init())
        {
            result(false);
            Progress(model, 1f);
            yield break;
        }

        var target = RenderTexture.GetTemporary(width, height, 24);
        var picture = new Texture2D(width, height, TextureFormat.RGB24, false);
        // The camera's target, pose and field of view are saved so that the finally block can
        // restore them, whether the loop finishes, breaks or throws.
        var previousTarget = camera.targetTexture;
        var previousPosition = camera.transform.position;
        var previousRotation = camera.transform.rotation;
        var previousFov = camera.fieldOfView;
        bool ok = true;
        try
        {
            for (int i = 0; i < frames.Count && !stopRequested; i++)
            {
                var frame = frames[i];
                camera.transform.position = frame.position;
                camera.transform.rotation = frame.rotation;
                // A field of view of zero or less keeps the camera's current one.
                if (frame.fov > 0f)
                    camera.fieldOfView = frame.fov;
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels reads from RenderTexture.active, so the target is made active briefly
                // and the previous one is put back.
                var active = RenderTexture.active;
                RenderTexture.active = target;
                picture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                picture.Apply();
                RenderTexture.active = active;
                if (!maker.AddFrame(picture.GetRawTextureData()))
                {
                    ok = false;
                    break;
                }
                // For example, with 200 frames this reports 0.005 after the first frame and 1
                // after the last.
                Progress(model, (i + 1f) / frames.Count);
                yield return null;
            }
        }
        finally
        {
            maker.CloseAvi();
            camera.targetTexture = previousTarget;
            camera.transform.position = previousPosition;
            camera.transform.rotation = previousRotation;
            camera.fieldOfView = previousFov;
            RenderTexture.ReleaseTemporary(target);
            Destroy(picture);
        }
        result(ok && !stopRequested);
        Progress(model, 1f);
    }

    private void Progress(TrackingModel model, float progress)
    {
        if (OnExportProgressChange != null)
            OnExportProgressChange(model, progress);
    }
}
