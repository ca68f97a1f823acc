/*
 * Each constructor stores a request that fetches one kind of document and answers with a result
 * and a local file path. Load runs that request once, with HandleLoaded as its answer, which opens
 * the file or traces an error and then calls Finish. Finish is reached from HandleLoaded or
 * Terminate. It acts only the first time, so an answer that arrives after Terminate is ignored.
 */
using System;
using System.IO;
using amazon.lib;
using aux;
using loader;
using UnityEngine;

/// <summary>
/// Fetches one document to a local file (an issue attachment, a document service link or file) and
/// opens it in the system's viewer for its type. Load starts it once; Terminate drops it. OnFinished
/// is raised once either way; OnChanged when the shown state changes.
/// </summary>
public class LoadingProcess
{
    /// <summary>
    /// Set by the constructor and called only once, from Load, with HandleLoaded as the callback.
    /// </summary>
    readonly Action<Action<ResultInfo, string>> request;
    /// <summary>
    /// Only the attachment request sets this, so Terminate can ask to cancel the transfer for
    /// attachments only. For links and files, Terminate just finishes.
    /// </summary>
    ralveto.ProgressAsync progress;
    bool started;
    bool finished;

    public string DocumentName { get; private set; }
    public bool IsLoading { get; private set; }

    public event Action OnChanged;
    public event Action OnFinished;

    public LoadingProcess(vim.Marker.AttachmentComment comment)
    {
        DocumentName = comment.Filename;
        request = answer =>
        {
            var marker = AttachmentsStorage.Instance.GetMarker(comment);
            if (marker == null)
            {
                answer(new ResultInfo(Result.NotFound, "The issue of the attachment is not loaded"), null);
                return;
            }
            progress = new ralveto.ProgressAsync(p => { }, false);
            vim.Marker.api.RequestAttachment(marker, comment, false, answer, false, progress);
        };
    }

    public LoadingProcess(vim.Marker.ZENROVEXLink link)
    {
        DocumentName = link.Name;
        request = answer =>
        {
            var cde = ZenrovexHelper.CDEs.Find(x => x.nn.Provider() == link.Provider);
            // A null nn means no connected document service matches the link's provider.
            if (cde.nn == null)
            {
                answer(new ResultInfo(Result.NotFound, "No connection to " + link.Provider), null);
                return;
            }
            // Only the result and the path are passed on; the version details are dropped.
            cde.nn.RequestLinkDownload(LoadedProject.Instance, link, (res, path, version, versionNumber, ext) => answer(res, path));
        };
    }

    public LoadingProcess(IZenrovexFile file)
    {
        DocumentName = file.Name;
        request = answer =>
        {
            file.GetNewLoader().Load(result =>
            {
                FileLoadResult? info = null;
                // A null load result counts as UNKNOWN_ERROR. Success also needs file info, or the
                // path would be missing.
                var state = result != null ? result.GetResult(out info) : ZenrovexResult.UNKNOWN_ERROR;
                if (state == ZenrovexResult.SUCCESS && info.HasValue)
                {
                    answer(ResultInfo.Ok, info.Value.path);
                }
                else
                {
                    answer(new ResultInfo(Result.Unexpected, result != null ? result.GetExtraErrorText() : state.ToString()), null);
                }
            });
        };
    }

    /// <summary>Starts the fetch (once).</summary>
    public void Load()
    {
        // A process that was terminated before it loaded can't be started again.
        if (started || finished)
        {
            return;
        }
        started = true;
        IsLoading = true;
        OnChanged?.Invoke();
        request(HandleLoaded);
    }

    /// <summary>Stops waiting: a late answer is dropped and the process finishes now.</summary>
    public void Terminate()
    {
        if (progress != null)
        {
            progress.CancelRequest();
        }
        Finish();
    }

    void HandleLoaded(ResultInfo result, string path)
    {
        // A late answer after Terminate or an earlier answer is dropped, and nothing is opened.
        if (finished)
        {
            return;
        }
        if (result.IsOk && !string.IsNullOrEmpty(path) && File.Exists(path))
        {
            // The path is made absolute and turned into a file URI, so the system viewer for its
            // type opens it.
            Application.OpenURL(new Uri(Path.GetFullPath(path)).AbsoluteUri);
        }
        else
        {
            // When the result carries no text, the error names the document instead.
            Trace.Error(string.Format("{0}: {1}", UserText.UnknownError, string.IsNullOrEmpty(result.info) ? DocumentName : result.info));
        }
        Finish();
    }

    void Finish()
    {
        if (finished)
        {
            return;
        }
        // Set before the events are raised, so a handler that calls Terminate again does nothing.
        finished = true;
        IsLoading = false;
        OnChanged?.Invoke();
        OnFinished?.Invoke();
    }

    public override string ToString()
    {
        return string.Format("LoadingProcess({0})", DocumentName);
    }
}
