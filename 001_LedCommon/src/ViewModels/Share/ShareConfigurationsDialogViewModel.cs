/*
 * A dialog that lists the configurations in a share payload, all preselected, and lets the user
 * toggle them. It closes with the chosen configurations as its result. Prepare must run before
 * Initialize, which builds the rows from the stored parameter. A configuration used by any device
 * in the same payload is marked as not deselectable and gets an explanatory description.
 */
using Led.Common.Interfaces;
using Led.Common.Model.Manager;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.Share
{
    public class ShareConfigurationsDialogViewModel : BaseViewModel<ShareAppInfoModel, List<ShortcutConfigurationModel>>
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IDeviceDbService _deviceDbService;

        public MvxObservableCollection<ShareItemViewModel> Items { get; set; } = new MvxObservableCollection<ShareItemViewModel>();

        public ShareConfigurationsDialogViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager, IDeviceDbService deviceDbService) : base(navigationService)
        {
            _configurationManager = configurationManager;
            _deviceDbService = deviceDbService;
            PageTitle = Resources.StringRes.Configurations;
        }

        public string ButtonTitle => Resources.StringRes.Done;

        private ShareAppInfoModel _parameter;

        public override void Prepare(ShareAppInfoModel parameter)
        {
            _parameter = parameter;
        }

        public override async Task Initialize()
        {
            Items.ReplaceWith(_parameter.Configurations.Select(x =>
            {
                // For example, if a device in the payload has ConfigurationId 7, configuration 7
                // gets CanDeselect false.
                var canDeselect = !_parameter.Devices.Any(kd => kd.ConfigurationId == x.ConfigurationId);
                return new ShareItemViewModel
                {
                    Id = x.ConfigurationId.ToString(),
                    Name = x.ConfigurationName,
                    Selected = true,
                    CanDeselect = canDeselect,
                    Description = canDeselect ? string.Empty : Resources.StringRes.ItemCantDeselect
                };
            }));
        }

        private MvxCommand<ShareItemViewModel> _selectItemCommand;

        public IMvxCommand<ShareItemViewModel> SelectItemCommand => _selectItemCommand ?? (_selectItemCommand =
            new MvxCommand<ShareItemViewModel>(model => { model.Selected = !model.Selected; }));

        private IMvxCommand _doneCommand;

        public IMvxCommand DoneCommand => _doneCommand ?? (_doneCommand = new MvxCommand(() =>
        {
            // Row ids are ConfigurationId strings. Each original configuration is kept when the
            // string form of its id matches a selected row, and the result follows the order of
            // _parameter.Configurations. For example, with rows 3 and 5 and only 5 selected, the
            // result holds just configuration 5.
            void Finish() => NavigationService.Close(this, _parameter.Configurations
                .Where(c => Items.Where(x => x.Selected).Select(x => x.Id).Any(x => x == c.ConfigurationId.ToString())).ToList());
            Finish();
        }));
    }
}
