/*
 * A marker title panel with two sub-views that replace each other: title entry and delete
 * confirmation, swapped by ToggleView. Its buttons and hotkeys only raise the done or
 * confirmDelete events, and closing is left to whoever subscribes. As an input consumer it reports
 * itself active even when hidden and passes input to Strategy.Consume with the trigger list built
 * in Awake. RefreshToCleanState returns it to the entry view with empty text and the placeholder
 * prompt.
 */
using System;
using System.Collections.Generic;
using ui.common;
using ui.text;
using static vim.Marker;
using UnityEngine;
using input2;

[RequireComponent(typeof(iGUI.iGUIElement))]
public class GUIEditMarkerTitle : MonoBehaviour, IToggleConsumer
{
    [System.NonSerialized]
    public iGUI.iGUIElement container;

    [SerializeField]
    private iGUI.iGUIElement enterTitleView;
    [SerializeField]
    private ui.common.Element deleteButton;

    [SerializeField]
    private ui.common.Element doneButton;

    [SerializeField]
    private OnelineField titleInput;

    [SerializeField]
    private iGUI.iGUIElement confirmDeleteView;

    [SerializeField]
    private ui.common.Element cancelDeleteButton;

    [SerializeField]
    private ui.common.Element confirmDeleteButton;

    public event Action done;

    public event Action confirmDelete;

    List<TriggerData> triggers;

    #region iGUIElement API

    public string GetTitle()
    {
        return titleInput.Value;
    }

    public void SetTitle(string s)
    {
        titleInput.Value = s;
    }

    public void FocusOnTitle()
    {
        titleInput.focus();
    }

    public void RefreshToCleanState()
    {
        ToggleView(true);
        titleInput.ChangeEmptyText(aux.UserText.typeIssueTitleHere);
        titleInput.Value = string.Empty;
    }

    #endregion

    #region Callbacks

    void Awake()
    {
        // Enter raises done only when the title is non-empty, but the done button raises it even
        // for an empty title.
        titleInput.enterKeyCallback += (ui.text.TextControl obj) =>
        {
            if (!string.IsNullOrEmpty(titleInput.Value))
            {
                if (done != null) done();
            }
        };
        // ToggleView calls refreshRect on container, so it depends on the value assigned here.
        container = GetComponent<iGUI.iGUIElement>();

        deleteButton.clickCallback += () => ToggleView(false);
        cancelDeleteButton.clickCallback += () => ToggleView(true);

        doneButton.clickCallback += () =>
        {
            if (done != null) done();
        };

        confirmDeleteButton.clickCallback += () =>
        {
            if (confirmDelete != null) confirmDelete();
        };

        InitHotkeys();
    }

    bool IToggleConsumer.IsActive
    {
        get
        {
            // This element is functioning all the time, even when it's not visible
            return true;
        }
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Title Input");
        TriggerData.Fill(log, triggers, true);
    }

    void InitHotkeys()
    {
        // Each key belongs to buttons in both sub-views: Escape to delete and cancel, Delete to
        // delete and confirm, Return to confirm and done. The list is rebuilt on every call.
        triggers = new List<TriggerData>();
        triggers.Add(TriggerData.Generate(deleteButton,
			new HotKeyConfig(KeyCode.Escape), new HotKeyConfig(KeyCode.Delete)));
        triggers.Add(TriggerData.Generate(confirmDeleteButton,
			new HotKeyConfig(KeyCode.Delete), new HotKeyConfig(KeyCode.Return)));
        triggers.Add(TriggerData.Generate(cancelDeleteButton,
			new HotKeyConfig(KeyCode.Escape)));
        triggers.Add(TriggerData.Generate(doneButton,
			new HotKeyConfig(KeyCode.Return)));
    }

    #endregion

    private void ToggleView(bool normal)
    {
        // The two views always get opposite values, so exactly one is shown. refreshRect then lays
        // out the container again for the new content.
        confirmDeleteView.setEnabled(!normal);
        enterTitleView.setEnabled(normal);
        container.refreshRect();
    }
}
