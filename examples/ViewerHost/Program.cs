using System;
using System.Collections.Generic;
using System.Reflection;
using application.logic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ViewerHost
{
    /// <summary>
    /// Starts the Viewer as its Unity scene would: the scene's objects with Platform and Initializer
    /// are created inactive, then activated (Awake and OnEnable of each, in order), and the engine
    /// plays frames (Start of every behaviour before the first Update, then Update, Invokes,
    /// coroutines, LateUpdate). FeaturesController reaches its first screen (INITIALIZATiON, set by
    /// Platform's Awake); then the example does what the user's clicks would: it goes forward to the
    /// gallery, the settings and a message box, back through the history, into a loaded project's
    /// scene (ProjectOpener.AfterLoad rebuilds the history) and back to the gallery and the start.
    /// Screens made here without the scene's prefabs throw from their handlers; as in the engine, that
    /// is logged and the click still took effect. Exit code 0 when every screen came in the expected
    /// order, 1 otherwise (--log shows the engine's whole log).
    /// </summary>
    static class Program
    {
        static readonly List<ScreensEnum> visited = new List<ScreensEnum>();

        static int Main(string[] args)
        {
            // The engine's console shows errors only; the screens are printed below.
            Debug.ConsoleLevel = args.Length > 0 && args[0] == "--log" ? LogType.Log : LogType.Error;
            // The player has its SQLite plugin loaded before the scene; sqlite-net-pcl's provider is set
            // here (Platform's InitLog asks SQLite's version before any connection would set it).
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());

            // The scene's objects (in Unity, the scene file holds them). Inactive, so nothing wakes
            // before the scene is complete.
            GameObject logic = Inactive("Logic");
            FeaturesController features = logic.AddComponent<FeaturesController>();
            GameObject app = Inactive("Application");
            Platform platform = app.AddComponent<Platform>();
            Initializer initializer = app.AddComponent<Initializer>();
            app.AddComponent<ApplicationQuitter>();
            GameObject sheetsTouch = Inactive("SheetsTouch");
            ZoomSheetsHandler zoom = sheetsTouch.AddComponent<ZoomSheetsHandler>();
            // The scene's reference from the Initializer to the pinch gesture.
            Wire(initializer, "_zoomGesture", zoom);
            // The login screen's e-mail field: once the player is initialized it takes the ticket of the
            // service's sign-in (a player started while the service is signed in).
            GameObject loginField = Inactive("LoginField");
            loginField.AddComponent<LastLoginSaver>();

            features.CurrentStateChanged += (from, to) =>
            {
                visited.Add(to);
                Console.WriteLine("screen: {0} -> {1}", from, to);
            };

            // For the jobs below the screens, the toolbars whose scene references are absent stay in the
            // scene hidden (never woken), so a screen change does not stop in their handlers.
            if (Array.IndexOf(args, "--job") >= 0)
                Jobs.HideToolbars();

            // Loading the scene: each object wakes (Awake, OnEnable of its components).
            foreach (GameObject go in new[] { logic, app, sheetsTouch, loginField })
            {
                go.SetActive(true);
                Console.WriteLine("awake: {0}", go.name);
            }
            Console.WriteLine("first screen: {0}", features.CurrentState);

            // A few frames: Start of Platform (its Run coroutine) and Initializer (the logic singletons).
            for (int frame = 1; frame <= 3; frame++)
            {
                EngineLoop.Frame();
                Console.WriteLine("frame {0}: screen {1}, platform initialized: {2}", frame, features.CurrentState, platform.Initialized);
            }

            // Jobs below the screens (--job NAME ARGS...): each calls what its button calls, frames play
            // until its answer came, and the answer is printed; exit code 0 when every job did its work.
            int at = Array.IndexOf(args, "--job");
            if (at >= 0)
            {
                // The user's clicks come once the player is initialized (joined to the service, with its online state).
                Jobs.FramesUntil(() => platform.Initialized && (!config.StartupSettings.RunDorviLin || DorviLin.ViewerMaster.instance.appShare != null));
                bool ok = Jobs.Run(args, at);
                Application.Quit();
                EngineLoop.Reset();
                return ok ? 0 : 1;
            }

            // Forward, as the user opens the gallery, the settings, and a message comes up.
            Forward(features, ScreensEnum.PROJECTS_GALLERY_SCREEN);
            Forward(features, ScreensEnum.SETTINGS_SCREEN);
            Forward(features, ScreensEnum.MEASSAGE_BOX);
            // Back through the history (a message box keeps the screen under it).
            Back(features);
            Back(features);
            Back(features);

            // A project loaded in 3D: the scene screen comes up, then ProjectOpener.AfterLoad makes
            // the history initialization, gallery, scene; back goes to the gallery and the start.
            Forward(features, ScreensEnum.SCENE_SCREEN);
            UserAction("project loaded", () => aux.Singleton<ProjectOpener>.Instance.FireAfterLoad());
            Back(features);
            Back(features);
            EngineLoop.Frame();

            var expected = new[]
            {
                ScreensEnum.INITIALIZATiON,
                ScreensEnum.PROJECTS_GALLERY_SCREEN, ScreensEnum.SETTINGS_SCREEN, ScreensEnum.MEASSAGE_BOX,
                ScreensEnum.SETTINGS_SCREEN, ScreensEnum.PROJECTS_GALLERY_SCREEN, ScreensEnum.INITIALIZATiON,
                ScreensEnum.SCENE_SCREEN, ScreensEnum.PROJECTS_GALLERY_SCREEN, ScreensEnum.INITIALIZATiON,
            };
            bool asExpected = visited.Count == expected.Length;
            for (int i = 0; asExpected && i < expected.Length; i++)
                asExpected = visited[i] == expected[i];
            Console.WriteLine(asExpected ? "screens as expected" : "screens NOT as expected: " + string.Join(", ", visited));

            // The player quits: Application.Quit asks ApplicationQuitter (wantsToQuit), which runs
            // Platform.OnAppQuit (the spell checker saves its word lists, ...); then every object is
            // destroyed (OnDisable, OnDestroy).
            Application.Quit();
            Console.WriteLine("quit: {0}", Application.QuitRequested ? "accepted" : "refused");
            EngineLoop.Reset();
            return asExpected ? 0 : 1;
        }

        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>Sets a [SerializeField] reference, as the engine does when it loads the scene.</summary>
        static void Wire(Object component, string field, Object value)
        {
            FieldInfo info = component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            info.SetValue(component, value);
        }

        static void Forward(FeaturesController features, ScreensEnum to)
        {
            UserAction("forward to " + to, () => features.ChangeCurrentState(to));
            Console.WriteLine("forward to {0}: {1}", to, features.CurrentState == to ? "ok" : "refused");
        }

        static void Back(FeaturesController features)
        {
            ScreensEnum from = features.CurrentState;
            bool more = true;
            UserAction("back from " + from, () => more = features.RevertState());
            Console.WriteLine("back from {0} to {1}{2}", from, features.CurrentState, more ? "" : " (history used up)");
        }

        /// <summary>
        /// A user's click: as in the engine, an exception of a handler it reaches (a screen whose scene
        /// references are absent here) is logged and the application goes on.
        /// </summary>
        internal static void UserAction(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Console.WriteLine("  ({0}: a handler threw {1})", what, e.GetType().Name);
            }
        }
    }
}
