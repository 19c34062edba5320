using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Guide
{
    /// <summary>
    /// A page of the configuration guide: opened with its page parameter and told about Back.
    /// </summary>
    public interface IConfigurationGuidePageViewModel : IMvxViewModel<ConfigurationGuidePageParam>, IBackNavigation
    {
    }
}
