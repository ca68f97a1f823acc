using System;
using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    /// <summary>Connection state; in a room, the first user to enter it is its master (RoomReadyMaster).</summary>
    public enum ClientState { Disconnected, Connecting, Connected, JoinedRoom, RoomReadyMaster }

    /// <summary>
    /// A user in the project room of the notification service, with the state of camera sharing
    /// (one master whose camera the slaves follow).
    /// </summary>
    public class NetworkUser
    {
        public enum CameraShareState { ShareNone, ShareRequestJoin, ShareSlave, ShareMaster, ShareRequestSwap,
            // the viewer's names
            Free = ShareNone, Slave = ShareSlave, Master = ShareMaster }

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
        /// <summary>Swap requests of slaves waiting for this (master) user's answer.</summary>
        public int CameraShare_SwapRequests { get; internal set; }
        /// <summary>Number of the user's player in the room (0 outside one).</summary>
        public int ActorID { get; internal set; }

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

    /// <summary>The project room: its users by id and their players by actor number.</summary>
    public class EvvirelRoom
    {
        public readonly Dictionary<string, NetworkUser> Users = new Dictionary<string, NetworkUser>();
        public readonly Dictionary<int, EvvirelPlayer> Players = new Dictionary<int, EvvirelPlayer>();

        /// <summary>The player with the actor number; null when none is in the room.</summary>
        public EvvirelPlayer GetPlayer(int actorId)
        {
            EvvirelPlayer player;
            return Players.TryGetValue(actorId, out player) ? player : null;
        }

        /// <summary>The user with the id; null when the user is not in the room.</summary>
        public NetworkUser GetUser(string userId)
        {
            NetworkUser user;
            return userId != null && Users.TryGetValue(userId, out user) ? user : null;
        }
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
        /// <summary>Number of the player in the room.</summary>
        public int ActorID;
        /// <summary>Actor number of the camera-share master this player follows; -1 when it follows none.</summary>
        public int MasterCameraActorID = -1;

        /// <summary>Raised with the properties a change set (after they are stored).</summary>
        public event Action<EvvirelPlayer, Dictionary<int, global::Notifier.protocol.Obj>> PropertiesChanged;

        /// <summary>Sets (adds or replaces) the custom properties given.</summary>
        public void SetCustomProperties(Dictionary<int, global::Notifier.protocol.Obj> properties)
        {
            if (properties == null || properties.Count == 0)
                return;
            foreach (var p in properties)
                CustomProperties[p.Key] = p.Value;
            var changed = PropertiesChanged;
            if (changed != null)
                changed(this, properties);
        }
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

        /// <summary>Connected to the notification service (in a room or entering one).</summary>
        public bool IsConnected { get { return State == ClientState.Connected || IsReady; } }

        public event Action OnConnectEstablished;
        public event Action OnConnectLost;
        /// <summary>Raised when the client is in its room and ready.</summary>
        public event Action OnRoomReadyEstablished;

        public event Action<NetworkUser> NetworkUser_Joined;
        public event Action<NetworkUser> NetworkUser_Leaved;
        public event Action NetworkUser_SyncStates;
        public event Action<NetworkUser> CameraShare_RequestSwap;
        public event Action<NetworkUser> CameraShare_RequestSwap_Cancel;
        public event Action<NetworkUser> CameraShare_AnswerSwap_Ok;
        public event Action<NetworkUser> CameraShare_AnswerSwap_Cancel;
        public event Action<NetworkUser.CameraShareState> CameraShare_LocalUser_State;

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
                LocalEvvirelPlayer.MasterCameraActorID = -1;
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
                int actor = 0;
                foreach (LitJson.JsonData u in data["users"])
                {
                    string email = u["email"].GetString();
                    var user = CreateUser(email, u["firstname"].GetString(), u["lastname"].GetString(), u["avatar"].GetString(), email);
                    user.ActorID = ++actor;
                    room.Users[email] = user;
                    if (string.Equals(email, vim.UserInfo.CurrentUserEMail, StringComparison.OrdinalIgnoreCase))
                    {
                        LocalUser = user;
                        user.IsLocal = true;
                        LocalEvvirelPlayer.ActorID = actor;
                        room.Players[actor] = LocalEvvirelPlayer;
                    }
                    else
                    {
                        var player = new EvvirelPlayer { ActorID = actor };
                        player.PropertiesChanged += onPlayerPropertiesChanged;
                        room.Players[actor] = player;
                        joined.Add(user);
                    }
                }
                CurrentEvvirelRoom = room;
                // The first user listed entered the room first: it is the room's master.
                setState(LocalUser != null && LocalUser.ActorID == 1 ? ClientState.RoomReadyMaster : ClientState.JoinedRoom);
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
            bool wasConnected = from != ClientState.Disconnected && from != ClientState.Connecting;
            bool wasReady = IsReady;
            IsReady = to == ClientState.JoinedRoom || to == ClientState.RoomReadyMaster;
            OnStateChanged(from, to);
            if (to == ClientState.Connected && !wasConnected && OnConnectEstablished != null)
                OnConnectEstablished();
            if (to == ClientState.Disconnected && wasConnected && OnConnectLost != null)
                OnConnectLost();
            if (IsReady && !wasReady)
            {
                // The issue and file lists need the room: a sync deferred while out of it runs now.
                vim.Marker.api.OnConnectionEstablished();
                vim.MiscFilesAPI.Instance.OnConnectionEstablished();
                if (OnRoomReadyEstablished != null)
                    OnRoomReadyEstablished();
            }
        }

        /// <summary>A property of the followed master's player changed: the matching OnUpdate* runs.</summary>
        void onPlayerPropertiesChanged(EvvirelPlayer player, Dictionary<int, global::Notifier.protocol.Obj> properties)
        {
            if (player == null || player.ActorID != LocalEvvirelPlayer.MasterCameraActorID)
                return;
            foreach (var p in properties)
            {
                var v = p.Value;
                if (v == null)
                    continue;
                switch (p.Key)
                {
                    case 14: if (v.asFloat != null) OnUpdateFOV(v.asFloat.val); break;
                    case 15: if (v.asFloat != null) OnUpdateVisibilityDistance(v.asFloat.val); break;
                    case 16: if (v.asFloat != null) OnUpdateCameraHeight(v.asFloat.val); break;
                    case 17: if (v.asInt != null) OnUpdateBacklightObject(v.asInt.val); break;
                    case 18: if (v.asInt != null) OnUpdateShowObjectInfo(v.asInt.val); break;
                    case 19: OnUpdateClipping(v.asBytes); break;
                    case 22: OnUpdateSheetPort(v.asBytes); break;
                    case 23: OnUpdateSheetPortPosition(v.asBytes); break;
                    case 24: OnUpdateBacklightObjects(v.asBytes); break;
                    case 25: if (v.asBool != null) OnUpdateIsolate(v.asBool.val); break;
                    case 27: OnUpdateVisSelect(v.asBytes); break;
                    case 28: OnUpdateColorSelect(v.asBytes); break;
                    case 29: OnUpdatePhaseSelect(v.asBytes); break;
                }
            }
        }

        // What the followed master shares, by its player's custom property (key in brackets).
        public virtual void OnUpdateFOV(float fov) { }                          // 14
        public virtual void OnUpdateVisibilityDistance(float dist) { }          // 15
        public virtual void OnUpdateCameraHeight(float height) { }              // 16
        public virtual void OnUpdateBacklightObject(int indx) { }               // 17
        public virtual void OnUpdateShowObjectInfo(int state) { }               // 18
        public virtual void OnUpdateClipping(byte[] buf) { }                    // 19
        public virtual void OnUpdateSheetPort(byte[] buf) { }                   // 22
        public virtual void OnUpdateSheetPortPosition(byte[] buf) { }           // 23
        public virtual void OnUpdateBacklightObjects(byte[] buf) { }            // 24
        public virtual void OnUpdateIsolate(bool isolate) { }                   // 25
        public virtual void OnUpdateVisSelect(byte[] bytes) { }                 // 27
        public virtual void OnUpdateColorSelect(byte[] bytes) { }               // 28
        public virtual void OnUpdatePhaseSelect(byte[] bytes) { }               // 29

        // Operations the service announces on the open project, the user's licenses and mail.
        protected virtual void OnProject_Operation(global::Notifier.protocol.ProjectOperation op) { }
        protected virtual void OnLicense_Operation(global::Notifier.protocol.LicenseOperation op) { }
        protected virtual void OnMail_Operation(global::Notifier.protocol.MailOperation op) { }

        public virtual void OnStateChanged(ClientState from, ClientState to)
        {
        }

        // The base of each hook raises its event; an override calls it to keep the listeners informed.
        protected virtual void OnNetworkUser_Joined(NetworkUser user) { if (NetworkUser_Joined != null) NetworkUser_Joined(user); }
        protected virtual void OnNetworkUser_Leaved(NetworkUser user) { if (NetworkUser_Leaved != null) NetworkUser_Leaved(user); }
        protected virtual void OnNetworkUser_SyncStates() { if (NetworkUser_SyncStates != null) NetworkUser_SyncStates(); }
        protected virtual void OnCameraShareSyncStates() { OnNetworkUser_SyncStates(); }
        protected virtual void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state) { if (CameraShare_LocalUser_State != null) CameraShare_LocalUser_State(state); }
        protected virtual void OnCameraShare_RequestJoin(NetworkUser master) { }
        protected virtual void OnCameraShare_AnswerJoin_Ok(NetworkUser slave) { }
        protected virtual void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave) { }
        protected virtual void OnCameraShare_RequestSwap(NetworkUser slave) { if (CameraShare_RequestSwap != null) CameraShare_RequestSwap(slave); }
        protected virtual void OnCameraShare_RequestSwap_Cancel(NetworkUser slave) { if (CameraShare_RequestSwap_Cancel != null) CameraShare_RequestSwap_Cancel(slave); }
        protected virtual void OnCameraShare_AnswerSwap_Ok(NetworkUser master) { if (CameraShare_AnswerSwap_Ok != null) CameraShare_AnswerSwap_Ok(master); }
        protected virtual void OnCameraShare_AnswerSwap_Cancel(NetworkUser master) { if (CameraShare_AnswerSwap_Cancel != null) CameraShare_AnswerSwap_Cancel(master); }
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
            LocalUser.CameraShare_SwapRequests++;
        }

        protected void OpCameraShare_Answer_Swap_Cancel(NetworkUser master)
        {
            if (!inRoom(master))
                return;
            LocalUser.CameraShare_SwapRequest = false;
            master.CameraShare_SwapRequests = Math.Max(0, master.CameraShare_SwapRequests - 1);
            OnCameraShare_AnswerSwap_Cancel(master);
        }

        /// <summary>The local user follows master's camera.</summary>
        protected void OpCameraShare_JoinToMaster(NetworkUser master)
        {
            if (!inRoom(master))
                return;
            LocalUser.CameraShare_Master = master;
            LocalEvvirelPlayer.MasterCameraActorID = master.ActorID;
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
            LocalEvvirelPlayer.MasterCameraActorID = -1;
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
            LocalEvvirelPlayer.MasterCameraActorID = slave.ActorID;
            LocalUser.CameraShare_Slaves = 0;
            LocalUser.CameraShare_SwapRequests = 0;
            localState(NetworkUser.CameraShareState.ShareSlave);
            OnCameraShare_AnswerSwap_Ok(slave);
        }
    }
}
