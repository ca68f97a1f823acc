/*
 * Exposes the ShareGUI's localized strings as static properties, each reading its text by key from
 * one shared ResourceManager. Nothing is cached here: every property read calls GetString again
 * with the current value of Culture, so a culture change takes effect on the next read. Each
 * lookup follows the .NET resource fallback chain from the requested culture down to the neutral
 * resources embedded in this assembly. A property's name and its key literal are separate, so
 * renaming one without the other changes which entry is read, and the compiler will not catch it.
 */
using System.Globalization;
using System.Resources;

namespace LocResources
{
    /// <summary>The ShareGUI's strings (Resources.resx beside this file), as a resource designer class reads them.</summary>
    public static class Resources
    {
        /// <summary>
        /// The base name must match the manifest name of the embedded neutral resources, and
        /// satellite assemblies are found relative to this type's assembly; if no usable resources
        /// are found, GetString throws MissingManifestResourceException instead of returning null.
        /// </summary>
        public static readonly ResourceManager ResourceManager = new ResourceManager("LocResources.Resources", typeof(Resources).Assembly);
        /// <summary>
        /// This is static with no synchronization, so one assignment switches the language for
        /// every caller on every thread. Left null, GetString uses the calling thread's
        /// CurrentUICulture instead. For example, with Culture set to fr-CA, a lookup tries fr-CA,
        /// then fr, then the neutral resources.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Every property below follows this pattern. The literal is the resx entry name, and
        /// GetString returns null when no culture in the chain has that entry. The value is fetched
        /// again on each access, so a caller that keeps the returned string keeps the old language
        /// after Culture changes.
        /// </summary>
        public static string Active => ResourceManager.GetString("Active", Culture);
        public static string Approved => ResourceManager.GetString("Approved", Culture);
        public static string AutoDetect => ResourceManager.GetString("AutoDetect", Culture);
        /// <summary>
        /// The properties are in alphabetical order, and that order has no effect on lookup; each
        /// property resolves its own key independently of its neighbours.
        /// </summary>
        public static string Centimeters => ResourceManager.GetString("Centimeters", Culture);
        public static string ClashOfClashes => ResourceManager.GetString("ClashOfClashes", Culture);
        /// <summary>
        /// The property returns the entry's raw text, and any formatting or substitution into it
        /// happens at the caller.
        /// </summary>
        public static string ElapsedTimeHoursMinutes => ResourceManager.GetString("ElapsedTimeHoursMinutes", Culture);
        public static string ElapsedTimeMinutesOnly => ResourceManager.GetString("ElapsedTimeMinutesOnly", Culture);
        public static string Error => ResourceManager.GetString("Error", Culture);
        public static string Error_CantExportOffline => ResourceManager.GetString("Error_CantExportOffline", Culture);
        public static string Error_IncorrectLogin => ResourceManager.GetString("Error_IncorrectLogin", Culture);
        public static string Error_Internal => ResourceManager.GetString("Error_Internal", Culture);
        public static string Error_LinkedProjectNotFound => ResourceManager.GetString("Error_LinkedProjectNotFound", Culture);
        /// <summary>
        /// Numbered pairs such as this one, Error_NoInternet1/2 and ExportRegionMismatch1/2 are
        /// distinct keys, each fetched with its own lookup. A culture may therefore supply one half
        /// of a pair and fall back to the neutral text for the other.
        /// </summary>
        public static string Error_NetworkPathUnavailable1 => ResourceManager.GetString("Error_NetworkPathUnavailable1", Culture);
        public static string Error_NetworkPathUnavailable2 => ResourceManager.GetString("Error_NetworkPathUnavailable2", Culture);
        public static string Error_NoInternet1 => ResourceManager.GetString("Error_NoInternet1", Culture);
        public static string Error_NoInternet2 => ResourceManager.GetString("Error_NoInternet2", Culture);
        public static string Error_NotEnoughRights => ResourceManager.GetString("Error_NotEnoughRights", Culture);
        public static string Error_ProjectInactive => ResourceManager.GetString("Error_ProjectInactive", Culture);
        public static string Error_RegistrationNotConfirmed => ResourceManager.GetString("Error_RegistrationNotConfirmed", Culture);
        public static string ExportRegionMismatch1 => ResourceManager.GetString("ExportRegionMismatch1", Culture);
        public static string ExportRegionMismatch2 => ResourceManager.GetString("ExportRegionMismatch2", Culture);
        public static string ExportWithoutPointCloud => ResourceManager.GetString("ExportWithoutPointCloud", Culture);
        public static string Export_Progress => ResourceManager.GetString("Export_Progress", Culture);
        public static string Feet => ResourceManager.GetString("Feet", Culture);
        public static string ImportOptions => ResourceManager.GetString("ImportOptions", Culture);
        public static string ImportTextures => ResourceManager.GetString("ImportTextures", Culture);
        public static string ImportToEvvirel => ResourceManager.GetString("ImportToEvvirel", Culture);
        public static string Inches => ResourceManager.GetString("Inches", Culture);
        /// <summary>
        /// Prefixes such as Info_, Error_, Status_ and Warning_ are part of the key itself and must
        /// appear verbatim in the resx entry name.
        /// </summary>
        public static string Info_ExportNotEnoughRightsAnything => ResourceManager.GetString("Info_ExportNotEnoughRightsAnything", Culture);
        public static string Info_ExportOutdatedVersion => ResourceManager.GetString("Info_ExportOutdatedVersion", Culture);
        public static string Info_Export_UnsavedRevitChanges => ResourceManager.GetString("Info_Export_UnsavedRevitChanges", Culture);
        public static string Info_NotEnoughRightsIssues => ResourceManager.GetString("Info_NotEnoughRightsIssues", Culture);
        public static string InstallNewVersion => ResourceManager.GetString("InstallNewVersion", Culture);
        public static string InsufficientDiskSpace => ResourceManager.GetString("InsufficientDiskSpace", Culture);
        public static string Kilometers => ResourceManager.GetString("Kilometers", Culture);
        public static string Login => ResourceManager.GetString("Login", Culture);
        public static string Menu_ImportIssue => ResourceManager.GetString("Menu_ImportIssue", Culture);
        public static string Meters => ResourceManager.GetString("Meters", Culture);
        public static string Microinches => ResourceManager.GetString("Microinches", Culture);
        public static string Micrometers => ResourceManager.GetString("Micrometers", Culture);
        public static string Miles => ResourceManager.GetString("Miles", Culture);
        public static string Millimeters => ResourceManager.GetString("Millimeters", Culture);
        public static string Mils => ResourceManager.GetString("Mils", Culture);
        public static string Multiple => ResourceManager.GetString("Multiple", Culture);
        public static string New => ResourceManager.GetString("New", Culture);
        public static string NotScheduled => ResourceManager.GetString("NotScheduled", Culture);
        public static string PleaseCheckProxy => ResourceManager.GetString("PleaseCheckProxy", Culture);
        public static string Positioning_Origin => ResourceManager.GetString("Positioning_Origin", Culture);
        public static string Positioning_ProjectBase => ResourceManager.GetString("Positioning_ProjectBase", Culture);
        public static string Positioning_Shared => ResourceManager.GetString("Positioning_Shared", Culture);
        public static string ProjectFilter_Archived => ResourceManager.GetString("ProjectFilter_Archived", Culture);
        public static string ProjectFilter_Cloud => ResourceManager.GetString("ProjectFilter_Cloud", Culture);
        public static string ProjectFilter_Local => ResourceManager.GetString("ProjectFilter_Local", Culture);
        public static string ProjectFilter_Offline => ResourceManager.GetString("ProjectFilter_Offline", Culture);
        public static string ProjectFilter_SharedLocation => ResourceManager.GetString("ProjectFilter_SharedLocation", Culture);
        public static string ProjectFilter_Suspended => ResourceManager.GetString("ProjectFilter_Suspended", Culture);
        public static string Resolved => ResourceManager.GetString("Resolved", Culture);
        public static string Reviewed => ResourceManager.GetString("Reviewed", Culture);
        public static string SchedulerCreateTaskError => ResourceManager.GetString("SchedulerCreateTaskError", Culture);
        public static string SomeScenesNotFoundLocal => ResourceManager.GetString("SomeScenesNotFoundLocal", Culture);
        public static string Status_CheckingVersion => ResourceManager.GetString("Status_CheckingVersion", Culture);
        public static string Status_ConvertingProject => ResourceManager.GetString("Status_ConvertingProject", Culture);
        /// <summary>
        /// The resx entry must be named exactly Status_GetViewes, because the manager matches keys
        /// case-sensitively by default and a different spelling returns null.
        /// </summary>
        public static string Status_GetViewes => ResourceManager.GetString("Status_GetViewes", Culture);
        public static string Status_GettingChanges => ResourceManager.GetString("Status_GettingChanges", Culture);
        public static string Status_GettingIssues => ResourceManager.GetString("Status_GettingIssues", Culture);
        public static string Status_LoggingIn => ResourceManager.GetString("Status_LoggingIn", Culture);
        public static string Status_OpenProject => ResourceManager.GetString("Status_OpenProject", Culture);
        public static string Status_ProjectLocked => ResourceManager.GetString("Status_ProjectLocked", Culture);
        public static string Status_ProjectLocking => ResourceManager.GetString("Status_ProjectLocking", Culture);
        public static string Status_PushingViewer => ResourceManager.GetString("Status_PushingViewer", Culture);
        public static string Status_SavingClashes => ResourceManager.GetString("Status_SavingClashes", Culture);
        public static string Status_SecondStage => ResourceManager.GetString("Status_SecondStage", Culture);
        public static string StopWarn => ResourceManager.GetString("StopWarn", Culture);
        /// <summary>
        /// This key doubles as the property name, so the literal and the resx entry must be changed
        /// together, like every other entry here.
        /// </summary>
        public static string The_project_is_set_to_have_view_only_scenes_on_the_cloud => ResourceManager.GetString("The_project_is_set_to_have_view_only_scenes_on_the_cloud", Culture);
        public static string Warning => ResourceManager.GetString("Warning", Culture);
        public static string Warning_FailedToConnectToCloud => ResourceManager.GetString("Warning_FailedToConnectToCloud", Culture);
        public static string Warning_PointCloudRecapMissing => ResourceManager.GetString("Warning_PointCloudRecapMissing", Culture);
        public static string Warning_ServerUnreachable => ResourceManager.GetString("Warning_ServerUnreachable", Culture);
        public static string Yards => ResourceManager.GetString("Yards", Culture);
    }
}
