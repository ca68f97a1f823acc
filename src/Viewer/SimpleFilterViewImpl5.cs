/*
 * Keeps the text of an optional input field and the state of an optional clear button in step.
 * Start connects the field's change event to HandleValueChanged and the button's click to Clear.
 * Clearing sets the text to empty, which goes through the same change path: the button is greyed
 * out and OnFilterValueChanged is raised.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A uGUI search field with a clear button; a change of its text raises OnFilterValueChanged.</summary>
public class SimpleFilterViewImpl5 : MonoBehaviour, FilterView
{
    [SerializeField] private InputField inputField;
    [SerializeField] private Button clearButton;

    public event Action OnFilterValueChanged;

    public string Value
    {
        // With no field assigned, the value reads as empty and any assignment is dropped.
        get { return inputField != null ? inputField.text : string.Empty; }
        set { if (inputField != null) inputField.text = value; }
    }

    public bool IsNullOrEmpty { get { return string.IsNullOrEmpty(Value); } }

    public void Clear()
    {
        Value = string.Empty;
    }

    private void Start()
    {
        // The listeners are added in Start, so changes made before Start reach neither the button
        // nor OnFilterValueChanged.
        if (inputField != null)
            inputField.onValueChanged.AddListener(HandleValueChanged);
        if (clearButton != null)
            clearButton.onClick.AddListener(Clear);
    }

    private void HandleValueChanged(string value)
    {
        // The button can be clicked only while the text is non-empty.
        if (clearButton != null)
            clearButton.interactable = !string.IsNullOrEmpty(value);
        if (OnFilterValueChanged != null)
            OnFilterValueChanged();
    }
}
