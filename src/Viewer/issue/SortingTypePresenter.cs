/*
 * Shows one sorting type as a toggle button. The caption is localized from the wrapper's key on
 * construction and again on a language change, and RefreshView pushes the toggled state and
 * caption into the view when one exists. SortingTypeWrapper pairs that key with its SortingType.
 */
using ui6;
using aux;
using Daltalia.Localization;

namespace issue
{
    namespace sorting
    {
        public class SortingTypePresenter : ToggleablePresenter<ToggleStrokeButton, SortingTypeWrapper>
        {
            /// <summary>
            /// Cached so pickers can sort presenters by it without localizing again.
            /// </summary>
            public string LocalizedText { get; private set; }

            public SortingTypePresenter(SortingTypeWrapper data, ToggleStrokeButton prefab, float height)
                : base(data, prefab, height)
            {
                RefreshLocalizedText();
            }

            protected override void RefreshView()
            {
                // Without a view nothing is drawn; LocalizedText is still updated by
                // HandleLanguageChanged.
                if (IsViewExist)
                {
                    View.Toggle(IsToggled);
                    View.SetText(LocalizedText, 232);
                }
            }

            public void HandleLanguageChanged()
            {
                RefreshLocalizedText();
                RefreshView();
            }

            private void RefreshLocalizedText()
            {
                var localizator = Singleton<LocalizationImpl>.Instance;
                LocalizedText = localizator.Localize(data.localizationKey);
            }
        }

        public class SortingTypeWrapper
        {
            public string localizationKey { get; private set; }
            public SortingType sortingType { get; private set; }

            public SortingTypeWrapper(string localizationKey, SortingType sortingType)
            {
                this.localizationKey = localizationKey;
                this.sortingType = sortingType;
            }
        }
    }
}
