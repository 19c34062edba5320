/*
 * Read-only contract exposing the locale, device identifier and operating system version as
 * strings.
 */
namespace Led.Common.Interfaces
{
    public interface IUserDeviceInfoService
    {
        string Locale { get; }
        string DeviceId { get; }
        string OsVersion { get; }
    }
}
