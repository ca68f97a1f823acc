// Stand-in for the in-game "DebugConsole" script: messages go to the engine's log (and are kept for the
// console's list); watched variables are kept by name.
using System.Collections.Generic;
using UnityEngine;

public static class DebugConsole
{
    public static readonly List<string> Messages = new List<string>();
    public static readonly Dictionary<string, object> WatchVars = new Dictionary<string, object>();

    public static void Log(string format, params object[] args) { add(format, args, LogType.Log); }
    public static void LogWarning(string format, params object[] args) { add(format, args, LogType.Warning); }
    public static void LogError(string format, params object[] args) { add(format, args, LogType.Error); }

    /// <summary>Watches a variable (a WatchVar of the viewer) under its name; a later one of the same name replaces it.</summary>
    public static void RegisterWatchVar(string name, object watchVar) { WatchVars[name] = watchVar; }

    static void add(string format, object[] args, LogType type)
    {
        string text = args == null || args.Length == 0 ? format : string.Format(format, args);
        Messages.Add(text);
        if (type == LogType.Error) Debug.LogError(text);
        else if (type == LogType.Warning) Debug.LogWarning(text);
        else Debug.Log(text);
    }
}
