/*
 * Describes a date relative to now: an offset in days, Monday-aligned weeks or first-of-month
 * months, recomputed from DateTime.UtcNow on every read of Value. GetOneDayAfter chains a
 * day-offset instance onto this one, so its Value follows the base's Value. Equality compares
 * units, offset and the whole base chain.
 */
using System;
using issue.filter.date.serialization;

namespace issue.filter.date
{
  public class DerivativeDateData : IDateData 
  {
    public DateTime Value
    {
      get {
        var baseDate = baseDateData == null ? DateTime.UtcNow : baseDateData.Value;
        switch(TimeOffsetUnits)
        {
          case DateDataUnits.Months:
            // Months snap to the first of the base month before adding, so offset -1 read
            // mid-month gives the first of the previous month at midnight.
            var monthStart = new DateTime(baseDate.Year, baseDate.Month, 1);
            baseDate = monthStart.AddMonths(TimeOffset);
            break;

          case DateDataUnits.Weeks:
            // Weeks are aligned to Monday, e.g. Wednesday gives Monday plus 7*offset days; a
            // Sunday base goes back six days to the Monday of its week.
            baseDate = baseDate
              .AddDays(-(((Int32)baseDate.DayOfWeek + 6) % 7))
              .AddDays(7*TimeOffset);
            break;

          default:
            // Days keep the base's time of day; the filter logic later takes only the date of a
            // bound.
            baseDate = baseDate.AddDays(TimeOffset);
            break;
        }
        return baseDate;
      }
    }

    public bool IsRelative => true;

	public DateDataUnits TimeOffsetUnits { get; }

    public Int32 TimeOffset { get; }

    /// <summary>
    /// Null for instances made by the public constructor, meaning the base is the current UTC time.
    /// </summary>
    private DerivativeDateData baseDateData;

    public DerivativeDateData(Int32 timeOffset, DateDataUnits timeOffsetUnits)
    {
      TimeOffset = timeOffset;
      TimeOffsetUnits = timeOffsetUnits;
      baseDateData = null;
    }

    private DerivativeDateData(Int32 daysOffset, DerivativeDateData baseDateData)
    {
      // interval is in days anyway
      TimeOffset = daysOffset;
      TimeOffsetUnits = DateDataUnits.Days;
      this.baseDateData = baseDateData;
    }

    public bool IsSame(IDateData other)
    {
      var d = other as DerivativeDateData;
      if (d == null)
        return false;

      return (TimeOffsetUnits == d.TimeOffsetUnits)
        && (TimeOffset == d.TimeOffset)
        && (
          (baseDateData == null && d.baseDateData == null) ||
          (baseDateData != null && d.baseDateData != null && (baseDateData.IsSame(d.baseDateData)))
        );
    }

    public void Write(IDateDataWriter writer)
    {
      writer.Write(this);
    }

    public void ShowIn(DateDataPicker picker)
    {
      picker.Refresh(this);
    }

    public IDateData GetOneDayAfter()
    {
      // The chained instance reads this.Value each time, so it stays one day after this date as
      // now moves.
      return new DerivativeDateData(1, this);
    }

    public static DerivativeDateData OneDayFromNow() { return new DerivativeDateData(1, DateDataUnits.Days); }

    public static DerivativeDateData DaysFromNow(Int32 days) { return new DerivativeDateData(days, DateDataUnits.Days); }
  }
}
