/*
 * Controller operations over an IDeviceService connection, and each takes a CancellationToken.
 * Reads return DeviceResponse wrappers around the same model types CommandParser builds, such as
 * DeviceStatusModel, DeviceExtendedStatusModel, DeviceFaultStatus and FirmwareVersion. Commands
 * return a CommandResponse, a bool or a DeviceResponse<bool>. Writing the name or parameters,
 * updating or cancelling firmware, factory reset, pin checks, and clearing metrics, lubrication
 * count or logs take a pin code.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Led.Common.ControllerProcess;
using Led.Common.Enums;
using Led.Common.Exceptions;
using Led.Common.Helper;
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;
using Led.Common.ViewModels.Logs;

namespace Led.Common.Interfaces
{
    public interface IBleDeviceInfoService
    {
        Task<DeviceResponse<string>> GetFriendlyName(IDeviceService device, CancellationToken cancellationToken);

        Task<CommandResponse> WriteFriendlyName(IDeviceService device, string friendlyName, string pin, CancellationToken cancellationToken);

        Task<DeviceResponse<DeviceStatusModel>> ReadDeviceStatus(IDeviceService device, CancellationToken cancellationToken);

        Task<DeviceResponse<DeviceExtendedStatusModel>> ReadExtendedDeviceStatus(IDeviceService device, CancellationToken cancellationToken);

        Task<DeviceResponse<DeviceFaultStatus>> ReadFaultStatus(IDeviceService device, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a configuration model and the firmware version, as WriteParameters does, and
        /// returns the configuration inside a DeviceResponse.
        /// </summary>
        Task<DeviceResponse<Model.DeviceConfigurationModel>> ReadParameters(IDeviceService device, Model.DeviceConfigurationModel parameters, CancellationToken cancellationToken, FirmwareVersion firmware);

        /// <summary>
        /// Sends the configuration together with the friendly name and pin, for the firmware
        /// version the caller passes.
        /// </summary>
        Task<CommandResponse> WriteParameters(IDeviceService device, Model.DeviceConfigurationModel parameters, string friendlyName, string pin, CancellationToken cancellationToken, FirmwareVersion firmware);

        Task<bool> ValidatePin(IDeviceService device, string pinCode, CancellationToken cancellationToken);

        Task<DeviceResponse<FirmwareVersion>> ReadFirmwareVersion(IDeviceService device, CancellationToken cancellationToken);

        /// <summary>
        /// Reports its outcome as a CommandErrorType instead of a response; progressAction takes
        /// int progress values.
        /// </summary>
        Task<CommandErrorType> UpdateFirmware(IDeviceService device, string pinCode, byte[] firmwareContent, CancellationToken cancellationToken, System.Action<int> progressAction);

        Task<bool> CancelUpdateFirmware(IDeviceService device, string pinCode, CancellationToken cancellationToken);

        Task<CommandResponse> UpdateTimeOnDevice(IDeviceService device, System.DateTime dateTime, CancellationToken cancellationToken);

        Task<DeviceResponse<bool>> IsSecurityEnabled(IDeviceService device, CancellationToken cancellationToken);

        Task<bool> RunTest(IDeviceService device, CancellationToken cancellationToken);

        Task<bool> RunManual(IDeviceService device, CancellationToken cancellationToken);

        Task<bool> StopManual(IDeviceService device, CancellationToken cancellationToken);

        Task<bool> ClearAlarm(IDeviceService device, CancellationToken cancellationToken);

        /// <summary>
        /// Reads the events in the given index ranges and reports int progress through
        /// progressChanged.
        /// </summary>
        Task<DeviceResponse<EventsResponse>> ReadEvents(IDeviceService device, List<Range> indexRanges, System.Action<int> progressChanged, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the firmware version as well as the device.
        /// </summary>
        Task<DeviceResponse<string>> ReadDeviceAddress(IDeviceService device, FirmwareVersion firmwareVersion, CancellationToken cancellationToken);

        Task<bool> FactoryReset(IDeviceService device, string pinCode, CancellationToken cancellationToken);

        /// <summary>
        /// Returns floats, as ParseMetric does, and takes the same MetricModel list; isResettable
        /// is a flag passed with the request.
        /// </summary>
        Task<DeviceResponse<List<float>>> ReadMetricCounters(IDeviceService device, bool isResettable, List<MetricModel> metricParameters, CancellationToken cancellationToken);

        /// <summary>
        /// Returns uint values, as ParseHistogram does, for the chosen HistogramType and resettable
        /// flag.
        /// </summary>
        Task<DeviceResponse<List<uint>>> ReadMetricHistogram(IDeviceService device, bool isResettable, HistogramType histogramType, CancellationToken cancellationToken);

        /// <summary>
        /// eventClass picks configuration changes or metrics reset.
        /// </summary>
        Task<DeviceResponse<DeviceEventModel>> ReadLatestLogEntry(IDeviceService device, LatestLogEntryEvent eventClass, CancellationToken cancellationToken);

        Task<DeviceResponse<bool>> ClearMetrics(IDeviceService device, string pinCode, CancellationToken cancellationToken);

        Task<DeviceResponse<bool>> ClearMetricLubricationCount(IDeviceService device, string pinCode, CancellationToken cancellationToken);

        Task<DeviceResponse<bool>> ResetLogs(IDeviceService device, string pinCode, CancellationToken cancellationToken);
    }
}
