/*
 * Two configuration levels: Basic is 0 and Advanced is implicitly 1.
 */
namespace Led.Common.Service
{
    public enum ConfigurationType
    {
        Basic = 0,
        Advanced,
    }
}
