using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePointCrudLibrary
{
    public static class LocalStaticUtils
    {
        /// <summary>
        /// Generates the tree.
        /// </summary>
        /// <param name="items">The items.</param>
        /// <param name="idSelector">The identifier selector.</param>
        /// <param name="parentSelector">The parent selector.</param>
        /// <param name="outSelector">Builds the output from an item and its children.</param>
        public static IEnumerable<TJ> GenerateTree<T, TK, TJ>(
        this IEnumerable<T> items,
        Func<T, TK> idSelector,
        Func<T, TK> parentSelector, Func<T, IEnumerable<T>, TJ> outSelector)
        {
            // The items are materialized once so that the source is enumerated only a single time.
            IList<T> itemList = items.ToList();
            // Children are grouped by parent key. Looking up a key with no children gives an empty
            // sequence, not null.
            ILookup<TK, T> childLookup = itemList.ToLookup(parentSelector);

            // Every item is projected, not only the roots. The projection is deferred, so
            // outSelector runs again on each enumeration.
            return itemList.Select(item => outSelector(item, childLookup[idSelector(item)]));
        }
    }
}
