using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace StartScreen.Helpers
{
    internal static class CollectionSynchronization
    {
        /// <summary>
        /// Brings a bound collection to the given items and order with removals, moves and inserts
        /// only, so items that stay keep their instances and their realized containers.
        /// </summary>
        internal static void Synchronize<T>(this ObservableCollection<T> collection, IReadOnlyList<T> items)
        {
            var comparer = EqualityComparer<T>.Default;
            var retained = new HashSet<T>(items, comparer);
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (!retained.Contains(collection[i]))
                {
                    collection.RemoveAt(i);
                }
            }

            for (int i = 0; i < items.Count; i++)
            {
                if (i < collection.Count && comparer.Equals(collection[i], items[i]))
                {
                    continue;
                }

                int current = i + 1;
                while (current < collection.Count && !comparer.Equals(collection[current], items[i]))
                {
                    current++;
                }

                if (current < collection.Count)
                {
                    collection.Move(current, i);
                }
                else
                {
                    collection.Insert(i, items[i]);
                }
            }

            // An item listed twice leaves one extra copy at the end.
            while (collection.Count > items.Count)
            {
                collection.RemoveAt(collection.Count - 1);
            }
        }
    }
}
