/*
 * Turns the issue log's pending-change counts into an upload progress value, where 1 means nothing
 * is left to upload, and raises OnIssuesUploadChanged with the connection state whenever that
 * count or the connection changes.
 */
using aux;
using aux.ClientAPI;
using UnityEngine;

public class IssuesUploadMonitor : MonoBehaviour
{
    public delegate void
        UploadHandler(bool online,
            float
                progress);

    public event UploadHandler OnIssuesUploadChanged;
    private float _progress = 1;
    public float Progress => _progress;
    public int OfflineIssueChangesCount { get; private set; }
    public bool HasIssuesToUpload => !(Progress == 1f);

    void Awake()
    {
        vim.Marker.api.OnLogChanged += HandleIssuesUploadChanged;
        ConnectionStatusMonitor.Instance.OnConnectionChanged += HandleConnectionChanged;
    }

    void HandleConnectionChanged()
    {
        if (OnIssuesUploadChanged != null)
            OnIssuesUploadChanged(ConnectionStatusMonitor.sEverythingIsConnected, Progress);
    }

    /// <summary>
    /// Counts outside 0..max, a zero max or a local or missing project reset progress to 1 and the
    /// count to 0; otherwise 3 pending of 12 gives progress 0.75.
    /// </summary>
    void HandleIssuesUploadChanged(int current, int max)
    {
        bool valid = current <= max && max > 0 && current >= 0;
        bool online = LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
        _progress = 1f;
        OfflineIssueChangesCount = 0;
        if (valid && online)
        {
            _progress = Mathf.Clamp01(1 - ((float) current / (float) max));
            OfflineIssueChangesCount = current;
        }

        if (OnIssuesUploadChanged != null)
            OnIssuesUploadChanged(ConnectionStatusMonitor.sEverythingIsConnected, Progress);
    }
}
