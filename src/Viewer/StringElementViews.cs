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
        label.Title = aux.UserText.GetLocalizedString(value);
    }
}
