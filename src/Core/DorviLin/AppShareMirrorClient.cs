using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>
    /// The service's app as a client sees it: the online state and the lock holders it broadcasts.
    /// </summary>
    public class AppShareMirrorClient : AppMirrorClient
    {
        public Action<MsgOnline> eventOnOnline;
        /// <summary>A lock changed hands: kind ("LockHostProject", "LockHostDB"), folder, holder's peer id or -1.</summary>
        public Action<string, string, int> eventOnLockHost;

        readonly Dictionary<string, int> lockHolders = new Dictionary<string, int>();

        public void rpcActionOnline(AppCommon from, byte[] data)
        {
            var msg = MsgOnline.Deserialize(data);
            if (eventOnOnline != null)
                eventOnOnline(msg);
        }

        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            var arg = MsgArg.Deserialize(data);
            string id = arg.asStrings.list[0], folder = arg.asStrings.list[1];
            lock (lockHolders)
                lockHolders[id + "+" + folder] = arg.asInt.val;
            if (eventOnLockHost != null)
                eventOnLockHost(id, folder, arg.asInt.val);
        }

        /// <summary>Whether some app holds the lock of that kind on the folder (any case).</summary>
        public bool IsLockHost(string id, string folder)
        {
            int holder;
            lock (lockHolders)
                return lockHolders.TryGetValue(id + "+" + folder.ToLowerInvariant(), out holder) && holder >= 0;
        }

        public AppShareMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
