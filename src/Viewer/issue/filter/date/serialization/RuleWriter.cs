/*
 * Writes date filter rules as JSON objects using double dispatch. Each rule calls back the
 * matching IRuleWriter.Write, which writes a type property plus that rule's fields; each date data
 * calls back IDateDataWriter.Write to write its own nested object. Property names and the date
 * format come from RuleConverter, and RuleReader expects exactly this layout, so changes to one
 * must be mirrored in the other.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace issue.filter.date.serialization {
    public class RuleWriter : IRuleWriter, IDateDataWriter {
        /// <summary>
        /// The caller's writer; every method writes to it directly and none of them closes it.
        /// </summary>
        private readonly JsonWriter writer;

        public RuleWriter(JsonWriter writer) {
            this.writer = writer;
        }


        /// <summary>
        /// Rules without parameters become an object holding only type.
        /// </summary>
        void IRuleWriter.Write(NotSetRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.NotSet );
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(BeforeNowRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.BeforeNow );
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Day-count rules add days, and the in-N-days rule also adds includeNow, which matches
        /// what RuleReader reads for each type.
        /// </summary>
        void IRuleWriter.Write(WithinLastNDaysRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.WithinLastNDays );
            WriteDays( rule.DaysOffset );
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(InNDaysFromNowRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.InNDaysFromNow );
            WriteDays( rule.DaysOffset );
            WriteIncludeNow( rule.IncludeNow );
            writer.WriteEndObject();
        }
        
        void IRuleWriter.Write(MoreThanNDaysAgoRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.MoreThanNDaysAgo );
            WriteDays( rule.DaysOffset );
            writer.WriteEndObject();
        }

        /// <summary>
        /// Each single-date custom rule writes its date under date, although the property it takes
        /// it from differs per rule: TargetDate, FromDate or ToDate.
        /// </summary>
        void IRuleWriter.Write(LessOrEqualCustomRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.CustomLessOrEqual );
            WriteDateData( rule.TargetDate );
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreOrEqualCustomRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.CustomMoreOrEqual );
            WriteDateData( rule.FromDate );
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(EqualCustomRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.CustomEqual );
            WriteDateData( rule.FromDate );
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreCustomRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.CustomMore );
            WriteDateData( rule.TargetDate );
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(LessCustomRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.CustomLess );
            WriteDateData( rule.ToDate );
            writer.WriteEndObject();
        }

        /// <summary>
        /// FromDate goes under date and ToDate under date2; RuleReader passes them back to the
        /// BetweenCustomRule constructor in that order.
        /// </summary>
        void IRuleWriter.Write(BetweenCustomRule rule) {
            writer.WriteStartObject();
            WriteType( DateFilterRuleType.CustomBetween );
            WriteDateData( rule.FromDate );
            WriteDateData( rule.ToDate, RuleConverter.Date2Key );
            writer.WriteEndObject();
        }
        
        
        /// <summary>
        /// Absolute dates are written with isRelative false and a day-month-year string, so any
        /// time of day is dropped.
        /// </summary>
        void IDateDataWriter.Write(AbsoluteDateData dateData) {
            writer.WriteStartObject();
            WriteIsRelative( false );
            WriteValue( dateData.Value );
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Relative dates are written with isRelative true, an integer offset as value, and units.
        /// </summary>
        void IDateDataWriter.Write(DerivativeDateData dateData) {
            writer.WriteStartObject();
            WriteIsRelative( true );
            WriteValue( dateData.TimeOffset );
            WriteUnits( dateData.TimeOffsetUnits );
            writer.WriteEndObject();
        }

        private void WriteType(DateFilterRuleType type) {
            writer.WritePropertyName( RuleConverter.TypeKey );
            writer.WriteValue( type );
        }
        
        private void WriteDays(int days) {
            writer.WritePropertyName( RuleConverter.DaysKey );
            writer.WriteValue( days );
        }

        private void WriteIncludeNow(bool value) {
            writer.WritePropertyName( RuleConverter.IncludeNowKey );
            writer.WriteValue( value );
        }

        private void WriteDateData(IDateData dateData) => WriteDateData( dateData, RuleConverter.DateKey );
        /// <summary>
        /// Writes the property name and then lets the date data write its value object through this
        /// same instance.
        /// </summary>
        private void WriteDateData(IDateData dateData, string key) {
            writer.WritePropertyName( key );
            dateData.Write( this );
        }

        private void WriteIsRelative(bool value) {
            writer.WritePropertyName( RuleConverter.IsRelativeKey );
            writer.WriteValue( value );
        }
        
        private void WriteUnits(DateDataUnits units) {
            writer.WritePropertyName( RuleConverter.UnitsKey );
            writer.WriteValue( units );
        }
        
        /// <summary>
        /// Keeps only day, month and year, the same format RuleReader parses.
        /// </summary>
        private void WriteValue(DateTime value) {
            writer.WritePropertyName( RuleConverter.ValueKey );

            var dateString = value.ToString( RuleConverter.DateFormat );
            writer.WriteValue( dateString );
        }

        private void WriteValue(int value) {
            writer.WritePropertyName( RuleConverter.ValueKey );
            writer.WriteValue( value );
        }
    }
}
