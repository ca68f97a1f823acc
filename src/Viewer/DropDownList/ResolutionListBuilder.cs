using System.Collections.Generic;
using VideoResolutionEnum = settings.Paramerters.VideoResolutionEnum;

namespace DropDownList
{
    /// <summary>The video resolutions as the resolution list shows them ("1280x720 (720p)").</summary>
    public static class ResolutionListBuilder
    {
        static readonly Dictionary<VideoResolutionEnum, string> titles = new Dictionary<VideoResolutionEnum, string>
        {
            { VideoResolutionEnum.P360, "640x360 (360p)" },
            { VideoResolutionEnum.P480, "854x480 (480p)" },
            { VideoResolutionEnum.P540, "960x540 (540p)" },
            { VideoResolutionEnum.P720, "1280x720 (720p)" },
            { VideoResolutionEnum.P1080, "1920x1080 (1080p)" },
        };

        /// <summary>The title of a resolution; None has none (empty).</summary>
        public static string videoResolutionEnum2string(VideoResolutionEnum resolution)
        {
            string title;
            return titles.TryGetValue(resolution, out title) ? title : string.Empty;
        }

        /// <summary>The resolution of a title; an unknown title gives None.</summary>
        public static VideoResolutionEnum string2videoResolutionEnum(string title)
        {
            foreach (var pair in titles)
            {
                if (pair.Value == title)
                {
                    return pair.Key;
                }
            }
            return VideoResolutionEnum.None;
        }
    }
}
