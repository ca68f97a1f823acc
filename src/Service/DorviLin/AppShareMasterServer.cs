/*
 * Acts as the service's own in-process app. It answers the other apps' RPCs: per-folder project
 * and database locks, one connection lock, online state, proxy, login, two-factor and logout,
 * folder checks, connect control, IFC export and an import scheduler run by a launched GUI app.
 * Launched programs are paired with their later connection through a counter passed in an
 * environment variable, which OnConnected matches against each pending launch. OnlineStart must
 * run before online state is served directly. When an app connects, OnReplicated sends it the
 * online state and every held lock. AppShareMasterPeer hands router messages addressed to peer 0
 * to this app's OnInputMsg.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;

using vim;
using ralveto;

using LitJson;

using amazon.lib;
using Web = amazon.lib.Web;
using Utils = ralveto.Utils;
using System.Windows;

namespace DorviLin
{
    /// <summary>
    /// Methods named rpc* are the handlers other apps call. Each gets the sending app, the raw
    /// payload and, for requests, an answer callback that sends the reply bytes back.
    /// </summary>
    public class AppShareMasterServer : AppServer
    {
        // ----------- AppShareMasterServer
        #region lockHost_implementation
        private Dictionary<string, LockHostServer> mapLockHostProject = new Dictionary<string, LockHostServer>();
        private Dictionary<string, LockHostServer> mapLockHostDB = new Dictionary<string, LockHostServer>();

        /// <summary>
        /// Finds or creates the host for the folder named in the payload (MsgArg.asString) and
        /// queues the caller on it. The lookup and creation run under the map's lock, so two first
        /// requests for the same folder share one host. The reply is sent only when the lock is
        /// granted, and progress is passed through to the host.
        /// </summary>
        private void lockHostServer(Dictionary<string, LockHostServer> mapLockHost, string id, AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // Case is folded, so "C:\Work\Proj" and "c:\work\proj" name one lock.
            string ProjectFolder = MsgArg.Deserialize(data).asString.ToLowerInvariant();
            lock (mapLockHost)
            {
                LockHostServer lockHost;
                // On a miss TryGetValue leaves lockHost null, which makes the next lines create
                // and register a host.
                mapLockHost.TryGetValue(ProjectFolder, out lockHost);
                if (lockHost == null)
                {
                    lockHost = new LockHostServer(id, ProjectFolder);
                    mapLockHost.Add(ProjectFolder, lockHost);
                }
                // The reply carries no data, because being answered at all is the grant.
                lockHost.requestLock(from, () => 
                {
                    answer(null);
                }, progress);
            }
        }

        /// <summary>
        /// The Project and DB kinds use separate maps and IDs, so one folder can be locked under
        /// each kind independently.
        /// </summary>
        public void rpcLockHostProject(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            lockHostServer(mapLockHostProject, "LockHostProject", from, data, answer, progress);
        }
        public void rpcLockHostDB(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            lockHostServer(mapLockHostDB, "LockHostDB", from, data, answer, progress);
        }

        /// <summary>
        /// Whether the project database is locked already for the asking app: by the app it was
        /// started for (rpcTaskEdit), which waits on it, so the asker works under that lock and takes
        /// none of its own. The answer is one byte, 1 for locked.
        /// </summary>
        public void rpcRequestCheckDBState(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Only mirrors have startedFor. For any other sender the answer stays false.
            var mirror = from as AppMirrorServer;
            bool locked = false;
            lock (mapLockHostDB)
                foreach (var lockHost in mapLockHostDB.Values)
                    locked |= mirror != null && mirror.startedFor != null && lockHost.IsHeldBy(mirror.startedFor);
            answer(BitConverter.GetBytes(locked));
        }

        /// <summary>
        /// Sends the new app one rpcActionLockHost for each host that currently has a holder. Idle
        /// hosts are skipped because onlyActive is true.
        /// </summary>
        private void lockHostOnReplicated(AppCommon app)
        {
            foreach (var kv in mapLockHostProject)
                kv.Value.replicate(app, true);

            foreach (var kv in mapLockHostDB)
                kv.Value.replicate(app, true);
        }

        /// <summary>
        /// A named RPC.LockHost whose queue head is the current holder, as IsHeldBy and replicate
        /// read it. Every lock and unlock is broadcast to all apps.
        /// </summary>
        private class LockHostServer : RPC.LockHost
        {
            /// <summary>
            /// ID is the lock kind ("LockHostProject" or "LockHostDB"). It is distinct from the id
            /// override, which also appends the folder.
            /// </summary>
            public string ID { get; private set; }
            public string ProjectFolder { get; private set; }

            /// <summary>
            /// Reports this host's holder. The payload's asInt is the holder's PeerID, or -1 when
            /// the queue is empty, and asStrings is [kind, folder]. With to null it goes to all
            /// apps, otherwise only to that app. With onlyActive an empty queue sends nothing.
            /// </summary>
            public void replicate(AppCommon to, bool onlyActive = false)
            {
                RPC.LockHost.Item item = null;
                // The queue head is read under the instance lock. The message is built and sent
                // after the lock is released.
                lock (this) { if (this.queue.Count > 0) item = this.queue.First.Value; }
                int userPeerID = -1;
                // For example, a holder with PeerID 3 on "c:\p" under DB sends 3 with
                // ["LockHostDB", "c:\p"]. An empty queue sends -1.
                if (item != null) userPeerID = item.app.PeerID;
                else if (onlyActive) return;
                byte[] data = MsgArg.SerializeToBytes(
                    new MsgArg
                    {
                        asInt = new MsgArgInt { val = userPeerID },
                        asStrings = new MsgStrings { list = new List<string> { ID, ProjectFolder } }
                    });
                if (to != null) { ServiceServer.Singleton.appShare.rpc.action("rpcActionLockHost", data, to, false); }
                else ServiceServer.Singleton.appShare.rpc.actionBroadcast("rpcActionLockHost", data);
            }

            /// <summary>
            /// Compares by reference with the queue head, so only the app object that holds the
            /// lock matches.
            /// </summary>
            public bool IsHeldBy(AppCommon app)
            {
                lock (this) return this.queue.Count > 0 && this.queue.First.Value.app == app;
            }

            /// <summary>
            /// For example, "LockHostDB+c:\work\proj".
            /// </summary>
            public override string id { get { return ID + "+" + ProjectFolder; } }

            /// <summary>
            /// Called on a grant. It broadcasts so every app sees the new holder.
            /// </summary>
            protected override void locked(AppCommon app)
            {
                replicate(null, false);
                SLog.Write("{0} locked by {1}:{2}", id, app.PeerID, app.config.type);
            }
            /// <summary>
            /// Called on a release. The broadcast carries whatever the queue head is at this point,
            /// or -1 if the queue is empty.
            /// </summary>
            protected override void unlocked(AppCommon app)
            {
                replicate(null, false);
                SLog.Write("{0} unlocked by {1}:{2}", id, app.PeerID, app.config.type);
            }
            public LockHostServer(string id, string projectFolder)
            {
                this.ID = id;
                this.ProjectFolder = projectFolder;
            }
        }
        #endregion  // lockHost_implementation

        #region OnlineService
        Usr online_usr = new Usr();
        /// <summary>
        /// Set at the end of OnlineStart. Until then rpcRequestOnlineState defers its answer and
        /// onlineOnReplicated sends nothing.
        /// </summary>
        private bool online_started = false;
        /// <summary>
        /// Allows one proxy, login, two-factor or logout operation at a time. Calls arriving while
        /// it is set get BUSY with the current state. It is cleared under
        /// lock(ServiceServer.Singleton) when the operation ends.
        /// </summary>
        private bool online_requesting = false;

        /// <summary>
        /// Serializes Web's current online snapshot. doesErrorHappen is passed through unchanged,
        /// and only the logout broadcast sets it.
        /// </summary>
        private byte[] onlineGetMsg(bool doesErrorHappen = false) 
        {
            MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: doesErrorHappen);
            return MsgOnline.SerializeToBytes(msg);
        }

        public void rpcRequestOnlineState(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Before OnlineStart the answer is queued on MainThreadActions rather than sent on the
            // calling thread. The message is built when the queued action runs.
            if (!this.online_started)
            {
                MainThreadActions.Add(delegate()
                {
                    answer(this.onlineGetMsg(doesErrorHappen: false));
                });
                return;
            }
            answer(this.onlineGetMsg(doesErrorHappen: false));
        }

        public void rpcActionOnlineForceUpdate(AppCommon from, byte[] data)
        {
            Web.CheckConnectForceUpdate();
        }

        /// <summary>
        /// Applies the proxy settings from the payload's proxy_setting on a pool thread. The answer
        /// is the online state with the result code from either applying and checking the settings
        /// or turning the proxy off.
        /// </summary>
        public void rpcRequestOnlineProxy(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (this.online_requesting)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.BUSY;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            this.online_requesting = true;
            Web.CheckConnectUpdateStop();

            ThreadPool.QueueUserWorkItem(state => 
            {
                try
                {
                    MsgProxySetting m = MsgOnline.Deserialize(data).proxy_setting;

                    ralveto.Utils.ProxySetting setting = new ralveto.Utils.ProxySetting()
                    {
                        IsOn = m.IsOn,
                        host = m.host,
                        port = m.port,
                        BypassOnLocal = m.BypassOnLocal,
                        Password = m.Password,
                        UserName = m.UserName,
                    };
                    // The settings are stored on Web first. IsOn then picks whether they are
                    // applied and checked or the proxy is turned off.
                    Web.ProxySettings = setting;
                    if (setting.IsOn)
                    {
                        Web.ApplyChangesAndCheck(delegate(Result res)
                        {
                            MsgOnline lm = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                            lm.res = (int)res;
                            answer(MsgOnline.SerializeToBytes(lm));
                        });
                    }
                    else
                    {
                        Web.TurnProxyOff(delegate (Result res)
                        {
                            MsgOnline lm = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                            lm.res = (int)res;
                            answer(MsgOnline.SerializeToBytes(lm));
                        });
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
                finally
                {
                    // The flag is cleared when this work item ends, whether or not the Web
                    // callbacks have run by then.
                    lock (ServiceServer.Singleton)
                    {
                        this.online_requesting = false;
                    }
                }
            });
        }

        /// <summary>
        /// Login with email, password and remember_me. It answers BUSY if another operation is
        /// running and NO_CONNECTION unless Web reports connected. The request's region, if any, is
        /// JSON for a ServerNode, and the reply carries back the region the login settled on.
        /// </summary>
        public void rpcRequestOnlineLogin(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (this.online_requesting)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.BUSY;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            // IsConnected is a nullable bool, as the change handler's parameters show. A null or
            // unknown state is therefore refused just like false.
            if (Web.IsConnected != true)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.NO_CONNECTION;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            this.online_requesting = true;
            ThreadPool.QueueUserWorkItem(delegate (object _state)
            {
                MsgOnline request_msg = MsgOnline.Deserialize(data);
                ServerNode current_region = null;
                if (request_msg.region != null)
                {
                    // The region arrives as JSON and is turned into a ServerNode with LitJson.
                    current_region = JsonMapper.ToObject<ServerNode>(request_msg.region);
                }
                this.online_usr.RequestLogin(request_msg.email, request_msg.pwd, current_region, request_msg.remember_me, delegate(ServerNode region, ResultInfo res)
                {
                    // The flag is cleared before the reply is built, so the next request can start
                    // as soon as this one has an answer.
                    lock (ServiceServer.Singleton)
                    {
                        this.online_requesting = false;
                    }
                    MsgOnline response_msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                    if (region != null)
                    {
                        // When the callback gives no region, response_msg.region keeps whatever
                        // ShareOnlineGetMsg put there.
                        response_msg.region = JsonMapper.ToJson(region);
                    }
                    response_msg.res = (int)res.res;
                    response_msg.res_info = res.info;
                    answer(MsgOnline.SerializeToBytes(response_msg));
                });
            });
        }

        /// <summary>
        /// Same gates and flow as rpcRequestOnlineLogin. The callback also returns key and method,
        /// which the reply carries so the client can send them back with the code in
        /// rpcRequestOnline2fa.
        /// </summary>
        public void rpcRequestOnlineLogin2fa(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (this.online_requesting)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.BUSY;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            if (Web.IsConnected != true)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.NO_CONNECTION;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            this.online_requesting = true;
            ThreadPool.QueueUserWorkItem(delegate (object _state)
            {
                MsgOnline request_msg = MsgOnline.Deserialize(data);
                ServerNode current_region = null;
                if (request_msg.region != null)
                {
                    current_region = JsonMapper.ToObject<ServerNode>(request_msg.region);
                }
                this.online_usr.RequestLogin2fa(request_msg.email, request_msg.pwd, current_region, request_msg.remember_me, delegate(ServerNode region, string key, string method, ResultInfo res)
                {
                    lock (ServiceServer.Singleton)
                    {
                        this.online_requesting = false;
                    }
                    MsgOnline response_msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                    if (region != null)
                    {
                        response_msg.region = JsonMapper.ToJson(region);
                    }
                    response_msg.res = (int)res.res;
                    response_msg.res_info = res.info;
                    response_msg.key = key;
                    response_msg.method = method;
                    answer(MsgOnline.SerializeToBytes(response_msg));
                });
            });
        }

        /// <summary>
        /// Completes a two-factor login. It sends the email, region, remember_me and the key, code
        /// and method from the earlier step. The reply has the result but no region.
        /// </summary>
        public void rpcRequestOnline2fa(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (this.online_requesting)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.BUSY;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            if (Web.IsConnected != true)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.NO_CONNECTION;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            this.online_requesting = true;
            ThreadPool.QueueUserWorkItem(delegate (object _state)
            {
                MsgOnline request_msg = MsgOnline.Deserialize(data);
                ServerNode current_region = null;
                if (request_msg.region != null)
                {
                    current_region = JsonMapper.ToObject<ServerNode>(request_msg.region);
                }
                this.online_usr.Request2fa(request_msg.email, current_region, request_msg.remember_me, request_msg.key, request_msg.code, request_msg.method, 
                    delegate(ResultInfo res)
                    {
                        lock (ServiceServer.Singleton)
                        {
                            this.online_requesting = false;
                        }
                        MsgOnline response_msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                        response_msg.res = (int)res.res;
                        response_msg.res_info = res.info;
                        answer(MsgOnline.SerializeToBytes(response_msg));
                    });
            });
        }

        /// <summary>
        /// Unlike login, logout has no connection check and reads no payload. Only the busy flag
        /// gates it.
        /// </summary>
        public void rpcRequestOnlineLogout(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (this.online_requesting)
            {
                MsgOnline msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                msg.res = (int)amazon.lib.Result.BUSY;
                answer(MsgOnline.SerializeToBytes(msg));
                return;
            }
            this.online_requesting = true;
            ThreadPool.QueueUserWorkItem(delegate (object _state)
            {
                online_usr.RequestLogout(delegate(ResultInfo res)
                {
                    lock (ServiceServer.Singleton)
                    {
                        this.online_requesting = false;
                    }
                    MsgOnline response_msg = Web.ShareOnlineGetMsg(doesErrorHappen: false);
                    response_msg.res = (int)res.res;
                    response_msg.res_info = res.info;
                    answer(MsgOnline.SerializeToBytes(response_msg));
                });
            });
        }

        public void rpcActionOnlineForceCheckTicket(AppCommon from, byte[] data)
        {
            RevisionControl.RequestCheckTicket();
        }

        /// <summary>
        /// Sends the full online state to every app. It is hooked to the login, avatar and ready
        /// events in OnlineStart.
        /// </summary>
        void onlineBroadcast()
        {
            rpc.actionBroadcast("rpcActionOnline", this.onlineGetMsg());
        }

        /// <summary>
        /// Logout handler. It broadcasts the state with the event's error flag.
        /// </summary>
        void onlineLogoutBroadcast(bool doesErrorHappen)
        {
            rpc.actionBroadcast("rpcActionOnline", this.onlineGetMsg(doesErrorHappen));
        }

        /// <summary>
        /// The previous and new values are ignored: any connection change broadcasts the current
        /// state.
        /// </summary>
        void onlineOnIsConnectedChanged(bool? prev, bool? cur)
        {
            this.onlineBroadcast();
        }

        /// <summary>
        /// Sends the state only to the newly connected app, and only once OnlineStart has finished.
        /// </summary>
        void onlineOnReplicated(AppServer to)
        {
            if (this.online_started)
            {
                rpc.action("rpcActionOnline", this.onlineGetMsg(), to, false);
            }
        }
        #endregion OnlineService

        #region connection_lock

        /// <summary>
        /// A single lock, not one per folder. While it is held, the delegate set in OnlineStart
        /// returns false to Web.
        /// </summary>
        private RPC.LockHost lockHostConnection = new RPC.LockHost();

        /// <summary>
        /// Queues the caller on the connection lock and answers with no data once it is granted.
        /// </summary>
        public void rpcLockHostConnection(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            lockHostConnection.requestLock(from, () =>
            {
                answer(null);
            }, progress);
        }

        #endregion connection_lock

        /// <summary>
        /// The order matters: handlers and the update delegate are installed before checking
        /// starts. The ticket is restored before online_started is set, so no deferred request or
        /// replication sees a half-started state.
        /// </summary>
        public void OnlineStart()
        {
            Web.OnIsConnectedChanged += this.onlineOnIsConnectedChanged;
            RevisionControl.OnCurrentUserLogin += this.onlineBroadcast;
            RevisionControl.OnCurrentUserLogout += this.onlineLogoutBroadcast;
            RevisionControl.OnCurrentUserAvatar += this.onlineBroadcast;
            RevisionControl.OnCurrentUserReady += this.onlineBroadcast;
            // Evaluated by Web at the time of each call, so it follows the lock's current state.
            Web.checkConnectUpdateDelegate = () => !lockHostConnection.IsLocked;

            Web.CheckConnectStart(false);

            // try restore user ticket
            bool login = online_usr.Restore();
            SLog.Write("Restore ticket: {0}", login);

            // broadcast when no user is logged in
            if (!UserInfo.IsLogin)
            {
                this.onlineBroadcast();
            }
            online_started = true;
        }

        #region AppLaunch

        /// <summary>
        /// Reads the program path from the current-user key. It falls back to the same key under
        /// local machine when that value is missing or empty.
        /// </summary>
        private string getViewerLocation()
        {
            string location = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Evvirel4\Viewer", "Location");
            if (string.IsNullOrEmpty(location))
                location = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Viewer", "Location");
            return location;
        }

        /// <summary>
        /// Same current-user then local-machine lookup as getViewerLocation, for the editor's key.
        /// </summary>
        private string getEditorLocation()
        {
            string location = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Evvirel4\Editor", "Location");
            if (string.IsNullOrEmpty(location))
                location = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Editor", "Location");
            return location;
        }

        /// <summary>
        /// Same lookup pattern, but reads the LocationGUI value under the service key.
        /// </summary>
        private string getServiceGUILocation()
        {
            string location = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI");
            if (string.IsNullOrEmpty(location))
                location = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI");
            return location;
        }

        /// <summary>
        /// Each launch gets a unique counter value. The child inherits it through EVVIREL_CLIENT
        /// and reports it back when it connects, which is how OnConnected pairs a connection with
        /// its launch.
        /// </summary>
        static int environment_counter = 0;
        /// <summary>
        /// Every pending launch subscribes its own handler here. OnConnected calls them all, and
        /// each acts only on its own counter value.
        /// </summary>
        static Action<AppServer, string> eventOnConnected;

        /// <summary>
        /// Starts a program and calls result once the program's app connects with this launch's
        /// counter, or with null at once if starting fails. The counter is put in EVVIREL_CLIENT on
        /// this process's environment, which the started program inherits. args go in one of two
        /// ways: on the command line, or in envVariable when that is given.
        /// </summary>
        void launch(string location, string args, string envVariable, bool keepProcessPointer, Action<AppServer> result)
        {
            // Pre-incremented, so the first launch uses "1" and the second "2".
            string environment = (++environment_counter).ToString();
            Process processPtr = null;
            Action<AppServer, string> launched = null;
            // Declared as null first so the delegate can refer to itself and unsubscribe after its
            // one match.
            launched = delegate (AppServer app, string env)
            {
                if (String.Equals(env, environment))
                {
                    eventOnConnected -= launched;
                    // The Process is kept only on request and only for a real app. CloseAppProcess
                    // uses this entry later.
                    if (app != null && keepProcessPointer)
                    {
                        this.appProcesses.Add(app, processPtr);
                    }
                    result(app);
                    SLog.Write("Launched {0}, counter: {1}", location, environment);
                }
            };
            // Subscribed before the start, so a child that connects quickly is still matched.
            eventOnConnected += launched;
            try
            {
                Environment.SetEnvironmentVariable("EVVIREL_CLIENT", environment, EnvironmentVariableTarget.Process);
                SLog.Write("Launch {0}, counter: {1}", location, environment);

                // Clears the variable the previous launch set, unless this launch sets one again.
                // For example, after a launch with envVariable "X", a plain launch empties X so
                // the new child does not inherit the old args.
                if ((string.IsNullOrEmpty(envVariable) || string.IsNullOrEmpty(args)) && !string.IsNullOrEmpty(lastEnvVariable))
                {
                    Environment.SetEnvironmentVariable(lastEnvVariable, string.Empty, EnvironmentVariableTarget.Process);
                    lastEnvVariable = null;
                }
                // With no args the program starts bare. With envVariable the args go only in that
                // variable, and otherwise on the command line.
                if (string.IsNullOrEmpty(args))
                {
                    processPtr = Process.Start(location);
                }
                else if (!string.IsNullOrEmpty(envVariable))
                {
                    SLog.Write("  env: {0}: {1}", envVariable, args);
                    Environment.SetEnvironmentVariable(envVariable, args, EnvironmentVariableTarget.Process);
                    // Remembered so a later launch without envVariable or args can clear it.
                    lastEnvVariable = envVariable;
                    processPtr = Process.Start(location);
                }
                else 
                {
                    SLog.Write("  arg: {0}", args);
                    processPtr = Process.Start(location, args);
                }
                SLog.Write(string.Format("process '{0}' #{1} started", location, processPtr.Id));
            }
            catch (Exception ex)
            {
                // On failure the handler is removed and result gets null right away, so no later
                // connection can call it.
                eventOnConnected -= launched;
                SLog.Error("location = {1}: {0}", ex.ToString(), location);
                result(null);
            }
        }

        public void LaunchServiceGUI(Action<AppServer> result)
        {
            launch(getServiceGUILocation(), null, null, false, result);
        }

        /// <summary>
        /// A non-empty arg is wrapped in quotes, so a path with spaces such as C:\My Projects\a
        /// reaches the editor as one argument.
        /// </summary>
        public void LaunchEditor(string arg, Action<AppServer> result)
        {
            if (!string.IsNullOrEmpty(arg))
            {
                arg = "\"" + arg + "\"";
            }
            launch(getEditorLocation(), arg, null, false, result);
        }

        public void LaunchViewer(ProjectReference projectReference, string viewer_arg, Action<AppServer> result)
        {
            if (projectReference == null)
            {
                launch(getViewerLocation(), null, null, false, result);
            }
            else
            {
                string args = "";

                if (!string.IsNullOrEmpty(projectReference.BucketName))
                {
                    args = "bucketName=" + projectReference.BucketName;
                    if (!string.IsNullOrEmpty(projectReference.FilePath))
                    {
                        args = args + " fileToOpenUrl=\"file://" + projectReference.FilePath + "\"";
                    }
                }
                else if (!string.IsNullOrEmpty(projectReference.FilePath))
                {
                    args = "fileToOpenUrl=\"file://" + projectReference.FilePath + "\"";
                }
                if (!string.IsNullOrEmpty(viewer_arg))
                {
                    args = args + " " + viewer_arg;
                }
                
                launch(getViewerLocation(), args, null, false, result);
            }
        }

        /// <summary>
        /// An empty envVariable is passed as null. launch tests both values with IsNullOrEmpty, so
        /// the two branches reach it alike.
        /// </summary>
        public void LaunchCad(string location, string arg, string envVariable, bool keepProcessPointer, Action<AppServer> result)
        {
            if (string.IsNullOrEmpty(envVariable))
            {
                launch(location, arg, null, keepProcessPointer, result);
            }
            else
            {
                launch(location, arg, envVariable, keepProcessPointer, result);
            }
        }

        /// <summary>
        /// Works only on apps started with keepProcessPointer. The entry is removed first, then the
        /// main window is asked to close, and the process is killed if it has no main window. A
        /// pool thread then waits up to 5000 ms for the exit and kills the process if it is still
        /// running.
        /// </summary>
        public void CloseAppProcess(AppServer app)
        {
            if (appProcesses.ContainsKey(app))
            {
                Process process = appProcesses[app];
                appProcesses.Remove(app);
                try
                {
                    if (!process.HasExited)
                    {
                        SLog.Write(string.Format("try to close process window '{0}' #{1}...", process.ProcessName, process.Id));
                        if (!process.CloseMainWindow())
                        {
                            SLog.Write("  main window unavailable, killing the process...");
                            process.Kill();
                        }
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write("CloseAppProcess exception: {0}", ex.ToString());
                }
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // WaitForExit takes milliseconds, so this waits up to five seconds without
                        // blocking the caller.
                        if (!process.WaitForExit(5000))
                        {
                            SLog.Write(string.Format("Process '{0}' #{1} still alive, killing the process...", process.ProcessName, process.Id));
						    try
							{
                            	process.Kill();
							}
							catch (Exception ex2)
							{
								SLog.Write("process.Kill : {0}", ex2.Message);
							}
                        }
                    }
                    catch (Exception ex)
                    {
                        SLog.Write("CloseAppProcess exception: {0}", ex.ToString());
                    }
                });
            }
        }

        #endregion AppLaunch

        #region export_ifc

        /// <summary>
        /// The viewer's IFC export (RevisionControl.ExportToIFC): asString is the exporter's program,
        /// asObject the job (MsgIFC). The exporter is started, gets the job as its rpcExport takes it
        /// (vim.ArgsExportIFC) and reports its progress to the asker; the answer's asMessage is the
        /// exporter's result, "-1" when the export failed.
        /// </summary>
        public void exportToIfc(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            var arg = MsgArg.Deserialize(data);
            // The payload's asObject must hold a MsgIFC. Any other object throws here, before
            // anything is launched.
            var job = (MsgIFC)arg.asObject;
            var export = new ArgsExportIFC
            {
                project_path = job.filePath,
                ifc_path = job.ifc_path,
                ifc_type = job.ifc_type,
                visibilityRoot = job.visibilityRoot,
                domain = job.domain,
                users = job.users,
                date_by = job.Dateby,
                timeoutSec = job.timeoutSec,
                minDate = job.minDate.HasValue ? job.minDate.Value.Value : (DateTime?)null,
                maxDate = job.maxDate.HasValue ? job.maxDate.Value.Value : (DateTime?)null,
            };
            // Every outcome answers through this, with the result text in asMessage.
            Action<string> done = message => answer(MsgArg.SerializeToBytes(new MsgArg { asMessage = message }));
            // Starts the exporter program named in asString with no args. The callback runs when
            // the exporter's app connects, or with null if the start failed.
            this.LaunchCad(arg.asString, null, null, false, exporter =>
            {
                if (exporter == null)
                {
                    done("-1");
                    return;
                }
                // Sends the job as a task on the exporter's own rpc. Its progress reports go to
                // the asking app through progress.
                exporter.rpc.task("rpcExport", ArgsExportIFC.SerializeToBytes(export), (res, resData) =>
                {
                    // A reply counts only if the call returned Ok with data. Otherwise result is
                    // null and the export fails.
                    var result = res == RPC.Result.Ok && resData != null ? ArgsExportIFC.Deserialize(resData) : null;
                    if (result == null || result.res != 0)
                    {
                        SLog.Write("exportToIfc {0}: {1} {2}", job.ifc_path, res, result == null ? null : result.error_message);
                        done("-1");
                        return;
                    }
                    // Reached only when result.res is 0, so a successful export answers "0".
                    done(result.res.ToString());
                }, progress);
            });
        }
        #endregion export_ifc

        #region request_validateUNC

        public void rpcRequestValidateUNC(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Replies with the string RequestGetUNCPath gives for the path in the payload, wrapped
            // in MsgArg.asString.
            ralveto.Utils.RequestGetUNCPath(MsgArg.Deserialize(data).asString, res => {
                answer(MsgArg.SerializeToBytes(new MsgArg { asString = res }));
            }, false);
        }
        #endregion request_validateUNC

        #region access_control

        public void rpcOnEnableConnect(AppCommon from, byte[] data)
        {
            bool enable_connect = MsgArg.Deserialize(data).asBool.val;
            // Writes the payload's asBool value to the router's enable_connect.
            ServiceServer.Singleton.router.enable_connect = enable_connect;
        }

        public void rpcOnExitServiceAndStartViewer(AppCommon from, byte[] data)
        {
            // Queued on the main-thread action queue with a 0.2 delay. The viewer is launched
            // before Exit is called, and nothing waits for its app to connect.
            MainThreadActions.Add(0.2, delegate()
            {
                this.LaunchViewer(null, null, app => { });
                ServiceServer.Singleton.Exit(-1);
            });
        }
        #endregion access_control

        #region import sheduler
        /// <summary>
        /// The scheduler GUI app. It is set when the launch connects and cleared when the
        /// scheduling request returns, so null means no scheduler run is in progress.
        /// </summary>
        private AppShareGUIMirrorServer importSheduler;
        /// <summary>
        /// Set while a launch is pending, so repeated triggers do not start a second GUI program.
        /// </summary>
        private bool importShedulerLaunching;
        private bool importShedulerActivateGUI;
        /// <summary>
        /// Launches the service GUI and asks it to run the import schedule. The reply may carry the
        /// next run time as DateTime ticks in asUInt64, and a reactivation is scheduled for just
        /// after it.
        /// </summary>
        public void launchImportSheduler(bool activateGUI)
        {
            if (this.importSheduler != null) return;
            if (this.importShedulerLaunching)
            {
                this.importShedulerActivateGUI |= activateGUI;
                return;
            }
            this.importShedulerActivateGUI = activateGUI;
            this.importShedulerLaunching = true;
            this.LaunchServiceGUI(delegate (AppServer app)
            {
                this.importShedulerLaunching = false;
                this.importSheduler = app as AppShareGUIMirrorServer;
                if (this.importSheduler != null)
                {
                    // The reply comes when the GUI finishes its scheduling request. Any reply,
                    // even an error, frees importSheduler for the next trigger.
                    this.importSheduler.rpc.request("rpcRequestImportShedule", MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = activateGUI } }), delegate (RPC.Result res, byte[] _data)
                    {
                        if (res != RPC.Result.Ok)
                        {
                            SLog.Write("ImportSheduler rpc.error: {0}", res);
                        }
                        this.importSheduler = null;
                        if (_data != null)
                        {
                            try
                            {
                                MsgArg m = MsgArg.Deserialize(_data);
                                if (m.asUInt64 != null)
                                {
                                    DateTime dt = new DateTime((long)m.asUInt64.val);
                                    TimeSpan sleep = dt - DateTime.Now;
                                    // One second is added so the wake-up lands after the due time.
                                    // For example, a run due 30 s from now sleeps 31 s, while one
                                    // more than 1 s in the past schedules nothing.
                                    double secsleep = sleep.TotalSeconds + 1;
                                    if (secsleep > 0)
                                    {
                                        SLog.Write("ImportSheduler.doSleep {0}sec", secsleep);
                                        // The scheduled call finds importSheduler null and so
                                        // relaunches the GUI without activating it.
                                        vim.MainThreadActions.Add(secsleep, () => this.rpcActionActivateImportSheduler(null, null));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                SLog.Write("{0}", ex.ToString());
                            }
                        }
                    });
                    return;
                }
                SLog.Write("Error launching ImportSheduler");
            });
        }

        /// <summary>
        /// If no scheduler is running, this launches one with the GUI not activated. Otherwise it
        /// forwards the action to the running app.
        /// </summary>
        public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
        {
            if (this.importSheduler == null)
            {
                this.launchImportSheduler(false);
                return;
            }
            this.importSheduler.rpc.action("rpcActionActivateImportSheduler", null, this.importSheduler, false);
        }

        /// <summary>
        /// Same as rpcActionActivateImportSheduler, except a new launch asks for the GUI to be
        /// activated.
        /// </summary>
        public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
        {
            if (this.importSheduler == null)
            {
                this.launchImportSheduler(true);
                return;
            }
            this.importSheduler.rpc.action("rpcActionActivateImportShedulerGUI", null, this.importSheduler, false);
        }
        #endregion import sheduler

        #region application_finction

        /// <summary>
        /// The environment variable set for the previous launch, which launch clears when it next
        /// starts a program without one.
        /// </summary>
        private string lastEnvVariable;

        /// <summary>
        /// Launched processes by their connected app, for CloseAppProcess. Only launches with
        /// keepProcessPointer add entries.
        /// </summary>
        private Dictionary<AppServer, Process> appProcesses = new Dictionary<AppServer, Process>();

        /// <summary>
        /// Called by ServiceServer for each connection, with the counter the app reported. Every
        /// pending launch hears it, and only the one whose counter matches completes and
        /// unsubscribes.
        /// </summary>
        public void OnConnected(AppServer app, string environment)
        {
            if (eventOnConnected != null)
                eventOnConnected(app, environment);
        }

        public override void OnDisconnected(AppServer app)
        {
            base.OnDisconnected(app);
        }

        /// <summary>
        /// Brings a newly connected app up to date: online state first, then each lock that
        /// currently has a holder.
        /// </summary>
        public void OnReplicated(AppServer to)
        {
            this.onlineOnReplicated(to);
            this.lockHostOnReplicated(to);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
        }

        public override void RequestLogFiles(Action<List<string>> answer)
        {
            ralveto.Utils.LogHelper.RequestLogFiles(answer);
        }

        #endregion application_finction

        public AppShareMasterServer(RouterServer.Peer peer) : base(peer, new AppConfig
        {
            type = AppType.Share,
            minor_version = 1,
            major_version = 0,
        })
        {
        }
    }

    /// <summary>
    /// An in-process router peer for the service's own app, with no pipe behind it. Messages
    /// addressed to this peer are handed to the app along with the sending app, found by
    /// src_peer_id. Other messages, or messages from a peer with no app, are dropped.
    /// </summary>
    class AppShareMasterPeer : RouterServer.Peer
    {
        public override bool _write(Router.Msg msg)
        {
            if (this.app != null && msg.peer_id == this.ID)
            {
                RouterServer.Peer peer = ServiceServer.Singleton.router.peers[msg.src_peer_id];
                if (peer != null && peer.app != null)
                {
                    this.app.OnInputMsg(peer.app, msg);
                }
            }
            // Always reports the write as done, whether or not the message was delivered.
            return true;
        }

        public override void start()
        {
            // Only marks the peer connected. ServiceServer.Begin calls this before the router
            // starts.
            this.connected = true;
        }

        public override void abort()
        {
            this.connected = false;
        }

        public AppShareMasterPeer(RouterServer THIS, int pipe_id, byte ID) : base(THIS, pipe_id, ID)
        {
            
        }
    }
}
