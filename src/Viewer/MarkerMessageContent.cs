/*
 * Composer for a marker message: a multiline text field with attachment rows stacked above it
 * inside a scroll view. AddAttach instantiates a MarkerMessageAttach from the prefab, names it
 * with a three-digit index, wires its edit and delete events and lays out the content again.
 * Deleting or clearing removes rows, optionally disposes their data, destroys them and renumbers
 * the rows that remain. RepositionContent computes the content height from the attachment count
 * and the measured text height, and keeps the scroll view's area and scroll position in step with
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.text;
using UnityEngine;
using static vim.Marker;

public class MarkerMessageContent : MonoBehaviour
{
    public enum eAttachType { PDF, PHOTO, IMG }

    public class Attach
    {
        public AttachmentComment attach;
        public eAttachType type;

        public Attach(AttachmentComment attach, eAttachType type)
        {
            this.attach = attach;
            this.type = type;
        }
    }

    [SerializeField]
    MarkerMessageAttach attachPrefab;
    [SerializeField]
    MultilineField text;
    [SerializeField]
    iGUIElement attachesContainer;
    [SerializeField]
    iGUIScrollView scroll;

    public List<MarkerMessageAttach> attaches { get; private set; }

    public event Action OnContentRepositioned;

    public event Action OnEnterPressed;
    public event Action<Attach> OnEditButtonPressed;

    void Awake()
    {
        attaches = new List<MarkerMessageAttach>();

        text.valueChangeCallback += OnMessageTextChanged;
        // Enter in the text field is forwarded as OnEnterPressed.
        text.enterKeyCallback += x =>
        {
            if (OnEnterPressed != null)
                OnEnterPressed();
        };
    }

    void Start()
    {
        // Scrolling turns passive whenever the observed message box reports it.
        IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;

        MainBottomToolbarExpanderer.Instance.OnValidateWasFired += UpdateLayout;
        UpdateLayout();
    }

    void HandleMessageBoxWithScroll(bool isPassive)
    {
        scroll.passive = isPassive;
    }

    void OnDestroy()
    {
        IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= HandleMessageBoxWithScroll;
    }

    void UpdateLayout()
    {
    }

    public bool isTextFocused()
    {
        return text.Focused;
    }

    public void SetFocusOnText()
    {
        text.focus();
    }

    public void UnfocusText()
    {
        text.unFocus();
    }

    /// <summary>
    /// Uses the list created in Awake, and returns focus to the text after adding the row.
    /// </summary>
    public void AddAttach(Attach attachEnvelope)
    {
        MarkerMessageAttach attach = CreateAttachObject(attachEnvelope);
        attaches.Add(attach);
        RepositionContent();
        SetFocusOnText();
    }

    MarkerMessageAttach CreateAttachObject(Attach attachEnvelope)
    {
        var item = GameObject.Instantiate(attachPrefab.gameObject);
        var attach = item.GetComponent<MarkerMessageAttach>();
        // The name prefix is the row's index, so the fourth attachment is named "003." followed by
        // the prefab name. RepositionAttaches relies on this four-character prefix.
        item.name = string.Format("{0:000}.{1}", attaches.Count, item.name);
        item.transform.parent = attachesContainer.transform;

        attach.Init(attachEnvelope);
        // Edit clicks forward the envelope to OnEditButtonPressed. Only IMG and PHOTO attachments
        // keep the edit button; PDF attachments have it disabled.
        attach.editClicked += () => { OnEditButtonPressed?.Invoke(attachEnvelope); };
        if(!CanEdit(attachEnvelope))
        {
            attach.DisableEditButton();
        }

        attach.deleteClicked += () => { OnAttachDeleteClicked(attach); };

        return attach;
    }

    private bool CanEdit(Attach attachEnvelope)
    {
        if (attachEnvelope.type == eAttachType.IMG || attachEnvelope.type == eAttachType.PHOTO)
        {
            return true;
        }
        return false;
    }

    public void SetText(string str)
    {
        if (str == null)
            str = string.Empty;

        text.Value = str;
    }

    public string GetText()
    {
        return text.Value;
    }

    public float areaHeight { get { return scroll.areaHeight; } }

    /// <summary>
    /// Removes rows from last to first so indices stay valid while the list shrinks. Per-row
    /// relayout is skipped, then the text is cleared and the content is laid out once. disposeData
    /// decides whether attachment data is released.
    /// </summary>
    public void Clear(bool disposeData)
    {
        for (int i = attaches.Count - 1; i >= 0; i--)
            RemoveAttachElement(attaches[i], disposeData, false);

        text.Value = string.Empty;

        Reposition();
    }

    /// <summary>
    /// Deleting from the row's own button always disposes the data and lays out the content again.
    /// </summary>
    void OnAttachDeleteClicked(MarkerMessageAttach attach)
    {
        RemoveAttachElement(attach, true, true);
    }

    /// <summary>
    /// A row not found in the list is only logged.
    /// </summary>
    void RemoveAttachElement(MarkerMessageAttach attach, bool dispose, bool reposition)
    {
        if (attaches.Remove(attach))
        {
            if (dispose)
                attach.Dispose();

            attach.transform.parent = null;
            GameObject.Destroy(attach.gameObject);

            if (reposition)
                Reposition();
        }
        else
        {
            Debug.LogError("attach not found");
        }
    }

    void Reposition()
    {
        RepositionAttaches();
        RepositionContent();
    }

    /// <summary>
    /// Rewrites each row's four-character index prefix with its current index. For example, after
    /// "000.x" is deleted, the row "001.y" becomes "000.y".
    /// </summary>
    void RepositionAttaches()
    {
        int s = "000.".Length;

        for (int i = 0; i < attaches.Count; i++)
        {
            string text = attaches[i].gameObject.name;
            attaches[i].gameObject.name = string.Format("{0:000}.{1}", i, text.Substring(s));
        }

        attachesContainer.refreshRect();
    }

    /// <summary>
    /// Lays out the content again only when the measured text height changes, not on every edit.
    /// </summary>
    void OnMessageTextChanged(TextControl text)
    {
        GUIContent guiContent = new GUIContent(text.Value);
        float height = text.Style.CalcHeight(guiContent, text.getAbsoluteRectNonScaled().width);

        if (lastTextHeight != height)
        {
            lastTextHeight = height;
            RepositionContent();
        }
    }

    float lastTextHeight = 0;

    /// <summary>
    /// Each attachment row takes 39 pixels and the text starts below them, with a height of its
    /// measured height plus 17. Two attachments and 20 pixels of text give 78 + 37 = 115. The
    /// scroll position moves by the change in area height, so growing from 100 to 115 scrolls down
    /// by 15.
    /// </summary>
    void RepositionContent()
    {
        float height = 0;
        float H = 0;

        if (attaches.Any())
        {
            H += attaches.Count * 39;
        }

        text.setY(H);
        height += H;

        GUIContent guiContent = new GUIContent(text.Value);
        float textHeight = text.Style.CalcHeight(guiContent, text.getAbsoluteRectNonScaled().width);

        textHeight += 17;
        text.setHeight(textHeight);
        height += textHeight;

        float diff = height - scroll.areaHeight;

        scroll.areaHeight = height;
        scroll.setVerticalScrollPosition(scroll.scrollPosition.y + diff);

        if (OnContentRepositioned != null)
            OnContentRepositioned();
    }

}
