using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.Logs
{
    /// <summary>
    /// Contract for the diagnostics screen, including back navigation.
    /// </summary>
    public interface IDiagnosticsViewModel : IMvxViewModel, IBackNavigation
    {
        /// <summary>
        /// Update diagnostics info
        /// </summary>
        /// <returns>Updeted or not</returns>
        Task<bool> Update();

        /// <summary>
        /// Share diagnostics events, metrics and logs
        /// </summary>
        Task Share();

        /// <summary>
        /// Clear diagnostics events, metrics and logs
        /// </summary>
        Task Clear();

        /// <summary>
        /// Time of the last successful Update.
        /// </summary>
        DateTime LastUpdated { get; }

        bool IsFiltered { get; }

        /// <summary>
        /// Tells the screen whether Share can be offered.
        /// </summary>
        bool ShareEnable { get; }
    }
}
