// Stand-in for MvvmCross (MvxObservableCollection): an ObservableCollection whose batch operations
// raise one CollectionChanged each, synchronously.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace MvvmCross.ViewModels
{
    public class MvxObservableCollection<T> : ObservableCollection<T>
    {
        public MvxObservableCollection()
        {
        }

        public MvxObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>
        /// One Add event carrying all the items and the index of the first.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            CheckReentrancy();
            var added = items.ToList();
            var startIndex = Count;
            foreach (var item in added)
                Items.Add(item);
            RaiseChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, startIndex));
        }

        public void ReplaceWith(IEnumerable<T> items)
        {
            CheckReentrancy();
            var newItems = items.ToList();
            Items.Clear();
            foreach (var item in newItems)
                Items.Add(item);
            RaiseReset();
        }

        public void RemoveItems(IEnumerable<T> items)
        {
            CheckReentrancy();
            foreach (var item in items.ToList())
                Items.Remove(item);
            RaiseReset();
        }

        /// <summary>
        /// Removes oldSize items from firstIndex and inserts items there.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> items, int firstIndex, int oldSize)
        {
            CheckReentrancy();
            var newItems = items.ToList();
            for (var i = 0; i < oldSize; i++)
                Items.RemoveAt(firstIndex);
            for (var i = 0; i < newItems.Count; i++)
                Items.Insert(firstIndex + i, newItems[i]);
            RaiseReset();
        }

        void RaiseReset()
        {
            RaiseChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        void RaiseChanged(NotifyCollectionChangedEventArgs args)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(args);
        }
    }
}
