using System;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class DayStartShiftSettingExtensions
    {
        /// <summary>
        /// How much later than midnight a day starts: the "DayStartShift" setting, in whole hours.
        /// </summary>
        public static TimeSpan GetDayStartShiftAsTimeSpan(this IGlobalAppSettingsSnapshot snapshot)
        {
            return TimeSpan.FromHours(snapshot.Get<int>("DayStartShift"));
        }
    }
}
