/*
 * Backs a screen for picking a time value for one configuration row within given bounds. Prepare
 * or ReloadFromBundle supplies the parameters. Initialize builds a TimeUnitList with hour, minute
 * and second columns chosen from the format string and seeds them from the current time.
 * SaveCommand closes the screen and returns the list's Time.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Led.Common.Interfaces;
using Led.Common.Resources;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditTimeConfigurationRowViewModel : BaseViewModel<EditTimeConfigurationRowParameters, EditTimeConfigurationRowResult>
    {
        public EditTimeConfigurationRowViewModel(IMvxNavigationService navigationService) : base(navigationService) { }
        public override void Prepare(EditTimeConfigurationRowParameters parameter)
        {
            Parameter = parameter;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // Serialized to JSON because bundle data holds strings; ReloadFromBundle deserializes
            // it so Initialize can run again after recreation.
            bundle.Data["Parameter"] = JsonConvert.SerializeObject(Parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);

            Parameter = JsonConvert.DeserializeObject<EditTimeConfigurationRowParameters>(state.Data["Parameter"]);
        }

        public EditTimeConfigurationRowParameters Parameter { get; private set; }

        public TimeUnitList Items { get; set; }

        #region Commands

        IMvxCommand _saveCommand;
        public IMvxCommand SaveCommand => _saveCommand = _saveCommand ?? new MvxAsyncCommand(async () =>
        {
            await NavigationService.Close(this, new EditTimeConfigurationRowResult { Time = Items.Time });
        });

        #endregion

        public override async Task Initialize()
        {
            PageTitle = Parameter.Title;

            var time = Parameter.CurrentTimeSpan;

            Items = new TimeUnitList(Parameter.MinTimeSpan, Parameter.MaxTimeSpan);

            // Whole hours come from TotalHours, so days are kept as hours, e.g. 1.02:00:00 gives
            // 26.
            var hours = (int)time.TotalHours;
            var minutes = time.Minutes;
            var seconds = time.Seconds;

            // The hours and seconds columns appear only when the lower-cased format contains "hh"
            // or "ss"; the minutes column is always added.
            if (Parameter.Format.ToLower().Contains("hh"))
            {
                Items.Add(Common.Enums.TimeUnits.Hours);
            }

            Items.Add(Common.Enums.TimeUnits.Min);
            if (Parameter.Format.ToLower().Contains("ss"))
            {
                Items.Add(Common.Enums.TimeUnits.Sec);
            }

            Items.MaxMinutes = 59;
            Items.MaxSeconds = 59;

            Items.MinMinutes = 0;
            Items.MinSeconds = 0;

            // Limits are fitted before the values are assigned, so the caps on the next lines
            // compare against bounds derived from the current time.
            Items.ReinitMaxValues(hours, minutes, seconds);
            Items.ReinitMinValues(hours, minutes, seconds);

            // Each value is capped at its column maximum. A column that was not added reads as 0,
            // so Time drops it, e.g. 1:30:00 with no hours column yields 0:30:00.
            Items.Hours = hours > Items.MaxHours ? Items.MaxHours : hours;
            Items.Minutes = minutes > Items.MaxMinutes ? Items.MaxMinutes : minutes;
            Items.Seconds = seconds > Items.MaxSeconds ? Items.MaxSeconds : seconds;

            Items.Time = new TimeSpan(Items.Hours, Items.Minutes, Items.Seconds);
        }

        protected override void SaveStayTime(int timeInSec)
        {
            var dataUsageService = MvvmCross.Mvx.IoCProvider.Resolve<IDataUsageDbService>();

            dataUsageService.ConfigurationScreensTimeSpent(timeInSec);
        }
    }
}
