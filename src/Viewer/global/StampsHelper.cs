using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using markup;
using UnityEngine;
using vim;

/// <summary>
/// Stamps: issues made from a stamp template (a preset with an abbreviation and a colour, in a category
/// preset that gives defaults), placed in 3D or on a sheet. A template's field is its own value where it
/// sets the field, else its category's.
/// </summary>
public static class StampsHelper
{
    /// <summary>What a stamp's bubble shows: its abbreviation on its colour.</summary>
    public struct StampBubbleData
    {
        public string ABR;
        public Color color;

        public StampBubbleData(string abr, Color color)
        {
            ABR = abr;
            this.color = color;
        }
    }

    /// <summary>The colours a stamp can have.</summary>
    public static IEnumerable<ColorTypeEnum> StampColors
    {
        get { return Enum.GetValues(typeof(ColorTypeEnum)).Cast<ColorTypeEnum>(); }
    }

    public static bool IsStamp(this Marker marker)
    {
        return marker != null && !string.IsNullOrEmpty(marker.StampAbbr);
    }

    public static bool IsStamp2D(Marker marker)
    {
        return IsStamp(marker) && MarkersHelper.IsMarkerCreatedOnSheet(marker);
    }

    public static bool IsStamp3D(Marker marker)
    {
        return IsStamp(marker) && !MarkersHelper.IsMarkerCreatedOnSheet(marker);
    }

    public static string GetABR(Marker marker)
    {
        return marker.StampAbbr;
    }

    public static ColorTypeEnum GetStampEnumColor(Marker marker)
    {
        return (ColorTypeEnum)marker.StampColor;
    }

    public static Color GetStampColor(Marker marker)
    {
        return ColorsDef.ConvertToColor(GetStampEnumColor(marker));
    }

    /// <summary>The colour of a template: its own, else its category's; null when neither sets one.</summary>
    public static RefNullable<ColorTypeEnum> GetColor(MarkerPreset template, MarkerPreset category)
    {
        var value = GetTotalStructSingleValue(Marker.Field.StampColor, p => p.StampColor, template, category);
        return value != null ? new RefNullable<ColorTypeEnum>((ColorTypeEnum)value.Value) : null;
    }

    /// <summary>A template's colour for showing it: red when it sets none; null without a template.</summary>
    public static ColorTypeEnum? GetColorOrDefault(MarkerPreset template, MarkerPreset category)
    {
        if (template == null)
            return null;
        var color = GetColor(template, category);
        return color != null ? color.Value : ColorTypeEnum.Red;
    }

    public static T GetTotalClassSingleValue<T>(Marker.Field field, Func<MarkerPreset, T> get, MarkerPreset template, MarkerPreset category) where T : class
    {
        var source = sourceOf(field, template, category);
        return source != null ? get(source) : null;
    }

    public static RefNullable<T> GetTotalStructSingleValue<T>(Marker.Field field, Func<MarkerPreset, T> get, MarkerPreset template, MarkerPreset category) where T : struct
    {
        var source = sourceOf(field, template, category);
        return source != null ? new RefNullable<T>(get(source)) : null;
    }

    /// <summary>A list field of template and category together (each item once).</summary>
    public static List<string> GetTotalListMergeValue(Marker.Field field, Func<MarkerPreset, List<string>> get, MarkerPreset template, MarkerPreset category)
    {
        var result = new List<string>();
        foreach (var preset in new[] { category, template })
            if (preset != null && preset.IsExist(field) && get(preset) != null)
                foreach (var item in get(preset))
                    if (!result.Contains(item))
                        result.Add(item);
        return result;
    }

    /// <summary>
    /// Adds the default stamp templates (the presets listed in StreamingAssets/default_stamps.json) to the
    /// open project's presets and tells the user how many were added.
    /// </summary>
    public static void ImportDefaultStampsIntoProject_WithMessage()
    {
        string path = Path.Combine(Application.streamingAssetsPath, "default_stamps.json");
        if (!File.Exists(path))
        {
            aux.Trace.Warning(string.Format(aux.UserText.GetLocalizedString("Default stamps not found: {0}"), path));
            return;
        }
        bool errors;
        var presets = MarkerPreset.ListFromJson(LitJson.JsonMapper.ToObject(File.ReadAllText(path)), out errors);
        if (!Marker.api.Presets.Add(presets))
        {
            aux.Trace.Error(aux.UserText.GetLocalizedString("Default stamps could not be added to the project"));
            return;
        }
        aux.Trace.Information(string.Format(aux.UserText.GetLocalizedString("{0} default stamps added"), presets.Count));
    }

    static MarkerPreset sourceOf(Marker.Field field, MarkerPreset template, MarkerPreset category)
    {
        if (template != null && template.IsExist(field))
            return template;
        if (category != null && category.IsExist(field))
            return category;
        return null;
    }
}
