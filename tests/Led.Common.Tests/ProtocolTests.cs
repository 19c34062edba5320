using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Led.Common.ControllerProcess;
using Led.Common.Enums;
using Led.Common.Exceptions;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Example;
using MvvmCross;
using Plugin.BLE;
using Stubs;
using Xunit;

namespace Led.Common.Tests
{
    public class ProtocolTests
    {
        static string Hex(System.Collections.Generic.IEnumerable<byte> bytes) => BitConverter.ToString(bytes.ToArray()).Replace("-", " ");

        [Fact]
        public void Builders_make_frames_with_length_and_checksum()
        {
            Assert.Equal("52 32 32 00 7A 3C", Hex(CommandGenerator.GenerateReadCommand("22")));
            Assert.Equal("52 30 33 01 7C F9 02", Hex(CommandGenerator.GenerateReadCommand("03", 2)));
            Assert.Equal("57 32 38 06 90 41 50 75 6D 70 20 41", Hex(CommandGenerator.GenerateWriteCommand("28", "Pump A")));
            Assert.Equal("57 30 33 02 87 11 02 05", Hex(CommandGenerator.GenerateWriteCommand("03", 5u, 1, 2)));
            Assert.Equal("53 54 41 04 7B E2 31 32 33 34", Hex(CommandGenerator.GenerateControlCommand("STA", "1234")));
            Assert.Equal("43 41 4E 00 96 0E", Hex(CommandGenerator.GenerateControlCommand("CAN")));
            Assert.Equal("52 4C 45 06 C0 10 0E 00 00 00 05 00", Hex(CommandGenerator.GenerateRLECommand(14, 5, 0)));
            Assert.Equal("57 44 54 06 14 88 05 03 18 0D 2D 00", Hex(CommandGenerator.GenerateDateTimeCommand(new DateTime(2024, 3, 5, 13, 45, 0))));
        }

        [Fact]
        public void Responses_are_told_apart_by_their_prefix()
        {
            var ok = CommandParser.ParseResponse(new byte[] { 0x4F, 0x4B, 0x2B, 0x03, 0x94, 0x64, 0x01, 0x03, 0x04 });
            Assert.Equal(CommandResponseStatus.OK, ok.Status);
            Assert.Equal(new byte[] { 1, 3, 4 }, ok.Response);

            var err = CommandParser.ParseResponse(new byte[] { 0x45, 0x52, 0x52, 0x01, 0xB4, 0xEB, 0x06 });
            Assert.Equal(CommandResponseStatus.Error, err.Status);
            Assert.Equal(CommandErrorType.InvalidPin, err.ErrorType);

            var unknown = CommandParser.ParseResponse(new byte[] { 0x41, 0x42, 0x43, 0x00 });
            Assert.Equal(CommandResponseStatus.Unknown, unknown.Status);
            Assert.Null(unknown.Response);
        }
    
        [Theory]
        [InlineData(1, CommandErrorType.SettingsInvalid)]
        [InlineData(4, CommandErrorType.AlreadyStarted)]
        [InlineData(6, CommandErrorType.InvalidPin)]
        [InlineData(9, CommandErrorType.SequenceError)]
        [InlineData(11, CommandErrorType.NoLogEntries)]
        [InlineData(null, CommandErrorType.None)]
        public void An_error_reply_carries_its_code_as_the_error_type(int? code, CommandErrorType expected)
        {
            var frame = new byte[] { 0x45, 0x52, 0x52, 0x01, 0x00, 0x00 }.Concat(code.HasValue ? new[] { (byte)code } : new byte[0]).ToArray();

            var response = CommandParser.ParseResponse(frame);

            Assert.Equal((CommandResponseStatus.Error, expected), (response.Status, response.ErrorType));
        }

        [Fact]
        public void Status_replies_are_read_by_position_and_short_ones_refused()
        {
            var status = CommandParser.ParseDeviceStatus(new byte[] { 2, 9, 1, 80, 1 });
            Assert.Equal((DeviceStateEnum.Idle, true, 80, true), (status.DeviceState, status.IsLowLevelEnabled, status.LowLevel, status.IsLevelWarning));
            var extended = CommandParser.ParseDeviceStatus2(new byte[] { 3, 3, 15, 0, 0, 0, 30, 1, 0, 0 });
            Assert.Equal((DeviceStateEnum.Lubricating, DeviceModeEnum.RunTimer, 15u, 286u), (extended.DeviceState, extended.DeviceMode, extended.FirstValue, extended.SecondValue));
            var fault = CommandParser.ParseDeviceStatus3(new byte[] { 6, 6 });
            Assert.Equal((DeviceAlarmEnum.LowLevel, DeviceWarningEnum.LowLevel), (fault.DeviceAlarm, fault.DeviceWarning));

            Assert.Throws<IncorrectResponseException>(() => CommandParser.ParseDeviceStatus(new byte[4]));
            Assert.Throws<IncorrectResponseException>(() => CommandParser.ParseDeviceStatus2(new byte[9]));
            Assert.Throws<IncorrectResponseException>(() => CommandParser.ParseDeviceStatus3(new byte[1]));
        }

        /// <summary>The app started (left on the terms of use, where nothing scans) and linked to the controller.</summary>
        static async Task<IDeviceService> Link(SimulatedController controller)
        {
            await new HostSetup(TestHost.NewDataFolder()).Start();
            ((StubBluetoothLE)CrossBluetoothLE.Current).Adapter.AddDevice(controller);
            return await Mvx.IoCProvider.Resolve<IBleService>().Connect(controller.Id, CancellationToken.None);
        }

        static void Unlink(SimulatedController controller, IDeviceService device)
        {
            device.Dispose();
            ((StubBluetoothLE)CrossBluetoothLE.Current).Adapter.RemoveDevice(controller);
        }

        [Theory]
        [InlineData("1.03.004", "D0AAB12011")]
        [InlineData("1.03.003", "d02eab102011")]
        public async Task The_address_is_read_with_RBA_unpadded_from_1_03_004_and_taken_from_the_id_before(string firmware, string expected)
        {
            var controller = new SimulatedController(1) { Address = new byte[] { 0xD0, 0x0A, 0xAB, 0x01, 0x20, 0x11 } };
            var device = await Link(controller);
            try
            {
                var address = await Mvx.IoCProvider.Resolve<IBleDeviceInfoService>().ReadDeviceAddress(device, FirmwareVersion.FromString(firmware), CancellationToken.None);

                Assert.Equal((CommandResponseStatus.OK, expected), (address.Status, address.Result));
            }
            finally
            {
                Unlink(controller, device);
            }
        }

        [Fact]
        public async Task A_multi_response_command_collects_every_frame_until_the_terminator()
        {
            var controller = new SimulatedController(1);
            controller.Handlers["RLE"] = payload =>
            {
                controller.Send(SimulatedController.Ok(7, 0, 0, 0, 0x41, 0));
                controller.Send(SimulatedController.Err(ControllerError.LogError));
                return SimulatedController.Ok(0xFF, 0xFF, 0xFF, 0xFF);
            };
            var device = await Link(controller);
            try
            {
                var response = await device.SendMultiResponseCommand("RLE", CommandGenerator.GenerateRLECommand(7, 2, 0).ToArray(), CancellationToken.None);

                Assert.Equal(CommandResponseStatus.OK, response.Status);
                Assert.Equal(new[] { CommandResponseStatus.OK, CommandResponseStatus.Error }, response.Result.Select(x => x.Status));
                Assert.Equal(new byte[] { 7, 0, 0, 0, 0x41, 0 }, response.Result[0].Response);
            }
            finally
            {
                Unlink(controller, device);
            }
        }

        [Fact]
        public async Task A_cancelled_multi_response_command_leaves_none_of_its_frames_to_the_next()
        {
            var controller = new SimulatedController(1);
            var first = true;
            controller.Handlers["RLE"] = payload =>
            {
                if (first)
                {
                    // The first read gets one entry and then no terminator.
                    first = false;
                    return SimulatedController.Ok(9, 0, 0, 0, 0x41, 0);
                }
                controller.Send(SimulatedController.Ok(7, 0, 0, 0, 0x41, 0));
                return SimulatedController.Ok(0xFF, 0xFF, 0xFF, 0xFF);
            };
            var device = await Link(controller);
            try
            {
                var command = CommandGenerator.GenerateRLECommand(7, 1, 0).ToArray();
                using (var cancellation = new CancellationTokenSource(500))
                {
                    var cancelled = await device.SendMultiResponseCommand("RLE", command, cancellation.Token);
                    Assert.Equal(CommandErrorType.OperationCancelled, cancelled.ErrorType);
                }

                var response = await device.SendMultiResponseCommand("RLE", command, CancellationToken.None);

                Assert.Equal(new byte[] { 7 }, response.Result.Select(x => x.Response[0]));
            }
            finally
            {
                Unlink(controller, device);
            }
        }

        [Fact]
        public async Task Connect_tries_again_when_the_controller_comes_into_range_after_the_first_attempt()
        {
            await new HostSetup(TestHost.NewDataFolder()).Start();
            var controller = new SimulatedController(61);
            var connecting = Mvx.IoCProvider.Resolve<IBleService>().Connect(controller.Id, CancellationToken.None);
            // The first attempt (four tries 500 ms apart) has given up by then.
            await Task.Delay(2500);
            ((StubBluetoothLE)CrossBluetoothLE.Current).Adapter.AddDevice(controller);
            var device = await connecting;
            try
            {
                Assert.True(device.Connected);
                var response = await device.SendCommand("R22", CommandGenerator.GenerateReadCommand("22").ToArray(), CancellationToken.None);
                Assert.Equal(controller.Firmware, response.Response);
            }
            finally
            {
                Unlink(controller, device);
            }
        }

        [Fact]
        public async Task A_device_made_offline_sets_up_a_controller_that_is_already_linked()
        {
            var controller = new SimulatedController(1);
            var linked = await Link(controller);
            var offline = Mvx.IoCProvider.Resolve<IBleService>().CreateOfflineDevice(controller.Id);
            try
            {
                using (var cancellation = new CancellationTokenSource(5000))
                {
                    var response = await offline.SendCommand("R22", CommandGenerator.GenerateReadCommand("22").ToArray(), cancellation.Token);

                    Assert.Equal(CommandResponseStatus.OK, response.Status);
                    Assert.Equal(controller.Firmware, response.Response);
                }
            }
            finally
            {
                offline.Dispose();
                Unlink(controller, linked);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task A_name_the_controller_refuses_is_cancelled_and_reported(bool withSettings)
        {
            var controller = new SimulatedController(1);
            controller.Handlers["W28"] = _ => SimulatedController.Err(ControllerError.SettingsInvalid);
            var device = await Link(controller);
            try
            {
                var info = Mvx.IoCProvider.Resolve<IBleDeviceInfoService>();
                var response = withSettings
                    ? await info.WriteParameters(device, Mvx.IoCProvider.Resolve<IConfigurationManager>().GetDefaultDeviceConfiguration(), "Line 1", controller.Pin, CancellationToken.None, FirmwareVersion.FromString("1.03.004"))
                    : await info.WriteFriendlyName(device, "Line 1", controller.Pin, CancellationToken.None);

                Assert.Equal((CommandResponseStatus.Error, CommandErrorType.SettingsInvalid), (response.Status, response.ErrorType));
                Assert.Equal(new[] { "W28", "CAN" }, controller.Received.ToArray().Skip(controller.Received.Count - 2));
                Assert.False(controller.TransactionOpen);
            }
            finally
            {
                Unlink(controller, device);
            }
        }

        [Fact]
        public async Task A_timer_whose_callback_throws_still_waits_its_period_and_runs_once_without_auto_reset()
        {
            await new HostSetup(TestHost.NewDataFolder()).Start();
            int repeated = 0, once = 0;
            var repeating = new Helper.Timer(_ => { Interlocked.Increment(ref repeated); throw new InvalidOperationException(); }, null, 0, 100);
            var single = new Helper.Timer(_ => { Interlocked.Increment(ref once); throw new InvalidOperationException(); }, null, 0, 100, false);
            await Task.Delay(350);
            repeating.Dispose();
            single.Dispose();

            Assert.InRange(repeated, 1, 5);
            Assert.Equal(1, once);
        }

        [Fact]
        public void A_float_is_written_with_a_decimal_point_under_a_comma_culture()
        {
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                Assert.Equal("1.5", 1.5f.ToStringInvariant());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
