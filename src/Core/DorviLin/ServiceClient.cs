/*
 * Keeps one process-wide connection to a router service and tracks the apps reachable through it.
 * Init must run first: it stores the master app, picks the mirror factory and hooks router events.
 * Begin then loads or starts the service and sends a master connect request. Router callbacks run
 * under lock(this) and mark the connection as up when the master is acknowledged. They add or
 * remove mirror clients as peers come and go, and forward other messages to the app they address.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using amazon.lib;
using vim;
using static ralveto.Utils;

namespace DorviLin
{
	public class ServiceClient
	{
		/// <summary>
		/// Message type used for connect and disconnect notices; every other type is delivered to
		/// an app by router_OnInputMsg.
		/// </summary>
		const byte MsgConnectType = 63;

		static ServiceClient singleton = new ServiceClient();

		public static ServiceClient Singleton { get { return singleton; } }

		public AppMasterClient appMaster;

		Func<MsgConnect, AppMirrorClient> newAppMirror;

		/// <summary>
		/// Calls func on each app in order and stops at the first false; func runs while the lock
		/// is held.
		/// </summary>
		public void EnumerateApps( Func<AppClient, bool> func )
		{
			lock (this)
			{
				foreach( var a in apps )
				{
					if( ! func ( a ) ) return;
				}
			}
		}

		public RouterClient router = new RouterClient();
		List<AppClient> apps = new List<AppClient>();
		Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
		bool connected;
		public bool IsConnected { get {
			lock (this)
			{
				return connected && appMaster != null && appMaster.appShare != null;
			}
		} }

		bool wait_connect;
		bool error_connect;

		public bool IsErrorConnect { get {
					return error_connect;
				} }

		string error_message;
	
		public string ErrorMessage { get {
					return error_message;
				} }


		/// <summary>
		/// Polls every 10 ms, up to timeoutSec*100 times (30 s gives 3000 checks); a timeout of
		/// zero or less gives one check. Stops early once no connect is pending and either the
		/// connection failed or the master's share app exists.
		/// </summary>
		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			int timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			var cntMax = 1;

			if(timeoutSec > 0) cntMax = timeoutSec * 100;

			for(var cnt = 0; cnt < cntMax; cnt++)
			{
				lock (this)
				{
					if ( ! wait_connect )
					{
						if ( ! connected || (appMaster != null && appMaster.appShare != null) )
						{
							break;
						}
					}
				}
				Thread.Sleep( 10 );
			}

			return IsConnected;
		}

		public AppMirrorClient GetApp( int peer_id )
		{
			AppMirrorClient val = null;
			appMap.TryGetValue( peer_id, out val);
			return val;
		}

		/// <summary>
		/// Picks the mirror class from config.type, and every listed CAD or import type gets
		/// AppCadMirrorClient. Without a config it returns null, which router_OnInputMsg skips.
		/// </summary>
		public static AppMirrorClient NewAppMirror( MsgConnect msgConnect)
		{
			if ( msgConnect.config != null )
			{
				switch( msgConnect.config.type )
				{
					case AppType.Share:			return new AppShareMirrorClient( msgConnect.router_id, msgConnect.config );
					case AppType.Console:		return new AppConsoleMirrorClient( msgConnect.router_id, msgConnect.config );	
					case AppType.Viewer:		return new AppViewerMirrorClient( msgConnect.router_id, msgConnect.config );
					case AppType.Editor:		return new AppEditorMirrorClient( msgConnect.router_id, msgConnect.config );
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
						return new AppCadMirrorClient( msgConnect.router_id, msgConnect.config );
					default:					return new AppMirrorClient( msgConnect.router_id, msgConnect.config );
				}
			}
			return null;
		}

		public void Init( AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null )
		{
			this.appMaster = appMaster;

			if ( newAppMirror == null ) this.newAppMirror = NewAppMirror;
			else this.newAppMirror = newAppMirror;

			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;
			// The master is always in apps, even after a disconnect resets the list, but it is
			// never added to appMap.
			apps.Add( appMaster );
		}

		public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
		{
			int timeoutMs = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

			if (WaitConnect(timeoutMs))
			{
				if (result != null) result(true);
				return;
			}

			// Calls result(true) when the Share app connects, then unsubscribes itself. It is
			// attached only when result is non-null, so the unchecked call is safe to reach.
			Action<AppClient> connectOn = null;

			connectOn = delegate(AppClient app)
			{
				if (AppType.Share == app.config.type)
				{
					appMaster.ActionOnConnected -= connectOn;
					result(true);
				}
			}
			;

			// Receives the router's load outcome. On success it sends the master connect request,
			// and wait_connect stays set until the reply arrives. On failure it clears
			// wait_connect so WaitConnect stops at once, and calls result(false).
			Action<bool, string> start = (bool res, string res_message) =>
			{
				lock (this)
				{
					if (res)
					{
						SLog.Write("ServiceClient: Connecting...");
						if (result != null) appMaster.ActionOnConnected += connectOn;
						var data = new MsgConnect() { config = appMaster.config, connect = true, master = true, environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT") };
						var msg = new Router.Msg() { type = MsgConnectType, buf = MsgConnect.SerializeToBytes(data) };
						router.write(msg);
					}
					else
					{
						wait_connect = false;
						SLog.Write("ServiceClient: Not Connected");
					}

					if (res || tryStartService)
					{
						error_connect = ! res;
						error_message = res_message;
					}
				}

				if (result != null)
				{
					if (! res) result(res);
				}
			};

			SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);

			lock (this)
			{
				// Set before loading, so a concurrent WaitConnect keeps polling rather than
				// stopping on the not-yet-connected state.
				wait_connect = true;
				error_connect = false;
			}

			router.LoadServiceAndConnect(timeoutMs, tryStartService, start);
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


		void router_OnDisconnect()
		{
			List<AppClient> appsl;

			lock (this)
			{
				connected = false;
				wait_connect = false;
				appsl = new List<AppClient>( apps );
				apps.Clear();
				apps.Add( appMaster );
				appMap.Clear();
			}

			// Runs outside the lock on a snapshot; each app is told about every app in it, itself
			// included.
			foreach (var app in appsl)
			{
				foreach (var other in appsl)
				{
					app.OnDisconnected( other );
				}
			}
		}

		void router_OnInputMsg( Router.Msg msg)
		{
			lock (this)
			{
				if ( msg.type == MsgConnectType )
				{
					var m = MsgConnect.Deserialize( msg.buf );

					// The master's own acknowledgement: only the first connect reply counts, and
					// its router id becomes appMaster.peer_id.
					if ( m.master )
					{
						if ( ! connected && m.connect )
						{
							SLog.Write("ServiceClient: Connected");
							connected = true;
							wait_connect = false;
							appMaster.peer_id = m.router_id;
							appMaster.OnConnected( appMaster );
						}
					}
					else
					{
						if ( connected )
						{
							if ( m.connect )
							{
								// Repeated connect notices for a known peer are ignored; an
								// OnStart exception is only logged, so the mirror stays
								// registered.
								if ( ! appMap.ContainsKey( m.router_id ) )
								{
									var app = newAppMirror( m);
									if ( app != null )
									{
										apps.Add( app );
										appMap.Add( app.peer_id, app );
										appMaster.OnConnected( app );
										try {
											app.OnStart();
										}
										catch (Exception ex)
										{
											SLog.Error("{0}", ex.ToString());
										}
									}
								}
							}
							else
							{
								// The mirror is removed first, so it notifies itself and then each
								// remaining app; OnEnd failures are only logged.
								AppMirrorClient rce;
								if ( appMap.TryGetValue( m.router_id, out rce ) )
								{
									rce.isConnected = false;
									apps.Remove( rce );
									appMap.Remove( rce.peer_id );
									rce.OnDisconnected( rce );
									foreach (var app in apps)
									{
										app.OnDisconnected( rce );
									}
									try {
										rce.OnEnd();
									}
									catch (Exception ex)
									{
										SLog.Error("{0}", ex.ToString() );
									}
								}
							}
						}
					}
				}
				else
				{
					// A data message is dropped unless its target is the master or a known mirror
					// and its source is a known mirror.
					if ( connected )
					{
						AppCommon dec;
						if ( msg.peer_id == appMaster.peer_id ) dec = appMaster;
						else
						{
							AppMirrorClient dec1;
							if( ! appMap.TryGetValue( (int)msg.peer_id, out dec1 ) ) return;
							dec = dec1;
						}

						AppMirrorClient ece;
						if( appMap.TryGetValue( (int)msg.src_peer_id, out ece ) )
						{
							dec.OnInputMsg( ece, msg );
						}
					}
				}
			}
		}
	}

}
