using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
    /// <summary>
    /// The message line of a screen: a ZText showing the current message (Information, or the last one
    /// added), with its links made clickable through the Hyperlink beside the text. The text is shown
    /// while the screen is visible (ViewWillAppear..ViewDidDisappear) and there is something to say.
    /// </summary>
    public class MessageController : MonoBehaviour
    {
        /// <summary>One message; links index its own text.</summary>
        public sealed class MessageData
        {
            public string text;
            public List<UIHelper.Link> links;
        }

        [SerializeField] protected ZText textElement = null;
        [SerializeField] protected Hyperlink hyperlink = null;

        protected readonly List<MessageData> messages = new List<MessageData>();
        private bool viewVisible;

        public static string ColoriseWithGreen(string text)
        {
            return "<color=#2CB92C>" + text + "</color>";
        }

        public static string ColoriseWithRed(string text)
        {
            return "<color=#CC2929>" + text + "</color>";
        }

        /// <summary>The text shown; setting it replaces every message with this one.</summary>
        public string Information
        {
            get { return Compose(null); }
            set
            {
                messages.Clear();
                if (!string.IsNullOrEmpty(value))
                    messages.Add(new MessageData { text = value });
                Refresh();
            }
        }

        public virtual void AddMessage(MessageData message)
        {
            messages.Clear();
            if (message != null)
                messages.Add(message);
            Refresh();
        }

        public void ClearView()
        {
            messages.Clear();
            Refresh();
        }

        public void ViewWillAppear()
        {
            viewVisible = true;
            Refresh();
        }

        public void ViewDidDisappear()
        {
            viewVisible = false;
            Refresh();
        }

        public void Refresh()
        {
            var links = new List<UIHelper.Link>();
            string text = Compose(links);
            if (textElement != null)
            {
                textElement.text = text;
                textElement.gameObject.SetActive(viewVisible && text.Length > 0);
            }
            if (hyperlink != null)
                hyperlink.ExternalLinks = links;
        }

        /// <summary>The messages one per line; links (when asked) are moved to their place in the whole text.</summary>
        private string Compose(List<UIHelper.Link> links)
        {
            var sb = new StringBuilder();
            foreach (var message in messages)
            {
                if (message == null || message.text == null)
                    continue;
                if (sb.Length > 0)
                    sb.Append('\n');
                int offset = sb.Length;
                sb.Append(message.text);
                if (links != null && message.links != null)
                    foreach (var link in message.links)
                        links.Add(new UIHelper.Link(link.linkType, link.startIndex + offset, link.endIndex + offset, link.url));
            }
            return sb.ToString();
        }
    }
}
