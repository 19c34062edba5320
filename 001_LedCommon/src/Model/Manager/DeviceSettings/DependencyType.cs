/*
 * Comparison kind for a dependency: None is 0, then LessOrEqual 1, MoreOrEqual 2, Less 3 and More
 * 4 by implicit numbering.
 */
namespace Led.Common.Model.Manager.DeviceSettings
{
    public enum DependencyType
    {
        None = 0,
        LessOrEqual,
        MoreOrEqual,
        Less,
        More,
    }
}
