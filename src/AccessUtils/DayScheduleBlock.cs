using System;

namespace AccessUtils
{
    /// <summary>
    /// One block of a day's schedule: access from StartHour to StopHour.
    /// </summary>
    public class DayScheduleBlock
    {
        public DateTime StartHour { get; set; }

        public DateTime StopHour { get; set; }
    }
}
