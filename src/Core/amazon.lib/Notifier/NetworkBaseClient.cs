using System;
using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    public enum ClientState { Disconnected, Connecting, Connected, JoinedRoom }

    /// <summary>
    /// A user in the project room of the notification service, with the state of camera sharing
    /// (one master whose camera the slaves follow).
    /// </summary>
    public class NetworkUser
    {
        public enum CameraShareState { ShareNone, ShareRequestJoin, ShareSlave, ShareMaster, ShareRequestSwap }

        public string UserId { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string AvatarUrl { get; private set; }
        public string EMail { get; private set; }
        public bool IsLocal { get; internal set; }

        public CameraShareState CameraShare_StatePrev { get; internal set; }
        public CameraShareState CameraShare_State { get; internal set; }
        public NetworkUser CameraShare_Master { get; internal set; }
        public int CameraShare_JoinRequests { get; internal set; }
        public int CameraShare_Slaves { get; internal set; }
        public bool CameraShare_SwapRequest { get; internal set; }

        public NetworkUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            UserId = userId;
            FirstName = firstName;
            LastName = lastName;
            AvatarUrl = avatarUrl;
            EMail = eMail;
        }

        internal void SetCameraShareState(CameraShareState state)
        {
            CameraShare_StatePrev = CameraShare_State;
            CameraShare_State = state;
        }
    }

    /// <summary>The project room: its users by id.</summary>
    public class EvvirelRoom
    {
        public readonly Dictionary<string, NetworkUser> Users = new Dictionary<string, NetworkUser>();
    }

    /// <summary>
    /// The local player's record in the room: custom properties by number (2 is the project
    /// access) and flags.
    /// </summary>
    public class EvvirelPlayer
    {
        public readonly Dictionary<int, global::Notifier.protocol.Obj> CustomProperties = new Dictionary<int, global::Notifier.protocol.Obj>
        {
            { 2, new global::Notifier.protocol.Obj(0) },
        };
        public global::Notifier.protocol.ActorFlag Flags;
    }

    /// <summary>
    /// The app's connection to the notification service of the cloud (presence of the project's
    /// users, camera sharing). The host makes its subclass once; it becomes Instance, and the app's
    /// main loop calls Update, which also runs the queued main-thread work of the library
    /// (vim.WorkersQueue) and keeps the client in the room of the open cloud project while the
    /// host allows it: the cloud server keeps the rooms (who has which project open), and the
    /// client is ready (IsReady) once it is in one. The camera-share operations answer for users
    /// in that room.
    /// </summary>
    public abstract class NetworkBaseClient
    {
        public static NetworkBaseClient Instance { get; protected set; }
        public bool IsReady { get; protected set; }
        public ClientState State { get; private set; }
        public NetworkUser LocalUser { get; protected set; }
        public EvvirelRoom CurrentEvvirelRoom { get; protected set; }
        public EvvirelPlayer LocalEvvirelPlayer { get; protected set; }

        protected NetworkBaseClient()
        {
            Instance = this;
            LocalEvvirelPlayer = new EvvirelPlayer();
        }

        /// <summary>Whether the host allows connecting now (signed in, project open).</summary>
        protected virtual bool IsConnectionEnable { get { return vim.UserInfo.IsLogin; } }

        public abstract NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail);

        public virtual void Update()
        {
            vim.WorkersQueue.update();
            updateRoom();
        }

        /// <summary>Project whose room the client is in or entering (null: none).</summary>
        string roomProject;
        DateTime retryAt;

        /// <summary>
        /// Enters the room of the open cloud project, leaves it when the project closes or the
        /// user may no longer connect; a refused entry is tried again after a few seconds.
        /// </summary>
        void updateRoom()
        {
            var project = vim.UserInfo.Project;
            string want = IsConnectionEnable && project != null && !project.IsLocal ? project.GetProjectReference().BucketName : null;
            if (want == roomProject && (want == null || State != ClientState.Disconnected || DateTime.UtcNow < retryAt))
                return;
            if (roomProject != null && want != roomProject)
            {
                if (State == ClientState.JoinedRoom)
                    Web.RequestTry(Web.Methods.notifierLeave, null, Web.PROJECT_ID_TAG, roomProject);
                CurrentEvvirelRoom = null;
                setState(ClientState.Disconnected);
            }
            roomProject = want;
            if (want == null)
                return;
            setState(ClientState.Connecting);
            Web.RequestTry(Web.Methods.notifierJoin, (res, data, sync) => vim.MainThreadActions.Add(() =>
            {
                if (roomProject != want || State != ClientState.Connecting)
                    return;
                if (!res.IsOk)
                {
                    Log.Write("notification room of project {0} : {1}", want, res);
                    retryAt = DateTime.UtcNow.AddSeconds(5);
                    setState(ClientState.Disconnected);
                    return;
                }
                setState(ClientState.Connected);
                var room = new EvvirelRoom();
                var joined = new List<NetworkUser>();
                foreach (LitJson.JsonData u in data["users"])
                {
                    string email = u["email"].GetString();
                    var user = CreateUser(email, u["firstname"].GetString(), u["lastname"].GetString(), u["avatar"].GetString(), email);
                    room.Users[email] = user;
                    if (string.Equals(email, vim.UserInfo.CurrentUserEMail, StringComparison.OrdinalIgnoreCase))
                        LocalUser = user;
                    else
                        joined.Add(user);
                }
                CurrentEvvirelRoom = room;
                setState(ClientState.JoinedRoom);
                foreach (var user in joined)
                    OnNetworkUser_Joined(user);
            }), Web.PROJECT_ID_TAG, want);
        }

        public virtual void LateUpdate()
        {
        }

        public virtual void OnApplicationQuit()
        {
            setState(ClientState.Disconnected);
        }

        void setState(ClientState to)
        {
            var from = State;
            if (from == to)
                return;
            State = to;
            IsReady = to == ClientState.JoinedRoom;
            OnStateChanged(from, to);
        }

        public virtual void OnStateChanged(ClientState from, ClientState to)
        {
        }

        protected virtual void OnNetworkUser_Joined(NetworkUser user) { }
        protected virtual void OnNetworkUser_Leaved(NetworkUser user) { }
        protected virtual void OnNetworkUser_SyncStates() { }
        protected virtual void OnCameraShareSyncStates() { OnNetworkUser_SyncStates(); }
        protected virtual void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state) { }
        protected virtual void OnCameraShare_RequestJoin(NetworkUser master) { }
        protected virtual void OnCameraShare_AnswerJoin_Ok(NetworkUser slave) { }
        protected virtual void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave) { }
        protected virtual void OnCameraShare_RequestSwap(NetworkUser slave) { }
        protected virtual void OnCameraShare_AnswerSwap_Ok(NetworkUser master) { }
        protected virtual void OnCameraShare_AnswerSwap_Cancel(NetworkUser master) { }
        protected virtual void OnSetCameraControl(bool bRemoteControl) { }
        protected virtual void OnGetCameraPosition(float[] raw) { }
        protected virtual void OnPostCameraPosition() { }

        /// <summary>Sends the local camera (raw floats) to the users following it; nobody is, outside a room.</summary>
        protected void PostCameraPosition(float[] raw)
        {
            if (CurrentEvvirelRoom == null || LocalUser == null || LocalUser.CameraShare_Slaves == 0)
                return;
            Log.Write("camera position ({0} values) not sent: no notification service", raw == null ? 0 : raw.Length);
        }

        bool inRoom(NetworkUser user)
        {
            return user != null && CurrentEvvirelRoom != null && CurrentEvvirelRoom.Users.ContainsKey(user.UserId) && LocalUser != null;
        }

        void localState(NetworkUser.CameraShareState state)
        {
            LocalUser.SetCameraShareState(state);
            OnCameraShare_LocalUser_State(state);
        }

        /// <summary>Asks master to let the local user follow its camera.</summary>
        protected void OpCameraShare_Request_Join(NetworkUser master)
        {
            if (!inRoom(master))
                return;
            master.CameraShare_JoinRequests++;
            localState(NetworkUser.CameraShareState.ShareRequestJoin);
        }

        protected void OpCameraShare_Answer_Join_Cancel(NetworkUser slave)
        {
            if (!inRoom(slave))
                return;
            LocalUser.CameraShare_JoinRequests = Math.Max(0, LocalUser.CameraShare_JoinRequests - 1);
            OnCameraShare_AnswerJoin_Cancel(slave);
        }

        protected void OpCameraShare_Request_Swap(NetworkUser slave)
        {
            if (!inRoom(slave))
                return;
            slave.CameraShare_SwapRequest = true;
        }

        protected void OpCameraShare_Answer_Swap_Cancel(NetworkUser master)
        {
            if (!inRoom(master))
                return;
            LocalUser.CameraShare_SwapRequest = false;
            OnCameraShare_AnswerSwap_Cancel(master);
        }

        /// <summary>The local user follows master's camera.</summary>
        protected void OpCameraShare_JoinToMaster(NetworkUser master)
        {
            if (!inRoom(master))
                return;
            LocalUser.CameraShare_Master = master;
            master.CameraShare_Slaves++;
            master.SetCameraShareState(NetworkUser.CameraShareState.ShareMaster);
            localState(NetworkUser.CameraShareState.ShareSlave);
            OnSetCameraControl(true);
        }

        protected void OpCameraShare_BreakFromMaster(NetworkUser master)
        {
            if (!inRoom(master) || LocalUser.CameraShare_Master != master)
                return;
            LocalUser.CameraShare_Master = null;
            master.CameraShare_Slaves = Math.Max(0, master.CameraShare_Slaves - 1);
            localState(NetworkUser.CameraShareState.ShareNone);
            OnSetCameraControl(false);
        }

        protected void OpCameraShare_BreakSlave(NetworkUser slave)
        {
            if (!inRoom(slave) || slave.CameraShare_Master != LocalUser)
                return;
            slave.CameraShare_Master = null;
            slave.SetCameraShareState(NetworkUser.CameraShareState.ShareNone);
            LocalUser.CameraShare_Slaves = Math.Max(0, LocalUser.CameraShare_Slaves - 1);
            if (LocalUser.CameraShare_Slaves == 0)
                localState(NetworkUser.CameraShareState.ShareNone);
        }

        /// <summary>The local master lets all its slaves go.</summary>
        protected void OpCameraShare_BreakMaster()
        {
            if (LocalUser == null || CurrentEvvirelRoom == null)
                return;
            foreach (var user in CurrentEvvirelRoom.Users.Values)
                if (user.CameraShare_Master == LocalUser)
                    OpCameraShare_BreakSlave(user);
        }

        /// <summary>slave becomes the master of the local user's slaves.</summary>
        protected void OpCameraShare_SwapSlave(NetworkUser slave)
        {
            if (!inRoom(slave) || slave.CameraShare_Master != LocalUser)
                return;
            foreach (var user in CurrentEvvirelRoom.Users.Values)
                if (user.CameraShare_Master == LocalUser && user != slave)
                    user.CameraShare_Master = slave;
            slave.CameraShare_Master = null;
            slave.CameraShare_SwapRequest = false;
            slave.CameraShare_Slaves = LocalUser.CameraShare_Slaves;
            slave.SetCameraShareState(NetworkUser.CameraShareState.ShareMaster);
            LocalUser.CameraShare_Master = slave;
            LocalUser.CameraShare_Slaves = 0;
            localState(NetworkUser.CameraShareState.ShareSlave);
            OnCameraShare_AnswerSwap_Ok(slave);
        }
    }
}
