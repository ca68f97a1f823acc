using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Evvirel
{
    /// <summary>
    /// A row of the sheets window's tree (SheetsWindow): a group (all sheets, a parameter value, a sheet
    /// set) or a sheet (SheetId, SheetDocName). IsChecked takes the sheet into the export, IsVectorChecked
    /// exports it as a vector file rather than an image. A click (the column in CheckBoxId) sets the
    /// whole branch and the tri-state of the rows above; onNodeChecked then hears of the clicked row.
    /// A row whose check box is disabled (a sheet set's sheet) is always taken.
    /// </summary>
    public class SNode : INotifyPropertyChanged
    {
        public static Action<SNode> onNodeChecked;

        bool? isChecked = false;
        bool? isVectorChecked = true;
        bool isExpanded;
        bool isCheckEnabled = true;
        bool checkVisible = true;
        object borderBrush;

        public string Text { get; set; }
        public string SheetId { get; set; }
        public string SheetDocName { get; set; }
        public List<SNode> Parent { get; } = new List<SNode>();
        public ObservableCollection<SNode> Children { get; } = new ObservableCollection<SNode>();

        public event PropertyChangedEventHandler PropertyChanged;

        public bool? IsChecked
        {
            get { return isCheckEnabled ? isChecked : true; }
            set { Set("IsChecked", value); }
        }

        public bool? IsVectorChecked
        {
            get { return isVectorChecked; }
            set { Set("IsVectorChecked", value); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; Changed("IsExpanded"); }
        }

        public bool IsCheckEnabled
        {
            get { return isCheckEnabled; }
            set { isCheckEnabled = value; Changed("IsCheckEnabled"); Changed("IsChecked"); }
        }

        public Visibility CheckVisibility
        {
            get { return checkVisible ? Visibility.Visible : Visibility.Collapsed; }
            set { checkVisible = value == Visibility.Visible; Changed("CheckVisibility"); }
        }

        public Brush BorderBrush
        {
            get { return (Brush)borderBrush; }
            set { borderBrush = value; Changed("BorderBrush"); }
        }

        /// <summary>Checks or unchecks this row and its branch as a click on its check box does.</summary>
        public void SetChecked(bool value)
        {
            SetBranch("IsChecked", value);
            foreach (var parent in Parent)
                parent.UpdateFromChildren("IsChecked");
        }

        /// <summary>
        /// A value set by a click on this row's box (the column CheckBoxId names) goes down the branch
        /// and up the parents; a value set by code (the window restoring a choice) sets the row only.
        /// </summary>
        void Set(string column, bool? value)
        {
            if (CheckBoxId.checkBoxId != column || value == null)
            {
                SetValue(column, value);
                return;
            }
            CheckBoxId.checkBoxId = null;
            SetBranch(column, value);
            foreach (var parent in Parent)
                parent.UpdateFromChildren(column);
            onNodeChecked?.Invoke(this);
        }

        void SetValue(string column, bool? value)
        {
            if (column == "IsChecked")
                isChecked = value;
            else
                isVectorChecked = value;
            Changed(column);
        }

        bool? GetValue(string column)
        {
            return column == "IsChecked" ? IsChecked : isVectorChecked;
        }

        void SetBranch(string column, bool? value)
        {
            SetValue(column, value);
            foreach (var child in Children)
                child.SetBranch(column, value);
        }

        void UpdateFromChildren(string column)
        {
            bool all = true, none = true;
            foreach (var child in Children)
            {
                var v = child.GetValue(column);
                if (v != true) all = false;
                if (v != false) none = false;
            }
            SetValue(column, all ? true : none ? (bool?)false : null);
            foreach (var parent in Parent)
                parent.UpdateFromChildren(column);
        }

        void Changed(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
