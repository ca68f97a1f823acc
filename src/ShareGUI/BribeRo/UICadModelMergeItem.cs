/*
 * Wraps one CAD-group-to-scene mapping item for data binding. It shows a name taken from the
 * group's first entry and holds a selectable integer index. Setting a new index first notifies the
 * owner through a callback, then raises PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BribeRo
{
    public class UICadModelMergeItem : INotifyPropertyChanged
    {
        public vim.CadGroup2EvvirelGroupItem Cad2EvvirelItem { get; private set; }
        public List<string> EvvirelSceneNames { get; private set; }
        /// <summary>
        /// Supplied by the creator and called with this item and the new value each time Index
        /// changes.
        /// </summary>
        private Action<UICadModelMergeItem, int> onIndexChanged;
        private int index = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        public UICadModelMergeItem(
            vim.CadGroup2EvvirelGroupItem cad2evvirelItem,
            List<string> evvirelSceneNames,
            int index,
            Action<UICadModelMergeItem, int> onIndexChanged)
        {
            Cad2EvvirelItem = cad2evvirelItem;
            EvvirelSceneNames = evvirelSceneNames;
            this.onIndexChanged = onIndexChanged;
            this.index = index;
        }

        public string CadSceneName
        {
            get
            {
                // First() throws if cadGroup is empty. The name falls back to file_name when
                // display_name is null or empty.
                vim.CadModelMergeData cadModelMergeData = Cad2EvvirelItem.cadGroup.First();
                if (!string.IsNullOrEmpty(cadModelMergeData.display_name))
                {
                    return cadModelMergeData.display_name;
                }
                else
                {
                    return cadModelMergeData.file_name;
                }
            }
        }

        public int Index
        {
            get { return index; }
            set
            {
                // Reassigning the same value, such as a binding writing 3 back when index is
                // already 3, neither calls the callback nor raises the event.
                if (index != value)
                {
                    index = value;
                    // The callback is not null-checked, so a null passed to the constructor makes
                    // this call throw.
                    onIndexChanged(this, value);
                    RaisePropertyChanged("Index");
                }
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so raising is skipped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
