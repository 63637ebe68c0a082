using System.Collections.Generic;

namespace AccessUtils
{
    /// <summary>
    /// The blocks of one day's schedule, in order.
    /// </summary>
    public class DayScheduleBlockCollection : List<DayScheduleBlock>
    {
    }
}
