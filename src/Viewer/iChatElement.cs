/*
 * A marker chat entry with its container and GameObject, height and click events, date, background
 * and element type. It refreshes from a comment, shows or hides its date and lists its comments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface iChatElement : IGotBackground
{
    iGUI.iGUIElement mContainer { get; }
    GameObject gObject { get; }

    event Action heightChanged;
    event Action OnClick;

    DateTime Date { get; }
    Color GetBackground { get; }
    GUIMarkerChat.eChatElement eType { get; }

    void RefreshCommonData(vim.Marker.Comment comment);
    bool IsDateVisible();
    void ShowDate(DateTime date);
    void HideDate();
    List<vim.Marker.Comment> GetComments();
}
