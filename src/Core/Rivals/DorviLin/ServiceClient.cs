/*
 * Keeps one process-wide connection to a router and tracks the local master app along with a
 * mirror object for each remote peer. Init stores the master and hooks the router events, and it
 * must run before Begin, which uses appMaster. Begin asks the router to load the service, then
 * sends a master Connect message. router_OnInputMsg marks the connection live when the master's
 * reply arrives, creates or removes mirrors when peers connect or leave, and routes every other
 * message to the master or a mirror by peer id. The flags, the apps list and appMap are guarded by
 * lock(this), and the disconnect callbacks to apps run outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Router;
using System.Diagnostics;
using ralveto;

using vim;

namespace DorviLin
{
	public class ServiceClient
	{
		public RouterClient router = new RouterClient();
		public AppMasterClient appMaster;
		/// <summary>
		/// After Init or a disconnect, apps starts with appMaster and then holds the mirrors;
		/// appMap indexes only the mirrors, by peer id.
		/// </summary>
		List<AppClient> apps = new List<AppClient>();
		Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

		bool connected = false;
		/// <summary>
		/// Set in Begin and cleared by the master's Connect reply, by a failed service load, by End
		/// or by a router disconnect.
		/// </summary>
		bool wait_connect = false;
		bool error_connect = false;
		string error_message = null;
		Func<MsgConnect, AppMirrorClient> newAppMirror;

		static ServiceClient singleton = new ServiceClient();
		public static ServiceClient Singleton { get { return singleton; } }

		/// <summary>
		/// The walk stops as soon as func returns false, and func runs while the lock is held.
		/// </summary>
		public void EnumerateApps(Func<AppClient, bool> func)
		{
			lock (this)
			{
				foreach (var a in apps)
				{
					if (!func(a)) return;
				}
			}
		}

		public bool IsConnected
		{
			get
			{
				lock (this)
				{
					// The connection only counts once the share app is also known through
					// appMaster.appShare.
					return connected && appMaster != null && appMaster.appShare != null;
				}
			}
		}

		public bool IsErrorConnect { get { return error_connect; } }
		public string ErrorMessage { get { return error_message; } }

		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
            int timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // The configured seconds become 10 ms polls, so 30 gives 3000 iterations; zero or less
            // gives a single poll.
            if (timeout > 0) timeout *= 100;
            else timeout = 1;
            for (int i = 0; i < timeout; i++)
			{
				lock (this)
				{
					// Waiting stops once no connect is pending and either the connection failed or
					// the share app is known; otherwise it polls until the count runs out.
					if (!wait_connect && (!connected || (appMaster != null && appMaster.appShare != null)))
						break;
				}
				Thread.Sleep(10);
			}
			return IsConnected;
		}

		public AppMirrorClient GetApp(int peer_id)
		{
			AppMirrorClient app = null;
			appMap.TryGetValue(peer_id, out app);
			return app;
		}

		/// <summary>
		/// Picks the mirror class from the config type, and unlisted types get a plain
		/// AppMirrorClient. A null config yields null, which router_OnInputMsg skips.
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			if (msgConnect.config != null)
			{
				switch (msgConnect.config.type)
				{
					case AppType.Share: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
					case AppType.Console: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
					case AppType.Viewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
					case AppType.Editor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);

					case AppType.Revit:
					case AppType.Autocad:
					case AppType.Navisworks:
					case AppType.NavisworksClashes:
					case AppType.Archicad:
					case AppType.Sketchup:
					case AppType.ImportFBX:
					case AppType.ImportIFC:
					case AppType.Rhino:
					case AppType.WelraRio:
					case AppType.Tekla:
					case AppType.ImportOBJ:
					case AppType.Inventor:
					case AppType.VectorWorks:
					case AppType.Bentley:
						return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
				}
				return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
			}
			return null;
		}

		public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
		{
			this.appMaster = appMaster;
			if (newAppMirror == null)
				this.newAppMirror = NewAppMirror;
			else
				this.newAppMirror = newAppMirror;

			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;

			// The master is listed so that EnumerateApps and the disconnect notices include it.
			apps.Add(appMaster);
		}

		public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
		{
            int timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            // If the connection is already up, or comes up during the wait, success is reported at
            // once and no new connect is sent.
            if (WaitConnect(timeout))
			{
				if (result != null) result(true);
				return;
			}

			// Declared before it is assigned so the lambda can unsubscribe itself, which makes
			// result(true) fire once, on the first Share app.
			Action<AppClient> connectOn = null;
			connectOn = (AppClient app) => 
			{
				if (app.config.type == AppType.Share)
				{
					appMaster.ActionOnConnected -= connectOn;
					result(true);
				}
			};

			// Callback handed to LoadServiceAndConnect. res says whether the service could be
			// reached, and on success the master Connect message is written under the lock.
			Action<bool, string> connect = (bool res, string res_message) => 
			{
				lock (this)
				{
					if (res)
					{
						SLog.Write("ServiceClient: Connecting...");
						MsgConnect msg_connect = new MsgConnect();
						msg_connect.config = appMaster.config;
						msg_connect.connect = true;
						msg_connect.master = true;
						msg_connect.environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT", EnvironmentVariableTarget.Process);

						Msg msg = new Msg();
						msg.buf = MsgConnect.SerializeToBytes(msg_connect);
						msg.type = MsgType.Connect;
						// result(true) waits for the share app, not for this connect message.
						if (result != null)
							appMaster.ActionOnConnected += connectOn;
						router.write(msg);
					}
					else
					{
						wait_connect = false;
						SLog.Write("ServiceClient: Not Connected");
					}

					// On failure with no start attempt, the error flags keep the values Begin
					// reset.
					if (res || tryStartService)
					{
						error_connect = !res;
						error_message = res_message;
					}
				}
				// Failure is reported here right away; success is reported later by connectOn.
				if (result != null)
				{
					if (!res) result(res);
				}
			};
            
            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
            
			lock (this)
			{
				// Set before the load starts so that WaitConnect callers see a pending connect.
				wait_connect = true;
				error_connect = false;
			}

			router.LoadServiceAndConnect(timeout, tryStartService, connect);
		}

		public void End()
		{
			lock (this)
			{
				connected = false;
				wait_connect = false;
			}
			router.Stop();
		}

		/// <summary>
		/// Copies the apps under the lock and resets the list to only the master, then tells every
		/// app about every app, itself included, so three apps give nine OnDisconnected calls.
		/// </summary>
		void router_OnDisconnect()
		{
			List<AppClient> apps_local;
			lock (this)
			{
				connected = false;
				wait_connect = false;

				apps_local = new List<AppClient>(apps);

				apps.Clear();
				apps.Add(appMaster);
				appMap.Clear();
			}
			foreach (var a in apps_local)
			{
				foreach (var b in apps_local)
				{
					a.OnDisconnected(b);
				}
			}
		}

		void router_OnInputMsg(Msg msg)
		{
			lock (this)
			{
				if (msg.type == MsgType.Connect)
				{
					var msgConnect = MsgConnect.Deserialize(msg.buf);
					if (msgConnect.master)
					{
						// Only the first master reply acts; repeats while connected are ignored.
						// The master's peer id comes from router_id.
						if (!connected && msgConnect.connect)
						{
							SLog.Write("ServiceClient: Connected");
							connected = true;
							wait_connect = false;
							appMaster.peer_id = msgConnect.router_id;
							appMaster.OnConnected(appMaster);
						}
					}
					else
					{
						if (connected)
						{
							if (msgConnect.connect)
							{
								// A Connect for a peer id already mapped is ignored.
								if (!appMap.ContainsKey((int)msgConnect.router_id))
								{
									var app = newAppMirror(msgConnect);
									if (app != null)
									{
										apps.Add(app);

										appMap.Add(app.peer_id, app);

										appMaster.OnConnected(app);

										// An OnStart failure is logged so that handling of other
										// messages goes on.
										try
										{
											app.OnStart();
										}
										catch (Exception e)
										{
											SLog.Error("{0}", e.ToString());
										}
									}
								}
							}
							else
							{
								AppMirrorClient a;
								// The mirror is dropped from both collections before the notices,
								// so the remaining apps hear of it once, and the mirror itself
								// also gets OnDisconnected.
								if (appMap.TryGetValue(msgConnect.router_id, out a))
								{
									a.isConnected = false;
									apps.Remove(a);
									appMap.Remove(a.peer_id);
									a.OnDisconnected(a);
                                    foreach (var b in apps)
                                    {
										b.OnDisconnected(a);
                                    }
                                    try
									{
										a.OnEnd();
									}
									catch (Exception e)
									{
										SLog.Error("{0}", e.ToString());
									}
								}
							}
						}
					}
				}
				else
				{
					if (connected)
					{
						AppCommon app_dst;
						AppMirrorClient app_src;
						// Destination is the master on a matching peer id, otherwise a mapped
						// mirror; unknown destinations drop the message.
						if (msg.peer_id == appMaster.peer_id)
						{
							app_dst = appMaster;
						}
						else
						{
							AppMirrorClient a;
							if (appMap.TryGetValue((int)msg.peer_id, out a))
							{
								app_dst = a;
							}
							else
								return;
						}

						// Delivered only when the source is a mapped mirror, so messages whose
						// source is the master's peer id or unknown are not passed on.
						if (appMap.TryGetValue((int)msg.src_peer_id, out app_src))
						{
							app_dst.OnInputMsg(app_src, msg);
						}
					}
				}
			}
		}
	}
}
