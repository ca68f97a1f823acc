using LitJson;

using amazon.lib;


namespace DorviLin
{
    public class AppMirrorServer : AppServer
    {
        public virtual void OnStart()
        {
        }

        public virtual void OnEnd()
        {
        }

        public virtual void OnReplicated(AppServer to)
        {
        }

        public AppMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
