/*
 * Common base for filter entries, giving each a display Name and change notification.
 */
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Logs
{
    public abstract class BaseFilterItemViewModel:MvxNotifyPropertyChanged
    {
        public abstract string Name { get; }
    }
}
