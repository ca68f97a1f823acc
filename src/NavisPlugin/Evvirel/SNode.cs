using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Evvirel
{
    /// <summary>
    /// A node of the sheets window's tree (SheetsWindow.xaml binds Children, Id, IsChecked, Text,
    /// IsExpanded): "All" at the top, a node per sheet below; IsChecked null means partly checked.
    /// </summary>
    public class SNode : INotifyPropertyChanged
    {
        public string Text { get; set; }
        public string Id { get; set; }
        public string ThumbStr { get; set; }
        /// <summary>The nodes this one is listed under (SheetsWindow adds its parent here).</summary>
        public List<SNode> Parent { get; } = new List<SNode>();
        public ObservableCollection<SNode> Children { get; } = new ObservableCollection<SNode>();

        bool? isChecked = false;
        public bool? IsChecked
        {
            get { return isChecked; }
            set { isChecked = value; Changed(nameof(IsChecked)); }
        }

        bool isExpanded;
        public bool IsExpanded
        {
            get { return isExpanded; }
            set { isExpanded = value; Changed(nameof(IsExpanded)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void Changed(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
