/*
 * A modal dialog with Skip, Install and Later buttons that reports the user's choice through a
 * callback. Show sets the texts, stores the callback, lays out the message and makes the box
 * visible. A button click, or Escape mapped to Later, hides the box and then invokes the callback.
 * While the box is visible, the projects screen element is passive and the box consumes all input.
 * Any screen state change hides it without calling back.
 */
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class UpdaterMessageBox : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer
{
    /// <summary>
    /// Mirrors Visible; iGUIHelper.RegisterMsg registers it in Awake.
    /// </summary>
    private EventedProperty<bool> VisibleProp =  new EventedProperty<bool>();

    public enum Answer
    {
        Skip,
        Install,
        Later,
    }

    /// <summary>
    /// The early return means passivity, animation and VisibleProp change only on real transitions.
    /// </summary>
    public bool Visible
    {
        get { return transparencyAnimation.Visible; }
        set
        {
            if (Visible == value) return;
            aux.Singleton<ui.screens.gallery.mvc.ProjectsScreen>.Instance.GetComponent<iGUI.iGUIElement>().passive = value;
            transparencyAnimation.Visible = value;
            VisibleProp.Value = value;
        }
    }

    [SerializeField]
    private ui.common.Element title;
    [SerializeField]
    private ui.common.Element messageLabel;
    [SerializeField]
    private iGUI.iGUIElement messageWindowContainer;
    [SerializeField]
    private iGUI.iGUIElement messageContainer;
    [SerializeField]
    private ui.iGUIScrollViewExtented scroll;
    [SerializeField]
    private Element skipButton;
    [SerializeField]
    private Element installButton;
    [SerializeField]
    private Element laterButton;
    [SerializeField]
    private ui.common.Element icon;

    private Action<Answer> callback;
    private List<input2.TriggerData> triggers;
    private ui.common.Animatable transparencyAnimation;

    public iGUI.iGUIElement GestureBlockerElement { get { return messageWindowContainer; } }

    bool input2.IToggleConsumer.IsActive { get { return Visible; } }

    /// <summary>
    /// Runs the hotkey triggers, then consumes all remaining input so nothing behind the box
    /// receives it while it is active.
    /// </summary>
    void input2.IConsumer.Consume(input2.IReusableData inputData)
    {
        input2.Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    void input2.IConsumer.Fill(input2.Input2Log log)
    {
        log.Add("Updater Message Box");
        input2.TriggerData.Fill(log, triggers, true);
    }

    private void InitHotkeys()
    {
        triggers = new List<input2.TriggerData>();
        // The only hotkey is Escape, which acts as the Later button and produces Answer.Later.
        triggers.Add(input2.TriggerData.Generate(laterButton, new input2.HotKeyConfig(KeyCode.Escape)));
    }

    protected void Awake()
    {
        transparencyAnimation = GetComponent<ui.common.Animatable>();

        skipButton.clickCallback += () => FireCallback(Answer.Skip);
        installButton.clickCallback += () => FireCallback(Answer.Install);
        laterButton.clickCallback += () => FireCallback(Answer.Later);

        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged +=
            (application.logic.ScreensEnum from, application.logic.ScreensEnum to) =>
            {
                // Hides the box on any screen change without invoking the callback, so no answer
                // is delivered.
                Visible = false;
            };

        InitHotkeys();
        iGUIHelper.RegisterMsg(VisibleProp, true, this);
    }

    /// <summary>
    /// Hides the box before invoking the callback. A null callback is simply skipped.
    /// </summary>
    private void FireCallback(Answer ans)
    {
        Visible = false;
        if (callback != null)
            callback(ans);
    }

    void Start()
    {
        GetComponent<Area>().clickCallback += () =>
        {
        };
    }

    public void Show(Action<Answer> callback, string message)
    {
        title.Title = aux.UserText.updater_UpdateAvailableShort;
        skipButton.Title = aux.UserText.SkipUpdate;
        installButton.Title = aux.UserText.InstallUpdate;
        this.callback = callback;
        Message = message;
        Visible = true;
    }

    private void OnClose()
    {
        Visible = false;
    }


    /// <summary>
    /// Measures the text height at the label's current width using the label's style. It then sizes
    /// the label and the scroll area to match, so long changelogs scroll.
    /// </summary>
    private void UpdateUI(string text)
    {
        GUIContent content = new GUIContent(text);
        
        float labelWidth = messageLabel.getAbsoluteRectNonScaled().width;
        float labelHeight = messageLabel.Style.CalcHeight(content, labelWidth);
   
        scroll.areaHeight = labelHeight; 
        messageLabel.setHeight(labelHeight);
        messageWindowContainer.refreshRect();
    }

    private string _message;
    private string Message
    {
        get { return _message; }
        set
        {
            // Setting the same text again skips relayout.
            if (_message == value) return;
            _message = value;
            UpdateUI(_message);
            if (messageLabel != null)
                messageLabel.Title = _message;
        }
    }
}
