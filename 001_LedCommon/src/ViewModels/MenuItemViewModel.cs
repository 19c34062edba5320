/*
 * A menu entry view model that pairs a MenuItems value with a bindable selection flag and a
 * localized title. The title is read once from the string resources at construction.
 */
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels
{
    public class MenuItemViewModel : MvxViewModel
    {
        public MenuItems MenuItem { get; }

        public string Title { get; private set; }

        public MenuItemViewModel(MenuItems item)
        {
            MenuItem = item;
            // Dashboard starts selected, but MenuViewModel overrides this with its own IsSelected
            // initializer.
            IsSelected = item == MenuItems.Dashboard;
            SetupTitle();
        }

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        private void SetupTitle()
        {
            // A value with no case here leaves Title null. Title is fixed after construction, so a
            // new instance is needed to show text in another language.
            switch (MenuItem)
            {
                case MenuItems.Dashboard:
                    Title = Resources.StringRes.MyDevices;
                    break;
                case MenuItems.Configurations:
                    Title = Resources.StringRes.Configurations;
                    break;
                case MenuItems.Settings:
                    Title = Resources.StringRes.Settings;
                    break;
                case MenuItems.About:
                    Title = Resources.StringRes.About;
                    break;
            }
        }
    }
}
