/*
 * Holds the hour, minute and second columns of a time picker and keeps their limits and the
 * combined Time within a fixed minimum and maximum span. Each column is a TimeUnitModel given
 * ReinitMaxMin as its callback, so changing any column's CurrentValue recomputes all limits and
 * rebuilds Time. Clamping uses SetCurrentValueWithoutReInit, so a correction does not call back
 * into the recomputation. For a column that was never added, the Hours, Minutes, Seconds and limit
 * wrappers read 0 and ignore writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Led.Common.Enums;
using MvvmCross.ViewModels;
namespace Led.Common.ViewModels.EditConfiguration
{
    public class TimeUnitList : List<TimeUnitModel>
    {
        private readonly TimeSpan _minValue;
        private readonly TimeSpan _maxValue;

        public TimeUnitList(TimeSpan minValue, TimeSpan maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }
        
        /// <summary>
        /// Returns the first column of that unit, or null when none was added; Add does not prevent
        /// duplicates, and lookups never reach later ones.
        /// </summary>
        public TimeUnitModel this[TimeUnits unit]
        {
            get { return this.FirstOrDefault(x => x.TimeUnits == unit); }
        }

        /// <summary>
        /// Passes ReinitMaxMin as the column's callback, so every value change on that column
        /// refits the whole list.
        /// </summary>
        public void Add(TimeUnits unit)
        {
            Add(new TimeUnitModel(ReinitMaxMin, unit));
        }

        public void ReinitMaxMin()
        {
            ReinitMaxValues();
            ReinitMinValues();

            // Time is rebuilt from the column values after any clamping above.
            Time = new TimeSpan(Hours, Minutes, Seconds);
        }

        public void ReinitMaxValues()
        {
            ReinitMaxValues(Hours, Minutes, Seconds);
        }

        public void ReinitMaxValues(int hours, int minutes, int seconds)
        {
            // The hour limit is reset from the maximum span on every call, e.g. a maximum of
            // 2:30:00 gives MaxHours 2.
            MaxHours = (int)_maxValue.TotalHours;
            var time = new TimeSpan(hours, minutes, seconds);
            // Only when the picked time exceeds the maximum are the minute and second limits
            // lowered to the maximum's remainder, and columns above them clamped. For example, a
            // maximum of 2:30:15 gives MaxMinutes 30 and MaxSeconds 15. Otherwise both limits
            // return to 59.
            if (time.TotalSeconds > _maxValue.TotalSeconds)
            {
                var seconds1 = this[TimeUnits.Sec];
                if (seconds1 != null)
                {
                    seconds1.MaxValue = (int)_maxValue.TotalSeconds % 60;
                    if (seconds1.CurrentValue > seconds1.MaxValue)
                    {
                        seconds1.SetCurrentValueWithoutReInit(seconds1.MaxValue);
                    }
                }

                var minutes1 = this[TimeUnits.Min];
                if (minutes1 != null)
                {
                    minutes1.MaxValue = (int)_maxValue.TotalMinutes % 60;
                    if (minutes1.CurrentValue > minutes1.MaxValue)
                    {
                        minutes1.SetCurrentValueWithoutReInit(minutes1.MaxValue);
                    }
                }
            }
            else
            {
                MaxMinutes = 59;
                MaxSeconds = 59;
            }
        }

        public void ReinitMinValues()
        {
            ReinitMinValues(Hours, Minutes, Seconds);
        }

        public void ReinitMinValues(int hours, int minutes, int seconds)
        {
            var time = new TimeSpan(hours, minutes, seconds);
            // Mirrors the maximum check: below the minimum, the limits rise to the minimum's
            // remainder and lower columns are raised, e.g. minimum 0:05:30 gives MinMinutes 5 and
            // MinSeconds 30. Otherwise both limits go back to 0; the hour minimum is never changed
            // here.
            if (time.TotalSeconds < _minValue.TotalSeconds)
            {

                var seconds1 = this[TimeUnits.Sec];
                if (seconds1 != null)
                {
                    seconds1.MinValue = (int)_minValue.TotalSeconds % 60;
                    if (seconds1.CurrentValue < seconds1.MinValue)
                    {
                        seconds1.SetCurrentValueWithoutReInit(seconds1.MinValue);
                    }
                }

                var minutes1 = this[TimeUnits.Min];
                if (minutes1 != null)
                {
                    minutes1.MinValue = (int)_minValue.TotalMinutes % 60;
                    if (minutes1.CurrentValue < minutes1.MinValue)
                    {
                        minutes1.SetCurrentValueWithoutReInit(minutes1.MinValue);
                    }
                }
            }
            else
            {
                var minutes1 = this[TimeUnits.Min];
                if (minutes1 != null)
                {
                    minutes1.MinValue = 0;
                }

                var seconds1 = this[TimeUnits.Sec];
                if (seconds1 != null)
                {
                    seconds1.MinValue = 0;
                }
            }
        }

        #region mix

        public int MaxHours
        {
            // A missing column reads as 0 and writes to it are ignored; the same holds for every
            // limit and value wrapper below.
            get => this[TimeUnits.Hours]?.MaxValue ?? 0;
            set
            {
                var item = this[TimeUnits.Hours];
                if (item != null)
                {
                    item.MaxValue = value;
                }
            }
        }

        public int MinHours
        {
            get => this[TimeUnits.Hours]?.MinValue ?? 0;
            set
            {
                var item = this[TimeUnits.Hours];
                if (item != null)
                {
                    item.MinValue = value;
                }
            }
        }

        public int Hours
        {
            get => this[TimeUnits.Hours]?.CurrentValue ?? 0;
            set
            {
                var item = this[TimeUnits.Hours];
                if (item != null)
                {
                    item.CurrentValue = value;
                    // Setting CurrentValue has already run ReinitMaxMin, which may have clamped
                    // minutes or seconds, so Time is built from their current values.
                    Time = new TimeSpan(value, Minutes, Seconds);
                }
            }
        }

        public int MaxMinutes
        {
            get => this[TimeUnits.Min]?.MaxValue ?? 0;
            set
            {
                var item = this[TimeUnits.Min];
                if (item != null)
                {
                    item.MaxValue = value;
                }
            }
        }

        public int MinMinutes
        {
            get => this[TimeUnits.Min]?.MinValue ?? 0;
            set
            {
                var item = this[TimeUnits.Min];
                if (item != null)
                {
                    item.MinValue = value;
                }
            }
        }

        public int Minutes
        {
            get => this[TimeUnits.Min]?.CurrentValue ?? 0;
            set
            {
                var item = this[TimeUnits.Min];
                if (item != null)
                {
                    item.CurrentValue = value;
                    Time = new TimeSpan(Hours, Minutes, Seconds);
                }
            }
        }

        public int MaxSeconds
        {
            get => this[TimeUnits.Sec]?.MaxValue ?? 0;
            set
            {
                var item = this[TimeUnits.Sec];
                if (item != null)
                {
                    item.MaxValue = value;
                }
            }
        }

        public int MinSeconds
        {
            get => this[TimeUnits.Sec]?.MinValue ?? 0;
            set
            {
                var item = this[TimeUnits.Sec];
                if (item != null)
                {
                    item.MinValue = value;
                }
            }
        }


        public int Seconds
        {
            get => this[TimeUnits.Sec]?.CurrentValue ?? 0;
            set
            {
                var item = this[TimeUnits.Sec];
                if (item != null)
                {
                    item.CurrentValue = value;
                    Time = new TimeSpan(Hours, Minutes, Seconds);
                }
            }
        }

        /// <summary>
        /// Plain property with no notification; the value setters and ReinitMaxMin keep it up to
        /// date, and the edit screen returns it on save.
        /// </summary>
        public TimeSpan Time { get; set; }
        #endregion
    }
}
