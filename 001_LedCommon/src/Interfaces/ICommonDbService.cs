/*
 * App-wide storage: it loads and saves settings and keeps a firmware image with its version, which
 * UpdateFirmware writes together.
 */
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Service;

namespace Led.Common.Interfaces
{
    public interface ICommonDbService
    {
        SettingsModel GetSettings();

        void SaveSettings(SettingsModel settings);

        FirmwareVersion GetFirmwareVersion();

        void UpdateFirmware(FirmwareVersion version, byte[] firmware);

        byte[] GetFirmware();
    }
}
