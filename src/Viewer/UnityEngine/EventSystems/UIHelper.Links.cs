using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>Clickable links in texts and the focus of a part of the UI.</summary>
    public static partial class UIHelper
    {
        /// <summary>Web links open in the browser (Url and Web are the same kind), File links in the document preview.</summary>
        public enum LinkTypeEnum
        {
            Url,
            File,
            Web = Url
        }

        /// <summary>A link over the characters startIndex..endIndex (both inclusive) of a text.</summary>
        public sealed class Link
        {
            public readonly LinkTypeEnum linkType;
            public readonly int startIndex;
            public readonly int endIndex;
            public readonly string url;

            public Link(LinkTypeEnum linkType, int startIndex, int endIndex, string url)
            {
                this.linkType = linkType;
                this.startIndex = startIndex;
                this.endIndex = endIndex;
                this.url = url;
            }

            public override string ToString()
            {
                return string.Format("{0} [{1}..{2}] {3}", linkType, startIndex, endIndex, url);
            }
        }

        private static readonly Regex linkPattern = new Regex(@"(?<file>file:///?\S+)|(?<web>(https?://|www\.)[^\s<>""]+)", RegexOptions.IgnoreCase);

        /// <summary>The web addresses (http, https, www.) and file: links written in the text.</summary>
        public static IList<Link> GetHyperlinks(string text)
        {
            var links = new List<Link>();
            if (string.IsNullOrEmpty(text))
                return links;
            foreach (Match match in linkPattern.Matches(text))
            {
                string value = match.Value.TrimEnd('.', ',', ';', ':', ')', '!', '?');
                if (value.Length == 0)
                    continue;
                bool file = match.Groups["file"].Success;
                string url = file ? value : (value.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase) ? "http://" + value : value);
                links.Add(new Link(file ? LinkTypeEnum.File : LinkTypeEnum.Url, match.Index, match.Index + value.Length - 1, url));
            }
            return links;
        }

        /// <summary>
        /// The index of the text's character under the screen point, from the text's last layout;
        /// -1 when the point is on no character.
        /// </summary>
        public static int GetCharacterIndexFromPosition(Text text, Vector3 screenPosition)
        {
            if (text == null)
                return -1;
            var canvas = text.canvas;
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, screenPosition, camera, out local))
                return -1;
            var generator = text.cachedTextGenerator;
            float scale = text.pixelsPerUnit;
            var lines = generator.lines;
            var characters = generator.characters;
            for (int l = 0; l < lines.Count; l++)
            {
                float top = lines[l].topY / scale;
                float bottom = top - lines[l].height / scale;
                if (local.y > top || local.y < bottom)
                    continue;
                int end = l + 1 < lines.Count ? lines[l + 1].startCharIdx : characters.Count;
                for (int i = lines[l].startCharIdx; i < end && i < characters.Count; i++)
                {
                    float left = characters[i].cursorPos.x / scale;
                    if (local.x >= left && local.x < left + characters[i].charWidth / scale)
                        return i;
                }
                return -1;
            }
            return -1;
        }

        /// <summary>The selected object of the event system is the element or one of its children.</summary>
        public static bool IsElementInChildrenFocused(Transform element)
        {
            var selected = Selected;
            return element != null && selected != null && selected.transform.IsChildOf(element);
        }
    }
}
