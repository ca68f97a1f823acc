/*
 * Checks that picking a language in general settings switches the translator at once, and that the
 * choice still holds after the viewer is stopped and started again. The helper calls the settings
 * controller's private click handler by reflection. The finally block picks English again, so
 * later tests start from it.
 */
using System.Reflection;
using Daltalia.Localization;
using settings;
using ui.screens;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The general settings' language list (GeneralSettingsController) and the viewer's translator (LocalizationImpl).</summary>
    public class LanguageTests
    {
        /// <summary>
        /// On an inactive GameObject, Unity does not call the new component's Awake or OnEnable, so
        /// only the handler itself runs. The handler is given the language as a long, the list
        /// item's id type.
        /// </summary>
        static void choose(SupportedLanguageEnum language)
        {
            var inactive = new GameObject("Settings");
            inactive.SetActive(false);
            // The language list's click on an item.
            typeof(GeneralSettingsController).GetMethod("ChangeLanguageHandler", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(inactive.AddComponent<GeneralSettingsController>(), new object[] { (long)language });
        }

        [Fact]
        public void TheLanguageChosenIsTheTranslatorsAtOnceAndAfterARestart()
        {
            ViewerJobsTests.StartViewer();
            try
            {
                Assert.Equal("English", LocalizationImpl.Instance.CurrentLanguage);
                choose(SupportedLanguageEnum.German);
                Assert.Equal("German", LocalizationImpl.Instance.CurrentLanguage);
                // Restarting the viewer shows that the language was stored and not only held in
                // memory.
                ViewerJobsTests.StopViewer();
                ViewerJobsTests.StartViewer();
                Assert.Equal("German", LocalizationImpl.Instance.CurrentLanguage);
                // After the restart the translator still answers a lookup, here giving the string
                // back as passed.
                Assert.Equal("Clear cache", LocalizationImpl.Instance.Localize("Clear cache"));
            }
            finally
            {
                choose(SupportedLanguageEnum.English);
                ViewerJobsTests.StopViewer();
            }
        }
    }
}
