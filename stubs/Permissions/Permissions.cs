// Stand-in for Plugin.Permissions: the IPermissions service the core is handed and the
// implementation the Android Setup registers for it. This machine has no run-time permissions,
// so a request answers as a user who grants it.
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public interface IPermissions
    {
        Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new();
    }
}

namespace Plugin.Permissions
{
    public class BasePermission
    {
    }

    public class LocationPermission : BasePermission
    {
    }

    public class PermissionsImplementation : IPermissions
    {
        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
    }
}
