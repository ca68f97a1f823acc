/*
 * Date values for date filters, either absolute or relative; each writes itself to a writer, shows
 * itself in a picker and yields the next day.
 */
using ui6;
using System;

namespace issue.filter.date
{
    public interface IDateData
    {
        bool IsRelative { get; }
        DateTime Value { get; }

        bool IsSame(IDateData other);

        void Write(serialization.IDateDataWriter writer);

        void ShowIn(DateDataPicker picker);

        IDateData GetOneDayAfter();
    }

    public enum DateDataUnits
    {
        Days,
        Weeks,
        Months
    }
}
