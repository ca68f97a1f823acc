/*
 * Drives a sorting panel made of toggle buttons built from IGotName entries, where a click keeps
 * only one button on. Two two-way filters also set ascending order and notification-first order,
 * kept in static fields and saved in PlayerPrefs. Refresh matches the buttons to a new entry list.
 * FilterClicked switches the other buttons off without raising events. HandleStateChanged rebuilds
 * the selected entries and raises onSelectedChanged. Open and Hide animate the container's height
 * and y position over 0.3 seconds, and one animation is stopped before the next starts.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using Daltalia.Localization;

[RequireComponent(typeof(iGUIElement))]
public class MarkerSortingFilter : MonoBehaviour, IFilterSet
{
    public enum eSortings
    {
        eDate = 0x0,
        eStatus,
        eDeadline,
        eAssignee
    }
    [NonSerialized] public iGUIElement _container;
    [SerializeField] MarkerFilterHeader header;
    [SerializeField] iGUILabel headerName;
    [SerializeField] iGUIElement crop;
    [SerializeField] iGUIElement sortOptionsContainer;
    [SerializeField] iGUIScrollView scrollView;
    [SerializeField] ToggleStrokeButton toggleFilterPrefab;
    [SerializeField] iGUIElement scrollContainer;
    [SerializeField] iGUIElement topHeaderBorder;
    [SerializeField] TwoFilterGroup ascendingFilter;
    [SerializeField] TwoFilterGroup notificationFirstFilter;

    const float headerHeight = 48f;
    const float sortOptionsHeight = 192f;

    List<ToggleStrokeButton> toggleFilters = new List<ToggleStrokeButton>();
    /// <summary>
    /// Links each created button to the entry it was built from; LocalizeBtns, HandleStateChanged
    /// and FilterClicked all walk this map.
    /// </summary>
    Dictionary<ToggleStrokeButton, IGotName> control2data = new Dictionary<ToggleStrokeButton, IGotName>();
    List<IGotName> selectedFilters = new List<IGotName>();

    public event System.Action onEdit, onDone, onSelectedChanged, onUserClick;

    /// <summary>
    /// Set while FilterClicked switches other buttons off, so their state changes don't rebuild the
    /// selection or raise onSelectedChanged partway through.
    /// </summary>
    bool consumeToggleEvents = false;

    string localizationKey;

    const string saveAscendingKey = "AscendingSaveKey";
    const string saveIgnoreNotificationKey = "IgnoreNotificationSaveKey";

    /// <summary>
    /// Static, so every instance shares these values and other code can read them without a
    /// reference.
    /// </summary>
    public static bool Ascending = true;
    public static bool IgnoreNotification = false;

    public bool Blocked
    {
        get;
        set;
    }

    void Awake ()
    {
        _container = GetComponent<iGUIElement>();
        // A missing key returns the default given here, so the first run sorts ascending and does
        // not ignore notifications.
        Ascending = PlayerPrefs.GetInt (saveAscendingKey, 1) == 1;
        IgnoreNotification = PlayerPrefs.GetInt (saveIgnoreNotificationKey, 0) == 1;
        header.onEdit += OnEditClicked;
        header.onDone += OnDoneClicked;

        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

        ascendingFilter.Init(UserText.AscendingSortKey, UserText.DescendingSortKey, Ascending);
        ascendingFilter.OnFilterChanged += acsend =>
        {
            Ascending = acsend;

            PlayerPrefs.SetInt (saveAscendingKey, Ascending ? 1 : 0);

            if (onSelectedChanged != null)
            {
                onSelectedChanged();
            }
        };

        // The "on" side of this filter means notifications first, so it starts from the inverse of
        // IgnoreNotification, and the handler inverts the value back before saving it.
        notificationFirstFilter.Init(UserText.NotificationFirstSortKey, UserText.IgnoreNotificationsSortKey, !IgnoreNotification);
        notificationFirstFilter.OnFilterChanged += notifFirst =>
        {
            IgnoreNotification = !notifFirst;

            PlayerPrefs.SetInt (saveIgnoreNotificationKey, IgnoreNotification ? 1 : 0);

            if (onSelectedChanged != null)
            {
                onSelectedChanged();
            }
        };
    }

    void OnDestroy ()
    {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
    }

    /// <summary>
    /// Applies the stored caption key again and relocalizes every button's label.
    /// </summary>
    void HandleOnLanguageWasChanged ()
    {
        SetCaptionKey(localizationKey);
        LocalizeBtns ();
    }

    void LocalizeBtns()
    {
        var localization = Singleton<LocalizationImpl>.Instance;

        foreach (var btn_data in control2data)
        {
            btn_data.Key.SetText(localization.Localize (btn_data.Value.nameStr), 232);    
        }
    }

    public List<IGotName> SelectedItems ()
    {
        return selectedFilters;
    }

    public void Reset ()
    {
    }

    public void ClearSelected ()
    {
    }

    public bool HasChanges ()
    {
        return false;
    }

    void OnEditClicked ()
    {
        if (onEdit != null)
        {
            onEdit ();
        }
    }

    void OnDoneClicked ()
    {
        if (onDone != null)
        {
            onDone();
        }
    }

    public void SetTextAnchor (iGUIElement elem, bool centerOnElement)
    {
    }

    public void ToggleTopBorder (bool enable)
    {
        topHeaderBorder.setEnabled(enable);
    }

    public static int CompareIGotName (IGotName x, IGotName y)
    {
        return x.nameStr.CompareTo(y.nameStr);
    }

    void Clear ()
    {
        toggleFilters.ForEach(a => {
            // Unparenting takes the button out of the hierarchy at once, because Destroy only
            // removes the object later in the frame.
            a.transform.parent = null;
            Destroy(a.gameObject);
        });
        toggleFilters.Clear();
        control2data.Clear();
    }

    public iGUIElement container
    {
        get{ return _container; }
    }

    public void SetCaptionKey (string key)
    {
        localizationKey = key;
        var localized = Singleton<LocalizationImpl>.Instance.Localize (localizationKey);
        headerName.label.text = localized;
    }

    public void Refresh (List<IGotName> toggleNames)
    {
        // First pass destroys buttons whose text matches no entry's nameStr and removes them from
        // both the list and the map.
        var toDelete = toggleFilters.Where(t => {
            return !toggleNames.Exists(newt => {
                return newt.nameStr == t.Text ();
            });
        }).ToList();
        toDelete.ForEach(a => {
            a.transform.parent = null;
            Destroy(a.gameObject);
            toggleFilters.Remove(a);
            control2data.Remove(a);
        });

        // Second pass walks the entries in order. An entry with no matching button gets a new
        // button named by index i, and a button found at another position is renamed to i. For
        // example, with entries [A, C] and buttons [A, B, C], the first pass drops B; C is then
        // found at index 1, which equals i, so it is not renamed.
        for (int i = 0; i < toggleNames.Count; i++)
        {
            var currentElement = toggleNames[i];
            var foundToggleIndex = toggleFilters.FindIndex(t => {
                return t.Text() == currentElement.nameStr;
            });

            ToggleStrokeButton btn = null;

            if (foundToggleIndex < 0)
            {
                var data = currentElement;
                var go = Instantiate(toggleFilterPrefab.gameObject) as GameObject;
                go.transform.parent = scrollView.transform;
                iGUIHelper.NameByOrder(go, i);
                btn = go.GetComponent<ToggleStrokeButton>();
                // Each loop iteration declares its own btn, so each handler refers to the button
                // created in that iteration.
                btn.onClick += () => {
                    FilterClicked(btn);
                };
                btn.stateChanged += state => {
                    HandleStateChanged ();
                };
                btn.SetText(data.nameStr, 232);
                btn.container.setWidth(256f);
                toggleFilters.Add(btn);
                control2data.Add(btn, data);
            }
            else if (foundToggleIndex != i)
            {
                btn = toggleFilters[foundToggleIndex];
                iGUIHelper.RenameByOrder(btn.container.gameObject, i);
            }
        }

        // After a refresh the first button is switched on when no button is on.
        if (toggleFilters.Any() && !toggleFilters.Any(t => t.IsOn()))
        {
            toggleFilters[0].Toggle(true);
        }

        // Labels are localized only after matching, and the scroll area is resized to the final
        // set of buttons.
        LocalizeBtns ();
        RefreshScroll();
    }

    void HandleStateChanged ()
    {
        if (consumeToggleEvents)
        {
            return;
        }

        // Rebuilds the selection from every button that is on, in the map's enumeration order, and
        // reports its size to the header.
        selectedFilters = control2data.Where(k2v => k2v.Key.IsOn()).ToList().ConvertAll (k2vl => k2vl.Value);
        header.SetSelectedCount(selectedFilters.Count);

        if (onSelectedChanged != null)
        {
            onSelectedChanged();
        }
    }

    void FilterClicked(ToggleStrokeButton filter)
    {
        // Clicking a button that is already on does nothing, so one button stays selected.
        // Otherwise the other buttons are switched off while events are suppressed, and the
        // clicked button is toggled after suppression ends.
        if (!filter.IsOn())
        {
            consumeToggleEvents = true;
            control2data.Keys.ToList().ForEach(e => {
                if (e.IsOn())
                {
                    e.Toggle(false);
                }
            });
            consumeToggleEvents = false;

            filter.Toggle();

            if (onUserClick != null)
            {
                onUserClick();
            }
        }
    }

    void RefreshScroll ()
    {
        // The height is the count of enabled buttons times 48; for example, 4 enabled buttons give
        // an area of 192.
        var visibles = toggleFilters.Where(f=>f.container.enabled).ToList().Count;
        scrollView.areaHeight = visibles * headerHeight; 
        scrollView.refreshRect();
    }

    public bool contentHidden = true;

    public void Open (float height, int order, System.Action onFinish)
    {
        // If the panel is already open, onFinish runs at once and nothing animates.
        if (!contentHidden)
        {
            if (onFinish != null)
            {
                onFinish();
            }
            return;
        }

        StopAnimation ();
        header.ToggleView(true);
        contentHidden = false;
        crop.setEnabled(true);
        sortOptionsContainer.setEnabled(true);
        // The panel slides up by order rows of 48 while it grows; for example, order 2 moves it to
        // y = -96.
        float y = order * headerHeight;
        anim = StartCoroutine(AnimateCropHeight(heightTo: height, yTo: -y, onFinish: onFinish));
    }

    public void Hide ()
    {
        if (contentHidden)
        {
            return;
        }

        StopAnimation ();
        header.ToggleView(false);
        // Crop and sort options are disabled only after the shrink finishes, so the content stays
        // visible while it collapses.
        Action onFinish = delegate {
            crop.setEnabled(false);
            sortOptionsContainer.setEnabled(false);
        };
        contentHidden = true;
        anim = StartCoroutine(AnimateCropHeight(heightTo: headerHeight, yTo: 0f, onFinish: onFinish));
    }

    Coroutine anim;

    /// <summary>
    /// Called before each new animation, so two coroutines never drive the same rect at once.
    /// </summary>
    void StopAnimation ()
    {
        if (anim != null)
        {
            StopCoroutine(anim);
            anim = null;
        }
    }

    IEnumerator AnimateCropHeight (float heightTo, float yTo, System.Action onFinish = null)
    {
        // The animation starts from the current rect, so an interrupted animation carries on
        // smoothly from where it stopped.
        var yFrom = container.positionAndSize.y;
        var heightFrom = container.positionAndSize.height;

        float time = .3f;
        float timeLeft = time;
        while (timeLeft >= 0f)
        {
            // The fraction 1 - timeLeft / time rises from 0 towards 1; for example, after 0.15 s
            // both values are halfway.
            SetHeight(Mathf.Lerp(heightFrom, heightTo, 1 - timeLeft / time), Mathf.Lerp(yFrom, yTo, 1 - timeLeft / time));
            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }
        // The loop ends once timeLeft falls below zero, so this snaps the rect to the exact
        // targets.
        SetHeight(heightTo, yTo);

        // Cleared before onFinish runs, so a callback that calls Open or Hide doesn't stop a
        // coroutine that has already ended.
        anim = null;

        if (onFinish != null)
        {
            onFinish();
        }
    }

    void SetHeight (float h, float y)
    {    
        container.positionAndSize.y = y;
        container.positionAndSize.height = h;
        // The element's container recomputes the rect so the new y and height take effect.
        container.container.refreshRect();
    }
}
