/*
 * Switches between the profile screen's tab pages. Awake binds each tab button, by list index, to
 * the tab with the same number, and Start lays out the starting tab. AnimateTo updates CurrentTab
 * at once, then runs the Slide coroutine, which moves both pages and the selection border over
 * animationTime. Slide finishes with ResetOn, the same layout used at start and when the animation
 * is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The tabs of the profile screen (profile, password, integrations): a click on a tab button slides
    /// its page in from the side of the button and moves the selection border under it; the other pages
    /// are hidden. Clicks during a slide and on the current tab are ignored.
    /// </summary>
    public sealed class ProfileAnimator : MonoBehaviour
    {
        /// <summary>
        /// The values are used as indices into tabPages and tabButtons, so both lists must follow
        /// this order.
        /// </summary>
        public enum Tabs
        {
            PROFILE = 0,
            PASSWORD,
            INTEGRATIONS
        }

        [SerializeField] private List<iGUIContainer> tabPages = new List<iGUIContainer>();
        [SerializeField] private List<Area> tabButtons = new List<Area>();
        [SerializeField] private iGUIElement selectionBorder = null;
        [SerializeField] private float animationTime = 0.3f;

        private Tabs currentTab = Tabs.PROFILE;
        private bool animating;

        public event Action OnCurrentTabWasChanged;

        public Tabs CurrentTab
        {
            get { return currentTab; }
            private set
            {
                if (currentTab == value)
                    return;
                currentTab = value;
                if (OnCurrentTabWasChanged != null)
                    OnCurrentTabWasChanged();
            }
        }

        private void Awake()
        {
            for (int i = 0; i < tabButtons.Count; i++)
            {
                // Copied into a local so each lambda keeps its own tab rather than the shared loop
                // variable.
                var tab = (Tabs)i;
                if (tabButtons[i] != null)
                    tabButtons[i].clickCallback += () => AnimateTo(tab);
            }
        }

        private void Start()
        {
            ResetOn(currentTab);
        }

        public void AnimateTo(Tabs tab)
        {
            // A tab with no page at its index is ignored.
            if (animating || tab == currentTab || (int)tab >= tabPages.Count)
                return;
            // The step is -1 when going to a tab on the left: for PASSWORD to PROFILE, the new
            // page starts at x -1 and the old one leaves towards +1.
            int step = (int)tab < (int)currentTab ? -1 : 1;
            var from = tabPages[(int)currentTab];
            var to = tabPages[(int)tab];
            // CurrentTab changes and its event fires before the slide starts, so listeners already
            // see the new tab during the animation.
            CurrentTab = tab;
            // An inactive object cannot run a coroutine, so in that case, and with a zero time,
            // the layout jumps straight to its final state.
            if (!isActiveAndEnabled || animationTime <= 0f)
            {
                ResetOn(tab);
                return;
            }
            StartCoroutine(Slide(from, to, step));
        }

        private IEnumerator Slide(iGUIContainer from, iGUIContainer to, int step)
        {
            animating = true;
            to.setX(step);
            to.enabled = true;
            float borderFrom = selectionBorder != null ? selectionBorder.positionAndSize.x : 0f;
            float borderTo = BorderX(currentTab);
            // k runs from 0 towards 1. With animationTime 0.3 and 0.1 s frames, k is roughly 0,
            // 0.33 and 0.67, then the loop ends and ResetOn snaps everything to the exact end
            // positions.
            for (float t = 0f; t < animationTime; t += Time.deltaTime)
            {
                float k = t / animationTime;
                if (from != null)
                    from.setX(Mathf.Lerp(0f, -step, k));
                to.setX(Mathf.Lerp(step, 0f, k));
                if (selectionBorder != null)
                    selectionBorder.setX(Mathf.Lerp(borderFrom, borderTo, k));
                yield return null;
            }
            ResetOn(currentTab);
            animating = false;
        }

        private void ResetOn(Tabs tab)
        {
            for (int i = 0; i < tabPages.Count; i++)
            {
                if (tabPages[i] == null)
                    continue;
                tabPages[i].setX(0f);
                // Every page other than the given tab is disabled, and all pages are put back at x
                // 0.
                tabPages[i].enabled = i == (int)tab;
            }
            if (selectionBorder != null)
                selectionBorder.setX(BorderX(tab));
        }

        private float BorderX(Tabs tab)
        {
            int i = (int)tab;
            // Falls back to 0 when the tab has no button.
            return i < tabButtons.Count && tabButtons[i] != null ? tabButtons[i].positionAndSize.x : 0f;
        }
    }
}
