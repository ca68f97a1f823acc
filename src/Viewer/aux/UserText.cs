/*
 * Turns the viewer's English texts into the current language through the LocalizationImpl
 * singleton. GetLocalizedString hands the literal to Localize, and GetLocalizationKey asks the
 * same instance for the reverse. Each named text is a getter that calls GetLocalizedString on
 * every read, so nothing is cached here and a language change shows at the next read. The English
 * literal is itself the lookup key, so editing it changes what Localize is asked for. Literals
 * holding {0}, {1} and so on are string.Format patterns, and passing fewer values than a pattern
 * has placeholders makes string.Format throw a FormatException.
 */
using Daltalia.Localization;

namespace aux
{
    /// <summary>
    /// The texts the viewer shows to a user, in English; each goes through the current language's
    /// translation (LocalizationImpl) when one is loaded, else it stays English. Format texts take their
    /// values in the order the callers pass them.
    /// </summary>
    public static partial class UserText
    {
        /// <summary>The text in the current language (the text itself when no translation is loaded).</summary>
        public static string GetLocalizedString(string text)
        {
            // The singleton is fetched on each call and Localize receives the literal unchanged,
            // so the result follows whatever language that instance holds at this moment.
            return aux.Singleton<LocalizationImpl>.Instance.Localize(text);
        }

        /// <summary>The key (English text) of a text shown in the current language.</summary>
        public static string GetLocalizationKey(string localized)
        {
            // The reverse of GetLocalizedString, answered by the same instance, so it reflects the
            // language loaded at the time of the call.
            return aux.Singleton<LocalizationImpl>.Instance.KeyOf(localized);
        }

        /// <summary>
        /// Each text is a getter, not a stored string. A value a caller keeps stays in the language
        /// it was read in, while every fresh read follows the current one.
        /// </summary>
        public static string ChatAttachWarningAboutResolution { get { return GetLocalizedString("Chat attach warning about resolution"); } }
        public static string ChatAttachWarningDontRemind { get { return GetLocalizedString("Chat attach warning dont remind"); } }
        public static string ChatAttachWarningProceed { get { return GetLocalizedString("Chat attach warning proceed"); } }
        public static string Cancel { get { return GetLocalizedString("Cancel"); } }
        /// <summary>
        /// Renaming the property is harmless; editing the literal changes the key that is looked
        /// up.
        /// </summary>
        public static string issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject { get { return GetLocalizedString("Issue tracker cannot be opened while you are not logged in or in the demo project"); } }
        public static string attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject { get { return GetLocalizedString("Attachments cannot be opened while you are not logged in or in the demo project"); } }
        public static string issuesAreLockedByAnotherProgram { get { return GetLocalizedString("Issues are locked by another program"); } }
        public static string CreateNewAccessLevel { get { return GetLocalizedString("Create new access level"); } }
        /// <summary>
        /// The ellipsis is part of the key, so "Loading..." and "Loading" would be two separate
        /// lookups.
        /// </summary>
        public static string Loading { get { return GetLocalizedString("Loading..."); } }
        /// <summary>
        /// The key holds no {0}, so string.Format on the untranslated text returns it unchanged and
        /// ignores any value passed.
        /// </summary>
        public static string DocumentRevisionX { get { return GetLocalizedString("Document revision x"); } }
        /// <summary>
        /// A two-value pattern: string.Format(NumberOf, 3, 12) gives "3 of 12" while untranslated,
        /// and a translation may place {0} and {1} in another order.
        /// </summary>
        public static string NumberOf { get { return GetLocalizedString("{0} of {1}"); } }
        /// <summary>
        /// Two values fill {0} and {1} in the order the caller passes them; passing only one makes
        /// string.Format throw.
        /// </summary>
        public static string CtrlDragToCreateNew2dRulerTip { get { return GetLocalizedString("Ctrl drag to create new2d ruler tip: {0}, {1}"); } }
        /// <summary>
        /// Its key is distinct from that of issuesAreLockedByAnotherProgram above, so the two lock
        /// messages are translated separately.
        /// </summary>
        public static string ErrorProjectIsLocked { get { return GetLocalizedString("The project is locked by another program."); } }
        public static string ChangesApplied { get { return GetLocalizedString("Changes applied"); } }
        public static string ProcoreDescription { get { return GetLocalizedString("Procore description"); } }
        public static string CantConnectUpdateServer { get { return GetLocalizedString("Cant connect update server"); } }
        public static string YouAreOnTheLastestVersion { get { return GetLocalizedString("You are on the lastest version"); } }
        public static string Local { get { return GetLocalizedString("Local"); } }
        public static string updater_UpdateAvailableShort { get { return GetLocalizedString("Updater update available short"); } }
        public static string SkipUpdate { get { return GetLocalizedString("Skip update"); } }
        public static string InstallUpdate { get { return GetLocalizedString("Install update"); } }
        /// <summary>
        /// Takes two values, like CtrlDragToCreateNew2dRulerTip.
        /// </summary>
        public static string CtrlToMoveBackfaceFormat { get { return GetLocalizedString("Ctrl to move backface: {0}, {1}"); } }
        public static string MoveBackface { get { return GetLocalizedString("Move backface"); } }
        public static string Offline { get { return GetLocalizedString("Offline"); } }
        public static string Archived { get { return GetLocalizedString("Archived"); } }
        public static string Suspended { get { return GetLocalizedString("Suspended"); } }
        public static string SharedLocation { get { return GetLocalizedString("Shared location"); } }
        public static string Cloud { get { return GetLocalizedString("Cloud"); } }
        public static string UpdateForFieldDescription { get { return GetLocalizedString("Update for field description"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string ProjectBeforeGoOffilineFormat { get { return GetLocalizedString("Project before go offiline: {0}"); } }
        public static string DownloadForField { get { return GetLocalizedString("Download for field"); } }
        public static string ReadyToGoOffline { get { return GetLocalizedString("Ready to go offline"); } }
        /// <summary>
        /// Despite the Format suffix, neither this key nor the next holds a placeholder. A value a
        /// caller formats in shows only where a translation adds {0}, since string.Format ignores
        /// extra arguments.
        /// </summary>
        public static string LastUpdateForFieldFormat { get { return GetLocalizedString("Last update for field"); } }
        public static string TodayUpdateForFieldFormat { get { return GetLocalizedString("Today update for field"); } }
        public static string typeIssueTitleHere { get { return GetLocalizedString("Type issue title here"); } }
        public static string ApplicationQuit { get { return GetLocalizedString("Application quit"); } }
        public static string OK { get { return GetLocalizedString("OK"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string QuestionSaveProjetChanges { get { return GetLocalizedString("Question save projet changes: {0}"); } }
        public static string Sync { get { return GetLocalizedString("Sync"); } }
        public static string DontSync { get { return GetLocalizedString("Don't sync"); } }
        public static string IssuesAreUploading { get { return GetLocalizedString("Issues are uploading"); } }
        public static string QuitAnyway { get { return GetLocalizedString("Quit anyway"); } }
        public static string ErrorOnDocumentOpen { get { return GetLocalizedString("Error on document open"); } }
        public static string Issues { get { return GetLocalizedString("Issues"); } }
        public static string SelectedIssues { get { return GetLocalizedString("Selected issues"); } }
        public static string Clashes { get { return GetLocalizedString("Clashes"); } }
        /// <summary>
        /// "None" is also the key UserText.GetLocalizationKey returns for an unlisted slope unit,
        /// so both end at one translation.
        /// </summary>
        public static string None { get { return GetLocalizedString("None"); } }
        public static string ShowMarkupScreenshot { get { return GetLocalizedString("Show markup screenshot"); } }
        /// <summary>
        /// Its own key, "No slope", is separate from None, so the two can be translated
        /// differently.
        /// </summary>
        public static string NoSlope { get { return GetLocalizedString("No slope"); } }
        /// <summary>
        /// string.Format(xIssues, 5) gives "5 issues" untranslated; the count is placed as given,
        /// and no singular form is chosen here.
        /// </summary>
        public static string xIssues { get { return GetLocalizedString("{0} issues"); } }
        /// <summary>
        /// Two values: (3, 5) gives "3 of 5 issues" untranslated.
        /// </summary>
        public static string xyIssues { get { return GetLocalizedString("{0} of {1} issues"); } }
        /// <summary>
        /// The Default variants take no value, while SheetsGoBack, SheetsGoForward and their
        /// tooltips each take one for {0}.
        /// </summary>
        public static string SheetsGoBackDefault { get { return GetLocalizedString("Sheets go back default"); } }
        public static string SheetsGoBack { get { return GetLocalizedString("Sheets go back: {0}"); } }
        public static string SheetsGoBackTooltip { get { return GetLocalizedString("Sheets go back tooltip: {0}"); } }
        public static string SheetsGoForwardDefault { get { return GetLocalizedString("Sheets go forward default"); } }
        public static string SheetsGoForward { get { return GetLocalizedString("Sheets go forward: {0}"); } }
        public static string SheetsGoForwardTooltip { get { return GetLocalizedString("Sheets go forward tooltip: {0}"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string logoutError { get { return GetLocalizedString("Logout error: {0}"); } }
        public static string ThereAreNoIssues { get { return GetLocalizedString("There are no issues"); } }
        /// <summary>
        /// One value fills {0}; the key does not change with the count, so any plural wording must
        /// come from the translation.
        /// </summary>
        public static string DeleteIssues { get { return GetLocalizedString("Delete issues: {0}"); } }
        public static string ConfirmationTitle { get { return GetLocalizedString("Confirmation"); } }
        /// <summary>
        /// Trace.Error passes this as the title with each error it hands to ErrorReceiver. It has
        /// the same key as Error further down, so the two always return the same text.
        /// </summary>
        public static string ErrorTitle { get { return GetLocalizedString("Error"); } }
        /// <summary>
        /// Trace.Information does not use this title; it passes an empty string to
        /// InformationReceiver instead.
        /// </summary>
        public static string InfomationTitle { get { return GetLocalizedString("Information"); } }
        public static string AutoDetect { get { return GetLocalizedString("Auto detect"); } }
        /// <summary>
        /// One value: (3) gives "Do this for the next 3 conflicts" untranslated.
        /// </summary>
        public static string DoThisForTheNextXConflicts { get { return GetLocalizedString("Do this for the next {0} conflicts"); } }
        /// <summary>
        /// A fixed label that still goes through translation, so a language may replace it.
        /// </summary>
        public static string InfinityChar { get { return GetLocalizedString("99+"); } }
        /// <summary>
        /// It shares the key "1.0" with versionShort, so the two always return the same text and no
        /// translation can tell them apart.
        /// </summary>
        public static string helpVersion { get { return GetLocalizedString("1.0"); } }
        public static string Yes { get { return GetLocalizedString("Yes"); } }
        public static string No { get { return GetLocalizedString("No"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string resetSettingsConfirmation { get { return GetLocalizedString("Reset settings confirmation: {0}"); } }
        public static string ProcoreElevatedStatus { get { return GetLocalizedString("Procore elevated status"); } }
        public static string ProcoreAcceptedStatus { get { return GetLocalizedString("Procore accepted status"); } }
        public static string LEGACY_ProcoreReadyForReviewStatus { get { return GetLocalizedString("LEGACY procore ready for review status"); } }
        public static string LEGACY_ProcoreReleasedStatus { get { return GetLocalizedString("LEGACY procore released status"); } }
        /// <summary>
        /// One value: (2) gives "2 issue changes offline" untranslated.
        /// </summary>
        public static string NIssueChangesOffline { get { return GetLocalizedString("{0} issue changes offline"); } }
        /// <summary>
        /// One value fills {0}, as in SheetOverlaysWillBeLostFormat below.
        /// </summary>
        public static string InvalidDocument { get { return GetLocalizedString("Invalid document: {0}"); } }
        public static string SheetOverlaysWillBeLostFormat { get { return GetLocalizedString("Sheet overlays will be lost: {0}"); } }
        public static string SheetNamingPageLableKey { get { return GetLocalizedString("Sheet naming page lable key"); } }
        public static string SheetNamingDefaultKey { get { return GetLocalizedString("Sheet naming default key"); } }
        public static string SheetNamingFilenameKey { get { return GetLocalizedString("Sheet naming filename key"); } }
        public static string Primary { get { return GetLocalizedString("Primary"); } }
        public static string Secondary { get { return GetLocalizedString("Secondary"); } }
        public static string UnreadFirst { get { return GetLocalizedString("Unread first"); } }
        public static string NoMatchesFound { get { return GetLocalizedString("No matches found"); } }
        /// <summary>
        /// Takes two values, while ExportLocalWarning below takes one, so the cloud and local
        /// variants need different argument counts.
        /// </summary>
        public static string ExportCloudWarning { get { return GetLocalizedString("Export cloud warning: {0}, {1}"); } }
        public static string ExportLocalWarning { get { return GetLocalizedString("Export local warning: {0}"); } }
        public static string Exporting { get { return GetLocalizedString("Exporting: {0}"); } }
        /// <summary>
        /// string.Format(ProjectTitleAndVersion, "Site", 3) gives "Site (version 3)" untranslated.
        /// </summary>
        public static string ProjectTitleAndVersion { get { return GetLocalizedString("{0} (version {1})"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string CantOpenProject { get { return GetLocalizedString("Cant open project: {0}"); } }
        public static string Synchronization { get { return GetLocalizedString("Synchronization"); } }
        public static string Opening { get { return GetLocalizedString("Opening..."); } }
        public static string DownloadingForField { get { return GetLocalizedString("Downloading for field"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string DirectoryIsNotANetworkPath { get { return GetLocalizedString("Directory is not a network path: {0}"); } }
        public static string noSceneInProject2 { get { return GetLocalizedString("No scene in project2"); } }
        public static string OperationCloudSaveProjetChanges { get { return GetLocalizedString("Operation cloud save projet changes"); } }
        public static string SyncRightChanges { get { return GetLocalizedString("Sync right changes"); } }
        public static string SyncAnyway { get { return GetLocalizedString("Sync anyway"); } }
        public static string cantDownloadProjectContent { get { return GetLocalizedString("Cant download project content"); } }
        public static string OpenProjectFromCloudFirst { get { return GetLocalizedString("Open project from cloud first"); } }
        public static string MakeCurrent { get { return GetLocalizedString("Make current"); } }
        public static string ProjectSaveAs { get { return GetLocalizedString("Project save as"); } }
        /// <summary>
        /// Distinct from Exporting above: that key takes a value after a colon, while this one
        /// takes none.
        /// </summary>
        public static string ExportingStr { get { return GetLocalizedString("Exporting..."); } }
        /// <summary>
        /// Only this progress text takes a value; the other progressBar texts below have no
        /// placeholder.
        /// </summary>
        public static string progressBarProjectLoading { get { return GetLocalizedString("Progress bar project loading: {0}"); } }
        public static string progressBarProjectDownloading { get { return GetLocalizedString("Progress bar project downloading"); } }
        public static string progressBarProjectPrepareCommit { get { return GetLocalizedString("Progress bar project prepare commit"); } }
        public static string progressBarProjectCommit { get { return GetLocalizedString("Progress bar project commit"); } }
        public static string progressBarPrepare { get { return GetLocalizedString("Progress bar prepare"); } }
        public static string progressBarProjectUpdate { get { return GetLocalizedString("Progress bar project update"); } }
        public static string progressBarProjectUpdateItems { get { return GetLocalizedString("Progress bar project update items"); } }
        public static string progressBarMarkersDownloading { get { return GetLocalizedString("Progress bar markers downloading"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string CantDownloadVideo { get { return GetLocalizedString("Cant download video: {0}"); } }
        /// <summary>
        /// The getter name repeats the whole sentence, but only the literal acts as the key.
        /// </summary>
        public static string theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance { get { return GetLocalizedString("The collisions for this project were turned off in the editor for optimization purposes so it is not possible to measure any distance"); } }
        public static string OpeningScene { get { return GetLocalizedString("Opening scene..."); } }
        public static string NavigationTutorialForTabletsTitle { get { return GetLocalizedString("Navigation tutorial for tablets title"); } }
        public static string NavigationTutorialTitle { get { return GetLocalizedString("Navigation tutorial title"); } }
        /// <summary>
        /// The key is the full English sentence, so that exact wording, punctuation included, is
        /// what Localize looks up.
        /// </summary>
        public static string EvvirelServerIsDown { get { return GetLocalizedString("The server is not available. Please try again later."); } }
        /// <summary>
        /// One value: ("x") gives "Cannot connect to the server x." untranslated.
        /// </summary>
        public static string WrongCloudServer { get { return GetLocalizedString("Cannot connect to the server {0}."); } }
        public static string proxyError { get { return GetLocalizedString("Proxy error"); } }
        public static string InvalidLoginOrPassword { get { return GetLocalizedString("Invalid login or password"); } }
        public static string wrongVersion { get { return GetLocalizedString("Wrong version"); } }
        public static string InternalError { get { return GetLocalizedString("Internal error"); } }
        public static string confirmRegistration { get { return GetLocalizedString("Confirm registration"); } }
        public static string LicenseExpired { get { return GetLocalizedString("License expired"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string CantExportItem { get { return GetLocalizedString("Cant export item: {0}"); } }
        public static string Continue { get { return GetLocalizedString("Continue"); } }
        public static string AttachmentWillCloseCauseIssueWasDeleted { get { return GetLocalizedString("Attachment will close cause issue was deleted"); } }
        public static string YouDontSelectAnyAttachment { get { return GetLocalizedString("You dont select any attachment"); } }
        public static string loginInformationHasExpired { get { return GetLocalizedString("Login information has expired"); } }
        /// <summary>
        /// Returns only the word; any spacing or brackets around it when joined to a name come from
        /// the caller.
        /// </summary>
        public static string copySuffix { get { return GetLocalizedString("copy"); } }
        public static string IssueTracker { get { return GetLocalizedString("Issue tracker"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string MarkerErrorFailedToCreateIssueX { get { return GetLocalizedString("Marker error failed to create issue {0}"); } }
        /// <summary>
        /// Four values, {0} to {3}; a call passing three throws a FormatException.
        /// </summary>
        public static string MarkerErrorOnChangeActionsIdTitleReasonFormat { get { return GetLocalizedString("Marker error on change actions id title reason: {0}, {1}, {2}, {3}"); } }
        public static string MarkerErrorActionSetMarkup { get { return GetLocalizedString("Marker error action set markup"); } }
        /// <summary>
        /// Three values, {0} to {2}, one fewer than the change message above.
        /// </summary>
        public static string MarkerErrorOnCreateIdTitleReasonFormat { get { return GetLocalizedString("Marker error on create id title reason: {0}, {1}, {2}"); } }
        public static string MarkerErrorActionDeleteIssue { get { return GetLocalizedString("Marker error action delete issue"); } }
        /// <summary>
        /// One count fills {0} here, as it does in MarkerErrorActionAddXComments and
        /// MarkerErrorActionAttachXFiles below.
        /// </summary>
        public static string MarkerErrorActionApplyXChanges { get { return GetLocalizedString("Marker error action apply {0} changes"); } }
        public static string MarkerErrorChangesSome { get { return GetLocalizedString("Marker error changes some"); } }
        public static string MarkerErrorActionChangeMarkup { get { return GetLocalizedString("Marker error action change markup"); } }
        public static string MarkerErrorActionAddXComments { get { return GetLocalizedString("Marker error action add {0} comments"); } }
        public static string MarkerErrorActionAttachXFiles { get { return GetLocalizedString("Marker error action attach {0} files"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string MarkerErrorActionChangeFieldnameFormat { get { return GetLocalizedString("Marker error action change fieldname: {0}"); } }
        /// <summary>
        /// The reason texts from here on take no value.
        /// </summary>
        public static string MarkerErrorReasonModificationExpired { get { return GetLocalizedString("Marker error reason modification expired"); } }
        public static string MarkerErrorReasonModificationIgnored { get { return GetLocalizedString("Marker error reason modification ignored"); } }
        public static string MarkerErrorReasonIOError { get { return GetLocalizedString("Marker error reason io error"); } }
        public static string AccessDeniedReason { get { return GetLocalizedString("Access denied reason"); } }
        public static string MarkerErrorReasonNoSuchMarker { get { return GetLocalizedString("Marker error reason no such marker"); } }
        public static string MarkerErrorReasonWrongParameters { get { return GetLocalizedString("Marker error reason wrong parameters"); } }
        public static string MarkerErrorReasonRequestEntityTooLarge { get { return GetLocalizedString("Marker error reason request entity too large"); } }
        public static string MessagesQueueEmpty { get { return GetLocalizedString("Messages queue empty"); } }
        public static string MessagesQueueAllElementsFilteredOut { get { return GetLocalizedString("Messages queue all elements filtered out"); } }
        /// <summary>
        /// Two values, {0} and {1}; the three FailedToSend texts below hold no placeholder despite
        /// their names.
        /// </summary>
        public static string FailedToDetachXIssuesFromProcoreWithIdsY { get { return GetLocalizedString("Failed to detach {0} issues from procore with ids {1}"); } }
        public static string FailedToSendXIssuesToProcoreWithIdsYMaybeNeedReLogin { get { return GetLocalizedString("Failed to send x issues to procore with ids y maybe need re login"); } }
        public static string FailedToSendXIssuesToProcoreWithIdsYMaybeNeedPermission { get { return GetLocalizedString("Failed to send x issues to procore with ids y maybe need permission"); } }
        public static string FailedToSendXIssuesToProcoreWithIdsY { get { return GetLocalizedString("Failed to send x issues to procore with ids y"); } }
        public static string Integrations { get { return GetLocalizedString("Integrations"); } }
        public static string DisableProcoreIntegrationWarning { get { return GetLocalizedString("Disable procore integration warning"); } }
        public static string DisableProcoreIntegrationButton { get { return GetLocalizedString("Disable procore integration button"); } }
        public static string FailedToDetachProcoreProject { get { return GetLocalizedString("Failed to detach procore project"); } }
        public static string SelectOrganization { get { return GetLocalizedString("Select organization"); } }
        public static string SelectProject { get { return GetLocalizedString("Select project"); } }
        public static string ConnectProjectToProcore { get { return GetLocalizedString("Connect project to procore"); } }
        /// <summary>
        /// One value fills {0}; the other organization and project texts nearby take none.
        /// </summary>
        public static string NoProcoreOrganizationsWarning { get { return GetLocalizedString("No procore organizations warning: {0}"); } }
        public static string FailedProcoreOrganizationLoading { get { return GetLocalizedString("Failed procore organization loading"); } }
        public static string NoProcoreProjectWarning { get { return GetLocalizedString("No procore project warning"); } }
        public static string FailedProcoreProjectLoading { get { return GetLocalizedString("Failed procore project loading"); } }
        public static string FailedToAttachProcoreProject { get { return GetLocalizedString("Failed to attach procore project"); } }
        public static string EditProjectProcoreModules { get { return GetLocalizedString("Edit project procore modules"); } }
        public static string Apply { get { return GetLocalizedString("Apply"); } }
        public static string DisableProcoreIntegrationFullyWarning { get { return GetLocalizedString("Disable procore integration fully warning"); } }
        public static string DisableProcoreRFICheckWarning { get { return GetLocalizedString("Disable procore rfi check warning"); } }
        public static string DisableProcoreZENROVEXCheckWarning { get { return GetLocalizedString("Disable procore zenrovex check warning"); } }
        public static string FailedToEditProcoreModules { get { return GetLocalizedString("Failed to edit procore modules"); } }
        public static string SelectProcoreOrganization { get { return GetLocalizedString("Select procore organization"); } }
        public static string SelectProcoreProject { get { return GetLocalizedString("Select procore project"); } }
        public static string ProcoreRFIModule { get { return GetLocalizedString("Procore rfi module"); } }
        public static string ProcoreZENROVEXModule { get { return GetLocalizedString("Procore zenrovex module"); } }
        public static string DisableProcoreZENROVEXOnlyWarning { get { return GetLocalizedString("Disable procore zenrovex only warning"); } }
        public static string DisableProcoreRFIOnlyWarning { get { return GetLocalizedString("Disable procore rfi only warning"); } }
        public static string Detach { get { return GetLocalizedString("Detach"); } }
        public static string BoxDescription { get { return GetLocalizedString("Box description"); } }
        public static string DetachBoxFolderWarning { get { return GetLocalizedString("Detach box folder warning"); } }
        public static string Retry { get { return GetLocalizedString("Retry"); } }
        public static string DetachFolder { get { return GetLocalizedString("Detach folder"); } }
        public static string NoInternetConnection { get { return GetLocalizedString("No internet connection"); } }
        public static string ZENROVEXShortcutDoesNotExist { get { return GetLocalizedString("ZENROVEX shortcut does not exist"); } }
        public static string NetworkErrorSimple { get { return GetLocalizedString("Network error simple"); } }
        /// <summary>
        /// Named as a format, the key holds no placeholder, and the same holds for the two folder
        /// Format texts below.
        /// </summary>
        public static string NetworkErrorFormat { get { return GetLocalizedString("Network error"); } }
        public static string UnknownError { get { return GetLocalizedString("Unknown error"); } }
        public static string FailedToDetachBoxFolderFormat { get { return GetLocalizedString("Failed to detach box folder"); } }
        public static string ProjectIntegrations { get { return GetLocalizedString("Project integrations"); } }
        public static string FailedToConnectBoxFolderFormat { get { return GetLocalizedString("Failed to connect box folder"); } }
        public static string FailedToLoadBoxFoldersList { get { return GetLocalizedString("Failed to load box folders list"); } }
        public static string ConnectingProjectToBoxFolder { get { return GetLocalizedString("Connecting project to box folder"); } }
        public static string SelectFolderToConnectToBox { get { return GetLocalizedString("Select folder to connect to box"); } }
        public static string LoadingFoldersList { get { return GetLocalizedString("Loading folders list"); } }
        public static string NoItems { get { return GetLocalizedString("No items"); } }
        /// <summary>
        /// The settings-transfer texts come in pairs ending in Project or Projects. Each has its
        /// own key, so the singular and plural forms are translated apart.
        /// </summary>
        public static string SettingsTransferFailedToLoadRights { get { return GetLocalizedString("Settings transfer failed to load rights"); } }
        public static string SettingsTransferImpossibleNeedCreateTagRightsOnProject { get { return GetLocalizedString("Settings transfer impossible need create tag rights on project"); } }
        public static string SettingsTransferImpossibleNeedCreateTagRightsOnProjects { get { return GetLocalizedString("Settings transfer impossible need create tag rights on projects"); } }
        public static string SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject { get { return GetLocalizedString("Settings transfer impossible need manage issue filters rights on project"); } }
        public static string SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProjects { get { return GetLocalizedString("Settings transfer impossible need manage issue filters rights on projects"); } }
        public static string SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject { get { return GetLocalizedString("Settings transfer impossible need manage stamp templates rights on project"); } }
        public static string SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProjects { get { return GetLocalizedString("Settings transfer impossible need manage stamp templates rights on projects"); } }
        public static string SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject { get { return GetLocalizedString("Settings transfer impossible need admin rights and same license on project"); } }
        public static string SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProjects { get { return GetLocalizedString("Settings transfer impossible need admin rights and same license on projects"); } }
        public static string SettingsTransferImpossibleNeedAdminRightsOnProject { get { return GetLocalizedString("Settings transfer impossible need admin rights on project"); } }
        public static string SettingsTransferImpossibleNeedAdminRightsOnProjects { get { return GetLocalizedString("Settings transfer impossible need admin rights on projects"); } }
        /// <summary>
        /// The import and export variants are separate keys even where their wording differs only
        /// in that word.
        /// </summary>
        public static string SettingsImportDashboardsLimitedNeedAllRights { get { return GetLocalizedString("Settings import dashboards limited need all rights"); } }
        public static string SettingsExportDashboardsLimitedNeedAllRights { get { return GetLocalizedString("Settings export dashboards limited need all rights"); } }
        public static string SettingsImportReportsLimitedNeedAllRights { get { return GetLocalizedString("Settings import reports limited need all rights"); } }
        public static string SettingsExportReportsLimitedNeedAllRights { get { return GetLocalizedString("Settings export reports limited need all rights"); } }
        public static string SettingsExportDashboardsLimitedNeedRightsOnProjects { get { return GetLocalizedString("Settings export dashboards limited need rights on projects"); } }
        public static string SettingsExportReportsLimitedNeedRightsOnProjects { get { return GetLocalizedString("Settings export reports limited need rights on projects"); } }
        public static string SettingsExportTagsRestrictedNeedRights { get { return GetLocalizedString("Settings export tags restricted need rights"); } }
        public static string SettingsExportFiltersRestrictedNeedRights { get { return GetLocalizedString("Settings export filters restricted need rights"); } }
        public static string SettingsExportStampsRestrictedNeedRights { get { return GetLocalizedString("Settings export stamps restricted need rights"); } }
        public static string SettingsExportUsersRestrictedNeedAdminRights { get { return GetLocalizedString("Settings export users restricted need admin rights"); } }
        public static string SettingsExportDashboardsRestrictedNeedAdminRights { get { return GetLocalizedString("Settings export dashboards restricted need admin rights"); } }
        public static string SettingsTransferSelectProject { get { return GetLocalizedString("Settings transfer select project"); } }
        public static string SettingsTransferFailedToLoadProjectList { get { return GetLocalizedString("Settings transfer failed to load project list"); } }
        public static string SettingsTransferLoadedProjectListIsEmpty { get { return GetLocalizedString("Settings transfer loaded project list is empty"); } }
        public static string LoadingFilesList { get { return GetLocalizedString("Loading files list"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string SearchResultsInFormat { get { return GetLocalizedString("Search results in: {0}"); } }
        public static string SearchInSubfoldersMayTakeAWhile { get { return GetLocalizedString("Search in subfolders may take a while"); } }
        public static string Attach { get { return GetLocalizedString("Attach"); } }
        public static string Done { get { return GetLocalizedString("Done"); } }
        /// <summary>
        /// One value: (7) gives "7 items" untranslated.
        /// </summary>
        public static string XItemsFormat { get { return GetLocalizedString("{0} items"); } }
        /// <summary>
        /// Despite the SortKey suffix, this and DescendingSortKey return translated text, not a
        /// key; GetLocalizationKey gives the key.
        /// </summary>
        public static string AscendingSortKey { get { return GetLocalizedString("Ascending sort key"); } }
        public static string DescendingSortKey { get { return GetLocalizedString("Descending sort key"); } }
        public static string Public { get { return GetLocalizedString("Public"); } }
        public static string Private { get { return GetLocalizedString("Private"); } }
        public static string NoTagFilterKey { get { return GetLocalizedString("No tag filter key"); } }
        public static string CurrentSheet { get { return GetLocalizedString("Current sheet"); } }
        public static string DateDataRelative { get { return GetLocalizedString("Date data relative"); } }
        public static string DateDataAbsolute { get { return GetLocalizedString("Date data absolute"); } }
        public static string Months { get { return GetLocalizedString("Months"); } }
        public static string CurrentMonth { get { return GetLocalizedString("Current month"); } }
        public static string Weeks { get { return GetLocalizedString("Weeks"); } }
        public static string CurrentWeek { get { return GetLocalizedString("Current week"); } }
        public static string Days { get { return GetLocalizedString("Days"); } }
        public static string CurrentDay { get { return GetLocalizedString("Current day"); } }
        public static string ProcoreStatusDraft { get { return GetLocalizedString("Procore status draft"); } }
        public static string ProcoreStatusOpen { get { return GetLocalizedString("Procore status open"); } }
        public static string ProcoreStatusAcceptedReply { get { return GetLocalizedString("Procore status accepted reply"); } }
        public static string ProcoreStatusClosed { get { return GetLocalizedString("Procore status closed"); } }
        public static string NotConnected { get { return GetLocalizedString("Not connected"); } }
        /// <summary>
        /// Same key as helpVersion, so it returns the same text.
        /// </summary>
        public static string versionShort { get { return GetLocalizedString("1.0"); } }
        public static string Info { get { return GetLocalizedString("Info"); } }
        /// <summary>
        /// Trace.Warning passes this as the title with each warning it hands to WarningReceiver.
        /// </summary>
        public static string Warning { get { return GetLocalizedString("Warning"); } }
        /// <summary>
        /// Three values, {0} to {2}.
        /// </summary>
        public static string TeamInviteRightsChangedForUsers { get { return GetLocalizedString("Team invite rights changed for users: {0}, {1}, {2}"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string TeamInviteNoOwnerChange { get { return GetLocalizedString("Team invite no owner change: {0}"); } }
        /// <summary>
        /// Two values, {0} and {1}.
        /// </summary>
        public static string InviteLicenseOverflow { get { return GetLocalizedString("Invite license overflow: {0}, {1}"); } }
        /// <summary>
        /// One value fills {0}.
        /// </summary>
        public static string InvitesDeniedByRights { get { return GetLocalizedString("Invites denied by rights: {0}"); } }
        public static string CantCreateNewProject { get { return GetLocalizedString("Cant create new project"); } }
        /// <summary>
        /// Same key as ErrorTitle, so the two always match.
        /// </summary>
        public static string Error { get { return GetLocalizedString("Error"); } }
        public static string UploadProjectOnTheCloud { get { return GetLocalizedString("Upload project on the cloud"); } }
        public static string UploadProjectOnTheSharedLocation { get { return GetLocalizedString("Upload project on the shared location"); } }
        public static string OperationUploading { get { return GetLocalizedString("Operation uploading"); } }
        public static string CreateProjectWindowTitle { get { return GetLocalizedString("Create project window title"); } }
        public static string UploadToCloudWindowTitle { get { return GetLocalizedString("Upload to cloud window title"); } }
        public static string CreateTitle { get { return GetLocalizedString("Create title"); } }
        public static string UploadOnTheCloudTitle { get { return GetLocalizedString("Upload on the cloud title"); } }
        public static string SettingsTransferFailedNetworkError { get { return GetLocalizedString("Settings transfer failed network error"); } }
        public static string SettingsTransferFailedServerError { get { return GetLocalizedString("Settings transfer failed server error"); } }
        public static string UpdateYourProjet { get { return GetLocalizedString("Update your projet"); } }
        public static string multiChangesAppliedCloud { get { return GetLocalizedString("Multi changes applied cloud"); } }
        public static string multiChangesAppliedLocal { get { return GetLocalizedString("Multi changes applied local"); } }
        public static string DefaultFolderTitle { get { return GetLocalizedString("Default folder title"); } }
        /// <summary>
        /// One value fills {0} here and in the next two viewpoint error texts.
        /// </summary>
        public static string ErrorWhileAddingViepoint { get { return GetLocalizedString("Error while adding viepoint: {0}"); } }
        public static string ErrorWhileChangingViepoint { get { return GetLocalizedString("Error while changing viepoint: {0}"); } }
        public static string ErrorWhileSettingHomeViepoint { get { return GetLocalizedString("Error while setting home viepoint: {0}"); } }
        public static string DefaultViewpointTitle { get { return GetLocalizedString("Default viewpoint title"); } }
        /// <summary>
        /// Like the ascending and descending texts, this and the next return translated text
        /// despite the SortKey suffix.
        /// </summary>
        public static string NotificationFirstSortKey { get { return GetLocalizedString("Notification first sort key"); } }
        public static string IgnoreNotificationsSortKey { get { return GetLocalizedString("Ignore notifications sort key"); } }
    }
}
