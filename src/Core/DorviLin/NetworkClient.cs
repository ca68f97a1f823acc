/*
 * Tracks each room user's properties and exposes camera-share operations driven by JSON commands.
 * NetworkUserExt caches the last value seen for each user property, and update() compares the live
 * properties with that cache, copying into a JsonData map only the ones that differ under fixed
 * key names. NetworkClient makes the base client create NetworkUserExt objects through CreateUser,
 * then refreshes those caches from the join, leave, sync and local camera-state callbacks,
 * discarding the returned data. _OpEvent decodes an incoming JSON command, resolves its optional
 * userId in the current room and forwards it to the matching base operation. The constructor sets
 * fixed custom properties on the local player.
 */
using System;
using amazon.lib;
using amazon.lib.Notifier;
using vim;
using LitJson;

namespace DorviLin
{
    /// <summary>
    /// Keeps the last sent value of each user field, so update() writes only the fields that
    /// changed into data.
    /// </summary>
    public class NetworkUserExt : amazon.lib.Notifier.NetworkUser
    {
        /// <summary>
        /// The caches start at their field initializers, so the first update after an id is set
        /// reports every field that differs from them; for example _UserId null against "u1" sends
        /// userId "u1".
        /// </summary>
        public NetworkUserExt(string userId, string firstName, string lastName, string avatarUrl, string eMail) :
                        base(userId, firstName, lastName, avatarUrl, eMail)
        {
        }

        /// <summary>
        /// Each constant doubles as the JSON key of its field; userId is public because _OpEvent
        /// reads the same key from incoming command data.
        /// </summary>
        public const string userId = "userId"; public string _UserId;
        const string isLocal = "isLocal"; public bool _IsLocal = false;
        const string firstName = "firstName"; public string _FirstName = null;
        const string lastName = "lastName"; public string _LastName = null;

        /// <summary>
        /// Cached states start at ShareNone, so a user whose state is still ShareNone never reports
        /// it until it changes.
        /// </summary>
        const string cameraShare_StatePrev = "cameraShare_StatePrev";  public NetworkUser.CameraShareState _CameraShare_StatePrev = NetworkUser.CameraShareState.ShareNone;
        public const string cameraShare_State = "cameraShare_State";  public NetworkUser.CameraShareState _CameraShare_State = NetworkUser.CameraShareState.ShareNone;
        const string cameraShare_Master = "cameraShare_Master";  public NetworkUser _CameraShare_Master = null;
        const string cameraShare_JoinRequests = "cameraShare_JoinRequests";  public int _CameraShare_JoinRequests = 0;
        const string cameraShare_Slaves = "cameraShare_Slaves"; public int _CameraShare_Slaves = 0;
        const string cameraShare_SwapRequest = "cameraShare_SwapRequest";  public bool _CameraShare_SwapRequest = false;

        /// <summary>
        /// Checks the fields in a fixed order; each differing field is copied into the cache and
        /// written to data, and the result is true if any was written. Example: FirstName goes from
        /// "A" to "B" with nothing else changed, so data holds only firstName "B" and true is
        /// returned; an immediate second call returns false with data empty.
        /// </summary>
        public bool update(out JsonData data)
        {
            bool changed = false;
            data = new JsonData();
            // A user with no id yet reports no change, and data stays empty.
            if (string.IsNullOrEmpty(this.UserId))
            {
                return false;
            }
            if (_UserId != this.UserId)
            {
                _UserId = this.UserId;
                data[userId] = this.UserId;
                changed = true;
            }
            if (_IsLocal != this.IsLocal)
            {
                _IsLocal = this.IsLocal;
                data[isLocal] = this.IsLocal;
                changed = true;
            }

            // For strings != compares values, so an equal string in a new object is not a change;
            // null against "" is one.
            if (_FirstName != this.FirstName)
            {
                _FirstName = this.FirstName;
                data[firstName] = this.FirstName;
                changed = true;
            }
            if (_LastName != this.LastName)
            {
                _LastName = this.LastName;
                data[lastName] = this.LastName;
                changed = true;
            }

            if (_CameraShare_StatePrev != this.CameraShare_StatePrev)
            {
                _CameraShare_StatePrev = this.CameraShare_StatePrev;
                // Camera share states travel as their integer enum values.
                data[cameraShare_StatePrev] = (int)this.CameraShare_StatePrev;
                changed = true;
            }
            if (_CameraShare_State != this.CameraShare_State)
            {
                _CameraShare_State = this.CameraShare_State;
                data[cameraShare_State] = (int)this.CameraShare_State;
                changed = true;
            }
            // The master is compared by reference, so replacing it with a different object for the
            // same user counts as a change and sends the same id again.
            if (_CameraShare_Master != this.CameraShare_Master)
            {
                _CameraShare_Master = this.CameraShare_Master;
                // A missing master is sent as an empty string, not as null.
                data[cameraShare_Master] = this.CameraShare_Master != null ? this.CameraShare_Master.UserId : "";
                changed = true;
            }
            if (_CameraShare_JoinRequests != this.CameraShare_JoinRequests)
            {
                _CameraShare_JoinRequests = this.CameraShare_JoinRequests;
                data[cameraShare_JoinRequests] = this.CameraShare_JoinRequests;
                changed = true;
            }
            if (_CameraShare_Slaves != this.CameraShare_Slaves)
            {
                _CameraShare_Slaves = this.CameraShare_Slaves;
                data[cameraShare_Slaves] = this.CameraShare_Slaves;
                changed = true;
            }
            if (_CameraShare_SwapRequest != this.CameraShare_SwapRequest)
            {
                _CameraShare_SwapRequest = this.CameraShare_SwapRequest;
                data[cameraShare_SwapRequest] = this.CameraShare_SwapRequest;
                changed = true;
            }
            // Callers can use the result to skip sending when nothing changed.
            return changed;
        }
    }

    /// <summary>
    /// The base client's user callbacks end here, and this class turns JSON op commands into base
    /// camera-share operations.
    /// </summary>
    public class NetworkClient : amazon.lib.Notifier.NetworkBaseClient
    {
        public static NetworkClient Client
        {
            get {
                // Null when the shared base instance is missing or is not a NetworkClient.
                return NetworkBaseClient.Instance as NetworkClient;
            }
        }

        public override amazon.lib.Notifier.NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            // Every user made through this factory is a NetworkUserExt, which the casts in the
            // handlers below require.
            return new NetworkUserExt(userId, firstName, lastName, avatarUrl, eMail);
        }

        /// <summary>
        /// The changes found by update are not sent anywhere here; only the cached last values are
        /// refreshed.
        /// </summary>
        protected override void OnNetworkUser_Joined(amazon.lib.Notifier.NetworkUser user)
        {
            // The cast needs a user created by CreateUser; for any other user NetUser is null and
            // reading UserId throws.
            var NetUser = user as NetworkUserExt;
            if (!string.IsNullOrEmpty(NetUser.UserId))
            {
                JsonData data;
                NetUser.update(out data);
            }
        }

        protected override void OnNetworkUser_Leaved(amazon.lib.Notifier.NetworkUser user)
        {
            var NetUser = user as NetworkUserExt;
            if (!string.IsNullOrEmpty(NetUser.UserId))
            {
                JsonData data;
                NetUser.update(out data);
            }
        }

        /// <summary>
        /// Goes over every user of the current room and does nothing without a room; users without
        /// an id are handled inside update, which returns false for them.
        /// </summary>
        protected override void OnNetworkUser_SyncStates()
        {
            if (base.CurrentEvvirelRoom != null)
            {
                foreach (var iuser in base.CurrentEvvirelRoom.Users.Values)
                {
                    var NetUser = iuser as NetworkUserExt;
                    JsonData data;
                    NetUser.update(out data);
                }
            }
        }

        public enum _OnCmd
        {
            OnNetworkUser_SyncStates,
            OnNetworkUser_Joined,
            OnNetworkUser_Leaved,
            OnNetworkUser_Sync,

            OnCameraShare_LocalUser_State,

            OnCameraShare_RequestJoin,
            OnCameraShare_AnswerJoin_Ok,
            OnCameraShare_AnswerJoin_Cancel,

            OnCameraShare_RequestSwap,
            OnCameraShare_AnswerSwap_Ok,
            OnCameraShare_AnswerSwap_Cancel,

            OnSetCameraControl,
            OnGetCameraPosition
        }
        const string onCmd = "onCmd";

        /// <summary>
        /// Commands arrive as plain integers matched by position: OpCameraShare_Request_Join is 0
        /// and OpCameraPosition is 9, so reordering or inserting members changes what senders'
        /// numbers mean.
        /// </summary>
        public enum _OpCmd
        {
            OpCameraShare_Request_Join,
            OpCameraShare_Answer_Join_Cancel,

            OpCameraShare_Request_Swap,
            OpCameraShare_Answer_Swap_Cancel,

            OpCameraShare_JoinToMaster,
            OpCameraShare_BreakFromMaster,
            OpCameraShare_BreakSlave,
            OpCameraShare_BreakMaster,
            OpCameraShare_SwapSlave,

            OpCameraPosition
        }
        const string opCmd = "opCmd";

        /// <summary>
        /// An unknown or missing userId leaves user null, and each base operation receives that
        /// null.
        /// </summary>
        protected internal void _OpEvent(JsonData data)
        {
            // data must contain opCmd; a number that matches no member falls through the switch
            // and nothing happens.
            _OpCmd cmd = (_OpCmd)data[opCmd].GetInt();
            string userId = null;
            NetworkUser user = null;
            // The user is looked up only when data carries userId and a room is current.
            if (data.TryGetValue(NetworkUserExt.userId, out userId) && this.CurrentEvvirelRoom != null)
            {
                this.CurrentEvvirelRoom.Users.TryGetValue(userId, out user);
            }
            switch (cmd)
            {
                case _OpCmd.OpCameraShare_Request_Join:
                    base.OpCameraShare_Request_Join(user);
                    // After join and swap requests the states are resynced at once so the new
                    // request state is visible.
                    base.OnNetworkUser_SyncStates();
                    break;
                case _OpCmd.OpCameraShare_Answer_Join_Cancel:
                    base.OpCameraShare_Answer_Join_Cancel(user);
                    break;
                case _OpCmd.OpCameraShare_Request_Swap:
                    base.OpCameraShare_Request_Swap(user);
                    base.OnNetworkUser_SyncStates();
                    break;
                case _OpCmd.OpCameraShare_Answer_Swap_Cancel:
                    base.OpCameraShare_Answer_Swap_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_JoinToMaster:
                    base.OpCameraShare_JoinToMaster(user);
                    break;
                case _OpCmd.OpCameraShare_BreakFromMaster:
                    base.OpCameraShare_BreakFromMaster(user);
                    break;
                case _OpCmd.OpCameraShare_BreakSlave:
                    base.OpCameraShare_BreakSlave(user);
                    break;
                case _OpCmd.OpCameraShare_BreakMaster:
                    // This operation takes no user, so any userId in data is not used.
                    base.OpCameraShare_BreakMaster();
                    break;
                case _OpCmd.OpCameraShare_SwapSlave:
                    base.OpCameraShare_SwapSlave(user);
                    break;
                case _OpCmd.OpCameraPosition:
                    // Receives the whole command data, not just a user.
                    OpCameraPosition(data);
                    break;
            }
        }

        /// <summary>
        /// The state argument is not read; update takes the current values straight from the local
        /// user.
        /// </summary>
        protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
        {
            JsonData data;
            (base.LocalUser as NetworkUserExt).update(out data);
        }

        protected override void OnCameraShare_RequestJoin(NetworkUser master)
        {
        }

        protected override void OnCameraShare_AnswerJoin_Ok(NetworkUser slave)
        {
            return;
        }
        protected override void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave)
        {
        }

        protected override void OnCameraShare_RequestSwap(NetworkUser slave)
        {
        }
        protected override void OnCameraShare_AnswerSwap_Ok(NetworkUser master)
        {
        }
        protected override void OnCameraShare_AnswerSwap_Cancel(NetworkUser master)
        {
        }

        protected override void OnSetCameraControl(bool bRemoteControl)
        {
        }
        protected override void OnGetCameraPosition(float[] raw)
        {
        }

        const string remoteControl = "remote";
        const string cameraPosition = "campos";
        void OpCameraPosition(JsonData args)
        {
        }

        float[] cameraPos;
        /// <summary>
        /// cameraPos is never assigned in this class, so nothing is posted unless it gets set.
        /// </summary>
        protected override void OnPostCameraPosition()
        {
            // Posting needs a position array; without one the call is a no-op.
            if (cameraPos == null)
                return;
            PostCameraPosition(cameraPos);
        }


        /// <summary>
        /// Always false for this console client.
        /// </summary>
        protected override bool IsConnectionEnable
        {
            get
            {
                return false;
            }
        }

        public NetworkClient()
        {
            // Sets fixed custom properties of the local player; the numeric keys and values are
            // passed on unchanged.
            base.LocalEvvirelPlayer.CustomProperties[2].asInt.val = 1;
            // Assignment replaces any flags set before with Active alone.
            base.LocalEvvirelPlayer.Flags = Notifier.protocol.ActorFlag.Active;
            base.LocalEvvirelPlayer.CustomProperties.Add(14, new Notifier.protocol.Obj(60.0f));
            base.LocalEvvirelPlayer.CustomProperties.Add(15, new Notifier.protocol.Obj(1000.0f));
            base.LocalEvvirelPlayer.CustomProperties.Add(16, new Notifier.protocol.Obj(5.5f));
            base.LocalEvvirelPlayer.CustomProperties.Add(17, new Notifier.protocol.Obj(-1));
            base.LocalEvvirelPlayer.CustomProperties.Add(18, new Notifier.protocol.Obj(0));
        }
    }
}
