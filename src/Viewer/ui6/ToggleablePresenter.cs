/*
 * Presenter for a clickable row that carries data, a fixed height and a toggled flag. Toggle
 * stores the flag and redraws through RefreshView. Clicks from the current view are relayed to the
 * presenter's OnClick, so listeners attach to the presenter, and the view hooks are added and
 * removed as a pair.
 */
namespace ui6 {

    public abstract class ToggleablePresenter<VIEW, DATA> : Presenter<VIEW>, ITogglable, IHasToggleState, IDrawableCustomHeight
        where VIEW : class, IClickable, IViewPrefab {

        public DATA data { get; protected set; }
        public bool IsToggled { get; private set; }

        public float height { get; private set; }


        public event System.Action OnClick;


        public ToggleablePresenter(DATA data, VIEW prefab, float height) : base(prefab) {
            this.data = data;
            this.height = height;
        }


        public void Toggle(bool state) {
            IsToggled = state;

            RefreshView();
        }

        protected override void SubscribeForView() {
            View.OnClick += View_OnClick;
        }

        protected override void UnsubscribeFromView() {
            View.OnClick -= View_OnClick;
        }

        private void View_OnClick() {
            OnClick?.Invoke();
        }
    }
}
