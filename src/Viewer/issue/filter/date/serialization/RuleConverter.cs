/*
 * Newtonsoft.Json converter for date filter rules. For writing, each rule describes itself to a
 * RuleWriter that wraps the JSON writer; for reading, the reader is handed to a new RuleReader.
 * The constants are the property names both sides share, plus the day-month-year format used for
 * absolute dates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace issue.filter.date.serialization {
    public class RuleConverter : JsonConverter<IDateFilterRule> {
        /// <summary>
        /// Used both to write and to parse absolute dates, so changing it makes JSON that was
        /// already written unreadable.
        /// </summary>
        public const string DateFormat = "dd-MM-yyyy";
        
        public const string TypeKey = "type";
        public const string DaysKey = "days";
        public const string IncludeNowKey = "includeNow";
        public const string DateKey = "date";
        public const string Date2Key = "date2";
        public const string IsRelativeKey = "isRelative";
        public const string ValueKey = "value";
        public const string UnitsKey = "units";

        public override void WriteJson(JsonWriter writer, IDateFilterRule value, JsonSerializer serializer) {
            var ruleWriter = new RuleWriter( writer );
            value.WriteInto( ruleWriter );
        }

        public override IDateFilterRule ReadJson(JsonReader reader, System.Type objectType, IDateFilterRule existingValue,
            bool hasExistingValue, JsonSerializer serializer) {
            
            var ruleReader = new RuleReader();
            return ruleReader.Read( reader, serializer );
        }
    }
}
