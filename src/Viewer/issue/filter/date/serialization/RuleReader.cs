/*
 * Rebuilds a date filter rule from JSON. The whole object is loaded as a token, its type property
 * picks the rule, and the remaining properties are read according to that type. Day counts are
 * plain integers. Date data is a nested object whose isRelative flag chooses between an integer
 * offset with units and an absolute day-month-year string. A type matching no case gives null.
 */
using Debug = UnityEngine.Debug;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace issue.filter.date.serialization {
    public class RuleReader {
        public IDateFilterRule Read(JsonReader reader, JsonSerializer serializer) {
            var token = JToken.ReadFrom( reader );
            var type = token[ RuleConverter.TypeKey ].ToObject<DateFilterRuleType>( serializer );

            switch ( type ) {
                case DateFilterRuleType.NotSet:
                    return new NotSetRule();
                case DateFilterRuleType.BeforeNow:
                    return new BeforeNowRule();
                case DateFilterRuleType.MoreThanNDaysAgo:
                    return new MoreThanNDaysAgoRule( ReadDays( token, serializer ) );
                case DateFilterRuleType.WithinLastNDays:
                    return new WithinLastNDaysRule( ReadDays( token, serializer ) );
                case DateFilterRuleType.InNDaysFromNow:
                    var days = ReadDays( token, serializer );
                    var includeNow = token[ RuleConverter.IncludeNowKey ].ToObject<bool>( serializer );
                    return new InNDaysFromNowRule( days, includeNow );
                case DateFilterRuleType.CustomEqual:
                    return new EqualCustomRule( ReadDateData( token, serializer ) );
                case DateFilterRuleType.CustomLess:
                    return new LessCustomRule( ReadDateData( token, serializer ) );
                case DateFilterRuleType.CustomLessOrEqual:
                    return new LessOrEqualCustomRule( ReadDateData( token, serializer ) );
                case DateFilterRuleType.CustomMore:
                    return new MoreCustomRule( ReadDateData( token, serializer ) );
                case DateFilterRuleType.CustomMoreOrEqual:
                    return new MoreOrEqualCustomRule( ReadDateData( token, serializer ) );
                case DateFilterRuleType.CustomBetween:
                    var date1 = ReadDateData( token, serializer );
                    // A between rule stores its first date under date and its second under date2,
                    // in the same order RuleWriter writes them.
                    var date2 = ReadDateData( token, serializer, RuleConverter.Date2Key );
                    return new BetweenCustomRule( date1, date2 );
                default:
                    return null;
            }
        }

        private int ReadDays(JToken token, JsonSerializer serializer) {
            return token[ RuleConverter.DaysKey ].ToObject<int>( serializer );
        }

        private IDateData ReadDateData(JToken token, JsonSerializer serializer) 
            => ReadDateData( token, serializer, RuleConverter.DateKey );
        /// <summary>
        /// Relative data reads value as an integer offset together with its units; absolute data
        /// parses value as a date string.
        /// </summary>
        private IDateData ReadDateData(JToken token, JsonSerializer serializer, string key) {
            var dateToken = token[ key ];
            var isRelative = dateToken[ RuleConverter.IsRelativeKey ].ToObject<bool>( serializer );
            var valueToken = dateToken[ RuleConverter.ValueKey ];
            if ( isRelative ) {
                var timeOffset = valueToken.ToObject<int>( serializer );
                var timeOffsetUnits = dateToken[ RuleConverter.UnitsKey ].ToObject<DateDataUnits>( serializer );
                return new DerivativeDateData( timeOffset, timeOffsetUnits );
            }

            // A separate reader over just the value token allows date parsing to be set up for
            // this one value.
            using ( var dateReader = valueToken.CreateReader() ) {
                // Keeps date strings as strings while reading tokens, so that ReadAsDateTime
                // parses them with DateFormatString instead of a default format.
                dateReader.DateParseHandling = DateParseHandling.None;
                
                dateReader.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
                
                dateReader.DateFormatString = RuleConverter.DateFormat;

                // A value that yields no date falls through to the warning below.
                var readValue = dateReader.ReadAsDateTime();
                if ( readValue is { } dateTime )
                    return new AbsoluteDateData( dateTime );
            }
            
            // The caller then builds the rule with null date data.
            Debug.LogWarning( $"Failed to read date data for filter rule" );
            return null;
        }
    }
}
