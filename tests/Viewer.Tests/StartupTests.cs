using System.Reflection;
using application.logic;
using UnityEngine;
using Xunit;

// The stand-in engine's scene and frames are static, as the engine's are: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Viewer.Tests
{
    public class StartupTests
    {
        static StartupTests()
        {
            // The player has its SQLite plugin loaded; Platform's InitLog reads SQLite's version.
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

        private static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        [Fact]
        public void PlatformBringsTheFirstScreenUp()
        {
            // The scene's objects, inactive until the scene is complete, as examples/ViewerHost does.
            GameObject logic = Inactive("Logic");
            FeaturesController features = logic.AddComponent<FeaturesController>();
            GameObject app = Inactive("Application");
            Platform platform = app.AddComponent<Platform>();
            Initializer initializer = app.AddComponent<Initializer>();
            GameObject sheetsTouch = Inactive("SheetsTouch");
            ZoomSheetsHandler zoom = sheetsTouch.AddComponent<ZoomSheetsHandler>();
            typeof(Initializer).GetField("_zoomGesture", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .SetValue(initializer, zoom);
            // No local service here: the player does not look for one (with it, it waits for the service's online state).
            config.StartupSettings.RunDorviLin = false;
            try
            {
                foreach (GameObject go in new[] { logic, app, sheetsTouch })
                    go.SetActive(true);
                Assert.Equal(ScreensEnum.INITIALIZATiON, features.CurrentState);

                for (int frame = 0; frame < 3; frame++)
                    EngineLoop.Frame();
                Assert.True(platform.Initialized);
                Assert.Equal(ScreensEnum.INITIALIZATiON, features.CurrentState);
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void BackReturnsThroughTheHistoryUntilItIsUsedUp()
        {
            // Not woken (inactive): the history alone, without the project opener Awake subscribes to.
            GameObject go = Inactive("Logic");
            FeaturesController features = go.AddComponent<FeaturesController>();
            try
            {
                Assert.True(features.ChangeCurrentState(ScreensEnum.PROJECTS_GALLERY_SCREEN));
                Assert.True(features.ChangeCurrentState(ScreensEnum.SETTINGS_SCREEN));

                Assert.True(features.RevertState());
                Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, features.CurrentState);
                // The last entry is restored.
                Assert.True(features.RevertState());
                Assert.Equal(ScreensEnum.NONE, features.CurrentState);
                // Nothing left: the screen stays.
                Assert.False(features.RevertState());
                Assert.Equal(ScreensEnum.NONE, features.CurrentState);
            }
            finally
            {
                Object.Destroy(go);
            }
        }

        [Fact]
        public void CameraStaysOnWhenTwoHidingScreensAreFollowedQuicklyByTheScene()
        {
            // The history alone (not woken); the main camera with its optimizer wakes.
            GameObject logic = Inactive("Logic");
            FeaturesController features = logic.AddComponent<FeaturesController>();
            GameObject cameraObject = Inactive("Main Camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<CameraOptimizer>();
            // The settings window is in the scene, not shown.
            Inactive("Settings").AddComponent<ui.screens.SettingsWindow>();
            try
            {
                cameraObject.SetActive(true);
                EngineLoop.Frame();

                // The gallery, then the sheets gallery, then back to the 3D scene, all within half a second.
                features.ChangeCurrentState(ScreensEnum.PROJECTS_GALLERY_SCREEN);
                features.ChangeCurrentState(ScreensEnum.SHEETS_GALLERY_SCREEN);
                features.ChangeCurrentState(ScreensEnum.SCENE_SCREEN);
                for (int frame = 0; frame < 60; frame++)
                    EngineLoop.Frame();

                Assert.True(camera.enabled);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }
    }
}
