using Android.App;
using Android.OS;
using Android.Provider;
using Led.Common.Interfaces;

namespace Led.Droid.Services
{
    /// <summary>
    /// The phone's details that go with the usage data.
    /// </summary>
    public class UserDeviceInfoService : IUserDeviceInfoService
    {
        public string Locale => Java.Util.Locale.Default.ToString();

        public string DeviceId => Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId);

        public string OsVersion => Build.VERSION.Release;
    }
}
