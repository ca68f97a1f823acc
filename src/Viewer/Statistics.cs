/*
 * Collects usage events in memory, grouped by action type, each stamped with whole seconds since
 * startup. Some types keep only one entry per second. SerializeStatistic turns everything into a
 * JSON array. CountStatistic, then ClearStatistic(counts) after sending, removes only what was
 * sent. CollectSystemInfo gathers device and display details separately from the events.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using LitJson;
using ralveto;
using VIB_Settings;
using vim;

public static class Statistics {
    /// <summary>
    /// A single recorded event; ToString gives a readable line for the optional logging in AddStat.
    /// </summary>
    private class Entry {
        public StatActionType type;
        public UInt64 time;
        public IDictionary<string, string> data;

        public override string ToString(){
            string ret = type + ", " + time;
            if (data != null) {
                foreach (var d in data) {
                    ret += ", " + d.Key + " : " + d.Value;
                }
            }
            return ret;
        }
    };

    /// <summary>
    /// Maps each action type to its entries in the order they were added; a key exists only while
    /// it has entries or until the next clear.
    /// </summary>
    static IDictionary<StatActionType, IList<Entry>> collection = new Dictionary<StatActionType, IList<Entry>>();

    /// <summary>
    /// For these types a call stamped with the same second as the type's latest entry is dropped,
    /// whatever its parameters.
    /// </summary>
    static readonly HashSet<StatActionType> eventsToStackInOne = new HashSet<StatActionType>()
    {
        StatActionType.MenuItemPressed,
        StatActionType.ToolbarItemPressed,
        StatActionType.OpenProject,
        StatActionType.CreateProject,
        StatActionType.ClashTest,
        StatActionType.OpenNode3dProject,
        StatActionType.OpenFolder,
        StatActionType.StartApplication,
        StatActionType.RevitSessionInfo,
        StatActionType.TellMeAboutItem,
        StatActionType.TellMeAboutSearch
    };

    static bool logs = false;
    /// <summary>
    /// Makes convertTime log the first timestamp it converts, and only that one.
    /// </summary>
    static bool loggedFirstInput;

    public static bool IsStatisticsEmpty
    {
        get { return collection == null || collection.Count == 0; }
    }

    public static void ClearStatistic() {
        if (collection == null)
            return;
        collection.Clear();
    }

    /// <summary>
    /// The number of entries each type holds now, for ClearStatistic(counts) after they are sent.
    /// </summary>
    public static IDictionary<StatActionType, int> CountStatistic() {
        var counts = new Dictionary<StatActionType, int>();
        foreach (var g in collection)
            counts.Add(g.Key, g.Value.Count);
        return counts;
    }

    /// <summary>
    /// Removes only the entries counted by CountStatistic (the oldest of each type), so entries added
    /// since stay; a type left without entries is dropped.
    /// </summary>
    public static void ClearStatistic(IDictionary<StatActionType, int> counts) {
        foreach (var c in counts) {
            // Indexing throws if the type is gone, so the counts must come from CountStatistic
            // with no full ClearStatistic in between. Each pass removes the oldest entry.
            var entries = collection[c.Key];
            for (int i = 0; i < c.Value; i++)
                entries.RemoveAt(0);
            if (entries.Count == 0)
                collection.Remove(c.Key);
        }
    }

    public static void AddStat(
            StatActionType type,
            string key, string value
            ) {

        // Wraps one key/value pair in a dictionary for the general overload.
        AddStat(type, new Dictionary<string, string> { { key, value } });
    }

    public static void AddStat(
            StatActionType type,
            IDictionary<string, string> paramerters = null
            ) {

        var collectionValues = collection;
        IList<Entry> entries;
        // The first event of a type creates its list.
        if (!collectionValues.TryGetValue(type, out entries))
        {
            entries = new List<Entry>();
            collectionValues.Add(type, entries);
        }

        // Whole seconds, rounded to nearest: realtimeSinceStartup 12.7 gives 13, and 12.5 gives 12
        // (ties round to even).
        UInt64 time = convertTime(Time.realtimeSinceStartup);

        // Only the latest entry is compared. For a stacked type, times 13 then 13 keep one entry,
        // while 13, 14, 13 keep all three.
        if (eventsToStackInOne.Contains(type) && entries.Count > 0)
        {
            var relevantEntry = entries[entries.Count-1];

            if (relevantEntry.time == time)
                return;
        }

        // The caller's dictionary is stored by reference, so later changes to it show up in the
        // entry.
        Entry entry = new Entry
        {
            type = type,
            time = time,
            data = paramerters
        };

        entries.Add(entry);

        if (logs)
        {
            Debug.LogError(entry);
        }
    }


    /// <summary>
    /// Writes every entry of every non-empty type into one pretty-printed array of objects with id,
    /// offset and, when data exists, event_properties. Any exception is logged and an empty string
    /// returned.
    /// </summary>
    public static string SerializeStatistic()
    {
        try {
            StringBuilder sb = new StringBuilder();
            JsonWriter jw = new JsonWriter(sb);
            jw.PrettyPrint = true;

            jw.WriteArrayStart();
            foreach (var g in collection) {
                if (g.Value != null && g.Value.Count > 0) {
                    foreach (var p in g.Value) {
                        jw.WriteObjectStart();

                        jw.WritePropertyName("id");
                        jw.Write(p.type.ToString());

                        jw.WritePropertyName("offset");
                        // The offset goes out as a string, for example "13", not as a JSON number.
                        jw.Write(p.time.ToString());

                        if (p.data != null) {
                            jw.WritePropertyName("event_properties");
                            jw.WriteObjectStart();
                            foreach (var kvpair in p.data) {
                                jw.WritePropertyName(kvpair.Key);
                                jw.Write(kvpair.Value);
                            }
                            jw.WriteObjectEnd();
                        }

                        jw.WriteObjectEnd();
                    }
                }
            }
            jw.WriteArrayEnd();

            return sb.ToString();
        }catch (Exception e) {
            Debug.LogException(e);
        }

        return string.Empty;
    }

    /// <summary>
    /// Clamps into the UInt64 range: a negative time becomes 0, and anything else rounds to the
    /// nearest second, so 3.4 gives 3.
    /// </summary>
    private static UInt64 convertTime(float time)
    {
        if (!loggedFirstInput)
        {
            loggedFirstInput = true;
            Debug.Log("first stat");
            Debug.Log("convertTime " + time);
        }

        double convertedDouble = 0;
        if (time < double.MinValue)
        {
            convertedDouble = double.MinValue;
        }
        else if (time > double.MaxValue)
        {
            convertedDouble = double.MaxValue;
        }
        else
        {
            convertedDouble = Convert.ToDouble(time);
        }

        UInt64 converted = 0;
        if (convertedDouble < 0)
        {
            converted = 0;
        }
        else if (convertedDouble > UInt64.MaxValue)
        {
            converted = UInt64.MaxValue;
        }
        else
        {
            converted = Convert.ToUInt64(convertedDouble);
        }

        return converted;
    }

    /// <summary>
    /// Any exception is logged and the partly filled object is returned, with fields set before the
    /// failure kept. word_length is always "unknown", and memory values are in megabytes, as Unity
    /// reports them.
    /// </summary>
    internal static ralveto.Utils.SystemInfo CollectSystemInfo()
    {
        ralveto.Utils.SystemInfo res = new ralveto.Utils.SystemInfo();

        try
        {
            res.uniqId = UnityEngine.SystemInfo.deviceUniqueIdentifier;
            res.device_model = UnityEngine.SystemInfo.deviceModel;
            res.os = UnityEngine.SystemInfo.operatingSystem;
            res.processor = UnityEngine.SystemInfo.processorType;
            res.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            res.system_memory = UnityEngine.SystemInfo.systemMemorySize;
            res.video_memory = string.Format("{0}", UnityEngine.SystemInfo.graphicsMemorySize);
            res.video_name = UnityEngine.SystemInfo.graphicsDeviceName;
            res.video_opengl = UnityEngine.SystemInfo.graphicsDeviceVersion;
            res.video_resolution = string.Format("{0}x{1}", Screen.currentResolution.width, Screen.currentResolution.height);
            res.word_length = "unknown";
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        return res;
    }
}
