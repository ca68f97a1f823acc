using System.Text;

namespace config
{
    /// <summary>
    /// Start-up options of this run: the build's own values (revision, consolidated binary, server mode,
    /// bundled demo project) and what Platform reads from the command line (project to open, bucket,
    /// navigation mode, camera position, scene mode after loading, display mode, UI scale).
    /// </summary>
    public static class StartupSettings
    {
        public enum AfterLoadingSceneModeEnum { None, Mode3d, Mode2d }

        /// <summary>A binary that carries its project in StreamingAssets (no cloud, no passed project).</summary>
        public static bool IsBinaryConsolidated { get; set; }
        public static string Revision { get; set; } = "0";
        public static string RevisionHash { get; set; } = string.Empty;
        public static settings.ServerModeEnum ServerMode { get; set; } = settings.ServerModeEnum.Production;
        /// <summary>
        /// Whether the viewer joins the local service (the DorviLin link to the CAD hosts) at start: the
        /// desktop player does (the service starts it and hands it projects); the mobile players have no service.
        /// </summary>
        public static bool RunDorviLin { get; set; } = !UnityEngine.Application.isMobilePlatform;
        /// <summary>Where the bundled demo project is installed (placeholders are resolved by Platform.ReplacePathes).</summary>
        public static string DefaultProject { get; set; } = "${CachePath}/demo_project";
        public static string ProjectToOpen { get; set; } = string.Empty;
        public static string BucketName { get; set; } = string.Empty;
        public static settings.SupportedLanguageEnum Language { get; set; } = settings.SupportedLanguageEnum.None;
        public static settings.NavigationModeEnum NavigationMode { get; set; } = settings.NavigationModeEnum.None;
        /// <summary>JSON camera location to apply when the first scene has loaded.</summary>
        public static string CameraPosition { get; set; } = string.Empty;
        public static bool IsExternalCameraPositionExist { get { return !string.IsNullOrEmpty(CameraPosition); } }
        public static AfterLoadingSceneModeEnum AfterLoadingSceneMode { get; set; }
        public static bool IsRetinaForciblyActivated { get; set; }
        public static bool IsBottomToolbarForciblyExpanded { get; set; }
        public static float UIScale { get; set; } = 1f;

        public static string ToString2()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("Revision: {0} ({1})\n  ", Revision, RevisionHash);
            sb.AppendFormat("IsBinaryConsolidated: {0}, ServerMode: {1}, RunDorviLin: {2}\n  ", IsBinaryConsolidated, ServerMode, RunDorviLin);
            sb.AppendFormat("ProjectToOpen: {0}, BucketName: {1}, DefaultProject: {2}\n  ", ProjectToOpen, BucketName, DefaultProject);
            sb.AppendFormat("Language: {0}, NavigationMode: {1}, CameraPosition: {2}\n  ", Language, NavigationMode, CameraPosition);
            sb.AppendFormat("AfterLoadingSceneMode: {0}, Retina: {1}, UIScale: {2}, BottomToolbarExpanded: {3}",
                AfterLoadingSceneMode, IsRetinaForciblyActivated, UIScale, IsBottomToolbarForciblyExpanded);
            return sb.ToString();
        }
    }
}
