using System.Threading.Tasks;

namespace Led.Droid.Activity
{
    /// <summary>
    /// Back press contract between MenuActivity and its fragments, the view side of
    /// Led.Common.ViewModels.IBackNavigation.
    /// </summary>
    public interface IFragmentBackNavigation
    {
        Task<bool> OnBackPressed();
    }
}
