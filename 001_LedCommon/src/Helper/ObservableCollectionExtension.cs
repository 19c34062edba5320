/*
 * Extension methods that place items into an MvxObservableCollection at a computed position
 * instead of appending.
 */
using System;
using System.Linq;
using MvvmCross.ViewModels;

namespace Led.Common.Helper
{
    public static class ObservableCollectionExtension
    {
        public static void AddOrUpdatePositionSorted<TSource, TSortKey>(this MvxObservableCollection<TSource> collection,
            TSource itemToAdd, Func<TSource, TSortKey> orderBy, bool orderByAscending)
            where TSortKey : IComparable<TSortKey>
        {
            // Assumes the collection is already sorted. Position counts the other items that
            // itemToAdd should follow and stops at the first it should precede; it ignores the
            // item itself, so the count matches Move's target index. With equal keys the item goes
            // after existing ones: ascending keys 1, 3, 5 and a new key 4 give position 2.
            var item = collection.FirstOrDefault(x => itemToAdd.Equals(x));
            var position = 0;
            var oldIndex = collection.IndexOf(item);
            foreach (var observableItem in collection)
            {
                if (!itemToAdd.Equals(observableItem))
                {
                    var currentKey = orderBy(itemToAdd);
                    var observableItemKey = orderBy(observableItem);
                    if (orderByAscending)
                    {
                        if (currentKey.CompareTo(observableItemKey) >= 0)
                        {
                            position++;
                            continue;
                        }

                        break;
                    }

                    if (currentKey.CompareTo(observableItemKey) <= 0)
                    {
                        position++;
                        continue;
                    }

                    break;
                }
            }

            if (item != null) // Update
            {
                if (oldIndex != position)
                {
                    collection.Move(oldIndex, position); // move
                }
            }
            else
            {
                collection.Insert(position, itemToAdd); // add new
            }
        }


        public static void InsertWithoutException<T>(this MvxObservableCollection<T> collection, int index, T item)
        {
            // An index at or past Count appends instead of throwing ArgumentOutOfRangeException.
            if (collection.Count <= index)
            {
                collection.Add(item);
            }
            else
            {
                collection.Insert(index, item);
            }
        }
    }
}
