using LitJson;
using DorviLin;
using vim;

namespace amazon.lib
{
    public static partial class Web
    {
        /// <summary>
        /// The online state of this process as the local service hands it to its apps: connection,
        /// proxy, the signed-in user (ticket, e-mail, region as JSON, avatar, capabilities as JSON).
        /// </summary>
        public static MsgOnline ShareOnlineGetMsg(bool doesErrorHappen)
        {
            var user = UserInfo.CurrentUser;
            var p = ProxySettings ?? new ralveto.Utils.ProxySetting();
            return new MsgOnline
            {
                connected = LastConnected ? 1 : 0,
                proxy_setting = new MsgProxySetting { IsOn = p.IsOn, host = p.host, port = p.port, BypassOnLocal = p.BypassOnLocal, UserName = p.UserName, Password = p.Password },
                ticket = user == null ? null : user.Ticket.Value,
                email = user == null ? null : user.EMail,
                region = user == null || user.ServerRegion == null ? null : JsonMapper.ToJson(user.ServerRegion),
                avatar = user == null ? null : user.AvatarUrl,
                caps = user == null ? null : JsonMapper.ToJson(user.Caps),
                doesErrorHappenLogout = doesErrorHappen,
            };
        }

        /// <summary>
        /// Takes the service's online state into this process (an app that mirrors the
        /// service): from now on ShareOnlineMirror is set, the connection and proxy are the
        /// service's, and the current user is the one signed in there (none when no ticket). A new
        /// user raises the sign-in and ready events (its caps came with it), a user gone the sign-out
        /// (on the main thread); a repeat of the same ticket raises nothing. SharedOnlineStateUpdated
        /// then tells Platform the state has come.
        /// </summary>
        public static void ShareOnlineSetMsg(MsgOnline msg)
        {
            ShareOnlineMirror = true;
            if (msg.proxy_setting != null)
            {
                var p = msg.proxy_setting;
                ProxySettings = new ralveto.Utils.ProxySetting { IsOn = p.IsOn, host = p.host, port = p.port, BypassOnLocal = p.BypassOnLocal, UserName = p.UserName, Password = p.Password };
            }
            if (string.IsNullOrEmpty(msg.ticket))
            {
                if (UserInfo.CurrentUser != null)
                    MainThreadActions.Add(() => RevisionControl.InvokeOnCurrentUserLogout(msg.doesErrorHappenLogout));
                UserInfo.CurrentUser = null;
            }
            else if (UserInfo.CurrentTicket == null || UserInfo.CurrentTicket.Value != msg.ticket)
            {
                var region = string.IsNullOrEmpty(msg.region) ? null : JsonMapper.ToObject<ServerNode>(msg.region);
                var user = new UserInfo(new Ticket(msg.ticket), msg.email, region);
                user.UpdateAvatar(msg.avatar);
                var caps = string.IsNullOrEmpty(msg.caps) ? user.Caps : JsonMapper.ToObject<UserInfo.Capabilities>(msg.caps);
                user.SetShared(caps);
                UserInfo.CurrentUser = user;
                MainThreadActions.Add(() => { RevisionControl.InvokeOnCurrentUserLogin(); RevisionControl.InvokeOnCurrentUserReady(); });
            }
            setConnected(msg.connected != 0);
            SharedOnlineStateUpdated = true;
        }
    }
}
