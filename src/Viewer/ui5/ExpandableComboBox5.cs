using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// A uGUI combo box: a button showing the selected item's title that unfolds the list of items (a
    /// radio group); a click on an item selects it and folds the list, as does a second click on the
    /// button.
    /// </summary>
    public class ExpandableComboBox5 : MonoBehaviour
    {
        [SerializeField] private RadioGroupBase5 items = null;
        [SerializeField] private Button expandButton = null;
        [SerializeField] private Text captionElement = null;
        [SerializeField] private GameObject listHolder = null;

        private bool expanded;

        public RadioGroupBase5 Items { get { return items; } }

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                expanded = value;
                if (listHolder != null)
                    listHolder.SetActive(expanded);
            }
        }

        private void Awake()
        {
            if (expandButton != null)
                expandButton.onClick.AddListener(() => Expanded = !Expanded);
            if (items != null)
            {
                items.OnItemWasClicked += id =>
                {
                    items.SelectedItemId = id;
                    Expanded = false;
                };
                items.OnSelectedItemWasChanged += RefreshCaption;
            }
            Expanded = false;
        }

        private void Start()
        {
            RefreshCaption();
        }

        private void RefreshCaption()
        {
            if (captionElement == null || items == null)
                return;
            var model = items.FindModel(items.SelectedItemId) as INamed;
            captionElement.text = model != null ? model.Title : string.Empty;
        }
    }
}
