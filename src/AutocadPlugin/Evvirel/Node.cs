/*
 * Keeps a tree of checkable rows consistent. A check on one row is pushed down through every
 * descendant, and then each ancestor's tri-state is recomputed from its children, going up through
 * Parent. Only the row matching CheckBoxId propagates. Propagation writes the field directly, so
 * it raises PropertyChanged without setting off more propagation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Evvirel
{
    /// <summary>
    /// A row of the sheets picker (SheetsWindow): a branch (sheet set, subset, document) or a sheet.
    /// Checking the row the user clicked (CheckBoxId) checks its whole branch and updates the
    /// tri-state of the rows above it.
    /// </summary>
    public class Node : INotifyPropertyChanged
    {
        bool? isChecked = false;
        bool isExpanded;

        public string Id { get; } = System.Guid.NewGuid().ToString("N");
        public string Text { get; set; }
        public vim.SSheet Sheet { get; set; }
        public ObservableCollection<Node> Children { get; } = new ObservableCollection<Node>();
        public ObservableCollection<Node> Parent { get; } = new ObservableCollection<Node>();

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; Changed(nameof(IsExpanded)); }
        }

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                Changed(nameof(IsChecked));
                // A null value is never pushed down, so an indeterminate state only comes from
                // UpdateFromChildren.
                if (Id != CheckBoxId.checkBoxId || value == null)
                    return;
                foreach (var child in Children)
                    child.CheckBranch(value);
                foreach (var parent in Parent)
                    parent.UpdateFromChildren();
            }
        }

        /// <summary>
        /// Writes the field, not the property, so descendants never run the propagation in the
        /// setter.
        /// </summary>
        void CheckBranch(bool? value)
        {
            isChecked = value;
            Changed(nameof(IsChecked));
            foreach (var child in Children)
                child.CheckBranch(value);
        }

        void UpdateFromChildren()
        {
            bool all = true, none = true;
            foreach (var child in Children)
            {
                if (child.isChecked != true) all = false;
                if (child.isChecked != false) none = false;
            }
            // Children true and false give null, and all true gives true. With no children both
            // flags stay true, so the row becomes true.
            isChecked = all ? true : none ? (bool?)false : null;
            Changed(nameof(IsChecked));
            foreach (var parent in Parent)
                parent.UpdateFromChildren();
        }

        void Changed(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
