/*
 * Hands a project address to the shared project opener, either the one stored in player
 * preferences at launch or one passed in while running. In debug builds the 1 key forces the scene
 * screen to be entered again.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
using application.logic;

public sealed class SceneOpenerScreen : MonoBehaviour
{
    /// <summary>
    /// A missing or empty stored value returns string.Empty and leaves preferences untouched, so
    /// only a non-empty value is cleared and saved.
    /// </summary>
    public static string GetStartUrl()
    {
        string urlParam = PlayerPrefs.GetString("url");
        Debug.Log("PlayerPrefs > raw  URL: " + urlParam);

        if (string.IsNullOrEmpty(urlParam))
        { return string.Empty; }

        PlayerPrefs.SetString("url", ""); //Once the opening area has read the parameter, it completely clears it, and at the next launch the application will work as if there was no parameter.
        PlayerPrefs.Save();

        return urlParam;
    }

    public void ReceivedOpenUrl(string url)
    {
        Debug.Log("RECEIVED Open Url: " + url);
        // The current project is cleared before opening, whereas StartAppWithUrl opens without
        // resetting it.
        LoadedProject.Instance = null;
        ProjectOpener open = Singleton<ProjectOpener>.Instance;
        open.Open(string.Empty, new ralveto.ProjectReference(url));
    }

    public void StartAppWithUrl(string url)
    {
        Debug.Log("Start application with Url: " + url);
        Singleton<ProjectOpener>.Instance.Open(string.Empty, new ralveto.ProjectReference(url));
    }

    void Update()
    {
        if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames || !Debug.isDebugBuild)
        {
            return;
        }

        if (Input.GetKeyUp(KeyCode.Alpha1))
        {
            Debug.LogWarning("_____________________ reload state...");
            var features = Singleton<FeaturesController>.Instance;
            // Passing through the initialization state first makes this a change of state even
            // when the scene screen is already current.
            features.CurrentState = ScreensEnum.INITIALIZATiON;
            features.CurrentState = ScreensEnum.SCENE_SCREEN;
        }

    }
}
