/*
 * Runs remote procedure calls between apps on top of the owner's Post: one-way actions,
 * request/answer calls, and long-running tasks with progress, cancel and optional two-way pipes,
 * plus a lock queue built on tasks. Each outgoing request or task gets a marker from a counter in
 * this instance and stays in requestMap or taskRequestMap until its answer arrives or its target
 * disconnects. Incoming tasks are kept in taskMap under "method:peer:marker". Incoming traffic
 * enters through OnInputMsgRPC, which dispatches on the MsgRPC code. Handlers are public methods
 * of the owner found by name and a fixed parameter list. OnDisconnected fails or cancels whatever
 * is pending with a departed app.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using ralveto;

namespace DorviLin
{
    public partial class RPC
    {
        /// <summary>
        /// Actions go out through Post with this type byte; requests, answers and all task traffic
        /// use rpcRouterType as Router.Msg messages addressed to one peer id.
        /// </summary>
        private const byte rpcPostType = 62;
        private const byte rpcRouterType = 190;

        /// <summary>
        /// The owner both sends the messages and hosts the handlers that reflection finds.
        /// </summary>
        protected AppCommon owner;
        public RPC(AppCommon owner)
        {
            this.owner = owner;
        }
        // action
        public void action(string method, byte[] data, AppCommon to_app = null, bool include_server_mirror = false)
        {
            var msgRPC = new MsgRPC { code = MsgRPC.Code.action, method = method, data = data };
            owner.Post(MsgRPC.SerializeToBytes(msgRPC), rpcPostType, to_app, include_server_mirror);
        }
        public void actionBroadcast(string method, byte[] data)
        {
            var msgRPC = new MsgRPC { code = MsgRPC.Code.action, method = method, data = data };
            owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), rpcPostType);
        }
        private void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            // GetMethod with a type list finds only public methods; the handler must take exactly
            // (AppCommon, byte[]), and its return value is ignored.
            MethodInfo methodInfo = owner.GetType().GetMethod(msgRPC.method, new[] { typeof(AppCommon), typeof(byte[]) });
            if (methodInfo == null)
            {
                SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
                return;
            }
            // Exceptions from the handler are not caught here, so they reach the caller of
            // OnInputMsgRPC wrapped by Invoke.
            methodInfo.Invoke(owner, new object[] { from, msgRPC.data });
        }
        // request
        public enum Result { Ok=0, Disconnected = -1, NotFound = -2, Dublicate = -3, Exception = -4, Fail = -5 }
        public class ProgressAsync : ProgressAsyncBase
        {
            override protected void doUpdate()
            {
                if (update == null) return;
                // The reported value is recorded before the callback runs, and a throwing callback
                // is only logged, so progress reporting never throws to its caller.
                value_reported = value;
                try
                {
                    update(this);
                }
                catch (System.Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
            /// <summary>
            /// The text is set only for this one callback and cleared right afterwards.
            /// </summary>
            public void post(string message)
            {
                this.message = message;
                doUpdate();
                this.message = null;
            }
            public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) { }
        }
        /// <summary>
        /// Pending outgoing requests by marker; every access holds lock(this).
        /// </summary>
        Dictionary<int, Request> requestMap = new Dictionary<int, Request>();
        class Request
        {
            public AppCommon target;
            public Action<Result, byte[]> answer;
        }
        int requestMarker = 0;
        public void request(string method, byte[] data, Action<Result, byte[]> answer)
        {
            request(owner, method, data, answer);
        }
        public void request(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer)
        {
            // All three apps must be connected; otherwise answer runs at once on the caller's
            // thread with Disconnected, before this method returns.
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }
            int marker = 0;
            // The counter is read and increased under the lock, so concurrent calls get distinct
            // markers, e.g. 0 then 1.
            lock (this) { marker = requestMarker++; }
            var msgRPC = new MsgRPC { code = MsgRPC.Code.request, marker = marker, method = method, data = data };
            var msg = new Router.Msg { type = rpcRouterType, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)target.PeerID };
            var req = new Request { target = target, answer = answer };
            // The entry is stored before Post so that an answer arriving quickly finds it.
            lock (this) { requestMap.Add(msgRPC.marker, req); }
            owner.Post(msg);
        }
        /// <summary>
        /// Answers go to the sender's peer id with the request's marker. A missing handler sends
        /// NotFound, a throwing one sends Exception, and a handler may call the answer action
        /// later, after it has returned.
        /// </summary>
        private void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            Func<MsgRPC> makeMsgRPC = () => // creates answer rpc
            {
                return new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, };
            };
            Func<MsgRPC, Router.Msg> makeMsg = (MsgRPC _msgRPC) => // creates answer ipc
            {
                return new Router.Msg { type = rpcRouterType, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id };
            };
            MethodInfo methodInfo = null;
            try
            {
                // GetMethod can throw, for example on an ambiguous match; the exception is logged
                // and methodInfo stays null, which leads to NotFound.
                methodInfo = owner.GetType().GetMethod(msgRPC.method, new[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>) });
            }
            catch (System.Exception e)
            {
                SLog.Write("{0}", e.ToString());
            }
            if (methodInfo == null)
            {
                var msgRPC_Disconnected = makeMsgRPC();
                msgRPC_Disconnected.result = (int)Result.NotFound;
                owner.Post(makeMsg(msgRPC_Disconnected));
                SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
                return;
            }
            // Each call posts an Ok answer; the requester removes its entry on the first one, so
            // later answers are dropped by onAnswer.
            Action<byte[]> answer = (byte[] data) =>
            {
                var _msgRPC = makeMsgRPC();
                _msgRPC.data = data;
                _msgRPC.result = (int)Result.Ok;
                owner.Post(makeMsg(_msgRPC));
            };
            try
            {
                methodInfo.Invoke(owner, new object[] { from, msgRPC.data, answer });
            }
            catch (System.Exception e)
            {
                SLog.Write("{0}", e.ToString());
                var msgRPC_Disconnected = makeMsgRPC();
                msgRPC_Disconnected.result = (int)Result.Exception;
                owner.Post(makeMsg(msgRPC_Disconnected));
            }
        }
        /// <summary>
        /// Unknown markers, from requests already answered or failed by a disconnect, are ignored.
        /// The entry is removed under the lock, and the callback then runs on the thread pool, not
        /// on the receiving thread.
        /// </summary>
        private void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            Request req = null;
            lock (this)
            {
                if (!requestMap.TryGetValue(msgRPC.marker, out req)) return;
                requestMap.Remove(msgRPC.marker);
            }
            System.Threading.Tasks.Task.Run(() => { req.answer((Result)msgRPC.result, msgRPC.data); });
        }
        void onRequestDisconnected(AppCommon app)
        {
            // Markers are collected first and removed afterwards, because a Dictionary cannot be
            // changed while foreach is enumerating it.
            List<int> close_list = null;
            lock (this)
            {
                foreach (var u in requestMap)
                {
                    if (u.Value.target == app)
                    {
                        if (close_list == null) close_list = new List<int>();
                        close_list.Add(u.Key);
                    }
                }
            }
            if (close_list != null) foreach (int u in close_list)
            {
                try
                {
                    Request req = null;
                    lock (this)
                    {
                        // An answer may remove the entry between the two locks; the indexer then
                        // throws KeyNotFoundException, which is logged, and the loop goes on with
                        // the next marker.
                        req = requestMap[u];
                        requestMap.Remove(u);
                    }
                    // Unlike onAnswer, this callback runs synchronously on the thread that
                    // reported the disconnect.
                    req.answer(Result.Disconnected, null);
                }
                catch (System.Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
        }

        // task
        public void task(string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            task(owner, method, data, answer, progress, pipeClient);
        }
        /// <summary>
        /// Same connection check and synchronous Disconnected answer as request. Cancelling
        /// progress sends task_cancel to the host, and a pipeClient is bound here so that Put can
        /// reach the host.
        /// </summary>
        public void task(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }
            int marker = 0;
            // Tasks have their own counter, so a request and a task can share a number; they are
            // kept in different maps.
            lock (this) { marker = taskRequestMarker++; }
            Func<MsgRPC> makeMsgRPC = () => // creates request rpc
            {
                // Every outgoing message carries the method because the host's key combines
                // method, peer and marker; a cancel without the method would match no task.
                return new MsgRPC { marker = marker, method = method, };
            };
            Func<MsgRPC, Router.Msg> makeMsg = (MsgRPC _msgRPC) => // create message
            {
                return new Router.Msg { type = rpcRouterType, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = (byte)target.PeerID };
            };
            var taskRequest = new TaskRequest { target = target, answer = answer, progress = progress, pipeClient = pipeClient, method = method, };
            if (progress != null)
            {
                // The listener stays registered until the answer or a disconnect removes it.
                taskRequest.progress_listener = () => // cancel request listener, activated when user press cancel button
                {
                    var msgRPC_Cancel = makeMsgRPC();
                    msgRPC_Cancel.code = MsgRPC.Code.task_cancel;
                    owner.Post(makeMsg(msgRPC_Cancel));
                };
                progress.AddCancelRequestListener(taskRequest.progress_listener);
            }
            if (pipeClient != null)
            {
                pipeClient.rpc = this;
                pipeClient.marker = marker;
            }
            lock (this) { taskRequestMap.Add(marker, taskRequest); }
            {
                var msgRPC = makeMsgRPC();
                // The code tells the host whether to look for the four- or the five-parameter
                // handler.
                msgRPC.code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe;
                msgRPC.data = data;
                owner.Post(makeMsg(msgRPC));
            }
        }
        void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            TaskRequest req = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out req)) return;
                taskRequestMap.Remove(msgRPC.marker);
            }
            // The cancel listener is removed so that a later cancel does not post for a task that
            // has finished.
            if (req.progress_listener != null) req.progress.RemCancelRequestListener(req.progress_listener);
            System.Threading.Tasks.Task.Run(() => { req.answer((Result)msgRPC.result, msgRPC.data); });
        }
        /// <summary>
        /// The entry stays in the map because a task sends many progress messages before its one
        /// answer. The operation counts are applied first, then the progress value and text.
        /// </summary>
        void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            TaskRequest task = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out task)) return;
            }
            if (task.progress != null)
            {
                var progress = MsgProgress.Deserialize(msgRPC.data);
                task.progress.setOperation(progress.operation, progress.complete, progress.total);
                task.progress.set(progress.progress, progress.info);
            }
        }
        void onTaskPipeFromHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
        {
            TaskRequest task = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out task)) return;
            }
            // Pipe data is dropped when the task has no pipe client or the needed callback is not
            // set.
            if (task.pipeClient == null) return;
            if (control)
            {
                if (task.pipeClient.OnGetControl != null) task.pipeClient.OnGetControl(msgRPC.data);
            }
            else
            {
                if (task.pipeClient.OnGet != null) task.pipeClient.OnGet(msgRPC.data);
            }
        }
        Dictionary<int, TaskRequest> taskRequestMap = new Dictionary<int, TaskRequest>();
        class TaskRequest
        {
            public AppCommon target;
            public Action<Result, byte[]> answer;
            public ProgressAsyncInterface progress;
            public Action progress_listener; // cancel request listener
            public TaskPipeClient pipeClient;
            public string method;
        }
        public class TaskPipeClient
        {
            public Action<byte[]> OnGet;
            public Action<byte[]> OnGetControl;
            // must be public
            public RPC rpc;
            public int marker;
            public bool Put(byte[] data) { return put(data, false); }
            public bool PutControl(byte[] data) { return put(data, true); }
            private bool put(byte[] data, bool control)
            {
                // Put returns false before the client is bound by task and after the answer or a
                // disconnect has removed the task.
                if (rpc == null) return false;
                TaskRequest task = null;
                lock (this)
                {
                    if (!rpc.taskRequestMap.TryGetValue(marker, out task)) return false;
                }
                var msgRPC = new MsgRPC { marker = marker, method = task.method, code = control ? MsgRPC.Code.task_control_pipe_to_host : MsgRPC.Code.task_data_pipe_to_host, data = data };
                var msg = new Router.Msg { type = rpcRouterType, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)task.target.PeerID };
                rpc.owner.Post(msg);
                return true;
            }
        }

        int taskRequestMarker = 0;
        /// <summary>
        /// Tasks running here for other peers; a task "Export" from peer 3 with marker 7 has the
        /// key "Export:3:7".
        /// </summary>
        Dictionary<string, Task> taskMap = new Dictionary<string, Task>();

        string taskKey(Router.Msg msg, MsgRPC msgRPC)
        {
            return msgRPC.method + ":" + msg.src_peer_id.ToString() + ":" + msgRPC.marker.ToString();
        }
        void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
        {
            string key = taskKey(msg, msgRPC);
            Task task = null;
            lock (this)
            {
                if (taskMap.TryGetValue(key, out task))
                {
                    taskMap.Remove(key);
                }
            }
        }
        /// <summary>
        /// Resolves the handler, builds an optional pipe host, registers a Task whose progress
        /// forwards each update to the sender as task_progress, and only then invokes the handler.
        /// The handler may answer long after it returns; answering removes the task, so later
        /// cancels and pipe data find nothing.
        /// </summary>
        void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool asPipe)
        {
            Func<MsgRPC> makeMsgRPC = () => // creates answer rpc
            {
                return new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, };
            };
            Func<MsgRPC, Router.Msg> makeMsg = (MsgRPC _msgRPC) => // creates answer ipc
            {
                return new Router.Msg { type = rpcRouterType, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id };
            };
            MethodInfo methodInfo = null;
            try
            {
                if(asPipe) methodInfo = owner.GetType().GetMethod(msgRPC.method, new[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface), typeof(TaskPipeHost) });
                else methodInfo = owner.GetType().GetMethod(msgRPC.method, new[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface) });
            }
            catch (System.Exception e)
            {
                SLog.Write("{0}", e.ToString());
            }
            if (methodInfo == null)
            {
                var msgRPC_Disconnected = makeMsgRPC();
                msgRPC_Disconnected.result = (int)Result.NotFound;
                owner.Post(makeMsg(msgRPC_Disconnected));
                SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
                return;
            }
            TaskPipeHost pipeHost = null;
            if (asPipe) pipeHost = new TaskPipeHost { rpc = this, task_key = taskKey(msg, msgRPC), };
            // Each progress update is packed into a MsgProgress with value, text and operation
            // counts and posted to the peer that started the task.
            Task task = new Task { initiator = from, progress = new ProgressAsync((pr) => // progress callback
            {
                var msgRPC_Progress = makeMsgRPC();
                msgRPC_Progress.code = MsgRPC.Code.task_progress;
                string _msg;
                float progress = pr.Get(out _msg);
                var msgProgress = new MsgProgress { progress = progress, info = _msg, };
                long complete, total;
                msgProgress.operation = pr.GetOperation(out complete, out total);
                msgProgress.complete = complete;
                msgProgress.total = total;
                msgRPC_Progress.data = MsgProgress.SerializeToBytes(msgProgress);
                owner.Post(makeMsg(msgRPC_Progress));
            }, isMainThreadUpdate: true), pipeHost = pipeHost, marker = msgRPC.marker, src_peer_id = msg.src_peer_id, };
            try
            {
                // Add throws on an existing key, for example when the same peer sends the same
                // method and marker while the first is still running; nothing is invoked then, and
                // a Dublicate answer is sent.
                lock (this) { taskMap.Add(taskKey(msg, msgRPC), task); }
            }
            catch (System.Exception e)
            {
                SLog.Write("{0}", e.ToString());
                var msgRPC_Disconnected = makeMsgRPC();
                msgRPC_Disconnected.result = (int)Result.Dublicate;
                owner.Post(makeMsg(msgRPC_Disconnected));
                return;
            }
            Action<byte[]> answer = (byte[] data) =>
            {
                // Removed before posting, so pipe Puts made after the answer return false.
                taskRemoveFromMap(msg, msgRPC);
                var _msgRPC = makeMsgRPC();
                _msgRPC.data = data;
                _msgRPC.result = (int)Result.Ok;
                owner.Post(makeMsg(_msgRPC));
            };
            try
            {
                if(asPipe) methodInfo.Invoke(owner, new object[] { from, msgRPC.data, answer, task.progress, pipeHost });
                else methodInfo.Invoke(owner, new object[] { from, msgRPC.data, answer, task.progress });
            }
            catch (System.Exception e)
            {
                SLog.Write("{0}", e.ToString());
                // If the handler throws, the task is removed and Exception is sent; a requester
                // that already got an answer ignores this one because its marker is gone.
                taskRemoveFromMap(msg, msgRPC);
                var msgRPC_Disconnected = makeMsgRPC();
                msgRPC_Disconnected.result = (int)Result.Exception;
                owner.Post(makeMsg(msgRPC_Disconnected));
            }
        }
        /// <summary>
        /// This only signals the task's progress; the entry stays until the handler notices and
        /// answers.
        /// </summary>
        void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            string key = taskKey(msg, msgRPC);
            Task task = null;
            lock (this)
            {
                if (taskMap.TryGetValue(key, out task))
                {
                    task.progress.CancelRequest();
                }
            }
        }
        void onTaskPipeToHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
        {
            string key = taskKey(msg, msgRPC);
            Task task = null;
            lock (this)
            {
                if (!taskMap.TryGetValue(key, out task)) return;
            }
            if (task.pipeHost == null) return;
            if (control)
            {
                if (task.pipeHost.OnGetControl != null) task.pipeHost.OnGetControl(msgRPC.data);
            }
            else
            {
                if (task.pipeHost.OnGet != null) task.pipeHost.OnGet(msgRPC.data);
            }
        }
        public class TaskPipeHost
        {
            public Action<byte[]> OnGet, OnGetControl;
            // must be public
            public RPC rpc;
            public string task_key;
            public bool Put(byte[] data) { return put(data, false); }
            public bool PutControl(byte[] data) { return put(data, true); }
            /// <summary>
            /// Finds its task by task_key and sends to the starting peer under the original marker;
            /// it returns false once the answer or a disconnect has removed the task.
            /// </summary>
            private bool put(byte[] data, bool control)
            {
                if (rpc == null) return false;
                Task task = null;
                lock (this)
                {
                    if (!rpc.taskMap.TryGetValue(task_key, out task)) return false;
                }
                var msgRPC = new MsgRPC { code = control ? MsgRPC.Code.task_control_pipe_from_host : MsgRPC.Code.task_data_pipe_from_host, marker = task.marker, data = data };
                var msg = new Router.Msg { type = rpcRouterType, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = task.src_peer_id };
                rpc.owner.Post(msg);
                return true;
            }
        }
        class Task
        {
            public AppCommon initiator; // request sender
            public ProgressAsyncInterface progress;
            public TaskPipeHost pipeHost;
            public int marker;
            public byte src_peer_id;
        }
        /// <summary>
        /// Two passes: outgoing tasks aimed at app are failed with Disconnected after their cancel
        /// listeners are dropped, and incoming tasks started by app are removed and cancelled. Each
        /// entry is handled in its own try, so one failure does not stop the rest.
        /// </summary>
        void onTaskDisconnected(AppCommon app)
        {
            {
                List<int> close_list = null;
                lock (this)
                {
                    foreach (var u in taskRequestMap)
                    {
                        if (u.Value.target == app)
                        {
                            if (close_list == null) close_list = new List<int>();
                            close_list.Add(u.Key);
                        }
                    }
                }
                if (close_list != null) foreach (int u in close_list)
                {
                    try
                    {
                        TaskRequest req = null;
                        lock (this)
                        {
                            req = taskRequestMap[u];
                            taskRequestMap.Remove(u);
                        }
                        if (req.progress_listener != null) req.progress.RemCancelRequestListener(req.progress_listener);
                        req.answer(Result.Disconnected, null);
                    }
                    catch (System.Exception e)
                    {
                        SLog.Write("{0}", e.ToString());
                    }
                }
            }
            {
                List<string> close_list = null;
                lock (this)
                {
                    foreach (var u in taskMap)
                    {
                        if (u.Value.initiator == app)
                        {
                            if (close_list == null) close_list = new List<string>();
                            close_list.Add(u.Key);
                        }
                    }
                }
                if (close_list != null) foreach (var u in close_list)
                {
                    try
                    {
                        Task task = null;
                        lock (this)
                        {
                            task = taskMap[u];
                            taskMap.Remove(u);
                        }
                        task.progress.CancelRequest();
                    }
                    catch (System.Exception e)
                    {
                        SLog.Write("{0}", e.ToString());
                    }
                }
            }
        }
        // doRequestLock
        public class LockHost
        {
            /// <summary>
            /// Subclasses override id and the locked/unlocked hooks; here they do nothing.
            /// </summary>
            virtual public string id { get { return ""; } }
            virtual protected void locked(AppCommon app) { }
            virtual protected void unlocked(AppCommon app) { }

            protected class Item
            {
                public AppCommon app;
                public Action on_end;
                public ProgressAsyncInterface progress;
            };
            /// <summary>
            /// The head item holds the lock and the others wait in arrival order; IsLocked is true
            /// while any item is queued.
            /// </summary>
            protected LinkedList<Item> queue = new LinkedList<Item>();
            public bool IsLocked { get { lock (this) { return queue.Count > 0; } } }
            /// <summary>
            /// The item's progress must be a ProgressAsync, because the text is sent through its
            /// post.
            /// </summary>
            protected void post(Item item, string msg)
            {
                (item.progress as ProgressAsync).post(msg);
            }
            /// <summary>
            /// Example: A asks first, so the queue is [A], A gets "lock" and locked(A) runs. B asks
            /// next, so the queue is [A, B], B gets "busy" with A's PeerID and A gets
            /// "request_free" with B's PeerID.
            /// </summary>
            private void addRequest(Item item)
            {
                lock (this)
                {
                    queue.AddLast(item);
                    if (queue.Count == 1)
                    {
                        post(item, "lock");
                        locked(item.app);
                    }
                    else
                    {
                        var first = queue.First;
                        post(item, "busy " + first.Value.app.PeerID.ToString());
                        post(first.Value, "request_free " + item.app.PeerID.ToString());
                    }
                }
            }
            /// <summary>
            /// Items not in the queue are ignored. When the head leaves, the next item gets "lock"
            /// and locked runs, or unlocked runs if none is left; for [A, B] with A cancelling, B
            /// gets "lock". A waiting item just leaves the queue. Errors from on_end are logged.
            /// </summary>
            private void onCancel(Item item)
            {
                lock (this)
                {
                    if (queue.Contains(item))
                    {
                        bool unlocked_ = item == queue.First.Value;
                        queue.Remove(item);
                        try
                        {
                            item.on_end();
                        }
                        catch (System.Exception e)
                        {
                            SLog.Write("{0}", e.ToString());
                        }
                        if (unlocked_)
                        {
                            if (queue.Count > 0)
                            {
                                var first = queue.First;
                                post(first.Value, "lock");
                                locked(first.Value.app);
                            }
                            else unlocked(item.app);
                        }
                    }
                }
            }
            public void requestLock(AppCommon from, Action on_end, ProgressAsyncInterface progress)
            {
                var item = new Item { app = from, on_end = on_end, progress = progress, };
                progress.Threshold = -0.01f; //fix threshold problem
                Action listener = null;
                // The listener removes itself before calling onCancel, so a second cancel cannot
                // remove the item twice; cancelling progress is the only way an item leaves the
                // queue.
                listener = () =>
                {
                    progress.RemCancelRequestListener(listener);
                    onCancel(item);
                };
                progress.AddCancelRequestListener(listener);
                addRequest(item);
            }
        };
        /// <summary>
        /// The returned progress is the handle: cancelling it, as unLock does, ends the task and
        /// releases the lock.
        /// </summary>
        public ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock)
        {
            return requestLock(owner, method, data, on_lock);
        }
        public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<Result> begin_lock)
        {
            ProgressAsync progress = null;
            Action<Result> do_lock = null;
            do_lock = (Result res) =>
            {
                // Cleared before the call, so begin_lock runs at most once: with Ok on the first
                // "lock" text, or with the task's result if the task ends first.
                do_lock = null;
                try
                {
                    begin_lock(res);
                }
                catch (System.Exception e)
                {
                    SLog.Write(e.ToString());
                    // If begin_lock throws, the lock is released at once by cancelling.
                    if (progress != null) progress.CancelRequest();
                }
            };
            progress = new ProgressAsync((prs) =>
            {
                if (do_lock != null)
                {
                    string s;
                    prs.Get(out s);
                    if (string.Equals("lock", s))
                    {
                        do_lock(Result.Ok);
                    }
                }
            }, isMainThreadUpdate: false);
            task(target, method, data, (res, res_data) =>
            {
                if (do_lock != null) do_lock(res);
            }, progress);
            return progress;
        }
        public ProgressAsyncInterface requestLock(string method, byte[] data, Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
        {
            return requestLock(owner, method, data, on_busy, on_lock, on_request_free, on_end, on_custom);
        }
        public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
        {
            // Progress texts map to callbacks: "lock" goes to on_lock, "busy N" and "request_free
            // N" go to on_busy and on_request_free with N parsed (0 if it is not a number), and
            // any other text goes to on_custom. Example: "busy 5" calls on_busy(prs, 5).
            ProgressAsync progress = new ProgressAsync((prs) =>
            {
                string msg;
                int marker = 0;
                prs.Get(out msg);
                if (string.Equals("lock", msg)) on_lock(prs);
                else if (msg.StartsWith("busy ")) { Int32.TryParse(msg.Substring("busy ".Length), out marker); on_busy(prs, marker); }
                else if (msg.StartsWith("request_free ")) { Int32.TryParse(msg.Substring("request_free ".Length), out marker); on_request_free(prs, marker); }
                else if (on_custom != null) { on_custom(prs, msg); }
            }, isMainThreadUpdate: false);
            task(target, method, data, (res, res_data) =>
            {
                // TaskEnded is set before on_end, so the callback already sees the progress as
                // ended.
                progress.TaskEnded = true;
                on_end(res);
            }, progress);
            return progress;
        }
        /// <summary>
        /// Codes not listed are ignored.
        /// </summary>
        public void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            switch (msgRPC.code)
            {
                case MsgRPC.Code.action: onAction(from, msg, msgRPC); break;
                // request
                case MsgRPC.Code.request: onRequest(from, msg, msgRPC); break;
                case MsgRPC.Code.answer: onAnswer(from, msg, msgRPC); break;
                // task
                case MsgRPC.Code.task_request: onTaskRequest(from, msg, msgRPC, false); break;
                case MsgRPC.Code.task_cancel: onTaskCancel(from, msg, msgRPC); break;
                case MsgRPC.Code.task_answer: onTaskAnswer(from, msg, msgRPC); break;
                case MsgRPC.Code.task_progress: onTaskProgress(from, msg, msgRPC); break;
                case MsgRPC.Code.task_request_pipe: onTaskRequest(from, msg, msgRPC, true); break;
                case MsgRPC.Code.task_data_pipe_from_host: onTaskPipeFromHost(from, msg, msgRPC, false); break;
                case MsgRPC.Code.task_control_pipe_from_host: onTaskPipeFromHost(from, msg, msgRPC, true); break;
                case MsgRPC.Code.task_data_pipe_to_host: onTaskPipeToHost(from, msg, msgRPC, false); break;
                case MsgRPC.Code.task_control_pipe_to_host: onTaskPipeToHost(from, msg, msgRPC, true); break;
            }
        }
        public void OnDisconnected(AppCommon app)
        {
            // Outgoing requests are failed before tasks in both directions are cleaned up.
            onRequestDisconnected(app);
            onTaskDisconnected(app);
        }
    }
}
