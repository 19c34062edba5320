/*
 * Bindable item for picking a histogram type: Title shows the type's Display() text, and Selected
 * raises change notification when toggled.
 */
using Led.Common.Enums;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Logs
{
    public class HistogramSelector : MvxViewModel
    {
        private bool _selected;

        public HistogramType HistogramType { get; set; }

        public string Title => HistogramType.Display();

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
    }
}
