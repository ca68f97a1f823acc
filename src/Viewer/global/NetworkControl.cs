using UnityEngine;

/// <summary>
/// The scene's holder of the viewer's connection to the project's notification room (camera sharing,
/// who else has the project open): Client is the network client Platform made at start-up.
/// </summary>
public sealed class NetworkControl : MonoBehaviour
{
    public NetworkClient Client { get { return amazon.lib.Notifier.NetworkBaseClient.Instance as NetworkClient; } }

    // Each frame the client runs the main-thread queue (vim.MainThreadActions, vim.WorkersQueue: the
    // answers of the cloud, the service and the workers) and its room; LateUpdate follows a shared camera.
    void Update()
    {
        if (Client != null)
            Client.Update();
    }

    void LateUpdate()
    {
        if (Client != null)
            Client.LateUpdate();
    }
}
