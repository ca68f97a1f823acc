using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Comparing a sheet with another revision: the two are drawn over each other in a blend of colours
/// (the first sheet's strength, then the second's), or one of them alone; the second can be offset to
/// align it. The colour blends are the positions of the compare controls' slider, from the first sheet
/// alone to the second alone.
/// </summary>
public static class SheetCompare
{
    public enum Colors
    {
        A_100_0_B = 0,
        A_100_50_B = 1,
        A_100_100_B = 2,
        A_50_100_B = 3,
        A_0_100_B = 4,
    }

    public enum MODE_SINGLE
    {
        FIRST_SHEET = 0,
        SECOND_SHEET = 1,
        /// <summary>The names an issue's stored comparison gives the two: the earlier and the later revision.</summary>
        BEFORE = FIRST_SHEET,
        AFTER = SECOND_SHEET,
    }

    /// <summary>Either a colour blend or one sheet alone.</summary>
    public struct ModeSettings
    {
        public readonly Colors? colors;
        public readonly MODE_SINGLE? single;

        public ModeSettings(Colors colors)
        {
            this.colors = colors;
            single = null;
        }

        public ModeSettings(MODE_SINGLE single)
        {
            colors = null;
            this.single = single;
        }
    }

    public struct Settings
    {
        public readonly ModeSettings modeSettings;
        /// <summary>How far the second sheet is moved to align with the first (sheet positions).</summary>
        public readonly Vector2 offsetPoints;

        public Settings(ModeSettings modeSettings, Vector2 offsetPoints)
        {
            this.modeSettings = modeSettings;
            this.offsetPoints = offsetPoints;
        }
    }

    /// <summary>The compared sheet (at its revision) with how it is shown: what an issue made during the comparison keeps.</summary>
    public struct AllData
    {
        public readonly NN<ralveto.Project.Sheet> sheet;
        public readonly Settings viewProps;

        public AllData(NN<ralveto.Project.Sheet> sheet, Settings viewProps)
        {
            this.sheet = sheet;
            this.viewProps = viewProps;
        }
    }

    public static class Helper
    {
        /// <summary>The same blend with the two sheets' strengths exchanged.</summary>
        public static Colors Switch(Colors colors)
        {
            return (Colors)((int)Colors.A_0_100_B - (int)colors);
        }

        /// <summary>Exchanging makes a difference unless both sheets are equally strong.</summary>
        public static bool CanSwitch(Colors colors)
        {
            return Switch(colors) != colors;
        }

        public static bool IsFirstMoreOrEqual(Colors colors)
        {
            return colors <= Colors.A_100_100_B;
        }
    }

    /// <summary>
    /// How long the user looked at each way of comparing while comparing; when the comparison ends,
    /// the statistics get the way looked at longest, with its time.
    /// </summary>
    public class MaxTimeStatistics
    {
        readonly Dictionary<string, float> seconds = new Dictionary<string, float>();

        static string Name(ModeSettings settings)
        {
            if (settings.colors.HasValue)
                return settings.colors.Value.ToString();
            return settings.single.HasValue ? settings.single.Value.ToString() : "none";
        }

        public void Collect(ModeSettings settings, float deltaTime)
        {
            var name = Name(settings);
            seconds.TryGetValue(name, out var total);
            seconds[name] = total + deltaTime;
        }

        public void SendAndClear()
        {
            if (seconds.Count == 0)
                return;
            string best = null;
            float bestTime = -1;
            foreach (var entry in seconds)
                if (entry.Value > bestTime)
                {
                    best = entry.Key;
                    bestTime = entry.Value;
                }
            seconds.Clear();
            Statistics.AddStat(vim.StatActionType.START_COMPARE, new Dictionary<string, string>
            {
                { "max_time_mode", best },
                { "max_time_seconds", Mathf.RoundToInt(bestTime).ToString() },
            });
        }
    }
}
