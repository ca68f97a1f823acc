/*
 * Copies a color scheme onto the required Selectable's ColorBlock. The normal color comes from the
 * scheme's normal background, highlighted and pressed both come from its hover color, and disabled
 * comes from its passive color. It applies at Start and on every inspector edit; a colorScheme key
 * missing from colorSchemes leaves the colors unchanged.
 */
namespace ui5
{
    using ui;
    using UnityEngine;
    using UnityEngine.UI;

    [RequireComponent(typeof(Selectable))]
    public sealed class SelectableSchemeController : SchemeControllerBase
    {
        private Selectable holder;

        private void Awake()
        {
            this.Initialize();
        }

        private void Start()
        {
            this.UpdateScheme();
        }

        private void Initialize()
        {
            this.holder = this.GetComponent<Selectable>();
        }

        private void OnValidate()
        {
            // OnValidate can run in the editor before Awake, so the Selectable is fetched here
            // when it is still missing.
            if (this.holder == null)
            {
                this.Initialize();
            }

            this.UpdateScheme();
        }

        private void UpdateScheme()
        {
            if (this.holder == null)
            {
                return;
            }

            ColorSchemeData schemeData;
            if (colorSchemes.TryGetValue(this.colorScheme, out schemeData))
            {
                // ColorBlock is a struct, so the edited copy has to be assigned back to colors for
                // the change to apply.
                var colors = this.holder.colors;
                colors.normalColor = schemeData.background.normalColor;
                colors.highlightedColor = schemeData.background.hoverColor;
                colors.pressedColor = schemeData.background.hoverColor;
                colors.disabledColor = schemeData.background.passiveColor;
                this.holder.colors = colors;
            }
        }
    }
}
