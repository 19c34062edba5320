/*
 * Read-only advanced comparison screen. It takes its fields and title from the template in the
 * parameter and lets the base class build the rows. It then marks each row whose Id appears among
 * the differences between the local and remote configurations with the difference's value.
 */
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Interfaces;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class CompareAdvancedConfigurationViewModel : BaseConfigurationRowListViewModel<CompareAdvancedConfigurationParam, EditAdvancedConfigurationResult>
    {
        public CompareAdvancedConfigurationViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager, IUserDialogs userDialogs,
            IMvxMessenger messenger) : base(navigationService, configurationManager, userDialogs, messenger)
        {
        }

        public override async Task Initialize()
        {
            // Fields and PageTitle are set before base.Initialize runs, and Items is read only
            // after it returns.
            Fields = _parameter.Template.Fields;
            PageTitle = _parameter.Template.Title;
            await base.Initialize();
            var configurationDifferences = ConfigurationManager.GetConfigurationDifferences(_parameter.DeviceConfiguration, _parameter.RemoteConfiguration);
            foreach (var setting in Items.SelectMany(x => x.Rows))
            {
                // Each row is forced out of edit mode, so nothing can be changed on this screen.
                setting.IsInEditMode = false;
                // Rows are matched to differences by Id; a row with no matching difference is left
                // unmarked.
                var firstOrDefault = configurationDifferences.FirstOrDefault(x => x.Id == setting.Id);
                if (firstOrDefault != null)
                {
                    setting.SetMismatchValue(firstOrDefault.DisplayValue);
                }
            }
        }
    }
}
