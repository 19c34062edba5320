/*
 * Shows a configuration row's possible values as a selectable list and returns the chosen display
 * name when it closes. Prepare stores the parameter, and the bundle overrides persist it as JSON
 * so it can be restored. Initialize then builds the items and the page title from it. Choosing an
 * item closes the screen with that item's name.
 */
using Led.Common.Interfaces;
using Led.Common.ViewModels.EditConfiguration.EditRowValue;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditListConfigurationRowViewModel : BaseViewModel<EditListConfigurationRowParameters, string>
    {
        public EditListConfigurationRowViewModel(IMvxNavigationService navigationService): base(navigationService)
        {
        }

        public List<SelectableRowViewModel> Items { get; set; }

        public override void Prepare(EditListConfigurationRowParameters parameter)
        {
            Parameter = parameter;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // Stored under the same key that ReloadFromBundle reads; the two must change together.
            bundle.Data["Parameter"] = JsonConvert.SerializeObject(Parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            Parameter = JsonConvert.DeserializeObject<EditListConfigurationRowParameters>(state.Data["Parameter"]);
        }

        public override Task Initialize()
        {
            // Requires Parameter, set by Prepare or by the bundle restore, with a non-null Values
            // list. An item is selected when its display text equals SelectedValue, so matching is
            // by text, not by command value. An item is enabled only when the value is enabled and
            // its firmware is at most the device firmware, or either version is null. For example,
            // a value needing a newer version than the device has is shown disabled.
            Items = Parameter.Values.Select(x => new SelectableRowViewModel
            {
                Name = x.DisplayValue,
                Id = x.CommandValue,
                Selected = x.DisplayValue == Parameter.SelectedValue,
                Enabled = x.Enabled && (x.Firmware == null || Parameter.FirmwareVersion == null || x.Firmware <= Parameter.FirmwareVersion),
                ErrorDescription = x.ErrorDescription
            }).ToList();

            PageTitle = Parameter.Name;

            return base.Initialize();
        }

        private IMvxCommand _selectCommand;
        /// <summary>
        /// Closes with the item's Name, so the caller receives the display text rather than the Id.
        /// </summary>
        public IMvxCommand SelectCommand => _selectCommand ?? (_selectCommand = new MvxCommand<SelectableRowViewModel>((item) =>
                                            {
                                                NavigationService.Close(this, item.Name);

                                            }));

        public EditListConfigurationRowParameters Parameter { get; private set; }

       

        protected override void SaveStayTime(int timeInSec)
        {

            // Reports the time spent on this screen to the usage service, resolved from the IoC
            // container at call time.
            MvvmCross.Mvx.IoCProvider.Resolve<IDataUsageDbService>().ConfigurationScreensTimeSpent(timeInSec);

        }
    }
}
