using UnityEngine;

namespace ui6
{
    /// <summary>A view made from a prefab: the presenter copies it into a list and places it.</summary>
    public interface IViewPrefab
    {
        GameObject gameObject { get; }
        Transform transform { get; }
        void SetPosition(float x, float y);
    }

    /// <summary>A list row that is drawn only while on screen and knows its own height.</summary>
    public interface IDrawableCustomHeight : IDrawable, IHasHeight
    {
    }

    /// <summary>
    /// Presents data in a view copied from a prefab. The view exists only between Create and Release
    /// (a long list keeps views only for the rows on screen); on creation the presenter subscribes to it
    /// and refreshes it, and on release it unsubscribes and destroys it.
    /// </summary>
    public abstract class Presenter<V> : IDrawable where V : class, IViewPrefab
    {
        private readonly V prefab;

        protected V View { get; private set; }

        public bool isFiltered { get; set; }

        public bool IsViewExist { get { return View != null; } }

        protected Presenter(V prefab)
        {
            this.prefab = prefab;
        }

        public void Create(Transform parent)
        {
            if (View != null || prefab == null)
                return;
            var copy = Object.Instantiate(prefab.gameObject, parent);
            copy.SetActive(true);
            View = copy.GetComponent(prefab.GetType()) as V;
            if (View == null)
                return;
            SubscribeForView();
            RefreshView();
        }

        public void SetPosition(float x, float y)
        {
            if (View != null)
                View.SetPosition(x, y);
        }

        public void Release()
        {
            if (View == null)
                return;
            UnsubscribeFromView();
            Object.Destroy(View.gameObject);
            View = null;
        }

        protected abstract void SubscribeForView();

        protected abstract void UnsubscribeFromView();

        protected abstract void RefreshView();
    }
}
