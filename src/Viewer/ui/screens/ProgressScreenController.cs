using System.Collections.Generic;
using async;
using aux;
using UnityEngine;

/// <summary>
/// Runs queued processes one after the other on the progress screen: a process waits while another
/// operation has the screen. The screen's decisions go to the process, and it is disposed when it ends.
/// </summary>
public sealed class ProgressScreenController : MonoBehaviour
{
    private readonly Queue<EnumerableProcess> queue = new Queue<EnumerableProcess>();

    public static ProgressScreenController Instance { get { return Singleton<ProgressScreenController>.Instance; } }

    /// <summary>Queues the process; false (nothing queued) for no process.</summary>
    public bool QueueProcess(EnumerableProcess process)
    {
        if (process == null)
            return false;
        queue.Enqueue(process);
        return true;
    }

    void Update()
    {
        if (queue.Count == 0 || ui.screens.ProgressScreen.Instance.IsRunning)
            return;
        var process = queue.Dequeue();
        if (!string.IsNullOrEmpty(process.OperationName))
            ui.screens.ProgressScreen.OperationName = process.OperationName;
        ui.screens.ProgressScreen.Information = process.Information ?? process.Details ?? string.Empty;
        ui.screens.ProgressScreen.Run(process, null, proc => process.Dispose(), process.IsAbortable);
    }
}
