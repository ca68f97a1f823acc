/*
 * Test harness built with immediate-mode GUI. It draws three buttons, each labelled with its own
 * language name localized, that switch the current language. It also draws two labels showing
 * localized test keys. OnGUI redraws everything on every GUI event, so the text follows a language
 * switch right away.
 */
using UnityEngine;
using CSVParser;
using Daltalia.Localization;
using aux;

public sealed class LocalizationTest : MonoBehaviour
{

    public Localization Localization { get; private set; }

    void Start()
    {
        Localization = Singleton<LocalizationImpl>.Instance;
    }



    void OnGUI()
    {
        if (GUI.Button(new Rect(100, 20, 110, 40), Localization.Localize("Russian")))
        {
            Localization.SetCurrentLanguage("Russian");
        }

        if (GUI.Button(new Rect(220, 20, 110, 40), Localization.Localize("Spanish")))
        {
            Localization.SetCurrentLanguage("Spanish");
        }

        if (GUI.Button(new Rect(340, 20, 110, 40), Localization.Localize("English")))
        {
            Localization.SetCurrentLanguage("English");
        }

        GUI.Label(new Rect(500, 100, 300, 200), Localization.Localize("ButtonName"));
        GUI.Label(new Rect(100, 100, 300, 200), Localization.Localize("TestText"));
    }

}
