/*
 * Holds a fixed calendar day for a date filter bound as midnight labelled UTC; it equals only
 * another fixed day with the same value.
 */
using System;
using issue.filter.date.serialization;

namespace issue.filter.date
{
  public class AbsoluteDateData : IDateData
  {
    public DateTime Value { get; }

    public bool IsRelative => false;

    public AbsoluteDateData(DateTime dt)
    {
      // Keeps only the date part and relabels it UTC without converting, so a local 23:30 value
      // stays on its own day.
      Value = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
    }

    public AbsoluteDateData(Int32 year, Int32 month, Int32 day)
    {
      Value = DateTime.SpecifyKind(new DateTime(year, month, day), DateTimeKind.Utc);
    }
    
    public bool IsSame(IDateData other)
    {
      var d = other as AbsoluteDateData;
      if (d == null)
        return false;

      return Value == d.Value;
    }

    public void Write(IDateDataWriter writer)
    {
      writer.Write(this);
    }

    public IDateData GetOneDayAfter()
    {
      return new AbsoluteDateData(Value.AddDays(1));
    }

    public void ShowIn(DateDataPicker picker)
    {
      picker.Refresh(this);
    }
  }
}
