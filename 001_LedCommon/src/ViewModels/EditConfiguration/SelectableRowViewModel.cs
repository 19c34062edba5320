/*
 * Represents one named, identified row that can be selected, with a change notification only for
 * Selected; Enabled defaults to true.
 */
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class SelectableRowViewModel : MvxNotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Id { get; set; }
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        public string ErrorDescription { get; set; }

        public bool Enabled { get; set; } = true;
    }
}
