using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One sheet of a compare (the current one or the one compared): its name and version, its service,
/// toggled when it is the sheet shown; a click on it raises OnClick.
/// </summary>
public class SheerCompareVersioinUI : MonoBehaviour
{
    [SerializeField] GameObject container;
    [SerializeField] Button button;
    [SerializeField] Text nameText;
    [SerializeField] Text versionText;
    [SerializeField] GameObject selectedMark;
    [SerializeField] Image zenrovexIcon;

    public event Action OnClick;

    public bool IsCompareSheet { get; private set; }
    public bool IsOn { get; private set; }
    public IZenrovex Zenrovex { get; private set; }

    public void Init(bool compareSheet)
    {
        IsCompareSheet = compareSheet;
        if (button != null)
            button.onClick.AddListener(() => { if (OnClick != null) OnClick(); });
    }

    public void SetNameAndVersion(string sheetName, string versionNumber, IZenrovex zenrovex)
    {
        Zenrovex = zenrovex;
        if (nameText != null)
            nameText.text = sheetName ?? "";
        if (versionText != null)
            versionText.text = versionNumber ?? "";
        if (zenrovexIcon != null)
            zenrovexIcon.gameObject.SetActive(zenrovex != null);
    }

    public void Toggle(bool on)
    {
        IsOn = on;
        if (selectedMark != null)
            selectedMark.SetActive(on);
    }

    public void SetVisible(bool visible)
    {
        if (container != null)
            container.SetActive(visible);
    }
}
