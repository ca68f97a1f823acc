namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        private partial class ViewerBrowserProtocolManager
        {
            /// <summary>Noninitialized looks the project up, Unlogged waits for a sign-in, Finished exits.</summary>
            public enum StateEnum
            {
                Noninitialized,
                Unlogged,
                Finished
            }
        }
    }
}
