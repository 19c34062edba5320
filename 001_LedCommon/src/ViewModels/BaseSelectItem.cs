/*
 * A selectable list entry that holds a name and a Selected flag, which notifies bindings when it
 * is set.
 */
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels
{
    public class BaseSelectItem: MvxNotifyPropertyChanged
    {
        public virtual string Name { get; set; }

        private bool _selected;

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                // Raises PropertyChanged on every assignment, even when the value has not changed.
                RaisePropertyChanged(() => Selected);
            }
        }

        public BaseSelectItem(string name)
        {
            Name = name;
        }

        public BaseSelectItem()
        {
        }
    }
}
