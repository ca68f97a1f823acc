/*
 * Keeps a list of option elements and a parallel list of selection marks, matched by index.
 * Refresh shows the first captions, hides the rest and attaches one click handler per option, each
 * calling Select with its own index. Select keeps SelectedIndex within the shown options and turns
 * on only that option's mark. Handlers are stored in order, so Unsubscribe, run at each Refresh
 * and on destroy, detaches exactly what was attached.
 */
using System;
using System.Collections.Generic;
using aux;
using ui.common;
using UnityEngine;

namespace ui6
{
    /// <summary>
    /// A row of mutually exclusive options (a segmented switch): one option element per entry, the
    /// selected one shown selected. Clicking an option selects it and raises OnSelectedIndexChanged.
    /// </summary>
    public class Tumbler : MonoBehaviour
    {
        /// <summary>One option: its caption and tooltip (localization keys) and the value it stands for.</summary>
        public class RefreshData<T>
        {
            public string localizableCaption;
            public string localizableTooltip;
            public T value;
        }

        [SerializeField]
        List<Element> options = new List<Element>();

        [SerializeField]
        List<GameObject> selectionMarks = new List<GameObject>();

        /// <summary>
        /// Parallel to options: entry i is the handler attached to options[i], or null for a
        /// missing option, so the positions stay aligned for Unsubscribe.
        /// </summary>
        readonly List<Action> handlers = new List<Action>();

        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;

        /// <summary>
        /// Number of options shown: the smaller of the caption count and the option count.
        /// </summary>
        public int Count { get; private set; }

        public event Action<int> OnSelectedIndexChanged;

        /// <summary>Shows the captions (already localized) on the first options; the others are hidden.</summary>
        public void Refresh(IList<string> captions, IList<string> tooltips, int selectedIndex)
        {
            // Detaches the previous handlers first; without this, each Refresh would add one more
            // handler to every option.
            Unsubscribe();
            Count = Math.Min(captions.Count, options.Count);
            for (int i = 0; i < options.Count; i++)
            {
                var option = options[i];
                if (option == null)
                {
                    handlers.Add(null);
                    continue;
                }
                bool used = i < Count;
                option.gameObject.SetActive(used);
                if (used)
                {
                    option.Title = captions[i];
                    option.Tooltip = tooltips != null && i < tooltips.Count && tooltips[i] != null ? tooltips[i] : string.Empty;
                }
                // Copies the loop variable, which a for loop shares across iterations, so each
                // handler keeps its own index.
                int index = i;
                Action handler = () => Select(index, false);
                option.clickCallback += handler;
                handlers.Add(handler);
            }
            // Silent, so a refresh never raises OnSelectedIndexChanged.
            Select(selectedIndex, true);
        }

        public void Select(int index, bool silent)
        {
            // An out-of-range index becomes no selection. Example: with Count 3, Select(5) sets -1
            // and turns every mark off.
            if (index < -1 || index >= Count)
            {
                index = -1;
            }
            bool changed = SelectedIndex != index;
            SelectedIndex = index;
            for (int i = 0; i < selectionMarks.Count; i++)
            {
                if (selectionMarks[i] != null)
                {
                    selectionMarks[i].SetActive(i == index);
                }
            }
            // Raised only on an actual change, so clicking the option that is already selected
            // raises nothing.
            if (changed && !silent && OnSelectedIndexChanged != null)
            {
                OnSelectedIndexChanged(index);
            }
        }

        void Unsubscribe()
        {
            for (int i = 0; i < handlers.Count && i < options.Count; i++)
            {
                if (options[i] != null && handlers[i] != null)
                {
                    options[i].clickCallback -= handlers[i];
                }
            }
            handlers.Clear();
        }

        void OnDestroy()
        {
            Unsubscribe();
        }
    }
}
