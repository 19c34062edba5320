/*
 * Asynchronous contract for reading a firmware version paired with a string, and for downloading
 * raw update bytes by key.
 */
using Led.Common.Model.Ble;
using System;
using System.Threading.Tasks;

namespace Led.Common.Interfaces
{
    public interface IRemoteStorageService
    {
        Task<Tuple<FirmwareVersion, string>> ReadFirmwareVersion();

        Task<byte[]> DownloadLastUpdate(string key);
    }
}
