/*
 * Filter request over gallery element models that carries an array of model ids. IsActive is true
 * only while that array is non-null and non-empty. Assigning IdsThatShouldPassFilter raises
 * OnFilterValueChanged only when a different array reference is set, so reassigning the same
 * array, even after editing its contents, raises nothing.
 */
namespace ui.screens.gallery.mvc
{
    using System;
    using aux;
    using ralveto;

    /// <summary>
    /// Filter request holding the ids of models that should pass the filter.
    /// </summary>
    public sealed class SheetModelByIdRequest : FilterRequest<GalleryElementModel>
    {
        public SheetModelByIdRequest()
        {}

        public bool IsActive 
        { 
            get
            {
                return _idsThatShouldPassFilter != null && _idsThatShouldPassFilter.Length > 0;
            }
        }

        public int OrderID { get; set; }

        public event Action OnFilterValueChanged;

        public bool MatchFilter(GalleryElementModel model)
        {
            return true;
        }

        private string[] _idsThatShouldPassFilter;

        public string[] IdsThatShouldPassFilter 
        { 
            get
            {
                return _idsThatShouldPassFilter;
            }
            set
            {
                if (_idsThatShouldPassFilter == value)
                {
                    return;
                }

                _idsThatShouldPassFilter = value;

                if (this.OnFilterValueChanged != null)
                {
                    this.OnFilterValueChanged();
                }
            }
        }
    }
}
