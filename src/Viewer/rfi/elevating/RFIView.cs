/*
 * Binds one RFI row's widgets and reports clicks on it. The list sizes a row in two steps:
 * EstimateDescriptionHeight works from the subject, EstimateTotalHeight adds the fixed part, and
 * both heights are then passed to Repaint. Every serialized reference is null-checked, so a prefab
 * lacking one still updates the rest.
 */
using System;
using ui.common;
using ui6;
using UnityEngine;

namespace rfi.elevating
{
    /// <summary>
    /// A row of the RFI list: number, subject (of variable height) and a selection look; a click
    /// raises OnClicked. The prefab estimates a row's height from its subject text.
    /// </summary>
    public class RFIView : BaseViewIGUI
    {
        [SerializeField] Area clickArea;
        [SerializeField] Element numberElement;
        [SerializeField] Element subjectElement;
        [SerializeField] GameObject selectionMark;
        [SerializeField] float fixedHeight = 40f;
        [SerializeField] float lineHeight = 16f;
        /// <summary>
        /// Wrap width used for the line estimate; the divisor is clamped to at least 1, so 0 cannot
        /// cause a division by zero.
        /// </summary>
        [SerializeField] int charsPerLine = 48;

        public long Id { get; private set; }

        public event Action OnClicked;

        void Awake()
        {
            if (clickArea != null)
            {
                clickArea.clickCallback += FireClicked;
            }
        }

        void FireClicked()
        {
            if (OnClicked != null)
            {
                OnClicked();
            }
        }

        /// <summary>The height the subject takes, by its number of wrapped lines.</summary>
        public float EstimateDescriptionHeight(string subject)
        {
            if (string.IsNullOrEmpty(subject))
            {
                // An empty or null subject still reserves one line.
                return lineHeight;
            }
            int lines = 0;
            foreach (var paragraph in subject.Split('\n'))
            {
                // This is ceiling division, and an empty paragraph counts as one line. Example
                // with 48 characters and 16 per line: "100 chars\n" gives (100+47)/48=3 lines plus
                // 1 for the empty tail, so 4 lines make 64, and EstimateTotalHeight then returns
                // 40+64=104.
                lines += Math.Max(1, (paragraph.Length + charsPerLine - 1) / Math.Max(1, charsPerLine));
            }
            return lines * lineHeight;
        }

        public float EstimateTotalHeight(float descriptionHeight)
        {
            return fixedHeight + descriptionHeight;
        }

        public void Repaint(long id, string number, string subject, float descriptionHeight, float height, bool isSelected, bool isPassive)
        {
            Id = id;
            if (numberElement != null)
            {
                numberElement.Title = number ?? string.Empty;
            }
            if (subjectElement != null)
            {
                subjectElement.Title = subject ?? string.Empty;
                subjectElement.setHeight(descriptionHeight);
            }
            if (selectionMark != null)
            {
                selectionMark.SetActive(isSelected);
            }
            if (clickArea != null)
            {
                // The click area gets the whole row height, and while isPassive is set it is made
                // passive.
                clickArea.setHeight(height);
                clickArea.Passive = isPassive;
            }
        }
    }
}
