/*
 * Models one column of a time picker: its unit, current value and limits, each raising
 * property-change notifications. Setting CurrentValue runs the callback given at construction, so
 * the owning list refits all limits. SetCurrentValueWithoutReInit changes and notifies
 * CurrentValue without the callback, which avoids re-entry while that refit runs.
 */
using System;
using Led.Common.Enums;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class TimeUnitModel : MvxNotifyPropertyChanged, IPickingModel<int>
    {
        private Action _reInitMaxMin;

        public TimeUnitModel(Action reInitMaxMin, TimeUnits timeUnits)
        {
            _reInitMaxMin = reInitMaxMin;
            TimeUnits = timeUnits;
        }

        public TimeUnits TimeUnits { get; private set; }

        private int _currentValue;
        public int CurrentValue
        {
            get => _currentValue;
            set
            {
                SetProperty(ref _currentValue, value);
                // The callback runs on every assignment, even when the value is unchanged.
                _reInitMaxMin?.Invoke();
            }
        }


        public void SetCurrentValueWithoutReInit(int value)
        {
            SetProperty(ref _currentValue, value, nameof(CurrentValue));
        }

        private int _maxValue;
        public int MaxValue
        {
            get => _maxValue;
            set => SetProperty(ref _maxValue, value);
        }

        private int _minValue;
        public int MinValue
        {
            get => _minValue;
            set => SetProperty(ref _minValue, value);
        }


        public string Title => TimeUnits.GetDescription();
    }
}
