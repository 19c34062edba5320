using System.Threading.Tasks;

namespace Led.Common.ViewModels
{
    /// <summary>
    /// Implemented by view models that handle the hardware back button themselves.
    /// </summary>
    public interface IBackNavigation
    {
        /// <summary>
        /// Navigate back throug navigation stack
        /// </summary>
        /// <returns>A flag if navigation was fired</returns>
        Task<bool> OnBackPressed();
    }
}
