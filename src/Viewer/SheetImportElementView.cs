/*
 * Each import row view takes a model through Refresh and fills its labels, toggles, input fields
 * and name list from it. Button clicks are passed on through parameterless events. Text edits and
 * picks from the name list are written straight back into the model's editing fields. Refresh must
 * run before any edit callback or Update, since they all read the stored model. The list builder
 * pairs the model type with the row view type. The naming picker holds one of three naming modes,
 * shows it on its buttons and label, saves it in PlayerPrefs and raises a change event unless told
 * to stay silent.
 */
using System;
using System.IO;
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ui5;
using Action = System.Action;

public class SheetImportElementView : MonoBehaviour, IView5
{
    [SerializeField] private RectTransform rect;
    [SerializeField] private ui5.Toggle5 toggleErrorPanel;
    [SerializeField] private ui5.Toggle5 toggleEditMode;
    [SerializeField] private Text nameText;
    [SerializeField] private Text importErrorText;
    [SerializeField] private Text stickText;
    [SerializeField] private Text descText;
    [SerializeField] private InputField nameInputField;
    [SerializeField] private InputField descInputField;
    [SerializeField] private Button startEditBtn;
    [SerializeField] private Button confirmEditBtn;
    [SerializeField] private Button cancelEditBtn;
    [SerializeField] private ListSelectName selectNameScroll;

    [SerializeField] private ui5.Toggle5 toggleExclude;
    [SerializeField] private Button excludeBtn;
    [SerializeField] private Button includeBtn;
    [SerializeField] private Image regognitionImg;
    [SerializeField] private Text nameText2;
    [SerializeField] private Button importedImgBtn;
    [SerializeField] private Image importedImg;
    [SerializeField] private Button rotateBtn;
    [SerializeField] private ui5.Toggle5 selectedNewToggle;

    [SerializeField]
    private ui5.ToggleActive5 wouldRemove3dOverlayWarningContainer;

    [SerializeField] private Button wouldRemove3dOverlayWarningButton;

    [SerializeField] private ui5.Toggle5 toggleEmptyConnection;
    [SerializeField] private ui5.ColorToggle5 greyBackgroundToggle;
    [SerializeField] private UIDocumentPreview oldImg;
    [SerializeField] private Text replaceText;
    [SerializeField] private Button oldImgBtn;
    [SerializeField] private Button disconnectBtn;
    [SerializeField] private Button changeConnectionBtn;
    [SerializeField] private ui5.Toggle5 selectedOldToggle;
    [SerializeField] private Image triangleTo;
    [SerializeField] private Button connectBtn;

    public bool reparentOnRecycle => true;
    private SheetImportElementModel model;

    /// <summary>
    /// Each event starts with an empty handler, so the button listeners in Awake can invoke it
    /// without a null check.
    /// </summary>
    public event Action OnEdit = () => { };
    public event Action OnEditCancel = () => { };
    public event Action OnEditConfirm = () => { };
    public event Action OnConnectClicked = () => { };
    public event Action OnDisconnectClicked = () => { };
    public event Action OnExcludeClicked = () => { };
    public event Action OnIncludeClicked = () => { };
    public event Action OnImportedDocClicked = () => { };
    public event Action OnOldDocClicked = () => { };
    public event Action OnRotateClicked = () => { };

    /// <summary>
    /// Puts back the empty handlers and drops every subscriber, so a reused view does not call the
    /// handlers of the row it showed before.
    /// </summary>
    public void ResetEvents()
    {
        OnEdit = () => { };
        OnEditCancel = () => { };
        OnEditConfirm = () => { };
        OnConnectClicked = () => { };
        OnDisconnectClicked = () => { };

        OnExcludeClicked = () => { };
        OnIncludeClicked = () => { };
        OnImportedDocClicked = () => { };
        OnOldDocClicked = () => { };
        OnRotateClicked = () => { };
    }

    private void Awake()
    {
        startEditBtn.onClick.AddListener(() => { OnEdit(); });
        cancelEditBtn.onClick.AddListener(() => { OnEditCancel(); });
        confirmEditBtn.onClick.AddListener(() => { OnEditConfirm(); });

        connectBtn.onClick.AddListener(() => { OnConnectClicked(); });
        // The connect and change-connection buttons raise the same event. Refresh shows connect
        // only for a row that is not excluded when sheets exist, and shows change-connection only
        // for an excluded row.
        changeConnectionBtn.onClick.AddListener(() => { OnConnectClicked(); });

        disconnectBtn.onClick.AddListener(() => { OnDisconnectClicked(); });

        excludeBtn.onClick.AddListener(() => { OnExcludeClicked(); });
        includeBtn.onClick.AddListener(() => { OnIncludeClicked(); });

        oldImgBtn.onClick.AddListener(() => { OnOldDocClicked(); });
        importedImgBtn.onClick.AddListener(() => { OnImportedDocClicked(); });
        rotateBtn.onClick.AddListener(() => { OnRotateClicked(); });

        // Typing updates the model at once, so the edited text is held in model.editingName and
        // model.editingDescription as well as in the fields.
        nameInputField.onValueChanged.AddListener(NameVauleChange);
        descInputField.onValueChanged.AddListener(DescValueChange);
        wouldRemove3dOverlayWarningButton.onClick.AddListener(ShowOverlaysWarning);

        // The list is initialised before its selection event is subscribed to.
        selectNameScroll.Init();
        selectNameScroll.OnSelected += HandleNameSelected;
    }

    /// <summary>
    /// Picking a wrapped existing sheet copies both its name and its description into the fields
    /// and the model. Any other pick copies only its name and leaves the description unchanged. A
    /// wrapper whose sheet is null changes nothing.
    /// </summary>
    private void HandleNameSelected(IGotName name)
    {
        var sheetWrapper = name as SheetFilterWarapper;

        if (sheetWrapper != null)
        {
            var doc = sheetWrapper.sheet;

            if (doc != null)
            {
                nameInputField.text = doc.Name();
                model.editingName = nameInputField.text;

                descInputField.text = doc.GetDescription();
                model.editingDescription = descInputField.text;
            }
        }
        else
        {
            nameInputField.text = name.nameStr;
            model.editingName = name.nameStr;
        }
    }

    private void NameVauleChange(string name)
    {
        model.editingName = name;
    }

    private void DescValueChange(string desc)
    {
        model.editingDescription = desc;
    }

    /// <summary>
    /// Places the row y units below its anchor, with x fixed at 0; for example, y = 120 gives
    /// anchoredPosition (0, -120).
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(SheetImportElementModel _model)
    {
        model = _model;

        // A failed stub shows only the error panel with the file name. The method returns before
        // reaching the other widgets, so they keep their earlier values.
        toggleErrorPanel.SetState(model.isFailedDocumentStub);
        if (model.isFailedDocumentStub)
        {
            importErrorText.text = string.Format(UserText.InvalidDocument, Path.GetFileName(model.filePath));
            return;
        }

        nameText.text = model.sheetName;
        // The sticker label appears only when the description is not empty, and a null description
        // is shown as empty text.
        stickText.gameObject.SetActive(!string.IsNullOrEmpty(model.description));
        descText.text = model.description ?? string.Empty;

        toggleEditMode.SetState(model.isEditing);
        nameInputField.text = model.editingName;
        descInputField.text = model.editingDescription;
        RefreshNameScroll();

        wouldRemove3dOverlayWarningContainer.SetState(model.connectionWouldRemove3DOverlays);

        nameText2.text = model.pagedDocName;
        selectedNewToggle.SetState(model.selectedNew);
        selectedOldToggle.SetState(model.selectedOld);

        // A null doc2Replace means the row has no connection: the empty-connection state is on,
        // the arrow is hidden and the old preview is cleared.
        var doc = model.doc2Replace;
        toggleEmptyConnection.SetState(doc == null);
        triangleTo.gameObject.SetActive(doc != null);
        if (doc != null)
        {
            replaceText.text = doc.GetFullNameWithRevision();
            oldImg.Refresh(doc);
        }

        else
        {
            oldImg.Clear();
        }

        // An excluded row is greyed, and its edit, rotate and disconnect buttons are hidden. Of
        // the connection buttons, only change-connection stays visible.
        greyBackgroundToggle.SetState(model.isExcluded);
        toggleExclude.SetState(model.isExcluded);

        startEditBtn.gameObject.SetActive(!model.isExcluded);
        rotateBtn.gameObject.SetActive(!model.isExcluded);
        disconnectBtn.gameObject.SetActive(!model.isExcluded);
        changeConnectionBtn.gameObject.SetActive(model.isExcluded);

        // Connect needs at least one sheet from SheetsHelper and a row that is not excluded.
        var sheets = SheetsHelper.GetSheets();
        var hasSheets = sheets.Count > 0;
        connectBtn.gameObject.SetActive(hasSheets && !model.isExcluded);
    }

    private void ShowOverlaysWarning()
    {
        // For example, sheetName "A1" with description "Plan" gives "A1-Plan". A null sheet name
        // starts as empty text.
        string sheetName = model.sheetName ?? "";
        if (!string.IsNullOrEmpty(model.description))
        {
            sheetName += $"-{model.description}";
        }

        string message = string.Format(UserText.SheetOverlaysWillBeLostFormat, sheetName);
        MessageBoxPopup.Instance.ShowWarning(message);
    }

    private void Update()
    {
        // While the left mouse button is held, the list's visibility is left as it is. A press
        // that moves focus away from the name field therefore does not hide the list until the
        // button is released.
        if (!Input.GetMouseButton(0))
        {
            selectNameScroll.gameObject.SetActive(model.isEditing && nameInputField.isFocused);
        }
    }

    public void UpdateThumbnailTexture(Sprite img)
    {
        importedImg.sprite = img;
    }

    public void UpdateStampTexture(Sprite img)
    {
        regognitionImg.sprite = img;
    }

    /// <summary>
    /// The list is visible only while editing with the name field focused. While editing, it is
    /// filled with wrapped existing sheets; otherwise it is cleared.
    /// </summary>
    private void RefreshNameScroll()
    {
        selectNameScroll.gameObject.SetActive(model.isEditing && nameInputField.isFocused);
        selectNameScroll.IsActive = model.isEditing;
        if (model.isEditing)
        {
            var namesEntities = model.existingSheets.ConvertAll(m => (IGotName)new SheetFilterWarapper(m));
            selectNameScroll.Refresh(namesEntities);
            return;
        }

        selectNameScroll.Clear();
    }

    /// <summary>
    /// Clears both sprites, so a view that is used again does not show the previous row's images.
    /// </summary>
    public void BeforeRelease()
    {
        UpdateThumbnailTexture(null);
        UpdateStampTexture(null);
    }
}

/// <summary>
/// The class body is empty, so all list behaviour comes from the generic base.
/// </summary>
public class SheetImportListBuilder : ReusableItemController5<SheetImportElementModel, SheetImportElementView>
{
}

public class SheetNamingPicker : MonoBehaviour
{
    /// <summary>
    /// Indexed by (int)eNaming, so the order must match the enum values 0, 1 and 2.
    /// </summary>
    private readonly string[] labels = new string[]
    {
        UserText.SheetNamingPageLableKey,
        UserText.SheetNamingDefaultKey,
        UserText.SheetNamingFilenameKey,
    };

    public event Action OnNamingChanged;
    public eNaming NamingValue { get; private set; }

    /// <summary>
    /// SheetName is another name for PageLabel, since both are 0, and it shares label index 0 and
    /// the page-label button.
    /// </summary>
    public enum eNaming
    {
        PageLabel = 0,
        SheetName = PageLabel,
        Default = 1,
        Filename = 2,
    }


    [SerializeField] private ui5.TextButton5 selectedNaming;
    [SerializeField] private ui5.TextButtonToggle5 filenameBtn;
    [SerializeField] private ui5.TextButtonToggle5 pagelabelBtn;
    [SerializeField] private ui5.TextButtonToggle5 defaultBtn;

    private const string keySheetFilenaming = "keySheetFilenaming";

    public void Init()
    {
        filenameBtn.clickCallback += Filenaming_clickCallback;
        pagelabelBtn.clickCallback += Pagelabel_clickCallback;
        defaultBtn.clickCallback += Default_clickCallback;

        // When nothing is stored, the default is Default (1). Init applies the stored value
        // without raising the event, but writes it back to PlayerPrefs.
        var value = (eNaming)PlayerPrefs.GetInt(keySheetFilenaming, (int)eNaming.Default);
        ToggleNaming(value, true, true);
    }

    /// <summary>
    /// Applies a mode without raising OnNamingChanged and without overwriting the stored
    /// preference.
    /// </summary>
    public void SetValueSilentNotSaveInPrefs(eNaming value)
    {
        ToggleNaming(value, true, false);
    }
    
    /// <summary>
    /// Clicking the mode that is already selected does nothing, so no save happens and no event is
    /// raised.
    /// </summary>
    private void Filenaming_clickCallback()
    {
        if (NamingValue != eNaming.Filename)
            ToggleNaming(eNaming.Filename);
    }

    private void Pagelabel_clickCallback()
    {
        if (NamingValue != eNaming.PageLabel)
            ToggleNaming(eNaming.PageLabel);
    }
    
    private void Default_clickCallback()
    {
        if (NamingValue != eNaming.Default)
            ToggleNaming(eNaming.Default);
    }

    /// <summary>
    /// The event is raised last, so listeners read the new NamingValue, and the buttons and label
    /// have already been updated.
    /// </summary>
    private void ToggleNaming(eNaming value, bool silent = false, bool saveInPrefs = true)
    {
        NamingValue = value;
        if (saveInPrefs)
        {
            PlayerPrefs.SetInt(keySheetFilenaming, (int)NamingValue);
        }

        filenameBtn.SetState(NamingValue == eNaming.Filename);
        pagelabelBtn.SetState(NamingValue == eNaming.PageLabel);
        defaultBtn.SetState(NamingValue == eNaming.Default);
        // For example, Filename (2) selects labels[2], the filename key.
        selectedNaming.text = labels[(int)NamingValue];
        if (!silent)
        {
            OnNamingChanged?.Invoke();
        }
    }
}
