// Stand-in for Plugin.Permissions: the IPermissions service the core is handed (and never calls)
// and the implementation the Android Setup registers for it.
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public interface IPermissions
    {
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation : IPermissions
    {
    }
}
