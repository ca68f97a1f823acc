/*
 * Wraps an access-role header and adds an editable display name. Id, Name and IsAssignable come
 * from the header and fall back to 0, empty or false without one. ModifieredName holds the edited
 * name. IsChanged compares it with the header's name, Revert restores that name, and ApplyChanges
 * returns a process set to an Ok result. Setting ModifieredName raises OnWasChanged even when the
 * value is unchanged.
 */
using amazon.lib;
using aux;
using UnityEngine;

namespace project.settings {
    /// <summary>
    /// Right level descriptor. Access role header with modifiered name
    /// </summary>
    public class RightLevelDescriptor : IRightLevelDescriptor {
        private string name;
        public int Id => ed?.Id ?? 0;
        public string Name => ed?.Name ?? string.Empty;
        public bool IsAssignable => ed?.IsAssignable()??false;
        public string ModifieredName { get => name; set { name = value; checkChanged(); } }

        /// <summary>
        /// Requires the other object to be a RightLevelDescriptor that matches Id, Name and
        /// ModifieredName. Two descriptors without headers but with the same name compare equal,
        /// since both give Id 0 and an empty Name.
        /// </summary>
        public bool Equals(IRightLevelDescriptor other) {
            if(ReferenceEquals(this, other)) return true;
            if(!(other is RightLevelDescriptor)) return false;
            if(this.Id != other.Id) return false;
            if(this.Name != other.Name) return false;
            if(this.ModifieredName != other.ModifieredName) return false;

            return true;
        }

        #region IChangable implementation       

        public threading.IAsyncProcess ApplyChanges() {
            return new AsyncProcessRight().setResult(ResultInfo.Ok);
        }

        public void Revert() {
            if(!IsChanged)
                return;

            name = ed.Name;
            onWasChanged();
        }

        public event System.Action OnWasChanged;
        void onWasChanged() {
            OnWasChanged?.Invoke();
        }

        void checkChanged() {
            onWasChanged();
        }

        #endregion IChangable implementation

        /// <summary>
        /// Without a header, IsChanged is always false, so Revert does nothing.
        /// </summary>
        public RightLevelDescriptor(string Name) {
            name = Name;
        }

        public RightLevelDescriptor(amazon.lib.RevisionControl.EdAccessRoleHeader ed) {
            this.ed = ed;
            name = ed.Name;
        }

        public amazon.lib.RevisionControl.EdAccessRoleHeader ed { get; private set; }
        public bool IsChanged
        {
            get
            {
                if(ed == null) return false;

                return string.Compare(name, ed.Name) != 0;
            }
        }
        /// <summary>
        /// Replaces the header but keeps the edited name, so IsChanged then compares against the
        /// new header's Name and no change event is raised.
        /// </summary>
        public void set(amazon.lib.RevisionControl.EdAccessRoleHeader ed) {
            this.ed = ed;
        }
    }
}
