using UnityEngine;

/// <summary>A filter list row that shows a text as it is (a type, a user).</summary>
public class SimpleStringElementView : BaseElementView<string>
{
    [SerializeField] ui.common.Element label;

    public override void RefreshFromData(string value)
    {
        label.Title = value;
    }
}

/// <summary>A filter list row that shows a text in the current language (a status, a Procore type).</summary>
public class LocalizableStringElementView : BaseElementView<string>
{
    [SerializeField] ui.common.Element label;

    public override void RefreshFromData(string value)
    {
        RefreshLocale(value);
    }

    /// <summary>Shows the text of the key in the current language (after a language change).</summary>
    public void RefreshLocale(string key)
    {
        label.Title = aux.UserText.GetLocalizedString(key);
    }
}
