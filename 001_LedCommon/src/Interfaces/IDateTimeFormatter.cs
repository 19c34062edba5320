using System;

namespace Led.Common.Interfaces
{
    /// <summary>
    /// Formats a DateTime as display text, with the time or as a date only.
    /// </summary>
    public interface IDateTimeFormatter
    {
        string ToDateTime(DateTime dateTime);
        string ToDate(DateTime dateTime);
    }
}
