using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PriteTro
{
    // An observable list of items with a group key.
    public class ObservableGroupList<TKey, TItem> : ObservableCollection<TItem>
    {
        /// <summary>
        /// The base constructor copies the items in; the key cannot change afterwards.
        /// </summary>
        public ObservableGroupList(TKey key, IEnumerable<TItem> items) : base(items)
        {
            Key = key;
        }

        public TKey Key { get; }
    }
}
