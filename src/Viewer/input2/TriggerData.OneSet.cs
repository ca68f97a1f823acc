using System.Collections.Generic;
using System.Linq;

namespace input2
{
    public partial class TriggerData
    {
        /// <summary>
        /// Fill for triggers that share hotkeys on the promise that at most one of those sharing a
        /// hotkey is set (its conditions hold) at a time: a broken promise is logged too.
        /// </summary>
        public static void Fill(Input2Log log, List<TriggerData> triggers, bool oneTriggerMaxSetGuarantee, bool logTabs = true)
        {
            Fill(log, triggers, logTabs);
            if (!oneTriggerMaxSetGuarantee)
                return;
            var set = triggers.Where(t => t.additionalConditions == null || t.additionalConditions());
            foreach (var group in set.GroupBy(t => t.GetDebugHotKeysTooltip()).Where(g => g.Count() > 1))
                log.Add("more than one set for " + group.Key + ": " + string.Join(", ", group.Select(t => t.name).ToArray()));
        }
    }
}
