namespace amazon.lib.Notifier
{
    /// <summary>
    /// Numbers of the local player's custom properties in the notification room (EvvirelPlayer:
    /// 2 is the project access); the others are the camera-share settings the Belbevik bridge sets.
    /// </summary>
    public static class NetworkFunctionsNames
    {
        public static class UserSettings
        {
            public enum Key
            {
                projectAccess = 2,
                cameraSyncMask = 3,
                cameraSyncFrequency = 4,
                requestSyncPeriod = 5,
                feetHeight = 6,
                colorsResolution = 7,
                colorsLoDFactor = 8,
            }
        }
    }
}
