/*
 * Unity row view for one importer-associated file. It shows the source file name and importer name
 * in two Text fields, switches the two buttons on or off, and places itself vertically by anchored
 * position. Awake forwards button clicks to the view's own events, which the model fills.
 * ResetEvents empties those events so a new owner can subscribe without inheriting old handlers.
 * The serialized Text and Button references must be assigned in the Inspector, because Awake and
 * the Repaint overloads use them directly.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class ImporterAssociatedFileView : MonoBehaviour, IView5
    {
        [SerializeField]
        private Text sourceFileName;
        
        [SerializeField]
        private Text importerName;
        
        [SerializeField]
        private Button changeImporterSettingsButton;
        
        [SerializeField]
        private Button removeButton;
        
        private RectTransform rectTransform;

        private void Awake()
        {
            // RequireComponent guarantees the cast yields a RectTransform, which Repaint(float)
            // depends on.
            rectTransform = transform as RectTransform;

            changeImporterSettingsButton.onClick.AddListener(FierOnChangeImporterSettings);
            removeButton.onClick.AddListener(FierOnRemoveAssociation);
        }

        #region Events

        public event Action OnChangeImporterSettings;
        public event Action OnRemoveAssociation;
        
        // Если объявить это свойство, то View можно будет открепить от model
        public bool reparentOnRecycle { get { return true; } }

        /// <summary>
        /// Runs from the button listener. With no subscriber the click does nothing.
        /// </summary>
        public void FierOnChangeImporterSettings()
        {
            if (OnChangeImporterSettings != null)
            {
                OnChangeImporterSettings();
            }
        }
        
        public void FierOnRemoveAssociation()
        {
            if (OnRemoveAssociation != null)
            {
                OnRemoveAssociation();
            }
        }

        public void ResetEvents()
        {
            OnChangeImporterSettings = null;
            OnRemoveAssociation = null;
        }

        #endregion


        #region IView5

        public void Repaint(float y)
        {
            // Rows stack downward, with x always 0. For example, a y of 40 places the row at
            // anchored position (0, -40).
            rectTransform.anchoredPosition = new Vector2(0, -y);
        }

        public void Repaint(string fileName, string importerName)
        {
            this.sourceFileName.text = fileName;
            this.importerName.text = importerName;
        }

        public void Repaint(bool isEditable, bool isRemovable)
        {
            changeImporterSettingsButton.interactable = isEditable;
            removeButton.interactable = isRemovable;
        }

        #endregion
        
    }
}
