using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Resources;
using Led.Common.ViewModels.DeviceDetails;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.FirmwareUpdate;
using Led.Example;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Stubs;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    /// <summary>
    /// The firmware update against a simulated controller, with the image stored as the start-up
    /// fetch stores it (version 1.03.005, its first bytes 1, 3, 5 as the controller reads them).
    /// </summary>
    public class FirmwareUpdateTests : HostTests
    {
        /// <summary>Whether the commands come in this order, others (of other screens) between them.</summary>
        static bool InOrder(IEnumerable<string> received, params string[] commands)
        {
            var next = 0;
            foreach (var command in received)
            {
                if (next < commands.Length && command == commands[next])
                {
                    next++;
                }
            }
            return next == commands.Length;
        }

        /// <summary>An image of that many 128-byte chunks, the last one short, starting with its version.</summary>
        static byte[] Image(int chunks) => new byte[] { 1, 3, 5 }.Concat(Enumerable.Range(0, chunks * 128 - 31).Select(x => (byte)(x % 251 + 1))).ToArray();

        /// <summary>
        /// A new data folder with the image and the controller remembered (with the default settings;
        /// when the update is to cross 1.03.004, as firmware 1.03.003, whose address is the last group
        /// of its id), the controller in range and the app left on the terms of use, where nothing scans.
        /// </summary>
        async Task<string> Stored(SimulatedController controller, byte[] image, bool crossing = true)
        {
            var device = Remembered(controller);
            if (crossing)
            {
                device.DeviceAddress = controller.Id.ToString().Split('-').Last();
                device.FirmwareVersion = "1.03.003";
            }
            var dataFolder = await StartOnTermsOfUse(device);
            Mvx.IoCProvider.Resolve<ICommonDbService>().UpdateFirmware(FirmwareVersion.FromString("1.03.005"), image);
            InRange(controller);
            return dataFolder;
        }

        /// <summary>
        /// The update screen opened straight on a link to the stored controller, with this PIN; the
        /// task ends when it closes.
        /// </summary>
        async Task<Task<bool>> OpenUpdate(SimulatedController controller, string pin, int chunks)
        {
            await Stored(controller, Image(chunks));
            var deviceService = await Mvx.IoCProvider.Resolve<IBleService>().Connect(controller.Id, CancellationToken.None);
            return Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate<FirmwareUpdateViewModel, FirmwareUpdateParameter, bool>(
                new FirmwareUpdateParameter(deviceService)
                {
                    BleId = controller.Id,
                    DeviceName = controller.FriendlyName,
                    PinCode = pin,
                    DeviceAddress = controller.Id.ToString().Split('-').Last()
                });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task From_the_details_the_update_uploads_reboots_reconnects_writes_the_settings_back_and_saves_the_new_version(bool crossing)
        {
            var controller = new SimulatedController(1) { Firmware = new byte[] { 1, 3, (byte)(crossing ? 3 : 4) } };
            var image = Image(25);
            var dataFolder = await Stored(controller, image, crossing);
            _host = await TestHost.StartOnMyDevices(dataFolder);
            var myDevices = Assert.IsType<MyDevicesViewModel>(_host.Presenter.Top);
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1);
            var opening = myDevices.OnlineDevices.KnownDeviceClickCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());
            var details = await Shown<DeviceDetailsViewModel>();
            var offer = details.AdditionalActions.Single(x => x.Type == DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable);
            Assert.Equal("1.03.005", offer.Value);

            var updating = details.AdditionalActionClickCommand.ExecuteAsync(offer);
            var enterPin = await Shown<EnterPinViewModel>();
            enterPin.PinCode = controller.Pin;
            await ((IMvxAsyncCommand)enterPin.ConfirmPinCommand).ExecuteAsync();
            var update = await Shown<FirmwareUpdateViewModel>();
            await Until(() => update.UploadConfigurationFinished, 30000);
            var stored = Mvx.IoCProvider.Resolve<IDeviceDbService>();
            await Until(() => stored.FindDeviceByBleId(controller.Id).FirmwareVersion == "1.03.005");

            Assert.Equal(FirmwareUpdateViewModel.FirmwareUpdateStatus.UploadConfigurationFinished, update.Status);
            // Reported at chunks 0, 10 and 20 of 25.
            Assert.Equal(80, update.Progress);
            Assert.Equal(image, controller.Image);
            Assert.Equal(new byte[] { 1, 3, 5 }, controller.Firmware);
            // The link the end of the upload dropped is made again, the settings written back, then,
            // across 1.03.004, the address read as the new firmware gives it.
            var afterReboot = controller.Received.Skip(controller.Received.LastIndexOf("FWC") + 1).ToList();
            Assert.True(InOrder(afterReboot, new[] { "R26", "CLA", "STA", "W20", "W28", "APL", "R22", "RBA" }.Take(crossing ? 8 : 6).ToArray()), string.Join(" ", afterReboot));
            Assert.Equal(crossing, afterReboot.Contains("RBA"));
            Assert.Equal("D02EAB102011", stored.FindDeviceByBleId(controller.Id).DeviceAddress);

            await ((IMvxAsyncCommand)update.GoBackCommand).ExecuteAsync();
            await updating;
            Assert.DoesNotContain(details.AdditionalActions, x => x.Type == DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable);
            await details.OnBackPressed();
            await opening;

            // Started again, the app has kept the new version and offers no update.
            _host = await TestHost.StartOnMyDevices(dataFolder);
            myDevices = Assert.IsType<MyDevicesViewModel>(_host.Presenter.Top);
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1);
            _ = myDevices.OnlineDevices.KnownDeviceClickCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());
            details = await Shown<DeviceDetailsViewModel>();
            Assert.DoesNotContain(details.AdditionalActions, x => x.Type == DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable);
        }

        [Theory]
        [InlineData(ControllerError.InvalidPin, nameof(StringRes.PinInvalid), 1)]
        [InlineData(ControllerError.UnresolvedAlarmPresent, nameof(StringRes.UnresolvedAlarmPresent), 4)]
        [InlineData(ControllerError.SequenceError, nameof(StringRes.ChunkSendFailed), 1)]
        public async Task A_refused_update_is_tried_as_often_as_the_answer_allows_then_alerts_and_closes_with_false(ControllerError answer, string message, int starts)
        {
            var controller = new SimulatedController(1);
            if (answer == ControllerError.UnresolvedAlarmPresent)
            {
                controller.LowLevel = 0;
            }
            if (answer == ControllerError.SequenceError)
            {
                // Chunk 3 reaches the controller twice.
                var chunk = controller.Handlers["FWC"];
                controller.Handlers["FWC"] = payload =>
                {
                    if (payload.Length > 2 && BitConverter.ToUInt16(payload, 0) == 3)
                    {
                        chunk(payload);
                    }
                    return chunk(payload);
                };
            }

            var closed = await OpenUpdate(controller, answer == ControllerError.InvalidPin ? "9999" : controller.Pin, 25);

            Assert.False(await closed.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal(Text(message), _host.Dialogs.Alerts.Last());
            Assert.Equal(starts, controller.Received.Count(x => x == "FWS"));
            Assert.Null(controller.Image);
            Assert.Equal(new byte[] { 1, 3, 4 }, controller.Firmware);
        }

        [Fact]
        public async Task An_update_already_started_is_cancelled_and_started_again_and_back_asks_then_cancels_it()
        {
            // Left open by an earlier upload.
            var controller = new SimulatedController(1) { Upload = new List<byte>() };
            var closed = await OpenUpdate(controller, controller.Pin, 400);
            var update = await Shown<FirmwareUpdateViewModel>();
            await Until(() => controller.Received.LastIndexOf("FWS") > controller.Received.IndexOf("FWS") && controller.Upload?.Count > 0);

            _host.Dialogs.ConfirmAnswers.Enqueue(false);
            Assert.True(await update.OnBackPressed());
            Assert.False(closed.IsCompleted);
            _host.Dialogs.ConfirmAnswers.Enqueue(true);
            await update.OnBackPressed();

            Assert.False(await closed.WaitAsync(TimeSpan.FromSeconds(30)));
            await Until(() => controller.Upload == null);
            Assert.True(InOrder(controller.Received, "CLA", "FWS", "FWC", "CLA", "FWS", "FWC"));
            Assert.Null(controller.Image);
            Assert.Equal(new byte[] { 1, 3, 4 }, controller.Firmware);
        }

        [Fact]
        public async Task Back_confirmed_while_the_rebooted_controller_is_reconnected_stops_it_and_nothing_is_written()
        {
            var controller = new SimulatedController(1) { RebootMs = 8000 };
            var closed = await OpenUpdate(controller, controller.Pin, 5);
            var update = await Shown<FirmwareUpdateViewModel>();
            await Until(() => update.UpdateFinished);
            // Past the wait for the reboot: reconnecting.
            await Task.Delay(4000);

            _host.Dialogs.ConfirmAnswers.Enqueue(true);
            await update.OnBackPressed();
            Assert.False(await closed);

            // Back in range after the reboot, the controller is not linked again.
            var from = controller.Received.Count;
            await Task.Delay(8000);
            Assert.Empty(controller.Received.Skip(from));
            Assert.Empty(Bluetooth.Adapter.ConnectedDevices);
        }

        [Fact]
        public async Task Back_confirmed_while_a_failed_settings_write_is_tried_again_closes_the_screen()
        {
            var controller = new SimulatedController(1);
            var apply = controller.Handlers["APL"];
            controller.Handlers["APL"] = payload =>
            {
                controller.Handlers["APL"] = apply;
                return SimulatedController.Err(ControllerError.FormatInvalid);
            };
            var closed = await OpenUpdate(controller, controller.Pin, 5);
            var update = await Shown<FirmwareUpdateViewModel>();

            // Retry, then back while it waits for the controller.
            _host.Dialogs.ConfirmAnswers.Enqueue(true);
            await Until(() => _host.Dialogs.ConfirmAnswers.IsEmpty && update.Status == FirmwareUpdateViewModel.FirmwareUpdateStatus.UpgradeFirmwareFinished);
            _host.Dialogs.ConfirmAnswers.Enqueue(true);
            Assert.True(await update.OnBackPressed());

            Assert.False(await closed);
        }

        [Fact]
        public async Task Restored_from_its_state_after_the_process_ended_the_update_links_again_and_runs_to_the_end()
        {
            var controller = new SimulatedController(1);
            var image = Image(5);
            var dataFolder = await Stored(controller, image);
            var deviceService = await Mvx.IoCProvider.Resolve<IBleService>().Connect(controller.Id, CancellationToken.None);
            var before = (FirmwareUpdateViewModel)Mvx.IoCProvider.IoCConstruct(typeof(FirmwareUpdateViewModel));
            before.Prepare(new FirmwareUpdateParameter(deviceService)
            {
                BleId = controller.Id,
                DeviceName = controller.FriendlyName,
                PinCode = controller.Pin,
                DeviceAddress = controller.Id.ToString().Split('-').Last()
            });
            var saved = new MvxBundle();
            before.SaveState(saved);

            // Started again, the platform makes the screen from its state, without Prepare, and shows it.
            _host = new HostSetup(dataFolder);
            await _host.Start();
            var update = (FirmwareUpdateViewModel)Mvx.IoCProvider.IoCConstruct(typeof(FirmwareUpdateViewModel));
            update.ReloadState(saved);
            await Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate(update);

            await Until(() => update.UploadConfigurationFinished, 30000);
            Assert.Equal(FirmwareUpdateViewModel.FirmwareUpdateStatus.UploadConfigurationFinished, update.Status);
            Assert.Equal(image, controller.Image);
            Assert.Empty(_host.Dialogs.Alerts);
        }
    }
}
