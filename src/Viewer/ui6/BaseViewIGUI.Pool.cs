using UnityEngine;

namespace ui6
{
    /// <summary>Pooling of list row views: rows are spawned from the prefab's pool and recycled into it.</summary>
    public abstract partial class BaseViewIGUI
    {
        /// <summary>The game object of the view (of the prefab, when called on the prefab).</summary>
        public GameObject GAME_OBJ { get { return gameObject; } }

        /// <summary>Called before the view goes back to the pool; views reset their state here.</summary>
        public virtual void BeforeRelease()
        {
        }

        /// <summary>Puts the view back into its pool.</summary>
        public void CallRecycle()
        {
            gameObject.Recycle();
        }
    }
}
