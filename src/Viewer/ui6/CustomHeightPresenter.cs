/*
 * Base presenter whose view height is fixed at construction and exposed through
 * IDrawableCustomHeight.
 */
namespace ui6 {

    public abstract class CustomHeightPresenter<V> : Presenter<V>, IDrawableCustomHeight where V : class, IViewPrefab {
        public float height { get; private set; }


        protected CustomHeightPresenter(V prefab, float height) : base(prefab) {
            this.height = height;
        }
    }
}
