/*
 * Boots the viewer as a Unity component. Awake wires library hooks (compression progress,
 * capability storage in PlayerPrefs, image workers, scene camera handlers) and calls Initialize,
 * which sets the host runtime, builds the per-platform cache folder, configures logging, applies
 * startup arguments and registers spell-checker and right-to-left text callbacks. Start then runs
 * the Run coroutine: it optionally enters DorviLin mode, records settings statistics, waits for
 * the shared online state when required, sets Initialized and opens any project passed at startup.
 * State is shared through config.StartupSettings, PlayerPrefs and SettingsService. Static helpers
 * resolve special folders, parse name=value arguments and expand path tokens, and OnAppQuit shuts
 * services down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Screen = UnityEngine.Screen;
using UnityEngine.UI;
using Amazon.Util;
using LitJson;
using SQLite;
using amazon.lib;
using aux;
using application.logic;
using ui.common;
using vim;
using ralveto;
using scene;
using Debug = UnityEngine.Debug;
using Runtime = vim.HostApp.Runtime;

public sealed class Platform : MonoBehaviour
{
  /// <summary>
  /// One reused font-info object; RTLWrapConvert overwrites its fields on every call instead of
  /// allocating a new one.
  /// </summary>
  private RTL.UnityFontInfo fontInfoCache = new RTL.UnityFontInfo();
  private bool _initialized = false;

  /// <summary>
  /// PlayerPrefs keys. The first two store the user capability flags as 0 or 1, the third holds the
  /// last log cleanup stamp, and the fourth holds the revision of the demo project that was last
  /// copied.
  /// </summary>
  private const string keyEnableMarkerOperations = "cloud.issues";
  private const string keyEnableScreenSharingOperations = "cloud.screenSharing";
  private const string lastLogCleanupDateKey = "lastLogCleanupDate";
  private const string defaultProjectVersionKey = "defaultProjectVersionKey";

  private const uint GL_PROGRAM_POINT_SIZE = 0x8642;
  private const uint GL_POINT_SMOOTH = 0x0B10;

  /// <summary>
  /// Raised to true by Run or CheckDorviLin once startup has finished; OpenPassedProject only runs
  /// when this is true.
  /// </summary>
  public bool Initialized
  {
     get
     {
        return _initialized;
     }
     private set
     {
        // Assigning the current value again returns here, so OnInitializedWasChanged fires only on
        // a real change.
        if (_initialized == value)
           return;

        _initialized = value;
        if (OnInitializedWasChanged != null)
           OnInitializedWasChanged();
     }
  }

  public event Action OnInitializedWasChanged;

  public static bool IsDorviLinRunning
  {
    get; private set;
  }

  /// <summary>
  /// Looks up the folder for the running platform in platformCaches. It is only meaningful after
  /// InitializeCache has run; a platform with no entry yields null, because TryGetValue writes the
  /// default value to its out argument.
  /// </summary>
  public string CachePath
  {
    get
    {
      string path = string.Empty;
      platformCaches.TryGetValue(Application.platform, out path);
      return path;
    }
  }

  /// <summary>
  /// Countdown state for PrintLog: currentTime drops by each frame's delta and is reset to
  /// logInterval (10) whenever the buffered log is flushed.
  /// </summary>
  private float logInterval = 10;
  private float currentTime;

  /// <summary>
  /// Captured in Start from the window as it is at launch; MainWindowTitle falls back to it
  /// whenever an empty title is set.
  /// </summary>
  [NonSerialized]
  private string defaultTitle = string.Empty;

  /// <summary>
  /// Initializes the cache.
  /// </summary>
  private void InitializeCache()
  {
      // Builds platformCaches. Mobile and Linux players use temporaryCachePath. Windows and macOS
      // add only their own player and editor keys, and they do so only when running on that OS: a
      // consolidated binary uses the streaming assets folder, otherwise Windows uses the
      // configured working folder and macOS uses persistentDataPath.
      Debug.Log("Initialize cache paths...");

      platformCaches = new Dictionary<RuntimePlatform, string>
      {
          {RuntimePlatform.Android, Application.temporaryCachePath},
          {RuntimePlatform.IPhonePlayer, Application.temporaryCachePath},
          {RuntimePlatform.LinuxPlayer, Application.temporaryCachePath},
      };

      // Both the player and the editor key get the same path, so CachePath is the same whether the
      // code runs built or in the editor.
      if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
      {
          string path = null;
          if (config.StartupSettings.IsBinaryConsolidated)
          {
              path = Platform.StreamingAssetsPath;
          }
          else
          {
              path = ralveto.Utils.GlobalConfig.WindowsWorkingFolder();
          }
          platformCaches.Add(RuntimePlatform.WindowsPlayer, path);
          platformCaches.Add(RuntimePlatform.WindowsEditor, path);
      }
      if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
      {
          string path = null;
          if(config.StartupSettings.IsBinaryConsolidated)
          {
              path = Platform.StreamingAssetsPath;
          }
          else
          {
              path = Application.persistentDataPath;
          }
          platformCaches.Add(RuntimePlatform.OSXPlayer, path);
          platformCaches.Add(RuntimePlatform.OSXEditor, path);
      }
  }



  public static string StreamingAssetsPathStatic
  {
    get; private set;
  }

  /// <summary>
  /// Created anew by each InitializeCache call, so the Add calls there never meet keys from an
  /// earlier run.
  /// </summary>
  private IDictionary<RuntimePlatform, string> platformCaches;

  public Guid SessionId { get; private set; }

  /// <summary>
  /// SessionId is a fresh Guid for every launch of this component. Initialize runs from here rather
  /// than from Start, so the cache folders, logging and settings are ready before any other
  /// component's Start.
  /// </summary>
  void Awake()
  {
    SessionId = Guid.NewGuid();

    UnityHelper.nativeTextureFormat = SceneBuilder.GetNativeTextureFormat();

    // The native compressor calls these static trampolines, which forward to whichever progress
    // delegate is current at that moment.
    ralveto.LZMA.unityProgressCompress = new ralveto.LZMA.CompressProgress(Platform.LZMAprogressCompress);
    ralveto.LZMA.unityProgressUncompress = new ralveto.LZMA.CompressProgress(Platform.LZMAprogressUncompress);
      
    // Capability flags are read from PlayerPrefs, where any nonzero integer means enabled and a
    // missing key counts as 0. The writer below stores them back as 1 or 0.
    ralveto.Utils.ReadUserCapsFunc += (ref vim.UserInfo.Capabilities caps) =>
        {
            caps.Issues = PlayerPrefs.GetInt(keyEnableMarkerOperations, 0) != 0;
            caps.ScreenSharing = PlayerPrefs.GetInt(keyEnableScreenSharingOperations, 0) != 0;
            return true;
        };

    ralveto.Utils.WriteUserCapsFunc += (vim.UserInfo.Capabilities caps) =>
    {
        PlayerPrefs.SetInt(keyEnableMarkerOperations, caps.Issues ? 1 : 0);
        PlayerPrefs.SetInt(keyEnableScreenSharingOperations, caps.ScreenSharing ? 1 : 0);
    };

    // A device reporting a maximum of exactly 2048 sets the flag, while one reporting 4096 leaves
    // it unchanged.
    if (SystemInfo.maxTextureSize <= 2048)
      HostApp.textureMax2048 = true;

    ralveto.Utils.CropAndResizePngWorker = aux.TextureOperations.CropAndResizePng;
    ralveto.Utils.ConvertToPngWorker     = aux.TextureOperations.ConvertToPng;

    GUIProxySettings.SetLoadSaveImplementation();
    Initialize();

    // After each scene load, a camera position given at startup is parsed as JSON. The x component
    // of position, direction and up is negated before conversion to Unity vectors. A parse error
    // is logged and the default camera is kept.
    SceneLoader.Instance.SceneLoaded += () =>
    {
        if (!config.StartupSettings.IsExternalCameraPositionExist)
            return;
        
        Debug.Log("Set start camera position: " + config.StartupSettings.CameraPosition);
        try
        {
            ralveto.ProjectParams.CamLoc viewport = JsonMapper.ToObject<ralveto.ProjectParams.CamLoc>(config.StartupSettings.CameraPosition);
            viewport.pos.x = -viewport.pos.x;
            viewport.dir.x = -viewport.dir.x;
            viewport.up.x = -viewport.up.x;
            aux.UnityHelpers.SetCameraTransformation(viewport.pos.toUnity(), viewport.dir.toUnity(), viewport.up.toUnity(), false);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    };

    // Clears the string that the SceneLoaded handler parses, so a later scene load does not
    // reapply the startup camera.
    SceneLoader.Instance.SceneClosed += () =>
        {
           config.StartupSettings.CameraPosition = string.Empty;
        };
        
    StreamingAssetsPathStatic = Application.streamingAssetsPath;

    Debug.Log("_____ VectorDocumentProcessor is going to initializing...");
    VectorDocumentProcessor.Instance.Open();

    // The key is deleted before the delete job is queued. The removal is therefore attempted once,
    // and a failure is only logged, not retried on the next launch.
    if (PlayerPrefs.HasKey("PrevWorkingFolder"))
    {
        string prevFolder = PlayerPrefs.GetString("PrevWorkingFolder");
        PlayerPrefs.DeleteKey("PrevWorkingFolder");
        MainThreadActions.Add(3.0, () =>
            {
                try
                {
                    Debug.Log("Remove prev working folder: " + prevFolder);
                    Directory.Delete(prevFolder, true);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            });
    }
  }

  /// <summary>
  /// Wrap callback for UI Text. It copies font, size and style into the shared fontInfoCache and
  /// lets UnityHelpers do the right-to-left conversion with the given width.
  /// </summary>
  private string RTLWrapConvert(string value, float width, Text.FontInfo fontInfo)
  {
    fontInfoCache.Font = fontInfo.font;
    fontInfoCache.FontSize = fontInfo.fontSize;
    fontInfoCache.FontStyle = fontInfo.fontStyle;

    return aux.UnityHelpers.RTLConvert(value, width, fontInfoCache);
  }

  /// <summary>
  /// Installs both Text callbacks when right-to-left is enabled and clears both otherwise.
  /// Initialize subscribes this method to the setting's change event and also calls it once, so the
  /// state at startup is applied too.
  /// </summary>
  private void ui5RTLCallbacksRefresh()
  {
      if (UnityHelpers.IsRTLEnabled)
      {
          Text.RTLConvertCallback = UnityHelpers.RTLConvert;
          Text.RTLWrapConvertCallback = RTLWrapConvert;
      }
      else
      {
          Text.RTLConvertCallback = null;
          Text.RTLWrapConvertCallback = null;
      }
  }

  /// <summary>
  /// Static and marked MonoPInvokeCallback so that it can be handed to native code under AOT
  /// compilation. It returns 0 when no compression progress delegate is set, and otherwise returns
  /// what that delegate returns.
  /// </summary>
  [AOT.MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
  static int LZMAprogressCompress(ulong inSize, ulong outSize)
  {
      if (ralveto.LZMA.curProgressCompress == null)
          return 0;
      return ralveto.LZMA.curProgressCompress(inSize, outSize);
  }

  /// <summary>
  /// Same pattern for decompression progress: it returns 0 when curProgressUncompress is null.
  /// </summary>
  [AOT.MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
  static int LZMAprogressUncompress(ulong inSize, ulong outSize)
  {
      if (ralveto.LZMA.curProgressUncompress == null)
          return 0;
      return ralveto.LZMA.curProgressUncompress(inSize, outSize);
  }

  void Start()
  {
    if (Application.isEditor && Application.isPlaying)
    {
      Debug.LogFormat("________________ editor _____________\nresolution: {0}\nScreen: {1}x{2}, fullScreen: {5}, fullScreenMode: {6}\naux.UnityHelpers: {3}x{4}",
        Screen.currentResolution,
        Screen.width, Screen.height, 
        UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight,
        Screen.fullScreen, Screen.fullScreenMode);
    }

    // The window title is only managed on Windows and macOS players. The default title is read
    // before the first update so that an empty project title can restore it, and project change
    // events keep it current.
    if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer)
    {
        PlatformHelper.FindMainWindow();
        defaultTitle = MainWindowTitle;
        UpdateWindowTitle();
        LoadedProject.OnProjectWasChanged += (from, to) => UpdateWindowTitle();
        LoadedProject.OnProjectPropertiesWereChanged += (project) => UpdateWindowTitle();
    }
    // Startup continues asynchronously in Run, which may wait several frames for the online state.
    IEnumerator cor = Run();
      StartCoroutine(cor);
  }

  /// <summary>
  /// Initialize this instance.
  /// </summary>
  void Initialize()
  {
    // Runtime is chosen by platform: macOS maps to Desktop, Android to Android and iPhone to
    // Apple, and an unmatched platform ends up as Undefined. Enterprise mode comes from the
    // startup server mode.
    Application.targetFrameRate = 30;
    Debug.LogFormat("_____________ graphics:\nAPI: {0}\nTarget frame rate: {1}", SystemInfo.graphicsDeviceVersion, Application.targetFrameRate);
    IsDorviLinRunning = false;

    FeaturesController controller = Singleton<FeaturesController>.Instance;
    controller.CurrentState = ScreensEnum.INITIALIZATiON;

    RevisionHolder.revisionN = config.StartupSettings.Revision;
    RevisionHolder.revisionHash = config.StartupSettings.RevisionHash;
      
    bool isEnterprise = (config.StartupSettings.ServerMode == settings.ServerModeEnum.Enterprise);

    UnityHelper.Runtime = 
      (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer) ? Runtime.Desktop :
      (Application.platform == RuntimePlatform.Android ? Runtime.Android :
      (Application.platform == RuntimePlatform.IPhonePlayer ? Runtime.Apple :
      (Application.platform == RuntimePlatform.LinuxPlayer ? Runtime.Apple_TV : Runtime.Undefined)));

    Runtime nativeRuntime = UnityHelper.Runtime;
    HostApp.@set(nativeRuntime, HostApp.Id.Viewer, isEnterprise);

    Debug.Log("Enterprise = " + HostApp.IsEnterprise);
    ralveto.Utils.GlobalConfig.IsBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;

    // Must precede the next lines: each of them reads CachePath, which depends on platformCaches
    // being built here.
    InitializeCache();
    ralveto.Utils.GlobalConfig.WorkingFolder = CachePath;
    vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(CachePath);
    amazon.lib.RevisionControl.cloudProjectsPath = CachePath;
    Web.SetCachedDownloadFolder(CachePath);


    vim.MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(CachePath, ".markers_cache");

    // init Log
    InitLog();
    Debug.Log("Runtime: " + nativeRuntime);
    Debug.Log("WorkingFolder: " + CachePath);

    WebWrap.Configure();

    // StartCoroutine runs the iterator at once up to its first yield. AdoptDefaultProject has only
    // yield break, so the whole copy finishes here, before LoadPlatformSettings.
    if (Application.platform != RuntimePlatform.WindowsPlayer && !Application.isEditor)
      StartCoroutine(AdoptDefaultProject());

    LoadPlatformSettings();
    NetworkClient janus = new NetworkClient(Singleton<NetworkControl>.Instance);
    InputHelper.Initialize();
    HotkeysController.Initialize();
    RetinaSupport.Initialize();
    RenderTo1024x768.Activate();
    ProjectManager.Initialize();
    
    if (PlatformHelper.IsOpenGLEnabled)
    {
      PlatformHelper.glEnable(GL_PROGRAM_POINT_SIZE);
      PlatformHelper.glEnable(GL_POINT_SMOOTH);
    }
    
    // The spell checker hooks are static delegates on InputField. The availability check reads the
    // live setting on every call, so toggling the spell checker takes effect without
    // re-registering.
    SettingsService.Instance.CurrentSettings.OnIsRTLEnabledWasChanged += ui5RTLCallbacksRefresh;
    ui5RTLCallbacksRefresh();
    
    SpellChecker.Initialize();
    InputField.SpellCheckerMenuVisualizer += SpellChecker.Instance.ShowContextMenu;
    InputField.ContextMenuHider += SpellChecker.Instance.HideContexMenu;
    InputField.IncorrectedWordDeterminer += SpellChecker.DetermineIncorrectedWords;
    InputField.IncorrectWordsHighlighter = SpellChecker.HighlightIncorrectWords;
    InputField.HighlightedText2PlaneTextConverter = SpellChecker.HighlightedText2PlaneText;
    InputField.CursorCorrector = SpellChecker.CursorCorrector;
    InputField.SpellCheckerAviabilityDeterminer = 
        delegate() {
            return SettingsService.Instance.CurrentSettings.IsSpellCheckerActive.Value;
        };
  }

  /// <summary>
  /// Sends one UseAppSettings statistic with navigation mode, graphics quality and language. The
  /// proxy_server entry is added only when a proxy is on.
  /// </summary>
  void AddStat()
  {
    Dictionary<string, string> metric = new Dictionary<string, string>() { { "navigation_mode", aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode.ToString() },
                                                                           { "graphic_mode", aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality.ToString() },
                                                                           { "language", aux.Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage.ToString() }};

    if ( amazon.lib.Web.ProxySettings.IsOn )
    {
      metric[ "proxy_server" ] = "true";
    }
    Statistics.AddStat(StatActionType.UseAppSettings, metric);
  }

  /// <summary>
  /// Keeps the exact delegate instance added to Web.OnConnectionChanged, so that
  /// OnConnectionChanged can remove that same instance.
  /// </summary>
  Action<bool> onConnectionChangedEvent = null;

  /// <summary>
  /// Unsubscribes before recording, so in DorviLin mode the settings statistic is sent once, on the
  /// first connection change, no matter how often the connection toggles later.
  /// </summary>
  void OnConnectionChanged(bool tmp)
  {
      Web.OnConnectionChanged -= onConnectionChangedEvent;
      onConnectionChangedEvent = null;

      AddStat();
  }
    
  /// <summary>
  /// Startup sequence run from Start as a coroutine.
  /// </summary>
  IEnumerator Run()
  {
    bool? standAlone = null;
    // In DorviLin mode, standAlone becomes true and the statistic is deferred to the first
    // connection change. Otherwise standAlone stays null, and both CheckConnectStart(false) and an
    // immediate AddStat follow.
    if (config.StartupSettings.RunDorviLin)
    {
      onConnectionChangedEvent = OnConnectionChanged;
      Web.OnConnectionChanged += onConnectionChangedEvent;
      DorviLin.ViewerMaster.Initialize();
      IsDorviLinRunning = true;
      standAlone = true;
    }
      
    if (!config.StartupSettings.IsBinaryConsolidated)
    {
      amazon.lib.Web.CheckConnectStart(standAlone == true);
    }
    
    if (standAlone != true)
      AddStat();
    
    Debug.Log("Run! StartupSettings:\n  " + config.StartupSettings.ToString2());
    
    // When ShareOnlineMirror is set, Initialized is set only after CheckDorviLin sees the shared
    // state. If that connection fails, it stays false, and the passed project is never opened.
    if (Web.ShareOnlineMirror == true)
    {
      yield return StartCoroutine(CheckDorviLin());
    }
    else
      Initialized = true;

    // A project is opened at startup if either a project path or a bucket name was supplied.
    bool passedParametersPresent = !string.IsNullOrEmpty(config.StartupSettings.ProjectToOpen) || !string.IsNullOrEmpty(config.StartupSettings.BucketName);
    if (Initialized && passedParametersPresent)
      OpenPassedProject();
  }

  /// <summary>
  /// Polls once per frame, pumping the network client's Update, until the shared online state has
  /// been updated.
  /// </summary>
  IEnumerator CheckDorviLin()
  {
    while(!Web.SharedOnlineStateUpdated)
    {
      // On a connection error it shows a localized error box whose callback quits silently, then
      // ends without setting Initialized.
      if (DorviLin.ServiceClient.Singleton.IsErrorConnect)
      {
        Debug.LogError(string.Format("Can't connect to DorviLin: {0}", DorviLin.ServiceClient.Singleton.ErrorMessage));

        Action<bool> resultCallback = new Action<bool>(
          (result) =>
          {
            Singleton<ApplicationQuitter>.Instance.silentQuit = true;
            Application.Quit();
          });

        string messageBoxText = UserText.GetLocalizedString("Can't launch DorviLin.\nApplication will be terminated.");
        MessageBoxPopup.Instance.ShowError(resultCallback, messageBoxText + "\n" + DorviLin.ServiceClient.Singleton.ErrorMessage);
        yield break;
      }

      Singleton<NetworkControl>.Instance.Client.Update();
      yield return new WaitForEndOfFrame();
    }
      
    Initialized = true;
  }

  /// <summary>
  /// Builds a ProjectReference from startup settings in one of three ways. A path plus a bucket
  /// gives a bucket reference to the canonical path. A path alone gives a path reference. A bucket
  /// alone uses the bucket name as the display name and its project cache path.
  /// </summary>
  private void OpenPassedProject()
  {
      string projectName = config.StartupSettings.ProjectToOpen;
      string bucketName = config.StartupSettings.BucketName;

      string displayed_name = string.Empty;
      ProjectReference reference = null;

      if (!string.IsNullOrEmpty(projectName))
      {
          displayed_name = projectName;

          // The display name is the file name without extension of the canonical path; for
          // example, a path ending in house.dat displays as house. If that call throws, the raw
          // ProjectToOpen string is kept.
          string projectName_process = ProjectHelper.ToACanonicalForm(projectName);
          try
          {
              displayed_name = Path.GetFileNameWithoutExtension(projectName_process);
          }
          catch (Exception e)
          {
              DebugConsole.LogError("Exception: {0}", e);
          }
          if (!string.IsNullOrEmpty(bucketName))
          {
              reference = new ProjectReference(bucketName, projectName_process, null);
          }
          else
          {
              reference = new ProjectReference(projectName_process);
          }

      }
      else
      {
          displayed_name = bucketName;
          reference = new ProjectReference(bucketName, RevisionControl.ProjectCachePath(bucketName, -1), null);
      }

      Debug.LogFormat("Open projectReference: {0}", reference);
      Singleton<ProjectOpener>.Instance.Open(displayed_name, reference, false, null);
  }

  /// <summary>
  /// Each shutdown step sits in its own try, so an exception in one step still lets every later
  /// step run.
  /// </summary>
  public static void OnAppQuit()
  {
      try { LoadedProject.Close(true); } catch (Exception e) { }
      try { TextureCache.OnAppQuit(); } catch (Exception e) { }
      try { if (Singleton<NetworkControl>.Instance.Client != null) { Singleton<NetworkControl>.Instance.Client.OnApplicationQuit(); } } catch (Exception e) { }
      try { SpellChecker.Instance.Dispose(); } catch (Exception e) { }
      try { if (IsDorviLinRunning) DorviLin.ViewerMaster.OnAppQuit(); } catch (Exception e) { }
      try { amazon.lib.RevisionControl.Terminate(); } catch (Exception e) { }
      try { WebWrap.Terminate(); } catch (Exception e) { }
  }

  /// <summary>
  /// Closes the VectorDocumentProcessor instance that Awake opened.
  /// </summary>
  void OnDisable()
  {
    VectorDocumentProcessor.CloseInstance();
  }

  /// <summary>
  /// Called every frame, it flushes HierarchyLoader's buffered text to the Unity log at most once
  /// per logInterval (10). An empty buffer is skipped, and after writing the buffer is emptied by
  /// setting its Length to 0.
  /// </summary>
  void PrintLog()
  {
      currentTime -= Time.deltaTime;
      if (currentTime > 0)
          return;

      currentTime = logInterval;
      System.Text.StringBuilder buf = HierarchyLoader.Instance.logBuffer;
      if (buf.Length == 0)
          return;

      Debug.Log(buf.ToString());
      buf.Length = 0;
  }
  void LateUpdate()
  {
  }

  /// <summary>
  /// Mirrors Unity log messages into Log on Windows builds that are not consolidated. Exceptions
  /// include their stack trace, plain Log messages starting with "Skipped" are dropped, and
  /// everything else is written as type and text.
  /// </summary>
  void HandleLog(string logString, string stackTrace, LogType logType)
  {
      if (logType == LogType.Exception)
      {
          Log.Write("{0} : {1}. {2}", logType, logString, stackTrace);
          return;
      }

      if (logType == LogType.Log && logString.StartsWith("Skipped"))
      {
          return;
      }
      
      Log.Write("{0} : {1}", logType, logString);
  }

  void InitLog()
  {
      // Warnings, errors and exceptions get full stack traces on mobile, and script-only traces
      // elsewhere.
      var stackTraceType = Application.isMobilePlatform ? StackTraceLogType.Full : StackTraceLogType.ScriptOnly;
      Application.SetStackTraceLogType(LogType.Warning, stackTraceType);
      Application.SetStackTraceLogType(LogType.Error, stackTraceType);
      Application.SetStackTraceLogType(LogType.Exception, stackTraceType);

      // On Android, and on consolidated Windows builds, Log output is forwarded into the Unity
      // log. Other Windows builds do the reverse through HandleLog, so the messages never loop
      // between the two logs.
      if (Application.platform == RuntimePlatform.Android)
      {
        Log.writeLogEvent += (message) => Debug.LogFormat("amazon.lib: {0}", message);
      }

      if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
      {
          // Since win. standalone builds save log into &path_to_the_app%_Data folder
          // they fail publishing due to file perms.
          // Let's redirect logs into cache folder, thus application folder's contents will be unchanged anyway.

          if (config.StartupSettings.IsBinaryConsolidated)
          {
              Log.writeLogEvent += (message) => Debug.Log("amazon.lib: " + message);
          }
          else
          {
              ralveto.Utils.LogHelper.InitializeLog("viewer", null);
              Application.logMessageReceived += HandleLog;

              // Trims the log folder to the limit 10 * 1024 * 1024 (10485760). The time of the
              // last cleanup is read from and written to PlayerPrefs through the two lambdas.
              ralveto.Utils.LogHelper.Cleanup(10 * 1024 * 1024,
                                () => PlayerPrefs.GetString(lastLogCleanupDateKey, String.Empty),
                                (time_stamp) => PlayerPrefs.SetString(lastLogCleanupDateKey, time_stamp), delete_folders: true );
          }
      }

      Log.Write("SQLite3 Version: {0}", SQLite3.LibVersionNumber());
  }

  /// <summary>
  /// Applies startup arguments. On iPhone, only the start URL is used as the project. Elsewhere,
  /// name=value command-line arguments are parsed. Paths are then expanded, and the language and UI
  /// scale are settled.
  /// </summary>
  private void LoadPlatformSettings()
  {
    string projectToOpen = string.Empty;
    string bucketName = string.Empty;
    
    if (Application.platform == RuntimePlatform.IPhonePlayer)
    {
      projectToOpen = SceneOpenerScreen.GetStartUrl();
    }
    else
    {
      // Each recognized name updates settings or startup config. All of them share one try, so a
      // bad value, such as an unknown enum name, is logged and the remaining arguments are still
      // processed.
      Action <string, string> argumentProcessor = delegate(string parameter, string value)
        {
          try
          {
            if (parameter == "fileToOpenUrl")
            {
              projectToOpen = value;
            }
            else if (parameter == "bucketName")
            {
              bucketName = value;
            }
            else if (parameter == "navigationMode")
            {
              settings.NavigationModeEnum navigationMode = (settings.NavigationModeEnum) Enum.Parse(typeof(settings.NavigationModeEnum), value, ignoreCase: true);
              aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = navigationMode;
              
              config.StartupSettings.NavigationMode = navigationMode;
            }
            else if (parameter == "navigation3dConnexionMode")
            {
              settings.Navigation3dConnexionModeEnum navigation3dConnexionMode = (settings.Navigation3dConnexionModeEnum) Enum.Parse(typeof(settings.Navigation3dConnexionModeEnum), value, ignoreCase: true);
              aux.Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = navigation3dConnexionMode;
            }
            else if (parameter == "campos")
            {
              // Single quotes are turned into double quotes, so campos={'pos':...} becomes JSON
              // that the SceneLoaded handler can parse.
              config.StartupSettings.CameraPosition = value.Replace('\'', '"');
            }
            else if (parameter == "afterLoadingSceneMode")
            {
              config.StartupSettings.AfterLoadingSceneMode = (config.StartupSettings.AfterLoadingSceneModeEnum) Enum.Parse(typeof (config.StartupSettings.AfterLoadingSceneModeEnum), value, ignoreCase: true);
            }
            else if (parameter == "displayMode")
            {
              // Only the exact value force2x forces retina; any other value turns it off.
              config.StartupSettings.IsRetinaForciblyActivated = (value == "force2x");                
            }
            else if (parameter == "uiScale")
            {
              float uiScale;
              config.StartupSettings.UIScale = float.TryParse(value, out uiScale) ? uiScale : 1f;              
            }
          }
          catch (Exception e)
          {
            Debug.LogException(e);
          }
        };

      ParseArguments(CommandLineArguments, argumentProcessor);
    }
    
    // In a consolidated binary, the passed project and bucket are ignored and the configured
    // startup values are kept.
    if (!config.StartupSettings.IsBinaryConsolidated)
    {
      if (!string.IsNullOrEmpty(projectToOpen))
        config.StartupSettings.ProjectToOpen = projectToOpen;
      if (!string.IsNullOrEmpty(bucketName))
        config.StartupSettings.BucketName = bucketName;
    }

    // Expands tokens such as ${StreamingAssetsPath} in both startup paths.
    config.StartupSettings.DefaultProject = ReplacePathes(config.StartupSettings.DefaultProject);
    config.StartupSettings.ProjectToOpen = ReplacePathes(config.StartupSettings.ProjectToOpen);

    // The language is overwritten when settings have none yet, or when startup config names one. A
    // startup value of None falls back to the system language.
    if (aux.Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage == settings.SupportedLanguageEnum.None ||
        config.StartupSettings.Language != settings.SupportedLanguageEnum.None)
    {
      settings.SupportedLanguageEnum currentLanguage = config.StartupSettings.Language;
      if (currentLanguage == settings.SupportedLanguageEnum.None)
        currentLanguage = Platform.SystemLanguage2SupportedLanguage();
        
      aux.Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage = currentLanguage;
    }
    
    // The UI scale is set when none is stored or retina is forced. Forced gives 2; otherwise a
    // startup UIScale of exactly 1f gives 0, and any other value, for example 1.5, gives -1.
    if (aux.Singleton<SettingsService>.Instance.CurrentSettings.UIScale == settings.UIScaleEnum.None ||
      config.StartupSettings.IsRetinaForciblyActivated)
      aux.Singleton<SettingsService>.Instance.CurrentSettings.UIScale = (settings.UIScaleEnum)(config.StartupSettings.IsRetinaForciblyActivated ? 2 : config.StartupSettings.UIScale == 1f ? 0 : -1 );
  }

  public static Platform Instance
  {
    get { return Singleton<Platform>.Instance; }
  }
  
  /// <summary>
  /// Casts Unity's SystemLanguage value to SupportedLanguageEnum by its number, which assumes the
  /// two enums share numeric values. An undefined number or an exception yields English.
  /// </summary>
  public static settings.SupportedLanguageEnum SystemLanguage2SupportedLanguage()
  {
    try
    {
      Debug.Log("get system language: " + Application.systemLanguage);
        var systemLanguage = (settings.SupportedLanguageEnum)Application.systemLanguage;
        return Enum.IsDefined(typeof(settings.SupportedLanguageEnum), systemLanguage) ? systemLanguage : settings.SupportedLanguageEnum.English;
    }
    catch (Exception e)
    {
      Debug.LogException(e);
      return settings.SupportedLanguageEnum.English;
    }
  }

  /// <summary>
  /// Copies the bundled demo project to the DefaultProject path when the target is missing or the
  /// stored revision differs from the current one. The current revision is then recorded in
  /// PlayerPrefs.
  /// </summary>
  private IEnumerator AdoptDefaultProject()
  {
    string presentProject = PlayerPrefs.GetString(defaultProjectVersionKey, String.Empty);
    string sourcePath      = ReplacePathes(Path.Combine("${StreamingAssetsPath}", "demo_project"));
    string destinationPath = ProjectHelper.ToACanonicalForm(Platform.ReplacePathes(config.StartupSettings.DefaultProject));

    bool isSourceExists = true;
      
    // On Android the source is assumed to exist, because streaming assets sit inside the
    // application package where Directory.Exists cannot see them.
    if(Application.platform != RuntimePlatform.Android)
      isSourceExists = Directory.Exists(sourcePath);      
    bool isTargetExists = Directory.Exists(destinationPath);      
    bool versionDiffers = (presentProject != config.StartupSettings.Revision);
    Debug.LogFormat("check to update demo project, source: {0} (Exist: {1}), destination: {2} (Exists: {3}), versionDiffers: {4} ({5}, {6})",
      sourcePath, isSourceExists, 
      destinationPath, isTargetExists,
      versionDiffers, presentProject, config.StartupSettings.Revision);
    
    // The copy is skipped when the target exists at the same revision, or when there is no source
    // to copy from.
    if (isTargetExists && !versionDiffers)
      yield break;
    
    if (!isSourceExists)
      yield break;

    // On iPhone and macOS, any file or folder at the target is removed and the source directory is
    // copied recursively.
    if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer)
    {                   
      try
      {
        if (File.Exists(destinationPath))
          File.Delete(destinationPath);
            
        if (Directory.Exists(destinationPath))
          Directory.Delete(destinationPath, true);

        string copingResult = UnityHelpers.CopyDirectory(sourcePath, destinationPath, true);
        Debug.LogFormat("demo project has copied: {0} => {1},\n{2}", sourcePath, destinationPath, copingResult);
      }
      catch (Exception e)
      {
        Debug.LogException(e);
      }        
    }
    else if(Application.platform == RuntimePlatform.Android)
    {
      try
      {
        if (File.Exists(destinationPath))
          File.Delete(destinationPath);
            
        if (Directory.Exists(destinationPath))
          Directory.Delete(destinationPath, true);
      
        // On Android, Application.dataPath is the package file, opened here as a zip. Only file
        // entries under assets/demo_project/ are extracted, reusing one 16 KB buffer.
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Application.dataPath))
        {
          byte[] buffer = new byte[1024 * 16];
          foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zip)
          {
            if (!zipEntry.IsFile || !zipEntry.Name.StartsWith("assets/demo_project/"))
              continue;
            
            // Strips the prefix and turns every '#' into '.'; for example,
            // assets/demo_project/a/scene#cfg is written to destination/a/scene.cfg.
            string name = zipEntry.Name.Substring("assets/demo_project/".Length);
            name = name.Replace('#', '.');
                
            string destinationPath_ = Path.Combine(destinationPath, name);
            
            using (var input = zip.GetInputStream(zipEntry))
            {
              ralveto.Utils.EnsureDirectory(destinationPath_);
              using (var fileStream = new FileStream(destinationPath_, FileMode.Create, FileAccess.Write))
              {
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(input, fileStream, buffer);
              }
            }
          }
        }

        Debug.LogFormat("demo project has copied: => {0}", destinationPath);
      }
      catch (Exception e)
      {
        Debug.LogException(e);
      }
    }

    PlayerPrefs.SetString(defaultProjectVersionKey, config.StartupSettings.Revision);
    PlayerPrefs.Save();
  }

  #region  Utilities


  public enum SpecialFolder
  {
    Desktop,
    Documents,
    Home
  }

  private static string documentsPath = string.Empty;


  /// <summary>
  /// Logs and returns the process arguments. A null result from SystemHelpers is passed on as null,
  /// which ParseArguments accepts.
  /// </summary>
  private static string[] CommandLineArguments
  {
    get
    {
      try
      {
        string[] arguments = SystemHelpers.CommandLineArgs;
        bool isInEditor = Application.isEditor;

        Debug.Log("GetCommandLineArgs: " + (arguments != null?string.Join(", ", arguments):string.Empty));
        return arguments;
      }
      catch (Exception)
      {
        // the command line could not be read; continue without arguments.
      }

      // Reached only when reading the arguments threw.
      return new string[0];      
    }
  }

  /// <summary>
  /// A null argument list or processor does nothing. Each argument is tested against the names in a
  /// fixed order, and only the first name that matches is processed.
  /// </summary>
  private static void ParseArguments(IEnumerable<string> args, Action<string, string> argumentProcessor)
  {
    if (args == null || argumentProcessor == null)
      return;

    foreach (string arg in args)
    {
      if (CheckParameter(arg, "fileToOpenUrl", argumentProcessor))
        continue;
      
      if (CheckParameter(arg, "bucketName", argumentProcessor))
        continue;
      
      if (CheckParameter(arg, "navigationMode", argumentProcessor))
        continue;
      
      if (CheckParameter(arg, "navigation3dConnexionMode", argumentProcessor))
        continue;
      
      if (CheckParameter(arg, "campos", argumentProcessor))
        continue;
      
      if (CheckParameter(arg, "afterLoadingSceneMode", argumentProcessor))
        continue;

      if (CheckParameter(arg, "displayMode", argumentProcessor))
        continue;
    }
  }

  /// <summary>
  /// The pattern is not anchored. It matches name= anywhere in the argument and takes every
  /// character after it, so -bucketName=demo yields demo. An empty value such as bucketName= does
  /// not match, and the call returns false.
  /// </summary>
  private static bool CheckParameter(string argument, string parameter, Action<string, string> argumentProcessor)
  {
    string pattern = string.Format(@"{0}=(?<{0}>[\S\s]+)", parameter);

    System.Text.RegularExpressions.GroupCollection resultGroups = System.Text.RegularExpressions.Regex.Match(argument, pattern).Groups;

    System.Text.RegularExpressions.Group resultGroup = resultGroups[parameter];
    if (!resultGroup.Success)
      return false;
    
    argumentProcessor(parameter, resultGroup.Value);
    return true;
  }


  /// <summary>
  /// Computed once and cached in a static field. Mobile platforms use persistentDataPath. Desktop
  /// uses the user's Documents folder, or the parent of the data folder if that lookup throws.
  /// </summary>
  public static string DocumentsPath
  {
    get
    {
      if (string.IsNullOrEmpty(documentsPath))
      {
          if (Application.platform == RuntimePlatform.IPhonePlayer)
            documentsPath = Application.persistentDataPath;
          else if (Application.platform == RuntimePlatform.Android)
            documentsPath = Application.persistentDataPath;
          else
          {
              try
              {
                  documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
              }
              catch
              {
                  documentsPath = Path.Combine(Application.dataPath, "..");
              }
          }
      }

      return documentsPath;
    }
  }

  private static string[] specialFolders;
  /// <summary>
  /// Cached after the first call, in the order Desktop then Documents. A failure caches an empty
  /// array, so the lookup is not retried.
  /// </summary>
  public static string[] SpecialFolders
  {
    get
    {
      if (specialFolders != null)
        return specialFolders;

      try
      {
        specialFolders = new string[]
        {
          Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 
          DocumentsPath
        };
      }
      catch (Exception e)
      {
        DebugConsole.LogError("{0}", e);
        specialFolders = new string[0];
      }

      return specialFolders;
    }
  }

  /// <summary>
  /// On mobile, ${DataPath} resolves to the writable documents folder; elsewhere it resolves to
  /// Application.dataPath.
  /// </summary>
  static string DataPath
  {
    get
    {
      switch (Application.platform)
      {
        case RuntimePlatform.IPhonePlayer:
          return DocumentsPath;
        case RuntimePlatform.Android:
          return DocumentsPath;
        default:
          return Application.dataPath;
      }
    }
  }

  public static string StreamingAssetsPath
  {
    get
    {
      return Application.streamingAssetsPath;
    }
  }
  
  /// <summary>
  /// Expands ${DataPath} and ${CachePath} as URIs, and ${StreamingAssetsPath} as a raw path, then
  /// deletes any other ${...} token. For example, ${Unknown}/x becomes /x. A null or empty input is
  /// returned as is.
  /// </summary>
  public static string ReplacePathes(string value)
  {
    if (string.IsNullOrEmpty(value))
      return value;

    value = System.Text.RegularExpressions.Regex.Replace(value, @"\${DataPath}", ProjectHelper.ToUri(DataPath));
    value = System.Text.RegularExpressions.Regex.Replace(value, @"\${CachePath}", ProjectHelper.ToUri(Singleton<Platform>.Instance.CachePath));
    value = System.Text.RegularExpressions.Regex.Replace(value, @"\${StreamingAssetsPath}", Platform.StreamingAssetsPath);
    value = System.Text.RegularExpressions.Regex.Replace(value, @"\${\S*}", string.Empty);
    return value;
  }
  #endregion

  /// <summary>
  /// Uses the loaded project's title, or an empty string when no project is loaded. The setter
  /// turns an empty string into the default title.
  /// </summary>
  void UpdateWindowTitle()
  {
        MainWindowTitle = LoadedProject.Instance != null? LoadedProject.Instance.Title : string.Empty;

  }
  public string MainWindowTitle
  {
        get
        {
            return PlatformHelper.MainWindowTitle;
        }
        set
        {
            // An empty or null title restores the title captured at startup instead of blanking
            // the window.
            PlatformHelper.MainWindowTitle = string.IsNullOrEmpty(value) ? defaultTitle : value;
        }
    }
}
