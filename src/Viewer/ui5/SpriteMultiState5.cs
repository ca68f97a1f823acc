/*
 * Shows the sprite at index State of the MultiState5 on the required Image. OnValidate refreshes
 * it in the editor and fetches the Image first, because Awake may not have run yet.
 */
namespace ui5
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    [RequireComponent(typeof(Image))]
    public sealed class SpriteMultiState5 : MultiState5
    {
        private Image image;

        [SerializeField]
        private List<Sprite> sprites;

        protected override void Awake()
        {
            base.Awake();
            this.image = this.GetComponent<Image>();
        }

        protected override void OnValidate()
        {
            base.OnValidate();

            if (this.image == null)
            {
                this.image = this.GetComponent<Image>();
            }

            this.RefreshView();
        }

        protected override void RefreshView()
        {
            if (this.image == null)
            {
                return;
            }

            // A State outside the list leaves the current sprite in place: with three sprites,
            // states 0 to 2 map to them, while 3 or -1 change nothing.
            if (this.State >= 0 && this.State < this.sprites.Count)
            {
                this.image.sprite = this.sprites[this.State];
            }
        }
    }
}
