/*
 * Manages this process's connection to the local service through a RouterClient and keeps the
 * registry of peer applications that connect through it. Init must run first: it wires the router
 * events and puts the master app into the registry. Begin then either finds a connection already
 * up or asks the router to load the service and sends a Connect message. Router callbacks update
 * the shared connection flags, the app list and the peer map under lock(this), creating or
 * removing mirrors on Connect messages and routing every other message to its destination app.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorviLin;
using ralveto;
using vimexp;

namespace DorviLin {
public class ServiceClient {
	static ServiceClient singleton = new ServiceClient ();
	public static ServiceClient Singleton { get {return singleton;}}
	public AppMasterClient appMaster;
	public RouterClient router = new RouterClient ();
	/// <summary>
	/// The master added by Init stays first in the list, and a false return from func stops the
	/// walk; the lock is held throughout.
	/// </summary>
	public void EnumerateApps (Func<AppClient, Boolean> func) {
		lock (this) {
			foreach (var app in apps) {
				if (!func (app)) {
					break;
				}
			}
		}
	}
	/// <summary>
	/// True only after the master's own Connect reply arrived and the master has a Share app.
	/// </summary>
	public Boolean IsConnected {
		get {
			lock (this) {
				return connected && appMaster != null && appMaster.appShare != null;
			}
		}
	}
	public Boolean IsErrorConnect { get {return error_connect;}}
	public string ErrorMessage { get {return error_message;}}
	public Boolean WaitConnect (int defaultTimeoutSec = 30) {
		var cfg_timeout = Utils.GlobalConfig.GetTimeoutLoadingService (defaultTimeoutSec);
		// Each pass sleeps 10 ms, so 100 passes make a second: a configured 30 gives 3000 passes,
		// about 30 s; zero or less means a single check.
		var timeout = 1;
		if (cfg_timeout > 0) {
			timeout = cfg_timeout * 100;
		}
		for (int i=0; i < timeout; ++i) {
			lock (this) {
				if (!wait_connect) {
					// Stops early once no attempt is pending and either the attempt failed or the
					// master already has its Share app.
					if (!connected || appMaster != null && appMaster.appShare != null)
						break;
				}
			}
			Thread.Sleep (10);
		}
		return IsConnected;
	}
	public AppMirrorClient GetApp (int peer_id) {
		AppMirrorClient app = null;
		appMap.TryGetValue (peer_id, out app);
		return app;
	}
	/// <summary>
	/// Returns null without a config, and the caller then skips the peer; kinds not listed, such as
	/// ShareGUI or ExportIFC, get the generic mirror.
	/// </summary>
	public static AppMirrorClient NewAppMirror (MsgConnect msgConnect) {
		if (msgConnect.config != null) {
			switch (msgConnect.config.type) {
				case AppType.Share: return new AppShareMirrorClient (msgConnect.router_id, msgConnect.config);
				case AppType.Console: return new AppConsoleMirrorClient (msgConnect.router_id, msgConnect.config);
				case AppType.Viewer: return new AppViewerMirrorClient (msgConnect.router_id, msgConnect.config);
				case AppType.Editor: return new AppEditorMirrorClient (msgConnect.router_id, msgConnect.config);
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
					return new AppCadMirrorClient (msgConnect.router_id, msgConnect.config);
				default: return new AppMirrorClient (msgConnect.router_id, msgConnect.config);
			}
		}
		return null;
	}
	/// <summary>
	/// Router events are subscribed here, so Init must come before Begin.
	/// </summary>
	public void Init (AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null) {
		this.appMaster = appMaster;
		if (newAppMirror == null) 
			this.newAppMirror = NewAppMirror;
		else
			this.newAppMirror = newAppMirror;
		router.OnInputMsg += router_OnInputMsg;
		router.OnDisconnect += router_OnDisconnect;
		apps.Add (appMaster);
	}
	public void Begin (int defaultTimeoutSec, Boolean tryStartService = true, Action<Boolean> result = null) {
		var timeout = Utils.GlobalConfig.GetTimeoutLoadingService (defaultTimeoutSec);
		if (WaitConnect (timeout)) {
			if (result != null)
				result (true);
			return;
		}
		// Removes itself on the first Share connection, so result is called once.
		Action<AppClient> connectOn = null;
		connectOn = (AppClient app) => {
			if (app.config.type == AppType.Share) {
				appMaster.ActionOnConnected -= connectOn;
				result (true);
			}
		};
		Action<Boolean, string> write_connect_msg = (res, res_message) => {
			lock (this) {
				if (res) {
					SLog.Write ("ServiceClient: Connecting...");
					var msg_connect = new MsgConnect () {
						config = appMaster.config,
						connect = true,
						master = true,
						environment = Environment.GetEnvironmentVariable ("EVVIREL_CLIENT", EnvironmentVariableTarget.Process)
					};
					var msg = new Router.Msg () {
						buf = MsgConnect.SerializeToBytes (msg_connect),
						type = MsgType.Connect
					};
					if (result != null)
						appMaster.ActionOnConnected += connectOn;
					router.write (msg);
				} else {
					wait_connect = false;
					SLog.Write ("ServiceClient: Not Connected");
				}
				// With tryStartService false, a failed connect leaves error_connect false and
				// keeps the earlier message.
				if (res || tryStartService) {
					error_connect = !res;
					error_message = res_message;
				}
			}
			// On success the result is deferred until a Share app connects (subscribed above, before
			// the connect message); on failure it is reported at once.
			if (result != null && !res)
				result (res);
		};
		SLog.Write ($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
		lock (this) {
			wait_connect = true;
			error_connect = false;
		}
		router.LoadServiceAndConnect (timeout, tryStartService, write_connect_msg);
	}
	public void End () {
		lock (this) {
			connected = false;
			wait_connect = false;
		}
		router.Stop ();
	}
	Boolean connected;
	Boolean wait_connect;
	Boolean error_connect;
	string error_message;
	List<AppClient> apps = new List<AppClient> ();
	Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient> ();
	Func<MsgConnect, AppMirrorClient> newAppMirror;

	void router_OnDisconnect () {
		List<AppClient> apps2;
		// Only the master survives a disconnect.
		lock (this) {
			connected = false;
			wait_connect = false;
			apps2 = new List<AppClient> (apps);
			apps.Clear ();
			apps.Add (appMaster);
			appMap.Clear ();
		}
		// The handlers run on the copy outside the lock, and each app is told about every app,
		// itself and the master included.
		foreach (var app in apps2) {
			foreach (var other in apps2) {
				app.OnDisconnected (other);
			}
		}
	}
	void router_OnInputMsg (Router.Msg msg) {
		lock (this) {
			if (msg.type == MsgType.Connect) {
				var msgConnect = MsgConnect.Deserialize (msg.buf);
				// The master flag marks the service confirming this process's own connection,
				// which gives the master its peer id.
				if (msgConnect.master) {
					if (!connected && msgConnect.connect) {
						SLog.Write ("ServiceClient: Connected");
						connected = true;
						wait_connect = false;

						appMaster.peer_id = msgConnect.router_id;
						appMaster.OnConnected (appMaster);
					}
				} else if (connected) {
					if (msgConnect.connect) {
						// A repeated router id is ignored, so each peer gets one mirror.
						if (!appMap.ContainsKey (msgConnect.router_id)) {
							var app = newAppMirror (msgConnect);
							if (app != null) {
								apps.Add (app);
								appMap.Add (app.peer_id, app);
								appMaster.OnConnected (app);

								// A throwing OnStart is only logged, so the mirror stays
								// registered.
								try {
									app.OnStart ();
								} catch (Exception ex) {
									SLog.Error ("{0}", ex.ToString ());
								}
							}
						}
					} else {
						AppMirrorClient obj;
						// The mirror is dropped from the registry before anyone is notified, then
						// told of its own disconnect, then every remaining app is told.
						if (appMap.TryGetValue (msgConnect.router_id, out obj)) {
							obj.isConnected = false;
							apps.Remove (obj);
							appMap.Remove (obj.peer_id);
							obj.OnDisconnected (obj);
							foreach (var app in apps) {
								app.OnDisconnected (obj);
							}

							try {
								obj.OnEnd ();
							} catch (Exception ex) {
								SLog.Error ("{0}", ex.ToString ());
							}
						}
					}
				}
			} else if (connected) {
				AppCommon app_dst;
				if (msg.peer_id == appMaster.peer_id) {
					app_dst = appMaster;
				} else {
					AppMirrorClient app_dst2;
					if (!appMap.TryGetValue ((int)msg.peer_id, out app_dst2))
						return;
					app_dst = app_dst2;
				}
				AppMirrorClient app_src;
				// Sources are looked up only among mirrors, so messages with an unknown source are
				// dropped.
				if (appMap.TryGetValue ((int)msg.src_peer_id, out app_src)) {
					app_dst.OnInputMsg (app_src, msg);
				}
			}
		}
	}
}
}
