/*
 * An ObservableCollection that can append many items while raising change notifications once,
 * instead of once per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PriteTro
{
    public class ObservableList<T> : ObservableCollection<T>
    {
        public ObservableList(IEnumerable<T> collection) : base(collection) { }

        /// <summary>
        /// Items are added to the inner list directly, which skips the per-item events. Then change
        /// events for Count and the indexer are raised, followed by a single Add event that lists
        /// every new item at its start index.
        /// </summary>
        public void AddRange(IEnumerable<T> range)
        {
            if (range == null)
            {
                throw new ArgumentNullException(nameof(range));
            }

            // The snapshot enumerates the source only once and makes the event report exactly the
            // items that were added.
            var rangeList = range.ToList();

            var firstItemIndex = Items.Count;

            foreach (var item in rangeList)
            {
                Items.Add(item);
            }

            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Add,
                rangeList,
                firstItemIndex));
        }
    }
}
