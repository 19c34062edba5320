/*
 * A dialog that lists imported devices, all preselected, and lets the user toggle them. It closes
 * with the chosen devices as its result. Prepare stores the parameters, and Initialize turns them
 * into rows keyed by DeviceAddress. A device whose address is in ExistingDeviceIds gets a note
 * that it is already added, but it stays selectable.
 */
using Led.Common.Interfaces;
using Led.Common.Model.Manager;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.Share
{
    /// <summary>
    /// The navigation input: the imported devices and a list of ids that are compared against each
    /// device's DeviceAddress.
    /// </summary>
    public class ShareDevicesDialogParameters
    {
        public List<ShareDeviceItem> ImportedDevices { get; set; }
        public List<string> ExistingDeviceIds { get; set; }
    }

    public class ShareDevicesDialogViewModel : BaseViewModel<ShareDevicesDialogParameters, List<ShareDeviceItem>>
    {
        private readonly IDeviceDbService _deviceDbService;

        public MvxObservableCollection<ShareItemViewModel> Items { get; set; } = new MvxObservableCollection<ShareItemViewModel>();

        public ShareDevicesDialogViewModel(IMvxNavigationService navigationService, IDeviceDbService deviceDbService) : base(navigationService)
        {
            _deviceDbService = deviceDbService;
            PageTitle = Resources.StringRes.Devices;
        }

        public string ButtonTitle => Resources.StringRes.Next;

        private ShareDevicesDialogParameters _parameter;

        public override void Prepare(ShareDevicesDialogParameters parameter)
        {
            _parameter = parameter;
        }

        public override async Task Initialize()
        {
            var devices = _parameter.ImportedDevices;
            Items.ReplaceWith(devices.Select(x =>
            {
                return new ShareItemViewModel
                {
                    Id = x.DeviceAddress,
                    Name = x.Name,
                    Selected = true,
                    Description = _parameter.ExistingDeviceIds.Contains(x.DeviceAddress) ? Resources.StringRes.DeviceAlreadyAdded : string.Empty
                };
            }));
        }

        private MvxCommand<ShareItemViewModel> _selectItemCommand;

        public IMvxCommand<ShareItemViewModel> SelectItemCommand => _selectItemCommand ?? (_selectItemCommand = new MvxCommand<ShareItemViewModel>(model =>
            {
                model.Selected = !model.Selected;
            }));

        private IMvxCommand _doneCommand;

        public IMvxCommand DoneCommand => _doneCommand ?? (_doneCommand = new MvxCommand(() =>
        {
            // Keeps each imported device whose DeviceAddress equals the Id of a selected row, in
            // the order of ImportedDevices. Rows are matched by Id, so if two imported devices
            // share an address, both are kept when either row is selected.
            void Finish() => NavigationService.Close(this, _parameter.ImportedDevices
                .Where(sd => Items.Where(x => x.Selected).Select(x => x.Id).ToList().Any(x => x == sd.DeviceAddress)).ToList());
            Finish();
        }));
    }
}
