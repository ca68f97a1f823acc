using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sheets visited in the sheet view, like a browser's history: each opened sheet is pushed (with
/// the area shown), back and forward move along it skipping sheets that no longer pass the filter
/// (deleted ones). Opening a sheet after going back drops the entries ahead. While IgnorePush is set
/// (navigating), pushes are ignored.
/// </summary>
public class SheetsNavigationHistory
{
    public struct State
    {
        public readonly string SheetUUID;
        public readonly Rect? Position;

        public State(string sheetUUID, Rect? position)
        {
            SheetUUID = sheetUUID;
            Position = position;
        }
    }

    readonly List<State> states = new List<State>();
    int current = -1;

    public bool IgnorePush { get; set; }

    public void Push(string sheetUUID, Rect? position)
    {
        if (IgnorePush || string.IsNullOrEmpty(sheetUUID))
            return;
        if (current >= 0 && states[current].SheetUUID == sheetUUID)
        {
            states[current] = new State(sheetUUID, position);
            return;
        }
        if (current + 1 < states.Count)
            states.RemoveRange(current + 1, states.Count - current - 1);
        states.Add(new State(sheetUUID, position));
        current = states.Count - 1;
    }

    public void Clear()
    {
        states.Clear();
        current = -1;
    }

    public int GetStackCount()
    {
        return states.Count;
    }

    public bool CanGoBack() { return current > 0; }
    public bool CanGoForward() { return current >= 0 && current < states.Count - 1; }

    public State? PeekBack()
    {
        return CanGoBack() ? states[current - 1] : (State?)null;
    }

    public State? PeekForward()
    {
        return CanGoForward() ? states[current + 1] : (State?)null;
    }

    public State? GoBack(Func<string, bool> filter)
    {
        return Go(-1, filter);
    }

    public State? GoForward(Func<string, bool> filter)
    {
        return Go(1, filter);
    }

    /// <summary>Steps to the nearest entry in dir whose sheet passes filter; entries skipped stay.</summary>
    State? Go(int dir, Func<string, bool> filter)
    {
        for (int i = current + dir; i >= 0 && i < states.Count; i += dir)
        {
            if (filter == null || filter(states[i].SheetUUID))
            {
                current = i;
                return states[i];
            }
        }
        return null;
    }
}
