/*
 * Decides whether a marker date falls in a rule's day range.
 */
using System;

namespace issue.filter.date
{
  public class DateCoreFilterLogic
  {
    public bool MatchFilter(DateTime? checkedDateMaybe, DateTime? fromDateMaybe, DateTime? toDateMaybe)
    {
      var hasCheckedDate = checkedDateMaybe.HasValue;
      var hasFromDate = fromDateMaybe.HasValue;
      var hasToDate = toDateMaybe.HasValue;

      // With no bounds only markers without a date match; with any bound, a missing date never
      // matches.
      if (!hasFromDate && !hasToDate)
      {
        return !hasCheckedDate;
      }

      if (!hasCheckedDate)
      {
        return false;
      }

      var checkedDate = TransformCheckedDateForComparison(checkedDateMaybe.Value);
      var fromDate = hasFromDate ? TransformTargetIntervalDateForComparison(fromDateMaybe.Value) : DateTime.MinValue;
      var toDate = hasToDate ? TransformTargetIntervalDateForComparison(toDateMaybe.Value) : DateTime.MaxValue;

      // A missing bound widens to MinValue or MaxValue. Example: from day 1 to day 5 accepts day 1
      // 00:00 up to, but not including, day 5 00:00; equal bounds become an exact comparison with
      // that midnight.
      return (fromDate == toDate)
        ? checkedDate == fromDate
        : (checkedDate >= fromDate && checkedDate < toDate);
    }

    private DateTime TransformCheckedDateForComparison(DateTime value)
    {
      return aux.TypeHelper.ConvertUnspecifiedUtc_To_Utc(value).ToLocalTime();
    }

    private DateTime TransformTargetIntervalDateForComparison(DateTime value)
    {
      // A UTC-labelled bound, as AbsoluteDateData stores it, keeps its calendar day; other kinds
      // shift to local time first.
      if (value.Kind == DateTimeKind.Utc)
        return value.Date;

      return value.ToLocalTime().Date;
    }
  }
}
