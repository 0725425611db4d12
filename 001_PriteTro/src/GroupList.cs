using System.Collections.Generic;
using System.Linq;

namespace PriteTro
{
    // A list of items with a group key: a group of a grouped ListView or history block.
    public class GroupList<TKey, TItem> : List<TItem>, IGrouping<TKey, TItem>
    {
        /// <summary>
        /// The items are copied at construction, so later changes to the source are not seen.
        /// </summary>
        public GroupList(TKey key, IEnumerable<TItem> items) : base(items)
        {
            Key = key;
        }

        public TKey Key { get; }
    }
}
