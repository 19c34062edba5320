/*
 * One disposable connection to a device, named by a Guid.
 */
using System;
using Led.Common.Model.Ble;
using System.Threading.Tasks;
using Led.Common.ControllerProcess;
using System.Collections.Generic;
using System.Threading;

namespace Led.Common.Interfaces
{
    public interface IDeviceService : IDisposable
    {
        Guid DeviceId { get; }

        bool Connected { get; }

        /// <summary>
        /// A settable list of command id strings, the same kind of id SendCommand takes.
        /// </summary>
        List<string> AllowedCommands { get; set; }

        /// <summary>
        /// Returns the CommandResponse type that ParseResponse builds, while
        /// SendMultiResponseCommand gathers several of them in a DeviceResponse.
        /// </summary>
        Task<CommandResponse> SendCommand(string commandId, byte[] command, CancellationToken cancellationToken);

        Task<DeviceResponse<List<CommandResponse>>> SendMultiResponseCommand(string commandId, byte[] command, CancellationToken cancellationToken);

        Task<int> UpdateRssi();

        Task<bool> Reconnect(CancellationToken cancellationToken);
    }
}
