/*
 * Connects this process to the service through a RouterClient and tracks every app seen there, as
 * a list and as a peer_id map of mirrors. Init must run first to set the master app, the mirror
 * factory and the router handlers. Begin then starts the service and sends the master's connect
 * message. Router callbacks, all under lock(this), mark the process connected when the master
 * connect comes back, create or drop mirrors for other connect messages, and route the remaining
 * messages by peer_id. WaitConnect polls the shared flags until the attempt settles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ralveto;


/// <summary>
/// Основной класс, описывающий взаимодействие приложений ревизто, с использованием сервиса ревизто
/// </summary>
namespace DorviLin {
  //--------------------------------------------------------------------------------
  /// <summary>
  /// Класс клиента для сервиса ревизто
  /// </summary>
  public class ServiceClient {
    public RouterClient router = new RouterClient();
    public AppMasterClient appMaster;

    List<AppClient> apps = new List<AppClient>();
    /// <summary>
    /// Holds mirror apps only. The master sits in apps but is never put in this map.
    /// </summary>
    Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
    bool connected;
    /// <summary>
    /// Set while a connect attempt is pending. It is cleared when the master connect arrives, when
    /// the start fails, on disconnect, or in End.
    /// </summary>
    bool wait_connect;
    bool error_connect;
    string error_message;
    Func<MsgConnect, AppMirrorClient> newAppMirror;

    private static ServiceClient singleton = new ServiceClient();

    //------------------------------
    /// <summary>
    /// Глобальный объект класса ServiceClient для текущего процесса
    /// </summary>
    public static ServiceClient Singleton { get { return singleton; } }

    /// <summary>
    /// Перечисление всех приложений, для которых в сервисе текущий процесс отправил MsgConnect
    /// </summary>
    /// <param name="func"></param>
    public void EnumerateApps(Func<AppClient, bool> func) {
      // Returning false from the callback stops the walk. The callback runs while this lock is
      // held.
      lock (this)
        foreach (var app in apps)
          if (!func(app))
            break;
    }

    /// <summary>
    /// Присоединен ли процесс к сервису (AppMaster присоединен)
    /// </summary>
    public bool IsConnected { get { lock (this) return connected && appMaster != null && appMaster.appShare != null; } }

    /// <summary>
    /// Ошибка при присоединении к сервису
    /// </summary>
    public bool IsErrorConnect { get { return error_connect; } }


    public string ErrorMessage { get { return error_message; } }

    /// <summary>
    /// Ждать присоединения к сервису (таймаут 30 сек)
    /// </summary>
    /// <param name="defaultTimeoutSec">Таймаут по умолчанию, если нет файла files/config.json секции timeout_loading_service</param>
    /// <returns>Присоединен ли процесс к сервису</returns>
    public bool WaitConnect(int defaultTimeoutSec = 30) {
      int timeoutMilliSec = Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
      int max_counter = 1;
      // Each pass sleeps 10 ms and the value is multiplied by 100, so 30 gives 3000 passes, about
      // 30 seconds. A value of zero or less allows a single check.
      if (timeoutMilliSec > 0) max_counter = timeoutMilliSec * 100; // 10 millisecond increments
      for (int i = 0; i < max_counter; i++) {
        lock (this) {
          // Waiting stops once no attempt is pending and the connection either failed or has both
          // the master and its share. While connected without a share, polling goes on.
          if (!wait_connect)
            if (!connected || appMaster != null && appMaster.appShare != null)
              break;
        }
        Thread.Sleep(10);
      }
      return IsConnected;
    }

    /// <summary>
    /// Получить объект приложения с заданным идентификатором peer_id
    /// </summary>
    /// <param name="peer_id">Идентификатор приложения</param>
    /// <returns>Объект приложения</returns>
    public AppMirrorClient GetApp(int peer_id) {
      AppMirrorClient res = null;
      // Returns null when no mirror has this peer_id.
      appMap.TryGetValue(peer_id, out res);
      return res;
    }

    //------------------------------
    public static AppMirrorClient NewAppMirror(MsgConnect msgConnect) {
      // здесь создать объект класса, наследуемого от AppMirrorClient, в зависимости от типа приложения
      if (msgConnect.config != null) {
        switch (msgConnect.config.type) {
          case AppType.Share: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
          case AppType.Console: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
          case AppType.Viewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
          case AppType.Editor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
          // Each CAD and import type listed here maps to the CAD mirror. Unlisted types fall to
          // the generic mirror.
          case AppType.Revit: case AppType.Autocad: case AppType.Navisworks: case AppType.NavisworksClashes:
          case AppType.Archicad: case AppType.Sketchup: case AppType.ImportFBX: case AppType.ImportIFC:
          case AppType.Rhino: case AppType.WelraRio: case AppType.Tekla: case AppType.ImportOBJ:
          case AppType.Inventor: case AppType.VectorWorks: case AppType.Bentley:
            return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
          default: return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
        }
      }
      return null;
    }

    //------------------------------
    /// <summary>
    /// Инициализация
    /// </summary>
    /// <param name="appMaster">Мастер приложение</param>
    /// <param name="newAppMirror">Делегат для создания копий приложений</param>
    public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null) {
      this.appMaster = appMaster;
      if (newAppMirror == null)
        this.newAppMirror = NewAppMirror;
      else
        this.newAppMirror = newAppMirror;
      router.OnInputMsg += router_OnInputMsg;
      router.OnDisconnect += router_OnDisconnect;
      // The master is the first entry in apps and is put back there after every disconnect.
      apps.Add(appMaster);
    }

    //------------------------------
    public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null) {
      // если уже подключились к сервису, то выходим
      int timeoutMilliSec = Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
      // The configured value is passed back into WaitConnect, which looks it up again using it as
      // the default.
      if (WaitConnect(timeoutMilliSec)) {
        if (result != null)
          result(true);
        return;
      }
      // здесь result обязательно есть
      Action<AppClient> connectOn = null;
      // connectOn is declared before it is assigned, so the lambda can unsubscribe itself. result
      // is therefore reported once, when the first Share app connects.
      connectOn = (AppClient app) => {
        if (app.config.type == AppType.Share) {
          appMaster.ActionOnConnected -= connectOn;
          result(true);
        }
      };
      Action<bool, string> onStart = (bool res, string res_message) => {
        lock (this) {
          if (res) {
            SLog.Write("ServiceClient: Connecting...");
            // master = true lets router_OnInputMsg recognise the service's echo of this message as
            // the master's own connection.
            MsgConnect m = new MsgConnect { config = appMaster.config, connect = true, master = true, environment = System.Environment.GetEnvironmentVariable("EVVIREL_CLIENT") };
            Router.Msg msg = new Router.Msg {
              buf = MsgConnect.SerializeToBytes(m),
              type = (int)SharedMessageProvider.Type.Connect
            };
            if (result != null)
              appMaster.ActionOnConnected += connectOn;
            router.write(msg);
          }
          else {
            // Clearing the flag lets WaitConnect stop polling after a failed start.
            wait_connect = false;
            SLog.Write("ServiceClient: Not Connected");
          }
          // The error state changes only on success or when starting the service was requested. A
          // failure without tryStartService leaves error_connect false, as Begin set it.
          if (res || tryStartService) {
            error_connect = !res;
            error_message = res_message;
          }
        }
        // On success the result is deferred until a Share app connects (subscribed above, before the
        // connect message); on failure it is reported right away.
        if (result != null && !res)
          result(res);
      };
      SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
      lock (this) {
        // Set before the router call, so a WaitConnect on another thread keeps polling until
        // onStart or the master echo clears it.
        wait_connect = true;
        error_connect = false;
      }
      router.LoadServiceAndConnect(timeoutMilliSec, tryStartService, onStart);
    }

    //------------------------------
    public void End() {
      lock (this) {
        connected = false;
        wait_connect = false;
      }
      router.Stop();
    }

    //------------------------------
    void router_OnDisconnect() {
      List<AppClient> old_apps;
      lock (this) {
        connected = false;
        wait_connect = false;
        // The apps are copied and reset under the lock, but notified outside it.
        old_apps = new List<AppClient>(apps);
        apps.Clear();
        apps.Add(appMaster);
        appMap.Clear();
      }
      // Each old app is told about every old app, itself and the master included. A master plus
      // two mirrors gives nine calls.
      foreach (var app in old_apps)
        foreach (var a in old_apps)
          app.OnDisconnected(a);
    }

    //------------------------------
    void router_OnInputMsg(Router.Msg msg) {
      lock (this) {
        if (msg.type == (int)SharedMessageProvider.Type.Connect) {
          MsgConnect m = MsgConnect.Deserialize(msg.buf);
          // The master echo is handled once. It gives the master its router-assigned peer_id and
          // raises OnConnected with the master itself.
          if (m.master) {
            if (!connected && m.connect) {
              SLog.Write("ServiceClient: Connected");
              connected = true;
              wait_connect = false;
              appMaster.peer_id = m.router_id;
              appMaster.OnConnected(appMaster);
            }
          }
          else if (connected) {
            if (m.connect) {
              if (!appMap.ContainsKey(m.router_id)) {
                AppMirrorClient app = newAppMirror(m);
                if (app != null) {
                  apps.Add(app);
                  appMap.Add(app.peer_id, app);
                  appMaster.OnConnected(app);
                  // A throwing OnStart is logged so it cannot abort handling of the router
                  // message.
                  try {
                    app.OnStart();
                  }
                  catch (Exception exc) { SLog.Error("{0}", exc.ToString()); }
                }
              }
            }
            else {
              AppMirrorClient app;
              if (appMap.TryGetValue(m.router_id, out app)) {
                // The app is unregistered first. It is then told of its own disconnect, then every
                // remaining app including the master is told, and OnEnd runs last.
                app.isConnected = false;
                apps.Remove(app);
                appMap.Remove(app.peer_id);
                app.OnDisconnected(app);
                foreach (AppClient a in apps)
                  a.OnDisconnected(app);
                try {
                  app.OnEnd();
                }
                catch (Exception exc) { SLog.Error("{0}", exc.ToString()); }
              }
            }
          }
        }
        else if (connected) {
          AppCommon dest;
          // Messages addressed to the master's peer_id go to the master. Other targets must be
          // known mirrors or the message is dropped.
          if (msg.peer_id == appMaster.peer_id)
            dest = appMaster;
          else {
            AppMirrorClient app;
            if (!appMap.TryGetValue((int)msg.peer_id, out app))
              return;
            dest = app;
          }
          AppMirrorClient src_app;
          // Delivery needs a known mirror as source, so messages whose source is the master or an
          // unknown peer are dropped.
          if (appMap.TryGetValue((int)msg.src_peer_id, out src_app))
            dest.OnInputMsg(src_app, msg);
        }
      }
    }
  }
}
