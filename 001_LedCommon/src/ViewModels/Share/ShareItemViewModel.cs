/*
 * A bindable row for the share dialogs that holds a string Id used to build the result, display
 * text, and a Selected flag that notifies only when it changes.
 */
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Share
{
    public class ShareItemViewModel : MvxNotifyPropertyChanged
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool CanDeselect { get; set; } = true;

        private bool _selected;

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
    }
}
