/*
 * Extends the notifier network client with a user type that caches the last value seen for each
 * profile and camera-share property. Its update method reports which of these properties changed,
 * as JSON. The client makes that user type through CreateUser and calls update on join, leave,
 * state sync and local camera-share changes, each time discarding the JSON. _OpEvent turns an
 * incoming JSON op code, plus an optional user id, into one of the base client's camera-share
 * operations. The constructor sets custom properties on the local player.
 */
using amazon.lib;
using Notifier.protocol;
using ralveto;

namespace DorviLin
{
    class NetworkUserExt : amazon.lib.Notifier.NetworkUser
    {
        /// <summary>
        /// JSON keys written by update. userId is public because _OpEvent reads the same key from
        /// incoming data.
        /// </summary>
        public const string userId = "userId";
        const string isLocal = "isLocal";
        const string firstName = "firstName";
        const string lastName = "lastName";

        const string cameraShare_StatePrev = "cameraShare_StatePrev";
        public const string cameraShare_State = "cameraShare_State";
        const string cameraShare_Master = "cameraShare_Master";
        const string cameraShare_JoinRequests = "cameraShare_JoinRequests";
        const string cameraShare_Slaves = "cameraShare_Slaves";
        const string cameraShare_SwapRequest = "cameraShare_SwapRequest";

        /// <summary>
        /// Cached values from the last update call. Each starts at its type's default, so the first
        /// update after a property is set reports it as changed.
        /// </summary>
        public string _UserId;
        public bool _IsLocal;
        public string _FirstName;
        public string _LastName;
        public amazon.lib.Notifier.NetworkUser.CameraShareState _CameraShare_StatePrev;
        public amazon.lib.Notifier.NetworkUser.CameraShareState _CameraShare_State;
        public amazon.lib.Notifier.NetworkUser _CameraShare_Master;
        public int _CameraShare_JoinRequests;
        public int _CameraShare_Slaves;
        public bool _CameraShare_SwapRequest;

        public NetworkUserExt(string userId, string firstName, string lastName, string avatarUrl, string eMail) :
            base(userId, firstName, lastName, avatarUrl, eMail)
        {
        }

        /// <summary>
        /// Compares each cached field with the current base property. On a difference it copies the
        /// new value into the cache, writes it into data under its key and marks a change. Enums
        /// are written as ints, and the master is written as its UserId, or as an empty string when
        /// null. Example: if only FirstName changed from null to a name, data holds just firstName
        /// and the result is true. A second call right after returns false with an empty data
        /// object.
        /// </summary>
        public bool update(out LitJson.JsonData data)
        {
            bool bChanged = false;

            // data is assigned before the early return because it is an out parameter. A user with
            // no UserId gets an empty object and false, and its cache is left untouched.
            data = new LitJson.JsonData();

            if (string.IsNullOrEmpty(this.UserId))
                return false;

            if (_UserId != this.UserId)
            {
                this._UserId = this.UserId;
                data[userId] = this.UserId;

                bChanged = true;
            }

            if (_IsLocal != this.IsLocal)
            {
                this._IsLocal = this.IsLocal;
                data[isLocal] = this.IsLocal;

                bChanged = true;
            }

            if (_FirstName != this.FirstName)
            {
                this._FirstName = this.FirstName;
                data[firstName] = this.FirstName;

                bChanged = true;
            }

            if (_LastName != this.LastName)
            {
                this._LastName = this.LastName;
                data[lastName] = this.LastName;

                bChanged = true;
            }

            if (_CameraShare_StatePrev != this.CameraShare_StatePrev)
            {
                this._CameraShare_StatePrev = this.CameraShare_StatePrev;
                data[cameraShare_StatePrev] = (int)this.CameraShare_StatePrev;

                bChanged = true;
            }

            if (_CameraShare_State != this.CameraShare_State)
            {
                this._CameraShare_State = this.CameraShare_State;
                data[cameraShare_State] = (int)this.CameraShare_State;

                bChanged = true;
            }

            // The master is compared by reference, so a different user object with the same UserId
            // still counts as a change.
            if (_CameraShare_Master != this.CameraShare_Master)
            {
                this._CameraShare_Master = this.CameraShare_Master;
                data[cameraShare_Master] = this.CameraShare_Master != null ? this.CameraShare_Master.UserId : "";

                bChanged = true;
            }

            if (_CameraShare_JoinRequests != this.CameraShare_JoinRequests)
            {
                this._CameraShare_JoinRequests = this.CameraShare_JoinRequests;
                data[cameraShare_JoinRequests] = this.CameraShare_JoinRequests;

                bChanged = true;
            }

            if (_CameraShare_Slaves != this.CameraShare_Slaves)
            {
                this._CameraShare_Slaves = this.CameraShare_Slaves;
                data[cameraShare_Slaves] = this.CameraShare_Slaves;

                bChanged = true;
            }

            if (_CameraShare_SwapRequest != this.CameraShare_SwapRequest)
            {
                this._CameraShare_SwapRequest = this.CameraShare_SwapRequest;
                data[cameraShare_SwapRequest] = this.CameraShare_SwapRequest;

                bChanged = true;
            }

            return bChanged;
        }
    }

    class NetworkClient : amazon.lib.Notifier.NetworkBaseClient
    {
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
            OnGetCameraPosition,
        }

        /// <summary>
        /// Values follow declaration order starting at 0, and _OpEvent casts the incoming JSON int
        /// straight to this enum. Inserting or reordering members changes which operation a given
        /// number selects.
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

            OpCameraPosition,
        }

        const string onCmd = "onCmd";
        const string opCmd = "opCmd";

        const string remoteControl = "remote";
        const string cameraPosition = "campos";
        float[] cameraPos;

        /// <summary>
        /// Returns the shared base instance as NetworkClient, or null if that instance is some
        /// other type.
        /// </summary>
        public static NetworkClient Client { get { return amazon.lib.Notifier.NetworkBaseClient.Instance as NetworkClient; } }


        /// <summary>
        /// Makes each user created through this override a NetworkUserExt. The casts to
        /// NetworkUserExt in the handlers below rely on this.
        /// </summary>
        public override amazon.lib.Notifier.NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            return new NetworkUserExt(userId, firstName, lastName, avatarUrl, eMail);
        }


        /// <summary>
        /// Refreshes the joining user's cache. The JSON of changed fields is not used any further.
        /// </summary>
        protected override void OnNetworkUser_Joined(amazon.lib.Notifier.NetworkUser user)
        {
            NetworkUserExt user_ext = user as NetworkUserExt;

            if (!string.IsNullOrEmpty(user_ext.UserId))
            {
                LitJson.JsonData args;
                user_ext.update(out args);
            }
        }

        /// <summary>
        /// Refreshes the departing user's cache in the same way as a join.
        /// </summary>
        protected override void OnNetworkUser_Leaved(amazon.lib.Notifier.NetworkUser user)
        {
            NetworkUserExt user_ext = user as NetworkUserExt;

            if (!string.IsNullOrEmpty(user_ext.UserId))
            {
                LitJson.JsonData args;
                user_ext.update(out args);
            }
        }

        /// <summary>
        /// Refreshes every user in the current room. When there is no room, nothing happens.
        /// </summary>
        protected override void OnNetworkUser_SyncStates()
        {
            if (CurrentEvvirelRoom != null)
            {
                foreach (var user in CurrentEvvirelRoom.Users.Values)
                {
                    LitJson.JsonData args;
                    (user as NetworkUserExt).update(out args);

                }
            }
        }

        /// <summary>
        /// data must contain opCmd as an int. userId is optional; if it is missing, there is no
        /// room, or the id is not in the room, user stays null and is passed on as null. Example:
        /// {"opCmd": 0, "userId": "u1"} runs OpCameraShare_Request_Join for room user u1 and then
        /// resyncs all users.
        /// </summary>
        protected internal void _OpEvent(LitJson.JsonData data)
        {
            _OpCmd op = (_OpCmd)(int)data[opCmd];

            string userId = null;
            amazon.lib.Notifier.NetworkUser user = null;
            if (data.TryGetValue(NetworkUserExt.userId, ref userId) && CurrentEvvirelRoom != null)
                CurrentEvvirelRoom.Users.TryGetValue(userId, out user);

            switch (op)
            {
                // Only the two request operations resync every user's state afterwards; the other
                // cases do not.
                case _OpCmd.OpCameraShare_Request_Join:
                    OpCameraShare_Request_Join(user);
                    OnNetworkUser_SyncStates();
                    break;

                case _OpCmd.OpCameraShare_Answer_Join_Cancel:
                    OpCameraShare_Answer_Join_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_Request_Swap:
                    OpCameraShare_Request_Swap(user);
                    OnNetworkUser_SyncStates();
                    break;

                case _OpCmd.OpCameraShare_Answer_Swap_Cancel:
                    OpCameraShare_Answer_Swap_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_JoinToMaster:
                    OpCameraShare_JoinToMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakFromMaster:
                    OpCameraShare_BreakFromMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakSlave:
                    OpCameraShare_BreakSlave(user);
                    break;

                case _OpCmd.OpCameraShare_BreakMaster:
                    // BreakMaster takes no user, so any userId in the message is ignored.
                    OpCameraShare_BreakMaster();
                    break;

                case _OpCmd.OpCameraShare_SwapSlave:
                    OpCameraShare_SwapSlave(user);
                    break;

                case _OpCmd.OpCameraPosition:
                    // The camera position op receives the whole JSON object instead of a user.
                    OpCameraPosition(data);
                    break;
            }
        }

        /// <summary>
        /// Refreshes only the local user's cache. The state argument is not read, because update
        /// takes the current state from the user object.
        /// </summary>
        protected override void OnCameraShare_LocalUser_State(amazon.lib.Notifier.NetworkUser.CameraShareState state)
        {
            LitJson.JsonData args;
            (LocalUser as NetworkUserExt).update(out args);
        }

        /// <summary>
        /// These camera-share event overrides have empty bodies, so the events have no effect in
        /// this client.
        /// </summary>
        protected override void OnCameraShare_RequestJoin(amazon.lib.Notifier.NetworkUser master)
        {
        }

        protected override void OnCameraShare_AnswerJoin_Ok(amazon.lib.Notifier.NetworkUser slave)
        {
        }

        protected override void OnCameraShare_AnswerJoin_Cancel(amazon.lib.Notifier.NetworkUser slave)
        {
        }

        protected override void OnCameraShare_RequestSwap(amazon.lib.Notifier.NetworkUser slave)
        {
        }

        protected override void OnCameraShare_AnswerSwap_Ok(amazon.lib.Notifier.NetworkUser master)
        {
        }

        protected override void OnCameraShare_AnswerSwap_Cancel(amazon.lib.Notifier.NetworkUser master)
        {
        }

        protected override void OnSetCameraControl(bool bRemoteControl)
        {
        }

        protected override void OnGetCameraPosition(float[] raw)
        {
        }

        void OpCameraPosition(LitJson.JsonData args)
        {
        }

        /// <summary>
        /// Posts only when cameraPos holds a value; while it is null, nothing is sent.
        /// </summary>
        protected override void OnPostCameraPosition()
        {
            if (cameraPos == null)
                return;

            PostCameraPosition(cameraPos);
        }


        protected override bool IsConnectionEnable => false;


        /// <summary>
        /// Stores the Environment right as an int in the existing custom property 2 and sets the
        /// RelayCache flag. It then adds five more custom properties, keyed 14 to 18, with fixed
        /// float and int values.
        /// </summary>
        public NetworkClient():base()
        {
            LocalEvvirelPlayer.CustomProperties[2].asInt.val = (int)PlayerRight.Environment;
            LocalEvvirelPlayer.Flags = ActorFlag.RelayCache;

            LocalEvvirelPlayer.CustomProperties.Add(14, new Obj(60.0f));
            LocalEvvirelPlayer.CustomProperties.Add(15, new Obj(1000.0f));
            LocalEvvirelPlayer.CustomProperties.Add(16, new Obj(5.5f));

            LocalEvvirelPlayer.CustomProperties.Add(17, new Obj(-1));
            LocalEvvirelPlayer.CustomProperties.Add(18, new Obj(0));
        }
    }
}
