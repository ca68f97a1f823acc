using System;
using iGUI;
using UnityEngine;

/// <summary>
/// The attach menu of an issue's chat: the attach button opens a menu of files, photo (webcam),
/// 360 photo and documents of the connected services; the photo item needs a camera, the documents
/// item a connected document service. Picking an item closes the menu and raises its event.
/// </summary>
public class AttachmentsMenuController : MonoBehaviour
{
    [SerializeField] private iGUIElement attachButton;
    [SerializeField] private iGUIElement menu;
    [SerializeField] private iGUIElement filesItem;
    [SerializeField] private iGUIElement photoItem;
    [SerializeField] private iGUIElement photo360Item;
    [SerializeField] private iGUIElement docsItem;

    public event Action OnFilesClicked;
    public event Action OnPhotoClicked;
    public event Action OnPhoto360Clicked;
    public event Action OnDocsClicked;

    private bool initialized;

    public bool IsMenuOpen { get { return menu != null && menu.enabled; } }

    /// <summary>Subscribes the items (once) and follows what is available.</summary>
    public void Initialize()
    {
        if (initialized)
            return;
        initialized = true;
        Subscribe(attachButton, () => SetMenuOpen(!IsMenuOpen));
        Subscribe(filesItem, () => Pick(OnFilesClicked));
        Subscribe(photoItem, () => Pick(OnPhotoClicked));
        Subscribe(photo360Item, () => Pick(OnPhoto360Clicked));
        Subscribe(docsItem, () => Pick(OnDocsClicked));
        GlobalObservers.HasCamera.OnChanged += hasCamera => RefreshItems();
        SetMenuOpen(false);
    }

    private static void Subscribe(iGUIElement element, Action action)
    {
        if (element != null)
            element.clickCallback += e => action();
    }

    public void SetMenuOpen(bool open)
    {
        if (open)
            RefreshItems();
        if (menu != null)
            menu.setEnabled(open);
    }

    /// <summary>Items the user cannot use now are hidden.</summary>
    public void RefreshItems()
    {
        if (photoItem != null)
            photoItem.setEnabled(GlobalObservers.HasCamera.Value);
        if (docsItem != null)
            docsItem.setEnabled(ZenrovexHelper.CDEs.Count > 0);
    }

    private void Pick(Action handler)
    {
        SetMenuOpen(false);
        if (handler != null)
            handler();
    }
}
