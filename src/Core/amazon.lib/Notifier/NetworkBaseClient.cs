namespace amazon.lib.Notifier
{
    /// <summary>
    /// The app's connection to the notification server of the cloud service. The host makes its
    /// subclass, which sets Instance and IsReady and is updated from the app's main loop.
    /// </summary>
    public abstract class NetworkBaseClient
    {
        public static NetworkBaseClient Instance { get; protected set; }
        public bool IsReady { get; protected set; }

        public virtual void Update()
        {
        }
    }
}
