using System;

namespace ui.screens.gallery.mvc
{
    /// <summary>
    /// A model of a gallery element (a document, a picture, a video track): it tells its views what
    /// changed (its picture, its data, its selection) and does its action when activated.
    /// </summary>
    public abstract class GalleryElementModel
    {
        [Flags]
        public enum ChangesEnum
        {
            None = 0,
            VisualState = 1,
            Data = 2,
            Selection = 4,
        }

        public event Action<GalleryElementModel, ChangesEnum> OnDataChanged;

        bool selected;

        public bool Selected
        {
            get { return selected; }
            set
            {
                if (selected == value)
                    return;
                selected = value;
                FierOnDataChanged(ChangesEnum.Selection);
            }
        }

        protected void FierOnDataChanged(ChangesEnum changes)
        {
            if (OnDataChanged != null)
                OnDataChanged(this, changes);
        }

        /// <summary>What activating the element does (open it).</summary>
        public virtual void Action()
        {
        }
    }
}
