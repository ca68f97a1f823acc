/*
 * Fills an about screen with version, build and hash text and third-party notices each time it
 * appears, and wires its buttons to closing, copying the version string, opening a license page,
 * viewing help or logs, and an update check. Refresh runs from ViewDidAppear, so the year and the
 * platform-dependent visibility are recomputed on every showing. Start attaches the click handlers
 * once and leaves the screen minimized. ProcessStateChanging minimizes the screen for every state
 * except the about state, and leaves it as it is when a message or modal box opens over it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using aux;
using Application = UnityEngine.Application;

namespace ui5
{
    public sealed class AboutScreen : Screen5
    {
        [Header("3d connexion"), SerializeField]
        GameObject connexionGroup;
        [SerializeField]
        ZText connexionInfoElement;

        [Header("Foxit PDF"), SerializeField]
        GameObject foxitGroup;
        [SerializeField]
        ZText foxitInfoElement1;
        [SerializeField]
        ZText foxitInfoElement2;

        [Header("Evvirel"), SerializeField]
        ZText evvirelInfoElement;
        [SerializeField]
        Area5 closeElement;
        [SerializeField]
        Area5 copyToClipBoardElement;
        [SerializeField]
        Area5 thirdPartyLicensesElement;
        [Space, SerializeField]
        Area5 checkForUpdateElement;

        [SerializeField]
        Area5 viewHelpElement;

        [SerializeField]
        Area5 viewLogsElement;

        void Refresh()
        {
            // Shortens the hash to its first nine characters, so a 40-character hash shows as its
            // first 9. A null or empty hash shows a nine-character placeholder, and a hash of nine
            // or fewer characters is shown whole.
            string revision = 
                string.IsNullOrEmpty(RevisionHolder.revisionHash)
                ? "xxxxxxxxx"
                : RevisionHolder.revisionHash.Length > 9
                    ? RevisionHolder.revisionHash.Substring(0, 9)
                    : RevisionHolder.revisionHash;
            
            int fro = DateTime.Today.Year;
            evvirelInfoElement.text = string.Format("Version {0} / build {1} <color=#8C8C8C>/ hash {2}</color>\n" +
                "All Rights Reserved\n" +
                "Daltalia SA 2012 - {3}",
                UserText.versionShort,
                RevisionHolder.revisionN,
                revision,
                fro);
            connexionInfoElement.text = string.Format("3D input device development tools and related\n" +
                "technology are provided under license from 3Dconnexion.\n" +
                "© 3Dconnexion 1992 - {0}. All rights reserved", fro);

            foxitInfoElement1.text = "Powered by Foxit PDF";
            foxitInfoElement2.text = string.Format("Evvirel PDF Reader Powered by Foxit.\n" +
                "Copyright © 2003 - {0} by Foxit Software Incorporated.", fro);
            bool isWinStandalone = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            bool isOsxStandalone = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;
            // The update button appears only on Windows player or editor builds whose startup
            // settings do not mark the binary as consolidated. The 3D input device notice group
            // shows on both Windows and macOS, in player or editor.
            bool needCheckForUpdateElement = !config.StartupSettings.IsBinaryConsolidated && isWinStandalone;
            connexionGroup.SetActive(isWinStandalone | isOsxStandalone);
            checkForUpdateElement.gameObject.SetActive(needCheckForUpdateElement);
        }

        protected override void ViewDidAppear()
        {
            Refresh();
        }

        protected override void Start()
        {
            base.Start();
            // Closing asks the features controller to revert its state. This handler does not set
            // IsMinimized itself; the screen minimizes through ProcessStateChanging when the state
            // moves off the about screen.
            closeElement.onPointerClickWasOccurred += delegate
            {
                Singleton<application.logic.FeaturesController>.Instance.RevertState();
            };
            copyToClipBoardElement.onPointerClickWasOccurred += delegate
            {
                HandleCopyVersionToClipBoard();
            };
            thirdPartyLicensesElement.onPointerClickWasOccurred += delegate
            {
                HandleShowThirdPartyLicenses();
            };

            viewHelpElement.onPointerClickWasOccurred += delegate
            {
                UnityHelpers.ViewHelp();
            };

            checkForUpdateElement.onPointerClickWasOccurred += delegate
            {
                HandleCheckForUpdatesClick();
            };

            viewLogsElement.onPointerClickWasOccurred += delegate
            {
                UnityHelpers.ViewLogs();
            };
            // The logs button is enabled only on Windows player or editor, although its click
            // handler is attached on every platform.
            viewLogsElement.enabled = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            // Starts minimized, and is revealed by ProcessStateChanging when the state becomes the
            // about screen.
            IsMinimized = true;
        }
        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Message and modal boxes open on top of this screen, so a switch to them keeps its
            // current minimized state.
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX) return;
            IsMinimized = to != application.logic.ScreensEnum.ABOUT_SCREEN;
        }

        void HandleCheckForUpdatesClick()
        {
            // In the editor the update check is skipped, so the button does nothing there.
            if (!UnityEngine.Application.isEditor)
                Singleton<Updater>.Instance.StartTestForUpdate(false, true);
        }
        void HandleCopyVersionToClipBoard()
        {
            // Unlike the on-screen text, the copied string carries the full, untruncated hash and
            // no color markup. A null hash leaves that slot empty.
            GUIUtility.systemCopyBuffer =
                string.Format("Version {0} / build {1} / hash {2}", UserText.versionShort, RevisionHolder.revisionN, RevisionHolder.revisionHash);
        }
        void HandleShowThirdPartyLicenses()
        {
            UnityHelpers.OpenURL(GetThirdPartyLicensesUrl());
        }

        string GetThirdPartyLicensesUrl()
        {
            // Any platform not listed, including Windows and all editors, falls through to the
            // Windows license page.
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                    return "https://github.com/evvirel/licenses/tree/master/Mac";
                case RuntimePlatform.IPhonePlayer:
                    return "https://github.com/evvirel/licenses/tree/master/iOS";
                case RuntimePlatform.Android:
                    return "https://github.com/evvirel/licenses/tree/master/Android";
                default:
                    return "https://github.com/evvirel/licenses/tree/master/Windows";
            }
        }
    }
}
