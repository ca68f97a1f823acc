/*
 * Turns clicks on a text component into link actions. On start it picks up the text and button,
 * keeps a parsed list of link ranges in step with the text, and on each button click finds the
 * character under the mouse. Links parsed from the text are tried first, and the externally
 * assigned list is tried only when none of those covers the cursor. A matched Url link is opened,
 * a File link is previewed, and any exception from either is logged instead of escaping the click
 * handler.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(ZText))]
    [RequireComponent(typeof(Button))]
    public sealed class Hyperlink : MonoBehaviour
    {
        private ZText textElement;
        private Button interactiveElement;
        private IList<UIHelper.Link> internalLinks;
        
        #region Initialization

        private void Start()
        {
            textElement = GetComponent<ZText>();
            interactiveElement = GetComponent<Button>();
            // Ranges are character indices into the current text, so they must be reparsed
            // whenever the text changes or clicks would hit stale positions.
            textElement.OnTextWasChanged += Rescan;
            interactiveElement.onClick.AddListener(ScanForLinkClick);
            
            // Parses once up front, because the text may already be set before the change event is
            // hooked.
            Rescan();
        }

        #endregion

        /// <summary>
        /// Link ranges supplied from outside; they are consulted only when no parsed link covers
        /// the cursor, and a null or empty list is simply skipped.
        /// </summary>
        public IList<UIHelper.Link> ExternalLinks { get; set; }

        #region Link Management

        private void Rescan()
        {
            internalLinks = UIHelper.GetHyperlinks(textElement.text);
        }

        private void ScanForLinkClick()
        {
            if (!ScanForLinkClick(internalLinks))
                ScanForLinkClick(ExternalLinks);
        }

        /// <summary>
        /// Returns true as soon as a link covers the cursor, even if opening it fails or its type
        /// has no handler, so a hit in the parsed list stops the fallback to ExternalLinks.
        /// </summary>
        private bool ScanForLinkClick(IList<UIHelper.Link> links)
        {
            if (links == null || links.Count == 0)
                return false;
            
            var cursorIndex = UIHelper.GetCharacterIndexFromPosition(textElement, Input.mousePosition);

            UIHelper.Link link = null;
            for (int i = 0; i < links.Count; i++)
            {
                link = links[i];
                // Both ends are inclusive and the first match in list order wins; for example a
                // link with startIndex 5 and endIndex 9 catches cursor indices 5 through 9.
                if (cursorIndex >= link.startIndex && cursorIndex <= link.endIndex)
                    break;
                // Cleared on every miss so that, after the loop, a null link means no range
                // matched.
                link = null;
            }

            if (link == null)
                return false;
            
            Debug.LogFormat("hyperlink was clicked:\n{0}", link);
            try
            {
                if (link.linkType == UIHelper.LinkTypeEnum.Url)
                    UnityHelpers.OpenURL(link.url);
                else if (link.linkType == UIHelper.LinkTypeEnum.File)
                    DocumentHelper.Preview(link.url, null);
                else
                    Debug.LogErrorFormat("No one handler exist for:\n{0}", link);
            }
            catch (Exception t)
            {
                Debug.LogException(t);
            }
                        
            return true;
        }

        #endregion
    }
}
