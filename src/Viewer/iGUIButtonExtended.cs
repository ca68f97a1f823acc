using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// The look of a button in one state: the style it draws with, its texture and label colour.
/// </summary>
[Serializable]
public class ButtonStyle
{
    public GUIStyle style = new GUIStyle();
    public Texture image;
    public Color labelColor = Color.white;
}

/// <summary>
/// An iGUI button with a swappable look (ButtonStyle) and named events: actions whose eventName
/// matches are run by triggerEvent; "Click" is raised on each click.
/// </summary>
public class iGUIButtonExtended : iGUIButton
{
    public ButtonStyle styleData;

    public iGUIAction[] onClick = new iGUIAction[] { };

    [NonSerialized]
    public int id;

    protected List<string> eventNames = new List<string>();

    readonly Dictionary<string, List<iGUIAction>> actions = new Dictionary<string, List<iGUIAction>>();

    protected virtual void Awake()
    {
        getEventNames();
        initActions(onClick);
        afterInit();
        clickCallback += caller => triggerEvent("Click");
        UpdateStyle();
    }

    /// <summary>The names of the events this element raises.</summary>
    public virtual List<string> getEventNames()
    {
        eventNames.Clear();
        eventNames.Add("Click");
        return eventNames;
    }

    /// <summary>Subclasses register their own action lists here.</summary>
    protected virtual void afterInit()
    {
    }

    /// <summary>Registers actions under their eventName (or "Click" when unnamed).</summary>
    protected void initActions(iGUIAction[] list)
    {
        if (list == null)
        {
            return;
        }
        foreach (var action in list)
        {
            if (action == null)
            {
                continue;
            }
            var name = string.IsNullOrEmpty(action.eventName) ? "Click" : action.eventName;
            List<iGUIAction> named;
            if (!actions.TryGetValue(name, out named))
            {
                actions[name] = named = new List<iGUIAction>();
            }
            if (!named.Contains(action))
            {
                named.Add(action);
            }
        }
    }

    /// <summary>Runs the actions registered for the event.</summary>
    public void triggerEvent(string eventName)
    {
        List<iGUIAction> named;
        if (!actions.TryGetValue(eventName, out named))
        {
            return;
        }
        foreach (var action in named.ToArray())
        {
            action.startActRoutine(this);
        }
    }

    protected virtual void UpdateStyle()
    {
        UpdateStyle(styleData);
    }

    protected void UpdateStyle(ButtonStyle buttonStyle)
    {
        if (buttonStyle == null)
        {
            return;
        }
        if (buttonStyle.style != null)
        {
            style = buttonStyle.style;
        }
        image = buttonStyle.image;
        labelColor = buttonStyle.labelColor;
    }
}
