using System.Collections.Generic;
using System.Linq;
using markup;
using UnityEngine;
using MimeEnum = vim.Marker.BaseAttachmentComment.MimeEnum;

/// <summary>How an issue priority is shown: its colours and icon (the icon's art is a blank placeholder).</summary>
public class IssuePriorityData
{
    public vim.Marker.PriorityEnum priority;
    public string name;
    public Color backgroundColor;
    public Texture2D texture;
    public Color textureColor;
    /// <summary>The localization key of the priority's caption (its name).</summary>
    public string localizationKey { get { return name; } }
}

/// <summary>
/// The data the viewer's scene held in a serialized asset: how priorities are shown, the localization
/// keys of the markup colours, and the files that can be attached to an issue (pictures first).
/// </summary>
public static class SerializedDataHolder
{
    public struct FileExtData
    {
        public string ext;
        public MimeEnum mimeType;

        public FileExtData(string ext, MimeEnum mimeType)
        {
            this.ext = ext;
            this.mimeType = mimeType;
        }
    }

    public struct ColorLocalization
    {
        public ColorTypeEnum color;
        public string localizationKey;
    }

    static IssuePriorityData Priority(vim.Marker.PriorityEnum priority, Color background)
    {
        return new IssuePriorityData { priority = priority, name = priority.ToString(), backgroundColor = background, texture = new Texture2D(16, 16), textureColor = Color.white };
    }

    public static readonly List<IssuePriorityData> priorities = new List<IssuePriorityData>
    {
        Priority(vim.Marker.PriorityEnum.None, ColorsDef.FromInt(189, 189, 189)),
        Priority(vim.Marker.PriorityEnum.Trivial, ColorsDef.FromInt(44, 185, 44)),
        Priority(vim.Marker.PriorityEnum.Minor, ColorsDef.FromInt(29, 133, 237)),
        Priority(vim.Marker.PriorityEnum.Major, ColorsDef.FromInt(255, 196, 0)),
        Priority(vim.Marker.PriorityEnum.Critical, ColorsDef.FromInt(255, 140, 25)),
        Priority(vim.Marker.PriorityEnum.Blocker, ColorsDef.FromInt(204, 41, 41)),
    };

    public static readonly List<ColorLocalization> MarkupColorLocalization =
        System.Enum.GetValues(typeof(ColorTypeEnum)).Cast<ColorTypeEnum>()
            .Select(c => new ColorLocalization { color = c, localizationKey = "Markup color " + c }).ToList();

    public static readonly List<FileExtData> SupportedImageFiles = new List<FileExtData>
    {
        new FileExtData(".png", MimeEnum.Png),
        new FileExtData(".jpg", MimeEnum.Jpeg),
        new FileExtData(".jpeg", MimeEnum.Jpeg),
    };

    public static readonly List<FileExtData> SupportedFiles = SupportedImageFiles.Concat(new[]
    {
        ".pdf", ".dwf", ".dwfx", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv", ".zip", ".ifc", ".bcf", ".bcfzip",
    }.Select(e => new FileExtData(e, MimeEnum.Binary))).ToList();

    public static List<string> AllSupportedImageExtensions { get { return SupportedImageFiles.Select(f => f.ext).ToList(); } }
    public static List<string> AllSupportedExtensions { get { return SupportedFiles.Select(f => f.ext).ToList(); } }
}
