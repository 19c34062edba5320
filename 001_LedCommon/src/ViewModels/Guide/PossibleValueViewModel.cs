/*
 * A selectable option shown by name; only Selected raises change notification through SetProperty,
 * while Enabled and Name are plain properties.
 */
using Led.Common.Interfaces;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Guide
{
    public class PossibleValueViewModel : MvxViewModel, ISelectableItem
    {
        public bool Enabled { get; set; } = true;

        public PossibleValueViewModel(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        private bool _selected;

        public bool Selected
        {
            get => _selected; 
            set => SetProperty(ref _selected, value);
        }
    }
}
