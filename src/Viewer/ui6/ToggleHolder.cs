/*
 * Two holders, one for toggles and one for selections, that each keep at most one current item
 * switched on. Set switches the old item off before switching the new one on. It returns false
 * with no calls when the same reference is passed, and accepts null to leave nothing current.
 */
namespace ui6 {

    public class ToggleHolder<T> where T : class, ITogglable {
        public T current { get; private set; }


        public bool Set(T next) {
            if (current == next) {
                return false;
            }

            if (current != null) {
                current.Toggle(false);
            }

            current = next;

            if (current != null) {
                current.Toggle(true);
            }

            return true;
        }
    }

    public class SelectionHolder<T> where T : class, ISelectable {
        public T current { get; private set; }


        public bool Set(T next) {
            if (current == next) {
                return false;
            }

            if (current != null) {
                current.Select(false);
            }

            current = next;

            if (current != null) {
                current.Select(true);
            }

            return true;
        }
    }
}
