/*
 * Text variant of the radio item. It keeps a serialized title and pushes it into a required
 * TextButtonToggle5 on every repaint. Awake and OnValidate fill an empty title from the toggle's
 * own text, so the prefab's label acts as the default. Assigning a different Title requests a
 * repaint.
 */
namespace ui5
{
    using UnityEngine;

    [RequireComponent(typeof(TextButtonToggle5))]
    public class RadioGroupTextItem5 : RadioGroupItem5
    {
        private TextButtonToggle5 textHolder;

        [SerializeField]
        private string _title;

        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                if (this._title == value)
                {
                    return;
                }

                this._title = value;
                this.FireRepaintRequest();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            this.textHolder = this.holder as TextButtonToggle5;

            // Goes through the setter, so a filled-in title also requests a repaint.
            if (string.IsNullOrEmpty(this.Title))
            {
                this.Title = this.textHolder.Title;
            }
        }

        protected override void Repaint()
        {
            base.Repaint();
            this.textHolder.Title = this.Title;
        }

        /// <summary>
        /// Runs on inspector edits and writes _title directly, not through Title, so it requests no
        /// repaint.
        /// </summary>
        private void OnValidate()
        {
            var holder = this.GetComponent<TextButtonToggle5>();
            if (string.IsNullOrEmpty(this._title))
            {
                this._title = holder.Title;
            }
        }
    }
}
